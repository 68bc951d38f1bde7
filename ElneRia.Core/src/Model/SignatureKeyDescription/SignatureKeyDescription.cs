/*
 * Describes the signing key of an X.509 certificate: its algorithm, size and hash, and the XML
 * Signature method and digest URIs built from them. The static GetSignatureKey reads the friendly
 * name of the key algorithm and dispatches to a subclass's own GetSignatureKey. For ECC, the call
 * is dispatched again with the ECDsa key's SignatureAlgorithm name and lands in the ECDsa branch.
 * The base constructor sets the key OID and the hash. Subclass constructors add key type and size
 * and register a signature description for the hash size. NewSignatureFormatter picks the card
 * formatter matching each key type.
 */
using Quatenix;
using Quatenix.Log;
using ElneRia.Common;
using Model.SignatureDescription;
using Model.SignatureFormatter;
using Model.SignatureUnit;
using Org.BouncyCastle.Cms;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Model.SignatureKeyDescription
{
    public abstract class ASignatureKeyDescription : ISignatureKeyDescription, IKeyDescription
    {
        public X509Certificate2 userCertificate { get; protected set; }
        public String KeyAlgoName { get; protected set; }
        public String KeyAlgoType { get; protected set; }
        public int KeySize { get; protected set; }
        public String HashAlgorithmName { get; protected set; }
        public HashAlgorithm HashAlgorithm { get; protected set; }
        public Oid HashOid { get; protected set; }
        public Oid KeyOid { get; protected set; }
        public virtual string SignMethodUri => throw new NotSupportedException(String.Format("Signature method for '{0}' not supported.", KeyAlgoName));
        public virtual string AlgorithmName => KeyAlgoType;
        public virtual string SizeDescription => String.Format("{0} bit", KeySize);
        /// <summary>
        /// Picks the namespace by hash name and appends the name in lower case: SHA256 gives
        /// xmlEncUri followed by "sha256", SHA384 gives xmlDsigMoreUri followed by "sha384". Any
        /// other name throws.
        /// </summary>
        public virtual String HashMethodUri
        {
            get
            {
                string uri;
                switch (HashAlgorithmName)
                {
                    case "SHA1":
                        uri = xmlDsigUri;
                        break;
                    case "SHA224":
                    case "SHA384":
                        uri = xmlDsigMoreUri;
                        break;
                    case "SHA256":
                    case "SHA512":
                        uri = xmlEncUri;
                        break;
                    default:
                        throw new NotSupportedException(String.Format("Hash '{0}' not supported.", HashAlgorithmName));
                }
                return String.Format("{0}{1}", uri, HashAlgorithmName.ToLower());
            }
        }

        public ElneRia.Common.CipherModePadding? CipherModePadding { get; protected set; }

        protected const string xmlDsigUri = "http://www.w3.org/2000/09/xmldsig#";
        protected const string xmlEncUri = "http://www.w3.org/2001/04/xmlenc#";
        protected const string xmlDsigMoreUri = "http://www.w3.org/2001/04/xmldsig-more#";

        public ASignatureKeyDescription(X509Certificate2 userCertificate)
        {
            this.userCertificate = userCertificate;

            // The friendly name of this OID is what the dispatch switch in GetSignatureKey
            // compares against.
            KeyOid = new Oid(userCertificate.GetKeyAlgorithm());
            KeyAlgoName = KeyOid.FriendlyName;

            CipherModePadding = null;

            // Uses reflection to read BouncyCastle's internal digestAlgs table, keyed by the
            // certificate's signature algorithm OID, and uses the returned string as the hash
            // name. Any exception is swallowed, so the hash properties can stay null.
            try
            {
                var f = typeof(CmsSignedData).Assembly.GetType("Org.BouncyCastle.Cms.CmsSignedHelper").GetField("digestAlgs", BindingFlags.NonPublic | BindingFlags.Static);
                var s = (IDictionary)f.GetValue(null);
                HashAlgorithmName = (String)s[userCertificate.SignatureAlgorithm.Value];
                HashOid = new Oid(HashAlgorithmName);
                HashAlgorithm = NewHashAlgorithm();
            }
            catch
            {
            }
        }

        static public ISignatureKeyDescription GetSignatureKey(X509Certificate2 userCertificate)
        {
            var keyAlgoName = new Oid(userCertificate.GetKeyAlgorithm()).FriendlyName;
            return GetSignatureKey(userCertificate, keyAlgoName);
        }

        internal static ISignatureKeyDescription GetSignatureKey(X509Certificate2 userCertificate, string keyAlgoName)
        {
            // Frame 1 is the caller. If it is this very method, the switch below resolved a
            // subclass call back to this base method because that subclass declares no
            // GetSignatureKey of its own. Without the check this would recurse endlessly, so it
            // logs a warning and returns null instead.
            var stackTrace = new StackFrame(1);
            var thisMethod = stackTrace.GetMethod();
            var currentMethod = MethodBase.GetCurrentMethod();
            bool isOverriding = thisMethod.Equals(currentMethod);
            if (isOverriding)
            {
                string failMessage = 
                    String.Format("Missing method 'GetSignatureKey(X509Certificate2 userCertificate, string keyAlgoName)' in Class '{0}SignatureKey'"
                                    , keyAlgoName);
                Logger.Instance.WarnFormat(failMessage, Array.Empty<object>());
                return null;
            }
            Logger.Instance.DebugFormat("Public key algorithm name: {0}", keyAlgoName);
            // "RSA" and "ECDsa" build descriptions directly. "ECC" comes back here with the ECDsa
            // key's algorithm name. Any other name yields null.
            switch (keyAlgoName)
            {
                case "RSA":
                    return RsaSignatureKeyDescription.GetSignatureKey(userCertificate, keyAlgoName);
                case "ECC":
                    return EccSignatureKeyDescription.GetSignatureKey(userCertificate, keyAlgoName);
                case "ECDsa":
                    return ECDsaSignatureKeyDescription.GetSignatureKey(userCertificate, keyAlgoName);
                default:
                    return null;
            }

        }

        /// <summary>
        /// A KeySize of 2048 ends the text with " - 2048 bit".
        /// </summary>
        public override String ToString()
        {
            Logger.Instance.DebugFormat("Public key algorithm type: {0}", KeyAlgoType);
            Logger.Instance.DebugFormat("Public key size: {0}", KeySize);
            return String.Format("{0} - {1}", AlgorithmName, SizeDescription);
        }

        /// <summary>
        /// Instantiate the HashAlgorithm which will be used with the signature.
        /// </summary>
        /// <returns>an instance of a HashAlgorithm</returns>
        public HashAlgorithm NewHashAlgorithm()
        {
            // Only SHA256 is created as a CryptoServiceProvider. Other names go through
            // HashAlgorithm.Create, which returns null for names it does not know.
            switch (HashAlgorithmName)
            {
                case "SHA256":
                    return new SHA256CryptoServiceProvider();
                default:
                    return HashAlgorithm.Create(HashAlgorithmName);
            }
        }

        /// <summary>
        /// RSA and ECC descriptions override this with their own card formatters.
        /// </summary>
        public virtual ICardSignatureFormatter NewSignatureFormatter(ISignatureUnit signatureUnit)
        {
            return CardSignatureFormatter.Create(signatureUnit);
        }
    }

    public class EccSignatureKeyDescription : ASignatureKeyDescription
    {
        public String KeyAlgoMode { get; protected set; }
        public String KeyAlgoFriendlyname { get; protected set; }

        public EccSignatureKeyDescription(X509Certificate2 userCertificate) : base(userCertificate)
        {
        }

        /// <summary>
        /// Replaces the friendly name "ECC" with the ECDsa public key's SignatureAlgorithm name, so
        /// the base switch can take the ECDsa case.
        /// </summary>
        internal static new ISignatureKeyDescription GetSignatureKey(X509Certificate2 userCertificate, string keyAlgoName)
        {
            var keySignatureAlgName = userCertificate.GetECDsaPublicKey().SignatureAlgorithm;
            return ASignatureKeyDescription.GetSignatureKey(userCertificate, keySignatureAlgName);
        }

        /// <summary>
        /// ECDsaSignatureKeyDescription does not override this, so it also gets a
        /// DsaCardSignatureFormatter.
        /// </summary>
        public override ICardSignatureFormatter NewSignatureFormatter(ISignatureUnit signatureUnit)
        {
            return new DsaCardSignatureFormatter(signatureUnit);
        }
    }

    public class ECDsaSignatureKeyDescription : EccSignatureKeyDescription
    {
        public ECDsa ECDsaPublicKey { get; protected set; }
        /// <summary>
        /// A friendly name "ECDsa" with SHA256 gives xmlDsigMoreUri followed by "ecdsa-sha256".
        /// </summary>
        public override string SignMethodUri => String.Format("{0}{1}-{2}", xmlDsigMoreUri, KeyAlgoFriendlyname.ToLower(), HashAlgorithmName.ToLower());

        public ECDsaSignatureKeyDescription(X509Certificate2 userCertificate) : base(userCertificate)
        {
            ECDsaPublicKey = userCertificate.GetECDsaPublicKey();
            KeyAlgoMode = ECDsaPublicKey.SignatureAlgorithm;
            // Copied before the try block below can overwrite KeyAlgoMode with the key's curve
            // name, so SignMethodUri and ToString keep the signature algorithm name.
            KeyAlgoFriendlyname = KeyAlgoMode;
            KeySize = ECDsaPublicKey.KeySize;

            // Register this signature description.
            ECDsaSignatureDescription.Register(HashAlgorithm.HashSize);

            try
            {
                // Reads the private CngKey through reflection to obtain the key's algorithm OID.
                // On any failure, KeyOid and KeyAlgoMode keep their earlier values.
                var key = Helpers.GetPrivatePropertyValue<CngKey>(ECDsaPublicKey, "Key");
                KeyOid = new Oid(key.Algorithm.Algorithm);
                KeyAlgoMode = KeyOid.FriendlyName;
            }
            catch
            {
            }
        }

        internal static new ISignatureKeyDescription GetSignatureKey(X509Certificate2 userCertificate, string keyAlgoName)
        {
            return new ECDsaSignatureKeyDescription(userCertificate);
        }

        public override string ToString()
        {
            Logger.Instance.DebugFormat("Public key algorithm name: {0}", KeyAlgoName);
            Logger.Instance.DebugFormat("Public key algorithm type: {0}", KeyAlgoMode);
            Logger.Instance.DebugFormat("Public key size: {0}", KeySize);
            // With the friendly name "ECDsa" and a KeySize of 256, this gives "ECDsa P-256".
            return String.Format("{0} P-{1}", KeyAlgoFriendlyname, KeySize);
        }
    }

    public class RsaSignatureKeyDescription : ASignatureKeyDescription
    {
        public RsaSignatureKeyDescription(X509Certificate2 userCertificate) : base(userCertificate)
        {
            KeyAlgoType = userCertificate.PublicKey.Key.SignatureAlgorithm;
            KeySize = userCertificate.PublicKey.Key.KeySize;
            // Fixed PKCS1 padding; the card formatter passes it on to the signature unit.
            CipherModePadding = ElneRia.Common.CipherModePadding.PKCS1;

            // Register this signature description.
            RSASignatureDescription.Register(HashAlgorithm.HashSize);
        }

        public override string SignMethodUri
        {
            get
            {
                // Only SHA1 stays in xmlDsigUri. For example, KeyAlgoName "RSA" with SHA256 gives
                // xmlDsigMoreUri followed by "rsa-sha256".
                string uri = HashAlgorithmName == "SHA1" ? xmlDsigUri : xmlDsigMoreUri;
                return String.Format("{0}{1}-{2}", uri, KeyAlgoName.ToLower(), HashAlgorithmName.ToLower());
            }
        }

        internal static new ISignatureKeyDescription GetSignatureKey(X509Certificate2 userCertificate, string keyAlgoName)
        {
            return new RsaSignatureKeyDescription(userCertificate);
        }

        public override ICardSignatureFormatter NewSignatureFormatter(ISignatureUnit signatureUnit)
        {
            return new RsaCardSignatureFormatter(signatureUnit);
        }
    }
}

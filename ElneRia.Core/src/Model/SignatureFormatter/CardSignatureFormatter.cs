/*
 * Adapts smart-card signing to the AsymmetricSignatureFormatter model. Each formatter holds an
 * ISignatureUnit and forwards three things to its SignHash: an already computed digest, a
 * HashAlgorithm made from the stored hash name, and the key's padding mode. The hash name and
 * padding come from the unit's sign key at construction, and SetHashAlgorithm can replace the name
 * later. Create picks the subclass from the key's algorithm name.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using Model.SignatureKeyDescription;
using Model.SignatureUnit;
using ElneRia.Common;

namespace Model.SignatureFormatter
{
    /// <summary>
    /// Lets callers reach the unit and sign without knowing which framework formatter base class a
    /// formatter has.
    /// </summary>
    public interface ICardSignatureFormatter
    {
        ISignatureUnit signatureUnit { get; }
        byte[] CreateSignature(byte[] rgbHash);
    }
    

    public class CardSignatureFormatter : AsymmetricSignatureFormatter, ICardSignatureFormatter
    {
        public ISignatureUnit signatureUnit { get; protected set; }

        string hashName = null;
        CipherModePadding? cipherModePadding = null;

        CardSignatureFormatter()
        {

        }

        public CardSignatureFormatter(ISignatureUnit signatureUnit)
        {
            this.signatureUnit = signatureUnit;

            if (signatureUnit != null)
            {
                hashName = signatureUnit.GetSignKey().HashAlgorithmName;
                cipherModePadding = signatureUnit.GetSignKey().CipherModePadding;
            }
        }

        /// <summary>
        /// "RSA" gives the PKCS#1 variant. "ECC" casts the key description to
        /// EccSignatureKeyDescription, which throws InvalidCastException for any other type, and
        /// gives the ECDsa variant only for the friendly name "ECDsa". Any other name, and a null
        /// unit, gives the base class.
        /// </summary>
        public static ICardSignatureFormatter Create(ISignatureUnit signatureUnit)
        {
            // With a null unit the hash name and padding stay null.
            if (signatureUnit == null)
                return new CardSignatureFormatter((ISignatureUnit)null);

            switch (signatureUnit.GetSignKey().KeyAlgoName)
            {
                case "RSA":
                    return new RsaCardSignatureFormatter(signatureUnit);

                case "ECC":
                    switch (((EccSignatureKeyDescription)signatureUnit.GetSignKey()).KeyAlgoFriendlyname)
                    {
                        case "ECDsa":
                            return new ECDsaCardSignatureFormatter(signatureUnit);
                        default:
                            return new CardSignatureFormatter(signatureUnit);
                    }
                default:
                    return new CardSignatureFormatter(signatureUnit);
            }
        }

        public override void SetHashAlgorithm(string strName)
        {
            if (strName == null)
            {
                throw new ArgumentNullException("strName");
            }

            hashName = strName;
        }

        /// <summary>
        /// The result of SignHash is cast to byte[], so a unit must return an array rather than
        /// another IEnumerable&lt;byte&gt;, or this throws InvalidCastException.
        /// </summary>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(hashName);
            return (byte[])signatureUnit.SignHash(rgbHash, hashAlgorithm, cipherModePadding);
        }

        /// <summary>
        /// The signing key stays inside the unit, so no framework key is accepted.
        /// </summary>
        public override void SetKey(AsymmetricAlgorithm key)
        {
            throw new NotSupportedException();
        }
    }



    public class DsaCardSignatureFormatter : DSASignatureFormatter, ICardSignatureFormatter
    {
        public ISignatureUnit signatureUnit { get; protected set; }

        string hashName = null;
        CipherModePadding? cipherModePadding = null;

        /// <summary>
        /// Unlike the base class, this constructor reads the unit without a null check, so a null
        /// unit throws NullReferenceException.
        /// </summary>
        public DsaCardSignatureFormatter(ISignatureUnit signatureUnit)
        {
            this.signatureUnit = signatureUnit;

            hashName = signatureUnit.GetSignKey().HashAlgorithmName;
            cipherModePadding = signatureUnit.GetSignKey().CipherModePadding;
        }

        public override void SetHashAlgorithm(string strName)
        {
            if (strName == null)
            {
                throw new ArgumentNullException("strName");
            }

            hashName = strName;
        }

        /// <summary>
        /// Overrides the DSA signing, so a key given to the inherited SetKey is not used here;
        /// signing goes to the unit, as in the base class.
        /// </summary>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(hashName);
            return (byte[])signatureUnit.SignHash(rgbHash, hashAlgorithm, cipherModePadding);
        }
    }

    public class RsaCardSignatureFormatter : RSAPKCS1SignatureFormatter, ICardSignatureFormatter
    {
        public ISignatureUnit signatureUnit { get; protected set; }

        string hashName = null;
        CipherModePadding? cipherModePadding = null;

        public RsaCardSignatureFormatter(ISignatureUnit signatureUnit)
        {
            this.signatureUnit = signatureUnit;

            hashName = signatureUnit.GetSignKey().HashAlgorithmName;
            cipherModePadding = signatureUnit.GetSignKey().CipherModePadding;
        }

        public override void SetHashAlgorithm(string strName)
        {
            if (strName == null)
            {
                throw new ArgumentNullException("strName");
            }

            hashName = strName;
        }

        /// <summary>
        /// Same routing for RSA: the inherited PKCS#1 signing is replaced by the unit's SignHash.
        /// </summary>
        public override byte[] CreateSignature(byte[] rgbHash)
        {
            HashAlgorithm hashAlgorithm = HashAlgorithm.Create(hashName);
            return (byte[])signatureUnit.SignHash(rgbHash, hashAlgorithm, cipherModePadding);
        }
    }

}

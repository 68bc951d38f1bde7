/*
 * Signs a digest with an ECDsa key, which comes from the constructor or from SetKey.
 * SetHashAlgorithm must be called before CreateSignature, or CreateSignature throws
 * CryptoException.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;

namespace Model.SignatureFormatter
{
    /// <summary>
    /// Produces ECDsa signatures. As with the card formatters, CreateSignature takes the digest.
    /// </summary>
    public class ECDsaSignatureFormatter : AsymmetricSignatureFormatter
    {
        private HashAlgorithm hashAlgorithm;
        private ECDsa key;

        public ECDsaSignatureFormatter(AsymmetricAlgorithm key)
        {
            // A null key is allowed here and leaves the formatter without a key until SetKey is
            // called.
            if (key != null) this.key = (ECDsa)key;
        }

        public override byte[] CreateSignature(byte[] data)
        {
            if (key == null) throw new CryptoException("missingKey");
            if (hashAlgorithm == null) throw new CryptoException("missingHashAlgorithm");
            if (data == null) throw new ArgumentNullException("data missing");

            // data is the digest made with the configured algorithm.
            return key.SignHash(data);
        }

        public override void SetHashAlgorithm(string name)
        {
            // Null falls back to SHA256. An unknown name makes CreateFromName return null, and
            // CreateSignature then throws for a missing hash algorithm.
            if (name == null) name = "SHA256";
            hashAlgorithm = (HashAlgorithm)global::System.Security.Cryptography.CryptoConfig.CreateFromName(name);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null) throw new ArgumentNullException("key missing");
            // A key that is not ECDsa throws InvalidCastException.
            this.key = (ECDsa)key;
        }
    }
}

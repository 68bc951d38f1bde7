/*
 * Verifies ECDsa signatures over a given digest. Both the key and a hash algorithm must be set
 * before VerifySignature, which passes the digest and the signature to the key's VerifyHash.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;

namespace Model.SignatureFormatter
{
    public class ECDsaSignatureDeformatter : AsymmetricSignatureDeformatter
    {
        private HashAlgorithm hashAlgorithm;

        private ECDsa key;

        public override bool VerifySignature(byte[] hash, byte[] signature)
        {
            if (key == null) throw new CryptoException("missingKey");
            if (hashAlgorithm == null) throw new CryptoException("missingAlgoritnm");
            if (hash == null) throw new ArgumentNullException("hash missing");
            if (signature == null) throw new ArgumentNullException("signature missing");

            return key.VerifyHash(hash, signature);
        }

        public override void SetHashAlgorithm(string name)
        {
            // A null name means SHA256. For a name CryptoConfig cannot map, CreateFromName returns
            // null, the field stays null and VerifySignature throws.
            if (name == null) name = "SHA256";
            hashAlgorithm = (HashAlgorithm)CryptoConfig.CreateFromName(name);
        }

        public override void SetKey(AsymmetricAlgorithm key)
        {
            if (key == null) throw new ArgumentNullException("key missing");
            // Throws InvalidCastException for a key that is not ECDsa, for example an RSA key.
            this.key = (ECDsa)key;
        }
    }

}

/*
 * Adapts ECDsaSignatureFormatter so that signing is done by a signature unit rather than a local
 * private key. The base class receives only the unit's public key. CreateSignature hands the hash,
 * the current hash name and the padding to the unit's SignHash.
 */
using Quatenix;
using ElneRia.Common;
using Model.SignatureKeyDescription;
using Model.SignatureUnit;
using System;
using System.Security.Cryptography;

namespace Model.SignatureFormatter
{
    public class ECDsaCardSignatureFormatter : ECDsaSignatureFormatter, ICardSignatureFormatter
    {
        public ISignatureUnit signatureUnit { get; protected set; }

        private string hashName = null;

        private CipherModePadding? cipherModePadding;

        private ECDsaCardSignatureFormatter(AsymmetricAlgorithm key) : base(key)
        {
        }

        /// <summary>
        /// The public key of the unit's sign key goes to the base constructor. Its hash name and
        /// padding become the defaults for signing.
        /// </summary>
        public ECDsaCardSignatureFormatter(ISignatureUnit signatureUnit) : this(((ECDsaSignatureKeyDescription)signatureUnit.GetSignKey()).ECDsaPublicKey)
        {
            this.signatureUnit = signatureUnit;
            hashName = signatureUnit.GetSignKey().HashAlgorithmName;
            cipherModePadding = signatureUnit.GetSignKey().CipherModePadding;
        }

        /// <summary>
        /// Replaces the hash name taken from the key, so later CreateSignature calls use this one.
        /// </summary>
        public override void SetHashAlgorithm(string strName)
        {
            if (strName == null) throw new ArgumentNullException("strName");
            hashName = strName;
            base.SetHashAlgorithm(hashName);
        }

        /// <summary>
        /// rgbHash is passed through as already computed; the HashAlgorithm created from the name
        /// goes along with it, and nothing is hashed here.
        /// </summary>
        public override byte[] CreateSignature(Byte[] rgbHash)
        {
            var hashAlg = HashAlgorithm.Create(hashName);
            return (byte[])signatureUnit.SignHash(rgbHash, hashAlg, cipherModePadding);
        }
    }
}

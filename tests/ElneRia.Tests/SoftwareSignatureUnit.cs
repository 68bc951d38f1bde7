/*
 * Gives tests a signature unit whose only working member is GetSignKey, returning the key
 * description passed in, so code that chooses by the key can be checked without any card.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElneRia.Common;
using Model.SignatureKeyDescription;
using Model.SignatureUnit;
using SmartCard.UserInterface.PinPad;

namespace ElneRia.Tests
{
    /// <summary>
    /// A signature unit with only a key description, for the rules that choose by the key.
    /// </summary>
    public class SoftwareSignatureUnit : ISignatureUnit
    {
        private readonly ISignatureKeyDescription key;

        public SoftwareSignatureUnit(ISignatureKeyDescription key)
        {
            this.key = key;
        }

        /// <summary>
        /// There is no user certificate, and UI only keeps what is assigned to it.
        /// </summary>
        public X509Certificate2 UserCertificate => null;
        public IPinEntryUI UI { get; set; }
        public ISignatureKeyDescription GetSignKey() => key;
        /// <summary>
        /// Signing, password change and the certificate chain all throw NotSupportedException, so a
        /// test using this unit fails if the code under test reaches any of them.
        /// </summary>
        public IEnumerable<byte> SignHash(HashAlgorithm hash, CipherModePadding? cm) => throw new NotSupportedException();
        public IEnumerable<byte> SignHash(IEnumerable<byte> hash, HashAlgorithm hashAlgorithm, CipherModePadding? cm) => throw new NotSupportedException();
        public void ChangePassword() => throw new NotSupportedException();
        public List<X509Certificate2> GetCertificateChain() => throw new NotSupportedException();
    }
}

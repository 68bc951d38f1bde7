/*
 * Abstracts a signing device that holds a certificate and a signing key, signs digests, changes
 * its password through a PIN entry UI and reports its key. The derived interfaces add optional
 * abilities: PIN retry counts, transport PINs and unblocking.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElneRia.Common;
using Model.SignatureKeyDescription;
using SmartCard.UserInterface.PinPad;

namespace Model.SignatureUnit
{
    public interface IPinRetryCount : ISignatureUnit
    {
        int PinRetryCount { get; }
    }

    public interface IHasTransportPin : ISignatureUnit
    {
        void UseTransportPin();

        bool IsTransportProtected();
    }

    public interface IHasPUK : ISignatureUnit
    {
        void UnblockPassword();
    }
    
    public interface ISignatureUnit
    {
        X509Certificate2 UserCertificate { get; }

        IEnumerable<byte> SignHash(HashAlgorithm hash, CipherModePadding? cm);
        
        /// <summary>
        /// The card formatters call this with the digest, a HashAlgorithm made from the key's hash
        /// name and the key's padding, then cast the result to byte[].
        /// </summary>
        IEnumerable<byte> SignHash(IEnumerable<byte> hash, HashAlgorithm hashAlgorithm, CipherModePadding? cm);

        void ChangePassword();

        SmartCard.UserInterface.PinPad.IPinEntryUI UI { get; set; }

        List<X509Certificate2> GetCertificateChain();
        
        ISignatureKeyDescription GetSignKey();
    }

    public interface IKeyDescription
    {
        string AlgorithmName { get; }
        string SizeDescription { get; }
    }
}

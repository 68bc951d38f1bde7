/*
 * Signature unit backed by a PKCS#12 file instead of a card. The constructor loads the user
 * certificate with its private key using the given password, and signing uses that key with PKCS#1
 * padding. The certificate chain is the user certificate followed by two fixed intermediate
 * certificates.
 */
using SmartCard.UserInterface.PinPad;
using System;
using System.Collections.Generic;
using System.Linq;
using ElneRia.Common;
using System.Security.Cryptography.X509Certificates;
using Quatenix.Certificate;
using Model.SignatureKeyDescription;
using System.Security.Cryptography;

namespace Model.SignatureUnit
{
    public class Pkcs12SignatureUnit : ISignatureUnit
    {
        public IPinEntryUI UI { get; set; }
        public X509Certificate2 UserCertificate { get; private set; }

        public Pkcs12SignatureUnit(string pkcs12File, string password, IPinEntryUI ui)
        {
            UI = ui;
            // A wrong password or an unreadable file makes X509Certificate2 throw here, so an
            // instance never exists without a loaded certificate.
            UserCertificate = new X509Certificate2(pkcs12File,password,X509KeyStorageFlags.DefaultKeySet);
        }

        public void ChangePassword()
        {
            throw new NotImplementedException();
        }

        public bool CachePassword
        {
            get 
            {
                return true; 
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public IKeyDescription KeyInfo
        {
            get 
            {
                // Only RSA keys are described, by key size: a 2048-bit key yields
                // RsaKeyDescription(2048), and any other key type throws CryptographicException.
                if (UserCertificate.PublicKey.Key is RSA)
                {
                    return new RsaKeyDescription(((RSA)UserCertificate.PublicKey.Key).KeySize);
                }
                else
                {
                    throw new CryptographicException("Unknown key type");
                }
            }
        }

        public IEnumerable<byte> SignHash(HashAlgorithm hash, CipherModePadding? cm)
        {
            // Signs the algorithm's Hash value, so the hash must already have been computed on
            // that instance.
            return SignHash(hash.Hash, hash, cm);
        }

        public IEnumerable<byte> SignHash(IEnumerable<byte> hash, HashAlgorithm hashAlgorithm, CipherModePadding? cm)
        {
            AsymmetricSignatureFormatter sigGen;
  
            // Only PKCS#1 is handled; null or any other padding throws NotImplementedException
            // before the key is used.
            if (cm == CipherModePadding.PKCS1)
            {
                // The private key is cast to RSACryptoServiceProvider, so it must have been loaded
                // as that type.
                sigGen = new RSAPKCS1SignatureFormatter((RSACryptoServiceProvider)UserCertificate.PrivateKey);
            }
            else
            {
                throw new NotImplementedException("I can only handle PKCS#1 padding at the moment.");
            }

            // The name given to the formatter is the ToString result of the algorithm object.
            sigGen.SetHashAlgorithm(hashAlgorithm.ToString());

            return sigGen.CreateSignature(hash.ToArray());
        }

        public List<X509Certificate2> GetCertificateChain()
        {
            // A new list is built on each call, with the user certificate first and the
            // intermediates after it.
            return new List<X509Certificate2>() 
                {
                    UserCertificate,
                    // Add Intermediary Certificates
                    PrireroCertificates.PrireroAdvanced1,
                    PrireroCertificates.Prirero2006
                };
        }

        public ISignatureKeyDescription GetSignKey()
        {
            throw new NotImplementedException();
        }
    }
}

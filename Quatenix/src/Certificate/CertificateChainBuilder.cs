using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Quatenix.Certificate.Store;

namespace Quatenix.Certificate
{
    public static class CertificateChainBuilder
    {
        /// <summary>
        /// The certificate and its issuers up to a trusted certificate of the store, each issuer
        /// checked by its signature; null when the chain does not reach a trusted one.
        /// </summary>
        public static IEnumerable<X509Certificate2> Build(X509Certificate2 certificate, SimpleCertificateStore store)
        {
            var chain = new List<X509Certificate2> { certificate };
            var candidates = store.TrustedCertificates.Concat(store.IntermediateCertificates).ToList();
            var current = certificate;
            while (!store.TrustedCertificates.Any(t => t.RawData.SequenceEqual(current.RawData)))
            {
                var issuer = candidates.FirstOrDefault(c => !chain.Contains(c) && c.Subject == current.Issuer && IsSignedBy(current, c));
                if (issuer == null)
                    return null;
                chain.Add(issuer);
                current = issuer;
            }
            return chain;
        }

        private static bool IsSignedBy(X509Certificate2 certificate, X509Certificate2 issuer)
        {
            try
            {
                CertificateConverter.CertToBouncyCert(certificate).Verify(CertificateConverter.CertToBouncyCert(issuer).GetPublicKey());
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}

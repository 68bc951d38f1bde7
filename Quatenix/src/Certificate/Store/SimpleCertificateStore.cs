using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Quatenix.Certificate.Store
{
    /// <summary>
    /// Trusted anchors and intermediate certificates to build chains from.
    /// </summary>
    public class SimpleCertificateStore
    {
        private readonly List<X509Certificate2> trusted;
        private readonly List<X509Certificate2> intermediate;

        public SimpleCertificateStore(IEnumerable<X509Certificate2> trusted, IEnumerable<X509Certificate2> intermediate)
        {
            this.trusted = new List<X509Certificate2>(trusted ?? new X509Certificate2[0]);
            this.intermediate = new List<X509Certificate2>(intermediate ?? new X509Certificate2[0]);
        }

        public IEnumerable<X509Certificate2> TrustedCertificates
        {
            get { return trusted; }
        }

        public IEnumerable<X509Certificate2> IntermediateCertificates
        {
            get { return intermediate; }
        }

        public void AddTrustedCertificate(X509Certificate2 certificate)
        {
            trusted.Add(certificate);
        }

        public void AddIntermediateCertificate(X509Certificate2 certificate)
        {
            intermediate.Add(certificate);
        }
    }

    /// <summary>
    /// The anchors the program trusts for its services. The maker's certificates are not part of
    /// this repository, so it starts empty.
    /// </summary>
    public class PrireroStore : SimpleCertificateStore
    {
        public static readonly PrireroStore instance = new PrireroStore();

        private PrireroStore() : base(null, null)
        {
        }
    }
}

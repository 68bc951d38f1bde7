/*
 * Parses a .NET certificate's raw DER bytes into a BouncyCastle certificate, for the extension
 * reading and signature checks elsewhere.
 */
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;

namespace Quatenix.Certificate
{
    public static class CertificateConverter
    {
        public static Org.BouncyCastle.X509.X509Certificate CertToBouncyCert(X509Certificate2 certificate)
        {
            return new X509CertificateParser().ReadCertificate(certificate.RawData);
        }
    }
}

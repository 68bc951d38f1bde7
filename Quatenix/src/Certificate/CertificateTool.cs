/*
 * Reads revocation addresses and the subject's place from a certificate, parsing it afresh into
 * BouncyCastle form on each call. The two URL methods share Extension, which unwraps an extension
 * into an ASN.1 object, and Uri, which keeps only URI-type general names. A certificate lacking
 * the extension gives an empty array rather than null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

namespace Quatenix.Certificate
{
    /// <summary>
    /// What a certificate tells about where to check it and whose it is.
    /// </summary>
    public static class CertificateTool
    {
        /// <summary>
        /// The OCSP addresses of the authority information access extension.
        /// </summary>
        public static IEnumerable<string> GetOcspUrls(X509Certificate2 certificate)
        {
            var extension = Extension(certificate, X509Extensions.AuthorityInfoAccess);
            // No extension means no addresses, so callers get an empty array, never null.
            if (extension == null)
                return new string[0];
            // Only access descriptions whose method is OCSP are kept; CA issuer entries and
            // locations that are not URIs drop out.
            return AuthorityInformationAccess.GetInstance(extension).GetAccessDescriptions()
                .Where(d => d.AccessMethod.Equals(AccessDescription.IdADOcsp))
                .Select(d => Uri(d.AccessLocation)).Where(u => u != null).ToArray();
        }

        /// <summary>
        /// The addresses of the CRL distribution points.
        /// </summary>
        public static IEnumerable<string> GetCrlUrls(X509Certificate2 certificate)
        {
            var extension = Extension(certificate, X509Extensions.CrlDistributionPoints);
            if (extension == null)
                return new string[0];
            // Relative names cannot be turned into addresses, so only full-name points count; one
            // point may list several names, which SelectMany flattens.
            return CrlDistPoint.GetInstance(extension).GetDistributionPoints()
                .Where(p => p.DistributionPointName != null && p.DistributionPointName.PointType == DistributionPointName.FullName)
                .SelectMany(p => GeneralNames.GetInstance(p.DistributionPointName.Name).GetNames())
                .Select(Uri).Where(u => u != null).ToArray();
        }

        /// <summary>
        /// The place the subject names (L), else its country (C).
        /// </summary>
        public static string GetLocation(X509Certificate2 certificate)
        {
            var subject = CertificateConverter.CertToBouncyCert(certificate).SubjectDN;
            var values = subject.GetValueList(X509Name.L);
            // Falls back to the country when no locality is present; with neither, the empty
            // string is returned.
            if (values.Count == 0)
                values = subject.GetValueList(X509Name.C);
            return values.Count == 0 ? "" : values[0].ToString();
        }

        private static Asn1Object Extension(X509Certificate2 certificate, DerObjectIdentifier oid)
        {
            var value = CertificateConverter.CertToBouncyCert(certificate).GetExtensionValue(oid);
            // GetExtensionValue gives the OCTET STRING that wraps the extension; its octets hold
            // the DER of the extension itself.
            return value == null ? null : Asn1Object.FromByteArray(value.GetOctets());
        }

        private static string Uri(GeneralName name)
        {
            return name.TagNo == GeneralName.UniformResourceIdentifier ? DerIA5String.GetInstance(name.Name).GetString() : null;
        }
    }
}

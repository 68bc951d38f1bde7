/*
 * Builds an OCSP request for one certificate, identified by its issuer and serial, posts it over
 * HTTP, and returns the parsed answer only when the responder reports success. Every other outcome
 * throws RevocationCheckException, whose message is formatted from its arguments.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Ocsp;
using Quatenix.Net;

namespace Quatenix.Certificate.Revocation
{
    public class RevocationCheckException : Exception
    {
        public RevocationCheckException(string format, params object[] args) : base(string.Format(format, args))
        {
        }
    }

    public static class OcspChecker
    {
        /// <summary>
        /// Asks the responder at url about the certificate with the serial (a DER INTEGER) that
        /// issuer issued.
        /// </summary>
        public static OcspResp GetOcspResponse(byte[] encodedSerial, string url, X509Certificate2 issuer)
        {
            // PositiveValue reads the encoded integer as an unsigned magnitude, so a leading zero
            // byte does not change the serial.
            var serial = DerInteger.GetInstance(Asn1Object.FromByteArray(encodedSerial)).PositiveValue;
            var generator = new OcspReqGenerator();
            generator.AddRequest(new CertificateID(CertificateID.HashSha1, CertificateConverter.CertToBouncyCert(issuer), serial));
            var answer = new SimpleUriTool().Post(new Uri(url), generator.Generate().GetEncoded(), "application/ocsp-request");
            // A network failure comes back from Post as null rather than as an exception, so it is
            // turned into one here.
            if (answer == null)
                throw new RevocationCheckException("No OCSP answer from {0}.", url);
            var response = new OcspResp(answer);
            if (response.Status != OcspRespStatus.Successful)
                throw new RevocationCheckException("The OCSP responder {0} answered with status {1}.", url, response.Status);
            return response;
        }
    }
}

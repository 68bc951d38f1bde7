/*
 * Obtains a time stamp token over a byte array: it hashes the bytes with SHA-256, posts a time
 * stamp query over HTTP with Basic authentication, and checks the reply against the request before
 * returning the encoded token. For HTTPS it installs ValidationCallback, which accepts the server
 * only when its chain builds to a trust anchor of PrireroStore. Transport errors, a failure status
 * and a missing token surface as TsaException.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

using Quatenix.Certificate.Store;


namespace ElneRia.PdfSignature
{
    /// <summary>
    /// Http(s) communication with a time stamp authority
    /// </summary>
    public class TsaHandler
    {
        /// <summary>
        /// Request timeout in milliseconds.
        /// </summary>
        private static readonly int TSA_TIMEOUT = 5000;
        private static readonly string OID_SHA256 = "2.16.840.1.101.3.4.2.1";

        /// <summary>
        /// Fetches a time stamp and returns the encoded time stamp token on success. Throws a TsaException on failure.
        /// </summary>
        /// <param name="signatureBytes"></param>
        /// <param name="url"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public static byte[] GetTimestampToken(byte[] signatureBytes, string url, string userName, string password)
        {
            // Create Request
            SHA256 sha256 = SHA256.Create();
            byte[] hash = sha256.ComputeHash(signatureBytes);

            TimeStampRequestGenerator requestGenerator = new TimeStampRequestGenerator();
            // Asks the TSA to include its signing certificate in the token.
            requestGenerator.SetCertReq(true);
            // The nonce comes from local clock ticks; Validate below checks that the response
            // echoes it along with the hash and algorithm.
            BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks);
            TimeStampRequest timeStampRequest = requestGenerator.Generate(OID_SHA256, hash, nonce);
            byte[] requestBytes = timeStampRequest.GetEncoded();

            // Get TSA response.
            byte[] output;
            try
            {
                output = GetTSAResponse(requestBytes, url, userName, password);
            }
            catch (Exception e)
            {
                // Any transport error is wrapped so the caller sees a TsaException carrying the
                // same message.
                throw new TsaException(e.Message, e);
            }

            // Validate TSA response.
            TimeStampResponse response = new TimeStampResponse(output);
            // Throws a TSP validation exception, not a TsaException, when the response does not
            // match the request.
            response.Validate(timeStampRequest);

            PkiFailureInfo failure = response.GetFailInfo();
            // Missing failure info counts as zero, meaning no failure bits are set.
            int value = (failure == null) ? 0 : failure.IntValue;
            if (value != 0)
                throw new TsaException("Failed to apply timestamp");

            TimeStampToken token = response.TimeStampToken;
            if (token == null)
                throw new TsaException("no token received");

            return token.GetEncoded();
        }

        private static byte[] GetTSAResponse(byte[] requestBytes, string url, string userName, string password)
        {
            // ServicePointManager's callback is process-wide, so it also governs HTTPS certificate
            // checks of later requests in the process.
            ServicePointManager.ServerCertificateValidationCallback =
                   new RemoteCertificateValidationCallback(ValidationCallback);


            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(new Uri(url));
            request.ContentType = "application/timestamp-query";
            request.ContentLength = requestBytes.Length;
            request.Method = "POST";
     
            // The Basic header is added directly so it goes out with the first request;
            // Credentials is also set for servers that send a challenge.
            string svcCredentials = userName + ":" + password;
            svcCredentials = Convert.ToBase64String(Encoding.Default.GetBytes(svcCredentials));
            request.Headers.Add("Authorization", "Basic " + svcCredentials);
            request.Credentials = new NetworkCredential(userName, password);
            // The 5000 ms limit applies to getting the request stream and the response.
            request.Timeout = TSA_TIMEOUT;
            


            Stream reqStream = request.GetRequestStream();
            reqStream.Write(requestBytes, 0, requestBytes.Length);
            reqStream.Close();

            WebResponse response = request.GetResponse();
            Stream responseStream = response.GetResponseStream();

            byte[] output;
            var buffer = new byte[0x1000];
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                // Reads until Read returns 0; that final pass writes zero bytes, leaving the
                // output unchanged.
                do
                {
                    read = responseStream.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, read);
                } while (read != 0);
                output = ms.ToArray();
            }
            response.Close();


            return output;
        }
        internal static bool ValidationCallback(object sender, X509Certificate x509Certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // A host name mismatch always rejects; other policy errors from the platform are
            // ignored, since the decision comes from the chain built below.
            if (sslPolicyErrors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
                return false;

            var trust = PrireroStore.instance.TrustedCertificates;
            var inter = PrireroStore.instance.IntermediateCertificates;

            // build a chain
            Mono.Security.X509.X509Chain monoChain = new Mono.Security.X509.X509Chain();
            // Candidate certificates are those of the platform's chain plus every intermediate in
            // PrireroStore.
            for (var e = chain.ChainElements.GetEnumerator(); e.MoveNext();)
            {
                monoChain.LoadCertificate(new Mono.Security.X509.X509Certificate(e.Current.Certificate.GetRawCertData()));
            }
            foreach (X509Certificate2 cert in inter)
                monoChain.LoadCertificate(new Mono.Security.X509.X509Certificate(cert.GetRawCertData()));

            {
                // Anchors are rebuilt from the store on each call, so changes to PrireroStore's
                // trusted certificates apply to the next connection.
                Mono.Security.X509.X509CertificateCollection anchors = new Mono.Security.X509.X509CertificateCollection();
                foreach (X509Certificate2 cert in trust)
                    anchors.Add(new Mono.Security.X509.X509Certificate(cert.GetRawCertData()));
                monoChain.TrustAnchors = anchors;
            }

            // Trust comes only from PrireroStore's trust anchors, not from the system store.
            return monoChain.Build(new Mono.Security.X509.X509Certificate(x509Certificate.GetRawCertData()));
        }

    }
}

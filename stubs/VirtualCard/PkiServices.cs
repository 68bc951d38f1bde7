// Part of the stand-in for a CardOS card: the test CA's CRL, OCSP responder and time-stamp
// authority (RFC 3161) on 127.0.0.1, done with BouncyCastle.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace VirtualCard
{
    /// <summary>
    /// GET /crl, POST /ocsp, POST /tsa; the time-stamp authority answers only requests that
    /// carry its Basic user and password.
    /// </summary>
    public class PkiServices
    {
        /// <summary>
        /// No revocation is ever recorded in this stub, so the CRL it returns always lists no
        /// revoked certificates, whereas a CA's CRL lists every unexpired certificate it has
        /// revoked.
        /// </summary>
        private readonly TestPki pki;
        private readonly HttpListener listener = new HttpListener();
        private readonly string authorization;
        private long serial;

        public PkiServices(TestPki pki, int port, string tsaUser, string tsaPassword)
        {
            this.pki = pki;
            authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(tsaUser + ":" + tsaPassword));
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    try
                    {
                        Answer(context);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("{0}: {1}", context.Request.Url, e.Message);
                        context.Response.StatusCode = 400;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        private void Answer(HttpListenerContext context)
        {
            var request = new MemoryStream();
            context.Request.InputStream.CopyTo(request);
            byte[] answer;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/crl":
                    answer = Crl();
                    context.Response.ContentType = "application/pkix-crl";
                    break;
                case "/ocsp":
                    answer = Ocsp(new OcspReq(request.ToArray()));
                    context.Response.ContentType = "application/ocsp-response";
                    break;
                case "/tsa":
                    if (context.Request.Headers["Authorization"] != authorization)
                    {
                        context.Response.StatusCode = 401;
                        return;
                    }
                    answer = TimeStamp(new TimeStampRequest(request.ToArray()));
                    context.Response.ContentType = "application/timestamp-reply";
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            context.Response.OutputStream.Write(answer, 0, answer.Length);
        }

        private Asn1SignatureFactory CaSigner
        {
            get { return new Asn1SignatureFactory("SHA256WITHRSA", pki.CaKey.Private); }
        }

        private byte[] Crl()
        {
            var generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(pki.CaCertificate.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow);
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            return generator.Generate(CaSigner).GetEncoded();
        }

        /// <summary>
        /// Good for the certificates the CA issued, unknown for any other.
        /// </summary>
        private byte[] Ocsp(OcspReq request)
        {
            var generator = new BasicOcspRespGenerator(pki.CaCertificate.GetPublicKey());
            var issued = new[] { pki.UserCertificate, pki.TsaCertificate };
            foreach (var id in request.GetRequestList().Select(r => r.GetCertID()))
            {
                // Status depends only on the issuer and on the serial matching the user or TSA
                // certificate, so this stub never answers revoked, a status that an OCSP responder
                // gives for a revoked certificate.
                bool known = id.MatchesIssuer(pki.CaCertificate) && issued.Any(c => c.SerialNumber.Equals(id.SerialNumber));
                generator.AddResponse(id, known ? CertificateStatus.Good : new UnknownStatus());
            }
            var response = generator.Generate(CaSigner, new[] { pki.CaCertificate }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, response).GetEncoded();
        }

        private byte[] TimeStamp(TimeStampRequest request)
        {
            var tokenGenerator = new TimeStampTokenGenerator(pki.TsaKey.Private, pki.TsaCertificate, TspAlgorithms.Sha256, "1.2.3.4.1");
            tokenGenerator.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { pki.TsaCertificate })));
            var generator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
            return generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
        }
    }
}

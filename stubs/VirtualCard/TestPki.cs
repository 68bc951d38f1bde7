// Part of the stand-in for a CardOS card: the small test PKI it is personalised with.
using System;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace VirtualCard
{
    /// <summary>
    /// A CA, a user certificate (sha256WithRSAEncryption, RSA 2048) and a time-stamping
    /// certificate, made anew at each start.
    /// With a service port the user certificate names the CRL and OCSP addresses on 127.0.0.1.
    /// </summary>
    public class TestPki
    {
        public AsymmetricCipherKeyPair CaKey { get; private set; }
        public X509Certificate CaCertificate { get; private set; }
        public AsymmetricCipherKeyPair UserKey { get; private set; }
        public X509Certificate UserCertificate { get; private set; }
        public AsymmetricCipherKeyPair TsaKey { get; private set; }
        public X509Certificate TsaCertificate { get; private set; }

        private static readonly SecureRandom Random = new SecureRandom();

        public TestPki(string cardholder, int servicePort)
        {
            CaKey = NewKey();
            UserKey = NewKey();
            var caName = new X509Name("CN=ElneRia Test CA, O=Sample Vendor Ltd, C=AT");

            var generator = NewGenerator(caName, caName, CaKey.Public);
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
            CaCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private));

            generator = NewGenerator(caName, new X509Name("CN=" + cardholder + ", L=Wien, C=AT"), UserKey.Public);
            generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.NonRepudiation));
            if (servicePort != 0)
            {
                string baseUrl = "http://127.0.0.1:" + servicePort;
                var crlPoint = new DistributionPoint(new DistributionPointName(new GeneralNames(
                    new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/crl"))), null, null);
                generator.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new[] { crlPoint }));
                generator.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(
                    new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "/ocsp"))));
            }
            UserCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private));

            TsaKey = NewKey();
            generator = NewGenerator(caName, new X509Name("CN=ElneRia Test TSA, O=Sample Vendor Ltd, C=AT"), TsaKey.Public);
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            TsaCertificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", CaKey.Private));
        }

        private static AsymmetricCipherKeyPair NewKey()
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(Random, 2048));
            return keyGenerator.GenerateKeyPair();
        }

        private static X509V3CertificateGenerator NewGenerator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, Random).Add(BigInteger.One));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(2));
            generator.SetPublicKey(publicKey);
            return generator;
        }
    }
}

/*
 * Unit tests of the core library that need no card or window. They check the static algorithm
 * tables of the RSA and ECDSA signature descriptions, the key description and formatter built from
 * a certificate, the configuration file and the HTML of a table info. Certificates for the key
 * test come from a fresh VirtualCard.TestPki and are re-signed by its CA with the algorithm under
 * test, so the hash that the description reports follows that algorithm. The configuration test
 * works in a new folder under the temp path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Configuration;
using Content.Info;
using Model.SignatureDescription;
using Model.SignatureFormatter;
using Model.SignatureKeyDescription;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.X509;
using Xunit;

namespace ElneRia.Tests
{
    /// <summary>
    /// The rules of ElneRia.Core: signature descriptions, key descriptions, formatters,
    /// configuration and table infos.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// Init sets static fields, and a failed Init leaves them null, so each assert depends on
        /// the call just before it. Init(128) finds no RSA entry and clears shaName, yet
        /// Register(128) still gives SHA256. ECDSA accepts 256 but not 192 or 384, and
        /// Register(384) falls back to the sha256 URI.
        /// </summary>
        [Fact]
        public void SignatureDescriptionsKnowTheirLengthsAndRegisterFallsBackTo256()
        {
            Assert.True(RSASignatureDescription.Init(512));
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha512", RSASignatureDescription.xmlAlgorithmUri);
            Assert.True(RSASignatureDescription.Init(1));
            Assert.Equal("http://www.w3.org/2000/09/xmldsig#rsa-sha1", RSASignatureDescription.xmlAlgorithmUri);
            Assert.False(RSASignatureDescription.Init(128));
            Assert.Null(RSASignatureDescription.shaName);
            RSASignatureDescription.Register(128);
            Assert.Equal("SHA256", RSASignatureDescription.shaName);

            Assert.False(ECDsaSignatureDescription.Init(192));
            Assert.True(ECDsaSignatureDescription.Init(256));
            Assert.Equal("prime256v1", ECDsaSignatureDescription.curveName);
            Assert.False(ECDsaSignatureDescription.Init(384));
            Assert.Null(ECDsaSignatureDescription.xmlAlgorithmUri);
            ECDsaSignatureDescription.Register(384);
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256", ECDsaSignatureDescription.xmlAlgorithmUri);
        }

        /// <summary>
        /// Each call makes a new TestPki, which generates three RSA 2048 keys. It then issues a
        /// one-day certificate with serial 2 for the user key and subject, signed by the CA key
        /// with signatureAlgorithm. The signature algorithm, not the key, therefore decides the
        /// hash.
        /// </summary>
        private static X509Certificate2 Certificate(string signatureAlgorithm)
        {
            var pki = new VirtualCard.TestPki("Erika Mustermann", 0);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.Two);
            generator.SetIssuerDN(pki.CaCertificate.SubjectDN);
            generator.SetSubjectDN(pki.UserCertificate.SubjectDN);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(pki.UserKey.Public);
            return new X509Certificate2(generator.Generate(new Asn1SignatureFactory(signatureAlgorithm, pki.CaKey.Private)).GetEncoded());
        }

        [Fact]
        public void KeyDescriptionOfAnRsaCertificateAndTheFormatterItChooses()
        {
            var key = ASignatureKeyDescription.GetSignatureKey(Certificate("SHA256WITHRSA"));
            Assert.IsType<RsaSignatureKeyDescription>(key);
            Assert.Equal("RSA", key.KeyAlgoName);
            Assert.Equal(2048, key.KeySize);
            Assert.Equal("SHA256", key.HashAlgorithmName);
            Assert.Equal("2.16.840.1.101.3.4.2.1", key.HashOid.Value);
            Assert.Equal("http://www.w3.org/2001/04/xmlenc#sha256", key.HashMethodUri);
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", key.SignMethodUri);
            Assert.Equal(ElneRia.Common.CipherModePadding.PKCS1, key.CipherModePadding);
            // ToString joins the key algorithm type and the size in the form the signature-unit
            // tab shows.
            Assert.Equal(key.KeyAlgoType + " - 2048 bit", key.ToString());

            var md5Key = ASignatureKeyDescription.GetSignatureKey(Certificate("MD5WITHRSA"));
            Assert.Equal("MD5", md5Key.HashAlgorithmName);
            // An MD5 certificate still yields a key description naming MD5, but asking it for an
            // XML hash URI throws.
            Assert.Throws<NotSupportedException>(() => md5Key.HashMethodUri);

            var unit = new SoftwareSignatureUnit(key);
            Assert.IsType<RsaCardSignatureFormatter>(CardSignatureFormatter.Create(unit));
            Assert.IsType<RsaCardSignatureFormatter>(key.NewSignatureFormatter(unit));
            // With no signature unit the factory gives the base formatter, not the RSA one.
            Assert.IsType<CardSignatureFormatter>(CardSignatureFormatter.Create(null));
        }

        [Fact]
        public void ConfigurationWritesDefaultsAndStoresATypedPasswordEncrypted()
        {
            var folder = Path.Combine(Path.GetTempPath(), "elneria-config-" + Guid.NewGuid());
            var file = Path.Combine(folder, "ElneRia.config");
            // The constructor writes the file with its defaults at once, so the URL is already in
            // its text.
            var configuration = new ElneRiaConfiguration(file);
            Assert.Equal("https://timestamp.example:10318", configuration.Settings.TimeStamp.TimestampUrl);
            Assert.Equal("", configuration.Settings.TimeStamp.TimestampPassword);
            Assert.Contains("timestampUrl=\"https://timestamp.example:10318\"", File.ReadAllText(file));

            // A password typed into the file as plain text is read on the next load. That load
            // writes the attribute back empty, yet a third load still returns the password, so it
            // is kept somewhere other than that plain attribute.
            File.WriteAllText(file, File.ReadAllText(file).Replace("timestampPassword=\"\"", "timestampPassword=\"s3cr3t pass\""));
            Assert.Equal("s3cr3t pass", new ElneRiaConfiguration(file).Settings.TimeStamp.TimestampPassword);
            var written = File.ReadAllText(file);
            Assert.DoesNotContain("s3cr3t", written);
            Assert.Contains("timestampPassword=\"\"", written);
            Assert.Equal("s3cr3t pass", new ElneRiaConfiguration(file).Settings.TimeStamp.TimestampPassword);
            // Reached only when every assert passed; a failed run leaves the folder behind.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Only non-null strings are compatible, and each of the two entries should become one HTML
        /// row.
        /// </summary>
        private class Table : TableInfo<string>
        {
            public override string Title => "Table";
            public override int Order => 1;
            public override bool IsCompatibleWith(string informationObject) => informationObject != null;
            protected override Dictionary<string, string> GetInformations(string informationObject) =>
                new Dictionary<string, string> { { "Name", informationObject }, { "Status", "ok" } };
        }

        [Fact]
        public void TableInfoWritesOneRowAnEntry()
        {
            var html = new Table().GetInformation((object)"Erika");
            Assert.StartsWith("<html>", html);
            Assert.Contains("<tr><td>Name</td> <td>Erika</td></tr>", html);
            Assert.Contains("<tr><td>Status</td> <td>ok</td></tr>", html);
            // The object overload turns down a value that is not a string, here a boxed int.
            Assert.False(new Table().IsCompatibleWith((object)42));
        }
    }
}

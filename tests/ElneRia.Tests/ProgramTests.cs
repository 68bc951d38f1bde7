/*
 * End-to-end tests that drive the ElneRia window through ProgramWindow against virtual cards in
 * its readers. Each test puts a fresh card in a reader with Use, clicks an operation, answers its
 * dialogs and checks the tabs, buttons, messages and files that result. Answer and AnswerFile
 * return the prompt of the dialog they reply to, TakeMessage the next message, and Done whether
 * the operation has ended. The card that Use starts in a slot also serves CRL, OCSP and time
 * stamps on port 35970 plus the slot. The last test starts a second program on a display of its
 * own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Ocsp;
using Xunit;

namespace ElneRia.Tests
{
    /// <summary>
    /// Each job of the program, through its window, against the virtual cards.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The operations an activated card offers, in the window's order; the tests that compare
        /// against it append the unblock button.
        /// </summary>
        private static readonly string[] Activated = { "Exit", "Sign PDF", "Sign XML File", "Verify XML Signature", "Change the signature password" };
        private readonly ProgramWindow program = ProgramWindow.Instance;
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder, which
        /// nothing deletes.
        /// </summary>
        private readonly string folder = Path.Combine(ProgramWindow.ConfigFolder, "files-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
        }

        private static void WaitUntil(Func<bool> condition)
        {
            // Polls every 100 ms for at most 300 tries, about 30 seconds, then asserts once more,
            // so a condition still false at the end fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition());
        }

        private string UnitTab()
        {
            // Empty while no card is shown, so a tab can be compared before and after an
            // insertion.
            return program.Tabs.Contains("Signatureunit information") ? program.Tab("Signatureunit information") : "";
        }

        /// <summary>
        /// The reader chosen in the window, then a fresh card in it, which the view shows when
        /// the signature-unit tab names its new certificate.
        /// </summary>
        private void Use(int slot, string type, string state)
        {
            program.ChooseReader(VirtualCards.Readers[slot]);
            // Kept so the wait does not pass on the previous card's tab, which also starts with
            // Certificate Serial#. Each new card has a new certificate, so its tab differs.
            var before = UnitTab();
            // Slot 0 serves on 35970, the port that SignPdf writes into the time-stamp URL; slot 1
            // serves on 35971.
            VirtualCards.Insert(slot, type, state, "--service-port " + (35970 + slot));
            WaitUntil(() => UnitTab().StartsWith("Certificate Serial#") && UnitTab() != before && program.Buttons.Contains("Exit"));
        }

        [Fact]
        public void AboutTabShowsProductVersionCopyrightAndImage()
        {
            Assert.Equal("About", program.Tabs.First());
            Assert.Equal("This is the ElneRia v1.0.0. (c) by Sample Vendor Ltd, 2016", program.Tab("About"));
            Assert.True(program.TabHasImage("About"));
        }

        [Fact]
        public void CardTabsOfBothCardsFollowTheReaderChosen()
        {
            // The virtual card names Erika Mustermann on a 5.0 card and Max Mustermann on a 5.3
            // card, and the tab titles follow the card type.
            Use(0, "5.0", "activated");
            Assert.Equal(new[] { "About", "CardOS v5.0 smartcard information", "Signatureunit information", "CardOS v5.0 qualified signature application information" }, program.Tabs);
            Assert.Equal("Serial Number\t50-00-12-34-56-78\nStatus\tOperational", program.Tab("CardOS v5.0 smartcard information"));
            Assert.Equal("Cardholder name\tErika Mustermann\nTransport PIN\tused", program.Tab("CardOS v5.0 qualified signature application information"));

            // A card still in transport state shows no cardholder row, and its transport PIN reads
            // unused.
            Use(1, "5.3", "transport");
            Assert.Equal(new[] { "About", "CardOS v5.3 smartcard information", "Signatureunit information", "CardOS v5.3 qualified signature application information" }, program.Tabs);
            Assert.Equal("Serial Number\t53-00-12-34-56-78\nStatus\tOperational", program.Tab("CardOS v5.3 smartcard information"));
            Assert.Equal("Transport PIN\tunused", program.Tab("CardOS v5.3 qualified signature application information"));
        }

        [Fact]
        public void SignatureUnitTabShowsTheCertificateAndPinRetries()
        {
            Use(1, "5.3", "activated");
            var rows = program.Tab("Signatureunit information").Split('\n');
            // The serial is random for each card, so only its form is checked.
            Assert.Matches("^Certificate Serial#\t[0-9A-F]{16,18}$", rows[0]);
            Assert.Equal("Certificate Subject\tC=AT, L=Wien, CN=Max Mustermann", rows[1]);
            Assert.Equal("Certificate Issuer\tC=AT, O=Sample Vendor Ltd, CN=ElneRia Test CA", rows[2]);
            // Only the date and time pattern is checked, since validity starts a day before the
            // card was made.
            Assert.Matches(@"^Certificate Validity\t\d\d\.\d\d\.\d{4} \d+:\d\d UTC.* - \d\d\.\d\d\.\d{4} ", rows[3]);
            Assert.EndsWith(" - 2048 bit", rows[4]);
            Assert.Equal("PIN retries remaining\t3", rows[5]);
        }

        [Fact]
        public void TransportPinActivationSetsPinAndPukAndChangesTheOperationsOffered()
        {
            Use(1, "5.3", "transport");
            Assert.Equal(new[] { "Exit", "Verify XML Signature", "Unblock card with Transport-PIN." }, program.Buttons);

            // The dialogs come in this order: Transport-PIN, new PIN twice, new PUK twice. A
            // message follows each of the two new values, and a last one follows the whole
            // activation.
            program.Click("Unblock card with Transport-PIN.");
            Assert.Equal("Please enter the Transport-PIN.", program.Answer(VirtualCards.TransportPin));
            Assert.Equal("Please enter the new PIN.", program.Answer("111111"));
            Assert.Equal("Please confirm the new PIN.", program.Answer("111111"));
            Assert.Equal("PIN successfully set.", program.TakeMessage());
            Assert.Equal("Please enter the new PUK.", program.Answer("22222222"));
            Assert.Equal("Please confirm the new PUK.", program.Answer("22222222"));
            Assert.Equal("PUK successfully set.", program.TakeMessage());
            Assert.Equal("PIN and PUK successfully initialised.", program.TakeMessage());
            Assert.True(program.Done());
            // After activation the buttons match those of a card inserted activated, and the
            // transport PIN reads used.
            Assert.Equal(Activated.Concat(new[] { "Unblock the signature password" }), program.Buttons);
            Assert.Equal("Transport PIN\tused", program.Tab("CardOS v5.3 qualified signature application information"));
        }

        [Fact]
        public void ChangeThePinThenUnblockItWithThePukAfterThreeWrongOnes()
        {
            Use(1, "5.3", "activated");
            // The PIN becomes 777777, so VirtualCards.Pin is wrong from here on.
            program.Click("Change the signature password");
            Assert.Equal("Please enter the current PIN.", program.Answer(VirtualCards.Pin));
            program.Answer("777777");
            program.Answer("777777");
            Assert.True(program.Done());

            var xml = Path.Combine(folder, "doc.xml");
            File.WriteAllText(xml, "<doc/>");
            // Three signings with the old PIN use up the three retries. The first two messages
            // carry the WrongPin reason and the third does not; afterwards the tab shows the PIN
            // as blocked.
            for (int i = 1; i <= 3; i++)
            {
                program.Click("Sign XML File");
                program.AnswerFile(xml);
                program.AnswerFile(Path.Combine(folder, "signed" + i + ".xml"));
                program.Answer(VirtualCards.Pin);
                Assert.Equal(i < 3 ? "The PIN you entered was not valid(WrongPin)" : "The PIN you entered was not valid", program.TakeMessage());
                Assert.True(program.Done());
            }
            Assert.EndsWith("PIN retries remaining\tBLOCKED", program.Tab("Signatureunit information"));

            // The PUK restores three retries without asking for a new PIN, so the PIN set above
            // still signs.
            program.Click("Unblock the signature password");
            Assert.Equal("Please enter the PUK.", program.Answer(VirtualCards.Puk));
            Assert.Equal("PIN unblocked.", program.TakeMessage());
            Assert.True(program.Done());
            Assert.EndsWith("PIN retries remaining\t3", program.Tab("Signatureunit information"));

            program.Click("Sign XML File");
            program.AnswerFile(xml);
            program.AnswerFile(Path.Combine(folder, "signed.xml"));
            program.Answer("777777");
            Assert.StartsWith("Signed document saved as", program.TakeMessage());
            Assert.True(program.Done());
        }

        private string Verify(string file)
        {
            program.Click("Verify XML Signature");
            program.AnswerFile(file);
            var message = program.TakeMessage();
            Assert.True(program.Done());
            return message;
        }

        [Fact]
        public void SignXmlThenVerifyItOnceItsRootIsTrustedAndSeeAnAlteredFileFail()
        {
            Use(0, "5.0", "activated");
            var xml = Path.Combine(folder, "order.xml");
            var signed = Path.Combine(folder, "order_signed.xml");
            File.WriteAllText(xml, "<order><item>book</item></order>");
            program.Click("Sign XML File");
            Assert.Equal("Select Xml Document", program.AnswerFile(xml));
            Assert.Equal("Save as", program.AnswerFile(signed));
            Assert.Equal("Please enter the signature PIN.", program.Answer(VirtualCards.Pin));
            Assert.Equal("Signed document saved as " + signed, program.TakeMessage());
            Assert.True(program.Done());
            Assert.Contains("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", File.ReadAllText(signed));

            Assert.Equal("Signature Invalid", Verify(signed));
            // Picks the single embedded certificate whose subject equals its issuer and trusts it;
            // Single fails if there is not exactly one.
            var root = Regex.Matches(File.ReadAllText(signed), "<X509Certificate>([^<]*)</X509Certificate>").Cast<Match>()
                .Select(match => new X509Certificate2(Convert.FromBase64String(match.Groups[1].Value))).Single(certificate => certificate.Subject == certificate.Issuer);
            program.TrustRoot(root.RawData);
            Assert.Equal("Signature OK", Verify(signed));
            File.WriteAllText(signed, File.ReadAllText(signed).Replace("book", "car"));
            Assert.Equal("Signature Invalid", Verify(signed));
        }

        /// <summary>
        /// Signs the PDF and returns the signatures of the signed file, each checked against the
        /// bytes of its own byte range.
        /// </summary>
        private SignerInformation[] SignPdf(string password, string pdf)
        {
            var config = Path.Combine(ProgramWindow.ConfigFolder, "PRIRERO", "ElneRia.config");
            // Points the time-stamp URL at the TSA of the card in slot 0, with user tsa, the
            // virtual card's default, and the password under test.
            var text = Regex.Replace(File.ReadAllText(config), "timestampUrl=\"[^\"]*\"", "timestampUrl=\"http://127.0.0.1:35970/tsa\"");
            text = Regex.Replace(text, "timestampUser=\"[^\"]*\"", "timestampUser=\"tsa\"");
            File.WriteAllText(config, Regex.Replace(text, "timestampPassword=\"[^\"]*\"", "timestampPassword=\"" + password + "\""));

            // Gives contract_signed.pdf for contract.pdf and, on re-signing,
            // contract_signed_signed.pdf.
            var signedPdf = pdf.Replace(".pdf", "_signed.pdf");
            program.Click("Sign PDF");
            program.AnswerFile(pdf);
            Assert.Equal("Save signed PDF as", program.AnswerFile(signedPdf));
            program.Answer(VirtualCards.Pin);
            Assert.Equal("Signed document saved as: " + signedPdf, program.TakeMessage());
            Assert.True(program.Done());
            // The typed password must not remain as plain text in the config once it has been
            // used.
            Assert.DoesNotContain(password, File.ReadAllText(config));

            var bytes = File.ReadAllBytes(signedPdf);
            var content = Encoding.ASCII.GetString(bytes);
            // An update appended to the file as it was.
            Assert.StartsWith(Encoding.ASCII.GetString(File.ReadAllBytes(pdf)), content);
            Assert.Contains("/Filter/Adobe.PPKLite/SubFilter/adbe.pkcs7.detached", content);
            Assert.Contains("/Location(Wien)", content);
            // There is one ByteRange for each signature. For [0 100 1102 50], the signed bytes are
            // 0 to 99 and 1102 to 1151. The hex is read from 101 for 1000 characters, skipping the
            // delimiters at 100 and 1101, and yields 500 bytes of CMS.
            var signers = Regex.Matches(content, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Cast<Match>().Select(match =>
            {
                var range = match.Groups.Cast<Group>().Skip(1).Select(g => int.Parse(g.Value)).ToArray();
                var signedBytes = bytes.Skip(range[0]).Take(range[1]).Concat(bytes.Skip(range[2]).Take(range[3])).ToArray();
                var hex = content.Substring(range[1] + 1, range[2] - range[1] - 2);
                var cms = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
                var signature = new CmsSignedData(new CmsProcessableByteArray(signedBytes), cms);
                // Each CMS must hold exactly one signer, certified to the slot-0 cardholder, that
                // verifies over its own byte range, and exactly two certificates.
                var signer = signature.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
                var certificates = signature.GetCertificates("Collection");
                var certificate = certificates.GetMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
                Assert.Equal("CN=Erika Mustermann,L=Wien,C=AT", certificate.SubjectDN.ToString());
                Assert.True(signer.Verify(certificate));
                Assert.Equal(2, certificates.GetMatches(null).Count);
                // The revocation attribute holds the responder's OCSP answer ([1]; CRLs are [0]).
                var revocation = (Asn1Sequence)signer.SignedAttributes[new DerObjectIdentifier("1.2.840.113583.1.1.8")].AttrValues[0];
                var ocsp = (Asn1TaggedObject)revocation[0];
                Assert.Equal(1, ocsp.TagNo);
                // The first element inside the [1] entry is parsed as a complete OCSP response.
                var response = new OcspResp(OcspResponse.GetInstance(((Asn1Sequence)ocsp.GetObject())[0]));
                Assert.Equal(OcspRespStatus.Successful, response.Status);
                return signer;
            }).ToArray();
            Assert.Contains("/T(Signature" + signers.Length + ")", content);
            return signers;
        }

        [Fact]
        public void SignPdfTwiceWithChainRevocationDataAndTimeStampOnlyWithTheRightPassword()
        {
            Use(0, "5.0", "activated");
            var timeStamp = Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
            var pdf = Path.Combine(folder, "contract.pdf");
            var document = new PdfSharp.Pdf.PdfDocument();
            document.AddPage();
            document.Save(pdf);
            // secret is the virtual card's default TSA password, so the first signature carries a
            // time-stamp token.
            var signer = SignPdf("secret", pdf).Single();
            Assert.NotNull(signer.UnsignedAttributes[timeStamp]);

            // Re-signing with a wrong password still succeeds. The earlier signature keeps its
            // token, while the new one, refused by the TSA with 401, has no unsigned attributes.
            var signers = SignPdf("wrong", pdf.Replace(".pdf", "_signed.pdf"));
            Assert.Equal(2, signers.Length);
            Assert.NotNull(signers[0].UnsignedAttributes[timeStamp]);
            Assert.Null(signers[1].UnsignedAttributes);
        }

        [Fact]
        public void RemovedAndInsertedCardUpdatesTheView()
        {
            Use(1, "5.3", "activated");
            // Without a card only the About tab and the operations that need no card remain.
            VirtualCards.Remove(1);
            WaitUntil(() => program.Tabs.SequenceEqual(new[] { "About" }));
            Assert.Equal(new[] { "Exit", "Verify XML Signature" }, program.Buttons);
            VirtualCards.Insert(1, "5.3", "activated");
            WaitUntil(() => program.Tabs.Contains("Signatureunit information"));
            Assert.Equal(Activated.Concat(new[] { "Unblock the signature password" }), program.Buttons);
        }

        [Fact]
        public void ConfigurationAndLogAreWritten()
        {
            var config = File.ReadAllText(Path.Combine(ProgramWindow.ConfigFolder, "PRIRERO", "ElneRia.config"));
            Assert.Contains("<timeStamp help=\"BITTE", config);
            Assert.Contains(">>> ElneRia started. <<<", File.ReadAllText(Path.Combine(Path.GetTempPath(), "ElneRia.log")));
        }

        [Fact]
        public void ExitEndsTheProgramWithCodeZero()
        {
            // A display of its own, so that no click can reach the other tests' window.
            using (var display = Process.Start("Xvfb", ":98 -screen 0 1280x800x24"))
            {
                // Runs ElneRia.exe from the test output folder under mono, with its own config
                // home so the shared config is left untouched.
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElneRia.exe") + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "home");
                start.EnvironmentVariables["DISPLAY"] = ":98";
                // Its log goes elsewhere, so that the log test sees only the window's program.
                start.EnvironmentVariables["TMPDIR"] = folder;
                var process = Process.Start(start);
                try
                {
                    string window = "";
                    // Tries up to 600 times at 100 ms, about a minute, to find a window titled
                    // exactly ElneRia; an empty result means none yet.
                    for (int i = 0; i < 600 && window == ""; i++)
                    {
                        Thread.Sleep(100);
                        window = Xdotool("search --name ^ElneRia$");
                    }
                    Thread.Sleep(2000);
                    // The Exit button comes first in the bar at the top left.
                    Xdotool("mousemove --window " + window.Split('\n')[0] + " 40 17 click 1");
                    Assert.True(process.WaitForExit(30000));
                    Assert.Equal(0, process.ExitCode);
                }
                finally
                {
                    // Runs whether or not the asserts passed, so neither the program nor the
                    // display outlives the test.
                    if (!process.HasExited)
                        process.Kill();
                    display.Kill();
                }
            }
        }

        private static string Xdotool(string arguments)
        {
            var start = new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["DISPLAY"] = ":98";
            using (var process = Process.Start(start))
            {
                // The output is read to its end before the wait, so a full pipe cannot stall the
                // child; an empty string means xdotool printed nothing.
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}

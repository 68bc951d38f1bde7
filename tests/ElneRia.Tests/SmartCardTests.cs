/*
 * Exercises the card layer against virtual CardOS 5.0 and 5.3 cards, each test first inserting
 * cards in a named state into reader slots and then connecting by slot. The tests cover reader and
 * card type detection, PIN checks with the retry counter, activation from transport state, PIN
 * change, unblocking through a signature unit, signing and TLV parsing.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Model.SignatureUnit;
using Quatenix;
using SmartCard;
using SmartCard.CardOS;
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;
using SmartCard.UserInterface.PinPad;
using Xunit;

namespace ElneRia.Tests
{
    /// <summary>
    /// The card layer through pcsc-lite and vpcd to the virtual cards.
    /// </summary>
    public class SmartCardTests
    {
        /// <summary>
        /// Reference of the user PIN; the PUK is verified under 0x8A and changed under 0x82, and
        /// the transport PIN is checked under 0x9E.
        /// </summary>
        private const byte PinId = 0x81;

        private static CardOSCard Connect(int slot)
        {
            return (CardOSCard)SmartCardFactory.CreateSmartcard(VirtualCards.Readers[slot], true);
        }

        /// <summary>
        /// Selects file 1FFF first so every check starts from the same file whatever the test
        /// selected before; the answers are typed in turn.
        /// </summary>
        private static PinVerificationResult Verify(CardOSCard card, byte reference, params string[] answers)
        {
            card.SelectFile(new byte[] { 0x1F, 0xFF });
            return VerifyPin.PinVerification(card, reference, 6, 12, 0xFF, new ScriptedUI(answers), new VerifyMessages());
        }

        [Fact]
        public void ReadersCardTypesAndCardData()
        {
            VirtualCards.Insert(0, "5.0", "activated");
            VirtualCards.Insert(1, "5.3", "activated");
            Assert.Equal(VirtualCards.Readers, CardReader.ReaderList.ToArray());
            Assert.Equal(VirtualCards.Readers, CardReader.ReaderListWithCard.ToArray());

            using (var card = Connect(0))
            {
                Assert.IsType<CardOS50Card>(card);
                Assert.Equal(SmartCardType.CardOS50, SmartCardFactory.CardType(card.Reader));
                Assert.Equal(3, card.GetPinRetryCnt(PinId));
            }
            using (var card = Connect(1))
                Assert.IsType<CardOS53Card>(card);

            // Removing the card in slot 1 leaves only reader 0 in the card list, and connecting to
            // the empty reader with false gives null instead of a card.
            VirtualCards.Remove(1);
            Assert.Equal(new[] { VirtualCards.Readers[0] }, CardReader.ReaderListWithCard.ToArray());
            Assert.Null(SmartCardFactory.CreateSmartcard(VirtualCards.Readers[1], false));
        }

        [Fact]
        public void VerifyPinRightWrongShortCancelledBlockedThenUnblockWithPuk()
        {
            VirtualCards.Insert(0, "5.0", "activated");
            using (var card = Connect(0))
            {
                Assert.True(Verify(card, PinId, VirtualCards.Pin));

                // Retry counter trace: it starts at 3, this wrong PIN makes 2, the short and
                // cancelled entries leave 2, the next wrong PIN makes 1 and the one after blocks
                // it at 0, after which even the right PIN reports Blocked.
                var wrong = Verify(card, PinId, "654321");
                Assert.Equal(PinVerificationResult.ErrorType.WrongPin, wrong.Error);
                Assert.Equal(2, card.GetPinRetryCnt(PinId));

                // A PIN too short never reaches the card, so it costs no try.
                Assert.Equal(PinVerificationResult.ErrorType.WrongLength, Verify(card, PinId, "123").Error);
                Assert.Equal(PinVerificationResult.ErrorType.Cancelled, Verify(card, PinId, "").Error);
                Assert.Equal(2, card.GetPinRetryCnt(PinId));

                Verify(card, PinId, "654321");
                Assert.Equal(PinVerificationResult.ErrorType.Blocked, Verify(card, PinId, "654321").Error);
                Assert.Equal(PinVerificationResult.ErrorType.Blocked, Verify(card, PinId, VirtualCards.Pin).Error);
                Assert.Equal(0, card.GetPinRetryCnt(PinId));

                // Unblocking fails while the PUK is unverified; after the PUK is verified the same
                // call succeeds and the PIN works again.
                Assert.Throws<ReaderException>(() => card.Unblock(PinId, true));
                Assert.True(Verify(card, 0x8A, VirtualCards.Puk));
                card.Unblock(PinId, true);
                Assert.True(Verify(card, PinId, VirtualCards.Pin));
            }
        }

        [Fact]
        public void ActivationWithTheTransportPinSetsPinAndPukThenChangePin()
        {
            VirtualCards.Insert(1, "5.3", "transport");
            using (var card = Connect(1))
            {
                // In transport state the normal PIN is refused with TransportProtected until the
                // transport PIN has been verified with 5 and 5 in place of 6 and 12.
                card.SelectFile(new byte[] { 0x1F, 0xFF });
                Assert.True(card.VerifyTransportProtection(PinId, true));
                Assert.Equal(PinVerificationResult.ErrorType.TransportProtected, Verify(card, PinId, VirtualCards.Pin).Error);

                Assert.True(VerifyPin.PinVerification(card, 0x9E, 5, 5, 0xFF, new ScriptedUI(VirtualCards.TransportPin), new VerifyMessages()));
                // With false each change takes two answers, the new value and its repeat; once PIN
                // and PUK are both set, transport protection is gone.
                Assert.True(ModifyPin.ChangePin(card, PinId, 6, 12, 0xFF, false, new ScriptedUI("111111", "111111"), new ModifyMessages("PIN")));
                Assert.True(ModifyPin.ChangePin(card, 0x82, 8, 12, 0xFF, false, new ScriptedUI("22222222", "22222222"), new ModifyMessages("PUK")));
                Assert.False(card.VerifyTransportProtection(PinId, true));
                Assert.True(Verify(card, PinId, "111111"));

                // With true the current PIN is asked first: a repeat that differs fails with a
                // message, and a wrong current PIN fails and costs one try, leaving 2.
                var mismatch = new ScriptedUI("111111", "333333", "444444");
                Assert.False(ModifyPin.ChangePin(card, PinId, 6, 12, 0xFF, true, mismatch, new ModifyMessages()));
                Assert.Equal(new[] { "The two new PINs differ." }, mismatch.Messages);
                Assert.False(ModifyPin.ChangePin(card, PinId, 6, 12, 0xFF, true, new ScriptedUI("999999", "333333", "333333"), new ModifyMessages()));
                Assert.Equal(2, card.GetPinRetryCnt(PinId));
                Assert.True(ModifyPin.ChangePin(card, PinId, 6, 12, 0xFF, true, new ScriptedUI("111111", "333333", "333333"), new ModifyMessages()));
                Assert.True(Verify(card, PinId, "333333"));
            }
        }

        [Fact]
        public void AUnitUnblocksWithThePukOfItsOwnCardTypeAfterAUnitOfTheOtherTypeIsMade()
        {
            VirtualCards.Insert(0, "5.0", "activated");
            VirtualCards.Insert(1, "5.3", "activated");
            using (var card50 = Connect(0))
            using (var card53 = Connect(1))
            {
                var unit = new CardOs50QualifiedSignatureUnit((CardOS50Card)card50);
                // The 5.3 unit is made after the 5.0 unit and dropped; unblocking through the 5.0
                // unit must still succeed with only the PUK queued.
                new CardOs53QualifiedSignatureUnit((CardOS53Card)card53);
                var ui = new ScriptedUI(VirtualCards.Puk);
                unit.UI = ui;
                unit.UnblockPassword();
                Assert.Equal("PIN unblocked.", ui.Messages.Last());
            }
        }

        [Fact]
        public void ComputeSignatureOverASha256DigestInfo()
        {
            VirtualCards.Insert(0, "5.0", "activated");
            using (var card = Connect(0))
            {
                card.SelectMF();
                card.SelectFile(new byte[] { 0x11, 0x60 });
                card.SelectFileInCurrentDirectory(new byte[] { 0xC0, 0x01 });
                // The file holds a DER certificate followed by 100 more bytes: a 1,100-byte file
                // gives a 1,000-byte certificate whose outer 0x30 value is 996 bytes after a
                // 4-byte header.
                var file = card.ReadBinary();
                var entry = TlvParser.ParseTLVEntry(file);
                Assert.Equal(0x30, entry.Item1);
                var certificate = new X509Certificate2(file.Take(file.Length - 100).ToArray());
                Assert.Equal(file.Length - 100 - 4, entry.Item2.Count());

                var hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });
                // The hash prefix followed by the SHA-256 hash forms the DigestInfo that is signed
                // with PKCS #1 padding.
                var digestInfo = Iso7816Card.HashSignaturePrefix[typeof(SHA256)].Concat(hash).ToArray();
                card.SetCorrectSE(ElneRia.Common.CipherModePadding.PKCS1);
                // Without a verified PIN the card refuses to sign; the security environment is set
                // again after verification, before signing.
                Assert.Throws<ReaderException>(() => card.ComputeSignature(digestInfo));

                Assert.True(Verify(card, PinId, VirtualCards.Pin));
                card.SetCorrectSE(ElneRia.Common.CipherModePadding.PKCS1);
                var signature = card.ComputeSignature(digestInfo);
                Assert.True(certificate.GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        [Fact]
        public void GdoParsesIntoTagsAndValues()
        {
            VirtualCards.Insert(0, "5.0", "activated");
            using (var card = Connect(0))
            {
                card.SelectMF();
                card.SelectFile(new byte[] { 0x2F, 0x02 });
                // Both tags 5A and 5F20 are found in file 2F02; the data below, holding only an
                // unlisted 4F entry, raises ArgumentException when the flag is false.
                var values = TlvParser.ParseTLVWithLongTags(card.ReadBinary(), new[] { new byte[] { 0x5A }, new byte[] { 0x5F, 0x20 } }, true);
                Assert.Equal(2, values.Count);
            }
            Assert.Throws<ArgumentException>(() => TlvParser.ParseTLVWithLongTags(new byte[] { 0x4F, 0x01, 0x00 }, new[] { new byte[] { 0x5A } }, false));
        }
    }
}

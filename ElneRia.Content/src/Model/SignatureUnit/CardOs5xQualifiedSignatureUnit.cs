namespace Model.SignatureUnit
{
    using System.Collections.Generic;
    using Quatenix;
    using Quatenix.Log;
    using ElneRia.Common;
    using SmartCard;
    using SmartCard.CardOS;
    using SmartCard.Iso7816;

    /// <summary>
    /// Represents a qualified <see cref="ISignatureUnit"/> that supports a transport PIN and a PUK.
    /// </summary>
    public abstract class CardOs5xQualifiedSignatureUnit : SmartCardSignatureApplicationUnit
    {
        /// <summary>
        /// Two-byte file identifiers passed to SelectFile.
        /// </summary>
        protected static IEnumerable<byte> defaultSiggDfId = new byte[] { 0x1f, 0xff };
        protected static IEnumerable<byte> defaultCertDfId = new byte[] { 0x11, 0x60 };
        protected static IEnumerable<byte> defaultCardholderCertEfId = new byte[] { 0xc0, 0x01 };
        /// <summary>
        /// GetCertificateChain reads these four CA certificate files in this order. Unreadable ones
        /// are skipped.
        /// </summary>
        protected static IEnumerable<byte[]> defaultPrireroCaCertEfIds = new List<byte[]>() { new byte[] { 0x63, 0x01 }, new byte[] { 0x63, 0x02 }, new byte[] { 0x63, 0x03 }, new byte[] { 0x63, 0x04 } };

        /// <summary>
        /// The lengths are static and shared by every unit in this hierarchy; the transport PIN and
        /// PUK references are each unit's own, set by its constructor.
        /// </summary>
        protected byte defaultTransportPinIdBacktracking = 0x8b;
        protected static byte defaultPinIdBacktracking = 0x81;
        protected static int defaultPinMinLength = 6;
        protected static int defaultPinMaxLength = 12;

        protected byte defaultPukIdBacktracking = 0x8a;
        protected static int defaultPukMinLength = 8;
        protected static int defaultPukMaxLength = 12;

        protected static int defaultTransportPinMinLength = 5;
        protected static int defaultTransportPinMaxLength = 5;

        /// <summary>
        /// Passed as the padding byte to every PIN verification and modification of these units.
        /// </summary>
        protected static byte? defaultPinPaddingCharacter = 0xff;

        /// <summary>
        /// Initializes a new instance of the <see cref="CardOs5xQualifiedSignatureUnit"/> class.
        /// </summary>
        /// <param name="card">
        /// The card on which the qualified signature unit operates on.
        /// </param>
        /// <param name="default5xPukIdBacktracking">
        /// On the 5.x cards, these are the default BYTEs identifying the PUK.
        /// </param>
        /// <param name="default5xTransportPinIdBacktracking">
        /// On the 5.x cards, these are the default BYTEs identifying the transport PIN.
        /// </param>
        /// <param name="default5xPinMaxLength">
        /// The maximum length of the PIN; seems hardcoded on some smartcards.
        /// </param>
        public CardOs5xQualifiedSignatureUnit(CardOSCard card, byte default5xPukIdBacktracking, byte default5xTransportPinIdBacktracking, int default5xPinMaxLength)
            : base(card.Reader.ConnectedName, CardOs5xQualifiedSignatureUnit.defaultSiggDfId,
                  CardOs5xQualifiedSignatureUnit.defaultCardholderCertEfId, CardOs5xQualifiedSignatureUnit.defaultPinIdBacktracking,
                  CardOs5xQualifiedSignatureUnit.defaultPinMinLength, default5xPinMaxLength, CardOs5xQualifiedSignatureUnit.defaultPinPaddingCharacter)
        {
            this.defaultPukIdBacktracking = default5xPukIdBacktracking;
            this.defaultTransportPinIdBacktracking = default5xTransportPinIdBacktracking;
            CardOs5xQualifiedSignatureUnit.defaultPinMaxLength = default5xPinMaxLength;
            // This must follow the base constructor, which sets CertificateDf to the SigG DF. The
            // certificates live in a different DF.
            this.CertificateDf = defaultCertDfId;
            this.GTCertEfIds = defaultPrireroCaCertEfIds;
        }
    }
}

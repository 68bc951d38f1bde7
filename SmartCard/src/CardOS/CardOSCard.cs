using SmartCard.Iso7816;

namespace SmartCard.CardOS
{
    /// <summary>
    /// Life cycle states of a CardOS card.
    /// </summary>
    public enum LifeCycle : byte
    {
        Operational = 0x10,
        Administration = 0x20,
        Personalization = 0x24,
        Initialization = 0x26,
        Manufacturing = 0x34,
        Death = 0x3F
    }

    /// <summary>
    /// The CardOS commands beyond ISO 7816-4.
    /// </summary>
    public class CardOSCard : Iso7816Card
    {
        public CardOSCard(CardReader reader) : base(reader)
        {
        }

        public byte[] SerialNumber
        {
            get { return SendAPDU(new Apdu(0x00, 0xCA, 0x01, 0x81, 256), "Get serial number"); }
        }

        public LifeCycle LifeCycle
        {
            get { return (LifeCycle)SendAPDU(new Apdu(0x00, 0xCA, 0x01, 0x83, 256), "Get life cycle")[0]; }
        }

        /// <summary>
        /// True while the PIN of this reference is still protected by the transport PIN, which the
        /// card tells by answering 6984 to VERIFY without data. The status query changes no
        /// retry counter, so reset has no effect on CardOS 5.
        /// </summary>
        public bool VerifyTransportProtection(byte reference, bool reset)
        {
            SendAPDU(new Apdu(0x00, 0x20, 0x00, reference, 0), "PIN state", false);
            return StatusWord == 0x6984;
        }

        /// <summary>
        /// Tries left for the PIN: 0 when blocked, -1 when the card tells no number (the PIN is
        /// verified or still transport-protected).
        /// </summary>
        public int GetPinRetryCnt(byte reference)
        {
            SendAPDU(new Apdu(0x00, 0x20, 0x00, reference, 0), "PIN retry counter", false);
            var state = PinVerificationResult.FromStatus(StatusWord);
            return state.Error == PinVerificationResult.ErrorType.Blocked ? 0 : state.RetriesLeft;
        }

        /// <summary>
        /// RESET RETRY COUNTER after the PUK has been verified (P1 = 03, no data); CardOS 5 resets
        /// the counter this way whatever reset says.
        /// </summary>
        public void Unblock(byte reference, bool reset)
        {
            SendAPDU(new Apdu(0x00, 0x2C, 0x03, reference, 0), "Reset retry counter");
        }
    }
}

/*
 * Verifies a card PIN with VERIFY, typed on the reader's PIN pad when it has one, otherwise read
 * through IPinEntryUI and sent by the host. Both ways map the status word through
 * PinVerificationResult; PinBlock and StatusOf are shared with ModifyPin.
 */
using System.Linq;
using System.Text;
using SmartCard.Iso7816;
using SmartCard.PcSc.SecurePin;

namespace SmartCard.UserInterface.PinPad
{
    public static class VerifyPin
    {
        /// <summary>
        /// Verifies the PIN of the reference: on the reader's PIN pad if it has one, else asked
        /// through the UI and checked for its length before it is sent.
        /// </summary>
        public static PinVerificationResult PinVerification(Iso7816Card card, byte reference, int minLength, int maxLength, byte? padding, IPinEntryUI ui, VerifyMessages messages)
        {
            if (card.Reader.ReaderCapability != PinPadCapability.None)
                return PinVerificationWithPinPad(card, reference, minLength, maxLength, padding, ui, messages);

            string pin = ui.ReadPassword(messages.EnterPin);
            // An empty entry means the user cancelled, so nothing is sent.
            if (string.IsNullOrEmpty(pin))
                return new PinVerificationResult(PinVerificationResult.ErrorType.Cancelled);
            if (pin.Length < minLength || pin.Length > maxLength)
                return new PinVerificationResult(PinVerificationResult.ErrorType.WrongLength);

            // Sent without logging and without a status check, so the PIN stays out of the log and
            // FromStatus can map, say, 63C2 to WrongPin with 2 tries left.
            card.SendAPDU(new Apdu(0x00, 0x20, 0x00, reference, 0, PinBlock(pin, maxLength, padding)), "Verify PIN", false, false);
            return PinVerificationResult.FromStatus(card.StatusWord);
        }

        private static PinVerificationResult PinVerificationWithPinPad(Iso7816Card card, byte reference, int minLength, int maxLength, byte? padding, IPinEntryUI ui, VerifyMessages messages)
        {
            var structure = new PinVerifyStructure
            {
                bmFormatString = 0x82, // PIN position in bytes, ASCII
                bmPINBlockString = (byte)maxLength,
                bEntryValidationCondition = 0x02, // validation key
                bNumberMessage = 0x01,
                wLangId = 0x0409,
                abData = new Apdu(0x00, 0x20, 0x00, reference, 0, PinBlock("", maxLength, padding)).ToArray()
            };
            structure.SetPinExtraDigit((byte)minLength, (byte)maxLength);
            structure.ulDataLength = (uint)structure.abData.Length;

            ui.StartDisplay(false);
            try
            {
                ui.SetTitleMessage(messages.EnterPin);
                var response = card.Reader.SendAPDUWithPadinput(structure, ui.AddText, ui.SetText);
                var result = PinVerificationResult.FromStatus(StatusOf(response));
                // Only the shown text depends on the outcome: Timeout and Cancelled get their own
                // texts, and every other failure gets the general one.
                ui.SetText(result ? messages.EnterPinSuccess
                    : result.Error == PinVerificationResult.ErrorType.Cancelled ? messages.EnterPinCancelled
                    : result.Error == PinVerificationResult.ErrorType.Timeout ? messages.EnterPinTimeout
                    : messages.EnterPinFailure);
                return result;
            }
            finally
            {
                ui.StopDisplay();
            }
        }

        /// <summary>
        /// The PIN as ASCII digits, filled up with the padding byte to the maximum length.
        /// </summary>
        internal static byte[] PinBlock(string pin, int maxLength, byte? padding)
        {
            // Example: "1234" with maxLength 8 and padding 0xFF gives 31 32 33 34 FF FF FF FF;
            // without padding the block is just the four ASCII bytes, and a PIN longer than
            // maxLength is never cut.
            var block = Encoding.ASCII.GetBytes(pin).ToList();
            while (padding.HasValue && block.Count < maxLength)
                block.Add(padding.Value);
            return block.ToArray();
        }

        internal static ushort StatusOf(byte[] response)
        {
            // A response shorter than two bytes gives 0, which FromStatus maps to CardError.
            return response.Length < 2 ? (ushort)0 : (ushort)((response[response.Length - 2] << 8) | response[response.Length - 1]);
        }
    }
}

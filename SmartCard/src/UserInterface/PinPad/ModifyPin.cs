/*
 * Changes a card PIN with CHANGE REFERENCE DATA, either on the reader's PIN pad or through
 * IPinEntryUI. Without a pad, the host reads, length-checks and confirms the new PIN, then sends
 * padded PIN blocks without logging. With a pad, the APDU holds placeholder blocks for the reader
 * to fill, inside the UI's progress display.
 */
using System.Linq;
using SmartCard.Iso7816;
using SmartCard.PcSc.SecurePin;

namespace SmartCard.UserInterface.PinPad
{
    public static class ModifyPin
    {
        /// <summary>
        /// Changes the PIN of the reference (CHANGE REFERENCE DATA). With askCurrent the current
        /// PIN is asked and sent along; without it the card takes the new PIN alone, as for the
        /// first PIN after the transport PIN. Returns whether the card took the new PIN.
        /// </summary>
        public static bool ChangePin(Iso7816Card card, byte reference, int minLength, int maxLength, byte? padding, bool askCurrent, IPinEntryUI ui, ModifyMessages messages)
        {
            // P1 00 means the data holds the current and the new PIN; P1 01 means only the new
            // one.
            byte p1 = askCurrent ? (byte)0x00 : (byte)0x01;
            if (card.Reader.ReaderCapability != PinPadCapability.None)
                return ChangePinWithPinPad(card, reference, minLength, maxLength, padding, askCurrent, p1, ui, messages);

            var data = Enumerable.Empty<byte>();
            if (askCurrent)
            {
                string current = ui.ReadPassword(messages.ModifyCurrent);
                if (string.IsNullOrEmpty(current))
                    return false;
                // The current PIN's length is not checked here; the card judges it.
                data = VerifyPin.PinBlock(current, maxLength, padding);
            }
            string newPin = ui.ReadPassword(messages.ModifyStart);
            if (string.IsNullOrEmpty(newPin))
                return false;
            // Only the new PIN is checked for length: with 6 to 8, a five-digit PIN is refused
            // before anything is sent.
            if (newPin.Length < minLength || newPin.Length > maxLength)
            {
                ui.ShowMessage("The new PIN must have {0} to {1} digits.", minLength.ToString(), maxLength.ToString());
                return false;
            }
            if (ui.ReadPassword(messages.ModifyStartConfirm) != newPin)
            {
                ui.ShowMessage("The two new PINs differ.");
                return false;
            }
            data = data.Concat(VerifyPin.PinBlock(newPin, maxLength, padding));

            // Status check and logging are off, so a refusal comes back here instead of throwing,
            // and the PINs never reach the log.
            card.SendAPDU(new Apdu(0x00, 0x24, p1, reference, 0, data.ToArray()), "Change PIN", false, false);
            if (card.StatusWord != 0x9000)
            {
                ui.ShowMessage("The card refused the PIN change ({0}).", PinVerificationResult.FromStatus(card.StatusWord).Error.ToString());
                return false;
            }
            return true;
        }

        private static bool ChangePinWithPinPad(Iso7816Card card, byte reference, int minLength, int maxLength, byte? padding, bool askCurrent, byte p1, IPinEntryUI ui, ModifyMessages messages)
        {
            // With padding set, each block is maxLength padding bytes; with askCurrent a second
            // copy follows. For maxLength 8 the data is then 16 bytes, the old PIN going at offset
            // 0 and the new one at bInsertionOffsetNew = 8.
            var pinBlocks = VerifyPin.PinBlock("", maxLength, padding);
            if (askCurrent)
                pinBlocks = pinBlocks.Concat(pinBlocks).ToArray();
            var structure = new PinModifyStructure
            {
                bmFormatString = 0x82,
                bmPINBlockString = (byte)maxLength,
                bInsertionOffsetNew = askCurrent ? (byte)maxLength : (byte)0,
                bConfirmPIN = (byte)(PinInsertionConfirm.NewPin | (askCurrent ? PinInsertionConfirm.OldPin : 0)),
                bEntryValidationCondition = 0x02,
                bNumberMessage = askCurrent ? (byte)3 : (byte)2,
                wLangId = 0x0409,
                bMsgIndex2 = 1,
                bMsgIndex3 = 2,
                abData = new Apdu(0x00, 0x24, p1, reference, 0, pinBlocks).ToArray()
            };
            structure.SetPinExtraDigit((byte)minLength, (byte)maxLength);
            structure.ulDataLength = (uint)structure.abData.Length;

            ui.StartDisplay(false);
            try
            {
                var response = card.Reader.SendModifyAPDUWithPadinput(structure, messages, ui.AddText, ui.SetText, ui.SetTitleMessage);
                // Only 9000 counts as success; any other status, or a response shorter than two
                // bytes (status 0), gives false.
                return VerifyPin.StatusOf(response) == 0x9000;
            }
            finally
            {
                // Closes the display also when the reader call throws.
                ui.StopDisplay();
            }
        }
    }
}

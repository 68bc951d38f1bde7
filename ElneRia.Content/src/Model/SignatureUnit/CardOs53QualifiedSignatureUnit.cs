namespace Model.SignatureUnit
{
    using System;
    using Quatenix;
    using Quatenix.Log;
    using ElneRia.Common;
    using SmartCard;
    using SmartCard.CardOS;
    using SmartCard.CardOS.CardOS5x;
    using SmartCard.Iso7816;
    using SmartCard.UserInterface.PinPad;

    /// <summary>
    /// Represents a qualified <see cref="ISignatureUnit"/> on a CardOS v5.3 smartcard.
    /// </summary>
    public class CardOs53QualifiedSignatureUnit : CardOs5xQualifiedSignatureUnit, IHasTransportPin, ISignatureUnit, IHasPUK, IPinRetryCount
    {
        /// <summary>
        /// These 5.3-specific references are passed to the base constructor, which stores them in
        /// the unit's own fields.
        /// </summary>
        private static byte default53PukIdBacktracking = 0x82;

        private static byte default53TransportPinIdBacktracking = 0x9e;

        /// <summary>
        /// Initializes a new instance of the <see cref="CardOs53QualifiedSignatureUnit"/> class.
        /// </summary>
        /// <param name="card">
        /// The card on which the qualified signature unit operates on.
        /// </param>
        public CardOs53QualifiedSignatureUnit(CardOS53Card card)
            : base(card, CardOs53QualifiedSignatureUnit.default53PukIdBacktracking, CardOs53QualifiedSignatureUnit.default53TransportPinIdBacktracking, defaultPinMaxLength)
        {
        }

        /// <summary>
        /// Unblocks the card's PIN using the card's PUK.
        /// </summary>
        public void UnblockPassword()
        {
            Logger.Instance.Debug("Unblocking the PIN.");

            // Card is null when no card is present. The cast throws if the card is of another
            // type.
            using (CardOS53Card card = (CardOS53Card)this.Card) {
                if (card == null) {
                    throw new InvalidOperationException("Cannot find a proper smartcard.");
                }

                // The PUK is only usable after activation, so unblocking is refused while the
                // transport PIN is still active. This check opens its own connection.
                if (this.IsTransportProtected()) {
                    UI.ShowMessage("Please activate your card using the Transport PIN first!");
                    return;
                }

                // Select the SigG DF
                // This also ensures that a previously selected BCC folder won't interfere.
                card.SelectFile(defaultSiggDfId);
                Logger.Instance.Debug("SigG DF selected.");

                // Verify the PUK.
                VerifyMessages verifyMsg = new VerifyMessages()
                {
                    EnterPin = "Please enter the PUK.",
                    EnterPinFailure = "Verifying the PUK failed.",
                    EnterPinSuccess = "PUK verified"
                };

                // The PUK is verified on this connection with its own key reference and an 8 to 12
                // length range.
                PinVerificationResult pukVerification = SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(card, this.defaultPukIdBacktracking, CardOs53QualifiedSignatureUnit.defaultPukMinLength, CardOs53QualifiedSignatureUnit.defaultPukMaxLength, this.pinPaddingCharacter, UI, verifyMsg);

                if (!pukVerification) {
                    string msg = "The PUK you entered was not valid";
                    // The error type is appended to the message for every failure except a blocked
                    // PUK.
                    if (pukVerification.Error != PinVerificationResult.ErrorType.Blocked) {
                        msg += string.Format("({0})", pukVerification.Error);
                    }
                    UI.ShowMessage(msg);
                    return;
                }

                try {
                    // Unblock the signature PIN with the previously verified PUK.
                    card.Unblock(CardOs53QualifiedSignatureUnit.defaultPinIdBacktracking /* Signature PIN */, true);
                    UI.ShowMessage("PIN unblocked.");
                }
                catch (Exception e) {
                    // A failure is reported and logged, not rethrown.
                    UI.ShowMessage("Unblocking the PIN failed.");
                    Logger.Instance.DebugFormat("Unblocking the PIN failed: {0}", e);
                }
            }
        }

        /// <summary>
        /// Activates the card by using the Transport PIN and subsequently sets a PIN and a PUK.
        /// </summary>
        public void UseTransportPin()
        {
            Logger.Instance.Debug("Using the transport PIN.");
            using (CardOS53Card card = (CardOS53Card)this.Card) {
                if (card == null) {
                    throw new InvalidOperationException("Cannot find a proper smartcard.");
                }

                // Select the SigG DF.
                // This also ensures that a previously selected BCC folder won't interfere.
                card.SelectFile(defaultSiggDfId);
                Logger.Instance.Debug("SigG DF selected.");

                // Check whether the card allowed using the PIN at all.
                if (!this.IsTransportProtected()) {
                    // Activation is possible only once. A card without transport protection is
                    // left unchanged.
                    UI.ShowMessage("The transport PIN has already been used.");
                    return;
                }

                // Verify the Transport-PIN.
                VerifyMessages verifyMsg = new VerifyMessages()
                {
                    EnterPin = "Please enter the Transport-PIN.",
                    EnterPinFailure = "Verifying the Transport-PIN failed.",
                    EnterPinSuccess = "Transport-PIN verified"
                };

                // The transport PIN length is fixed at 5 (minimum and maximum are equal).
                PinVerificationResult tpinVerification = SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(card, this.defaultTransportPinIdBacktracking, CardOs53QualifiedSignatureUnit.defaultTransportPinMinLength, CardOs53QualifiedSignatureUnit.defaultTransportPinMaxLength, this.pinPaddingCharacter, UI, verifyMsg);

                if (!tpinVerification) {
                    UI.ShowMessage("The Transport-PIN you entered was not valid.");
                    return;
                }

                Logger.Instance.Debug("Transport PIN successfully validated.");

                // The *change* operation is used in this method, as it allows expiring the PIN. This skips the tedious
                // expiring process.

                // Initialise PIN
                bool success = false;
                // The loop repeats until SetPin succeeds, so a cancelled or failed entry prompts
                // again. The card is never left with a verified transport PIN but no user PIN.
                while (!success) {
                    if (this.SetPin(CardOs53QualifiedSignatureUnit.defaultPinIdBacktracking, "PIN", CardOs53QualifiedSignatureUnit.defaultPinMinLength, CardOs53QualifiedSignatureUnit.defaultPinMaxLength)) {
                        UI.ShowMessage("PIN successfully set.");
                        success = true;
                    }
                    else {
                        UI.ShowMessage("You must enter a PIN at this stage.");
                        success = false;
                    }
                }

                // Initialise PUK
                success = false;
                // The PUK is set only after the PIN has been set successfully.
                while (!success) {
                    if (this.SetPin(this.defaultPukIdBacktracking, "PUK", CardOs53QualifiedSignatureUnit.defaultPukMinLength, CardOs53QualifiedSignatureUnit.defaultPukMaxLength)) {
                        UI.ShowMessage("PUK successfully set.");
                        success = true;
                    }
                    else {
                        UI.ShowMessage("You must enter a PUK at this stage.");
                        success = false;
                    }
                }

                UI.ShowMessage("PIN and PUK successfully initialised.");
            }
        }

        /// <summary>
        /// Checks whether the card is still protected by its transport PIN.
        /// </summary>
        /// <param name="card">The card to check</param>
        /// <returns>True if the card is still transport protected.</returns>
        public static bool IsTransportProtected(CardOS53Card card)
        {
            // Static so callers can check a card they already hold. The caller's file selection is
            // restored afterwards.
            byte[] lastMFPath = null;
            bool protectionEnabled = false;

            try {
                // Save the current file path
                lastMFPath = card.SendAPDU(new Apdu(0x00, 0xca, 0x01, 0x87, 0x02, null), "Get path of CDF");

                // Read the protection state of the keys
                card.SelectFile(defaultSiggDfId);
                // The result is true only when both checks return true. An exception before the
                // first assignment also yields true, and one between the two keeps the PIN result.
                protectionEnabled = !card.VerifyTransportProtection(CardOs53QualifiedSignatureUnit.defaultPinIdBacktracking, true);
                protectionEnabled |= !card.VerifyTransportProtection(CardOs53QualifiedSignatureUnit.default53PukIdBacktracking, true);
            }
            catch (Exception e) {
                Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", e);
            }
            finally {
                // Try to restore the last file context. Ignore any errors.
                try {
                    // If the saved path could not be read, the MF is selected instead. Restore
                    // errors are ignored so they cannot replace the result.
                    if (lastMFPath == null) {
                        card.SelectMF();
                    }
                    else {
                        card.SelectFile(lastMFPath);
                    }
                }
                catch {
                }
            }

            // Return the result
            return !protectionEnabled;
        }

        /// <summary>
        /// Checks whether the card is still protected by its transport PIN.
        /// </summary>
        /// <returns>True if the card is still transport protected.</returns>
        public bool IsTransportProtected()
        {
            // Opens its own connection to the reader and closes it afterwards.
            using (CardOS53Card card = (CardOS53Card)this.Card) {
                return IsTransportProtected(card);
            }
        }

        /// <summary>
        /// Gets the remaining amount of PIN tries on a native card.
        /// </summary>
        public int PinRetryCount
        {
            get
            {
                using (CardOS53Card card = (CardOS53Card)this.Card) {
                    // The SigG DF is selected first, as the other PIN operations here do before
                    // addressing the signature PIN.
                    card.SelectFile(defaultSiggDfId);
                    return card.GetPinRetryCnt(CardOs53QualifiedSignatureUnit.defaultPinIdBacktracking);
                }
            }
        }
    }
}

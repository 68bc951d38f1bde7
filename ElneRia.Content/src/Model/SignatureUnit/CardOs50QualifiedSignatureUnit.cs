/*
 * Qualified signature unit for CardOS 5.0 cards that adds the transport PIN workflow to the CardOS
 * 5.x base. It passes its own PUK and transport-PIN references to the base constructor and hides
 * the base members for unblocking, the transport check and the retry counter with new versions.
 * Each member takes the card from the Card property inside a using block, so the card is disposed
 * when the member ends. Activation verifies the Transport PIN and then insists on a new PIN and
 * PUK. Unblocking verifies the PUK and resets the PIN, and it is refused while the card is still
 * transport-protected.
 */
using SmartCard.CardOS.CardOS5x;
using SmartCard.Iso7816;

namespace Model.SignatureUnit
{
    public class
        CardOs50QualifiedSignatureUnit : CardOs5xQualifiedSignatureUnit, IHasTransportPin
    {
        /// <summary>
        /// These reference bytes are handed to the base constructor; the static
        /// IsTransportProtected also uses default50PukIdBacktracking directly for the PUK check.
        /// </summary>
        private static byte default50PukIdBacktracking = 0x8A;
        private static byte default50TransportPinIdBacktracking = 0x8B;

        public CardOs50QualifiedSignatureUnit(CardOS50Card card)
            : base(
            card, default50PukIdBacktracking, default50TransportPinIdBacktracking,
            defaultPinMaxLength)
        {
        }

        /// <summary>
        /// Declared new, so a call through a base-class reference runs the base version instead of
        /// this one.
        /// </summary>
        public new void UnblockPassword()
        {
            Quatenix.Log.Logger.Instance.Debug("Unblocking the PIN.");
            using (CardOS50Card card = (CardOS50Card)Card)
            {
                if (card == null)
                {
                    throw new System.InvalidOperationException("Cannot find a proper samrtcard.");
                }

                // A transport-protected card is refused before the PUK is requested, and the user
                // is told to activate it first.
                if (IsTransportProtected())
                {
                    UI.ShowMessage("Please activate your card using the Transport PIN first!");
                    return;
                }
                card.SelectFile(defaultSiggDfId);
                Quatenix.Log.Logger.Instance.Debug("SigG DF selected.");
                SmartCard.VerifyMessages vfm = new SmartCard.VerifyMessages
                {
                    EnterPin = "Please enter the PUK.",
                    EnterPinFailure = "Verifying the PUK failed.",
                    EnterPinSuccess = "PUK verified",
                };
                // The result converts to bool for the success test. On failure, a non-Success
                // Error is appended without a space, so an error value X gives The PUK you entered
                // was not valid(X).
                SmartCard.Iso7816.PinVerificationResult vResult = SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(
                    card, defaultPukIdBacktracking,
                    defaultPukMinLength, defaultPukMaxLength, pinPaddingCharacter, UI, vfm);
                if (!vResult)
                {
                    string message = "The PUK you entered was not valid";
                    if (vResult.Error != PinVerificationResult.ErrorType.Success)
                    {
                        message += string.Format("({0})", vResult.Error);
                    }
                    UI.ShowMessage(message);
                    return;
                }

                try
                {
                    // Once the PUK is verified, the PIN reference is unblocked with reset set to
                    // true. Failures are shown and logged but not rethrown, so callers see a
                    // normal return either way.
                    card.Unblock(defaultPinIdBacktracking, reset: true);
                    UI.ShowMessage("PIN unblocked.");
                    return;
                }
                catch (System.Exception e)
                {
                    UI.ShowMessage("Unblocking the PIN failed.");
                    Quatenix.Log.Logger.Instance.DebugFormat("Unblocking the PIN failed: {0}", e);
                    return;
                }
            }
        }

        /// <summary>
        /// UseTransportPin and IsTransportProtected() serve IHasTransportPin, which this class
        /// lists again, so calls through that interface reach these versions rather than the base
        /// ones.
        /// </summary>
        public void UseTransportPin()
        {
            Quatenix.Log.Logger.Instance.Debug("Using the transport PIN.");
            using (CardOS50Card card = (CardOS50Card)Card)
            {
                if (card == null)
                {
                    throw new System.InvalidOperationException("Cannot find a proper smartcard.");
                }

                // The SigG DF is selected before the protection check and before the Transport PIN
                // verification.
                card.SelectFile(defaultSiggDfId);
                Quatenix.Log.Logger.Instance.Debug("SigG DF selected.");
                if (!IsTransportProtected())
                {
                    UI.ShowMessage("The transport PIN has already been used.");
                    return;
                }

                SmartCard.VerifyMessages vfm = new SmartCard.VerifyMessages
                {
                    EnterPin = "Please enter the Transport-PIN.",
                    EnterPinFailure = "Verifying the Transport-PIN failed.",
                    EnterPinSuccess = "Transport-PIN verified",
                };

                // An invalid Transport PIN ends activation with neither a PIN nor a PUK set.
                if (
                    SmartCard.UserInterface.PinPad.VerifyPin.PinVerification(card,
                        defaultTransportPinIdBacktracking,
                        defaultTransportPinMinLength, defaultTransportPinMaxLength, pinPaddingCharacter, UI,
                        vfm) == false)
                {
                    UI.ShowMessage("The Transport-PIN you entered was not valid.");
                    return;
                }

                Quatenix.Log.Logger.Instance.Debug("Transport PIN successfully validated.");

                bool pinSetSuccessfully = false;
                // The only way out of this loop is a successful SetPin: each false result shows a
                // message and asks again, and only an exception ends the loop early.
                while (!pinSetSuccessfully)
                {
                    if (SetPin(defaultPinIdBacktracking, "PIN", defaultPinMinLength, defaultPinMaxLength))
                    {
                        UI.ShowMessage("PIN successfully set.");
                        pinSetSuccessfully = true;
                    }
                    else
                    {
                        UI.ShowMessage("You must enter a PIN at this stage.");
                        pinSetSuccessfully = false;
                    }
                }

                bool pukSetSuccessfully = false;
                // The PUK is set the same way, and only after the PIN has succeeded.
                while (!pukSetSuccessfully)
                {
                    if (SetPin(defaultPukIdBacktracking, "PUK", defaultPukMinLength, defaultPukMaxLength))
                    {
                        UI.ShowMessage("PUK successfully set.");
                        pukSetSuccessfully = true;
                    }
                    else
                    {
                        UI.ShowMessage("You must enter a PUK at this stage.");
                        pukSetSuccessfully = false;
                    }
                }

                UI.ShowMessage("PIN and PUK successfully initialised.");
            }
        }

        /// <summary>
        /// Returns true only when both the PIN and the PUK still report transport protection. The
        /// current path is read first and restored in finally, falling back to the MF when it could
        /// not be read. Example: PIN and PUK checks both true leave isUnprotected false, so the
        /// result is true; a PIN check of false sets it true, so the result is false.
        /// </summary>
        new public static bool IsTransportProtected(CardOS50Card card)
        {
            byte[] savedPath = null;
            bool isUnprotected = false;
            try
            {
                savedPath = null;
                savedPath = card.SendAPDU(new SmartCard.Apdu(0x00, 0xCA, 0x01, 0x87, 2, null), "Get path of CDF", false, false);
                card.SelectFile(defaultSiggDfId);
                isUnprotected = !card.VerifyTransportProtection(defaultPinIdBacktracking, reset: true);
                isUnprotected |= !card.VerifyTransportProtection(default50PukIdBacktracking, reset: true);
            }
            catch (System.Exception e)
            {
                // The exception is logged and isUnprotected keeps its value so far; if the failure
                // comes before the first check, the card counts as protected.
                Quatenix.Log.Logger.Instance.DebugFormat("Exception while checking for compatibility: {0}", e);
            }
            finally
            {
                try
                {
                    if (null == savedPath)
                    {
                        card.SelectMF();
                    }
                    else
                    {
                        card.SelectFile(savedPath);
                    }
                }
                catch
                {
                }
            }

            // Errors while restoring the selection are ignored, so they cannot replace this
            // result.
            return !isUnprotected;
        }

        public new bool IsTransportProtected()
        {
            // The card taken from Card is disposed after the static check returns.
            using (CardOS50Card card = (CardOS50Card)Card)
            {
                return IsTransportProtected(card);
            }
        }

        public new int PinRetryCount
        {
            get
            {
                using (CardOS50Card card = (CardOS50Card)Card)
                {
                    card.SelectFile(defaultSiggDfId);
                    // Selects the SigG DF, then reads the retry counter of the PIN reference.
                    return card.GetPinRetryCnt(defaultPinIdBacktracking);
                }
            }
        }
    }
}

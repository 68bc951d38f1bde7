/*
 * Holds the texts shown while a PIN is verified or changed, and the two exceptions of the card
 * layer. Both message classes start with English defaults, and ModifyMessages builds its four
 * prompts from one PIN name, so every prompt names the same PIN.
 */
namespace SmartCard
{
    /// <summary>
    /// Texts shown while a PIN is verified.
    /// </summary>
    public class VerifyMessages
    {
        public string EnterPin { get; set; }
        public string EnterPinSuccess { get; set; }
        public string EnterPinFailure { get; set; }
        public string EnterPinCancelled { get; set; }
        public string EnterPinTimeout { get; set; }

        /// <summary>
        /// Defaults for a plain PIN; each text can still be replaced through its setter.
        /// </summary>
        public VerifyMessages()
            : this("Please enter the PIN.", "PIN verified.", "PIN verification failed.", "PIN verification cancelled.", "A timeout occured.")
        {
        }

        public VerifyMessages(string enterPin, string enterPinSuccess, string enterPinFailure, string enterPinCancelled, string enterPinTimeout)
        {
            EnterPin = enterPin;
            EnterPinSuccess = enterPinSuccess;
            EnterPinFailure = enterPinFailure;
            EnterPinCancelled = enterPinCancelled;
            EnterPinTimeout = enterPinTimeout;
        }
    }

    /// <summary>
    /// Prompts shown while a PIN is changed.
    /// </summary>
    public class ModifyMessages
    {
        public string ModifyDirect { get; set; }
        public string ModifyCurrent { get; set; }
        public string ModifyStart { get; set; }
        public string ModifyStartConfirm { get; set; }

        public ModifyMessages() : this("PIN")
        {
        }

        public ModifyMessages(string pinName)
        {
            // With the default name "PIN" this gives "Please enter the PIN on the PIN pad.".
            ModifyDirect = string.Format("Please enter the {0} on the PIN pad.", pinName);
            ModifyCurrent = string.Format("Please enter the current {0}.", pinName);
            ModifyStart = string.Format("Please enter the new {0}.", pinName);
            ModifyStartConfirm = string.Format("Please confirm the new {0}.", pinName);
        }
    }

    public class PinVerificationFailureException : System.Exception
    {
        public PinVerificationFailureException() : base("The PIN verification failed.")
        {
        }
    }

    public class ReaderException : System.Exception
    {
        /// <summary>
        /// Carries only a message; SendAPDU puts the failing status word into it as four hex
        /// digits.
        /// </summary>
        public ReaderException(string message) : base(message)
        {
        }
    }
}

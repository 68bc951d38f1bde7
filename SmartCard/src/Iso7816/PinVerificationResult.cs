/*
 * Turns the status word answered to a PIN verification into an outcome and the number of tries the
 * card reported, and lets callers test that outcome as a bool. FromStatus checks for success
 * first, then the 63Cx family, then a few fixed codes, and maps any other word to CardError.
 */
namespace SmartCard.Iso7816
{
    /// <summary>
    /// The outcome of a PIN verification; true only on success.
    /// </summary>
    public class PinVerificationResult
    {
        public enum ErrorType
        {
            Success,
            Cancelled,
            Timeout,
            WrongLength,
            WrongPin,
            Blocked,
            TransportProtected,
            CardError
        }

        public ErrorType Error { get; private set; }

        /// <summary>
        /// Tries left after a wrong PIN, -1 when the card did not tell.
        /// </summary>
        public int RetriesLeft { get; private set; }

        public PinVerificationResult(ErrorType error, int retriesLeft = -1)
        {
            Error = error;
            RetriesLeft = retriesLeft;
        }

        /// <summary>
        /// Reads the card's answer to VERIFY, or a PIN pad's (64xx).
        /// </summary>
        public static PinVerificationResult FromStatus(ushort statusWord)
        {
            if (statusWord == 0x9000)
                return new PinVerificationResult(ErrorType.Success);
            // 63Cx carries the tries left in its low nibble: 63C2 gives WrongPin with 2, and 63C0
            // gives Blocked with 0.
            if ((statusWord & 0xFFF0) == 0x63C0)
            {
                int retries = statusWord & 0x0F;
                return new PinVerificationResult(retries == 0 ? ErrorType.Blocked : ErrorType.WrongPin, retries);
            }
            switch (statusWord)
            {
                case 0x6983:
                    // This is the only fixed code that states the tries as 0; the others leave
                    // RetriesLeft at -1.
                    return new PinVerificationResult(ErrorType.Blocked, 0);
                case 0x6984:
                    return new PinVerificationResult(ErrorType.TransportProtected);
                case 0x6400:
                    return new PinVerificationResult(ErrorType.Timeout);
                case 0x6401:
                    return new PinVerificationResult(ErrorType.Cancelled);
                case 0x6403:
                    return new PinVerificationResult(ErrorType.WrongLength);
                default:
                    return new PinVerificationResult(ErrorType.CardError);
            }
        }

        public static implicit operator bool(PinVerificationResult result)
        {
            // A null result counts as false, so a caller can test the result directly without a
            // separate null check.
            return result != null && result.Error == ErrorType.Success;
        }
    }
}

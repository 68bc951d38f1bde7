namespace SmartCard
{
    public enum PinPadCapability
    {
        None,
        StartEndEntry,
        DirectEntry
    }

    /// <summary>
    /// Feature tags of PC/SC part 10.
    /// </summary>
    public enum IfdFeature : byte
    {
        PIN_START = 0x01,
        PIN_START_END = 0x02,
        MODIFY_PIN_START = 0x03,
        MODIFY_PIN_END = 0x04,
        GET_KEY_PRESSED = 0x05,
        PIN_VERIFY = 0x06,
        MODIFY_PIN_DIRECT = 0x07,
        FEATURE_ABORT = 0x0B
    }

    /// <summary>
    /// Answers of GET_KEY_PRESSED.
    /// </summary>
    public enum KeyPressed : byte
    {
        ValidKey = 0x2B,
        Cancel = 0x1B,
        Clear = 0x08,
        Ok = 0x0D,
        TimeOut = 0x0E,
        Aborted = 0x40
    }

    /// <summary>
    /// Bits of bConfirmPIN in the PIN modify structure.
    /// </summary>
    public enum PinInsertionConfirm : byte
    {
        NewPin = 0x01,
        OldPin = 0x02
    }

    /// <summary>
    /// PC/SC protocol values; a C unsigned long wide, as SCARD_IO_REQUEST holds it.
    /// </summary>
    [System.Flags]
    public enum SmartCardProtocols : ulong
    {
        T0 = 1,
        T1 = 2,
        Raw = 4
    }
}

namespace ElneRia.Common
{
    /// <summary>
    /// How the card pads what it signs.
    /// </summary>
    public enum CipherModePadding
    {
        PKCS1
    }
}

namespace SmartCard.UserInterface.PinPad
{
    /// <summary>
    /// What the card layer needs from the user interface while PINs are entered.
    /// </summary>
    public interface IPinEntryUI
    {
        void ShowMessage(string message, params string[] format);

        /// <summary>
        /// Asks for a secret; empty when the user cancels.
        /// </summary>
        string ReadPassword(string message);

        /// <summary>
        /// The progress display shown while a PIN pad is in use.
        /// </summary>
        void StartDisplay(bool allowReuse);
        void StopDisplay();
        void SetTitleMessage(string newTitleMessage);
        void SetText(string newText);
        void AddText(string textToAppend);

        string SelectFile(string title, string filter, string defaultFileName, bool isSaveFile);
    }
}

/*
 * Stands in for the PIN pad dialogs: ReadPassword and SelectFile both take the next queued answer
 * and note their prompt, ShowMessage notes the formatted text, and the display calls do nothing,
 * so a test reads Prompts and Messages afterwards.
 */
using System.Collections.Generic;
using SmartCard.UserInterface.PinPad;

namespace ElneRia.Tests
{
    /// <summary>
    /// Answers prompts from a list, as a user would type them, and notes what was shown.
    /// </summary>
    public class ScriptedUI : IPinEntryUI
    {
        public readonly Queue<string> Answers;
        public readonly List<string> Prompts = new List<string>();
        public readonly List<string> Messages = new List<string>();

        public ScriptedUI(params string[] answers)
        {
            Answers = new Queue<string>(answers);
        }

        private string Answer(string prompt)
        {
            Prompts.Add(prompt);
            // When the queue runs out every further prompt gets the empty string, which PIN
            // verification reports as Cancelled.
            return Answers.Count > 0 ? Answers.Dequeue() : "";
        }

        public string ReadPassword(string message) => Answer(message);
        public string SelectFile(string title, string filter, string defaultFileName, bool isSaveFile) => Answer(title);
        /// <summary>
        /// The message is passed through string.Format, so braces in it must match the given
        /// arguments.
        /// </summary>
        public void ShowMessage(string message, params string[] format) => Messages.Add(string.Format(message, format));
        public void StartDisplay(bool allowReuse) { }
        public void StopDisplay() { }
        public void SetTitleMessage(string newTitleMessage) { }
        public void SetText(string newText) { }
        public void AddText(string textToAppend) { }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElneRia.Tests
{
    /// <summary>
    /// Runs ElneRia.exe, once for all program tests, in an application domain of its own (so it
    /// is the entry assembly there), and uses its window from inside that domain as a person
    /// would: buttons, tabs, the reader box and the dialogs it opens.
    /// </summary>
    public class ProgramWindow : MarshalByRefObject
    {
        public static readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "elneria-home-" + Guid.NewGuid());
        private static ProgramWindow instance;
        private Form Window;
        private int running;

        public static ProgramWindow Instance
        {
            get { return instance ?? (instance = Start()); }
        }

        private static ProgramWindow Start()
        {
            // Mono keeps ApplicationData (ElneRia.config) below XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
            // The program appends to its log: what an earlier run wrote goes first.
            File.Delete(Path.Combine(Path.GetTempPath(), "ElneRia.log"));
            VirtualCards.Insert(0, "5.0", "activated", "--service-port 35970");
            VirtualCards.Insert(1, "5.3", "activated", "--service-port 35971");
            var domain = AppDomain.CreateDomain("ElneRia", null, AppDomain.CurrentDomain.SetupInformation);
            var gui = new Thread(() => domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElneRia.exe"))) { IsBackground = true };
            gui.SetApartmentState(ApartmentState.STA);
            gui.Start();
            var window = (ProgramWindow)domain.CreateInstanceAndUnwrap(typeof(ProgramWindow).Assembly.FullName, typeof(ProgramWindow).FullName);
            window.Attach();
            return window;
        }

        private void Attach()
        {
            Window = WaitForForm("ElneRia");
        }

        /// <summary>
        /// Adds a root to the user's trust store from inside the program's domain, where Mono keeps
        /// the store as it last read it.
        /// </summary>
        public void TrustRoot(byte[] certificate)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(certificate));
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private T OnGui<T>(Func<T> function)
        {
            return (T)Window.Invoke(function);
        }

        private static IEnumerable<Control> All(Control control)
        {
            return control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        private static Form WaitForForm(string title)
        {
            return WaitForForm(f => f.Text == title);
        }

        private static Form WaitForForm(Func<Form, bool> match)
        {
            for (int i = 0; i < 600; i++)
            {
                var form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f));
                if (form != null)
                    return form;
                Thread.Sleep(100);
            }
            throw new TimeoutException("The window did not open.");
        }

        public string[] Buttons
        {
            get { return OnGui(() => All(Window).OfType<Button>().Select(b => b.Text).ToArray()); }
        }

        public string[] Tabs
        {
            get { return OnGui(() => All(Window).OfType<TabPage>().Select(p => p.Text).ToArray()); }
        }

        /// <summary>
        /// The text shown on the tab.
        /// </summary>
        public string Tab(string title)
        {
            return OnGui(() => string.Join("\n", All(All(Window).OfType<TabPage>().First(p => p.Text == title)).OfType<Label>().Select(l => l.Text).Where(t => t != "")));
        }

        public bool TabHasImage(string title)
        {
            return OnGui(() => All(All(Window).OfType<TabPage>().First(p => p.Text == title)).OfType<Label>().Any(l => l.Image != null));
        }

        /// <summary>
        /// Clicks the button; Done tells when what it started has ended.
        /// </summary>
        public void Click(string button)
        {
            var target = OnGui(() => All(Window).OfType<Button>().First(b => b.Text == button));
            Interlocked.Increment(ref running);
            Window.BeginInvoke((Action)(() =>
            {
                try
                {
                    target.PerformClick();
                }
                finally
                {
                    Interlocked.Decrement(ref running);
                }
            }));
        }

        /// <summary>
        /// Types the path into the file dialog and opens or saves.
        /// </summary>
        public string AnswerFile(string path)
        {
            var dialog = WaitForForm(f => f.GetType().Name == "DialogForm");
            return (string)dialog.Invoke((Func<string>)(() =>
            {
                All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && !c.GetType().Name.StartsWith("Dir")).Text = path;
                All(dialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                return dialog.Text;
            }));
        }

        /// <summary>
        /// The text of the message box, which it then closes.
        /// </summary>
        public string TakeMessage()
        {
            var box = WaitForForm("Information");
            return (string)box.Invoke((Func<string>)(() =>
            {
                var text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                All(box).OfType<Button>().First().PerformClick();
                return text;
            }));
        }

        /// <summary>
        /// Chooses the reader in the box at the bottom, as a user does.
        /// </summary>
        public void ChooseReader(string reader)
        {
            OnGui(() =>
            {
                var box = All(Window).OfType<ComboBox>().First();
                box.SelectedIndex = box.Items.IndexOf(reader);
                typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(box, new object[] { EventArgs.Empty });
                return 0;
            });
        }

        public bool Done()
        {
            for (int i = 0; i < 600 && running > 0; i++)
                Thread.Sleep(100);
            return running == 0;
        }

        /// <summary>
        /// Types the text into the input dialog and confirms it.
        /// </summary>
        public string Answer(string text)
        {
            var dialog = WaitForForm("Input");
            return (string)dialog.Invoke((Func<string>)(() =>
            {
                All(dialog).OfType<TextBox>().First().Text = text;
                var prompt = All(dialog).OfType<Label>().First().Text;
                dialog.AcceptButton.PerformClick();
                return prompt;
            }));
        }
    }
}

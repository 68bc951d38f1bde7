// Stand-in for Qyoto's QtGui namespace (the Qt binding for Mono): the widgets the Qt view uses,
// drawn with Windows Forms. Every widget call runs on the GUI thread.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using QtCore;

namespace QtGui
{
    public class QApplication : QCoreApplication
    {
        private static int openWindows;

        public QApplication(string[] args) : base(args)
        {
        }

        /// <summary>
        /// Runs the event loop until the last window is closed.
        /// </summary>
        public static int Exec()
        {
            Application.Run();
            // Always 0, unlike Qt's exec, which returns the code given to exit.
            return 0;
        }

        internal static void WindowShown(Form form)
        {
            openWindows++;
            form.FormClosed += (sender, e) =>
            {
                if (--openWindows == 0)
                    Application.ExitThread();
            };
        }
    }

    public class QResizeEvent
    {
        public QSize Size { get; private set; }

        public QResizeEvent(QSize size)
        {
            Size = size;
        }
    }

    public class QWidget : QObject, IDisposable
    {
        internal readonly Control Control;
        private QLayout layout;
        private bool shown;

        public event EventHandler<QEventArgs<QResizeEvent>> ResizeEvent;

        /// <summary>
        /// A widget without parent is a window.
        /// </summary>
        public QWidget() : this(() => new Form { StartPosition = FormStartPosition.Manual })
        {
        }

        internal QWidget(Func<Control> create)
        {
            Control = QCoreApplication.Invoke(create);
            Control.Resize += (sender, e) => ResizeEvent?.Invoke(this, new QEventArgs<QResizeEvent>(new QResizeEvent(Size)));
        }

        /// <summary>
        /// How a vertical layout sizes the widget: stretched or at its own height.
        /// </summary>
        internal virtual bool Expands
        {
            get { return false; }
        }

        protected static void Gui(Action action)
        {
            QCoreApplication.Invoke(action);
        }

        protected static T Gui<T>(Func<T> function)
        {
            return QCoreApplication.Invoke(function);
        }

        public string WindowTitle
        {
            get { return Gui(() => Control.Text); }
            set { Gui(() => Control.Text = value); }
        }

        public QIcon WindowIcon
        {
            set { Gui(() => ((Form)Control).Icon = value.ToIcon()); }
        }

        public QSize Size
        {
            // For a window this is the outer size of the Form, frame included; Qt's size leaves
            // the frame out, and Resize here sets the outer size too.
            get { return Gui(() => new QSize(Control.Width, Control.Height)); }
        }

        public Qt.WindowModality WindowModality { get; set; }

        public void Resize(int width, int height)
        {
            Gui(() => Control.Size = new Size(width, height));
        }

        public void Move(int x, int y)
        {
            Gui(() => Control.Location = new Point(x, y));
        }

        public QLayout Layout
        {
            get { return layout; }
            set
            {
                layout = value;
                Gui(() =>
                {
                    value.Panel.Dock = DockStyle.Fill;
                    Control.Controls.Add(value.Panel);
                });
            }
        }

        public void Show()
        {
            Gui(() =>
            {
                var form = Control as Form;
                if (form != null && !shown && form.Owner == null)
                    QApplication.WindowShown(form);
                shown = true;
                // Only an ApplicationModal form with an owner, that is a QDialog, is affected, and
                // only its owner is disabled; Qt blocks every other window, and WindowModal is
                // ignored here.
                if (WindowModality == Qt.WindowModality.ApplicationModal && form != null && form.Owner != null)
                {
                    // Other windows take no input while this one is open.
                    var owner = form.Owner;
                    owner.Enabled = false;
                    form.FormClosed += (sender, e) => owner.Enabled = true;
                }
                Control.Show();
            });
        }

        public void Update()
        {
            // Refresh repaints at once, unlike Qt's update, which schedules a repaint.
            Gui(() => Control.Refresh());
        }

        public bool Close()
        {
            Gui(() =>
            {
                var form = Control as Form;
                if (form != null)
                    form.Close();
                else
                    Control.Hide();
            });
            // Always true, unlike Qt, which gives false when the close event is ignored.
            return true;
        }

        public void Dispose()
        {
            Gui(() => Control.Dispose());
        }
    }

    public class QDialog : QWidget
    {
        /// <summary>
        /// A null parent throws here, and the parent's control must be a Form; Qt takes null or any
        /// widget.
        /// </summary>
        public QDialog(QWidget parent) : base(() => new Form { Owner = (Form)parent.Control, StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
        {
        }

        public Qt.WindowType WindowFlags
        {
            set
            {
                Gui(() =>
                {
                    var form = (Form)Control;
                    if (value.HasFlag(Qt.WindowType.FramelessWindowHint))
                        form.FormBorderStyle = FormBorderStyle.None;
                    form.TopMost = value.HasFlag(Qt.WindowType.WindowStaysOnTopHint);
                });
            }
        }
    }

    public abstract class QLayout : QObject
    {
        internal readonly TableLayoutPanel Panel = QCoreApplication.Invoke(() => new TableLayoutPanel { ColumnCount = 1, RowCount = 0 });

        public int Spacing
        {
            // Padding is the panel's inner margin, half the value on each side (10 gives 5), not
            // the gap between widgets that Qt's spacing sets.
            set { QCoreApplication.Invoke(() => Panel.Padding = new Padding(value / 2)); }
        }

        public void AddWidget(QWidget widget)
        {
            QCoreApplication.Invoke(() =>
            {
                Panel.RowCount++;
                Panel.RowStyles.Add(widget.Expands ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));
                widget.Control.Dock = DockStyle.Fill;
                Panel.Controls.Add(widget.Control, 0, Panel.RowCount - 1);
            });
        }
    }

    public class QVBoxLayout : QLayout
    {
        public QVBoxLayout()
        {
        }

        public QVBoxLayout(QWidget parent)
        {
            parent.Layout = this;
        }
    }

    /// <summary>
    /// Text or an image. Rich text shows as its readable text, each table row on a line.
    /// </summary>
    public class QLabel : QWidget
    {
        private string text = "";
        private Qt.TextFormat textFormat = Qt.TextFormat.AutoText;
        private QPixmap pixmap;

        public QLabel() : this("")
        {
        }

        public QLabel(string text) : base(() => new Label { AutoSize = false })
        {
            Text = text;
        }

        internal override bool Expands
        {
            get { return true; }
        }

        public string Text
        {
            get { return text; }
            set
            {
                text = value ?? "";
                ShowText();
            }
        }

        public Qt.TextFormat TextFormat
        {
            get { return textFormat; }
            set
            {
                textFormat = value;
                ShowText();
            }
        }

        /// <summary>
        /// Stored and never read; a Label that is not AutoSize wraps on its own, while Qt's label
        /// wraps only when this is true.
        /// </summary>
        public bool WordWrap { get; set; }

        public Qt.AlignmentFlag Alignment
        {
            set
            {
                var vertical = value.HasFlag(Qt.AlignmentFlag.AlignTop) ? "Top" : value.HasFlag(Qt.AlignmentFlag.AlignBottom) ? "Bottom" : "Middle";
                var horizontal = value.HasFlag(Qt.AlignmentFlag.AlignHCenter) ? "Center" : value.HasFlag(Qt.AlignmentFlag.AlignRight) ? "Right" : "Left";
                var alignment = (ContentAlignment)Enum.Parse(typeof(ContentAlignment), vertical + horizontal);
                Gui(() => ((Label)Control).TextAlign = ((Label)Control).ImageAlign = alignment);
            }
        }

        public QPixmap Pixmap
        {
            get { return pixmap; }
            set
            {
                pixmap = value;
                // The text stays and is drawn with the image, unlike Qt, where setting a pixmap
                // clears the text.
                Gui(() => ((Label)Control).Image = value == null ? null : value.Image);
            }
        }

        private void ShowText()
        {
            bool rich = textFormat == Qt.TextFormat.RichText || (textFormat == Qt.TextFormat.AutoText && text.TrimStart().StartsWith("<"));
            var shown = rich ? PlainText(text) : text;
            Gui(() => Control.Text = shown);
        }

        /// <summary>
        /// The text of HTML: head and tags left out, a line for each row, heading and break,
        /// cells apart by a tab.
        /// </summary>
        internal static string PlainText(string html)
        {
            var text = Regex.Replace(html, @"<head>.*?</head>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"\s+", " ");
            text = Regex.Replace(text, @"</td>\s*<td[^>]*>", "\t", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</tr>|</h\d>|</p>|</div>", "\n", RegexOptions.IgnoreCase);
            text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", ""));
            return string.Join("\n", text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
        }
    }

    public class QPushButton : QWidget
    {
        public QPushButton() : base(() => new Button { AutoSize = true })
        {
        }

        public string Text
        {
            get { return Gui(() => Control.Text); }
            set { Gui(() => Control.Text = value); }
        }

        protected override void ConnectSignal(string signal, Action<object[]> slot)
        {
            if (signal != "clicked()")
                base.ConnectSignal(signal, slot);
            Control.Click += (sender, e) => slot(new object[0]);
        }
    }

    public class QToolBar : QWidget
    {
        public QToolBar() : base(() => new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink })
        {
        }

        public void AddWidget(QWidget widget)
        {
            Gui(() => Control.Controls.Add(widget.Control));
        }

        public void Clear()
        {
            Gui(() =>
            {
                foreach (var control in Control.Controls.Cast<Control>().ToList())
                    control.Dispose();
            });
        }
    }

    public class QTabWidget : QWidget
    {
        public QTabWidget() : base(() => new TabControl())
        {
        }

        internal override bool Expands
        {
            get { return true; }
        }

        public int AddTab(QWidget widget, string title)
        {
            return Gui(() =>
            {
                var page = new TabPage(title);
                widget.Control.Dock = DockStyle.Fill;
                page.Controls.Add(widget.Control);
                ((TabControl)Control).TabPages.Add(page);
                return ((TabControl)Control).TabPages.Count - 1;
            });
        }

        public void Clear()
        {
            Gui(() =>
            {
                var pages = ((TabControl)Control).TabPages;
                // Disposing a page disposes the widget controls on it, unlike Qt's clear, which
                // removes the pages without deleting them.
                foreach (var page in pages.Cast<TabPage>().ToList())
                {
                    pages.Remove(page);
                    page.Dispose();
                }
            });
        }
    }

    public class QComboBox : QWidget
    {
        public QComboBox() : base(() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList })
        {
        }

        private ComboBox Box
        {
            get { return (ComboBox)Control; }
        }

        public void Clear()
        {
            Gui(() => Box.Items.Clear());
        }

        public void AddItem(string text)
        {
            Gui(() => Box.Items.Add(text));
        }

        public int Count
        {
            get { return Gui(() => Box.Items.Count); }
        }

        public string ItemText(int index)
        {
            return Gui(() => index >= 0 && index < Box.Items.Count ? Box.Items[index].ToString() : "");
        }

        public int CurrentIndex
        {
            get { return Gui(() => Box.SelectedIndex); }
            set { Gui(() => Box.SelectedIndex = value); }
        }

        /// <summary>
        /// "activated(int)": the user chose an item.
        /// </summary>
        protected override void ConnectSignal(string signal, Action<object[]> slot)
        {
            if (signal != "activated(int)")
                base.ConnectSignal(signal, slot);
            Box.SelectionChangeCommitted += (sender, e) => slot(new object[] { Box.SelectedIndex });
        }
    }

    public class QPixmap
    {
        internal Image Image { get; private set; }

        public bool LoadFromData(QByteArray data)
        {
            try
            {
                Image = Image.FromStream(new MemoryStream(data.Data));
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        public QPixmap Scaled(QSize size, Qt.AspectRatioMode mode)
        {
            double scaleX = (double)size.Width / Image.Width, scaleY = (double)size.Height / Image.Height;
            if (mode == Qt.AspectRatioMode.KeepAspectRatio)
                scaleX = scaleY = Math.Min(scaleX, scaleY);
            else if (mode == Qt.AspectRatioMode.KeepAspectRatioByExpanding)
                scaleX = scaleY = Math.Max(scaleX, scaleY);
            // An empty size still gives at least one pixel each way, unlike Qt, which returns a
            // null pixmap for an empty size.
            return new QPixmap { Image = new Bitmap(Image, Math.Max(1, (int)(Image.Width * scaleX)), Math.Max(1, (int)(Image.Height * scaleY))) };
        }

        public static explicit operator QIcon(QPixmap pixmap)
        {
            return new QIcon(pixmap);
        }
    }

    public class QIcon
    {
        private readonly QPixmap pixmap;

        public QIcon(QPixmap pixmap)
        {
            this.pixmap = pixmap;
        }

        internal Icon ToIcon()
        {
            return Icon.FromHandle(new Bitmap(pixmap.Image, 64, 64).GetHicon());
        }
    }

    public class QMessageBox
    {
        public enum StandardButton { NoButton = 0, Ok = 0x400, Cancel = 0x400000 }

        public static StandardButton Information(QWidget parent, string title, string text, StandardButton buttons)
        {
            // Parent and buttons are ignored: only OK is shown and Ok is always returned, unlike
            // Qt, which shows the asked buttons and returns the one clicked.
            QCoreApplication.Invoke(() => MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Information));
            return StandardButton.Ok;
        }
    }

    public class QLineEdit
    {
        public enum EchoMode { Normal, NoEcho, Password, PasswordEchoOnEdit }
    }

    public class QInputDialog
    {
        /// <summary>
        /// Asks for a line of text, masked for passwords; "" when cancelled.
        /// </summary>
        public static string GetText(QWidget parent, string title, string label, QLineEdit.EchoMode mode, string text)
        {
            return QCoreApplication.Invoke(() =>
            {
                using (var form = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, ClientSize = new Size(360, 110), MinimizeBox = false, MaximizeBox = false })
                {
                    // Every mode but Normal masks the text, unlike Qt, where NoEcho shows nothing
                    // and PasswordEchoOnEdit shows the text while it is edited.
                    var input = new TextBox { Text = text, Left = 10, Top = 40, Width = 340, UseSystemPasswordChar = mode != QLineEdit.EchoMode.Normal };
                    var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Left = 190, Top = 75 };
                    var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Left = 275, Top = 75 };
                    form.Controls.AddRange(new Control[] { new Label { Text = label, Left = 10, Top = 10, Width = 340 }, input, ok, cancel });
                    form.AcceptButton = ok;
                    form.CancelButton = cancel;
                    return form.ShowDialog() == DialogResult.OK ? input.Text : "";
                }
            });
        }
    }

    public class QFileDialog
    {
        public static string GetOpenFileName(QWidget parent, string caption, string dir, string filter)
        {
            return Ask(new OpenFileDialog(), caption, dir, filter);
        }

        public static string GetSaveFileName(QWidget parent, string caption, string dir, string filter)
        {
            return Ask(new SaveFileDialog(), caption, dir, filter);
        }

        /// <summary>
        /// dir is a folder or a file to start with; Qt's filter "PDF Document (*.pdf)" becomes
        /// "PDF Document (*.pdf)|*.pdf". "" when cancelled.
        /// </summary>
        private static string Ask(FileDialog dialog, string caption, string dir, string filter)
        {
            return QCoreApplication.Invoke(() =>
            {
                using (dialog)
                {
                    dialog.Title = caption;
                    dialog.Filter = string.Join("|", filter.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(f => f + "|" + Regex.Match(f, @"\(([^)]*)\)").Groups[1].Value.Replace(' ', ';')));
                    if (Directory.Exists(dir))
                    {
                        dialog.InitialDirectory = dir;
                    }
                    else
                    {
                        dialog.InitialDirectory = Path.GetDirectoryName(dir);
                        if (!dir.Contains("*"))
                            dialog.FileName = Path.GetFileName(dir);
                    }
                    return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : "";
                }
            });
        }
    }
}

/*
 * Implements the base view with Qt. The constructor creates the QApplication and the main
 * QtWindow, and Run shows the window and enters the Qt event loop. The base view calls the
 * overrides here to push operations, info tabs and model names into the window. The window's
 * combobox and operation buttons call back into ModelChanged and Invoke. A separate Display dialog
 * shows progress text; it is created by StartDisplay and must exist before SetTitleMessage,
 * SetText or AddText are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using View;
using Content.Info;
using QtCore;
using QtGui;

using Quatenix.Log;

namespace View.QtView
{
    /// <summary>
    /// This class represents the application's graphical user interface in the Qyoto implementation.
    /// </summary>
    public class QtView : BaseGuiView
    {
        #region Fields
        /// <summary>
        /// Stores the main window of this user interface
        /// </summary>
        private QtWindow window;

        /// <summary>
        /// Stores the application
        /// </summary>
        private QApplication app;
        #endregion

        #region Properties
        public QPixmap PrireroLogoSquare { get; private set; }
        #endregion


        #region Display
        private QDialog display = null;
        #endregion


        #region Constructor
        /// <summary>
        /// Create a new view
        /// </summary>
        /// <param name="modelProvider">The model this view will be managing.</param>
        public QtView(Model.IModelProvider modelProvider)
            : base(modelProvider)
        {
            // The QApplication must exist before any widget, so it is created before the logo
            // pixmap and QtWindow.
            this.app = new QApplication(new string[]{});
            // The inherited logo bytes are decoded only when present. If decoding fails the
            // property stays null, and QtWindow then sets no window icon.
            if(prireRoLogoSquare != null) {
                QPixmap prireRoLogoSquarePixmap = new QPixmap();
                if(prireRoLogoSquarePixmap.LoadFromData(new QByteArray(prireRoLogoSquare.ToArray()))) 
                    this.PrireroLogoSquare = prireRoLogoSquarePixmap;
                else this.PrireroLogoSquare = null;
            }
            this.window = new QtWindow(this, this.PrireroLogoSquare);
        }
        #endregion

        #region Runners
        public override void Run()
        {
            // Update runs before the window is shown. QApplication.Exec blocks until the
            // application quits, so Run returns only then.
            this.Update();

            window.Show();
            QApplication.Exec();
        }
        #endregion

        #region Changers

        /// <summary>
        /// Invokes an operation AND informs the model of the invokation.
        /// </summary>
        /// <param name="operation">Operation to run.</param>
        public void Invoke(Content.Operation.IOperation operation) {
            Logger.Instance.DebugFormat("Button for {0} clicked.", operation.Title);
            this.OnOperationInvoked(operation);
        }

        /// <summary>
        /// Changes the model this View is managing.
        /// </summary>
        /// <param name="model">The new model.</param>
        public void ModelChanged(string model)
        {
            // The model is reloaded only when none is loaded yet or the chosen title differs from
            // the current one. Picking the current entry again fetches nothing.
            if (this.Model == null || !model.Equals(this.Model.Title) && model != null)
                this.Model = CurrentModelProvider.GetModel(model);
        }
        #endregion

        public override int SelectFromList(IEnumerable<string> list)
        {
            throw new NotSupportedException("Selecting from a list is not supported by this view.");
        }

        public override void ShowMessage(string message, params string[] format)
        {
            // The message is a composite format string filled from format, so ShowMessage("Saved
            // {0}", "a.txt") shows "Saved a.txt".
            QMessageBox.Information(null, "Information", String.Format(message, format), QMessageBox.StandardButton.Ok);
        }

        #region ViewUpdates

        /// <summary>
        /// This function actually sets the operations onto the screen.
        /// </summary>
        /// <param name="operations">The operations to set.</param>
        protected override void SetOperationButtons(IEnumerable<Content.Operation.IOperation> operations)
        {
            // The rebuild is wrapped in QCoreApplication.Invoke, which in Qyoto runs the delegate
            // on the GUI thread, the same as in DisplayInformations.
            QCoreApplication.Invoke(() => { 
            Logger.Instance.Debug("Setting the operation Buttons.");
            // Old buttons are cleared first so repeated calls replace the toolbar instead of
            // adding to it. Null entries are skipped.
            window.ResetOperations();

            foreach (var operation in operations)
            {
                if (operation != null)
                {
                    Logger.Instance.DebugFormat("Adding operation Button {0}.", operation.Title);
                    // Each button keeps this view and its operation. A click calls Invoke, which
                    // logs the click and raises OnOperationInvoked.
                    QOperationButton button = new QOperationButton(this, operation);
                    window.AddOperationButton(button);
                }
            }});
        }

        /// <summary>
        /// This function actually displays the informations on the screen.
        /// </summary>
        protected override void DisplayInformations()
        {
            QCoreApplication.Invoke(() => {
            Logger.Instance.Debug("Displaying informations");
            // All tabs are removed, then one tab is built for each entry in ValidInfos.
            window.ClearInfo();
            Logger.Instance.Debug("Info area cleared.");
            foreach (var info in this.ValidInfos)
            {
                var label = new QLabel();
                var layout = new QVBoxLayout();
                layout.Spacing = 8;

                // For infos that carry an image, the bytes are decoded into a label shown above
                // the text. If decoding fails, the error is logged and only the text is shown.
                if(info is IInfoWithImage) { 
                    QLabel pixContent = new QLabel();
                    pixContent.Alignment =  Qt.AlignmentFlag.AlignHCenter | Qt.AlignmentFlag.AlignVCenter ;
                    

                    var imageData = ((IInfoWithImage)info).Image;
                    var pixmap = new QPixmap();
                    if(pixmap.LoadFromData(new QByteArray(imageData.ToArray()))) { 
                        pixContent.Pixmap = pixmap;
                        // Each resize scales the original pixmap rather than the last scaled copy,
                        // keeping the aspect ratio, so repeated resizing does not lose quality.
                        pixContent.ResizeEvent += (object sender, QEventArgs<QResizeEvent> e) => { 
                            pixContent.Pixmap = pixmap.Scaled(e.Event.Size, Qt.AspectRatioMode.KeepAspectRatio);
                        };
                        layout.AddWidget(pixContent);
                    } else {
                        Logger.Instance.ErrorFormat("Could not load the image for the Information display '{0}'.", info.Title);
                    }

                }
                var content = new QLabel();

                var text = this.GetInfoText(info);
                content.Alignment = Qt.AlignmentFlag.AlignTop;
                content.Text = text;
                // Text beginning with "<html>" is forced to rich text. For example,
                // "<html><b>x</b></html>" shows a bold x, while other text keeps the label's
                // default format.
                if(text.StartsWith("<html>"))
                    content.TextFormat = Qt.TextFormat.RichText;

                layout.AddWidget(content);

                Logger.Instance.DebugFormat("Adding tab {0}.", info.Title);
                // A plain QLabel serves as the tab page that holds the layout.
                label.Layout = layout;
                window.AddInfoTab(label, info.Title);
            }
            Logger.Instance.Debug("####done");
            });
        }

        /// <summary>
        /// This function actually displays changes the model in the combobox.
        /// </summary>
        /// <param name="modelNames">The names of the model.</param>
        protected override void ModelsToDisplay(IEnumerable<string> modelNames)
        {
            Logger.Instance.DebugFormat("Adding {0} models to the combobox.", modelNames.Count<string>());
            // The combobox is emptied and refilled, then the entry matching the current model's
            // title is selected. The loop does not break, so with duplicate titles the last match
            // wins. Setting CurrentIndex from code does not emit activated(int), so this does not
            // call back into ModelChanged.
            window.Models.Clear();
            foreach (var model in modelNames)
            {
                window.Models.AddItem(model);
                Logger.Instance.DebugFormat("adding {0}", model);
            }
            Logger.Instance.DebugFormat("Setting the selected model in the combobox to {0}.", this.Model != null ? this.Model.Title : "null");
            if(this.Model != null) {
                for(int i = 0; i < window.Models.Count; i++) {
                    if(window.Models.ItemText(i) == this.Model.Title) {
                        window.Models.CurrentIndex = i;
                    }
                }
            }
        }
        #endregion

        public override string ReadPassword(string message)
        {
            // Password echo mode hides the typed characters, and the field starts empty.
            return QInputDialog.GetText(null, "Input", message, QLineEdit.EchoMode.Password, "");
        }

        #region Display
        /// <summary>
        /// If a display exists and reuse is allowed, it is kept with its current text. Otherwise
        /// the old one is stopped and a fresh one is built. The Display constructor shows the
        /// dialog itself.
        /// </summary>
        public override void StartDisplay(bool allowReuse)
        {
            if (display != null)
            {
                if (allowReuse)
                {
                    Logger.Instance.Debug("Leaving the alread running display untouched.");
                    return;
                }
                // else
                StopDisplay();
                display = new Display(this.window);
                Logger.Instance.Debug("Display restarted.");
            }
            else
            {
                display = new Display(this.window);
                Logger.Instance.Debug("Display started.");
            }
            return;
        }
        public override void StopDisplay()
        {
            // The finally block clears the field even if Close or Dispose throws, so the next
            // StartDisplay always creates a new dialog.
            if (display != null){
                try
                {
                    display.Close();
                    display.Dispose();
                    Logger.Instance.Debug("display disposed");
                }
                finally { display = null; }
            }
        }

        /// <summary>
        /// StartDisplay must have run first. With no display, the cast yields null and setting the
        /// property throws NullReferenceException.
        /// </summary>
        public override void SetTitleMessage(String newTitleMessage)
        {
            ((Display)display).TitleText = newTitleMessage;
        }

        public override void SetText(String newText)
        {
            ((Display)display).Text = newText;
        }
        /// <summary>
        /// Reads the current text and appends to it, so "Loading" followed by AddText("...") shows
        /// "Loading...".
        /// </summary>
        public override void AddText(String textToAppend)
        {
            ((Display)display).Text += textToAppend;
        }

        #endregion

        public override string SelectFile(string title, string filter, string defaultFileName, bool isSaveFile)
        {
            // isSaveFile picks the save or the open dialog. defaultFileName is passed as the
            // starting path, and Qt returns an empty string when the user cancels.
            if (isSaveFile)
            {
                return QFileDialog.GetSaveFileName(null, title, defaultFileName, filter);
            }
            // else read file
            return QFileDialog.GetOpenFileName(null, title, defaultFileName, filter);
        }

    }
}

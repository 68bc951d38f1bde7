using System;

using View;
using Content.Info;
using Content.Operation;

using QtGui;
using QtCore;

using Quatenix.Log;

namespace View.QtView
{
    /// <summary>
    /// This class represents the main window for the Qyoto user interface implementation.
    /// </summary>
    public class QtWindow : QWidget
    {
        #region Properties
        /// <summary>
        /// Tab area holding one tab per information entry.
        /// </summary>
        private QTabWidget Info { get; set; }
        /// <summary>
        /// Exposed so the view can fill the list and set the selected model.
        /// </summary>
        public QComboBox Models { get { return models; } }
        #endregion

        #region Fields
        /// <summary>
        /// Stores the layout of the window.
        /// </summary>
        private QVBoxLayout vbox;

        /// <summary>
        /// Stores the box the operation buttons are.
        /// </summary>
        private QToolBar operationButtonsBox;

        /// <summary>
        /// Store the Combobox used to change the displayed Model.
        /// </summary>
        private QComboBox models;
        #endregion

        private QtView view;

        public void ResetOperations()
        {
            operationButtonsBox.Clear();
        }

        #region Constructor
        /// <summary>
        /// Construct the window.
        /// </summary>
        public QtWindow(QtView vi, QPixmap applicationIcon) : base()
        {

            this.WindowTitle = "ElneRia";
            this.view = vi;
            if (applicationIcon != null)
                this.WindowIcon = (QIcon)applicationIcon;
            Resize(800 , 400);
            Move(300, 300);

            vbox = new QVBoxLayout(this);
            this.Layout = vbox;
            operationButtonsBox = new QToolBar();
            Info = new QTabWidget();
            models = new QComboBox();

            // Uses "activated" rather than a change of the current index, so only user choices
            // reach the view; setting CurrentIndex from code does not trigger a reload.
            Connect(models, SIGNAL("activated(int)"), this, SLOT("OnModelChanged(int)"));

            // Order of adding sets the on-screen order: buttons at the top, tabs in the middle,
            // model selector at the bottom.
            vbox.AddWidget(operationButtonsBox);
            vbox.AddWidget(Info);
            vbox.AddWidget(models);
        }
        #endregion

        #region Actions

        [Q_SLOT]
        public void OnModelChanged(int model)
        {
            // Forwards the item's text rather than the index, because the view looks models up by
            // title.
            view.ModelChanged(models.ItemText(model));
            Logger.Instance.DebugFormat("Model changend: {0}.", models.ItemText(model));
        }

        #endregion

        #region Changers

        /// <summary>
        /// This function deletes every informationen in the info area.
        /// </summary>
        public void ClearInfo() {
            Info.Clear();
        }

        /// <summary>
        /// Adds a Widget with the given hader to the Info window.
        /// </summary>
        /// <param name="widget">The Widget to add.</param>
        /// <param name="title">The title to use in the tabs header.</param>
        public void AddInfoTab(QWidget widget, String title)
        {
            Info.AddTab(widget, title);
        }

        /// <summary>
        /// Add an Operation to the operations section.
        /// </summary>
        public void AddOperationButton(QOperationButton button)
        {
            operationButtonsBox.AddWidget(button);
        }
        #endregion
    }

    /// <summary>
    /// This class represents an operation Button in the graphical representation of the application.
    /// </summary>
    public class QOperationButton : QPushButton {

        #region Fields
        /// <summary>
        /// Store the operation that this button calls.
        /// </summary>
        private IOperation operation;
        /// <summary>
        /// The view corresponding to this button.
        /// </summary>
        private QtView view;
        #endregion

        #region Constructors
        /// <summary>
        /// Create a new operation Button.
        /// </summary>
        /// <param name="op">The operation this button acts for.</param>
        public QOperationButton(QtView vi, IOperation op) : base() {

            Text = op.Title;
            this.operation = op;
            this.view = vi;

            // Each button calls back through the view, so invocation is logged and the model is
            // informed.
            Connect(this, SIGNAL("clicked()"), this, SLOT("OnClicked()"));
        }
        #endregion

        #region Actions

        [Q_SLOT]
        public void OnClicked()
        {
            view.Invoke(this.operation);
        }
        #endregion
    }
}

/*
 * Shows a small progress dialog over the main window. It is modal for the whole application,
 * frameless, kept on top and sized to half the parent. It has a title label above a word-wrapped
 * text label. The constructor shows the dialog immediately, and each setter repaints it at once.
 */
using System;
using QtCore;
using QtGui;

namespace View.QtView {

	public class Display:QDialog{
		private QLabel label;
		private QLabel titleLabel;


		public Display(QtWindow baseWindow):base(baseWindow){
			base.Resize(baseWindow.Size.Width/2,baseWindow.Size.Height/2);
			QLayout verticalBox = new QVBoxLayout (this);
			label = new QLabel ("");
			label.Alignment = Qt.AlignmentFlag.AlignHCenter |  Qt.AlignmentFlag.AlignVCenter ;
			label.WordWrap = true;

			titleLabel = new QLabel ("");
			titleLabel.Alignment = Qt.AlignmentFlag.AlignHCenter |  Qt.AlignmentFlag.AlignVCenter ;
			titleLabel.WordWrap = true;
			verticalBox.AddWidget (titleLabel);
			verticalBox.AddWidget (label);
			base.WindowModality = Qt.WindowModality.ApplicationModal;
			base.WindowFlags = Qt.WindowType.Dialog | Qt.WindowType.FramelessWindowHint | Qt.WindowType.WindowStaysOnTopHint;
			base.Update ();
			base.Show ();
			// Events are processed here so the dialog appears now, even when it is shown before
			// the main event loop runs or during long work that blocks it.
			QCoreApplication.ProcessEvents (QEventLoop.ProcessEventsFlag.AllEvents);
		}

		public String Text {
			get { return label.Text; }
			set
			{
				label.Text = value;
				label.Update ();
				base.Update ();
				// Pumping events after each change lets callers update progress text from a busy
				// loop and still see it drawn.
				QCoreApplication.ProcessEvents (QEventLoop.ProcessEventsFlag.AllEvents);
			}
		}

		public String TitleText {
			set
			{
				titleLabel.Text = value;
				titleLabel.Update ();
				base.Update ();
				QCoreApplication.ProcessEvents (QEventLoop.ProcessEventsFlag.AllEvents);
			}
		}
	}
}

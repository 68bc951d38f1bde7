/*
 * Signs a PDF chosen by the user with a signature unit and writes the result to a second
 * user-chosen file. Invoke asks for the input file, then the output file, then hands both to
 * PdfSigner. Cancellations and signing failures end in a message or a log entry rather than an
 * exception.
 */
using System;
using System.IO;
using Quatenix.Log;
using Model.SignatureFormatter;
using SmartCard.UserInterface.PinPad;
using Model.SignatureUnit;
using ElneRia.PdfSignature;

namespace Content.Operation
{
	public class SignPdf : IOperation<ISignatureUnit>
	{
		public void Invoke(object arg) {
			Invoke((ISignatureUnit) arg);
		}

		public bool IsCompatibleWith(object arg) {
			return IsCompatibleWith((ISignatureUnit) arg);
		}
		
		public void Invoke(ISignatureUnit arg) {
			ISignatureUnit signatureSource = arg;
			signatureSource.UI = arg.UI;

			// On Unix or macOS the dialog starts in HOME, otherwise in the Windows home drive and
			// path.
			string initialPath
				= Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
				? Environment.GetEnvironmentVariable("HOME")
				: Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

			string pdfFilename = arg.UI.SelectFile("Select PDF Document", "PDF Document (*.pdf)", initialPath, false);
			if (string.IsNullOrEmpty(pdfFilename)) {
				Logger.Instance.Debug("load pdf cancelled");
				return;
			}
			if (!File.Exists(pdfFilename)) {
				arg.UI.ShowMessage("No such file: " + pdfFilename);
				return;
			}

			// The suggested name inserts _signed before the extension: report.pdf becomes
			// report_signed.pdf, and a name with no extension just gets _signed appended.
			string signedPdfFilename = arg.UI.SelectFile("Save signed PDF as",
				"PDF Document (*.pdf)",
				pdfFilename.Insert(pdfFilename.Length - Path.GetExtension(pdfFilename).Length, "_signed"),
				true);
			if (string.IsNullOrEmpty(signedPdfFilename)) {
				arg.UI.ShowMessage("Signing cancelled.");
				return;
			}

			try {
				PdfSigner signer = new PdfSigner(signatureSource);
				signer.Sign(pdfFilename, signedPdfFilename);
			} catch (FileLoadException e) {
				Logger.Instance.Error("Error loading the PDF file.", e);
				arg.UI.ShowMessage("I was unable to load the file {0}. Is this really a PDF file?", pdfFilename);
				return;
			} catch (Exception e) {
				arg.UI.ShowMessage("Failed to sign document: \n" + e.Message);
				Logger.Instance.Debug("Exception caught: " + e);
				return;
			}

			arg.UI.ShowMessage("Signed document saved as: " + signedPdfFilename);
		}

		/// <summary>
		/// A unit with a transport PIN is offered only once that PIN is no longer
		/// transport-protected; if the check throws, control falls through so any non-null unit
		/// counts as compatible, while null is never compatible.
		/// </summary>
		public bool IsCompatibleWith(ISignatureUnit arg) {
			try {
				if (arg is IHasTransportPin) {
					return !((IHasTransportPin) arg).IsTransportProtected();
				}
			} catch (Exception e) {
				Logger.Instance.DebugFormat("Encountered Exception while determining TransportProtection: {0}", e.Message);
			}
			return (arg != null);
		}

		public string Title {
			get {
				return "Sign PDF";
			}
		}

		public int Order {
			get {
				return 2;
			}
		}
	}
}

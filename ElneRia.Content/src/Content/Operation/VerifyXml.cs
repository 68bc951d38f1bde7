/*
 * Checks the single XML-DSig signature of a user-chosen XML file and reports whether it is valid.
 * Invoke takes its dialog UI from the controller's view, loads the file the same way the signing
 * operation does, and calls the static VerifySignature, which can also be used on its own. Only a
 * CryptographicException from verification becomes a message; other exceptions propagate to the
 * caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Quatenix.Log;
using Controller;
using Model.SignatureFormatter;
using SmartCard.UserInterface.PinPad;

namespace Content.Operation
{
	public class VerifyXml : IOperation<IController>
	{
		private IPinEntryUI UI { get; set; }

		public void Invoke(object arg) {
			Invoke((IController) arg);
		}

		public void Invoke(IController arg) {
			UI = arg.View.PinEntryUI;
			string initialPath
				= Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX
				? Environment.GetEnvironmentVariable("HOME")
				: Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
			string xmlFilename = UI.SelectFile("Select Xml Document", "Xml Document (*.xml)", initialPath + "/*.xml", false);
			if (string.IsNullOrEmpty(xmlFilename)) {
				Logger.Instance.Debug("Loading the XML file cancelled by the user.");
				return;
			}
			if (!File.Exists(xmlFilename)) {
				UI.ShowMessage(string.Format("No such file: {0}", xmlFilename));
				return;
			}

			XmlDocument document = new XmlDocument();
			document.PreserveWhitespace = true;
			document.XmlResolver = null;
			try {
				document.Load(xmlFilename);
			} catch (XmlException e) {
				UI.ShowMessage(string.Format("Error parsing {0}. This is not an XML file.", xmlFilename));
				Logger.Instance.ErrorFormat("Error while loading the XML document '{0}' for verification: {1}", xmlFilename, e.ToString());
				return;
			} catch (Exception e) {
				UI.ShowMessage(string.Format("Error loading {0}", xmlFilename));
				Logger.Instance.ErrorFormat("Error while loading the XML document '{0}' for verification: {1}", xmlFilename, e.ToString());
				return;
			}

			try {
				bool valid = VerifySignature(document);
				UI.ShowMessage(valid ? "Signature OK" : "Signature Invalid");
			} catch (CryptographicException e) {
				UI.ShowMessage(e.Message);
			}
		}

		public static bool VerifySignature(XmlDocument document) {
			if (document == null) {
				throw new ArgumentException("Document missung");
			}

			// Elements are matched by the qualified name Signature; none or more than one throws a
			// CryptographicException, whose message Invoke shows.
			XmlNodeList nodeList = document.GetElementsByTagName("Signature");
			if (nodeList.Count <= 0) {
				throw new CryptographicException("Verification failed: No Signature was found in the document.");
			} else if (nodeList.Count >= 2) {
				throw new CryptographicException("Verification failed: More that one signature was found for the document.");
			}

			ValleVik.Security.Cryptography.Xml.CardSignedXml signedXml = new ValleVik.Security.Cryptography.Xml.CardSignedXml(document, CardSignatureFormatter.Create(null));
			signedXml.LoadXml((XmlElement) nodeList[0]);

			// The signature counts only with the key of a certificate in KeyInfo that chains to a
			// trusted root. Revocation is not checked: Mono's chain cannot fetch revocation data.
			X509Certificate2[] certificates = signedXml.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(data => data.Certificates.Cast<X509Certificate2>()).ToArray();
			// The KeyInfo certificates go into the extra store so intermediates carried in the
			// document can complete the chain.
			X509Chain chain = new X509Chain();
			chain.ChainPolicy.ExtraStore.AddRange(certificates);
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			// CheckSignature with true verifies only the signature value against that
			// certificate's public key, leaving certificate validity to chain.Build; with no
			// certificate in KeyInfo, Any over an empty array yields false and the user sees
			// Signature Invalid.
			return certificates.Any(certificate => signedXml.CheckSignature(certificate, true) && chain.Build(certificate));
		}

		public bool IsCompatibleWith(object arg) {
			return IsCompatibleWith((IController) arg);
		}

		/// <summary>
		/// Always offered; verification uses no signature unit.
		/// </summary>
		public bool IsCompatibleWith(IController arg) {
			return true;
		}

		public string Title {
			get {
				return "Verify XML Signature";
			}
		}

		public int Order {
			get {
				return 4;
			}
		}
	}
}

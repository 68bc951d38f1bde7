/*
 * Signs an XML file with a signature unit as an enveloped XML-DSig signature and saves it under a
 * new name. Invoke reads the signing key's digest and key OIDs into fields, asks for the input
 * file, loads it, asks for the output path, then calls ApplySignature. ApplySignature builds the
 * signature through the unit's card formatter and appends it to the document root. A PIN
 * verification failure ends with only a debug log; other signing errors are shown to the user.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Quatenix.Log;
using Model.SignatureFormatter;
using Model.SignatureUnit;
using SmartCard.UserInterface.PinPad;

namespace Content.Operation
{
	public class SignXml : IOperation<ISignatureUnit>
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
			// GetSignKey runs before any file is chosen, so a failure here surfaces before the
			// dialogs and outside the try blocks below.
			OID_DIGEST_ALG = signatureSource.GetSignKey().HashOid.Value;
			OID_ENCODING_ALG = signatureSource.GetSignKey().KeyOid.Value;

			string initialPath 
				= Environment.OSVersion.Platform == PlatformID.Unix ||Environment.OSVersion.Platform == PlatformID.MacOSX 
				? Environment.GetEnvironmentVariable("HOME") 
				: Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

			string xmlFilename = arg.UI.SelectFile("Select Xml Document", "Xml Document (*.xml)", initialPath, false);
			if (string.IsNullOrEmpty(xmlFilename)) {
				Logger.Instance.Debug("Loading the XML file cancelled by the user.");
				return;
			}
			if (!File.Exists(xmlFilename)) {
				arg.UI.ShowMessage(string.Format("No such file: {0}", xmlFilename));
				return;
			}
			
			XmlDocument document = new XmlDocument();
			// Whitespace is kept so the saved file holds exactly the text the digest is computed
			// over.
			document.PreserveWhitespace = true;
			// A null resolver keeps the load from fetching external DTDs or entities.
			document.XmlResolver = null;
			try {
				document.Load(xmlFilename);
			} catch (XmlException e) {
				arg.UI.ShowMessage(string.Format("Error parsing {0}. This is not an XML file.", xmlFilename));
				Logger.Instance.ErrorFormat("Error while loading the XML document '{0}': {1}", xmlFilename, e.ToString());
				return;
			} catch (Exception e) {
				arg.UI.ShowMessage(string.Format("Error loading {0}", xmlFilename));
				Logger.Instance.ErrorFormat("Error while loading the XML document '{0}': {1}", xmlFilename, e.ToString());
				return;
			}

			// The variable is reused for the output path; the suggestion puts _signed before the
			// extension, for example data.xml becomes data_signed.xml.
			xmlFilename = arg.UI.SelectFile("Save as", "Xml Document (*.xml)", xmlFilename.Insert(xmlFilename.Length - Path.GetExtension(xmlFilename).Length, "_signed"), true);
			if (string.IsNullOrEmpty(xmlFilename)) {
				arg.UI.ShowMessage("Signing cancelled.");
				return;
			}
			
			try {
				ApplySignature(document, signatureSource);
				document.Save(xmlFilename);
				arg.UI.ShowMessage(string.Format("Signed document saved as {0}", xmlFilename));
			} catch (SmartCard.PinVerificationFailureException) {
				Logger.Instance.Debug("XML signature not created due to a PIN vertification failure.");
			} catch (Exception e) {
				arg.UI.ShowMessage(string.Format("Error while creating the XML signature: {0}", e.Message));
				Logger.Instance.ErrorFormat("Error while creating the XML signature: {0}", e.ToString());
			}
		}

		void ApplySignature(XmlDocument document, ISignatureUnit signatureUnit) {
			if (document == null) {
				throw new ArgumentException("Document missung");
			}
			if (signatureUnit == null) {
				throw new ArgumentException("Signature missing");
			}

			ICardSignatureFormatter signatureFormatter = signatureUnit.GetSignKey().NewSignatureFormatter(signatureUnit);
			ValleVik.Security.Cryptography.Xml.CardSignedXml signedXml = new ValleVik.Security.Cryptography.Xml.CardSignedXml(document, signatureFormatter);
			// An empty URI references the whole document, and the enveloped transform drops the
			// Signature element from the digest, which is needed because that element is appended
			// into the same document afterwards.
			Reference reference = new Reference();
			reference.Uri = "";
			reference.DigestMethod = null;
			reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

			signedXml.AddReference(reference);
			signedXml.ComputeSignature();

			X509Certificate2 certificate = signatureUnit.UserCertificate;
			
			KeyInfo keyInfo = new KeyInfo();
			KeyInfoX509Data keyInfoData = new KeyInfoX509Data();
			// Every certificate of the unit's chain goes into KeyInfo, so the document itself
			// carries what a verifier needs to build the chain.
			foreach (X509Certificate2 cert in signatureUnit.GetCertificateChain()) {
				keyInfoData.AddCertificate(cert);
			}

			keyInfo.AddClause(keyInfoData);
			signedXml.KeyInfo = keyInfo;

			XmlElement xmlDigitalSignature = signedXml.GetXml();
			// ImportNode gives a deep copy owned by this document, as AppendChild requires when
			// the element belongs to another document.
			XmlNode clonedNode = document.ImportNode(xmlDigitalSignature, true);

			clonedNode.Normalize();
			document.DocumentElement.AppendChild(clonedNode);
		}

		public bool IsCompatibleWith(ISignatureUnit arg) {
			try {
				if (arg is IHasTransportPin) {
					return !((IHasTransportPin) arg).IsTransportProtected();
				}
			} catch(Exception e) {
				Logger.Instance.DebugFormat("Encountered Exception while determining TransportProtection: {0}", e.Message);
			}
			return (arg != null);
		}

		public string Title {
			get {
				return "Sign XML File";
			}
		}

		public int Order {
			get {
				return 3;
			}
		}

		private string OID_DIGEST_ALG;

		private string OID_ENCODING_ALG;
	}
}

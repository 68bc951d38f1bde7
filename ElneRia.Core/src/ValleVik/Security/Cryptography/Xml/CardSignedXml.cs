using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Model.SignatureFormatter;

namespace ValleVik.Security.Cryptography.Xml
{
    /// <summary>
    /// A SignedXml whose signature the card makes through the formatter it is given. Checking a
    /// signature works as in SignedXml, with the certificate in KeyInfo.
    /// </summary>
    public class CardSignedXml : SignedXml
    {
        private readonly ICardSignatureFormatter formatter;

        public CardSignedXml(XmlDocument document, ICardSignatureFormatter formatter) : base(document)
        {
            this.formatter = formatter;
        }

        /// <summary>
        /// Signs with the method of the unit's key; references without a digest method take the
        /// key's hash.
        /// </summary>
        public new void ComputeSignature()
        {
            var key = formatter.signatureUnit.GetSignKey();
            foreach (Reference reference in SignedInfo.References)
            {
                if (reference.DigestMethod == null)
                    reference.DigestMethod = key.HashMethodUri;
            }

            // SignedXml digests the references only on its way to a signature; a MAC gets it
            // there, and its value is replaced below.
            using (var mac = new HMACSHA256())
                base.ComputeSignature(mac);

            SignedInfo.SignatureMethod = key.SignMethodUri;
            var signedInfo = new XmlDocument { PreserveWhitespace = true };
            signedInfo.AppendChild(signedInfo.ImportNode(SignedInfo.GetXml(), true));
            var canonicalization = SignedInfo.CanonicalizationMethodObject;
            canonicalization.LoadInput(signedInfo);
            var digest = canonicalization.GetDigestedOutput(HashAlgorithm.Create(key.HashAlgorithmName));
            Signature.SignatureValue = formatter.CreateSignature(digest);
        }
    }
}

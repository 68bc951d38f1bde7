// Stand-in for PDFBox (org.apache.pdfbox), which ran on IKVM: the members the PDF signing part
// calls, handing on to PDFsharp, whose PdfSharp.Pdf.Signatures signs the byte range.
using System.IO;
using System.Threading.Tasks;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;

namespace org.apache.pdfbox.pdmodel
{
    public class PDDocument
    {
        private readonly PdfDocument document;

        private PDDocument(PdfDocument document)
        {
            this.document = document;
        }

        /// <summary>
        /// Opens a PDF file; throws for anything else.
        /// </summary>
        public static PDDocument load(java.io.File file)
        {
            return new PDDocument(PdfReader.Open(file.Path, PdfDocumentOpenMode.Modify));
        }

        /// <summary>
        /// The signature is made when the document is saved: the bytes to be signed reach
        /// signer.sign, and its answer goes into the room that options reserve.
        /// </summary>
        public void addSignature(PDSignature signature, SignatureInterface signer, SignatureOptions options)
        {
            DigitalSignatureHandler.ForDocument(document, new Signer(signature, signer, options), new DigitalSignatureOptions
            {
                Location = signature.Location,
                AppName = "ElneRia"
            });
        }

        public void saveIncremental(java.io.OutputStream output)
        {
            using (var stream = new MemoryStream())
            {
                document.Save(stream);
                output.write(stream.ToArray());
            }
        }

        public void close()
        {
            document.Dispose();
        }

        private class Signer : IDigitalSigner
        {
            private readonly PDSignature signature;
            private readonly SignatureInterface signer;
            private readonly SignatureOptions options;

            public Signer(PDSignature signature, SignatureInterface signer, SignatureOptions options)
            {
                this.signature = signature;
                this.signer = signer;
                this.options = options;
            }

            public string CertificateName
            {
                get { return signature.Name; }
            }

            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                // PDFsharp hands on the byte range where it ended writing it.
                stream.Position = 0;
                return Task.FromResult(signer.sign(new java.io.InputStream(stream)));
            }

            public Task<int> GetSignatureSizeAsync()
            {
                return Task.FromResult(options.PreferedSignatureSize);
            }
        }
    }
}

namespace org.apache.pdfbox.pdmodel.interactive.digitalsignature
{
    public interface SignatureInterface
    {
        byte[] sign(java.io.InputStream content);
    }

    public class SignatureOptions
    {
        internal int PreferedSignatureSize { get; private set; }

        public void setPreferedSignatureSize(int size)
        {
            PreferedSignatureSize = size;
        }
    }

    /// <summary>
    /// The signature dictionary's values. PDFsharp writes /Filter /Adobe.PPKLite, /SubFilter
    /// /adbe.pkcs7.detached (the only pair it signs with) and the time of signing itself, so
    /// only name (as the signer's name, which PDFsharp keeps out of the dictionary) and
    /// location are handed on.
    /// </summary>
    public class PDSignature
    {
        public const string FILTER_ADOBE_PPKLITE = "Adobe.PPKLite";
        public const string SUBFILTER_ADBE_PKCS7_DETACHED = "adbe.pkcs7.detached";

        internal string Name { get; private set; }
        internal string Location { get; private set; }

        public void setFilter(string filter) { }
        public void setSubFilter(string subFilter) { }
        public void setName(string name) { Name = name; }
        public void setLocation(string location) { Location = location; }
        public void setSignDate(java.util.Calendar signDate) { }
    }
}

/*
 * Signs a PDF file into a separate output file by adding one signature whose CMS content comes
 * from CardCmsSigner and the signature unit. Sign opens the output first, loads the input, fills
 * the signature dictionary and reserves space for it, then saves incrementally, which is when
 * PDFBox runs the signer. Once the input has loaded, the document and output stream are closed on
 * every path.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

using Quatenix.Certificate;
using Quatenix.Net;

using org.apache.pdfbox.pdmodel;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;

namespace ElneRia.PdfSignature
{
    using Model.SignatureUnit;

    /// <exception cref="System.IO.FileNotFoundException">If specified file not found.</exception>
    /// <exception cref="System.IO.IOException">Error while reading the file.</exception>
    public class PdfSigner
    {
        private static readonly int SIGNATURE_SIZE = 32768;
        private ISignatureUnit signatureUnit = null;

        public PdfSigner(ISignatureUnit signatureUnit)
        {
            this.signatureUnit = signatureUnit;
        }

        public void Sign(string inFileName, string outFileName)
        {
            // The output file is deleted and recreated before the input is loaded, so input and
            // output names must differ.
            java.io.OutputStream outputStream = OpenOutputStream(outFileName);
            java.io.File inFile = new java.io.File(inFileName);

            X509Certificate2 cert = signatureUnit.UserCertificate;

            PDDocument doc;
            try
            {
                doc = PDDocument.load(inFile);
            }
            catch 
            {
                // Any load error, including a missing file, surfaces as FileLoadException; the
                // output opened above is closed and removed.
                outputStream.close();
                new java.io.File(outFileName).delete();
                throw new FileLoadException("Error loading the PDF file.", inFileName);
            }
            
            PDSignature signature = new PDSignature();
            signature.setFilter(PDSignature.FILTER_ADOBE_PPKLITE);
            signature.setSubFilter(PDSignature.SUBFILTER_ADBE_PKCS7_DETACHED);
            signature.setName(cert.Subject);
            signature.setLocation(CertificateTool.GetLocation(cert));

            // the signing date, needed for valid signature
            SignatureOptions options = new SignatureOptions();
            // Reserves 32768 bytes for the CMS structure, which must hold the chain certificates,
            // revocation data and any time stamp token.
            options.setPreferedSignatureSize(SIGNATURE_SIZE);

            java.util.Calendar cal = java.util.Calendar.getInstance();
            cal.setTime(new java.util.Date(java.lang.System.currentTimeMillis()));
            // This sign date is the local clock now; CardCmsSigner sets its own signing time
            // attribute separately when it signs.
            signature.setSignDate(cal);

            try
            {
                // PDFBox keeps the signer and calls its sign method with the document's signed
                // byte ranges while saving.
                doc.addSignature(signature, new CardCmsSigner(signatureUnit), options);

                doc.saveIncremental(outputStream); // this is neccessary to create a valid pdf file with multiple signatures
            }
            finally
            {
                doc.close();
                outputStream.close();
            }
        }

        private java.io.OutputStream OpenOutputStream(string fileName)
        {
            // A null name raises FileNotFoundException; an existing file is deleted and replaced
            // by an empty one.
            if (fileName == null) throw new FileNotFoundException("null");

            java.io.File outFile = new java.io.File(fileName);
            if (outFile.exists())
                outFile.delete();
            outFile.createNewFile();

            return new java.io.FileOutputStream(outFile);
        }

    }
}

// Stand-in for PDFBox (org.apache.pdfbox), which ran on IKVM: the members the PDF signing part
// calls. PDFsharp reads the document (trailer, catalog, first page, form fields) and writes its
// values; saveIncremental writes the loaded file unchanged and appends one update: the signature
// dictionary, an invisible signature field on the first page, that page and the catalog with the
// field added, and a cross-reference section of the kind the file's last one is (table or
// stream) with /Prev pointing at it. The bytes of /ByteRange reach SignatureInterface.sign, and
// its answer goes into /Contents.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using org.apache.pdfbox.pdmodel.interactive.digitalsignature;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace org.apache.pdfbox.pdmodel
{
    public class PDDocument
    {
        private const string RangePlaceholder = "[0 0000000000 0000000000 0000000000]";
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly byte[] file;
        private readonly PdfDocument document;
        private PDSignature signature;
        private SignatureInterface signer;
        private SignatureOptions options;

        private PDDocument(byte[] file, PdfDocument document)
        {
            this.file = file;
            this.document = document;
        }

        /// <summary>
        /// Opens a PDF file; throws for anything else.
        /// </summary>
        public static PDDocument load(java.io.File file)
        {
            byte[] bytes = global::System.IO.File.ReadAllBytes(file.Path);
            // ReadOnly keeps the file's object numbers, which the update refers to.
            return new PDDocument(bytes, PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.ReadOnly));
        }

        /// <summary>
        /// The signature is made when the document is saved.
        /// </summary>
        public void addSignature(PDSignature signature, SignatureInterface signer, SignatureOptions options)
        {
            // Only stores the arguments; PDFBox's addSignature adds the signature field and
            // dictionary to the document at once, while this stub builds them in saveIncremental.
            this.signature = signature;
            this.signer = signer;
            this.options = options;
        }

        public void saveIncremental(java.io.OutputStream output)
        {
            string text = Latin1.GetString(file);
            int previous = int.Parse(Regex.Match(text, @"startxref\s+(\d+)", RegexOptions.RightToLeft).Groups[1].Value);
            // The last cross-reference section up to the end of its trailer or its stream dictionary.
            string trailer = Regex.Match(text.Substring(previous), @"[\s\S]*?(startxref|stream)").Value;
            bool xrefStream = !trailer.TrimStart().StartsWith("xref");
            int size = int.Parse(Regex.Match(trailer, @"/Size\s+(\d+)").Groups[1].Value);
            string kept = string.Concat(new[] { @"/Root\s*\d+\s+\d+\s+R", @"/Info\s*\d+\s+\d+\s+R", @"/ID\s*\[[^\]]*\]" }.Select(key => Regex.Match(trailer, key).Value));

            PdfDictionary catalog = document.Internals.Catalog;
            PdfDictionary page = catalog.Elements.GetDictionary("/Pages");
            while (page.Elements.GetArray("/Kids") is PdfArray kids)
                page = kids.Elements.GetDictionary(0);
            PdfDictionary form = catalog.Elements.GetDictionary("/AcroForm");
            List<PdfItem> fields = Items(form, "/Fields");
            var names = fields.Select(field => (((field as PdfReference)?.Value ?? field) as PdfDictionary)?.Elements.GetString("/T")).ToList();
            string name = Enumerable.Range(1, names.Count + 1).Select(i => "Signature" + i).First(n => !names.Contains(n));

            int sig = size, widget = size + 1;
            string contents = "<" + new string('0', 2 * options.PreferedSignatureSize) + ">";
            var update = new StringBuilder("\n");
            var objects = new SortedDictionary<int, int[]>();
            void Put(int number, int generation, string body)
            {
                objects[number] = new[] { file.Length + update.Length, generation };
                update.Append(number + " " + generation + " obj\n" + body + "\nendobj\n");
            }
            Put(sig, 0, "<</Type/Sig/Filter" + Write(new PdfName("/" + signature.Filter)) + "/SubFilter" + Write(new PdfName("/" + signature.SubFilter))
                + "/Name" + Write(new PdfString(signature.Name)) + "/Location" + Write(new PdfString(signature.Location))
                + "/M" + Write(new PdfString("D:" + signature.SignDate.ToString("yyyyMMddHHmmss") + "+00'00'")) + "/ByteRange" + RangePlaceholder + "/Contents" + contents + ">>");
            Put(widget, 0, "<</Type/Annot/Subtype/Widget/FT/Sig/F 132/Rect[0 0 0 0]/T" + Write(new PdfString(name)) + "/V " + sig + " 0 R/P " + Write(page.Reference) + ">>");
            Put(page.Reference.ObjectNumber, page.Reference.GenerationNumber, Dict(page, ("/Annots", List(Items(page, "/Annots"), widget))));
            Put(catalog.Reference.ObjectNumber, catalog.Reference.GenerationNumber,
                Dict(catalog, ("/AcroForm", Dict(form, ("/Fields", List(fields, widget)), ("/SigFlags", "3")))));

            int xref = file.Length + update.Length;
            string trailerEntries = "/Size " + (size + (xrefStream ? 3 : 2)) + kept + "/Prev " + previous;
            if (xrefStream)
            {
                objects[size + 2] = new[] { xref, 0 };
                // Rows of type 1: offset in four bytes, generation in two, big-endian.
                string rows = string.Concat(objects.Values.Select(o => "\u0001" + Bytes(o[0], 4) + Bytes(o[1], 2)));
                update.Append((size + 2) + " 0 obj\n<</Type/XRef/W[1 4 2]/Index[" + string.Join(" ", objects.Keys.Select(n => n + " 1")) + "]"
                    + trailerEntries + "/Length " + rows.Length + ">>stream\n" + rows + "\nendstream\nendobj\n");
            }
            else
                update.Append("xref\n" + string.Concat(objects.Select(o => o.Key + " 1\n" + o.Value[0].ToString("D10") + " " + o.Value[1].ToString("D5") + " n\r\n"))
                    + "trailer\n<<" + trailerEntries + ">>\n");
            update.Append("startxref\n" + xref + "\n%%EOF\n");

            string appended = update.ToString();
            byte[] whole = file.Concat(Latin1.GetBytes(appended)).ToArray();
            int contentsStart = file.Length + appended.IndexOf("/Contents<") + "/Contents".Length;
            int contentsEnd = contentsStart + contents.Length;
            string range = string.Format("[0 {0} {1} {2}]", contentsStart, contentsEnd, whole.Length - contentsEnd).PadRight(RangePlaceholder.Length);
            Latin1.GetBytes(range).CopyTo(whole, file.Length + appended.IndexOf(RangePlaceholder));

            var signed = new MemoryStream();
            signed.Write(whole, 0, contentsStart);
            signed.Write(whole, contentsEnd, whole.Length - contentsEnd);
            signed.Position = 0;
            byte[] cms = signer.sign(new java.io.InputStream(signed));
            if (cms.Length > options.PreferedSignatureSize)
                throw new IOException("The signature is larger than the room reserved for it.");
            Latin1.GetBytes(string.Concat(cms.Select(b => b.ToString("X2")))).CopyTo(whole, contentsStart + 1);
            output.write(whole);
        }

        public void close()
        {
            document.Dispose();
        }

        private static List<PdfItem> Items(PdfDictionary dictionary, string key)
        {
            return dictionary?.Elements.GetArray(key)?.Elements.ToList() ?? new List<PdfItem>();
        }

        private static string Bytes(int value, int count)
        {
            return new string(Enumerable.Range(1, count).Select(i => (char)((value >> (8 * (count - i))) & 0xFF)).ToArray());
        }

        private string Write(PdfItem item)
        {
            var stream = new MemoryStream();
            document.Internals.WriteObject(stream, item);
            return Latin1.GetString(stream.ToArray());
        }

        private string List(IEnumerable<PdfItem> items, int added)
        {
            return "[" + string.Join(" ", items.Select(Write).Concat(new[] { added + " 0 R" })) + "]";
        }

        /// <summary>
        /// The dictionary (none: an empty one) with the given entries in place of its own.
        /// </summary>
        private string Dict(PdfDictionary dictionary, params (string Key, string Value)[] entries)
        {
            var own = dictionary?.Elements.Where(e => !entries.Any(entry => entry.Key == e.Key)) ?? Enumerable.Empty<KeyValuePair<string, PdfItem>>();
            return "<<" + string.Concat(own.Select(e => Write(new PdfName(e.Key)) + " " + Write(e.Value)).Concat(entries.Select(e => e.Key + " " + e.Value))) + ">>";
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
        /// <summary>
        /// Stays 0 when setPreferedSignatureSize is not called, so saveIncremental reserves no room
        /// and any signature throws; PDFBox uses a default size instead.
        /// </summary>
        internal int PreferedSignatureSize { get; private set; }

        public void setPreferedSignatureSize(int size)
        {
            PreferedSignatureSize = size;
        }
    }

    /// <summary>
    /// The signature dictionary's values.
    /// </summary>
    public class PDSignature
    {
        public const string FILTER_ADOBE_PPKLITE = "Adobe.PPKLite";
        public const string SUBFILTER_ADBE_PKCS7_DETACHED = "adbe.pkcs7.detached";

        internal string Filter { get; private set; }
        internal string SubFilter { get; private set; }
        internal string Name { get; private set; }
        internal string Location { get; private set; }
        internal global::System.DateTime SignDate { get; private set; }

        public void setFilter(string filter) { Filter = filter; }
        public void setSubFilter(string subFilter) { SubFilter = subFilter; }
        public void setName(string name) { Name = name; }
        public void setLocation(string location) { Location = location; }
        public void setSignDate(java.util.Calendar signDate) { SignDate = signDate.Time; }
    }
}

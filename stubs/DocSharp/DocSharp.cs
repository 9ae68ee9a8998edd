/*
 * Stand-in for DocSharp's binary Word (.doc) to .docx conversion, which is not served as a package.
 * It holds just the types LegacyWordExtractor calls. StructuredStorageReader opens the OLE compound
 * file (through NPOI's POIFS reader); WordDocument reads the main document text through the FIB and
 * the piece table of the table stream; Converter writes that text, paragraph by paragraph, into a
 * minimal .docx package. Formatting, tables, headers, notes and images are not carried over.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using NPOI.POIFS.FileSystem;

namespace DocSharp.Binary.StructuredStorage.Reader
{
    /// <summary>Reads the named streams of an OLE compound file.</summary>
    public sealed class StructuredStorageReader : IDisposable
    {
        private readonly POIFSFileSystem storage;

        public StructuredStorageReader(Stream stream) => storage = new POIFSFileSystem(stream);

        /// <summary>The whole stream with this name; a missing stream throws InvalidDataException.</summary>
        public byte[] ReadStream(string name)
        {
            if (!storage.Root.HasEntry(name)) throw new InvalidDataException("Missing stream " + name + ".");
            using var input = storage.CreateDocumentInputStream(name);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }

        public void Dispose() => storage.Close();
    }
}

namespace DocSharp.Binary.DocFileFormat
{
    using DocSharp.Binary.StructuredStorage.Reader;

    /// <summary>The main document text of a Word 97–2003 file, in character positions order.</summary>
    public sealed class WordDocument
    {
        public WordDocument(StructuredStorageReader reader)
        {
            var word = reader.ReadStream("WordDocument");
            if (word.Length < 0x1AA || BitConverter.ToUInt16(word, 0) != 0xA5EC) throw new InvalidDataException("Not a Word document.");
            var flags = BitConverter.ToUInt16(word, 0x0A);
            if ((flags & 0x0100) != 0) throw new InvalidDataException("Encrypted document.");
            // fWhichTblStm picks the table stream; ccpText counts the main text's characters.
            var table = reader.ReadStream((flags & 0x0200) != 0 ? "1Table" : "0Table");
            int ccpText = BitConverter.ToInt32(word, 0x4C);
            int fcClx = BitConverter.ToInt32(word, 0x1A2), lcbClx = BitConverter.ToInt32(word, 0x1A6);
            if (fcClx < 0 || lcbClx <= 0 || (long)fcClx + lcbClx > table.Length) throw new InvalidDataException("Invalid piece table.");
            // The Clx is a run of Prc entries (0x01) followed by one Pcdt (0x02) holding the PlcPcd.
            int position = fcClx;
            while (table[position] == 0x01) position += 3 + BitConverter.ToInt16(table, position + 1);
            if (table[position] != 0x02) throw new InvalidDataException("Invalid piece table.");
            int size = BitConverter.ToInt32(table, position + 1), start = position + 5, pieces = (size - 4) / 12;
            var text = new StringBuilder();
            var ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;
            for (int i = 0; i < pieces && text.Length < ccpText; i++)
            {
                int cpStart = BitConverter.ToInt32(table, start + i * 4), cpEnd = BitConverter.ToInt32(table, start + (i + 1) * 4);
                uint fc = BitConverter.ToUInt32(table, start + (pieces + 1) * 4 + i * 8 + 2);
                int count = cpEnd - cpStart;
                bool compressed = (fc & 0x40000000) != 0;
                long offset = compressed ? (fc & 0x3FFFFFFF) / 2 : fc & 0x3FFFFFFF;
                if (count < 0 || offset + (long)count * (compressed ? 1 : 2) > word.Length) throw new InvalidDataException("Invalid piece.");
                text.Append(compressed ? ansi.GetString(word, (int)offset, count) : Encoding.Unicode.GetString(word, (int)offset, count * 2));
            }
            Text = text.ToString(0, Math.Min(text.Length, Math.Max(0, ccpText)));
        }

        /// <summary>The raw main text: '\r' ends paragraphs, 0x07 ends cells, 0x13–0x15 mark fields.</summary>
        public string Text { get; }
    }
}

namespace DocSharp.Binary.OpenXmlLib
{
    public enum WordprocessingDocumentType { Document, Template, MacroEnabledDocument, MacroEnabledTemplate }
}

namespace DocSharp.Binary.OpenXmlLib.WordprocessingML
{
    using DocSharp.Binary.OpenXmlLib;

    /// <summary>A .docx package being written to a stream; Dispose writes the package.</summary>
    public sealed class WordprocessingDocument : IDisposable
    {
        private readonly Stream output;
        internal readonly List<string> Paragraphs = [];

        private WordprocessingDocument(Stream output) => this.output = output;

        public static WordprocessingDocument Create(Stream output, WordprocessingDocumentType type) => new(output);

        public void Dispose()
        {
            using var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
            void Add(string name, string content)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(content);
            }
            Add("[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add("_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            var body = string.Concat(Paragraphs.Select(p => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(p) + "</w:t></w:r></w:p>"));
            Add("word/document.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>");
        }
    }
}

namespace DocSharp.Binary.WordprocessingMLMapping
{
    using DocSharp.Binary.DocFileFormat;
    using DocSharp.Binary.OpenXmlLib.WordprocessingML;

    public static class Converter
    {
        /// <summary>
        /// Splits the text into paragraphs at paragraph, cell and page marks; keeps field results
        /// and drops field instructions; line breaks become spaces and other controls are dropped.
        /// </summary>
        public static void Convert(WordDocument document, WordprocessingDocument docx)
        {
            var paragraph = new StringBuilder();
            var inInstruction = new Stack<bool>();
            foreach (char c in document.Text)
            {
                if (c == '\x13') { inInstruction.Push(true); continue; }
                if (c == '\x14') { if (inInstruction.Count > 0) { inInstruction.Pop(); inInstruction.Push(false); } continue; }
                if (c == '\x15') { if (inInstruction.Count > 0) inInstruction.Pop(); continue; }
                if (inInstruction.Count > 0 && inInstruction.Peek()) continue;
                if (c is '\r' or '\x07' or '\x0C') { docx.Paragraphs.Add(paragraph.ToString()); paragraph.Clear(); }
                else if (c == '\x0B' || c == '\t') paragraph.Append(c == '\t' ? '\t' : ' ');
                else if (!char.IsControl(c)) paragraph.Append(c);
            }
            if (paragraph.Length > 0) docx.Paragraphs.Add(paragraph.ToString());
        }
    }
}

/*
 * Pulls visible paragraph text, including table cells, out of a PowerPoint package. It follows the
 * slide list in presentation.xml in order, through the relationship part, to each slide part.
 * Every structural surprise, such as a duplicate entry, an odd relationship target or a size
 * overrun, throws InvalidDataException. All XML passes through the size and DTD limits in ReadXml.
 * The resulting status is Empty, Partial or Complete depending on how many slides yielded text.
 */
using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

internal static class PresentationExtractor
{
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        if (archive.Entries.Count > 10000) throw new InvalidDataException();
        XDocument presentation = ReadXml(archive, "ppt/presentation.xml");
        XDocument relationships = ReadXml(archive, "ppt/_rels/presentation.xml.rels");
        // Taking 1001 ids is enough to tell that the limit of 1000 is exceeded without reading the
        // whole list.
        var slideIds = presentation.Descendants(P + "sldId").Take(1001).ToArray();
        if (slideIds.Length > 1000 || slideIds.Length == 0) throw new InvalidDataException();

        var text = new StringBuilder();
        int textualSlides = 0, slidesWithoutText = 0;
        for (int index = 0; index < slideIds.Length; index++)
        {
            string id = (string?)slideIds[index].Attribute(R + "id") ?? throw new InvalidDataException();
            var relationship = relationships.Descendants(Rel + "Relationship")
                .Where(x => (string?)x.Attribute("Id") == id && (string?)x.Attribute("TargetMode") != "External").ToArray();
            // Exactly one internal relationship of slide type must match the id. External targets
            // are filtered out, so an id that points only outside the package fails.
            if (relationship.Length != 1 || !(((string?)relationship[0].Attribute("Type")) ?? "").EndsWith("/slide", StringComparison.Ordinal))
                throw new InvalidDataException();
            string target = (((string?)relationship[0].Attribute("Target")) ?? "").Replace('\\', '/');
            // A leading slash means a path from the package root, and anything else is relative to
            // ppt/, so slides/slide2.xml becomes ppt/slides/slide2.xml. Paths outside ppt/slides/,
            // or with empty, . or .. segments, are rejected.
            target = target.StartsWith('/') ? target.TrimStart('/') : "ppt/" + target;
            if (!target.StartsWith("ppt/slides/", StringComparison.Ordinal) ||
                target.Split('/').Any(p => p is "" or "." or "..")) throw new InvalidDataException();

            XDocument slide = ReadXml(archive, target);
            text.Append("Snímka ").Append(index + 1).AppendLine(":");
            int paragraphs = 0;
            foreach (XElement paragraph in slide.Descendants(A + "p"))
            {
                string value = string.Concat(paragraph.Descendants(A + "t").Select(t => t.Value));
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (text.Length + value.Length > 20_971_520) throw new InvalidDataException();
                text.AppendLine(value);
                paragraphs++;
                // This counter grows per kept paragraph rather than per slide, so only whether it
                // is zero affects the status.
                textualSlides++;
            }
            if (paragraphs == 0) slidesWithoutText++;
        }

        var notes = new List<string> { "Spracoval sa text snímok a tabuliek; poznámky prednášajúceho, obrázky a grafy nie sú zahrnuté." };
        if (slidesWithoutText > 0) notes.Add($"Bez čitateľného textu: {slidesWithoutText} z {slideIds.Length} snímok.");
        if (textualSlides == 0)
            return new DocumentExtractionResult("", Array.Empty<ExtractedPage>(), DocumentExtractionStatus.Empty, notes, true);
        return new DocumentExtractionResult(text.ToString(), Array.Empty<ExtractedPage>(),
            slidesWithoutText > 0 ? DocumentExtractionStatus.Partial : DocumentExtractionStatus.Success,
            notes, SupportsPageReferences: true);
    }

    private static XDocument ReadXml(ZipArchive archive, string path)
    {
        // Taking two entries is enough to detect a duplicated path. Length is the uncompressed
        // size and is checked before the entry is opened.
        var entries = archive.Entries.Where(e => e.FullName == path).Take(2).ToArray();
        if (entries.Length != 1 || entries[0].Length > 33_554_432) throw new InvalidDataException();
        using Stream stream = entries[0].Open(); 
        // A document that declares a DTD throws instead of loading, and no resolver is set for
        // external references. The character cap also bounds the parsed document.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 33_554_432
        });
        return XDocument.Load(reader);
    }
}

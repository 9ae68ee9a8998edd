/*
 * Pulls paragraph and heading text from the body of an OpenDocument text archive. Size and count
 * limits are checked at the archive, XML and output levels, and any breach becomes
 * InvalidDataException. Tracked changes and annotations are skipped. An empty result is returned
 * with an Empty status rather than thrown.
 */
using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

internal static class OpenDocumentExtractor
{
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";

    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        using var buffer = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(buffer, ZipArchiveMode.Read);
        if (archive.Entries.Count > 10_000) throw new InvalidDataException();
        // Taking two entries is enough to tell a missing content.xml from a duplicated one. Length
        // is the uncompressed size declared for the entry, capped at 32 MiB.
        var content = archive.Entries.Where(e => e.FullName == "content.xml").Take(2).ToArray();
        if (content.Length != 1 || content[0].Length > 32L << 20) throw new InvalidDataException();
        using var stream = content[0].Open();
        // DTDs are prohibited and no resolver is set, so no external entities are fetched; the
        // character cap bounds the parsed size.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 32L << 20
        };
        using var reader = XmlReader.Create(stream, settings);
        var document = XDocument.Load(reader);
        var body = document.Root?.Element(Office + "body")?.Element(Office + "text")
            ?? throw new InvalidDataException();
        var text = new StringBuilder();
        // Nested paragraphs, such as those in table cells, are visited here in document order.
        // That is why the walk below skips nested p and h elements: otherwise their text would be
        // emitted twice.
        foreach (var paragraph in body.Descendants().Where(e => e.Name == Text + "p" || e.Name == Text + "h"))
        {
            if (paragraph.Ancestors().Any(e => e.Name == Text + "tracked-changes" || e.Name == Office + "annotation")) continue;
            // An explicit stack of enumerators walks arbitrarily deep markup without recursion;
            // each enumerator is disposed when exhausted.
            var stack = new Stack<IEnumerator<XNode>>();
            stack.Push(paragraph.Nodes().GetEnumerator());
            while (stack.TryPeek(out var children))
            {
                if (!children.MoveNext())
                {
                    children.Dispose();
                    stack.Pop();
                }
                else
                {
                    switch (children.Current)
                    {
                        case XText literal:
                            text.Append(literal.Value);
                            break;
                        case XElement child when child.Name == Text + "p" || child.Name == Text + "h"
                            || child.Name == Office + "annotation" || child.Name == Text + "tracked-changes":
                            break;
                        case XElement child when child.Name == Text + "tab":
                            text.Append('\t');
                            break;
                        case XElement child when child.Name == Text + "line-break":
                            text.Append('\n');
                            break;
                        // A text:s element stands for c spaces, default 1; c="3" appends three
                        // spaces. A non-integer c throws FormatException from the cast.
                        case XElement child when child.Name == Text + "s":
                            var spaces = (int?)child.Attribute(Text + "c") ?? 1;
                            if (spaces is < 1 or > 10_000) throw new InvalidDataException();
                            text.Append(' ', spaces);
                            break;
                        case XElement child:
                            stack.Push(child.Nodes().GetEnumerator());
                            break;
                    }
                    // Checked after every node, the output limit of 20 MiB of characters stops
                    // growth early.
                    if (text.Length > 20 << 20) throw new InvalidDataException();
                }
            }
            // Every paragraph ends with Environment.NewLine, even an empty one.
            text.AppendLine();
        }
        // Whitespace-only output is treated as no text and returns an empty string.
        if (string.IsNullOrWhiteSpace(text.ToString()))
            return new("", [], DocumentExtractionStatus.Empty, new[] { "ODT neobsahuje čitateľný text." }, true);
        return new(text.ToString(), [], DocumentExtractionStatus.Success,
            new[] { "Spracovalo sa telo ODT vrátane tabuliek; komentáre, obrázky, hlavičky a päty nie sú zahrnuté. Sledované zmeny sa nevyhodnocujú." }, true);
    }
}

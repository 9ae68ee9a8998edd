/*
 * Turns an XML file into plain text: every non-blank text or CDATA node on its own line, in
 * document order. DTDs are refused and no resolver is set, so no external content is loaded, and
 * input and output sizes are capped.
 */
using System.Text;
using System.Xml;

internal static class XmlTextExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        // 10 MiB of input and 20 MiB of characters, checked before parsing and while the text grows.
        if (bytes.Length > 10 << 20) throw new InvalidDataException();
        using var stream = new MemoryStream(bytes, writable: false);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 32L << 20 });
        var text = new StringBuilder();
        while (reader.Read())
        {
            if (reader.NodeType is not (XmlNodeType.Text or XmlNodeType.CDATA) || string.IsNullOrWhiteSpace(reader.Value)) continue;
            text.AppendLine(reader.Value.Trim());
            if (text.Length > 20 << 20) throw new InvalidDataException();
        }
        return text.Length == 0
            ? new DocumentExtractionResult("", [], DocumentExtractionStatus.Empty, ["XML neobsahuje čitateľný text."])
            : new DocumentExtractionResult(text.ToString(), [], DocumentExtractionStatus.Success, ["Z XML sa číta iba text prvkov; názvy prvkov a atribúty nie sú zahrnuté."]);
    }
}

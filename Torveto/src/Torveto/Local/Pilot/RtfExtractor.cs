/*
 * Converts RTF bytes to plain text by rendering them to HTML, with images and attachments
 * suppressed, and running the HTML extractor on the UTF-8 bytes. A successful result is downgraded
 * to Partial and carries a notice.
 */
using System.Text;

namespace Torveto.Local.Pilot;

internal static class RtfExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        // Input over 10485760 bytes, shorter than five bytes, or not starting with {\rtf is
        // rejected before any parsing.
        if (bytes.Length > 10485760 ||
            bytes.Length < 5 ||
            !bytes.AsSpan(0, 5).SequenceEqual("{\\rtf"u8))
            throw new InvalidDataException();
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using var stream = new MemoryStream(bytes, writable:false);
        var settings = new RtfPipe.RtfHtmlSettings {
            ImageUriGetter = static _ => "",
            AttachmentRenderer = static (_,_) => { },
        };
        var html = RtfPipe.Rtf.ToHtml(stream, settings);
        var extracted = HtmlExtractor.Extract(Encoding.UTF8.GetBytes(html));
        // Failure statuses from the HTML pass are returned unchanged.
        if (extracted.Status is not (DocumentExtractionStatus.Success or DocumentExtractionStatus.Partial)) return extracted;
        return new DocumentExtractionResult(extracted.Text, Array.Empty<ExtractedPage>(),
            DocumentExtractionStatus.Partial, [
            "Text RTF bol automaticky pripravený; obrázky a vložené objekty nie sú zahrnuté. Skrytý text a sledované zmeny nemusia zodpovedať zobrazeniu v editore."
        ], true);
    }
}

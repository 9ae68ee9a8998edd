/*
 * Turns a document's bytes into plain text, per-page text, a status and Slovak warnings. Extract
 * checks the input size first, picks an extractor by extension, and turns any exception other than
 * out-of-memory, stack overflow and cancellation into a Failed result. PDFs are read page by page
 * from their native text, with OCR on pages that look empty, garbled or image-based. DOCX yields
 * only the paragraphs of the body of word/document.xml. Text size caps are checked as text builds
 * up, so output that is too large fails instead of being cut short.
 */
using System.IO.Compression;
using System.Text;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Xml;
using System.Xml.Linq;

namespace SoldeTix.LocalAgent;

internal sealed record ExtractedPage(int Number, string Text);
/// <summary>
/// Text is the joined output. Pages is filled only by the PDF path here and is empty for DOCX and
/// failures. Cacheable is false only when a PDF OCR attempt failed.
/// </summary>
internal sealed record DocumentExtractionResult(
    string Text,
    IReadOnlyList<ExtractedPage> Pages,
    DocumentExtractionStatus Status,
    IReadOnlyList<string> Warnings,
    bool Cacheable = true,
    bool SupportsPageReferences = false);

internal static class DocumentExtractor
{
    internal const string Version = "3";
    /// <summary>
    /// Compares case-insensitively: ".XLSX" also gets "4", and every other extension gets the same
    /// value as Version.
    /// </summary>
    internal static string VersionFor(string extension) => extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? "4" : "3";
    /// <summary>
    /// Limits are 50 MiB of input, 32 MiB for the DOCX XML entry (also used as its character cap),
    /// 20 MiB of extracted characters and 2000 PDF pages.
    /// </summary>
    private const int MaxInputBytes = 50 * 1024 * 1024, MaxXmlBytes = 32 * 1024 * 1024, MaxTextCharacters = 20 * 1024 * 1024, MaxPages = 2000;
    private static readonly XNamespace Word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>
    /// Lowercases first, so ".PDF" matches. The plain-text extensions of IsPlainText are not listed
    /// here, and Extract returns Unsupported for them.
    /// </summary>
    internal static bool Supports(string extension) => extension.ToLowerInvariant() is ".pdf" or ".png" or ".doc" or ".xls" or ".xml" or ".rtf" or ".odt" or ".eml" or ".jpg" or ".htm" or ".docx" or ".xlsx" or ".pptx" or ".jpeg" or ".html";
    internal static bool IsPlainText(string extension) => extension.ToLowerInvariant() is ".txt" or ".csv" or ".tsv" or ".md" or ".markdown";

    public static DocumentExtractionResult Extract(byte[] bytes, string extension)
    {
        // Runs before any parser sees the bytes, so no library is handed more than 50 MiB.
        if (bytes.Length > MaxInputBytes) return Failure(DocumentExtractionStatus.Failed, "Dokument prekračuje limit 50 MB.");
        try
        {
            // Extensions must include the leading dot and match case-insensitively.
            if (extension.Equals(".pdf", StringComparison.OrdinalIgnoreCase)) return ExtractPdf(bytes);
            if (extension.Equals(".docx", StringComparison.OrdinalIgnoreCase)) return ExtractDocx(bytes);
            if (extension.Equals(".doc", StringComparison.OrdinalIgnoreCase)) return LegacyWordExtractor.Extract(bytes);
            if (extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase)) return SpreadsheetExtractor.Extract(bytes);
            if (extension.Equals(".xls", StringComparison.OrdinalIgnoreCase)) return LegacySpreadsheetExtractor.Extract(bytes);
            if (extension.Equals(".rtf", StringComparison.OrdinalIgnoreCase)) return RtfExtractor.Extract(bytes);
            if (extension.Equals(".pptx", StringComparison.OrdinalIgnoreCase)) return PresentationExtractor.Extract(bytes);
            if (extension.Equals(".xml", StringComparison.OrdinalIgnoreCase)) return XmlTextExtractor.Extract(bytes);
            if (extension.Equals(".odt", StringComparison.OrdinalIgnoreCase)) return OpenDocumentExtractor.Extract(bytes);
            if (extension.Equals(".eml", StringComparison.OrdinalIgnoreCase)) return EmailExtractor.Extract(bytes);
            if (extension.Equals(".png", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase)) return PdfOcr.ReadImage(bytes);
            if (extension.Equals(".html", StringComparison.OrdinalIgnoreCase) || extension.Equals(".htm", StringComparison.OrdinalIgnoreCase)) return HtmlExtractor.Extract(bytes);
            return Failure(DocumentExtractionStatus.Unsupported, "Tento formát sa automaticky nespracúva.");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not OperationCanceledException)
        {
            // Every extractor's failure ends up with this one generic message. The filtered
            // exception types still propagate to the caller.
            return Failure(DocumentExtractionStatus.Failed, "Dokument sa nepodarilo bezpečne prečítať; môže byť poškodený alebo chránený.");
        }
    }

    private static DocumentExtractionResult ExtractPdf(byte[] bytes)
    {
        using var document = PdfDocument.Open(bytes);
        // The page count is checked before any page is read.
        if (document.NumberOfPages > MaxPages) return Failure(DocumentExtractionStatus.Failed, "PDF prekračuje limit 2000 strán.");
        var pages = new List<ExtractedPage>();
        var text = new StringBuilder();
        var missing = 0;
        var ocrPages = 0;
        var ocrLowConfidence = 0;
        var ocrFailed = false;
        var ocrUnavailable = false;
        PdfOcr? ocr = null;
        try
        {
            for (var number = 1; number <= document.NumberOfPages; number++)
            {
                var extracted = document.GetPage(number);
                var pageText = ContentOrderTextExtractor.GetText(extracted);
                var visible = pageText.Count(c => !char.IsWhiteSpace(c));
                // Counts U+FFFD replacement characters and control characters that are not
                // whitespace.
                var corrupt = pageText.Count(c => c == '\uFFFD' || char.IsControl(c) && !char.IsWhiteSpace(c));
                // For example, a page with 100 visible characters of which 11 are corrupt gives
                // 110 > 100 and goes to OCR. So does any page with fewer than 180 visible
                // characters that contains an image.
                var ocrNeeded = string.IsNullOrWhiteSpace(pageText) || (visible > 0 && corrupt * 10 > visible) || (visible < 180 && extracted.GetImages().Any());
                if (ocrNeeded) try
                {
                    // After OCR could not be opened once, this jumps straight to the catch, so the
                    // page is counted as missing without another attempt.
                    if (ocrUnavailable) throw new InvalidOperationException("OCR unavailable.");
                    // Opened lazily on the first page that needs it, then reused for all later
                    // pages and disposed in the finally block.
                    ocr ??= PdfOcr.Open(bytes);
                    ocrPages++;
                    // Page numbers here start at 1, but ReadPage takes a zero-based index.
                    var ocrText = ocr.ReadPage(number - 1);
                    if (!string.IsNullOrWhiteSpace(ocrText.Text))
                    {
                        // Native and OCR text can both be present. Prefer OCR when native text is absent or
                        // shorter, or when a corrupted extraction is replaced by reasonably confident OCR.
                        if (string.IsNullOrWhiteSpace(pageText) || ocrText.Text.Length > pageText.Length || (visible > 0 && corrupt * 10 > visible && ocrText.Confidence >= 0.4f)) pageText = ocrText.Text;
                        // Counted whenever OCR returned text, even if the native text was kept.
                        if (ocrText.Confidence < 0.65f) ocrLowConfidence++;
                    }
                    else missing++;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException and not OperationCanceledException)
                {
                    // If the engine opened but this page failed, ocrUnavailable stays false, so
                    // later pages still try OCR.
                    ocrFailed = true;
                    // A missing traineddata/native module is environment-wide. Retrying Tesseract on every
                    // image page adds avoidable tessdata I/O without changing the outcome.
                    if (ocr is null) ocrUnavailable = true;
                    // The page keeps whatever native text it had but is still counted as missing.
                    missing++;
                }
                // The long cast keeps the sum from overflowing. The cap is checked before
                // appending, so the page that would cross it fails the whole document.
                if ((long)text.Length + pageText.Length > MaxTextCharacters) return Failure(DocumentExtractionStatus.Failed, "Extrahovaný text prekračuje povolenú veľkosť.");
                pages.Add(new ExtractedPage(number, pageText));
                // Pages are separated by a line break, with none before the first page.
                if (text.Length > 0) text.AppendLine();
                text.Append(pageText);
            }
        }
        finally { ocr?.Dispose(); }
        var warnings = new List<string>();
        if (ocrPages > 0) warnings.Add($"OCR sa použilo na {ocrPages} stranách; rozpoznaný text treba overiť podľa originálu.");
        if (ocrLowConfidence > 0) warnings.Add($"Nízka istota OCR: {ocrLowConfidence} strán.");
        // Both counts come from this document, for example "3 z 10" when three of ten pages lacked
        // text.
        if (missing > 0) warnings.Add($"Bez spoľahlivého textu zostalo {missing} z {pages.Count} strán.");
        if (ocrFailed) warnings.Add("OCR niektorých strán zlyhalo alebo nie je dostupné; spracovanie je neúplné.");
        // The generic "no readable text" warning is used only when no other warning was collected.
        if (string.IsNullOrWhiteSpace(text.ToString())) return new DocumentExtractionResult("", pages, DocumentExtractionStatus.Empty, warnings.Count > 0 ? warnings : ["PDF neobsahuje čitateľný text."], !ocrFailed);
        // Any missing page, low-confidence OCR or OCR failure downgrades the result to Partial.
        return new DocumentExtractionResult(text.ToString(), pages, missing > 0 || ocrLowConfidence > 0 || ocrFailed ? DocumentExtractionStatus.Partial : DocumentExtractionStatus.Success, warnings, !ocrFailed);
    }

    private static DocumentExtractionResult ExtractDocx(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        // Exactly one entry with this exact name is required, so archives with duplicate names are
        // rejected. Length is the uncompressed size.
        var entries = archive.Entries.Where(entry => entry.FullName.Equals("word/document.xml", StringComparison.Ordinal)).ToArray();
        if (entries.Length != 1 || entries[0].Length > MaxXmlBytes) return Failure(DocumentExtractionStatus.Failed, "DOCX nemá platný hlavný dokument alebo je priveľký.");
        using var entry = entries[0].Open();
        // DTDs are prohibited and no resolver is set, so no external entities are fetched, and the
        // character cap bounds the parse.
        using var reader = XmlReader.Create(entry, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXmlBytes });
        var body = XDocument.Load(reader).Root?.Element(Word + "body");
        if (body is null) return Failure(DocumentExtractionStatus.Failed, "DOCX nemá platné telo dokumentu.");
        var text = new StringBuilder();
        // Descendants also returns paragraphs nested in tables or other containers, so each one is
        // emitted once, followed by a line break.
        foreach (var paragraph in body.Descendants(Word + "p"))
        {
            AppendContent(paragraph, text);
            text.AppendLine();
            // Checked after each paragraph, so the text can exceed the cap by at most one
            // paragraph before failing.
            if (text.Length > MaxTextCharacters) return Failure(DocumentExtractionStatus.Failed, "Extrahovaný text prekračuje povolenú veľkosť.");
        }
        if (string.IsNullOrWhiteSpace(text.ToString())) return Failure(DocumentExtractionStatus.Empty, "V hlavnom obsahu DOCX sa nenašiel text.");
        return new DocumentExtractionResult(text.ToString(), [], DocumentExtractionStatus.Success, ["Spracovalo sa telo DOCX; hlavičky, päty, poznámky a vložené obrázky nie sú zahrnuté."]);
    }

    private static void AppendContent(XElement parent, StringBuilder output)
    {
        // An explicit stack of enumerators walks deeply nested runs without recursion, so nesting
        // depth does not grow the call stack.
        var stack = new Stack<IEnumerator<XElement>>();
        stack.Push(parent.Elements().GetEnumerator());
        while (stack.TryPeek(out var enumerator))
        {
            // Each enumerator is disposed as soon as it is exhausted, and the walk then resumes
            // its parent.
            if (!enumerator.MoveNext()) { enumerator.Dispose(); stack.Pop(); continue; }
            var child = enumerator.Current;
            if (child.Name == Word + "p") continue; // nested paragraphs are visited separately by the caller
            if (child.Name == Word + "del" || child.Name == Word + "moveFrom") continue; // tracked deletions are not present-tense text
            if (child.Name == Word + "t") output.Append(child.Value);
            else if (child.Name == Word + "tab") output.Append('\t');
            else if (child.Name == Word + "br" || child.Name == Word + "cr") output.Append('\n');
            else stack.Push(child.Elements().GetEnumerator());
        }
    }

    /// <summary>
    /// Gives empty text, no pages and a single warning, and leaves Cacheable at its default of
    /// true.
    /// </summary>
    private static DocumentExtractionResult Failure(DocumentExtractionStatus status, string message) => new("", [], status, [message]);
}

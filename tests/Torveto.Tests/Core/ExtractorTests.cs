/*
 * Each extractor on a small file made here, the OCR of a scanned page, and the extraction cache.
 */
using SoldeTix.LocalAgent;
using Torveto.Local.Pilot;
using Torveto.Local.Pilot.Services;

public sealed class ExtractorTests
{
    [Theory]
    [InlineData(".docx")]
    [InlineData(".doc")]
    [InlineData(".pdf")]
    [InlineData(".xlsx")]
    [InlineData(".xls")]
    [InlineData(".odt")]
    [InlineData(".pptx")]
    [InlineData(".html")]
    [InlineData(".rtf")]
    [InlineData(".eml")]
    [InlineData(".xml")]
    public void Extracts_text_of_each_format(string extension)
    {
        // Every format gets the same ASCII phrase; the HTML sample also carries a script
        // containing skryte, which must not reach the text.
        var result = DocumentExtractor.Extract(CoreSamples.Make(extension, "Kupna zmluva Trnava"), extension);

        // The warnings go into the failure message, so a failing row shows why.
        Assert.True(result.Status is DocumentExtractionStatus.Success or DocumentExtractionStatus.Partial, string.Join(" ", result.Warnings));
        Assert.Contains("Kupna zmluva Trnava", result.Text);
        Assert.DoesNotContain("skryte", result.Text);
    }

    [Fact]
    public void Spreadsheet_shows_formatted_numbers_and_mail_lists_attachments()
    {
        var sheet = DocumentExtractor.Extract(CoreSamples.Make(".xlsx", "x"), ".xlsx");
        var mail = DocumentExtractor.Extract(CoreSamples.Make(".eml", "x"), ".eml");

        // Non-breaking spaces become plain ones, since the formatted number may group thousands
        // with U+00A0; the expected text holds both the shown and the stored value.
        Assert.Contains("1 234,50 [uložená hodnota: 1234.5]", sheet.Text.Replace('\u00A0', ' '));
        Assert.Contains("Od: \"Ján Novák\" <jan@example.sk>", mail.Text);
        Assert.Contains(mail.Warnings, w => w.Contains("priloha.pdf"));
    }

    [Fact]
    public void Scanned_page_is_read_by_ocr()
    {
        var result = DocumentExtractor.Extract(CoreSamples.ScannedPdf("Potvrdenie prevzatia Bratislava"), ".pdf");

        Assert.True(result.Text.Contains("Bratislava"), result.Status + string.Join("|", result.Warnings) + result.Text);
        // The warning gives the number of pages that needed OCR, here the single scanned page.
        Assert.Contains(result.Warnings, w => w.StartsWith("OCR sa použilo na 1 stranách"));
    }

    [Fact]
    public void Damaged_or_unknown_input_fails_without_throwing()
    {
        // Three bytes as .docx, XML that declares a DOCTYPE, and an .exe all return a status
        // instead of throwing: Failed, Failed and Unsupported.
        Assert.Equal(DocumentExtractionStatus.Failed, DocumentExtractor.Extract([1, 2, 3], ".docx").Status);
        Assert.Equal(DocumentExtractionStatus.Failed, DocumentExtractor.Extract("<a><!DOCTYPE x>"u8.ToArray(), ".xml").Status);
        Assert.Equal(DocumentExtractionStatus.Unsupported, DocumentExtractor.Extract([1], ".exe").Status);
    }

    [Fact]
    public void Cache_returns_a_stored_result_and_ignores_a_tampered_one()
    {
        var paths = ProjectPaths.InSource(CoreSamples.NewFolder());
        var bytes = CoreSamples.Make(".html", "Rozsudok");
        // The entry is written with .HTML and read with .html, so a hit shows the extension is
        // compared without regard to case.
        ExtractionCache.Write(paths, bytes, ".HTML", DocumentExtractor.Extract(bytes, ".html"));

        Assert.True(ExtractionCache.TryRead(paths, bytes, ".html", out var hit));
        Assert.Contains("Rozsudok", hit!.Text);
        var file = Directory.GetFiles(Path.Combine(paths.StateDirectory, "extraction-cache")).Single();
        // Putting a 0 in front of the stored Digest value alters the one cache file; TryRead must
        // then miss instead of returning the altered entry.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"Digest\":\"", "\"Digest\":\"0"));
        Assert.False(ExtractionCache.TryRead(paths, bytes, ".html", out _));
    }
}

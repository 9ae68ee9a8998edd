/*
 * Builds the small files the core tests read: one per format the preparation handles, made here
 * with the libraries the project already uses, and a case folder such as a new user would bring.
 */
using System.IO.Compression;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using DocumentFormat.OpenXml.Packaging;
using MimeKit;
using NPOI.POIFS.FileSystem;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;

internal static class CoreSamples
{
    /// <summary>
    /// Each call makes a new, uniquely named folder under the temp path, the GUID written as 32 hex
    /// digits; nothing here deletes it.
    /// </summary>
    internal static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "torveto-core-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Maps an extension to a small file holding the text; an extension not listed throws
    /// ArgumentException carrying it. The text goes into XML, HTML and RTF unescaped and RTF is
    /// encoded as ASCII, so text for those formats must hold no markup characters, and non-ASCII
    /// letters in RTF become question marks.
    /// </summary>
    internal static byte[] Make(string extension, string text) => extension switch
    {
        ".txt" => Encoding.UTF8.GetBytes(text + "\n"),
        ".docx" => Docx(text),
        ".doc" => Doc(text),
        ".pdf" => Pdf(text),
        ".xlsx" => Workbook(new NPOI.XSSF.UserModel.XSSFWorkbook(), "Hárok1", ["Položka", text]),
        ".xls" => Workbook(new NPOI.HSSF.UserModel.HSSFWorkbook(), "Hárok1", ["Položka", text]),
        ".eml" => Email(text),
        ".odt" => Zip(("content.xml", $"<office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text><text:p>{text}</text:p></office:text></office:body></office:document-content>")),
        ".pptx" => Zip(("ppt/presentation.xml", "<p:presentation xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><p:sldIdLst><p:sldId id=\"256\" r:id=\"rId2\"/></p:sldIdLst></p:presentation>"),
            ("ppt/_rels/presentation.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide\" Target=\"slides/slide1.xml\"/></Relationships>"),
            ("ppt/slides/slide1.xml", $"<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree><p:sp><p:txBody><a:p><a:r><a:t>{text}</a:t></a:r></a:p></p:txBody></p:sp></p:spTree></p:cSld></p:sld>")),
        ".html" => Encoding.UTF8.GetBytes($"<html><head><script>skryte()</script></head><body><p>{text}</p></body></html>"),
        ".rtf" => Encoding.ASCII.GetBytes("{\\rtf1\\ansi{\\fonttbl\\f0 Arial;}\\f0 " + text + "\\par}"),
        ".xml" => Encoding.UTF8.GetBytes($"<?xml version=\"1.0\"?><spis><podanie>{text}</podanie></spis>"),
        _ => throw new ArgumentException(extension)
    };

    /// <summary>
    /// Encodes each entry's text as UTF-8 and hands over to the byte overload.
    /// </summary>
    internal static byte[] Zip(params (string Name, string Content)[] entries) => Zip(entries.Select(e => (e.Name, Encoding.UTF8.GetBytes(e.Content))).ToArray());

    internal static byte[] Zip(params (string Name, byte[] Content)[] entries)
    {
        using var output = new MemoryStream();
        // leaveOpen is true so the stream survives disposing the archive, which is when the
        // archive finishes writing; ToArray must come after this using block ends.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
            foreach (var (name, content) in entries)
            {
                using var stream = zip.CreateEntry(name).Open();
                stream.Write(content);
            }
        return output.ToArray();
    }

    private static byte[] Docx(string text)
    {
        using var output = new MemoryStream();
        // The document must be disposed, which saves the package into the stream, before ToArray
        // reads it.
        using (var document = WordprocessingDocument.Create(output, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            document.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text(text)))));
        return output.ToArray();
    }

    /// <summary>A Word 97 file: a FIB pointing at one uncompressed piece of text through the 0Table piece table.</summary>
    private static byte[] Doc(string text)
    {
        // The text is stored as UTF-16 with a closing carriage return, so the character count
        // written twice below is text.Length + 1; for "ab" that is 3 characters, 6 bytes and a
        // main stream of 0x800 + 6 = 2054 bytes.
        var chars = Encoding.Unicode.GetBytes(text + "\r");
        var word = new byte[0x800 + chars.Length];
        BitConverter.GetBytes((ushort)0xA5EC).CopyTo(word, 0);
        BitConverter.GetBytes(text.Length + 1).CopyTo(word, 0x4C);
        BitConverter.GetBytes(0).CopyTo(word, 0x1A2);
        // 21 equals the length of the table array built below.
        BitConverter.GetBytes(21).CopyTo(word, 0x1A6);
        chars.CopyTo(word, 0x800);
        var table = new byte[21];
        table[0] = 2;
        BitConverter.GetBytes(16).CopyTo(table, 1);
        BitConverter.GetBytes(text.Length + 1).CopyTo(table, 9);
        // 0x800 here repeats the offset where the characters were copied into the main stream.
        BitConverter.GetBytes(0x800).CopyTo(table, 15);
        // Both byte arrays become named streams, WordDocument and 0Table, of one compound file
        // that NPOI writes out.
        var storage = new POIFSFileSystem();
        storage.CreateDocument(new MemoryStream(word), "WordDocument");
        storage.CreateDocument(new MemoryStream(table), "0Table");
        using var output = new MemoryStream();
        storage.WriteFileSystem(output);
        return output.ToArray();
    }

    internal static byte[] Pdf(string text)
    {
        // One A4 page with the text in standard Helvetica at size 28, placed at (40, 700) in PDF
        // points from the bottom left corner.
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        builder.AddPage(PageSize.A4).AddText(text, 28, new PdfPoint(40, 700), font);
        return builder.Build();
    }

    /// <summary>A PDF whose one page is only a picture of the text, rendered from a text PDF.</summary>
    internal static byte[] ScannedPdf(string text)
    {
        byte[] raster; int width, height;
        // Renders the first page of the text PDF at 1240 by 1754 pixels; the raster and its size
        // are copied out before the reader and page are disposed.
        using (var reader = DocLib.Instance.GetDocReader(Pdf(text), new PageDimensions(1240, 1754)))
        using (var page = reader.GetPageReader(0))
        {
            raster = page.GetImage();
            width = page.GetPageWidth();
            height = page.GetPageHeight();
        }
        using var image = Image.LoadPixelData<Bgra32>(raster, width, height);
        // Fills transparent pixels with white, so the text shows dark on white in the PNG.
        image.Mutate(c => c.BackgroundColor(Color.White));
        using var png = new MemoryStream();
        image.SaveAsPng(png);
        var builder = new PdfDocumentBuilder();
        // The picture covers the whole 595 by 842 point A4 page and the page gets no text, so its
        // words can be had only by recognizing the image.
        builder.AddPage(PageSize.A4).AddPng(png.ToArray(), new PdfRectangle(0, 0, 595, 842));
        return builder.Build();
    }

    private static byte[] Workbook(NPOI.SS.UserModel.IWorkbook workbook, string sheetName, string[] header, params string[][] rows)
    {
        var sheet = workbook.CreateSheet(sheetName);
        // Rows are numbered from 0, with the header first.
        foreach (var (values, index) in rows.Prepend(header).Select((v, i) => (v, i)))
        {
            var row = sheet.CreateRow(index);
            for (int c = 0; c < values.Length; c++) row.CreateCell(c).SetCellValue(values[c]);
        }
        // The amount goes into the row after the last data row; from Make, which passes no rows,
        // that is row 1. It is stored as 1234.5 with the format #,##0.00, and the extractor test
        // expects both the formatted text and the stored value.
        var amount = sheet.CreateRow(rows.Length + 1).CreateCell(0);
        amount.SetCellValue(1234.5);
        var style = workbook.CreateCellStyle();
        style.DataFormat = workbook.CreateDataFormat().GetFormat("#,##0.00");
        amount.CellStyle = style;
        using var output = new MemoryStream();
        // The second argument of Write leaves the stream open for ToArray.
        workbook.Write(output, true);
        return output.ToArray();
    }

    /// <summary>
    /// Like Workbook, but with a fixed sheet name, the given rows written as they are, and no
    /// amount row.
    /// </summary>
    internal static byte[] EssList(params string[][] rows)
    {
        var workbook = new NPOI.XSSF.UserModel.XSSFWorkbook();
        var sheet = workbook.CreateSheet("dokumenty");
        foreach (var (values, index) in rows.Select((v, i) => (v, i)))
        {
            var row = sheet.CreateRow(index);
            for (int c = 0; c < values.Length; c++) row.CreateCell(c).SetCellValue(values[c]);
        }
        using var output = new MemoryStream();
        workbook.Write(output, true);
        return output.ToArray();
    }

    /// <summary>A court-portal export: one filing, its document list and its transcript.</summary>
    internal static string EssFolder()
    {
        // The list under zoznam links a file name to its title and registration date; the PDF
        // itself is only three bytes, so its text comes from the matching file under TXT, named
        // after the PDF with .txt added.
        var folder = NewFolder();
        Directory.CreateDirectory(Path.Combine(folder, "zoznam"));
        Directory.CreateDirectory(Path.Combine(folder, "TXT"));
        File.WriteAllBytes(Path.Combine(folder, "zoznam", "documents-5C_1_2024.xlsx"), EssList(
            ["filename", "nazov", "datumZaevidovane"], ["20240102_navrh.pdf", "Návrh na začatie konania", "03.01.2024"]));
        File.WriteAllBytes(Path.Combine(folder, "20240102_navrh.pdf"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(folder, "TXT", "20240102_navrh.pdf.txt"), "Navrhovateľ žiada zaplatiť.");
        return folder;
    }

    private static byte[] Email(string text)
    {
        // A plain-text message with one three-byte attachment, which the extractor test expects to
        // be named in a warning.
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress("Ján Novák", "jan@example.sk"));
        message.To.Add(new MailboxAddress("Súd", "sud@example.sk"));
        message.Subject = "Podanie";
        var body = new BodyBuilder { TextBody = text };
        body.Attachments.Add("priloha.pdf", [1, 2, 3]);
        message.Body = body.ToMessageBody();
        using var output = new MemoryStream();
        message.WriteTo(output);
        return output.ToArray();
    }

    /// <summary>The folder of the walkthrough: eight documents, three of them dated filings.</summary>
    internal static string CaseFolder()
    {
        var folder = NewFolder();
        // Local helper that writes each sample into the case folder.
        void Write(string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(folder, name), bytes);
        // The zaloba, vyjadrenie and replika files are the filings, in .txt, .docx and .doc;
        // faktura shares the 20240105 prefix with the claim, and the rest cover a scanned page, a
        // workbook, a mail and a zip holding one text file.
        Write("20240105_zaloba.txt", Make(".txt", "Žaloba o zaplatenie 500 EUR za dodaný tovar."));
        Write("20240210_vyjadrenie.docx", Make(".docx", "Vyjadrenie žalovaného: dlh bol premlčaný."));
        Write("20240301_replika.doc", Make(".doc", "Replika žalobcu k námietke premlčania."));
        Write("20240105_faktura.pdf", Make(".pdf", "Faktura cislo 2023117 za tovar"));
        Write("sken.pdf", ScannedPdf("Potvrdenie prevzatia zasielky Bratislava"));
        Write("tabulka.xlsx", Make(".xlsx", "Dodaný tovar"));
        Write("posta.eml", Make(".eml", "Posielam dodatok k zmluve o dodávke."));
        Write("prilohy.zip", Zip(("dodatok.txt", "Dodatok číslo 1 k zmluve o dielo.")));
        return folder;
    }
}

/*
 * Decides whether an exported file lists documents. A spreadsheet is opened as a zip archive and
 * its workbook part is scanned for a sheet named "dokumenty". A JSON file needs a root object
 * whose "dokumenty" property is an array. Both checks cap input sizes before parsing, and they
 * return false instead of throwing on read, format and parse failures.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
internal static class EssFolderClassifier
{
    private static bool HasDocumentSheet(FileInfo workbook)
    {
        try
        {
            using var stream = new FileStream(workbook.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Files over 32 MiB are rejected before any zip parsing.
            if (stream.Length > 32L * 1024 * 1024)
                return false;
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            var entries = archive.Entries
                .Where(e => e.FullName.Equals("xl/workbook.xml", StringComparison.Ordinal))
                .ToArray();
            // Exactly one workbook entry is required, so a missing or duplicated entry returns
            // false, as does one over 2 MiB uncompressed.
            if (entries.Length != 1 || entries[0].Length > 2L * 1024 * 1024)
                return false;
            using var entry = entries[0].Open();
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 2L * 1024 * 1024
            };
            using var xml = XmlReader.Create(entry, settings);
            // This returns at the first matching sheet element, and the name match ignores case.
            while (xml.Read())
                if (xml.NodeType == XmlNodeType.Element && xml.LocalName == "sheet" &&
                    string.Equals(xml.GetAttribute("name"), "dokumenty", StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException
            or XmlException or NotSupportedException)
        {
            return false;
        }
    }
    private static bool HasDocumentsArray(FileInfo file)
    {
        try
        {
            using var stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (stream.Length > 16L * 1024 * 1024)
                return false;
            using var doc = JsonDocument.Parse(stream, new JsonDocumentOptions { MaxDepth = 64 });
            // A root array, or an array under another key, gives false.
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                   doc.RootElement.TryGetProperty("dokumenty", out var records) &&
                   records.ValueKind == JsonValueKind.Array;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return false;
        }
    }
}

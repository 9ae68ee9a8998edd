/*
 * Decides whether an exported file lists documents. A spreadsheet is opened as a zip archive and
 * its workbook part is scanned for a sheet named "dokumenty". A JSON file needs a root object
 * whose "dokumenty" property is an array. Both checks cap input sizes before parsing, and they
 * return false instead of throwing on read, format and parse failures.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
/// <summary>
/// What Inspect found in a folder: its kind and, when confirmed, the one document list.
/// </summary>
internal sealed record EssFolderInspection(EssFolderKind Kind, FileInfo? DocumentList);

internal static class EssFolderClassifier
{
    /// <summary>
    /// A court-portal case folder keeps its document list in a "zoznam" subfolder. Exactly one
    /// list there (a workbook with a "dokumenty" sheet or JSON with a "dokumenty" array) confirms
    /// the folder; candidate files of which none or several qualify make it ambiguous; a folder
    /// without "zoznam", or a redirected one, is no export.
    /// </summary>
    internal static EssFolderInspection Inspect(DirectoryInfo directory)
    {
        var list = new DirectoryInfo(Path.Combine(directory.FullName, "zoznam"));
        if (!list.Exists || list.Attributes.HasFlag(FileAttributes.ReparsePoint))
            return new(EssFolderKind.None, null);
        var candidates = list.EnumerateFiles()
            .Where(f => !f.Attributes.HasFlag(FileAttributes.ReparsePoint)
                && f.Extension.ToLowerInvariant() is ".xlsx" or ".json")
            .ToArray();
        if (candidates.Length == 0)
            return new(EssFolderKind.None, null);
        var lists = candidates
            .Where(f => f.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) ? HasDocumentSheet(f) : HasDocumentsArray(f))
            .Take(2).ToArray();
        return lists.Length == 1 ? new(EssFolderKind.Confirmed, lists[0]) : new(EssFolderKind.Ambiguous, null);
    }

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

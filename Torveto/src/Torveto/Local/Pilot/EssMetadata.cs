/*
 * Reads one worksheet of an XLSX workbook into one row of named field values per sheet row.
 * ReadSheet loads the file into memory under a size cap, then ParseWorkbook opens it as a zip and
 * follows the workbook's sheet entry and its relationship to a single worksheet part. The header
 * row maps column indexes to the wanted field names, and each later row is read through that map
 * with ReadCell. Every part goes through ReadXml, which caps its size and forbids DTDs.
 * ParseRegistryDate turns date text into DateOnly, and SafePath keeps a relative path inside a
 * root folder.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Torveto.Local.Pilot;

internal static class EssMetadata
{
    private const int MaxWorkbookBytes = 25 * 1024 * 1024,
                      MaxXmlCharacters = 32 * 1024 * 1024,
                      MaxRows = 100_000,
                      MaxTextLength = 16 * 1024;
    private static readonly XNamespace Spreadsheet = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace OfficeRelationships = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace PackageRelationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Case-insensitive on Windows to match its file system; SafePath uses it to tell when its walk
    /// up the parent folders has reached the root.
    /// </summary>
    private static readonly StringComparer FileNameComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private static readonly string[] Relevant = ["filename", "nazov", "nazovAutor", "datumZaevidovane", "datumVytvorene", "typFormat", "typDokumentu", "druhDokumentu"];
    internal sealed record CellValue(string Text, bool Numeric);
    internal sealed record MetadataRow(int Row, IReadOnlyDictionary<string, CellValue> Fields, int SkippedCells)
    {
        public string? Filename => Value("filename");
        public CellValue? Cell(string key) => Fields.GetValueOrDefault(key);
        /// <summary>
        /// Empty or whitespace-only text reads as null, so callers can test presence with a null
        /// check.
        /// </summary>
        public string? Value(string key) => Cell(key)?.Text is { Length: > 0 } text && !string.IsNullOrWhiteSpace(text) ? text : null;
    }
    internal static IReadOnlyList<MetadataRow> ReadSheet(string path, string sheet, string[] fields, string requiredColumn) => ParseWorkbook(ReadWorkbook(path), sheet, fields, requiredColumn);
    private static IReadOnlyList<MetadataRow> ParseWorkbook(byte[] bytes, string sheetName = "dokumenty", string[]? columns = null, string requiredColumn = "filename")
    {
        using var stream = new MemoryStream(bytes, false);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        // Caps the part count before any part is parsed, so a zip with a huge directory is refused
        // early.
        if (archive.Entries.Count > 10_000) throw new InvalidDataException("Too many XLSX parts.");
        var sheets = ReadXml(archive, "xl/workbook.xml")!.Descendants(Spreadsheet + "sheet").Where(s => string.Equals((string?)s.Attribute("name"), sheetName, StringComparison.OrdinalIgnoreCase)).ToArray();
        // The sheet name is matched ignoring case, and two sheets that match the same name count
        // as an error, not a first pick.
        if (sheets.Length != 1) throw new InvalidDataException("Missing or ambiguous worksheet.");
        var relationId = (string?)sheets[0].Attribute(OfficeRelationships + "id");
        if (string.IsNullOrEmpty(relationId)) throw new InvalidDataException("Missing worksheet relationship.");
        var relationships = ReadXml(archive, "xl/_rels/workbook.xml.rels")!.Descendants(PackageRelationships + "Relationship")
            .Where(r => (string?)r.Attribute("Id") == relationId && (string?)r.Attribute("TargetMode") != "External").ToArray();
        if (relationships.Length != 1) throw new InvalidDataException("Invalid worksheet relationship.");
        string target = ((string?)relationships[0].Attribute("Target") ?? "").Replace('\\', '/');
        // A leading slash means the target is relative to the package root; otherwise it is
        // relative to the xl folder, so "worksheets/sheet1.xml" becomes
        // "xl/worksheets/sheet1.xml".
        target = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
        // Refusing empty, "." and ".." segments keeps the resolved part under xl/worksheets/.
        if (!target.StartsWith("xl/worksheets/", StringComparison.Ordinal) || target.Split('/').Any(p => p is "" or "." or "..")) throw new InvalidDataException("Invalid worksheet part.");
        var strings = ReadXml(archive, "xl/sharedStrings.xml", required: false)?.Descendants(Spreadsheet + "si").Select(item => string.Concat(item.Descendants(Spreadsheet + "t").Select(t => t.Value))).ToArray() ?? [];
        if (strings.Length > 1_000_000 || strings.Any(s => s.Length > MaxTextLength)) throw new InvalidDataException("Shared text is too large.");
        // Taking at most MaxRows + 2 rows is enough to see an overflow without loading every row:
        // the header plus MaxRows data rows is the largest sheet allowed.
        var rows = ReadXml(archive, target)!.Descendants(Spreadsheet + "sheetData").Elements(Spreadsheet + "row").Take(MaxRows + 2).ToArray();
        if (rows.Length > MaxRows + 1 || rows.Length == 0) throw new InvalidDataException("Invalid worksheet size.");
        var columnsByIndex = new Dictionary<int, string>();
        foreach (var cell in rows[0].Elements(Spreadsheet + "c"))
        {
            int index = ColumnIndex((string?)cell.Attribute("r"));
            var value = ReadCell(cell, strings);
            // Header text is trimmed and matched ignoring case against the wanted names, and the
            // canonical spelling from that list is stored.
            string name = (columns ?? Relevant).SingleOrDefault(name => name.Equals(value?.Text.Trim(), StringComparison.OrdinalIgnoreCase));
            if (name is null) continue;
            // Refuses the same field in two columns and two header cells that share one column
            // index.
            if (columnsByIndex.Values.Contains(name, StringComparer.OrdinalIgnoreCase) || !columnsByIndex.TryAdd(index, name)) throw new InvalidDataException("Ambiguous metadata columns.");
        }
        if (!columnsByIndex.Values.Contains(requiredColumn, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("Required column missing.");
        var output = new List<MetadataRow>();
        for (int rowIndex = 1; rowIndex < rows.Length; rowIndex++)
        {
            var row = rows[rowIndex];
            // Uses the row's own r attribute when it is a positive integer, because empty rows may
            // be left out of the XML; with no usable r, data row 3 in the array is reported as row
            // 4.
            int number = int.TryParse((string?)row.Attribute("r"), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int parsedRow) && parsedRow > 0 ? parsedRow : rowIndex + 1;
            var fields = new Dictionary<string, CellValue>(StringComparer.OrdinalIgnoreCase);
            int skipped = 0;
            foreach (var cell in row.Elements(Spreadsheet + "c"))
            {
                if (!columnsByIndex.TryGetValue(ColumnIndex((string?)cell.Attribute("r")), out string? name)) continue;
                // Formula cells are counted as skipped and never read, so a cached formula result
                // is never taken as data.
                if (cell.Element(Spreadsheet + "f") is not null) { skipped++; continue; }
                var value = ReadCell(cell, strings);
                if (value is not null && !fields.TryAdd(name, value)) throw new InvalidDataException("Duplicate cell.");
                // A cell that has a value but gives no text, such as a boolean or error type or a
                // shared-string index out of range, is counted as skipped, not dropped silently.
                if (value is null && (cell.Element(Spreadsheet + "v") is not null || cell.Element(Spreadsheet + "is") is not null)) skipped++;
            }
            // Rows with nothing in the mapped columns are left out, but a row made only of skipped
            // cells is kept so callers can see it.
            if (fields.Count > 0 || skipped > 0) output.Add(new(number, fields, skipped));
        }
        return output;
    }

    private static CellValue? ReadCell(XElement cell, string[] strings)
    {
        if (cell.Element(Spreadsheet + "f") is not null) return null;
        string type = (string?)cell.Attribute("t") ?? "n";
        string? value = cell.Element(Spreadsheet + "v")?.Value;
        // Shared strings are looked up by index, inline strings join all their text runs, and
        // "str", "n" and "d" cells give their raw v text; a missing t attribute means "n".
        string? text = type switch
        {
            "s" => int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int index) && index >= 0 && index < strings.Length ? strings[index] : null,
            "inlineStr" => string.Concat(cell.Element(Spreadsheet + "is")?.Descendants(Spreadsheet + "t").Select(t => t.Value) ?? []),
            "str" or "n" or "d" => value,
            _ => null,
        };
        if (text is { Length: > MaxTextLength }) throw new InvalidDataException("Cell text is too large.");
        // Only type "n" is flagged numeric, so a "d" cell still counts as text.
        return text is null ? null : new(text, type == "n");
    }

    /// <summary>
    /// Turns the letters of a reference such as "AB12" into a 1-based column index: A gives 1, then
    /// B gives 1 * 26 + 2 = 28, and the loop stops at the first non-letter.
    /// </summary>
    private static int ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) throw new InvalidDataException("Missing cell reference.");
        int value = 0, letters = 0;
        foreach (char c in reference)
        {
            if (c is < 'A' or > 'Z') break;
            if (++letters > 3) throw new InvalidDataException("Invalid column.");
            value = checked(value * 26 + c - 'A' + 1);
        }
        // At most three letters are accepted, and the index is capped at 16384.
        if (letters == 0 || value > MaxTextLength) throw new InvalidDataException("Invalid column.");
        return value;
    }

    /// <summary>
    /// Numeric cells give null, so only date text goes through ParseRegistryDate.
    /// </summary>
    private static DateOnly? ParseDate(CellValue? value) => value is null || value.Numeric ? null : ParseRegistryDate(value.Text);

    internal static DateOnly? ParseRegistryDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        string value = raw.Trim();
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var iso)) return iso;
        // A timestamp keeps the date as written in the text, because DateTime on the offset value
        // drops the offset and no time-zone conversion happens.
        if (DateTimeOffset.TryParseExact(value, ["yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var timestamp))
            return DateOnly.FromDateTime(timestamp.DateTime);
        // Day-first dotted forms are tried with and without spaces after the dots and with one- or
        // two-digit day and month.
        foreach (string format in new[] { "d.M.yyyy", "dd.MM.yyyy", "d. M. yyyy", "dd. MM. yyyy" })
            if (DateOnly.TryParseExact(value, format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)) return parsed;
        return null;
    }
    private static XDocument? ReadXml(ZipArchive archive, string name, bool required = true)
    {
        // Part names are compared exactly, and Take(2) is enough to tell whether a name occurs
        // more than once.
        var entries = archive.Entries.Where(entry => entry.FullName == name).Take(2).ToArray();
        if (entries.Length == 0 && !required) return null;
        // The uncompressed size is checked before the part is opened, and the reader below also
        // stops at the same character limit while parsing.
        if (entries.Length != 1 || entries[0].Length > MaxXmlCharacters) throw new InvalidDataException("Invalid XLSX part.");
        using var stream = entries[0].Open();
        // DTDs are refused and no resolver is set, so no external entities or documents are
        // loaded.
        using var xml = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXmlCharacters });
        return XDocument.Load(xml);
    }

    private static byte[] ReadWorkbook(string path)
    {
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (source.Length > MaxWorkbookBytes) throw new InvalidDataException("Workbook too large.");
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        // Reads until Read returns 0, and checks the running total because the length given up
        // front may not match the bytes actually read.
        while (source.Read(buffer, 0, buffer.Length) is > 0 and int read)
        {
            if (output.Length + read > MaxWorkbookBytes) throw new InvalidDataException("Workbook too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static string SafePath(string root, string relative, bool allowRoot)
    {
        if (relative is null || Path.IsPathRooted(relative)) throw new InvalidDataException("Invalid path.");
        // Slashes become the platform separator, and the combined path is normalised before the
        // containment check.
        string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        string rel = Path.GetRelativePath(root, full);
        // Rejects any result that climbs above the root; "." means the root itself and passes only
        // when allowRoot is set.
        if (Path.IsPathRooted(rel) || rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || (!allowRoot && rel == ".")) throw new InvalidDataException("Path outside project.");
        // Walks from the target up to the root and refuses any existing link or junction on the
        // way; parts that do not exist yet are allowed. Root must be in the full form that
        // GetFullPath gives, or the walk runs past it and throws when no parent is left.
        string current = full; while (!FileNameComparer.Equals(current, root)) { try { if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Redirected path."); } catch (FileNotFoundException) { } catch (DirectoryNotFoundException) { } current = Path.GetDirectoryName(current) ?? throw new InvalidDataException("Invalid path."); }
        return full;
    }
}

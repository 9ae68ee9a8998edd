/*
 * Reads spreadsheet package parts and renders cell values through their number formats. ReadXml
 * loads one uniquely named ZIP entry as size-capped XML with DTDs and external resolution
 * disabled. SpreadsheetFormatting maps a style index to a format and shows the formatted value
 * beside the stored one. It falls back to the raw value, flagged unsupported, whenever the style,
 * number or format can't be handled.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using NPOI.HSSF.UserModel;
using NPOI.HPSF;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System.Text;

namespace Torveto.Local.Pilot;

internal static class SpreadsheetExtractor
{
    const int MaxXml = 32*1024*1024;
    const int MaxText = 20*1024*1024;
    private static XDocument ReadXml(ZipArchive zip,string name,bool required)
    {
        // Taking two entries is enough to tell a unique name from a duplicate. A duplicate or
        // oversized entry throws InvalidDataException, and an absent optional part returns null.
        var matches = zip.Entries.Where(e => e.FullName == name).Take(2).ToArray();
        if (matches.Length == 0 && !required) return null!;
        if (matches.Length != 1 || matches[0].Length > MaxXml) throw new InvalidDataException();
        using var stream = matches[0].Open();
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml };
        using var reader = XmlReader.Create(stream,settings);
        return XDocument.Load(reader);
    }
    static readonly XNamespace S="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P="http://schemas.openxmlformats.org/package/2006/relationships";

    /// <summary>
    /// Reads every worksheet of an .xlsx package in workbook order: a "Hárok:" line, then each row
    /// as tab-separated values. Numbers are shown through their number formats beside the stored
    /// value; formula cells show their cached result.
    /// </summary>
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        using var input = new MemoryStream(bytes, writable: false);
        using var zip = new ZipArchive(input, ZipArchiveMode.Read);
        var workbook = ReadXml(zip, "xl/workbook.xml", true);
        var rels = ReadXml(zip, "xl/_rels/workbook.xml.rels", true).Descendants(P + "Relationship")
            .ToDictionary(r => (string?)r.Attribute("Id") ?? "", r => (string?)r.Attribute("Target") ?? "", StringComparer.Ordinal);
        var strings = ReadXml(zip, "xl/sharedStrings.xml", false)?.Root?.Elements(S + "si")
            .Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToArray() ?? [];
        var date1904 = (string?)workbook.Root?.Element(S + "workbookPr")?.Attribute("date1904") is "1" or "true";
        var formatting = SpreadsheetFormatting.From(ReadXml(zip, "xl/styles.xml", false), date1904);
        var text = new StringBuilder();
        bool unsupported = false, values = false;
        foreach (var sheet in workbook.Descendants(S + "sheet"))
        {
            // Targets are relative to xl/ unless rooted; parent segments are refused.
            var target = rels.GetValueOrDefault((string?)sheet.Attribute(R + "id") ?? "") ?? throw new InvalidDataException();
            target = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;
            if (target.Split('/').Any(part => part is "" or "." or "..")) throw new InvalidDataException();
            text.Append("Hárok: ").AppendLine((string?)sheet.Attribute("name"));
            foreach (var row in ReadXml(zip, target, true).Descendants(S + "row"))
            {
                var cells = row.Elements(S + "c").Select(cell =>
                {
                    var raw = cell.Element(S + "v")?.Value;
                    switch ((string?)cell.Attribute("t"))
                    {
                        case "s": return int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var i) && i < strings.Length ? strings[i] : "";
                        case "inlineStr": return string.Concat(cell.Descendants(S + "t").Select(t => t.Value));
                        case "b": return raw == "1" ? "PRAVDA" : raw == null ? "" : "NEPRAVDA";
                        case "str" or "e": return raw ?? "";
                        default:
                            if (raw is null) return "";
                            var shown = formatting.Display(raw, (string?)cell.Attribute("s"));
                            unsupported |= shown.Unsupported;
                            return shown.Value;
                    }
                }).ToArray();
                var line = string.Join('\t', cells).TrimEnd();
                if (line.Length == 0) continue;
                values = true;
                text.AppendLine(line);
                if (text.Length > MaxText) throw new InvalidDataException();
            }
        }
        if (!values) return new("", [], DocumentExtractionStatus.Empty, ["Zošit XLSX neobsahuje hodnoty buniek."]);
        List<string> warnings = ["Zo zošita XLSX sa čítajú uložené hodnoty buniek; vzorce sa neprepočítavajú a grafy nie sú zahrnuté."];
        if (unsupported) warnings.Add("Niektoré formáty čísel sa nedali použiť; zobrazená je uložená hodnota.");
        return new(text.ToString(), [], DocumentExtractionStatus.Success, warnings);
    }
}

// Cached values remain the extraction fallback.
internal sealed class SpreadsheetFormatting
{
    readonly (bool Supported,ExcelNumberFormat.NumberFormat Format)[] styles;
    readonly bool? date1904;
    SpreadsheetFormatting((bool,ExcelNumberFormat.NumberFormat)[] styles,bool? date1904)
    { this.styles=styles; this.date1904=date1904; }
    /// <summary>
    /// A single unsupported style means every Display call returns the raw value flagged
    /// unsupported.
    /// </summary>
    public static SpreadsheetFormatting Unavailable()
        => new([(false,null)],null);
    /// <summary>
    /// Builds the style table from xl/styles.xml: each cellXfs entry takes its custom or built-in
    /// number format; format 0 (General) shows the raw value, and an unknown or invalid format is
    /// flagged unsupported. Without a styles part, every value is shown raw.
    /// </summary>
    public static SpreadsheetFormatting From(XDocument? stylesPart,bool? date1904)
    {
        if (stylesPart?.Root is not { } root) return new([(true,null)],date1904);
        var custom = root.Element(S+"numFmts")?.Elements(S+"numFmt")
            .GroupBy(f => (string?)f.Attribute("numFmtId") ?? "").ToDictionary(g => g.Key,g => (string?)g.First().Attribute("formatCode"),StringComparer.Ordinal) ?? [];
        var styles = (root.Element(S+"cellXfs")?.Elements(S+"xf") ?? []).Select(xf =>
        {
            var id = (string?)xf.Attribute("numFmtId") ?? "0";
            if (id == "0") return (true,(ExcelNumberFormat.NumberFormat)null!);
            var code = custom.GetValueOrDefault(id) ?? (int.TryParse(id,NumberStyles.None,CultureInfo.InvariantCulture,out var n) ? BuiltIn.GetValueOrDefault(n) : null);
            var format = code is null ? null : new ExcelNumberFormat.NumberFormat(code);
            return (format?.IsValid == true,format!);
        }).ToArray();
        return new(styles.Length == 0 ? [(true,null!)] : styles,date1904);
    }
    public (string Value,bool Unsupported) Display(string raw,string styleAttribute)
    {
        // A missing attribute means style 0. NumberStyles.None rejects signs and spaces, so "-1"
        // or " 2" falls back to the raw value.
        if (!int.TryParse(styleAttribute??"0",NumberStyles.None,CultureInfo.InvariantCulture,out var index) ||
            index<0 || index>=styles.Length || !styles[index].Supported)
            return (raw,true);
        var format = styles[index].Format;
        if (format is null) return (raw,false);
        return Render(raw,format,date1904);
    }
    internal static (string Value,bool Unsupported) Render(string raw,ExcelNumberFormat.NumberFormat format,bool? date1904)
    {
        if (!double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out var number) || !double.IsFinite(number))
            return (raw,true);
        if (format.IsDateTimeFormat)
        {
            // Date formats need a known date system and a non-negative serial. In the 1900 system,
            // serials from 60 up to 61, the nonexistent 29 February 1900, stay raw.
            if (!date1904.HasValue || number<0 || (!date1904.Value && number>=60 && number<61))
                return (raw,true);
        }
        try
        {
            var formatted = format.Format(number,Culture,date1904??false);
            if (string.IsNullOrWhiteSpace(formatted) || formatted.Length>16384) return (raw,true);
            // Example: raw "1234.5" with "#,##0.00" in Slovak culture gives "1 234,50 [uložená
            // hodnota: 1234.5]", while raw "5" with "0" gives just "5".
            return ((formatted==raw ? raw : formatted+" [uložená hodnota: "+raw+"]"),false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
        { return (raw,true); }
    }
    static readonly XNamespace S="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly CultureInfo Culture=CultureInfo.GetCultureInfo("sk-SK");
    /// <summary>
    /// Pairs built-in number format IDs with their format codes.
    /// </summary>
    static readonly Dictionary<int,string> BuiltIn=new(){[1]="0",[2]="0.00",[3]="#,##0",[4]="#,##0.00",
        [9]="0%",[10]="0.00%",[11]="0.00E+00",[12]="# ?/?",[13]="# ??/??",[14]="d.m.yyyy",[15]="d-mmm-yy",
        [16]="d-mmm",[17]="mmm-yy",[18]="h:mm AM/PM",[19]="h:mm:ss AM/PM",[20]="h:mm",[21]="h:mm:ss",
        [22]="d.m.yyyy h:mm",[37]="#,##0;(#,##0)",[38]="#,##0;[Red](#,##0)",[39]="#,##0.00;(#,##0.00)",
        [40]="#,##0.00;[Red](#,##0.00)",[45]="mm:ss",[46]="[h]:mm:ss",[47]="mmss.0",[48]="##0.0E+0"};
}

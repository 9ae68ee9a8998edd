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
        var s = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = MaxXml };
        using var r = XmlReader.Create(stream,s);
        return XDocument.Load(r);
    }
    static readonly XNamespace S="http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R="http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace P="http://schemas.openxmlformats.org/package/2006/relationships";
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

/*
 * Turns a binary Excel workbook (.xls) into plain text with NPOI's HSSF reader: each sheet under a
 * "Hárok:" line, each row as tab-separated cell values shown through their number formats.
 * Formulas are not recalculated; their cached results are shown.
 */
using System.Globalization;
using System.Text;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace Torveto.Local.Pilot;

/// <summary>
/// Reads a binary .xls workbook into text: a "Hárok:" header for each sheet, then each non-empty
/// row's cell values joined by tabs. The input bytes and the growing text are each capped at 20
/// &lt;&lt; 20 (20,971,520). A workbook that yields only headers is reported as Empty rather than
/// Success.
/// </summary>
internal static class LegacySpreadsheetExtractor
{
    public static DocumentExtractionResult Extract(byte[] bytes)
    {
        // Oversized input is refused before parsing. The same bound is checked again after each
        // row, so a small file that expands into too much text is also stopped.
        if (bytes.Length > 20 << 20) throw new InvalidDataException();
        using var stream = new MemoryStream(bytes, writable: false);
        using var workbook = new HSSFWorkbook(stream);
        var formatter = new DataFormatter(CultureInfo.GetCultureInfo("sk-SK"));
        var text = new StringBuilder();
        for (int index = 0; index < workbook.NumberOfSheets; index++)
        {
            var sheet = workbook.GetSheetAt(index);
            text.AppendLine("Hárok: " + sheet.SheetName);
            foreach (IRow row in sheet)
            {
                // Formula cells show their cached result: numbers through the cell's format,
                // booleans as PRAVDA or NEPRAVDA, and error or blank results as an empty string.
                var values = row.Cells.Select(cell => cell.CellType != CellType.Formula ? formatter.FormatCellValue(cell) : cell.CachedFormulaResultType switch
                {
                    CellType.Numeric => formatter.FormatRawCellContents(cell.NumericCellValue, cell.CellStyle.DataFormat, cell.CellStyle.GetDataFormatString()),
                    CellType.String => cell.StringCellValue,
                    CellType.Boolean => cell.BooleanCellValue ? "PRAVDA" : "NEPRAVDA",
                    _ => ""
                });
                // TrimEnd removes the tabs left by empty trailing cells, so a row whose values are
                // all empty adds no line.
                var line = string.Join('\t', values).TrimEnd();
                if (line.Length > 0) text.AppendLine(line);
                if (text.Length > 20 << 20) throw new InvalidDataException();
            }
        }
        return text.ToString().Split('\n').All(line => line.StartsWith("Hárok: ", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(line))
            ? new DocumentExtractionResult("", [], DocumentExtractionStatus.Empty, ["Zošit XLS neobsahuje hodnoty buniek."])
            : new DocumentExtractionResult(text.ToString(), [], DocumentExtractionStatus.Success, ["Zo zošita XLS sa čítajú hodnoty buniek; vzorce sa neprepočítavajú a grafy nie sú zahrnuté."]);
    }
}

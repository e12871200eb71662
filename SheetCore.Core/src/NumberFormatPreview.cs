/*
 * Shows how a value looks under a format by setting the custom code, or else the built-in id, on
 * cell A1 of one lazily created scratch workbook and reading back the grid's display text. The
 * lock serializes callers, because they all share and overwrite that cell; any exception is
 * returned as text.
 */
using System.Globalization;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>Previews a number format by applying it to a scratch cell and
/// rendering through the same path the grid uses.</summary>
public static class NumberFormatPreview
{
    private static readonly object Sync = new();
    private static XLWorkbook? _scratch;

    public static string Format(XLCellValue value, string code, int id, CultureInfo culture)
    {
        lock (Sync)
        {
            try
            {
                _scratch ??= new XLWorkbook();
                var ws = _scratch.Worksheets.Count == 0
                    ? _scratch.AddWorksheet("Vorschau")
                    : _scratch.Worksheet(1);
                var cell = ws.Cell(1, 1);
                // Clearing first drops the previous preview's value and style.
                cell.Clear(XLClearOptions.All);
                if (!string.IsNullOrEmpty(code)) cell.Style.NumberFormat.Format = code;
                else cell.Style.NumberFormat.NumberFormatId = id;
                cell.Value = value;
                return CellVisualFactory.GetDisplayText(cell, culture, FormulaLanguage.German).Text;
            }
            catch (Exception ex)
            {
                return "Ungültiges Format: " + ex.Message;
            }
        }
    }
}

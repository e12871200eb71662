/*
 * Builds one SheetLayout per worksheet name. The package is opened read-only and each worksheet
 * part is streamed with OpenXmlReader instead of being loaded as a whole. For each sheet it
 * applies the default sizes from the sheet format, then the column spans, then the row attributes,
 * converting characters and points to pixels through SheetLayout's helpers. After its attributes
 * are read, each row element is skipped as a whole so its cells are never walked, and reading
 * stops at the end of sheetData. A sheet whose part fails to parse gets no entry at all.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SheetCore.Core;

/// <summary>
/// Liest die Spalten-/Zeilengrößen und Sichtbarkeiten direkt aus dem Blatt-XML.
/// </summary>
internal static class SheetLayoutReader
{
    public static Dictionary<string, SheetLayout> Read(Stream stream)
    {
        // Lookups ignore case. If two names differ only in case, the later sheet overwrites the
        // earlier one.
        Dictionary<string, SheetLayout> result = new(StringComparer.OrdinalIgnoreCase);
        using SpreadsheetDocument doc = SpreadsheetDocument.Open(stream, false);
        WorkbookPart? wb = doc.WorkbookPart;
        Sheets? sheets = wb?.Workbook?.Sheets;
        if (wb == null || sheets == null) return result;

        foreach (Sheet s in sheets.Elements<Sheet>())
        {
            string? name = s.Name?.Value, id = s.Id?.Value;
            // Sheets without a name or relationship id, or whose id does not resolve to a
            // worksheet part, are skipped and get no entry.
            if (name == null || id == null || !wb.TryGetPartById(id, out var part)) continue;
            if (part is not WorksheetPart ws) continue;
            try { result[name] = ReadSheet(ws); }
            catch { /* eine kaputte Größen-Tabelle lässt dieses Blatt ohne Größen */ }
        }
        return result;
    }

    private static SheetLayout ReadSheet(WorksheetPart part)
    {
        SheetLayout layout = new();
        using OpenXmlReader reader = OpenXmlReader.Create(part);
        bool more = reader.Read();
        while (more)
        {
            if (reader.IsStartElement)
            {
                Type t = reader.ElementType;
                // In the worksheet schema sheetFormatPr comes before cols and sheetData, so the
                // default row height is already set when rows are compared against it.
                if (t == typeof(SheetFormatProperties))
                {
                    foreach (DocumentFormat.OpenXml.OpenXmlAttribute a in reader.Attributes)
                    {
                        // The default row height is given in points, e.g. 15 becomes 20 px. Values
                        // that are zero, negative or unparseable leave the default unchanged.
                        if (a.LocalName == "defaultRowHeight" && TryDouble(a.Value, out double h) && h > 0)
                            layout.DefaultRowHeight = SheetLayout.PointsToPixels(h);
                        else if (a.LocalName == "defaultColWidth" && TryDouble(a.Value, out double w) && w > 0)
                            layout.DefaultColumnWidth = FileWidthToPixels(w);
                    }
                }
                else if (t == typeof(Column))
                {
                    // min and max stay 0 when they are missing or unparseable, which fails the
                    // check below, so the col element is ignored.
                    int min = 0, max = 0; double? width = null; bool hidden = false;
                    foreach (DocumentFormat.OpenXml.OpenXmlAttribute a in reader.Attributes)
                    {
                        switch (a.LocalName)
                        {
                            case "min": int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out min); break;
                            case "max": int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out max); break;
                            case "width": if (TryDouble(a.Value, out double w)) width = w; break;
                            case "hidden": hidden = IsTrue(a.Value); break;
                        }
                    }
                    if (min >= 1 && max >= min)
                    {
                        // Caps the span at the last column a sheet can have.
                        max = Math.Min(max, A1.MaxCols);
                        // Sehr breite Spannen nicht Spalte für Spalte speichern: eine sichtbare Breite gilt
                        // dann als Standardbreite, nur eine Ausblendung wird je Spalte übernommen.
                        if (max - min > 2000)
                        {
                            // The new default also applies to columns before min that have no
                            // entry of their own. Hidden columns in a wide span are still marked
                            // one by one.
                            if (width.HasValue && !hidden) layout.DefaultColumnWidth = FileWidthToPixels(width.Value);
                            if (hidden) for (int c = min; c <= max; c++) layout.SetColumnHidden(c, true);
                        }
                        else
                        {
                            for (int c = min; c <= max; c++)
                            {
                                // A col without a width attribute only sets the hidden flag. For
                                // example, a file width of 9.140625 becomes 8.43 characters and
                                // then 64 px.
                                if (width.HasValue) layout.SetColumnWidth(c, FileWidthToPixels(width.Value));
                                if (hidden) layout.SetColumnHidden(c, true);
                            }
                        }
                    }
                }
                else if (t == typeof(Row))
                {
                    // r stays 0 when missing or unparseable. Such a row is not recorded, but its
                    // cells are still skipped.
                    int r = 0; double? ht = null; bool custom = false, hidden = false;
                    foreach (DocumentFormat.OpenXml.OpenXmlAttribute a in reader.Attributes)
                    {
                        switch (a.LocalName)
                        {
                            case "r": int.TryParse(a.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out r); break;
                            case "ht": if (TryDouble(a.Value, out double h)) ht = h; break;
                            case "customHeight": custom = IsTrue(a.Value); break;
                            case "hidden": hidden = IsTrue(a.Value); break;
                        }
                    }
                    if (r >= 1)
                    {
                        if (ht.HasValue)
                        {
                            // For example, ht 15 gives 20 px. That equals the standard default, so
                            // it is stored only if customHeight is set.
                            double px = SheetLayout.PointsToPixels(ht.Value);
                            // ohne ausdrücklichen Hinweis nur Zeilen merken, die von der Standardhöhe abweichen
                            if (custom || Math.Abs(px - layout.DefaultRowHeight) > 0.5) layout.SetRowHeight(r, px);
                        }
                        if (hidden) layout.SetRowHidden(r, true);
                    }
                    // Zellen der Zeile überspringen
                    more = reader.ReadNextSibling();
                    // ReadNextSibling has already moved past the row, so the Read at the end of
                    // the loop must be skipped or the next element would be lost. When it returns
                    // false the loop ends.
                    continue;
                }
            }
            else if (reader.IsEndElement && reader.ElementType == typeof(SheetData)) break;
            more = reader.Read();
        }
        return layout;
    }

    /// <summary>
    /// Breitenmaß der Datei (Zeichen) in sichtbare Pixel.
    /// </summary>
    private static double FileWidthToPixels(double fileWidth) => SheetLayout.CharsToPixels(Math.Max(0, fileWidth - 0.710625));

    /// <summary>
    /// Uses the invariant culture, so a value like "8.43" parses regardless of the machine's
    /// locale.
    /// </summary>
    private static bool TryDouble(string? s, out double v) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    /// <summary>
    /// Only "1" or "true" in any case count as true. "0", other text and null give false.
    /// </summary>
    private static bool IsTrue(string? s) => s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
}

using DocumentFormat.OpenXml.Packaging;

namespace SheetCore.Core;

/// <summary>
/// Schaut beim Datei-Laden in den OOXML-Container: Features, die der Renderer nicht zeigt
/// oder die beim Speichern verloren gehen bzw. verändert werden. Das Paket wird nur zum
/// Lesen geöffnet – die Workbook-XML wird dabei nicht verändert.
/// </summary>
internal static class PackageInspector
{
    /// <summary>
    /// Returns notes for features the editor cannot keep; an empty list means none were found or
    /// the package could not be read.
    /// </summary>
    public static List<string> Inspect(Stream stream)
    {
        List<string> notes = new();
        // Any failure while opening or reading ends inspection quietly, and notes added before the
        // failure are still returned.
        try
        {
            using SpreadsheetDocument pkg = SpreadsheetDocument.Open(stream, false);
            WorkbookPart? wb = pkg.WorkbookPart;
            if (wb == null) return notes;

            if (wb.VbaProjectPart != null)
                notes.Add("Makros (VBA) werden beim Speichern als .xlsx nicht übernommen.");

            // Charts count whether they sit in a worksheet drawing or on a separate chart sheet.
            bool hasCharts = wb.WorksheetParts.Any(ws => ws.DrawingsPart?.ChartParts.Any() == true)
                             || wb.ChartsheetParts.Any();
            if (hasCharts) notes.Add("Diagramme werden nicht angezeigt und gehen beim Speichern verloren.");

            if (wb.PivotTableCacheDefinitionParts.Any())
                notes.Add("Pivot-Tabellen werden nur als Werte angezeigt und können beim Speichern verändert werden.");
        }
        catch
        {
            // nicht lesbares Paket: keine Hinweise
        }
        return notes;
    }
}

using System.Collections.ObjectModel;
using System.Globalization;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>Art einer Dokumentänderung; <see cref="Structural"/> bei Änderungen an Blättern, Zeilen oder Spalten.</summary>
public sealed class DocumentChangedEventArgs : EventArgs
{
    public DocumentChangedEventArgs(SheetModel? sheet, bool structural) { Sheet = sheet; Structural = structural; }
    public SheetModel? Sheet { get; }
    public bool Structural { get; }
}

/// <summary>
/// Die geöffnete Arbeitsmappe: ClosedXML-Workbook, Blätter mit ihrer Bildschirmdarstellung,
/// Rückgängig-Verlauf und Änderungszustand. Jede Bearbeitung läuft über diese Klasse.
/// </summary>
public sealed partial class WorkbookDocument : IDisposable
{
    public const string DefaultFileName = "Mappe1.xlsx";

    private long _savedStateId;
    private bool _dirtyWithoutHistory;
    private bool _lastDirty;

    private WorkbookDocument(XLWorkbook workbook, string? filePath)
    {
        Workbook = workbook;
        FilePath = filePath;
        History.StateChanged += (_, _) => RaiseDirtyIfChanged();
    }

    public XLWorkbook Workbook { get; }
    public ObservableCollection<SheetModel> Sheets { get; } = new();
    public UndoManager History { get; } = new();
    public CultureInfo Culture { get; } = DefaultCulture();
    public FormulaLanguage Language { get; set; } = FormulaLanguage.German;

    /// <summary>Pfad der Datei, aus der geladen bzw. in die zuletzt gespeichert wurde; null bei neuen Mappen.</summary>
    public string? FilePath { get; private set; }
    /// <summary>Anzeigename ohne Pfad (bei CSV-Import der Name der Quelldatei).</summary>
    public string DisplayName => FilePath != null ? Path.GetFileName(FilePath) : _sourceName ?? DefaultFileName;
    private string? _sourceName;

    /// <summary>Hinweise zu Inhalten, die SheetCore nicht anzeigen oder erhalten kann.</summary>
    public IReadOnlyList<string> Warnings { get; private set; } = Array.Empty<string>();
    public bool HasUnsupportedContent => Warnings.Count > 0;
    /// <summary>Index des Blatts, das beim Laden aktiv war.</summary>
    public int ActiveSheetIndexOnLoad { get; private set; }

    public bool IsDirty => _dirtyWithoutHistory || History.StateId != _savedStateId;

    public event EventHandler? DirtyChanged;
    public event EventHandler<DocumentChangedEventArgs>? Changed;

    private static CultureInfo DefaultCulture() =>
        string.IsNullOrEmpty(CultureInfo.CurrentCulture.Name) ? CultureInfo.GetCultureInfo("de-DE") : CultureInfo.CurrentCulture;

    // MARK: - Laden und Speichern

    public static WorkbookDocument CreateNew()
    {
        var doc = new WorkbookDocument(new XLWorkbook(), null);
        doc.Sheets.Add(new SheetModel(doc, doc.Workbook.AddWorksheet("Tabelle1"), new SheetLayout()));
        return doc;
    }

    public static WorkbookDocument Open(string path)
    {
        Dictionary<string, SheetLayout> layouts;
        List<string> notes;
        List<(string Sheet, string Cell, string Text)> plainComments;
        using (var stream = File.OpenRead(path))
        {
            layouts = SheetLayoutReader.Read(stream);
            stream.Position = 0;
            notes = PackageInspector.Inspect(stream);
            stream.Position = 0;
            plainComments = CommentTextReader.Read(stream);
        }
        var doc = new WorkbookDocument(new XLWorkbook(path), Path.GetFullPath(path)) { Warnings = notes };
        foreach (var (sheet, cell, text) in plainComments)
            if (doc.Workbook.TryGetWorksheet(sheet, out var commented) && commented.Cell(cell) is { HasComment: true } c && c.GetComment().Text.Length == 0)
                c.GetComment().AddText(text);
        // Files written without computed values ask for a full calculation on load.
        if (doc.Workbook.FullCalculationOnLoad)
            try { doc.Workbook.RecalculateAllFormulas(); }
            catch (InvalidOperationException) { /* a circular reference: each cell shows what it can */ }
        foreach (var ws in doc.Workbook.Worksheets)
        {
            doc.Sheets.Add(new SheetModel(doc, ws, layouts.GetValueOrDefault(ws.Name) ?? new SheetLayout()));
            if (ws.TabActive) doc.ActiveSheetIndexOnLoad = doc.Sheets.Count - 1;
        }
        return doc;
    }

    /// <summary>Speichert als .xlsx: Größen und Ausblendungen aus dem Layout, Zoom, fixierte Bereiche und das aktive Blatt.</summary>
    public void Save(string path, SheetModel? activeSheet)
    {
        foreach (var sheet in Sheets)
        {
            var ws = sheet.Worksheet;
            var layout = sheet.Layout;
            // Defaults are written only when changed, so an unchanged sheet keeps Excel's own.
            if (SheetLayout.CharsToPixels(ws.ColumnWidth) != layout.DefaultColumnWidth) ws.ColumnWidth = SheetLayout.PixelsToChars(layout.DefaultColumnWidth);
            if (SheetLayout.PointsToPixels(ws.RowHeight) != layout.DefaultRowHeight) ws.RowHeight = SheetLayout.PixelsToPoints(layout.DefaultRowHeight);
            // Columns and rows the worksheet holds follow the layout; the others are touched only
            // where the layout sizes or hides them (ws.Column(c) would add every column to the file).
            foreach (var column in ws.Columns())
            {
                int c = column.ColumnNumber();
                if (!layout.HasCustomColumnWidth(c)) column.Width = ws.ColumnWidth;
                if (column.IsHidden && !layout.IsColumnHidden(c)) column.Unhide();
            }
            foreach (var row in ws.Rows())
            {
                int r = row.RowNumber();
                if (!layout.HasCustomRowHeight(r)) row.ClearHeight();
                if (row.IsHidden && !layout.IsRowHidden(r)) row.Unhide();
            }
            for (int c = 1; c <= A1.MaxCols; c++)
            {
                if (layout.HasCustomColumnWidth(c)) ws.Column(c).Width = SheetLayout.PixelsToChars(layout.GetRawColumnWidth(c));
                if (layout.IsColumnHidden(c)) ws.Column(c).Hide();
            }
            for (int r = 1; r <= A1.MaxRows; r++)
            {
                if (layout.HasCustomRowHeight(r)) ws.Row(r).Height = SheetLayout.PixelsToPoints(layout.GetRawRowHeight(r));
                if (layout.IsRowHidden(r)) ws.Row(r).Hide();
            }
            ws.SheetView.ZoomScale = (int)Math.Round(sheet.Zoom * 100);
            if (sheet.FrozenRows > 0 || sheet.FrozenColumns > 0) ws.SheetView.Freeze(sheet.FrozenRows, sheet.FrozenColumns);
            else ws.SheetView.SplitRow = ws.SheetView.SplitColumn = 0;
            ws.TabSelected = ws.TabActive = sheet == activeSheet;
        }
        Workbook.SaveAs(path);
        FilePath = Path.GetFullPath(path);
        _savedStateId = History.StateId;
        _dirtyWithoutHistory = false;
        // Save runs off the UI thread (the main view awaits it and then updates its title), so the
        // clean state is only noted here; the next change raises DirtyChanged again.
        _lastDirty = false;
    }

    /// <summary>Schreibt einen Wert ohne Formel in die Zelle.</summary>
    public static void WriteValue(IXLCell cell, XLCellValue value) => cell.Value = value;

    // MARK: - Änderungen und Verlauf

    public UndoAction? Undo() => History.Undo();
    public UndoAction? Redo() => History.Redo();

    /// <summary>
    /// Führt eine Änderung an einem Zellbereich als einen Rückgängig-Schritt aus: Zustand vorher
    /// und nachher werden als <see cref="RangeSnapshot"/> gesichert.
    /// </summary>
    internal T ChangeRange<T>(SheetModel sheet, CellRange range, string description, Func<T> change,
                              bool lineStyles = false, bool comments = false)
    {
        var ws = sheet.Worksheet;
        var before = RangeSnapshot.Capture(ws, range, lineStyles, comments);
        T result;
        // A change that fails halfway is taken back whole, since it leaves no undo step.
        try { result = change(); }
        catch { before.Restore(ws); OnChanged(sheet, false); throw; }
        var after = RangeSnapshot.Capture(ws, range, lineStyles, comments);
        Record(new UndoAction(description,
            () => { before.Restore(sheet.Worksheet); OnChanged(sheet, false); },
            () => { after.Restore(sheet.Worksheet); OnChanged(sheet, false); }, sheet, range), sheet, false);
        return result;
    }

    internal void ChangeRange(SheetModel sheet, CellRange range, string description, Action change,
                              bool lineStyles = false, bool comments = false)
        => ChangeRange(sheet, range, description, () => { change(); return 0; }, lineStyles, comments);

    /// <summary>Legt einen bereits ausgeführten Schritt auf den Verlauf und meldet die Änderung.</summary>
    internal void Record(UndoAction action, SheetModel? sheet, bool structural)
    {
        History.Push(action);
        OnChanged(sheet, structural);
    }

    /// <summary>Markiert die Mappe ohne Rückgängig-Schritt als geändert (z. B. gelöschtes Blatt).</summary>
    internal void MarkDirty(SheetModel? sheet, bool structural)
    {
        _dirtyWithoutHistory = true;
        OnChanged(sheet, structural);
    }

    /// <summary>Verwirft die Caches und meldet die Änderung: das geänderte Blatt ganz, die übrigen
    /// nur ihre Zellbilder (Formeln können auf andere Blätter verweisen).</summary>
    internal void OnChanged(SheetModel? sheet, bool structural)
    {
        foreach (var s in Sheets)
        {
            if (s == sheet || structural) s.Invalidate();
            else s.InvalidateVisualsOnly();
        }
        RaiseDirtyIfChanged();
        Changed?.Invoke(this, new DocumentChangedEventArgs(sheet, structural));
    }

    private void RaiseDirtyIfChanged()
    {
        bool dirty = IsDirty;
        if (dirty == _lastDirty) return;
        _lastDirty = dirty;
        DirtyChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose() => Workbook.Dispose();
}

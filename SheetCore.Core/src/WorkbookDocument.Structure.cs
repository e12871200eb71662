/*
 * Implements the structural edits of a workbook document: inserting and deleting rows and columns,
 * sizes and hiding, merging, freezing panes, managing sheets, find and replace, and CSV import and
 * export. Most edits follow one pattern. The change is first applied to the ClosedXML worksheet
 * and the sheet's layout. Then an UndoAction holding an undo and a redo delegate is passed to
 * Record, and each delegate calls OnChanged after it runs. Sheet indexes in Sheets are zero-based
 * while worksheet Position is one-based, so index i is written as position i + 1. CSV import runs
 * DecodeText, DetectSeparator and ParseCsv in that order before any cell is written.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>Suchbegriff und Optionen für Suchen und Ersetzen.</summary>
public sealed record FindOptions(string Text)
{
    /// <summary>
    /// When true, matching uses StringComparison.Ordinal; otherwise OrdinalIgnoreCase.
    /// </summary>
    public bool MatchCase { get; init; }
    /// <summary>Der ganze Zellinhalt muss dem Suchbegriff entsprechen.</summary>
    public bool WholeCell { get; init; }
    /// <summary>Bei Formelzellen die Formel (lokalisiert, mit '=') statt des Ergebnisses durchsuchen.</summary>
    public bool InFormulas { get; init; }
    /// <summary>
    /// Searches every sheet that is not hidden, not just the given one; FindNext moves on to the
    /// following visible sheets instead.
    /// </summary>
    public bool AllSheets { get; init; }
}

/// <summary>Ein Fundort der Suche.</summary>
public sealed record FindHit(SheetModel Sheet, CellPos Pos);

/// <summary>Zeilen, Spalten, Verbünde, Fixierung, Blätter, Suchen/Ersetzen und CSV.</summary>
public sealed partial class WorkbookDocument
{
    /// <summary>
    /// Used both to validate sheet names and to strip these characters from a CSV file name in
    /// SheetNameFromFile.
    /// </summary>
    private static readonly char[] InvalidSheetNameChars = [':', '\\', '/', '?', '*', '[', ']'];

    // MARK: - Zeilen und Spalten einfügen/löschen

    public void InsertRows(SheetModel sheet, int at, int count) => InsertLines(sheet, true, at, count);
    public void InsertColumns(SheetModel sheet, int at, int count) => InsertLines(sheet, false, at, count);
    public void DeleteRows(SheetModel sheet, int at, int count) => DeleteLines(sheet, true, at, count);
    public void DeleteColumns(SheetModel sheet, int at, int count) => DeleteLines(sheet, false, at, count);

    /// <summary>
    /// The change is applied before it is recorded, so the redo delegate repeats the same insert
    /// and the undo delegate removes exactly those lines again.
    /// </summary>
    private void InsertLines(SheetModel sheet, bool rows, int at, int count)
    {
        // A zero or negative count is a no-op and records no undo step.
        if (count <= 0) return;
        InsertRaw(sheet, rows, at, count);
        RecordStructure(sheet, rows ? "Zeilen einfügen" : "Spalten einfügen", LineRange(rows, at, count),
            () => DeleteRaw(sheet, rows, at, count), () => InsertRaw(sheet, rows, at, count));
    }

    /// <summary>Rückgängig fügt die Zeilen/Spalten wieder ein und stellt Inhalt, Größen, Verbünde
    /// und alle Formeln der Mappe wieder her (ClosedXML verschiebt Bezüge auf gelöschte Zellen, statt #BEZUG! zu setzen).</summary>
    private void DeleteLines(SheetModel sheet, bool rows, int at, int count)
    {
        // Everything needed for undo is captured before DeleteRaw runs, because after the delete
        // the content, sizes and original formula texts are gone.
        if (count <= 0) return;
        var range = LineRange(rows, at, count);
        // The snapshot covers whole rows or columns, including line styles and comments, so undo
        // can put them back.
        var content = RangeSnapshot.Capture(sheet.Worksheet, range, includeLineStyles: true, includeComments: true);
        var sizes = rows ? sheet.Layout.CaptureRows(at, count) : sheet.Layout.CaptureColumns(at, count);
        // Every formula in every sheet is recorded, not just those on this sheet, because
        // references from other sheets into the deleted lines are rewritten as well.
        var formulas = Sheets.SelectMany(s => s.Worksheet.CellsUsed(XLCellsUsedOptions.Contents).Where(c => c.HasFormula)
            .Select(c => (Sheet: s, c.Address.RowNumber, c.Address.ColumnNumber, c.FormulaA1))).ToList();
        DeleteRaw(sheet, rows, at, count);
        RecordStructure(sheet, rows ? "Zeilen löschen" : "Spalten löschen", range, () =>
        {
            // Undo order matters: recreate the lines, restore their sizes, clear overlapping
            // merges, write back content and merges, and only then restore formula texts.
            InsertRaw(sheet, rows, at, count);
            if (rows) sheet.Layout.RestoreRows(sizes); else sheet.Layout.RestoreColumns(sizes);
            var ws = sheet.Worksheet;
            // Verkleinerte Verbünde, die den Bereich nicht mehr berühren, vor dem Zurückschreiben lösen.
            foreach (var m in ws.MergedRanges.ToList())
                if (content.Merges.Any(x => x.Intersects(ToCellRange(m)))) m.Unmerge();
            // Restores the captured values, styles and merges into the lines that were just
            // reinserted.
            content.Restore(ws);
            foreach (var (s, r, c, formula) in formulas)
            {
                // A sheet deleted after this step no longer exists in the workbook and is skipped.
                if (!Sheets.Contains(s)) continue;
                var cell = s.Worksheet.Cell(r, c);
                // Only formulas whose text differs from the captured text are written back;
                // unchanged formulas are left alone.
                if (cell.FormulaA1 != formula) cell.FormulaA1 = formula;
            }
        }, () => DeleteRaw(sheet, rows, at, count));
    }

    /// <summary>
    /// Both the worksheet and the layout are shifted, so the sizes and hidden flags stay aligned
    /// with their rows or columns.
    /// </summary>
    private static void InsertRaw(SheetModel sheet, bool rows, int at, int count)
    {
        if (rows) { sheet.Worksheet.Row(at).InsertRowsAbove(count); sheet.Layout.InsertRows(at, count); }
        else { sheet.Worksheet.Column(at).InsertColumnsBefore(count); sheet.Layout.InsertColumns(at, count); }
    }

    /// <summary>
    /// The range is inclusive: at = 5, count = 3 deletes rows 5 through 7.
    /// </summary>
    private static void DeleteRaw(SheetModel sheet, bool rows, int at, int count)
    {
        if (rows) { sheet.Worksheet.Rows(at, at + count - 1).Delete(); sheet.Layout.DeleteRows(at, count); }
        else { sheet.Worksheet.Columns(at, at + count - 1).Delete(); sheet.Layout.DeleteColumns(at, count); }
    }

    /// <summary>
    /// Builds whole-row or whole-column ranges with inclusive bounds, e.g. rows = true, from = 5,
    /// count = 3 gives rows 5 to 7.
    /// </summary>
    private static CellRange LineRange(bool rows, int from, int count) =>
        rows ? CellRange.Rows(from, from + count - 1) : CellRange.Columns(from, from + count - 1);

    /// <summary>
    /// Converts a ClosedXML merged range into a CellRange from its first and last cell addresses.
    /// </summary>
    private static CellRange ToCellRange(IXLRange m)
    {
        var a = m.RangeAddress;
        return new CellRange(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
    }

    /// <summary>
    /// Wraps both delegates so each is followed by OnChanged(sheet, true), and passes the affected
    /// range on with the undo action.
    /// </summary>
    private void RecordStructure(SheetModel sheet, string description, CellRange? range, Action undo, Action redo) =>
        Record(new UndoAction(description, () => { undo(); OnChanged(sheet, true); }, () => { redo(); OnChanged(sheet, true); }, sheet, range), sheet, true);

    // MARK: - Größen und Ausblenden (nur das Layout; Save schreibt es in die Datei)

    public void SetRowsHidden(SheetModel sheet, int from, int to, bool hidden) =>
        ChangeSizes(sheet, true, from, to, hidden ? "Zeilen ausblenden" : "Zeilen einblenden",
            l => { for (int r = from; r <= to; r++) l.SetRowHidden(r, hidden); });

    /// <summary>
    /// Like SetRowsHidden, this only changes the layout flags; the bounds are inclusive.
    /// </summary>
    public void SetColumnsHidden(SheetModel sheet, int from, int to, bool hidden) =>
        ChangeSizes(sheet, false, from, to, hidden ? "Spalten ausblenden" : "Spalten einblenden",
            l => { for (int c = from; c <= to; c++) l.SetColumnHidden(c, hidden); });

    /// <summary>Alle Zeilen des Blatts ändern die Standardhöhe statt einer Million Einzelwerte.</summary>
    public void SetRowHeight(SheetModel sheet, int from, int to, double px) =>
        ChangeSizes(sheet, true, from, to, "Zeilenhöhe", l =>
        {
            // The whole sheet is selected only when the range runs from row 1 to A1.MaxRows.
            bool all = from == 1 && to == A1.MaxRows;
            // For the whole sheet the default height is set, clamped to the range 0 to
            // SheetLayout.MaxRowHeightPx.
            if (all) l.DefaultRowHeight = Math.Clamp(px, 0, SheetLayout.MaxRowHeightPx);
            // In the whole-sheet case every row's own height is reset so the new default applies;
            // otherwise each row in range gets px directly.
            for (int r = from; r <= to; r++) { if (all) l.ResetRowHeight(r); else l.SetRowHeight(r, px); }
        });

    /// <summary>
    /// Mirrors SetRowHeight for columns: selecting columns 1 to A1.MaxCols changes the default
    /// width and resets each column's own width.
    /// </summary>
    public void SetColumnWidth(SheetModel sheet, int from, int to, double px) =>
        ChangeSizes(sheet, false, from, to, "Spaltenbreite", l =>
        {
            bool all = from == 1 && to == A1.MaxCols;
            // Clamped to the range 0 to SheetLayout.MaxColumnWidthPx.
            if (all) l.DefaultColumnWidth = Math.Clamp(px, 0, SheetLayout.MaxColumnWidthPx);
            for (int c = from; c <= to; c++) { if (all) l.ResetColumnWidth(c); else l.SetColumnWidth(c, px); }
        });

    /// <summary>Einzelne Zeilenhöhen (Index → Pixel) als ein Schritt, z. B. optimale Höhe.</summary>
    public void SetRowHeights(SheetModel sheet, IEnumerable<(int Index, double Px)> heights, string description)
    {
        // Materialized once because the sequence is read three times: for Min, for Max and in the
        // change delegate.
        var list = heights.ToList();
        // An empty list records nothing.
        if (list.Count == 0) return;
        // The snapshot spans from the lowest to the highest index, e.g. rows 3 and 10 capture rows
        // 3 to 10, so undo also covers any rows in between.
        ChangeSizes(sheet, true, list.Min(h => h.Index), list.Max(h => h.Index), description,
            l => { foreach (var (r, px) in list) l.SetRowHeight(r, px); });
    }

    public void SetColumnWidths(SheetModel sheet, IEnumerable<(int Index, double Px)> widths, string description)
    {
        // Same as SetRowHeights but for column widths; an empty list is a no-op.
        var list = widths.ToList();
        if (list.Count == 0) return;
        ChangeSizes(sheet, false, list.Min(w => w.Index), list.Max(w => w.Index), description,
            l => { foreach (var (c, px) in list) l.SetColumnWidth(c, px); });
    }

    /// <summary>
    /// Every size change goes through here: it takes a layout snapshot before and after the change
    /// delegate runs, and undo and redo restore one of the two.
    /// </summary>
    private void ChangeSizes(SheetModel sheet, bool rows, int from, int to, string description, Action<SheetLayout> change)
    {
        // An inverted range is treated as empty and records nothing.
        if (to < from) return;
        var layout = sheet.Layout;
        // The count is inclusive, e.g. from = 4, to = 6 gives 3.
        int count = to - from + 1;
        (SizeSnapshot Sizes, double Default) Capture() => rows
            ? (layout.CaptureRows(from, count), layout.DefaultRowHeight)
            : (layout.CaptureColumns(from, count), layout.DefaultColumnWidth);
        // Restores the default as well as the individual sizes, since SetRowHeight and
        // SetColumnWidth may change the default.
        void Apply((SizeSnapshot Sizes, double Default) s)
        {
            if (rows) { layout.DefaultRowHeight = s.Default; layout.RestoreRows(s.Sizes); }
            else { layout.DefaultColumnWidth = s.Default; layout.RestoreColumns(s.Sizes); }
            OnChanged(sheet, false);
        }
        // The snapshots bracket the change, so redo replays the exact result instead of running
        // the change delegate again.
        var before = Capture();
        change(layout);
        var after = Capture();
        Record(new UndoAction(description, () => Apply(before), () => Apply(after), sheet,
            rows ? CellRange.Rows(from, to) : CellRange.Columns(from, to)), sheet, false);
    }

    // MARK: - Verbinden und Fixieren

    /// <summary>Verbindet den Bereich (um berührte Verbünde erweitert); nur der Inhalt oben links bleibt.</summary>
    public void MergeCells(SheetModel sheet, CellRange range, bool center)
    {
        // The range is first grown to include any merge it touches, so merges never partly
        // overlap.
        range = sheet.ExpandToMerges(range);
        // If the expanded range is a single cell there is nothing to merge.
        if (range.IsSingleCell) return;
        ChangeRange(sheet, range, center ? "Verbinden und zentrieren" : "Zellen verbinden", () =>
        {
            var ws = sheet.Worksheet;
            // Existing merges inside the range are removed before the new merge is made.
            UnmergeIn(ws, range);
            var xl = ws.Range(range.Row1, range.Col1, range.Row2, range.Col2);
            // Contents of every cell except the top-left one are cleared; the list is copied first
            // because cells are modified during the loop.
            foreach (var cell in xl.CellsUsed(XLCellsUsedOptions.Contents).ToList())
                if (cell.Address.RowNumber != range.Row1 || cell.Address.ColumnNumber != range.Col1) cell.Clear(XLClearOptions.Contents);
            xl.Merge();
            // Only the top-left cell gets centered alignment, because it is the one whose value
            // stays.
            if (center) ws.Cell(range.Row1, range.Col1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        });
    }

    /// <summary>True, wenn außer der Zelle oben links noch eine Zelle Inhalt hat.</summary>
    public bool MergeWouldLoseData(SheetModel sheet, CellRange range)
    {
        // Uses the same expansion as MergeCells, so the answer matches what a merge would actually
        // clear.
        range = sheet.ExpandToMerges(range);
        return sheet.Worksheet.Range(range.Row1, range.Col1, range.Row2, range.Col2).CellsUsed(XLCellsUsedOptions.Contents)
            .Any(c => c.Address.RowNumber != range.Row1 || c.Address.ColumnNumber != range.Col1);
    }

    /// <summary>Hebt jeden Verbund auf, der den Bereich berührt.</summary>
    public void UnmergeCells(SheetModel sheet, CellRange range)
    {
        // Collects every merge that touches the range, even if it only partly overlaps it.
        var merges = sheet.Merges.Where(m => m.Intersects(range)).ToList();
        if (merges.Count == 0) return;
        // The touched merges are combined into one area, so the recorded step covers every cell
        // that gets unmerged.
        var area = merges.Aggregate((a, b) => a.Union(b));
        ChangeRange(sheet, area, "Zellverbund aufheben", () => UnmergeIn(sheet.Worksheet, area));
    }

    /// <summary>
    /// The list is copied before the loop because Unmerge changes the worksheet's merged ranges
    /// during enumeration.
    /// </summary>
    private static void UnmergeIn(IXLWorksheet ws, CellRange range)
    {
        foreach (var m in ws.MergedRanges.ToList())
            if (ToCellRange(m).Intersects(range)) m.Unmerge();
    }

    /// <summary>Fixiert die ersten <paramref name="rows"/> Zeilen und <paramref name="cols"/> Spalten; 0, 0 hebt die Fixierung auf.</summary>
    public void SetFreeze(SheetModel sheet, int rows, int cols)
    {
        // Negative counts are clamped to 0.
        rows = Math.Max(0, rows);
        cols = Math.Max(0, cols);
        int oldRows = sheet.FrozenRows, oldCols = sheet.FrozenColumns;
        // Unchanged values return early, so no empty undo step is recorded.
        if (rows == oldRows && cols == oldCols) return;
        // Updates both the model's frozen counts and the worksheet view, so they stay in step for
        // undo and redo.
        void Apply(int r, int c)
        {
            sheet.FrozenRows = r;
            sheet.FrozenColumns = c;
            var view = sheet.Worksheet.SheetView;
            // For 0, 0 the split is cleared instead of calling Freeze.
            if (r > 0 || c > 0) view.Freeze(r, c);
            else view.SplitRow = view.SplitColumn = 0;
        }
        Apply(rows, cols);
        Record(new UndoAction(rows == 0 && cols == 0 ? "Fixierung aufheben" : "Fenster fixieren",
            () => { Apply(oldRows, oldCols); OnChanged(sheet, false); },
            () => { Apply(rows, cols); OnChanged(sheet, false); }, sheet), sheet, false);
    }

    // MARK: - Suchen und Ersetzen

    /// <summary>Nächster (bzw. vorheriger) Treffer nach <paramref name="from"/> in Zeilenrichtung; läuft am Ende
    /// um, mit <see cref="FindOptions.AllSheets"/> über die folgenden sichtbaren Blätter.</summary>
    public FindHit? FindNext(SheetModel sheet, CellPos from, FindOptions options, bool forward)
    {
        // The search is always done on one sheet at a time, so the per-sheet order matches the
        // order of the loop below.
        var single = options with { AllSheets = false };
        var hits = FindAll(sheet, single);
        // Orders positions row by row, then by column within a row; positive means after the
        // starting cell.
        int Compare(CellPos p) => p.Row != from.Row ? p.Row.CompareTo(from.Row) : p.Col.CompareTo(from.Col);
        // Forward takes the first hit after the start; backward takes the last hit before it.
        var hit = forward ? hits.FirstOrDefault(h => Compare(h.Pos) > 0) : hits.LastOrDefault(h => Compare(h.Pos) < 0);
        if (hit != null) return hit;
        if (options.AllSheets)
        {
            int start = Sheets.IndexOf(sheet), n = Sheets.Count;
            for (int i = 1; i < n; i++)
            {
                // Double modulo keeps the index non-negative when going backward, e.g. start = 0,
                // n = 3, i = 1 gives ((0 - 1) % 3 + 3) % 3 = 2.
                var other = Sheets[((start + (forward ? i : -i)) % n + n) % n];
                if (other.IsHidden) continue;
                var found = FindAll(other, single);
                // In another sheet, forward starts at its first hit and backward at its last.
                if (found.Count > 0) return forward ? found[0] : found[^1];
            }
        }
        // With nothing after the start and nothing on other sheets, the search wraps within this
        // sheet; this can return the starting cell itself.
        return hits.Count == 0 ? null : forward ? hits[0] : hits[^1];
    }

    /// <summary>Alle Treffer in Zeilenrichtung (angezeigter Text bzw. Formel).</summary>
    public IReadOnlyList<FindHit> FindAll(SheetModel sheet, FindOptions options)
    {
        var result = new List<FindHit>();
        // An empty search term returns no hits rather than matching every cell.
        if (options.Text.Length == 0) return result;
        // Hidden sheets are skipped with AllSheets; without it only the given sheet is searched,
        // even if it is hidden.
        foreach (var s in options.AllSheets ? Sheets.Where(x => !x.IsHidden) : [sheet])
            foreach (var cell in s.Worksheet.CellsUsed(XLCellsUsedOptions.Contents)
                         .OrderBy(c => c.Address.RowNumber).ThenBy(c => c.Address.ColumnNumber))
            {
                int r = cell.Address.RowNumber, c = cell.Address.ColumnNumber;
                // Formula cells are matched on their localized formula with a leading '='; every
                // other cell is matched on its displayed text.
                string text = options.InFormulas && cell.HasFormula
                    ? "=" + FormulaLocalizer.ToLocal(cell.FormulaA1, Language)
                    : s.GetVisual(r, c).Text;
                if (Matches(text, options)) result.Add(new FindHit(s, new CellPos(r, c)));
            }
        return result;
    }

    /// <summary>Ersetzt in der Zelle, wenn ihr Inhalt passt (ein Rückgängig-Schritt).</summary>
    public bool ReplaceInCell(SheetModel sheet, CellPos pos, FindOptions options, string replacement)
    {
        // Returns false without recording a step when the cell does not match or the text would
        // not change.
        if (!TryReplace(sheet, pos.Row, pos.Col, options, replacement, out string text)) return false;
        // The new text is written as if typed, so a replacement such as "=A1" or "12" is parsed
        // the way an entry would be.
        ChangeRange(sheet, CellRange.Single(pos), "Ersetzen", () => WriteInput(sheet.Worksheet.Cell(pos.Row, pos.Col), text));
        return true;
    }

    /// <summary>Ersetzt überall (mit AllSheets in allen sichtbaren Blättern) als ein Rückgängig-Schritt; Anzahl geänderter Zellen.</summary>
    public int ReplaceAll(SheetModel sheet, FindOptions options, string replacement)
    {
        var changes = new List<(SheetModel Sheet, CellSnapshot Before, CellSnapshot After)>();
        // The sheet list and cell list are copied because the loop writes cells while enumerating
        // them.
        foreach (var s in options.AllSheets ? Sheets.Where(x => !x.IsHidden).ToList() : [sheet])
            foreach (var cell in s.Worksheet.CellsUsed(XLCellsUsedOptions.Contents).ToList())
            {
                // Cells that do not match or would not change are skipped and get no snapshot.
                if (!TryReplace(s, cell.Address.RowNumber, cell.Address.ColumnNumber, options, replacement, out string text)) continue;
                // Each changed cell keeps a before and after snapshot, so undo and redo restore
                // cells directly instead of replacing again.
                var before = CellSnapshot.Capture(cell);
                WriteInput(cell, text);
                changes.Add((s, before, CellSnapshot.Capture(cell)));
            }
        // No change means no undo step, and the result is 0.
        if (changes.Count == 0) return 0;
        // True when any changed cell is on a sheet other than the given one; this flag is passed
        // to OnChanged and Record.
        bool several = changes.Any(x => x.Sheet != sheet);
        void Apply(bool undo)
        {
            foreach (var (s, before, after) in changes)
            {
                var snap = undo ? before : after;
                // Snapshots carry their own row and column, so the cell is looked up again on its
                // sheet.
                snap.RestoreTo(s.Worksheet.Cell(snap.Row, snap.Col));
            }
            OnChanged(sheet, several);
        }
        Record(new UndoAction("Alle ersetzen", () => Apply(true), () => Apply(false), sheet), sheet, several);
        return changes.Count;
    }

    /// <summary>Ersetzt im Eingabetext der Zelle (Formeln nur mit InFormulas); false ohne Treffer oder Änderung.</summary>
    private bool TryReplace(SheetModel sheet, int row, int col, FindOptions options, string replacement, out string text)
    {
        // The out value is empty whenever the method returns false.
        text = "";
        var cell = sheet.Worksheet.Cell(row, col);
        // Empty cells never match, and formula cells match only when InFormulas is set.
        if (options.Text.Length == 0 || cell.IsEmpty() || cell.HasFormula && !options.InFormulas) return false;
        // Replacement works on the edit text, not the displayed text that FindAll matches, so a
        // cell can be found but not replaced.
        string source = GetEditText(sheet, row, col);
        if (!Matches(source, options)) return false;
        // With WholeCell the whole text becomes the replacement; otherwise every occurrence is
        // replaced using the same comparison as Matches.
        text = options.WholeCell ? replacement : source.Replace(options.Text, replacement, Comparison(options));
        // Returns false when the text stays the same, e.g. replacing "x" with "x".
        return text != source;
    }

    private static StringComparison Comparison(FindOptions o) => o.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// WholeCell requires equality of the whole text; otherwise a substring match is enough.
    /// </summary>
    private static bool Matches(string text, FindOptions o) =>
        o.WholeCell ? string.Equals(text, o.Text, Comparison(o)) : text.Contains(o.Text, Comparison(o));

    // MARK: - Blätter

    /// <summary>Neues leeres Blatt an <paramref name="position"/> (Index in <see cref="Sheets"/>); ohne Namen „TabelleN“.</summary>
    public SheetModel AddSheet(string? name, int position)
    {
        if (name == null)
        {
            // Naming starts at sheet count + 1 and counts up past taken names; with two sheets
            // this tries "Tabelle3" first.
            int n = Sheets.Count + 1;
            while (FindSheet("Tabelle" + n) != null) n++;
            name = "Tabelle" + n;
        }
        // An invalid name given by the caller throws before anything is added.
        if (ValidateSheetName(name, null) is { } error) throw new ArgumentException(error);
        // Out-of-range positions are clamped to the start or end of the list.
        position = Math.Clamp(position, 0, Sheets.Count);
        var sheet = new SheetModel(this, Workbook.Worksheets.Add(name, position + 1), new SheetLayout());
        Sheets.Insert(position, sheet);
        // Undo removes the sheet and its worksheet, so redo creates a new worksheet and reinserts
        // the same SheetModel object.
        RecordSheet(sheet, "Blatt einfügen", () => RemoveSheet(sheet), () =>
        {
            sheet.Worksheet = Workbook.Worksheets.Add(name, position + 1);
            Sheets.Insert(position, sheet);
        });
        return sheet;
    }

    /// <summary>Kopie hinter dem Blatt, Name „X (2)“, mit Layout und Fixierung.</summary>
    public SheetModel CopySheet(SheetModel sheet)
    {
        // The copy goes directly after the source sheet.
        int index = Sheets.IndexOf(sheet) + 1;
        string name = sheet.Name;
        // The loop always runs at least once because the source name itself exists; e.g. with
        // "Daten (2)" already taken, "Daten (3)" is chosen.
        for (int n = 2; FindSheet(name) != null; n++)
        {
            string suffix = $" ({n})";
            // The base name is cut so the name plus suffix stays within 31 characters; with " (2)"
            // at most 27 characters of the name are kept.
            name = sheet.Name[..Math.Min(sheet.Name.Length, 31 - suffix.Length)] + suffix;
        }
        IXLWorksheet Copy()
        {
            var ws = sheet.Worksheet.CopyTo(name);
            ws.Position = index + 1;
            // The copy is neither selected nor active, so the source sheet's tab selection stays
            // as it was.
            ws.TabSelected = ws.TabActive = false;
            return ws;
        }
        var source = sheet.Layout;
        // The layout is rebuilt from full-sheet snapshots together with the defaults.
        var layout = new SheetLayout { DefaultRowHeight = source.DefaultRowHeight, DefaultColumnWidth = source.DefaultColumnWidth };
        layout.RestoreRows(source.CaptureRows(1, A1.MaxRows));
        layout.RestoreColumns(source.CaptureColumns(1, A1.MaxCols));
        var copy = new SheetModel(this, Copy(), layout) { FrozenRows = sheet.FrozenRows, FrozenColumns = sheet.FrozenColumns };
        Sheets.Insert(index, copy);
        RecordSheet(copy, "Blatt duplizieren", () => RemoveSheet(copy), () =>
        {
            // Redo copies the source worksheet again, so it reflects the source's state at redo
            // time.
            copy.Worksheet = Copy();
            Sheets.Insert(index, copy);
        });
        return copy;
    }

    /// <summary>
    /// Requires the sheet to be in the list and at least one other visible sheet to remain.
    /// </summary>
    public bool CanDeleteSheet(SheetModel sheet) => Sheets.Contains(sheet) && Sheets.Any(s => s != sheet && !s.IsHidden);

    /// <summary>Löscht das Blatt endgültig (nicht rückgängig zu machen).</summary>
    public void DeleteSheet(SheetModel sheet)
    {
        if (!CanDeleteSheet(sheet)) throw new InvalidOperationException("Eine Arbeitsmappe muss mindestens ein sichtbares Blatt enthalten.");
        RemoveSheet(sheet);
        // Deleting records no undo step; the document is only marked as changed.
        MarkDirty(null, true);
    }

    private void RemoveSheet(SheetModel sheet)
    {
        // The worksheet is deleted only if the model was still in the list, so removing it twice
        // does not delete twice.
        if (Sheets.Remove(sheet)) sheet.Worksheet.Delete();
    }

    public void MoveSheet(SheetModel sheet, int index)
    {
        int old = Sheets.IndexOf(sheet);
        // The target is clamped to a valid index; a sheet not in the list is ignored.
        index = Math.Clamp(index, 0, Sheets.Count - 1);
        if (old < 0 || old == index) return;
        void Move(int to)
        {
            // The worksheet position and the list are updated together to keep both orders the
            // same.
            sheet.Worksheet.Position = to + 1;
            Sheets.Move(Sheets.IndexOf(sheet), to);
        }
        Move(index);
        RecordSheet(sheet, "Blatt verschieben", () => Move(old), () => Move(index));
    }

    public void RenameSheet(SheetModel sheet, string name)
    {
        string old = sheet.Name;
        // An identical name is a no-op; a change of case alone still goes through validation.
        if (name == old) return;
        if (ValidateSheetName(name, sheet) is { } error) throw new ArgumentException(error);
        sheet.Worksheet.Name = name;
        RecordSheet(sheet, "Blatt umbenennen", () => sheet.Worksheet.Name = old, () => sheet.Worksheet.Name = name);
    }

    /// <summary>Prüft einen Blattnamen nach Excels Regeln; Fehlertext oder null.</summary>
    public string? ValidateSheetName(string name, SheetModel? sheet)
    {
        // Checks run in this order, and the first failing rule gives the message.
        if (string.IsNullOrWhiteSpace(name)) return "Der Blattname darf nicht leer sein.";
        if (name.Length > 31) return "Der Blattname darf höchstens 31 Zeichen lang sein.";
        if (name.IndexOfAny(InvalidSheetNameChars) >= 0) return "Der Blattname darf keines der Zeichen : \\ / ? * [ ] enthalten.";
        if (name[0] == '\'' || name[^1] == '\'') return "Der Blattname darf nicht mit einem Apostroph beginnen oder enden.";
        // The lookup ignores case; passing the sheet being renamed allows it to keep its own name,
        // e.g. renaming "Daten" to "DATEN".
        var other = FindSheet(name);
        return other != null && other != sheet ? $"Ein Blatt mit dem Namen „{name}“ ist bereits vorhanden." : null;
    }

    /// <summary>Blendet ein Blatt aus oder ein; das letzte sichtbare Blatt bleibt sichtbar.</summary>
    public void SetSheetHidden(SheetModel sheet, bool hidden)
    {
        // No change, no undo step.
        if (sheet.IsHidden == hidden) return;
        // The same check as for deleting ensures that another visible sheet stays.
        if (hidden && !CanDeleteSheet(sheet)) throw new InvalidOperationException("Das letzte sichtbare Blatt kann nicht ausgeblendet werden.");
        void Apply(bool h) => sheet.Worksheet.Visibility = h ? XLWorksheetVisibility.Hidden : XLWorksheetVisibility.Visible;
        Apply(hidden);
        // Ohne Blatt im Schritt: Rückgängig/Wiederholen soll nicht auf ein ausgeblendetes Blatt wechseln.
        Record(new UndoAction(hidden ? "Blatt ausblenden" : "Blatt einblenden",
            () => { Apply(!hidden); OnChanged(sheet, true); }, () => { Apply(hidden); OnChanged(sheet, true); }), sheet, true);
    }

    public void SetSheetTabColor(SheetModel sheet, uint? argb)
    {
        var old = sheet.Worksheet.TabColor;
        // The unchecked cast keeps the bit pattern of the ARGB value, so alpha values of 0x80 and
        // above become negative ints; null means no tab color.
        var color = argb is { } v ? XLColor.FromArgb(unchecked((int)v)) : XLColor.NoColor;
        sheet.Worksheet.TabColor = color;
        RecordSheet(sheet, "Registerfarbe", () => sheet.Worksheet.TabColor = old, () => sheet.Worksheet.TabColor = color);
    }

    /// <summary>
    /// Sheet names are compared ignoring case.
    /// </summary>
    public SheetModel? FindSheet(string name) =>
        Sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Same wrapping as RecordStructure but without a cell range, since the whole sheet is
    /// affected.
    /// </summary>
    private void RecordSheet(SheetModel sheet, string description, Action undo, Action redo) =>
        Record(new UndoAction(description, () => { undo(); OnChanged(sheet, true); }, () => { redo(); OnChanged(sheet, true); }, sheet), sheet, true);

    // MARK: - CSV

    /// <summary>Neue Mappe aus einer CSV-/TXT-Datei: Kodierung (UTF-8, UTF-16 mit BOM, sonst Windows-1252) und
    /// Trennzeichen (; , Tab) werden erkannt, jedes Feld wird wie eine Eingabe in der Kultur gelesen
    /// (Zahlen mit '.' als Dezimalzeichen, wenn das Trennzeichen das Dezimalzeichen der Kultur ist).</summary>
    public static WorkbookDocument FromCsv(string path)
    {
        // The file is read fully into memory before decoding.
        string text = DecodeText(File.ReadAllBytes(path));
        // The save name uses the CSV's base name with an .xlsx extension.
        var doc = new WorkbookDocument(new XLWorkbook(), null)
        {
            _sourceName = Path.GetFileNameWithoutExtension(path) + ".xlsx"
        };
        var ws = doc.Workbook.AddWorksheet(SheetNameFromFile(path));
        doc.Sheets.Add(new SheetModel(doc, ws, new SheetLayout()));
        // The separator is detected before parsing, because quoting and splitting depend on it.
        char separator = DetectSeparator(text);
        // In a file separated by the culture's decimal mark (',' in German), a number written
        // without that mark has '.' as its decimal point; a quoted "1,5" is still read in the culture.
        bool pointDecimals = separator.ToString() == doc.Culture.NumberFormat.NumberDecimalSeparator;
        // Rows and columns beyond the sheet limits are silently dropped.
        var rows = ParseCsv(text, separator);
        for (int r = 0; r < rows.Count && r < A1.MaxRows; r++)
            for (int c = 0; c < rows[r].Count && c < A1.MaxCols; c++)
            {
                string field = rows[r][c];
                // A field containing the separator must have been quoted in the file, so it falls
                // through to WriteInput and is read in the culture.
                if (pointDecimals && !field.Contains(separator)
                    && double.TryParse(field, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) && double.IsFinite(number))
                    ws.Cell(r + 1, c + 1).Value = number;
                else if (field.Length > 0) doc.WriteInput(ws.Cell(r + 1, c + 1), field);
            }
        return doc;
    }

    /// <summary>Schreibt die angezeigten Werte des genutzten Bereichs als CSV (UTF-8 mit BOM, für Excel).</summary>
    public void ExportCsv(SheetModel sheet, string path, char separator)
    {
        // Leading empty rows and columns are kept, because output starts at row and column 1
        // instead of at the used range's first cell.
        var sb = new StringBuilder();
        char[] special = [separator, '"', '\r', '\n'];
        if (sheet.UsedBounds is { } used)
            for (int r = 1; r <= used.Row2; r++)
            {
                for (int c = 1; c <= used.Col2; c++)
                {
                    if (c > 1) sb.Append(separator);
                    string v = sheet.GetVisual(r, c).Text;
                    // A field containing the separator, a quote or a line break is quoted, and its
                    // quotes are doubled, e.g. say "hi" becomes "say ""hi""".
                    sb.Append(v.IndexOfAny(special) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v);
                }
                // Records end with CRLF.
                sb.Append("\r\n");
            }
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }

    private static string DecodeText(byte[] bytes)
    {
        // A byte order mark picks the encoding and is skipped, so it never ends up in the first
        // cell.
        if (bytes is [0xEF, 0xBB, 0xBF, ..]) return Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
        if (bytes is [0xFF, 0xFE, ..]) return Encoding.Unicode.GetString(bytes, 2, bytes.Length - 2);
        if (bytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2);
        // Without a BOM, strict UTF-8 decoding throws on invalid byte sequences and so triggers
        // the fallback.
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException)
        {
            // Code page 1252 is only available on .NET after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>Das Trennzeichen, das in den ersten Datensätzen (außerhalb von Anführungszeichen) am gleichmäßigsten vorkommt.</summary>
    private static char DetectSeparator(string text)
    {
        // Large files are sampled up to the last line break within the first 64 KiB, so no cut-off
        // record is counted.
        string sample = text.Length > 65536 ? text[..(text.LastIndexOf('\n', 65535) + 1)] : text;
        // Blank records are ignored and up to 20 records count; each entry is the number of
        // separators in one record.
        List<int> Counts(char sep) => ParseCsv(sample, sep).Where(r => r.Count > 1 || r[0].Length > 0)
            .Take(20).Select(r => r.Count - 1).ToList();
        // Ranking: a separator that appears the same nonzero number of times in every sampled
        // record wins first; e.g. for "a;b;c\n1;2;3" ';' gives [2, 2] while ',' gives [0, 0].
        return new[] { ';', ',', '\t' }.Select(sep => (sep, counts: Counts(sep)))
            .OrderByDescending(x => x.counts.Count > 0 && x.counts[0] > 0 && x.counts.All(n => n == x.counts[0]))
            .ThenByDescending(x => x.counts.DefaultIfEmpty().Min())
            .ThenByDescending(x => x.counts.Sum())
            .First().sep;
    }

    /// <summary>Felder mit Anführungszeichen ("" als Escape, Zeilenumbrüche erlaubt); CRLF, LF oder CR trennen Datensätze.</summary>
    private static List<List<string>> ParseCsv(string text, char sep)
    {
        // Each record is always added with at least one field, so even a blank line yields one
        // empty field.
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        // wasQuoted stays true until the field ends, so a quote after the closing quote is literal
        // text; e.g. "a""b",c yields a"b and c.
        bool quoted = false, wasQuoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes, separators and line breaks are ordinary characters; a doubled
                // quote adds one quote.
                if (ch != '"') field.Append(ch);
                else if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = false;
            }
            else if (ch == '"' && field.Length == 0 && !wasQuoted) quoted = wasQuoted = true;
            else if (ch == sep) { row.Add(field.ToString()); field.Clear(); wasQuoted = false; }
            else if (ch is '\r' or '\n')
            {
                // CRLF counts as one break; a lone CR or LF ends the record as well.
                if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                wasQuoted = false;
                rows.Add(row);
                row = new List<string>();
            }
            else field.Append(ch);
        }
        // The last record is added even without a final line break; a text ending in a break adds
        // no empty record, but a trailing "" still gives an empty field.
        if (field.Length > 0 || row.Count > 0 || wasQuoted) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    private static string SheetNameFromFile(string path)
    {
        // Invalid characters are removed, then spaces and apostrophes are trimmed from both ends,
        // e.g. "Umsatz: Q1?" becomes "Umsatz Q1".
        string name = new string(Path.GetFileNameWithoutExtension(path).Where(ch => Array.IndexOf(InvalidSheetNameChars, ch) < 0).ToArray()).Trim().Trim('\'');
        // Cutting to 31 characters can expose an apostrophe or space at the end, so those are
        // trimmed again.
        if (name.Length > 31) name = name[..31].TrimEnd('\'', ' ');
        // A name with nothing left falls back to "Tabelle1".
        return name.Length == 0 ? "Tabelle1" : name;
    }
}

/*
 * Handles keyboard navigation, typing that starts an edit, kinetic scrolling, comment-hover
 * tracking, column and row AutoFit, and the painting of cell content for the spreadsheet view. Key
 * and text events are turned into calls on the selection helpers or into BeginEdit. They are
 * ignored while an edit is open or when they come from a TextBox. Render fills the background and
 * paints the scrollable pane and then any frozen panes through DrawRegion, which layers gridlines,
 * fills, text, borders, pictures and selection. Headers and the comment bubble are drawn over all
 * four panes. The segment lists _rows and _cols, the frozen-pane boundaries and several caches are
 * shared state that all the drawing code reads.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using ClosedXML.Excel;
using SheetCore.Core;

namespace SheetCore.App.Controls;

public sealed partial class SpreadsheetView : Grid
{
    /// <summary>
    /// The timer is created on first use and reused afterwards, ticking about every 16 ms, which is
    /// roughly 60 frames a second.
    /// </summary>
    private void StartKinetic()
    {
        _kineticTimer ??= new Avalonia.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        // Detaching before attaching keeps exactly one handler on the timer. Without it, each call
        // would add another handler, so every tick would scroll and decay the velocity several
        // times.
        _kineticTimer.Tick -= OnKineticTick;
        _kineticTimer.Tick += OnKineticTick;
        _kineticTimer.Start();
    }

    /// <summary>
    /// The velocity is zeroed as well as the timer stopped, so a later StartKinetic cannot resume
    /// stale momentum.
    /// </summary>
    private void StopKinetic()
    {
        _kineticTimer?.Stop();
        _velocity = default;
    }

    private void OnKineticTick(object? sender, EventArgs e)
    {
        // The velocity decays by 5% per tick. A flick of 20 px per tick falls below the 0.4
        // threshold after about 77 ticks, which is roughly 1.2 s.
        _velocity *= 0.95;
        if (Math.Abs(_velocity.X) < 0.4 && Math.Abs(_velocity.Y) < 0.4)
        {
            StopKinetic();
            return;
        }
        // ScrollPixels reports how far the view really moved. A near-zero result means the view
        // hit an edge, so the animation stops instead of ticking without effect.
        var applied = ScrollPixels(_velocity.X, _velocity.Y);
        if (Math.Abs(applied.X) < 0.01 && Math.Abs(applied.Y) < 0.01)
            StopKinetic();
    }

    /// <summary>
    /// For merged cells, the visual is read from the merge's top-left cell, so hovering anywhere in
    /// a merge finds its comment. Comments that are blank or whitespace-only do not count, and any
    /// non-cell hit clears the hover.
    /// </summary>
    private void UpdateCommentHover(GridHit hit)
    {
        if (hit.Kind == GridHitKind.Cell && _sheet is not null)
        {
            var m = _sheet.GetMergeAt(hit.Row, hit.Col);
            var pos = m is { } mm ? mm.TopLeft : new CellPos(hit.Row, hit.Col);
            var v = _sheet.GetVisual(pos.Row, pos.Col);
            if (v.HasComment && !string.IsNullOrWhiteSpace(v.Comment))
            {
                SetCommentCell(pos);
                return;
            }
        }
        SetCommentCell(null);
    }

    private void SetCommentCell(CellPos? pos)
    {
        // The surface is repainted only when the hovered comment cell changes, so mouse moves
        // inside one cell cost no redraw.
        if (_commentCell == pos) return;
        _commentCell = pos;
        _surface.InvalidateVisual();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys are ignored while the inline editor is open or when no sheet or document is loaded.
        if (e.Handled || _sheet is null || _document is null || _isEditing) return;
        // The inline editor (and any other text box) owns its keys.
        if (e.Source is TextBox) return;
        var mods = e.KeyModifiers;
        bool extend = (mods & KeyModifiers.Shift) != 0;
        // Meta counts as Control, so the Command-key variants behave like the Ctrl shortcuts.
        bool ctrl = (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool alt = (mods & KeyModifiers.Alt) != 0;
        // Each case that does not consume its key sets handled to false, so the event stays
        // unhandled for other handlers.
        bool handled = true;
        switch (e.Key)
        {
            case Key.Left:
            case Key.Right:
            case Key.Up:
            case Key.Down:
            {
                int dr = e.Key == Key.Up ? -1 : e.Key == Key.Down ? 1 : 0;
                int dc = e.Key == Key.Left ? -1 : e.Key == Key.Right ? 1 : 0;
                // Alt+arrow is passed on.
                if (alt) { handled = false; break; }
                if (ctrl)
                {
                    // When extending, the jump starts from the moving end of the selection rather
                    // than the active cell, so repeated Ctrl+Shift+arrow keeps growing the block.
                    var from = extend ? _extendEnd : _sheet.ActiveCell;
                    var p = JumpEdge(from, dr, dc);
                    if (extend) ExtendTo(p.Row, p.Col);
                    else SelectCell(p.Row, p.Col, true);
                }
                else if (extend) ExtendBy(dr, dc);
                else MoveActive(dr, dc);
                break;
            }
            case Key.PageUp:
            case Key.PageDown:
            {
                if (ctrl) { handled = false; break; }
                int dir = e.Key == Key.PageDown ? 1 : -1;
                if (alt)
                {
                    // Alt+PageUp/PageDown pages sideways by the number of visible scrollable
                    // columns. The viewport and then the active cell (or the extension end) move
                    // by the same count.
                    int pageCols = VisibleScrollCols() * dir;
                    ScrollBy(0, pageCols);
                    if (extend) ExtendBy(0, pageCols);
                    else MoveActive(0, pageCols);
                }
                else
                {
                    int pageRows = VisibleScrollRows() * dir;
                    ScrollBy(pageRows, 0);
                    if (extend) ExtendBy(pageRows, 0);
                    else MoveActive(pageRows, 0);
                }
                break;
            }
            case Key.Home:
            {
                if (ctrl)
                {
                    // Ctrl+Home targets the first cell below and right of the frozen panes. For
                    // example, 2 frozen rows and 1 frozen column give row 3, column 2.
                    int homeRow = _sheet.FrozenRows + 1, homeCol = _sheet.FrozenColumns + 1;
                    if (extend) ExtendTo(homeRow, homeCol); else SelectCell(homeRow, homeCol, true);
                }
                else
                {
                    int first = _sheet.FrozenColumns + 1;
                    // Home goes to the first scrollable column. If the active cell is already
                    // inside the frozen columns, it goes to column 1 instead. With FrozenColumns =
                    // 2, column 5 goes to column 3 and column 2 goes to column 1.
                    int col = _sheet.ActiveCell.Col >= first ? _sheet.FrozenColumns + 1 : 1;
                    if (extend) ExtendTo(_extendEnd.Row, col);
                    else SelectCell(_sheet.ActiveCell.Row, col, true);
                }
                break;
            }
            case Key.End:
            {
                if (ctrl)
                {
                    var used = _sheet.UsedBounds;
                    // Ctrl+End targets the bottom-right corner of the used range. An empty sheet
                    // (null bounds) falls back to row 1, column 1. End without Ctrl is passed on.
                    int endRow = used?.Row2 ?? 1, endCol = used?.Col2 ?? 1;
                    if (extend) ExtendTo(endRow, endCol); else SelectCell(endRow, endCol, true);
                }
                else handled = false;
                break;
            }
            case Key.Tab:
                if (ctrl) { handled = false; break; }
                // Tab moves inside a multi-cell selection, unless that selection is just the merge
                // under the active cell, which counts as a single cell. Shift reverses the
                // direction.
                if (!_sheet.Selection.IsSingleCell && _sheet.Selection != _sheet.GetMergeAt(_sheet.ActiveCell.Row, _sheet.ActiveCell.Col))
                    MoveWithinSelection(0, extend ? -1 : 1);
                else
                    MoveActive(0, extend ? -1 : 1);
                break;
            case Key.Enter:
                if (ctrl || alt) { handled = false; break; }
                // Enter applies the same rule as Tab vertically: Shift moves up, and Ctrl or Alt
                // combinations are passed on.
                if (!_sheet.Selection.IsSingleCell && _sheet.Selection != _sheet.GetMergeAt(_sheet.ActiveCell.Row, _sheet.ActiveCell.Col))
                    MoveWithinSelection(extend ? -1 : 1, 0);
                else
                    MoveActive(extend ? -1 : 1, 0);
                break;
            case Key.F2:
                if (extend) { handled = false; break; }
                // F2 opens the editor on the existing content. Shift+F2 is passed on.
                BeginEdit(EditStart.Edit, null);
                break;
            case Key.Delete:
                if (ctrl || alt) { handled = false; break; }
                // Delete clears the contents of the whole selection. A failure from the document
                // is reported through ErrorRaised with its message instead of escaping the key
                // handler.
                try
                {
                    _document.ClearRange(_sheet, _sheet.Selection, ClearMode.Contents);
                }
                catch (Exception ex) { ErrorRaised?.Invoke(this, ex.Message); }
                break;
            case Key.Back:
                if (ctrl || alt) { handled = false; break; }
                // Backspace opens a replacing edit that starts empty.
                BeginEdit(EditStart.Replace, "");
                break;
            case Key.Escape:
                // Escape first dismisses the copy marquee. If no marquee is shown, the key is
                // passed on.
                if (_marqueeRange is not null)
                {
                    SetCopyMarquee(null, null);
                    break;
                }
                handled = false;
                break;
            case Key.Space:
                if (extend && !ctrl)
                {
                    // Shift+Space → the complete rows of the active block.
                    SelectRows(_sheet.Selection.Row1, _sheet.Selection.Row2);
                    break;
                }
                if (ctrl && !extend)
                {
                    // Ctrl+Space → complete columns.
                    SelectColumns(_sheet.Selection.Col1, _sheet.Selection.Col2);
                    break;
                }
                handled = false;
                break;
            case Key.A:
                // Ctrl+A counts only without Shift and Alt.
                if (ctrl && !extend && !alt)
                {
                    SelectAllSmart();
                    break;
                }
                handled = false;
                break;
            default:
                handled = false;
                break;
        }
        // Handled is only ever set to true here, never cleared, so an earlier handler's choice
        // survives.
        if (handled) e.Handled = true;
    }

    protected override void OnTextInput(TextInputEventArgs e)
    {
        base.OnTextInput(e);
        // Typing on a selected cell opens a replacing edit with the typed text as its first
        // content, so the old value is overwritten.
        if (e.Handled || _isEditing || _sheet is null || _document is null) return;
        if (e.Source is TextBox) return; // inline editor owns literal typing
        var committed = e.Text;
        // Empty text, and text whose first character is a control character, does not open the
        // editor.
        if (string.IsNullOrEmpty(committed) || char.IsControl(committed[0])) return;
        BeginEdit(EditStart.Replace, committed);
        e.Handled = true;
    }

    /// <summary>
    /// When the column lies inside a whole-column selection, every selected column is fitted. For
    /// example, with C:E fully selected, fitting at D fits C, D and E; otherwise only the given
    /// column is fitted.
    /// </summary>
    private void AutoFitColumnsAt(int col)
    {
        var sel = _sheet!.Selection;
        if (sel.IsFullColumns && col >= sel.Col1 && col <= sel.Col2)
            AutoFitColumns(sel.Col1, sel.Col2);
        else
            AutoFitColumns(col, col);
    }

    /// <summary>
    /// Uses the same rule for rows: a row inside a whole-row selection fits all selected rows, and
    /// otherwise only that row.
    /// </summary>
    private void AutoFitRowsAt(int row)
    {
        var sel = _sheet!.Selection;
        if (sel.IsFullRows && row >= sel.Row1 && row <= sel.Row2)
            AutoFitRows(sel.Row1, sel.Row2);
        else
            AutoFitRows(row, row);
    }

    /// <summary>Excel-like AutoFit on a range of columns: width of the widest non-wrapped
    /// value. Cells in multi-column merges and wrapped cells are left out.</summary>
    public void AutoFitColumns(int c1, int c2)
    {
        // Does nothing without a sheet, a document, or any used range.
        if (_sheet is null || _document is null) return;
        var used = _sheet.UsedBounds;
        if (used is null) return;
        // Columns right of the used range hold no content, so the range is clamped there. The loop
        // also stops after 2000 columns.
        c2 = Math.Min(c2, used.Value.Col2);
        var widths = new List<(int, double)>();
        for (int c = c1; c <= c2 && c - c1 < 2000; c++)
        {
            double w = 0;
            // Only cells that have contents are visited, in rows 1 through the last used row.
            foreach (var cell in _sheet.Worksheet.Range(1, c, used.Value.Row2, c).CellsUsed(XLCellsUsedOptions.Contents))
            {
                int row = cell.Address.RowNumber;
                // Cells in merges spanning several columns are skipped, as are empty and wrapped
                // cells, because their width does not depend on one column.
                if (_sheet.GetMergeAt(row, c) is { } mg && mg.ColCount > 1) continue;
                var v = _sheet.GetVisual(row, c);
                if (v.IsEmpty || v.Wrap) continue;
                string text = DisplayText(v, row, c);
                // The required width is the measured single-line text plus 8 px padding plus 9 px
                // per indent level. For example, 50 px of text with indent 2 needs 50 + 8 + 18 =
                // 76 px.
                double need = MeasureCellText(v, text.Replace('\n', ' '), 0) + 8 + v.Indent * 9;
                if (need > w) w = need;
            }
            // Columns with no measurable cell get no entry, so their width stays unchanged. Other
            // widths are rounded up and capped at MaxColumnWidthPx.
            if (w > 0) widths.Add((c, Math.Min(Math.Ceiling(w), SheetLayout.MaxColumnWidthPx)));
        }
        // All new widths are written in a single SetColumnWidths call with a label string.
        if (widths.Count > 0)
            _document.SetColumnWidths(_sheet, widths, "Spaltenbreite anpassen");
    }

    /// <summary>Excel-like AutoFit for rows. Wrapped cells measured at their width.</summary>
    public void AutoFitRows(int r1, int r2)
    {
        // Unlike the column version, this runs even when the sheet has no used range; such rows
        // simply get the default height.
        if (_sheet is null || _document is null) return;
        var used = _sheet.UsedBounds;
        var heights = new List<(int, double)>();
        // The range is capped at 5000 rows per call.
        for (int r = r1; r <= r2 && r - r1 < 5000; r++)
        {
            double h = 0;
            // Rows below the used range are not scanned, so they keep h = 0 and fall back to the
            // default height.
            if (used is not null && r <= used.Value.Row2)
                foreach (var cell in _sheet.Worksheet.Range(r, 1, r, used.Value.Col2)
                    .CellsUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats))
                {
                    // Cells with normal formats count as well as cells with contents, so an empty
                    // cell with a larger font can still raise the row.
                    int col = cell.Address.ColumnNumber;
                    // Cells in merges spanning several rows are skipped, because their height is
                    // shared between rows.
                    if (_sheet.GetMergeAt(r, col) is { } mg && mg.RowCount > 1) continue;
                    var v = _sheet.GetVisual(r, col);
                    double width = _sheet.Layout.GetColumnWidth(col);
                    // A merge within one row is measured across the summed width of all its
                    // columns.
                    if (_sheet.GetMergeAt(r, col) is { } mc)
                    {
                        width = 0;
                        for (int c = mc.Col1; c <= mc.Col2; c++) width += _sheet.Layout.GetColumnWidth(c);
                    }
                    string text = DisplayText(v, r, col);
                    // Wrapped text is laid out at the column width minus 6 px, with a minimum of
                    // 10. Unwrapped cells measure the sample "Xg", so only the font's line height
                    // matters and not the content. 4 px of padding is added.
                    double need = MeasureCellTextHeight(v, v.Wrap ? text : "Xg", v.Wrap ? Math.Max(10, width - 6) : 0) + 4;
                    if (need > h) h = need;
                }
            if (h <= 0) h = _sheet.Layout.DefaultRowHeight;
            // Every row in the range gets an entry, so rows without content are reset to the
            // default height, capped at MaxRowHeightPx.
            heights.Add((r, Math.Min(Math.Ceiling(h), SheetLayout.MaxRowHeightPx)));
        }
        if (heights.Count > 0)
            _document.SetRowHeights(_sheet, heights, "Zeilenhöhe anpassen");
    }

    /// <summary>Calibri → fallback font family (the core face); other names pass through.</summary>
    public static string MapFontName(string? name)
    {
        // Blank names and Calibri, or names starting with "Calibri ", map to the fallback alone.
        // Any other name gets the fallback appended as a second family, so "Arial" becomes "Arial,
        // " followed by the fallback.
        if (string.IsNullOrWhiteSpace(name)) return FontFallback;
        if (name.Equals("Calibri", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("Calibri ", StringComparison.OrdinalIgnoreCase))
            return FontFallback;
        return name + ", " + FontFallback;
    }

    private void ClearTextCache()
    {
        _textCache.Clear();
        _headerTextCache.Clear();
        // Cached pictures are disposed before the dictionary is emptied. Entries may be null,
        // hence the conditional call.
        foreach (var pic in _pictureCache.Values) pic?.Dispose();
        _pictureCache.Clear();
        _hashWidths.Clear();
    }

    // -------------------------------------------------------------------
    //  Rendering
    // -------------------------------------------------------------------
    internal void Render(DrawingContext dc, Size size)
    {
        var theme = _theme;
        // The background is filled before the null checks, so an empty view still paints cleanly.
        dc.FillRectangle(theme.Brush(theme.Background), new Rect(size));
        if (_sheet is null || _document is null) return;
        // The text cache is bounded by clearing it completely once it passes 25000 entries.
        if (_textCache.Count > 25000) _textCache.Clear();

        int frozenColSegs = _frozenColSegs;
        int frozenRowSegs = _frozenRowSegs;
        int colCount = _cols.Count;
        int rowCount = _rows.Count;
        double width = size.Width;
        double height = size.Height;

        // The scrollable pane is drawn first and the frozen panes after it, so frozen panes paint
        // over it. Each pane clip starts after the row-header width or column-header height. For
        // example, with a 40 px row header and frozen columns ending at 140, the frozen-column
        // pane spans x 40 to 140.
        try
        {
            // Scrollable quadrant (everything right/below the frozen panes).
            DrawRegion(dc, frozenColSegs, colCount, frozenRowSegs, rowCount, frozenC: false, frozenR: false,
                new Rect(_frozenColsEnd, _frozenRowsEnd,
                    Math.Max(0, width - _frozenColsEnd), Math.Max(0, height - _frozenRowsEnd)));
            if (frozenColSegs > 0)
                DrawRegion(dc, 0, frozenColSegs, frozenRowSegs, rowCount, frozenC: true, frozenR: false,
                    new Rect(_rowHeaderW, _frozenRowsEnd,
                        Math.Max(0, _frozenColsEnd - _rowHeaderW), Math.Max(0, height - _frozenRowsEnd)));
            if (frozenRowSegs > 0)
                DrawRegion(dc, frozenColSegs, colCount, 0, frozenRowSegs, frozenC: false, frozenR: true,
                    new Rect(_frozenColsEnd, _colHeaderH,
                        Math.Max(0, width - _frozenColsEnd), Math.Max(0, _frozenRowsEnd - _colHeaderH)));
            if (frozenColSegs > 0 && frozenRowSegs > 0)
                DrawRegion(dc, 0, frozenColSegs, 0, frozenRowSegs, frozenC: true, frozenR: true,
                    new Rect(_rowHeaderW, _colHeaderH,
                        Math.Max(0, _frozenColsEnd - _rowHeaderW), Math.Max(0, _frozenRowsEnd - _colHeaderH)));
        }
        catch (Exception) { /* never let a render error kill the app */ }

        // The overlays run outside the try block, so headers, frozen lines and feedback still
        // appear if a pane fails to draw.
        DrawMarquee(dc, size);
        DrawHeaders(dc, size);
        DrawFrozenLines(dc, size);
        DrawTouchHandle(dc);
        DrawDragFeedback(dc, size);
        DrawCommentBubble(dc, size);
    }

    private void DrawRegion(DrawingContext dc, int ci0, int ci1, int ri0, int ri1,
        bool frozenC, bool frozenR, Rect clip)
    {
        // ci0..ci1 and ri0..ri1 are half-open index ranges into the _cols and _rows segment lists,
        // not sheet row or column numbers.
        if (ci1 <= ci0 || ri1 <= ri0 || clip.Width <= 0 || clip.Height <= 0) return;
        var sheet = _sheet!;
        var theme = _theme;
        using (dc.PushClip(clip))
        {
            // Visible range (for merges).
            int r0 = _rows[ri0].Index, r1 = _rows[ri1 - 1].Index;
            int c0 = _cols[ci0].Index, c1 = _cols[ci1 - 1].Index;
            var range = new CellRange(r0, c0, r1, c1);
            List<CellRange>? merges = null;
            foreach (var m in sheet.Merges)
                if (m.Intersects(range)) (merges ??= new()).Add(m);

            // Gridlines (faint, done first so fills/borders draw over them).
            if (_showGridLines)
            {
                // Each gridline is a 1 px strip on the last pixel of a segment, at End - 1.
                var gl = theme.Brush(theme.GridLine);
                for (int c = ci0; c < ci1; c++)
                    dc.FillRectangle(gl, new Rect(_cols[c].End - 1, clip.Top, 1, clip.Height));
                for (int ri = ri0; ri < ri1; ri++)
                    dc.FillRectangle(gl, new Rect(clip.Left, _rows[ri].End - 1, clip.Width, 1));
            }

            // Cell fills.
            for (int ri = ri0; ri < ri1; ri++)
            {
                // Fills extend one pixel up and left, so they cover the neighbour's gridline as
                // well as their own, and filled cells show no grid. Cells inside merges are
                // skipped and painted once per merge below.
                var seg = _rows[ri];
                for (int ci = ci0; ci < ci1; ci++)
                {
                    var cseg = _cols[ci];
                    if (merges is not null && InMerges(merges, seg.Index, cseg.Index)) continue;
                    var v = sheet.GetVisual(seg.Index, cseg.Index);
                    if (v.FillArgb is { } fill)
                        dc.FillRectangle(theme.Brush(fill),
                            new Rect(cseg.Start - 1, seg.Start - 1, cseg.Size + 1, seg.Size + 1));
                }
            }
            // A merge takes its fill from its top-left cell. Without a fill, its inside is painted
            // with the background, inset by 1 px, to erase the interior gridlines while keeping
            // its outline.
            if (merges is not null)
                foreach (var m in merges)
                {
                    var r = MergeRect(m, frozenC, frozenR);
                    var top = sheet.GetVisual(m.Row1, m.Col1);
                    if (top.FillArgb is { } fill)
                        dc.FillRectangle(theme.Brush(fill),
                            new Rect(r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1));
                    else
                        dc.FillRectangle(theme.Brush(theme.Background),
                            new Rect(r.X, r.Y, Math.Max(0, r.Width - 1), Math.Max(0, r.Height - 1)));
                }

            // Text (with wrap / rotation / overflow across empty neighbours).
            for (int ri = ri0; ri < ri1; ri++)
            {
                var seg = _rows[ri];
                for (int ci = ci0; ci < ci1; ci++)
                {
                    var cseg = _cols[ci];
                    if (merges is not null && InMerges(merges, seg.Index, cseg.Index)) continue;
                    var v = sheet.GetVisual(seg.Index, cseg.Index);
                    // The segment index is passed on so DrawCellText can let text overflow into
                    // neighbouring segments of this pane.
                    string text = DisplayText(v, seg.Index, cseg.Index);
                    if (text.Length == 0) continue;
                    DrawCellText(dc, v, text, new Rect(cseg.Start, seg.Start, cseg.Size, seg.Size),
                        seg.Index, ci, ci0, ci1, merges);
                }
            }
            // Merged-cell text.
            if (merges is not null)
                foreach (var m in merges)
                {
                    // Merged text uses segment index -1, which turns overflow off, and is laid out
                    // in the full merge rectangle, which the pane clip trims.
                    var v = sheet.GetVisual(m.Row1, m.Col1);
                    string text = DisplayText(v, m.Row1, m.Col1);
                    if (text.Length > 0)
                        DrawCellText(dc, v, text, MergeRect(m, frozenC, frozenR), m.Row1, -1, ci0, ci1, null);
                }

            // Borders and comment dots (on top of fills and text).
            for (int ri = ri0; ri < ri1; ri++)
            {
                var seg = _rows[ri];
                for (int ci = ci0; ci < ci1; ci++)
                {
                    var cseg = _cols[ci];
                    // Merged cells are not skipped here. Each one draws only the border edges that
                    // lie on the merge's outer boundary, so no borders appear inside a merge.
                    var v = sheet.GetVisual(seg.Index, cseg.Index);
                    if (!v.HasBorders && !v.HasComment) continue;
                    var cell = new Rect(cseg.Start, seg.Start, cseg.Size, seg.Size);
                    var m = merges is null ? null : FindMerge(merges, seg.Index, cseg.Index);
                    if (v.HasBorders)
                    {
                        bool showLeft = m is null || cseg.Index == m.Value.Col1;
                        bool showTop = m is null || seg.Index == m.Value.Row1;
                        bool showRight = m is null || cseg.Index == m.Value.Col2;
                        bool showBottom = m is null || seg.Index == m.Value.Row2;
                        DrawBorders(dc, v, cell, showLeft, showTop, showRight, showBottom);
                    }
                    if (v.HasComment)
                    {
                        // The comment marker is a triangle in the top-right corner with side
                        // max(5, 7 × zoom). Zoom 1.5 gives 10.5 px, and zoom 0.5 gives 5 px.
                        double s = Math.Max(5, 7 * Zoom);
                        var geo = new StreamGeometry();
                        using (var gc = geo.Open())
                        {
                            gc.BeginFigure(new Point(cell.Right - 1 - s, cell.Top), true);
                            gc.LineTo(new Point(cell.Right - 1, cell.Top));
                            gc.LineTo(new Point(cell.Right - 1, cell.Top + s));
                            gc.EndFigure(true);
                        }
                        dc.DrawGeometry(theme.Brush(theme.CommentMarker), null, geo);
                    }
                }
            }

            // Pictures, reference highlights and the selection are painted last, inside the pane
            // clip, so they sit above all cell content.
            DrawPictures(dc, clip, frozenC, frozenR);
            DrawReferenceHighlights(dc, ci0, ci1, ri0, ri1, clip);
            DrawSelection(dc, ci0, ci1, ri0, ri1, clip);
        }
    }

    /// <summary>
    /// Uses a linear scan, which is adequate because the list holds only the merges touching the
    /// visible range.
    /// </summary>
    private static bool InMerges(List<CellRange> merges, int row, int col)
    {
        for (int i = 0; i < merges.Count; i++)
            if (merges[i].Contains(row, col)) return true;
        return false;
    }

    private static CellRange? FindMerge(List<CellRange> merges, int row, int col)
    {
        for (int i = 0; i < merges.Count; i++)
            if (merges[i].Contains(row, col)) return merges[i];
        return null;
    }

    private Rect MergeRect(CellRange m, bool frozenC, bool frozenR)
    {
        // The position comes from the merge's first row and column in the given pane's
        // coordinates. The size is the sum of its rows and columns, and summing stops once either
        // total passes 30000 px.
        double x = ColX(m.Col1, frozenC);
        double y = RowY(m.Row1, frozenR);
        double w = 0, h = 0;
        for (int c = m.Col1; c <= m.Col2 && w < 30000; c++) w += ColWidthPx(c);
        for (int r = m.Row1; r <= m.Row2 && h < 30000; r++) h += RowHeightPx(r);
        return new Rect(x, y, w, h);
    }

    /// <summary>Display text, honouring the View ▸ Formulas toggle.</summary>
    private string DisplayText(CellVisual v, int row, int col)
    {
        // With the formulas toggle on, formula cells show their edit text instead of their
        // computed value.
        if (_showFormulas && v.HasFormula && _document is not null && _sheet is not null)
            return _document.GetEditText(_sheet, row, col);
        return v.Text;
    }

    /// <summary>Paints one cell's text with alignment / wrap / rotation / overflow.</summary>
    private void DrawCellText(DrawingContext dc, CellVisual v, string text, Rect cell, int row,
        int segIndex, int ci0, int ci1, List<CellRange>? merges)
    {
        const double pad = 3;
        double zoom = Zoom;
        const double indentPx = 9;
        // Padding scales with zoom but never drops below 2 px. Zoom 1 gives 3 px, and zoom 0.5
        // gives round(1.5) = 2 px.
        double padPx = Math.Max(2, Math.Round(pad * zoom));
        var fill = ResolveForeground(v);
        // Wrapping applies only to unrotated text.
        bool wrap = v.Wrap && v.Rotation == 0;
        // Unwrapped text becomes one line, and "\r\n" is replaced first so each pair becomes a
        // single space.
        if (!wrap && text.IndexOfAny(LineBreaks) >= 0)
            text = text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');
        double maxText = Math.Max(1, cell.Width - 2 * padPx);

        // Rotated text is handed off whole and gets no number hashing and no overflow.
        if (v.Rotation != 0)
        {
            DrawRotatedText(dc, v, text, cell, fill);
            return;
        }

        var ft = GetText(v, text, fill, wrap ? maxText : 0);
        var halign = v.EffectiveHorizontal;
        double textW = ft.WidthIncludingTrailingWhitespace;

        // Excel renders "########" for number cells that are overflowing.
        if (v.IsNumber && !wrap && !_showFormulas && textW > maxText + 0.5)
        {
            // A number wider than the cell, beyond a 0.5 px tolerance, becomes as many '#' as fit,
            // centred. For example, 60 px of space with a 7 px hash width gives 8 hashes.
            int n = Math.Max(1, (int)(maxText / Math.Max(1, HashWidth(v, fill))));
            ft = CreateText(v, new string('#', n), fill, 0, null);
            textW = ft.WidthIncludingTrailingWhitespace;
            halign = HAlign.Center;
        }

        // Overflow into empty neighbours (single lines only).
        var visible = cell;
        // Only single-line text may overflow, and only if it is not a number, an error or
        // Fill-aligned, and the cell is not drawn as a merge.
        if (segIndex >= 0 && !wrap && !v.IsNumber && !v.IsError
            && v.Horizontal != HAlign.Fill && textW > maxText && _sheet is not null)
        {
            // need is the extra width the text requires. For example, 150 px of text in a 64 px
            // cell with 3 px padding needs 150 + 6 − 64 = 92 px, which centred text splits as 46
            // px per side.
            double need = textW + 2 * padPx - cell.Width;
            if (halign == HAlign.Left || halign == HAlign.Center)
            {
                double want = halign == HAlign.Center ? need / 2 : need;
                double grown = 0;
                for (int c = segIndex + 1; c < ci1 && grown < want; c++)
                {
                    var s = _cols[c];
                    // Growth stops at the first neighbour with content or inside a merge, and at
                    // the edge of this pane's segments.
                    if (_sheet.HasContent(row, s.Index) || (merges is not null && InMerges(merges, row, s.Index)))
                        break;
                    PaintOverflowPatch(dc, row, s, cell, rightSide: true);
                    visible = visible.Union(new Rect(s.Start, cell.Top, s.Size, cell.Height));
                    grown += s.Size;
                }
            }
            if (halign == HAlign.Right || halign == HAlign.Center)
            {
                double want = halign == HAlign.Center ? need / 2 : need;
                double grown = 0;
                for (int c = segIndex - 1; c >= ci0 && grown < want; c--)
                {
                    var s = _cols[c];
                    if (_sheet.HasContent(row, s.Index) || (merges is not null && InMerges(merges, row, s.Index)))
                        break;
                    PaintOverflowPatch(dc, row, s, cell, rightSide: false);
                    visible = visible.Union(new Rect(s.Start, cell.Top, s.Size, cell.Height));
                    grown += s.Size;
                }
            }
        }

        // Wrapped text starts at the left padding. Centred text ignores indent, and right-aligned
        // text takes its indent from the right edge; indent 2 at zoom 1 shifts it by 18 px.
        double x;
        if (wrap)
            x = cell.Left + padPx;
        else
        {
            double indent = v.Indent * indentPx * zoom;
            x = halign switch
            {
                HAlign.Center => cell.Left + (cell.Width - textW) / 2,
                HAlign.Right => cell.Right - padPx - textW - indent,
                _ => cell.Left + padPx + indent
            };
        }
        double lineH = ft.Height;
        // The default, bottom alignment leaves a gap of max(1, round(2 × zoom)) px above the
        // bottom edge.
        double y = v.Vertical switch
        {
            VAlign.Top => cell.Top + Math.Max(1, Math.Round(zoom)),
            VAlign.Center => cell.Top + (cell.Height - lineH) / 2,
            _ => cell.Bottom - lineH - Math.Max(1, Math.Round(2 * zoom))
        };
        // When wrapped text is taller than the cell, it is pinned to the top so the first line
        // stays visible.
        if (wrap && lineH > cell.Height) y = cell.Top + 1;   // keep the first line visible

        // Clip to what is actually visible (cell grown over empty neighbours).
        if (x < visible.Left + 1 || x + textW > visible.Right - 1 || y < visible.Top || y + lineH > visible.Bottom)
        {
            using (dc.PushClip(new Rect(visible.X, visible.Y,
                Math.Max(0, visible.Width - 1), Math.Max(0, visible.Height - 1))))
                dc.DrawText(ft, new Point(Math.Round(x), Math.Round(y)));
        }
        else
            dc.DrawText(ft, new Point(Math.Round(x), Math.Round(y)));
    }
}

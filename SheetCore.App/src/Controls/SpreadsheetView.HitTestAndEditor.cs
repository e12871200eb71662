/*
 * Maps between sheet cells and screen positions using the rendered segment lists `_cols` and
 * `_rows`, and runs the in-place cell editor. HitTest checks in order the header corner, the touch
 * handle, header borders, headers, the fill handle and finally the plain cell. ColumnAt and RowAt
 * search the frozen and the scrolling segments separately. BeginEdit styles and places a TextBox
 * over the cell, and text typed there or in an attached formula bar is copied to the other box,
 * with `_syncingText` suppressing the echo. CommitEdit validates and writes the input and
 * CancelEdit discards it, and both close through EndEditUi, which hides the editor and raises
 * EditStateChanged.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using SheetCore.Core;

namespace SheetCore.App.Controls;

public sealed partial class SpreadsheetView : Grid
{
    /// <summary>
    /// Returns the screen rectangle of a cell, widened to the whole merged range when the cell is
    /// part of a merge. The width and height loops stop once 20000 px are exceeded, so a huge merge
    /// does not walk every column. Example: a merge over columns 2 to 4 with widths 64, 64 and 80
    /// gives w = 208.
    /// </summary>
    private Rect? CellRectOnScreen(int row, int col)
    {
        if (_sheet == null) return null;
        var merge = _sheet.GetMergeAt(row, col);
        var range = merge ?? CellRange.Single(row, col);
        // Tells ColX and RowY whether the range starts inside the frozen columns or rows.
        bool frozenCol = range.Col1 <= _sheet.FrozenColumns;
        bool frozenRow = range.Row1 <= _sheet.FrozenRows;
        int ci = FindSeg(_cols, range.Col1), ri = FindSeg(_rows, range.Row1);
        // A plain cell whose segment is not rendered has no rectangle. A merge is still measured
        // even when its top-left segment is missing from the window.
        if ((ci < 0 || ri < 0) && merge == null) return null;

        double x = ColX(range.Col1, frozenCol), y = RowY(range.Row1, frozenRow);
        double w = 0, h = 0;
        for (int c = range.Col1; c <= range.Col2 && w < 20000; c++) w += ColWidthPx(c);
        for (int r = range.Row1; r <= range.Row2 && h < 20000; r++) h += RowHeightPx(r);
        // Zero size comes from hidden columns or rows; callers such as PositionEditor then treat
        // the cell as off-screen.
        if (w <= 0 || h <= 0) return null;
        return new Rect(x, y, w, h);
    }

    /// <summary>
    /// Uses the active cell, so a merged active cell yields the rectangle of the whole merge.
    /// </summary>
    public Rect? ActiveCellRect() => _sheet == null ? null : CellRectOnScreen(_sheet.ActiveCell.Row, _sheet.ActiveCell.Col);

    /// <summary>Index der Segment-Position für eine Zeile/Spalte (-1 wenn nicht im gerenderten Fenster).</summary>
    private static int FindSeg(List<Seg> segs, int index)
    {
        // Linear search over the rendered window; -1 means the row or column is not rendered.
        for (int i = 0; i < segs.Count; i++)
            if (segs[i].Index == index) return i;
        return -1;
    }

    // ------------------------------------------------------------------ Trefferprüfung

    private double BorderGrip => _touchMode ? 9 : 4;

    public GridHit HitTest(Point p)
    {
        if (_sheet == null) return new GridHit(GridHitKind.None, 0, 0);
        // The top-left square where the row header and the column header overlap.
        if (p.X < _rowHeaderW && p.Y < _colHeaderH) return new GridHit(GridHitKind.Corner, 0, 0);

        // Touch: Griff am Ende der aktuellen Auswahl.
        if (_touchMode)
        {
            var th = TouchHandleCenter();
            // The touch handle wins over every other target within a 24 px radius and reports the
            // selection's far corner (Row2, Col2).
            if (th.HasValue && Distance(th.Value, p) <= 24)
                return new GridHit(GridHitKind.TouchHandle, _sheet.Selection.Row2, _sheet.Selection.Col2);
        }

        if (p.Y < _colHeaderH)
        {
            // Picks the nearest column border within the grip distance; when two borders are in
            // range, the closer one wins.
            int bestSeg = -1; double best = double.MaxValue;
            for (int i = 0; i < _cols.Count; i++)
            {
                var s = _cols[i];
                double d = Math.Abs(p.X - s.End);
                if (d <= BorderGrip && d < best)
                    if (i < _frozenColSegs ? true : s.End > _frozenColsEnd) { bestSeg = i; best = d; }
            }
            if (bestSeg >= 0) return new GridHit(GridHitKind.ColumnBorder, 0, _cols[bestSeg].Index);
            return new GridHit(GridHitKind.ColumnHeader, 0, ColumnAt(p.X));
        }

        if (p.X < _rowHeaderW)
        {
            int bestSeg = -1; double best = double.MaxValue;
            // Row borders use a narrower band than column borders: Min(4, 3) = 3 px with the mouse
            // and Min(9, 8) = 8 px on touch.
            double grip = Math.Min(BorderGrip, _touchMode ? 8 : 3);
            for (int i = 0; i < _rows.Count; i++)
            {
                var s = _rows[i];
                double d = Math.Abs(p.Y - s.End);
                if (d <= grip && d < best)
                    if (i < _frozenRowSegs ? true : s.End > _frozenRowsEnd) { bestSeg = i; best = d; }
            }
            if (bestSeg >= 0) return new GridHit(GridHitKind.RowBorder, _rows[bestSeg].Index, 0);
            return new GridHit(GridHitKind.RowHeader, RowAt(p.Y), 0);
        }

        int row = RowAt(p.Y), col = ColumnAt(p.X);
        // The fill handle is only hit-tested with the mouse; touch uses the touch handle instead.
        // It is checked before the plain cell so that it takes priority over it.
        if (!_touchMode && FillHandleRect() is { } hr && hr.Contains(p))
            return new GridHit(GridHitKind.FillHandle, row, col); // Maus-Autofill

        return new GridHit(GridHitKind.Cell, row, col);
    }

    /// <summary>Bildschirmposition eines Touchgriffs: sichtbare Ecke der aktuellen Auswahl.</summary>
    private Point? TouchHandleCenter()
    {
        // No handle while editing or when the whole sheet is selected. For whole-row selections
        // the handle sits in the row header at the bottom edge of Row2, and for whole-column
        // selections it sits in the column header at the right edge of Col2.
        if (_sheet == null || _isEditing) return null;
        var sel = _sheet.Selection;
        if (sel.IsFullSheet) return null;
        int ci = sel.IsFullRows ? -1 : FindSeg(_cols, sel.Col2);
        int ri = sel.IsFullColumns ? -1 : FindSeg(_rows, sel.Row2);
        if (sel.IsFullRows && ri >= 0) return new Point(_rowHeaderW / 2, _rows[ri].End);
        if (sel.IsFullColumns && ci >= 0) return new Point(_cols[ci].End, _colHeaderH / 2);
        if (ci < 0 || ri < 0) return null;
        var p = new Point(_cols[ci].End, _rows[ri].End);
        // A corner that lies beyond the visible view area gives no handle.
        return p.X <= ViewWidth && p.Y <= ViewHeight ? p : null;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// <summary>
    /// A point inside the frozen band searches only the first `_frozenColSegs` segments, and any
    /// other point searches only the scrolling ones. The fallbacks cover gaps: left of the header
    /// gives the first rendered column (at least 1), a gap in the frozen band gives the last frozen
    /// column or LeftColumn, and a point past the end gives the last column or the next one.
    /// Example: last segment index 30 ending at 980 and x = 1000 gives 31, clamped to A1.MaxCols.
    /// </summary>
    private int ColumnAt(double x)
    {
        // With no sheet or nothing rendered, the first column is assumed.
        if (_sheet == null || _cols.Count == 0) return 1;
        if (x >= _rowHeaderW && x < _frozenColsEnd)
        { for (int i = 0; i < _frozenColSegs; i++) if (x >= _cols[i].Start && x < _cols[i].End) return _cols[i].Index; }
        else
        { for (int i = _frozenColSegs; i < _cols.Count; i++) if (x >= _cols[i].Start && x < _cols[i].End) return _cols[i].Index; }
        if (x < _rowHeaderW) return Math.Max(1, _cols[0].Index);
        if (x < _frozenColsEnd && _frozenColSegs > 0) return _cols[_frozenColSegs - 1].Index;
        if (x < _frozenColsEnd) return _sheet.LeftColumn;
        var last = _cols[^1];
        return Math.Min(A1.MaxCols, last.Index + (x >= last.End ? 1 : 0));
    }

    /// <summary>
    /// Vertical counterpart of ColumnAt, falling back to TopRow and clamping to A1.MaxRows.
    /// </summary>
    private int RowAt(double y)
    {
        if (_sheet == null || _rows.Count == 0) return 1;
        if (y >= _colHeaderH && y < _frozenRowsEnd)
        { for (int i = 0; i < _frozenRowSegs; i++) if (y >= _rows[i].Start && y < _rows[i].End) return _rows[i].Index; }
        else
        { for (int i = _frozenRowSegs; i < _rows.Count; i++) if (y >= _rows[i].Start && y < _rows[i].End) return _rows[i].Index; }
        if (y < _colHeaderH) return Math.Max(1, _rows[0].Index);
        if (y < _frozenRowsEnd && _frozenRowSegs > 0) return _rows[_frozenRowSegs - 1].Index;
        if (y < _frozenRowsEnd) return _sheet.TopRow;
        var last = _rows[^1];
        return Math.Min(A1.MaxRows, last.Index + (y >= last.End ? 1 : 0));
    }

    /// <summary>
    /// A 10×10 square centred one pixel inside the bottom-right corner of the selection. Example:
    /// column end 300 and row end 200 give Rect(294, 194, 10, 10). There is no handle while
    /// editing, for whole-row or whole-column selections, or when the corner is not rendered.
    /// </summary>
    private Rect? FillHandleRect()
    {
        if (_sheet == null || _isEditing) return null;
        var sel = _sheet.Selection;
        if (sel.IsFullRows || sel.IsFullColumns) return null;
        int ci = FindSeg(_cols, sel.Col2), ri = FindSeg(_rows, sel.Row2);
        if (ci < 0 || ri < 0) return null;
        double hx = _cols[ci].End - 1, hy = _rows[ri].End - 1;
        return new Rect(hx - 5, hy - 5, 10, 10);
    }

    /// <summary>
    /// Ungefähres Bildschirmrechteck eines Bereichs; Teile außerhalb des gerenderten Fensters
    /// reichen knapp über den sichtbaren Rand hinaus.
    /// </summary>
    private Rect? RangeRectApprox(CellRange range)
    {
        // A range that ends before the first rendered index, or starts more than one past the
        // last, gives null. Edges outside the window are pushed 4 px past the header or the view
        // edge, so no border line is drawn there. Example: a range starting above the first
        // rendered row gets y1 = `_colHeaderH` − 4.
        if (_cols.Count == 0 || _rows.Count == 0) return null;
        int firstCol = _cols[0].Index, lastCol = _cols[^1].Index;
        int firstRow = _rows[0].Index, lastRow = _rows[^1].Index;
        if (range.Col2 < firstCol || range.Row2 < firstRow) return null;
        if (range.Col1 > lastCol + 1 || range.Row1 > lastRow + 1) return null;
        double x1 = range.Col1 < firstCol ? _rowHeaderW - 4 : StartOfFirstSegAtOrAfter(_cols, range.Col1);
        double x2 = range.Col2 > lastCol ? ViewWidth + 4 : EndOfLastSegAtOrBefore(_cols, range.Col2);
        double y1 = range.Row1 < firstRow ? _colHeaderH - 4 : StartOfFirstSegAtOrAfter(_rows, range.Row1);
        double y2 = range.Row2 > lastRow ? ViewHeight + 4 : EndOfLastSegAtOrBefore(_rows, range.Row2);
        if (x2 <= x1 || y2 <= y1) return null;
        return new Rect(x1, y1, x2 - x1, y2 - y1);
    }

    private static double StartOfFirstSegAtOrAfter(List<Seg> segs, int index)
    {
        // With no segment at or after the index, the range collapses onto the right or bottom end
        // of the window.
        foreach (var s in segs) if (s.Index >= index) return s.Start;
        return segs[^1].End;
    }

    private static double EndOfLastSegAtOrBefore(List<Seg> segs, int index)
    {
        // With no segment at or before the index, the left or top start of the window is used.
        for (int i = segs.Count - 1; i >= 0; i--) if (segs[i].Index <= index) return segs[i].End;
        return segs[0].Start;
    }

    // ------------------------------------------------------------------ Editieren

    public event EventHandler? EditStateChanged;
    public bool IsEditing => _isEditing;
    /// <summary>Eingabemodus: die Bearbeitung wurde durch Tippen gestartet und ersetzt den Zellinhalt.</summary>
    public bool IsEnterMode => _enterMode;
    /// <summary>
    /// When a merged cell is edited, this holds the merge's top-left cell rather than the clicked
    /// cell.
    /// </summary>
    public CellPos EditCell => _editCell;

    /// <summary>
    /// The formula bar while it holds keyboard focus, otherwise the in-cell editor. Commit errors
    /// and inserted text go to this box.
    /// </summary>
    private TextBox ActiveBox => _formulaBar is { IsKeyboardFocusWithin: true } ? _formulaBar : _editor;

    /// <summary>
    /// Creates the hidden editor and the autocomplete popup on `_overlay`, then sets up input
    /// through InitInput. Keys are caught in the tunnel phase so that HandleEditorKey sees them
    /// before the TextBox handles them.
    /// </summary>
    private void InitEditor()
    {
        _editor = new TextBox
        {
            IsVisible = false, AcceptsReturn = false, AcceptsTab = false,
            TextWrapping = TextWrapping.NoWrap, MinWidth = 8, MinHeight = 0,
            BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(0),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        _editor.Classes.Add("cell");
        _editor.AddHandler(InputElement.KeyDownEvent, (_, e) => HandleEditorKey(e, false), RoutingStrategies.Tunnel);
        _editor.TextChanged += OnEditorTextChanged;
        // Moving the caret changes the token being completed, so autocomplete is refreshed on
        // every caret change while editing.
        _editor.PropertyChanged += (_, e) => { if (e.Property == TextBox.CaretIndexProperty && _isEditing) UpdateAutoComplete(); };
        _overlay.Children.Add(_editor);

        _acList = new ListBox { MaxHeight = 240, MinWidth = 200, Focusable = false, FontSize = 13 };
        // Registered with handledEventsToo, so it runs even when the list item has already handled
        // the release. It selects the item under the pointer and accepts it.
        _acList.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (e.Source is Visual v)
            {
                var item = v.FindAncestorOfType<ListBoxItem>(true);
                if (item != null) _acList.SelectedItem = item.DataContext ?? item.Content;
            }
            AcceptAutoComplete();
            e.Handled = true;
        }, RoutingStrategies.Tunnel, true);
        var border = new Border
        {
            Child = _acList, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
            Padding = new Thickness(2), BoxShadow = BoxShadows.Parse("0 6 20 0 #90000000")
        };
        border.Bind(Border.BackgroundProperty, border.GetResourceObservable("Bg1"));
        border.Bind(Border.BorderBrushProperty, border.GetResourceObservable("Accent"));
        // The popup is neither focusable nor light-dismissed, so its list does not pull focus out
        // of the editor; EndEditUi closes it explicitly.
        _acPopup = new Popup { Child = border, Placement = PlacementMode.BottomEdgeAlignedLeft, IsLightDismissEnabled = false, Focusable = false };
        _overlay.Children.Add(_acPopup);
        InitInput();
    }

    /// <summary>
    /// Verbindet eine externe Formelleiste mit dem Zelleditor. Die Texte beider Eingabefelder
    /// werden gegenseitig gespiegelt; ein Fokus in der Leiste startet die Bearbeitung.
    /// </summary>
    public void AttachFormulaBar(TextBox box)
    {
        _formulaBar = box;
        // Focusing the bar starts an edit in FormulaBar mode, which leaves keyboard focus in the
        // bar.
        box.GotFocus += (_, _) =>
        {
            if (!_isEditing && _sheet != null && _document != null) BeginEdit(EditStart.FormulaBar);
        };
        box.TextChanged += (_, _) =>
        {
            // Skipped outside editing and during programmatic copies; otherwise
            // OnEditorTextChanged would copy the text straight back.
            if (!_isEditing || _syncingText) return;
            _syncingText = true; _editor.Text = box.Text; _syncingText = false;
            AfterEditTextChanged();
        };
        box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.CaretIndexProperty && _isEditing && box.IsKeyboardFocusWithin) UpdateAutoComplete();
        };
        // The flag tells HandleEditorKey that the key came from the bar. Outside editing the bar
        // handles keys normally.
        box.AddHandler(InputElement.KeyDownEvent, (_, e) => { if (_isEditing) HandleEditorKey(e, true); }, RoutingStrategies.Tunnel);
    }

    /// <param name="initialText">nur für <see cref="EditStart.Replace"/>: Starttext, der den bisherigen Zellinhalt ersetzt.</param>
    public void BeginEdit(EditStart start, string? initialText = null)
    {
        // A second call while already editing is ignored, so the first edit's state is kept.
        if (_sheet == null || _document == null || _isEditing) return;
        StopKinetic();
        var active = _sheet.ActiveCell;
        var merge = _sheet.GetMergeAt(active.Row, active.Col);
        // A merged cell is always edited at its top-left cell, which stores the content.
        _editCell = merge?.TopLeft ?? active;
        EnsureVisible(_editCell.Row, _editCell.Col);
        var vis = _sheet.GetVisual(_editCell.Row, _editCell.Col);
        // Replace mode starts from the typed text (or an empty string) instead of the stored edit
        // text.
        string text = start == EditStart.Replace ? (initialText ?? "") : _document.GetEditText(_sheet, _editCell.Row, _editCell.Col);

        _isEditing = true; _enterMode = start == EditStart.Replace; _lastRefStart = -1;
        double s = Zoom;
        _editor.FontFamily = new FontFamily(MapFontName(vis.FontName));
        // Converts points to pixels (pt × 96 / 72 × zoom) with a 6 px floor. Example: 11 pt at
        // zoom 1 gives 14.67 px, while at zoom 0.25 it gives 3.67, raised to 6.
        _editor.FontSize = Math.Max(6, vis.FontSizePt * 96.0 / 72.0 * s);
        _editor.FontWeight = vis.Bold ? FontWeight.Bold : FontWeight.Normal;
        _editor.FontStyle = vis.Italic ? FontStyle.Italic : FontStyle.Normal;
        var fg = ResolveForeground(vis);
        var bg = vis.FillArgb is { } argb ? _theme.Brush(argb) : _theme.Brush(_theme.Background);
        _editor.Foreground = fg;
        _editor.Background = bg;
        // The focused and pointer-over theme resources are overridden too, so the editor keeps the
        // cell's colours in every visual state.
        foreach (var key in new[] { "TextControlBackground", "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
            _editor.Resources[key] = bg;
        foreach (var key in new[] { "TextControlForeground", "TextControlForegroundFocused", "TextControlForegroundPointerOver" })
            _editor.Resources[key] = fg;
        var accent = _theme.Brush(_theme.SelectionBorder);
        foreach (var key in new[] { "TextControlBorderBrush", "TextControlBorderBrushFocused", "TextControlBorderBrushPointerOver" })
            _editor.Resources[key] = accent;
        _editor.TextWrapping = vis.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Left padding is Round(3 × zoom) − 2 with a minimum of 1: zoom 1 gives 1 and zoom 2 gives
        // 4.
        _editor.Padding = new Thickness(Math.Max(1, Math.Round(3 * s) - 2), 0, 2, 0);
        _editor.VerticalContentAlignment = vis.Wrap ? VerticalAlignment.Top : VerticalAlignment.Center;

        // Set while both boxes are filled so that their TextChanged handlers neither mirror the
        // text nor run AfterEditTextChanged.
        _syncingText = true;
        _editor.Text = text;
        if (_formulaBar != null && _formulaBar.Text != text) _formulaBar.Text = text;
        _syncingText = false;
        _editor.IsVisible = true;
        PositionEditor();

        // When the edit starts from the formula bar, focus stays there. Otherwise the editor gets
        // focus with the caret at the end and no selection.
        if (start != EditStart.FormulaBar)
        {
            _editor.Focus();
            _editor.CaretIndex = text.Length;
            _editor.SelectionStart = _editor.SelectionEnd = text.Length;
        }

        UpdateReferenceHighlights(text);
        _surface.InvalidateVisual();
        EditStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Übernimmt die laufende Bearbeitung; liefert false, wenn die eingegebene Formel ungültig ist.
    /// </summary>
    /// <param name="dr">Zeilenschritt der aktiven Zelle nach der Übernahme.</param>
    /// <param name="dc">Spaltenschritt der aktiven Zelle nach der Übernahme.</param>
    /// <param name="fillSelection">Eingabe in die gesamte Auswahl schreiben.</param>
    public bool CommitEdit(int dr = 0, int dc = 0, bool fillSelection = false)
    {
        // Returns true when there is nothing to commit. An invalid formula shows the error,
        // refocuses the active box and returns false while edit mode stays on.
        if (!_isEditing || _sheet == null || _document == null) return true;
        string text = _editor.Text ?? "";
        var validationError = _document.ValidateFormulaInput(text);
        if (validationError != null)
        {
            ErrorRaised?.Invoke(this, "Die eingegebene Formel enthält einen Fehler und kann nicht übernommen werden.\n\n"
                + "Tipp: Funktionsnamen und Trennzeichen prüfen (z. B. =SUMME(A1:A5) bzw. =SUM(A1:A5)).\n\n"
                + "Details: " + validationError);
            ActiveBox.Focus();
            return false;
        }

        var sheet = _sheet;
        var cell = _editCell;
        // Records whether either box had focus, so that focus can be returned to the grid after
        // the editor closes.
        bool wasFormulaBar = _editor.IsKeyboardFocusWithin || (_formulaBar?.IsKeyboardFocusWithin ?? false);
        // The UI is closed before the value is written. A failure while writing is only reported
        // through ErrorRaised, and the method still returns true.
        EndEditUi();
        try
        {
            var sel = sheet.Selection;
            // The whole selection is filled only on request and only when it covers more than one
            // cell.
            if (fillSelection && !sel.IsSingleCell) _document.SetRangeInput(sheet, sel, text);
            else _document.SetCellInput(sheet, cell.Row, cell.Col, text);
        }
        catch (Exception ex) { ErrorRaised?.Invoke(this, ex.Message); }

        if (dr != 0 || dc != 0)
        {
            var sel = sheet.Selection;
            // With a multi-cell selection that is not just the active cell's merge, the move stays
            // inside the selection. A fill, a single cell or a merge moves the active cell
            // normally.
            if (!fillSelection && !sel.IsSingleCell && sel != sheet.GetMergeAt(sheet.ActiveCell.Row, sheet.ActiveCell.Col))
                MoveWithinSelection(dr, dc);
            else
                MoveActive(dr, dc);
        }
        else SelectionChanged?.Invoke(this, EventArgs.Empty);
        if (wasFormulaBar) Focus();
        return true;
    }

    /// <summary>
    /// Discards the input without writing anything, and returns focus to the grid if either box
    /// held it.
    /// </summary>
    public void CancelEdit()
    {
        if (!_isEditing) return;
        bool wasFormulaBar = _editor.IsKeyboardFocusWithin || (_formulaBar?.IsKeyboardFocusWithin ?? false);
        EndEditUi();
        if (wasFormulaBar) Focus();
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Shared by commit and cancel: clears the reference highlights and autocomplete, hides the
    /// editor and redraws.
    /// </summary>
    private void EndEditUi()
    {
        _isEditing = false;
        _acPopup.IsOpen = false;
        _refHighlights.Clear();
        _lastRefStart = -1;
        _editor.IsVisible = false;
        _surface.InvalidateVisual();
        EditStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Fügt Text im aktiven Eingabefeld ein (Formeleinfügung per Menü/Funktionsassistent).</summary>
    public void InsertText(string text)
    {
        if (!_isEditing) BeginEdit(EditStart.Edit);
        // BeginEdit refuses without a sheet or document, and this second check stops the insert in
        // that case.
        if (!_isEditing) return;
        InsertAtCaret(ActiveBox, text);
    }

    // ------------------------------------------------------------------ Editor-Spiegel

    private void OnEditorTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Copies the editor's text into the formula bar under the sync flag, then updates the
        // editing state.
        if (!_isEditing || _syncingText) return;
        if (_formulaBar != null)
        {
            _syncingText = true; _formulaBar.Text = _editor.Text; _syncingText = false;
        }
        AfterEditTextChanged();
    }

    private void AfterEditTextChanged()
    {
        // Runs after every text change from either box, in this order: reference highlights,
        // editor size, autocomplete, redraw.
        UpdateReferenceHighlights(_editor.Text ?? "");
        PositionEditor();
        UpdateAutoComplete();
        _surface.InvalidateVisual();
    }

    private void PositionEditor()
    {
        if (!_isEditing || _sheet == null) return;
        var r = CellRectOnScreen(_editCell.Row, _editCell.Col);
        // A cell without an on-screen rectangle parks the editor at −20000 so that it leaves the
        // view while editing continues.
        if (r == null) { Canvas.SetLeft(_editor, -20000); Canvas.SetTop(_editor, -20000); return; }
        var rect = r.Value;
        var cx = rect.X;
        var cy = rect.Y;
        // The editor is always at least one pixel larger than the cell.
        double minW = Math.Max(8, rect.Width + 1);
        double minH = Math.Max(8, rect.Height + 1);
        // The editor may grow right and down only up to 4 px short of the view edge, but never
        // below the cell size.
        double maxXr = Math.Max(minW, ViewWidth - cx - 4);
        double maxH = Math.Max(minH, ViewHeight - cy - 4);

        // The measured text gets two trailing spaces (or a single space when empty), leaving room
        // for the caret.
        var ft = new FormattedText(
            (string.IsNullOrEmpty(_editor.Text) ? " " : _editor.Text) + "  ",
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(_editor.FontFamily, _editor.FontStyle, _editor.FontWeight), _editor.FontSize, Brushes.Black);
        double w, h;
        if (_editor.TextWrapping == TextWrapping.Wrap)
        {
            // When wrapping, the width stays at the cell width and only the height grows with the
            // wrapped lines, up to the bottom of the view.
            w = minW;
            ft.MaxTextWidth = Math.Max(10, w - 8);
            h = Math.Min(maxH, Math.Max(minH, ft.Height + 6));
        }
        else
        {
            // Without wrapping, the editor widens to fit the text. Example: a 64 px cell gives
            // minW 65, and text measuring 120 px gives w = 130 if the view has room.
            w = Math.Min(maxXr, Math.Max(minW, ft.WidthIncludingTrailingWhitespace + 10));
            h = Math.Min(maxH, Math.Max(minH, ft.Height + 4));
        }
        // Placed one pixel up and left of the cell origin, matching the extra pixel added to minW
        // and minH.
        Canvas.SetLeft(_editor, cx - 1);
        Canvas.SetTop(_editor, cy - 1);
        _editor.Width = w;
        _editor.Height = h;
    }
}

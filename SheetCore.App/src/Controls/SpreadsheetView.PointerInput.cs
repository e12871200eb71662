/*
 * Routes all pointer input on the grid surface: mouse presses, moves and releases, the mouse
 * wheel, and touch gestures. A press is classified with HitTest and either acts at once (context
 * menu, auto-fit, select all, start editing) or sets _dragMode and captures the pointer. Later
 * moves feed HandleDrag and CheckAutoScroll until a release, or a move with the button no longer
 * down, calls EndDrag, which applies a resize, fill or reference and resets the drag state.
 * Auto-scroll ticks reuse the last pointer position to scroll and run HandleDrag again. Touch
 * keeps one position per finger in _touches and a single primary pointer, and chooses between tap,
 * pan with kinetic scrolling, long-press menu, pinch zoom, and handle or border drags. _dragMode
 * is the state that every handler checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SheetCore.Core;

namespace SheetCore.App.Controls;

/// <summary>
/// Spreadsheet grid control: Native Avalonia-Elemente inkl. Spalten-/Zeilenköpfe, eingefrorene Bereiche, zwei Scrollbars.
/// </summary>
public sealed partial class SpreadsheetView : Grid
{
    // ---------- Maus ----------

    void OnSurfacePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // With no sheet or document nothing is hit-tested or selected.
        if (_sheet == null || _document == null)
            return;
        // Touch presses go down a separate path, where the gesture is decided later instead of
        // acting at once.
        if (IsTouch(e))
        {
            OnTouchPressed(e);
            return;
        }

        var p = e.GetPosition(_surface);
        // Storing the position lets the auto-scroll tick run the drag again at the last known
        // point while the mouse rests outside the view.
        _lastMouse = p;
        SetCommentCell(null);
        var hit = HitTest(p);
        var props = e.GetCurrentPoint(_surface).Properties;

        // Rechtsklick-Kontextmenü
        if (props.IsRightButtonPressed)
        {
            // If CommitEdit returns false the editor stays open, and the right click is consumed
            // without changing the selection or showing the menu.
            if (_isEditing && !CommitEdit())
            {
                e.Handled = true;
                return;
            }
            Focus();
            var sel = _sheet.Selection;
            switch (hit.Kind)
            {
                case GridHitKind.Cell:
                case GridHitKind.FillHandle:
                    // A right click inside the current selection keeps it, so menu commands act on
                    // the whole range; only a click outside it selects the clicked cell alone.
                    if (!sel.Contains(hit.Row, hit.Col))
                        SelectCell(hit.Row, hit.Col);
                    break;
                case GridHitKind.ColumnHeader:
                    // An existing full-column selection is kept when the clicked column lies in
                    // Col1..Col2: with columns 3..5 selected, a right click on 4 keeps them, while
                    // a right click on 7 selects column 7 alone.
                    if (!sel.IsFullColumns || hit.Col < sel.Col1 || hit.Col > sel.Col2)
                        SelectColumns(hit.Col, hit.Col);
                    break;
                case GridHitKind.RowHeader:
                    if (!sel.IsFullRows || hit.Row < sel.Row1 || hit.Row > sel.Row2)
                        SelectRows(hit.Row, hit.Row);
                    break;
            }
            // The position is taken relative to this control rather than the surface; false marks
            // a mouse request, and the long-press path passes true.
            ContextMenuRequested?.Invoke(this, new GridContextMenuEventArgs(hit.Kind, e.GetPosition(this), false));
            e.Handled = true;
            return;
        }

        // Presses of other buttons end here without any effect.
        if (!props.IsLeftButtonPressed)
            return;

        // Laufendes Eingeben → ohne Commit Bezug einfügen
        if (_isEditing)
        {
            // While editing, a click on a cell inserts a reference instead of committing, if
            // CanInsertReference allows it; the PointRef drag then lets further moves change that
            // reference.
            if (hit.Kind == GridHitKind.Cell && CanInsertReference())
            {
                BeginPointRef(hit.Row, hit.Col);
                _dragMode = DragMode.PointRef;
                e.Pointer.Capture(_surface);
                e.Handled = true;
                return;
            }
            // Any other click while editing commits first; if the commit fails, the click is
            // dropped.
            if (!CommitEdit())
            {
                e.Handled = true;
                return;
            }
        }

        Focus();
        var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        switch (hit.Kind)
        {
            case GridHitKind.Corner:
                SelectAll();
                break;
            case GridHitKind.ColumnBorder:
                // A double click on a border auto-fits; a single press starts a resize drag from
                // the pointer coordinate.
                if (e.ClickCount == 2)
                    AutoFitColumnsAt(hit.Col);
                else
                    StartResize(DragMode.ResizeColumn, hit.Col, p.X);
                break;
            case GridHitKind.RowBorder:
                if (e.ClickCount == 2)
                    AutoFitRowsAt(hit.Row);
                else
                    StartResize(DragMode.ResizeRow, hit.Row, p.Y);
                break;
            case GridHitKind.ColumnHeader:
                // Shift extends only when columns are already selected; it keeps the row of
                // _extendEnd and moves only the column end.
                if (shift && _selectionKind == SelectionKind.Columns)
                    ExtendTo(_extendEnd.Row, hit.Col);
                else
                    SelectColumns(hit.Col, hit.Col);
                _dragMode = DragMode.SelectColumns;
                break;
            case GridHitKind.RowHeader:
                if (shift && _selectionKind == SelectionKind.Rows)
                    ExtendTo(hit.Row, _extendEnd.Col);
                else
                    SelectRows(hit.Row, hit.Row);
                _dragMode = DragMode.SelectRows;
                break;
            case GridHitKind.FillHandle:
                // The source range is stored at press time, so HandleDrag measures the fill target
                // against it.
                _dragMode = DragMode.FillHandle;
                _fillSource = _sheet.Selection;
                _fillTarget = null;
                break;
            case GridHitKind.Cell:
                // A double click selects the cell and opens the editor; no drag starts, so the
                // method returns before any capture.
                if (e.ClickCount == 2)
                {
                    SelectCell(hit.Row, hit.Col);
                    BeginEdit(EditStart.Edit);
                    e.Handled = true;
                    return;
                }
                if (shift)
                {
                    // Shift+click switches the kind to cells before extending, so an earlier row
                    // or column selection becomes a cell range from its anchor.
                    _selectionKind = SelectionKind.Cells;
                    ExtendTo(hit.Row, hit.Col);
                }
                else
                    SelectCell(hit.Row, hit.Col);
                _dragMode = DragMode.SelectCells;
                break;
        }
        // Capture keeps moves outside the surface coming here, which auto-scroll relies on; a
        // Corner click or an auto-fit sets no drag mode and captures nothing.
        if (_dragMode != DragMode.None)
            e.Pointer.Capture(_surface);
        e.Handled = true;
    }

    /// <summary>
    /// Records the starting pixel size and the start of the segment on screen; the flag passed to
    /// ColX/RowY says whether the index falls within the frozen columns or rows. _resizeEdge is
    /// where the guide line is drawn, and _resizeNewSize holds the unzoomed size, e.g. 120 px at
    /// Zoom 1.5 gives 80.
    /// </summary>
    void StartResize(DragMode mode, int index, double pos)
    {
        _dragMode = mode;
        _resizeIndex = index;
        _resizeStartPos = pos;
        if (mode == DragMode.ResizeColumn)
        {
            _resizeStartSize = ColWidthPx(index);
            _resizeSegStart = ColX(index, index <= _sheet!.FrozenColumns);
        }
        else
        {
            _resizeStartSize = RowHeightPx(index);
            _resizeSegStart = RowY(index, index <= _sheet!.FrozenRows);
        }
        _resizeEdge = _resizeSegStart + _resizeStartSize;
        _resizeNewSize = _resizeStartSize / Zoom;
    }

    void OnSurfacePointerMoved(object? sender, PointerEventArgs e)
    {
        if (_sheet == null)
            return;
        if (IsTouch(e))
        {
            OnTouchMoved(e);
            return;
        }
        var p = e.GetPosition(_surface);
        _lastMouse = p;
        if (_dragMode == DragMode.None)
        {
            // With no drag running, a move only sets the cursor for the part under the pointer and
            // updates the comment hover.
            var hit = HitTest(p);
            _surface.Cursor = hit.Kind switch
            {
                GridHitKind.ColumnBorder => new Cursor(StandardCursorType.SizeWestEast),
                GridHitKind.RowBorder => new Cursor(StandardCursorType.SizeNorthSouth),
                GridHitKind.FillHandle => new Cursor(StandardCursorType.Cross),
                GridHitKind.Corner or GridHitKind.ColumnHeader or GridHitKind.RowHeader
                    => new Cursor(StandardCursorType.Hand),
                _ => Cursor.Default,
            };
            UpdateCommentHover(hit);
            return;
        }
        // If the left button is no longer down, the release was missed, so the drag ends and keeps
        // its current result.
        if (!e.GetCurrentPoint(_surface).Properties.IsLeftButtonPressed)
        {
            // Button im externen Drag losgelassen → Ergebnis beibehalten
            EndDrag(true);
            return;
        }
        // The selection is updated first, then the timer is started or stopped for the same point.
        HandleDrag(p);
        CheckAutoScroll(p);
    }

    /// <summary>
    /// Counts as outside when the pointer is past the right or bottom edge, or left of or above the
    /// frozen pane while the sheet is scrolled past its first unfrozen column or row, so it can
    /// scroll back. Row drags ignore the horizontal test and column drags the vertical one. For a
    /// touch extend, a 24-pixel band inside the right and bottom edges also counts.
    /// </summary>
    void CheckAutoScroll(Point p)
    {
        var outside = p.X > ViewWidth || p.Y > ViewHeight
                      || p.X < _frozenColsEnd && _sheet!.LeftColumn > _sheet.FrozenColumns + 1 && _dragMode != DragMode.SelectRows
                      || p.Y < _frozenRowsEnd && _sheet!.TopRow > _sheet.FrozenRows + 1 && _dragMode != DragMode.SelectColumns
                      || (_touchMode && _dragMode == DragMode.TouchExtend && (p.X > ViewWidth - 24 || p.Y > ViewHeight - 24));
        // Only these drag modes auto-scroll; resizes and touch pans never start the timer, and
        // every other case stops it.
        if (outside && _dragMode is DragMode.SelectCells or DragMode.SelectColumns or DragMode.SelectRows
            or DragMode.FillHandle or DragMode.PointRef or DragMode.TouchExtend)
        {
            if (!_autoScrollTimer.IsEnabled)
                _autoScrollTimer.Start();
        }
        else
            _autoScrollTimer.Stop();
    }

    void HandleDrag(Point p)
    {
        if (_sheet == null)
            return;
        switch (_dragMode)
        {
            case DragMode.SelectCells:
            case DragMode.SelectColumns:
            case DragMode.SelectRows:
            case DragMode.TouchExtend:
                {
                    // Touch-Ziehen folgt der Art der aktuellen Selektion
                    var kind = _dragMode switch
                    {
                        DragMode.SelectCells => SelectionKind.Cells,
                        DragMode.SelectColumns => SelectionKind.Columns,
                        DragMode.SelectRows => SelectionKind.Rows,
                        _ => _selectionKind,
                    };
                    if (kind == SelectionKind.Cells)
                        ExtendTo(RowAt(p.Y), ColumnAt(p.X));
                    else if (kind == SelectionKind.Columns)
                        ExtendTo(_extendEnd.Row, ColumnAt(p.X));
                    else if (kind == SelectionKind.Rows)
                        ExtendTo(RowAt(p.Y), _extendEnd.Col);
                    break;
                }
            case DragMode.ResizeColumn:
                {
                    // The new pixel size is the start size plus the pointer travel, never below 0,
                    // and it is stored unzoomed and rounded: start 100 px, pointer +35 at Zoom 2
                    // gives the edge at segment start +135 and a size of Math.Round(67.5) = 68.
                    var size = Math.Max(0, _resizeStartSize + (p.X - _resizeStartPos));
                    _resizeEdge = _resizeSegStart + size;
                    _resizeNewSize = Math.Round(size / Zoom);
                    // Only the guide line is redrawn; the sheet itself changes in EndDrag.
                    _surface.InvalidateVisual();
                    break;
                }
            case DragMode.ResizeRow:
                {
                    var size = Math.Max(0, _resizeStartSize + (p.Y - _resizeStartPos));
                    _resizeEdge = _resizeSegStart + size;
                    _resizeNewSize = Math.Round(size / Zoom);
                    _surface.InvalidateVisual();
                    break;
                }
            case DragMode.FillHandle:
                {
                    var row = RowAt(p.Y);
                    var col = ColumnAt(p.X);
                    var s = _fillSource;
                    // dr and dc give how far, signed, the pointer lies outside the source on each
                    // axis, 0 when inside. Source rows 5..8, cols 2..3 with the pointer at row 12,
                    // col 4 gives dr = 4 and dc = 1, so rows win and the target is rows 5..12,
                    // cols 2..3.
                    var dr = row > s.Row2 ? row - s.Row2 : row < s.Row1 ? row - s.Row1 : 0;
                    var dc = col > s.Col2 ? col - s.Col2 : col < s.Col1 ? col - s.Col1 : 0;
                    CellRange target;
                    // Example of shrinking: source rows 1..10, cols 1..3, pointer at row 4, col 2
                    // gives 10-4 = 6 >= 3-2 = 1, so the target is rows 1..4. When the target
                    // equals the source, EndDrag fills nothing.
                    if (dr == 0 && dc == 0)
                    {
                        // Ziehen innerhalb der Quelle verkleinert den Bereich (Zeilen bei mindestens
                        // gleich großer Verschiebung, sonst Spalten)
                        if (row < s.Row2 && s.RowCount > 1 && col >= s.Col1 && col <= s.Col2 && s.Row2 - row >= s.Col2 - col)
                            target = new CellRange(s.Row1, s.Col1, row, s.Col2);
                        else if (col < s.Col2 && s.ColCount > 1)
                            target = new CellRange(s.Row1, s.Col1, s.Row2, col);
                        else
                            target = s;
                    }
                    else if (Math.Abs(dr) >= Math.Abs(dc))
                        target = dr > 0
                            ? new CellRange(s.Row1, s.Col1, row, s.Col2)
                            : new CellRange(row, s.Col1, s.Row2, s.Col2);
                    else
                        target = dc > 0
                            ? new CellRange(s.Row1, s.Col1, s.Row2, col)
                            : new CellRange(s.Row1, col, s.Row2, s.Col2);
                    // The target is only a preview drawn by the surface until EndDrag applies it.
                    _fillTarget = target;
                    _surface.InvalidateVisual();
                    break;
                }
            case DragMode.PointRef:
                UpdatePointRef(RowAt(p.Y), ColumnAt(p.X));
                break;
        }
    }

    void OnSurfacePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (IsTouch(e))
        {
            OnTouchReleased(e);
            return;
        }
        // Only a left-button release ends a drag; a release with no drag running is ignored.
        if (e.InitialPressMouseButton != MouseButton.Left || _dragMode == DragMode.None)
            return;
        EndDrag(true);
        e.Handled = true;
    }

    void EndDrag(bool apply)
    {
        // The mode is saved and the state reset first, so the control leaves drag mode, stops
        // auto-scroll and frees the touch pointer even when the sheet is gone or applying the
        // result throws.
        var mode = _dragMode;
        _dragMode = DragMode.None;
        _autoScrollTimer.Stop();
        _touchPointer?.Capture(null);
        _touchPointer = null;
        if (_sheet == null || _document == null)
            return;
        // With apply false, the fill preview is dropped and nothing is written to the document.
        if (!apply)
        {
            _fillTarget = null;
            _surface.InvalidateVisual();
            return;
        }
        try
        {
            switch (mode)
            {
                case DragMode.ResizeColumn:
                    {
                        var sel = _sheet.Selection;
                        // If the resized column lies inside a full-column selection, the width
                        // goes to every selected column: with columns 2..4 selected, dragging the
                        // border of 3 sets all three, while dragging column 6 sets only 6.
                        var all = sel.IsFullColumns && _resizeIndex >= sel.Col1 && _resizeIndex <= sel.Col2;
                        _document.SetColumnWidth(_sheet, all ? sel.Col1 : _resizeIndex, all ? sel.Col2 : _resizeIndex, _resizeNewSize);
                        break;
                    }
                case DragMode.ResizeRow:
                    {
                        var sel = _sheet.Selection;
                        var all = sel.IsFullRows && _resizeIndex >= sel.Row1 && _resizeIndex <= sel.Row2;
                        _document.SetRowHeight(_sheet, all ? sel.Row1 : _resizeIndex, all ? sel.Row2 : _resizeIndex, _resizeNewSize);
                        break;
                    }
                case DragMode.FillHandle:
                    // There is nothing to fill when no target was computed or the target equals
                    // the source.
                    if (_fillTarget is { } ft && ft != _fillSource)
                        {
                            _document.AutoFill(_sheet, _fillSource, ft);
                            // Selektion auf den gefüllten Bereich erweitern
                            SelectRange(ft, _sheet.ActiveCell);
                        }
                    break;
                case DragMode.SelectCells:
                case DragMode.SelectColumns:
                case DragMode.SelectRows:
                case DragMode.TouchExtend:
                    // Selection drags report completion once, on release, not on every move.
                    SelectionCompleted?.Invoke(this, EventArgs.Empty);
                    break;
                case DragMode.PointRef:
                    // Focus returns to the editor box so typing continues after the inserted
                    // reference.
                    ActiveBox.Focus();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the document are passed on through ErrorRaised as a message and not
            // rethrown; the clean-up below still runs.
            ErrorRaised?.Invoke(this, ex.Message);
        }
        _fillTarget = null;
        InvalidateAll();
    }

    void OnAutoScrollTick()
    {
        // The timer stops itself once the drag has ended or has turned into a mode that does not
        // scroll.
        if (_sheet == null || _dragMode is not (DragMode.SelectCells or DragMode.SelectColumns or DragMode.SelectRows or DragMode.FillHandle or DragMode.PointRef or DragMode.TouchExtend))
        {
            _autoScrollTimer.Stop();
            return;
        }
        // Touch uses the last finger position and limits 24 px inside the edges, matching
        // CheckAutoScroll.
        var p = _dragMode == DragMode.TouchExtend ? _touchLast : _lastMouse;
        var limY = _dragMode == DragMode.TouchExtend ? ViewHeight - 24 : ViewHeight;
        var limX = _dragMode == DragMode.TouchExtend ? ViewWidth - 24 : ViewWidth;
        int dr = 0, dc = 0;
        // Column drags never scroll vertically and row drags never scroll horizontally.
        if (_dragMode != DragMode.SelectColumns)
            if (p.Y > limY)
                dr = Math.Min(20, 1 + (int)((p.Y - limY) / 25));
            else if (p.Y < _frozenRowsEnd && _sheet.TopRow > _sheet.FrozenRows + 1)
                dr = -Math.Min(20, 1 + (int)((_frozenRowsEnd - p.Y) / 25));
        if (_dragMode != DragMode.SelectRows)
            if (p.X > limX)
                dc = Math.Min(10, 1 + (int)((p.X - limX) / 40));
            else if (p.X < _frozenColsEnd && _sheet.LeftColumn > _sheet.FrozenColumns + 1)
                dc = -Math.Min(10, 1 + (int)((_frozenColsEnd - p.X) / 40));
        // The timer stops as soon as the pointer is back inside.
        if (dr == 0 && dc == 0)
        {
            _autoScrollTimer.Stop();
            return;
        }
        ScrollBy(dr, dc);
        // Running the drag again at the unchanged point stretches the selection or fill onto the
        // cells that just scrolled into view.
        HandleDrag(p);
    }

    void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        if (_sheet == null)
            return;
        // Wheel input over either scrollbar is left to that scrollbar.
        if (e.Source is Visual winSrc && IsInsideScrollBar(winSrc))
            return; // vom Scrollbar selbst behandeln lassen
        if ((e.KeyModifiers & KeyModifiers.Control) != 0)
        {
            // Each Ctrl+wheel event changes the zoom by 0.1, whatever the size of the delta.
            SetZoom(Zoom + (e.Delta.Y > 0 ? 0.1 : -0.1));
            e.Handled = true;
            return;
        }
        var shift = (e.KeyModifiers & KeyModifiers.Shift) != 0;
        // Shift turns vertical wheel movement into horizontal scrolling.
        var dy = shift ? 0 : e.Delta.Y; // Windows: Delta.Y positiv = nach oben
        var dx = shift ? e.Delta.Y : e.Delta.X;
        // Fractional deltas add up until a whole step is reached, and each step scrolls 3 rows or
        // columns: three deltas of 0.4 reach 1.2, so 3 rows scroll up and 0.2 is kept. The minus
        // sign turns a positive delta into upward scrolling.
        _wheelAccumulatorY += dy;
        _wheelAccumulatorX += dx;
        var rows = (int)_wheelAccumulatorY;
        var cols = (int)_wheelAccumulatorX;
        _wheelAccumulatorY -= rows;
        _wheelAccumulatorX -= cols;
        if (rows != 0 || cols != 0)
            ScrollBy(-rows * 3, -cols * 3);
        SetCommentCell(null);
        e.Handled = true;
    }

    bool IsInsideScrollBar(Visual v)
    {
        // Walks up the visual parents until this control and reports whether either scrollbar is
        // among them.
        for (Visual? cur = v; cur != null && cur != this; cur = cur.GetVisualParent())
            if (cur == _vBar || cur == _hBar)
                return true;
        return false;
    }

    // ---------- Touch ----------

    void OnTouchPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(_surface);
        // _touches holds the latest position of each finger; any new touch stops a running kinetic
        // scroll.
        _touches[e.Pointer.Id] = p;
        StopKinetic();
        // A second finger switches to pinch: the long press is cancelled, a running handle extend
        // is reported as completed, and the start distance (at least 10) and zoom are recorded.
        if (_touches.Count == 2)
        {
            CancelLongPress();
            if (_dragMode == DragMode.TouchExtend)
                SelectionCompleted?.Invoke(this, EventArgs.Empty);
            _dragMode = DragMode.TouchPinch;
            var pts = _touches.Values.ToArray();
            _pinchStartDistance = Math.Max(10, Distance(pts[0], pts[1]));
            _pinchStartZoom = Zoom;
            e.Pointer.Capture(_surface);
            e.Handled = true;
            return;
        }
        // A third or later finger is ignored.
        if (_touches.Count > 2)
        {
            e.Handled = true;
            return;
        }
        // A single finger records the start point and time for the tap, pan and long-press
        // decision; only this pointer becomes _touchPointer.
        _touchStart = _touchLast = p;
        _touchStartTime = _lastMoveTime = DateTime.UtcNow;
        _velocity = default;
        _touchHit = HitTest(p);
        _touchPointer = e.Pointer;
        e.Pointer.Capture(_surface);
        // The selection handle starts an extend and borders start a resize at once; any other spot
        // waits for movement or the long press.
        switch (_touchHit.Kind)
        {
            case GridHitKind.TouchHandle:
                _dragMode = DragMode.TouchExtend;
                break;
            case GridHitKind.ColumnBorder:
                StartResize(DragMode.ResizeColumn, _touchHit.Col, p.X);
                _surface.InvalidateVisual();
                break;
            case GridHitKind.RowBorder:
                StartResize(DragMode.ResizeRow, _touchHit.Row, p.Y);
                _surface.InvalidateVisual();
                break;
            default:
                _dragMode = DragMode.TouchPending; // Pan / Tap / LongPress entscheidet OnTouchMoved
                StartLongPress();
                break;
        }
        e.Handled = true;
    }

    void OnTouchMoved(PointerEventArgs e)
    {
        // Pointers that were not pressed through OnTouchPressed are ignored.
        if (!_touches.ContainsKey(e.Pointer.Id))
            return;
        var p = e.GetPosition(_surface);
        _touches[e.Pointer.Id] = p;
        if (_dragMode == DragMode.TouchPinch)
        {
            if (_touches.Count < 2)
                return;
            var pts = _touches.Values.ToArray();
            var d = Distance(pts[0], pts[1]);
            // The zoom is the start zoom times the distance ratio, rounded to steps of 0.05: start
            // 1.0 with the distance going from 100 to 112 gives 1.12/0.05 = 22.4, which rounds to
            // 22 and gives 1.1.
            SetZoom(Math.Round(_pinchStartZoom * d / _pinchStartDistance / 0.05) * 0.05);
            e.Handled = true;
            return;
        }
        // Only the primary finger drives pans and drags.
        if (e.Pointer != _touchPointer)
            return;
        var now = DateTime.UtcNow;
        var delta = _touchLast - p;
        _touchLast = p;
        switch (_dragMode)
        {
            case DragMode.TouchPending:
                // Moving more than 9 px from the start turns the pending touch into a pan and
                // cancels the long press; the first scroll covers the whole distance from the
                // start.
                if (Distance(p, _touchStart) > 9)
                {
                    CancelLongPress();
                    _dragMode = DragMode.TouchPan;
                    ScrollPixels((_touchStart - p).X, (_touchStart - p).Y);
                }
                break;
            case DragMode.TouchPan:
                {
                    ScrollPixels(delta.X, delta.Y);
                    // Velocity is in pixels per 16 ms and smoothed 40/60 with the previous value;
                    // e.g. 30 px in 10 ms gives 48. The elapsed time is at least 1 ms, so it never
                    // divides by zero.
                    var ms = Math.Max(1, (now - _lastMoveTime).TotalMilliseconds);
                    var v = new Vector(delta.X / ms * 16, delta.Y / ms * 16);
                    _velocity = _velocity * 0.4 + v * 0.6;
                    break;
                }
            case DragMode.ResizeColumn:
            case DragMode.ResizeRow:
            case DragMode.TouchExtend:
                HandleDrag(p);
                CheckAutoScroll(p);
                break;
        }
        // The time of every move is stored for the next velocity and for the fling check on
        // release.
        _lastMoveTime = now;
        e.Handled = true;
    }

    void OnTouchReleased(PointerReleasedEventArgs e)
    {
        // Releases of unknown pointers, such as those cleared by a long press, are ignored.
        if (!_touches.Remove(e.Pointer.Id))
            return;
        e.Handled = true;
        // The pinch ends only when every finger is up; after one finger lifts, the mode stays
        // TouchPinch, so the remaining finger neither pans nor zooms.
        if (_dragMode == DragMode.TouchPinch)
        {
            if (_touches.Count == 0)
            {
                _dragMode = DragMode.None;
                e.Pointer.Capture(null);
            }
            return;
        }
        if (e.Pointer != _touchPointer)
            return;
        CancelLongPress();
        switch (_dragMode)
        {
            // A touch that never moved past the threshold and was not taken by the long press
            // counts as a tap at its start point.
            case DragMode.TouchPending:
                _dragMode = DragMode.None;
                _touchPointer = null;
                e.Pointer.Capture(null);
                OnTap(_touchStart);
                break;
            case DragMode.TouchPan:
                _dragMode = DragMode.None;
                _touchPointer = null;
                e.Pointer.Capture(null);
                // A fling starts only if the last move came less than 80 ms before the lift and
                // the smoothed velocity is above 2 on either axis; pausing before lifting gives no
                // fling.
                if ((DateTime.UtcNow - _lastMoveTime).TotalMilliseconds < 80
                    && (Math.Abs(_velocity.X) > 2 || Math.Abs(_velocity.Y) > 2))
                    StartKinetic();
                break;
            default:
                // Resizes and handle extends are applied by EndDrag, which also releases the
                // capture.
                EndDrag(true);
                break;
        }
    }

    void OnTap(Point p)
    {
        if (_sheet == null || _document == null)
            return;
        var hit = HitTest(p);
        var now = DateTime.UtcNow;
        // A double tap is a second tap on the same cell within 380 ms; taps off cells store
        // (-1,-1), so they never pair up.
        var doubleTap = (now - _lastTapTime).TotalMilliseconds < 380
                        && hit.Kind == GridHitKind.Cell && _lastTapCell == new CellPos(hit.Row, hit.Col);
        _lastTapTime = now;
        _lastTapCell = hit.Kind == GridHitKind.Cell ? new CellPos(hit.Row, hit.Col) : new CellPos(-1, -1);

        // While editing, a tap on a cell inserts a reference and focuses the editor again; unlike
        // the mouse path, no drag follows.
        if (_isEditing)
        {
            if (hit.Kind == GridHitKind.Cell && CanInsertReference())
            {
                BeginPointRef(hit.Row, hit.Col);
                ActiveBox.Focus();
                return;
            }
            if (!CommitEdit())
                return;
        }
        switch (hit.Kind)
        {
            // A corner tap selects all without raising SelectionCompleted, unlike the header taps.
            case GridHitKind.Corner:
                SelectAll();
                break;
            case GridHitKind.ColumnHeader:
                SelectColumns(hit.Col, hit.Col);
                SelectionCompleted?.Invoke(this, EventArgs.Empty);
                break;
            case GridHitKind.RowHeader:
                SelectRows(hit.Row, hit.Row);
                SelectionCompleted?.Invoke(this, EventArgs.Empty);
                break;
            case GridHitKind.Cell:
                {
                    // bereits selektierte Zelle (oder Einzelselektion der verbundenen) → Editor öffnen
                    var merge = _sheet.GetMergeAt(hit.Row, hit.Col);
                    var origin = merge?.TopLeft ?? new CellPos(hit.Row, hit.Col);
                    var sel = _sheet.Selection;
                    var onSelected = _sheet.ActiveCell == origin && (sel.IsSingleCell || sel == merge);
                    if (doubleTap || onSelected)
                    {
                        // A double tap on a cell that is not selected selects it before editing.
                        if (!onSelected)
                            SelectCell(hit.Row, hit.Col);
                        ActiveCellTapped?.Invoke(this, EventArgs.Empty);
                        BeginEdit(EditStart.Edit);
                    }
                    else
                    {
                        SelectCell(hit.Row, hit.Col);
                        SelectionCompleted?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                }
        }
    }

    // ---------- Long-Press → Kontextmenü ----------

    void StartLongPress()
    {
        // The timer is created once with 500 ms; the handler is removed before it is added so
        // repeated calls never stack subscriptions, and Stop before Start restarts the interval.
        _longPressTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _longPressTimer.Stop();
        _longPressTimer.Tick -= OnLongPress;
        _longPressTimer.Tick += OnLongPress;
        _longPressTimer.Start();
    }

    void CancelLongPress() => _longPressTimer?.Stop();

    void OnLongPress(object? sender, EventArgs e)
    {
        _longPressTimer?.Stop();
        // The menu opens only while the touch is still pending; a tick after a pan or release does
        // nothing.
        if (_dragMode != DragMode.TouchPending || _sheet == null)
            return;
        // The touch state is reset and _touches cleared, so the later release of this finger is
        // ignored by OnTouchReleased.
        _dragMode = DragMode.None;
        _touchPointer?.Capture(null);
        _touchPointer = null;
        _touches.Clear();
        // If the commit fails the editor stays open and no menu appears.
        if (_isEditing && !CommitEdit())
            return;
        var hit = HitTest(_touchStart);
        var sel = _sheet.Selection;
        // The same keep-the-selection rules as a right click apply; a corner hold also selects
        // all.
        switch (hit.Kind)
        {
            case GridHitKind.Cell:
                if (!sel.Contains(hit.Row, hit.Col))
                    SelectCell(hit.Row, hit.Col);
                break;
            case GridHitKind.ColumnHeader:
                if (!sel.IsFullColumns || hit.Col < sel.Col1 || hit.Col > sel.Col2)
                    SelectColumns(hit.Col, hit.Col);
                break;
            case GridHitKind.RowHeader:
                if (!sel.IsFullRows || hit.Row < sel.Row1 || hit.Row > sel.Row2)
                    SelectRows(hit.Row, hit.Row);
                break;
            case GridHitKind.Corner:
                SelectAll();
                break;
        }
        // The menu point is converted from surface to control coordinates, with the surface point
        // used if the conversion returns null; true marks a touch request.
        var menuPoint = _surface.TranslatePoint(_touchStart, this) ?? _touchStart;
        ContextMenuRequested?.Invoke(this, new GridContextMenuEventArgs(hit.Kind, menuPoint, true));
    }
}

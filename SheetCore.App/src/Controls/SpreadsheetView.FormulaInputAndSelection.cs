/*
 * Handles the keyboard while a cell is being edited, the point-mode insertion of cell references
 * into a formula, the F4 cycling of `$` anchors, function-name auto-complete, pointer event wiring
 * and the selection API. In point mode, the last inserted reference is recorded in
 * `_lastRefStart`/`_lastRefLength`/`_lastRefText` and `_pointAnchor`/`_pointCursor`, so later
 * arrow presses or drags rewrite that one reference in place instead of appending new ones.
 * Auto-complete records the token it matched in `_acTokenStart`/`_acTokenLength`, and
 * `AcceptAutoComplete` later replaces exactly that span. Selection methods keep `_anchor`,
 * `_extendEnd` and `_selectionKind` in step with the sheet's `ActiveCell` and `Selection`, and
 * most of them finish through `AfterSelectionChanged`, which repaints, updates the scroll bars and
 * raises `SelectionChanged`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SheetCore.Core;

namespace SheetCore.App.Controls
{
    /// <summary>
    /// The worksheet control: a custom-rendered cell surface with Excel-grade
    /// keyboard/mouse behavior, overlaid by the embedded cell editor and the
    /// formula auto-complete popup.
    /// </summary>
    public sealed partial class SpreadsheetView : Grid
    {
        // ============================================================== editing

        /// <summary>
        /// Key handling while actively editing.
        /// </summary>
        private void HandleEditorKey(KeyEventArgs e, bool isExternal)
        {
            // Keys are ignored unless an edit is active; Meta counts the same as Control, so
            // either modifier selects the Ctrl behaviours below.
            if (!_isEditing) return;
            var mods = e.KeyModifiers;
            var shift = (mods & KeyModifiers.Shift) != 0;
            var control = (mods & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
            var alt = (mods & KeyModifiers.Alt) != 0;

            // ---- auto-complete popup navigation
            if (_acPopup.IsOpen)
            {
                // While the popup is open, Up, Down, Tab and Escape are consumed by the list
                // first; any other key falls through, so Return still commits the edit rather than
                // accepting a suggestion.
                switch (e.Key)
                {
                    case Key.Down:
                        // Down stops at the last item instead of wrapping, and the new selection
                        // is scrolled into view.
                        _acList.SelectedIndex = Math.Min(_acList.ItemCount - 1, _acList.SelectedIndex + 1);
                        if (_acList.SelectedItem != null) _acList.ScrollIntoView(_acList.SelectedItem);
                        e.Handled = true;
                        return;
                    case Key.Up:
                        _acList.SelectedIndex = Math.Max(0, _acList.SelectedIndex - 1);
                        if (_acList.SelectedItem != null) _acList.ScrollIntoView(_acList.SelectedItem);
                        e.Handled = true;
                        return;
                    case Key.Tab:
                        // Here Tab inserts the chosen function name instead of committing and
                        // moving right as it does below.
                        AcceptAutoComplete();
                        e.Handled = true;
                        return;
                    case Key.Escape:
                        _acPopup.IsOpen = false;
                        e.Handled = true;
                        return;
                }
            }

            switch (e.Key)
            {
                // CommitEdit takes the row delta first and the column delta second: Shift+Return
                // commits and moves up, plain Return commits and moves down, and Ctrl+Return
                // commits with no move.
                case Key.Return:
                    e.Handled = true;
                    if (alt)
                    {
                        InsertAtCaret(ActiveBox, "\n");
                        // Once the text holds a line break, wrapping and top alignment are
                        // switched on so the new line is visible, and PositionEditor re-places the
                        // editor for the changed content.
                        if (_editor.TextWrapping != TextWrapping.Wrap)
                        {
                            _editor.TextWrapping = TextWrapping.Wrap;
                            _editor.VerticalContentAlignment = VerticalAlignment.Top;
                        }
                        PositionEditor();
                    }
                    else if (control)
                    {
                        CommitEdit(0, 0, true);
                    }
                    else
                    {
                        CommitEdit(shift ? -1 : 1, 0, false);
                    }
                    break;

                case Key.Tab:
                    e.Handled = true;
                    CommitEdit(0, shift ? -1 : 1, false);
                    break;

                case Key.Escape:
                    e.Handled = true;
                    CancelEdit();
                    break;

                case Key.F2:
                    e.Handled = true;
                    // Enter mode decides whether arrow keys point at references (see below) or are
                    // left to the text box; the event lets listeners show the new state.
                    _enterMode = !_enterMode;
                    EditStateChanged?.Invoke(this, EventArgs.Empty);
                    break;

                case Key.F4:
                    e.Handled = true;
                    ToggleAbsoluteReference(ActiveBox);
                    break;

                // -------- arrow keys in enter mode: point at a reference, or commit and move
                case Key.Left:
                case Key.Right:
                case Key.Up:
                case Key.Down:
                    // Arrows are taken over only in enter mode, only in the in-cell editor (not an
                    // external box) and never with Ctrl; in every other case e.Handled stays false
                    // and the text box moves its caret normally.
                    if (_enterMode && !isExternal && !control)
                    {
                        // Right gives dc = 1, dr = 0, and Up gives dr = -1, dc = 0.
                        int dc = e.Key == Key.Right ? 1 : e.Key == Key.Left ? -1 : 0;
                        int dr = e.Key == Key.Down ? 1 : e.Key == Key.Up ? -1 : 0;
                        e.Handled = true;
                        // After an operator, the arrow inserts or moves a reference; elsewhere it
                        // commits the edit and moves the selection in the arrow's direction.
                        if (CanInsertReference())
                        {
                            MovePointRef(dr, dc, shift);
                        }
                        else
                        {
                            // Not at a reference position: commit and move on.
                            CommitEdit(dr, dc, false);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Orders the two selection ends so start &lt;= end even for a backward selection, and
        /// clamps both to the text length; the length is 0 when nothing is selected.
        /// </summary>
        private static (int Start, int Length) TextSelection(TextBox box)
        {
            int start = Math.Min(box.SelectionStart, box.SelectionEnd);
            int end = Math.Max(box.SelectionStart, box.SelectionEnd);
            int len = (box.Text ?? "").Length;
            start = Math.Clamp(start, 0, len);
            end = Math.Clamp(end, 0, len);
            return (start, end - start);
        }

        /// <summary>
        /// Collapses any selection to a bare caret at index.
        /// </summary>
        private static void SetCaret(TextBox box, int index)
        {
            box.CaretIndex = index;
            box.SelectionStart = box.SelectionEnd = index;
        }

        /// <summary>
        /// Replaces the selection if there is one, otherwise inserts at the clamped caret, then
        /// leaves the caret just after the new text; e.g. "=A1" with the caret at 3 and "\n" gives
        /// "=A1\n" with the caret at 4.
        /// </summary>
        private static void InsertAtCaret(TextBox box, string text)
        {
            var (start, len) = TextSelection(box);
            int caret = len > 0 ? start : Math.Clamp(box.CaretIndex, 0, (box.Text ?? "").Length);
            box.Text = (box.Text ?? "").Remove(caret, len).Insert(caret, text);
            SetCaret(box, caret + text.Length);
        }

        /// <summary>
        /// True only when a point-mode reference was recorded (start &gt;= 0), still ends exactly
        /// at the caret, fits in the text, and the text at that spot still equals it ordinally; any
        /// edit that moves or changes it makes the reference stale, and it is no longer replaced.
        /// </summary>
        private bool LastRefIsAtCaret(TextBox box)
        {
            var t = box.Text ?? "";
            return _lastRefStart >= 0
                && box.CaretIndex == _lastRefStart + _lastRefLength
                && _lastRefStart + _lastRefLength <= t.Length
                && string.CompareOrdinal(t, _lastRefStart, _lastRefText, 0, _lastRefLength) == 0;
        }

        /// <summary>
        /// Excel-style point mode: inserting a cell reference only makes sense
        /// where an operand is expected — after an operator, '(' or ','.
        /// </summary>
        private bool CanInsertReference()
        {
            // Needs an active edit, text starting with '=', and no selected span, because
            // insertion would otherwise have to replace text.
            if (!_isEditing) return false;
            var box = ActiveBox;
            var t = box.Text ?? "";
            if (!t.StartsWith('=')) return false;
            if (TextSelection(box).Length > 0) return false;
            // Right after our own reference, the previous char is a letter or digit, yet pointing
            // must continue so that reference can be replaced.
            if (LastRefIsAtCaret(box)) return true; // extending the reference we own

            int caret = Math.Clamp(box.CaretIndex, 0, t.Length);
            // skip back over spaces, then inspect the previous significant char
            int p = caret - 1;
            while (p >= 0 && t[p] == ' ') p--;
            // Spaces before the caret are skipped, so "=SUM(A1, " still sees ','; "=A1+" is
            // accepted, while "=A1" stops at '1' and is rejected.
            if (p < 0) return false; // nothing before the caret
            const string operatorsAndOpeners = "=(,;+-*/^&<>:";
            if (operatorsAndOpeners.IndexOf(t[p]) < 0) return false;

            // not inside an unterminated string literal
            int quotes = 0;
            // An odd number of double quotes before the caret means it sits inside a text literal;
            // e.g. ="a( has one quote, so no reference is inserted.
            for (int i = 0; i < caret; i++) if (t[i] == '"') quotes++;
            return quotes % 2 == 0;
        }

        /// <summary>
        /// Starts a fresh point at the given cell: anchor and cursor both sit there, and a
        /// single-cell reference is inserted.
        /// </summary>
        private void BeginPointRef(int row, int col)
        {
            _pointAnchor = new CellPos(row, col);
            _pointCursor = _pointAnchor;
            InsertRef(CellRange.Single(row, col));
        }

        /// <summary>
        /// Keeps the anchor, moves the clamped cursor, and rewrites the recorded reference with the
        /// anchor-to-cursor range, so repeated calls update one reference instead of adding more.
        /// </summary>
        private void UpdatePointRef(int row, int col)
        {
            _pointCursor = new CellPos(Math.Clamp(row, 1, A1.MaxRows), Math.Clamp(col, 1, A1.MaxCols));
            InsertRef(new CellRange(_pointAnchor, _pointCursor));
        }

        /// <summary>
        /// If the reference at the caret is not ours, pointing restarts from the cell being edited;
        /// editing B2, Down gives B3, and then Shift+Right keeps the anchor at B3 and gives B3:C3,
        /// while without Shift the anchor follows the cursor.
        /// </summary>
        private void MovePointRef(int dr, int dc, bool extend)
        {
            if (!LastRefIsAtCaret(ActiveBox))
            {
                _pointAnchor = _editCell;
                _pointCursor = _editCell;
            }
            _pointCursor = new CellPos(
                Math.Clamp(_pointCursor.Row + dr, 1, A1.MaxRows),
                Math.Clamp(_pointCursor.Col + dc, 1, A1.MaxCols));
            if (!extend) _pointAnchor = _pointCursor;
            InsertRef(new CellRange(_pointAnchor, _pointCursor));
            EnsureVisible(_pointCursor.Row, _pointCursor.Col);
        }

        /// <summary>
        /// Formats one cell as a single A1 reference and a larger range as "TopLeft:BottomRight",
        /// replaces the previous point-mode reference if it still ends at the caret, and records
        /// the new span for the next call.
        /// </summary>
        private void InsertRef(CellRange range)
        {
            var box = ActiveBox;
            string refText = range.IsSingleCell
                ? A1.Format(range.TopLeft)
                : A1.Format(range.TopLeft) + ":" + A1.Format(range.BottomRight);

            var t = box.Text ?? "";
            int caret = Math.Clamp(box.CaretIndex, 0, t.Length);
            if (LastRefIsAtCaret(box))
            {
                t = t.Remove(_lastRefStart, _lastRefLength);
                caret = _lastRefStart;
            }
            t = t.Insert(caret, refText);
            box.Text = t;
            SetCaret(box, caret + refText.Length);
            _lastRefStart = caret;
            _lastRefLength = refText.Length;
            _lastRefText = refText;
            // Only the in-cell editor is re-placed; the surface is invalidated so it redraws from
            // the updated state.
            if (ReferenceEquals(box, _editor)) PositionEditor();
            _surface.InvalidateVisual();
        }

        /// <summary>F4: cycles the reference under the caret
        /// through the four Excel anchoring states.</summary>
        public void ToggleAbsoluteReference()
        {
            // Does nothing when no edit is active.
            if (_isEditing) ToggleAbsoluteReference(ActiveBox);
        }

        /// <summary>
        /// Works on the first reference whose span contains the caret, with either end counting
        /// (the comparison is inclusive); references have up to three letters and up to seven
        /// digits, with optional '$' signs and an optional ':second' part.
        /// </summary>
        private static void ToggleAbsoluteReference(TextBox box)
        {
            var t = box.Text ?? "";
            int caret = box.CaretIndex;

            foreach (System.Text.RegularExpressions.Match m in
                     System.Text.RegularExpressions.Regex.Matches(t,
                         @"\$?[A-Za-z]{1,3}\$?\d{1,7}(?::\$?[A-Za-z]{1,3}\$?\d{1,7})?"))
            {
                if (caret >= m.Index && caret <= m.Index + m.Length)
                {
                    var parts = m.Value.Split(':');
                    var first = System.Text.RegularExpressions.Regex.Match(parts[0], @"^(\$?)([A-Za-z]{1,3})(\$?)(\d+)$");
                    if (!first.Success) return;
                    // The state is read from the first part only: bit 2 is a '$' before the
                    // column, bit 1 a '$' before the row.
                    int state = (first.Groups[1].Value == "$" ? 2 : 0) + (first.Groups[3].Value == "$" ? 1 : 0);
                    // The cycle runs A1 → $A$1 → A$1 → $A1 → A1, so states 0 → 3 → 1 → 2 → 0.
                    int next = state switch { 0 => 3, 3 => 1, 1 => 2, _ => 0 };
                    // Applies the next state to one part; a part that does not parse is returned
                    // unchanged, and both halves of a range get the same anchoring.
                    string Restate(string part)
                    {
                        var mm = System.Text.RegularExpressions.Regex.Match(part, @"^\$?([A-Za-z]{1,3})\$?(\d+)$");
                        if (!mm.Success) return part;
                        return ((next & 2) != 0 ? "$" : "") + mm.Groups[1].Value + ((next & 1) != 0 ? "$" : "") + mm.Groups[2].Value;
                    }
                    string replacement = string.Join(":", parts.Select(Restate));
                    box.Text = t.Remove(m.Index, m.Length).Insert(m.Index, replacement);
                    // The caret moves to the end of the rewritten reference, so the next F4 finds
                    // the same reference again.
                    SetCaret(box, m.Index + replacement.Length);
                    return;
                }
            }
        }

        // ---------------------------------------------------------------- auto-complete

        private void UpdateAutoComplete()
        {
            // The popup is closed whenever there is no active edit or no document.
            if (!_isEditing || _document == null)
            {
                _acPopup.IsOpen = false;
                return;
            }
            var box = ActiveBox;
            var t = box.Text ?? "";
            int caret = box.CaretIndex;

            // Needs formula text and at least one char after '=' (caret > 1); a caret past the end
            // also closes the popup.
            if (!t.StartsWith('=') || caret <= 1 || caret > t.Length)
            {
                _acPopup.IsOpen = false;
                return;
            }

            // token characters immediately before the caret
            int start = caret;
            // Walks back over letters, digits, '.' and '_'; e.g. "=SUM(VL" with the caret at 7
            // stops at 5, giving the token "VL".
            while (start > 0 && (char.IsLetterOrDigit(t[start - 1]) || t[start - 1] == '.' || t[start - 1] == '_'))
            {
                start--;
            }
            int length = caret - start;
            // The token must start with a letter, so "=12" never opens the popup.
            if (length < 1 || !char.IsLetter(t[start]))
            {
                _acPopup.IsOpen = false;
                return;
            }

            // the char before the token must be an operator/paren/start (not a cell ref like A1)
            char before = start > 0 ? t[start - 1] : '=';
            // The char before the token must be one of these or a space; "=$A" (after '$') and
            // "=A1:B" (after ':') are rejected, as they are part of a reference.
            const string allowedBefore = "=(,;+-*/^&<> ";
            if (allowedBefore.IndexOf(before) < 0)
            {
                _acPopup.IsOpen = false;
                return;
            }

            // must be in formula context (not inside a string literal)
            int quotes = 0;
            // Same quote-parity rule as CanInsertReference, counted up to the token start.
            for (int i = 0; i < start; i++) if (t[i] == '"') quotes++;
            if (quotes % 2 == 1)
            {
                _acPopup.IsOpen = false;
                return;
            }

            var prefix = t.Substring(start, length);
            // Case-insensitive prefix match against the document language's function names, capped
            // at 40 results.
            var matches = FormulaLocalizer.FunctionNames(_document.Language)
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Take(40)
                .ToList();
            // When the only match is the prefix itself (the name is already fully typed), the
            // popup closes; "SUM" keeps it open as long as longer names like it also match.
            if (matches.Count == 0 || (matches.Count == 1 && matches[0].Equals(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                _acPopup.IsOpen = false;
                return;
            }

            // The token span is stored for AcceptAutoComplete, and the first item is preselected
            // so Tab accepts at once.
            _acTokenStart = start;
            _acTokenLength = length;
            _acList.ItemsSource = matches;
            _acList.SelectedIndex = 0;
            _acPopup.PlacementTarget = box;
            _acPopup.IsOpen = true;
        }

        /// <summary>
        /// Replaces the stored token with the chosen name; e.g. "=vl" becomes "=VLOOKUP(" with the
        /// caret at 9, and for "=vl(" the existing '(' is reused and the caret is put after it, at
        /// 9 as well.
        /// </summary>
        private void AcceptAutoComplete()
        {
            if (_acList.SelectedItem is not string name) return;
            var box = ActiveBox;
            var t = box.Text ?? "";
            // Gives up if the text no longer covers the stored token span, e.g. after it was
            // shortened.
            if (_acTokenStart < 0 || _acTokenStart + _acTokenLength > t.Length) return;

            bool alreadyParen = _acTokenStart + _acTokenLength < t.Length && t[_acTokenStart + _acTokenLength] == '(';
            string insertion = alreadyParen ? name : name + "(";
            box.Text = t.Remove(_acTokenStart, _acTokenLength).Insert(_acTokenStart, insertion);
            SetCaret(box, _acTokenStart + insertion.Length + (alreadyParen ? 1 : 0));
            _acPopup.IsOpen = false;
            // Focus returns to the box, so typing continues in it after accepting.
            box.Focus();
        }

        // ============================================================== input: mouse & touch & wheel

        private void InitInput()
        {
            // Wires pointer handlers on the cell surface; losing capture drops a non-mouse pointer
            // from _touches, while for the mouse it ends any active drag, passing false.
            _surface.PointerPressed += OnSurfacePointerPressed;
            _surface.PointerMoved += OnSurfacePointerMoved;
            _surface.PointerReleased += OnSurfacePointerReleased;
            _surface.PointerCaptureLost += (_, e) =>
            {
                if (e.Pointer.Type != PointerType.Mouse) _touches.Remove(e.Pointer.Id);
                else if (_dragMode != DragMode.None) EndDrag(false);
            };
            // Leaving the surface clears the comment cell.
            _surface.PointerExited += (_, _) => SetCommentCell(null);
            // The wheel handler is attached to the whole control, not only the surface.
            PointerWheelChanged += OnWheel;
        }

        // ============================================================== selection API

        public void SelectCell(int row, int col, bool ensureVisible = true)
        {
            // Coordinates are clamped to the sheet; inside a merge, the active cell snaps to the
            // merge's top-left and the selection covers the whole merge, with _extendEnd at its
            // bottom-right.
            if (_sheet == null) return;
            row = Math.Clamp(row, 1, A1.MaxRows);
            col = Math.Clamp(col, 1, A1.MaxCols);
            var merge = _sheet.GetMergeAt(row, col);
            var pos = merge?.TopLeft ?? new CellPos(row, col);
            _sheet.ActiveCell = pos;
            _anchor = pos;
            _extendEnd = merge?.BottomRight ?? pos;
            _selectionKind = SelectionKind.Cells;
            _sheet.Selection = merge ?? CellRange.Single(pos);
            // Scrolling targets the requested cell rather than the merge origin, and it is skipped
            // when ensureVisible is false.
            if (ensureVisible) EnsureVisible(row, col);
            AfterSelectionChanged();
        }

        public void SelectRange(CellRange range, CellPos? active = null)
        {
            if (_sheet == null) return;
            // With no explicit active cell, a full-column range starts at the top visible row (row
            // 1 when rows are frozen) and a full-row range at the leftmost visible column.
            int topRow = _sheet.FrozenRows > 0 ? 1 : _sheet.TopRow;
            int leftCol = _sheet.FrozenColumns > 0 ? 1 : _sheet.LeftColumn;
            var pos = active ?? new CellPos(range.IsFullColumns ? topRow : range.Row1, range.IsFullRows ? leftCol : range.Col1);
            // An active cell outside the range falls back to its top-left, and a merged one snaps
            // to the merge origin.
            if (!range.Contains(pos)) pos = range.TopLeft;
            var merge = _sheet.GetMergeAt(pos.Row, pos.Col);
            _sheet.ActiveCell = merge?.TopLeft ?? pos;
            _anchor = range.TopLeft;
            _extendEnd = range.BottomRight;
            // Precedence is full sheet, then full columns, then full rows; only plain cell ranges
            // are widened to cover merges they cut through.
            _selectionKind = range.IsFullSheet ? SelectionKind.All
                : range.IsFullColumns ? SelectionKind.Columns
                : range.IsFullRows ? SelectionKind.Rows
                : SelectionKind.Cells;
            _sheet.Selection = _selectionKind == SelectionKind.Cells ? _sheet.ExpandToMerges(range) : range;
            EnsureVisible(range.IsFullColumns ? _sheet.TopRow : pos.Row, range.IsFullRows ? _sheet.LeftColumn : pos.Col);
            AfterSelectionChanged();
        }

        public void SelectAll()
        {
            if (_sheet == null) return;
            // Neither the active cell nor the scroll position changes.
            _selectionKind = SelectionKind.All;
            _anchor = new CellPos(1, 1);
            _extendEnd = new CellPos(A1.MaxRows, A1.MaxCols);
            _sheet.Selection = CellRange.All;
            AfterSelectionChanged();
        }

        /// <summary>Ctrl+A semantics: first press selects the current region, a
        /// second (when the region is already selected) selects the whole sheet.</summary>
        public void SelectAllSmart()
        {
            // When the active cell or any of its eight neighbours has content, the current region
            // is selected if it differs from the selection and is larger than one cell; otherwise,
            // for example on a second press, the whole sheet is selected.
            if (_sheet == null || _document == null) return;
            var active = _sheet.ActiveCell;
            if (_sheet.HasContent(active.Row, active.Col) || HasAdjacentContent(active))
            {
                var region = _document.CurrentRegion(_sheet, active);
                if (region != _sheet.Selection && !region.IsSingleCell)
                {
                    // The active cell stays where it is; only the anchor, end and selection
                    // change.
                    _anchor = region.TopLeft;
                    _extendEnd = region.BottomRight;
                    _selectionKind = SelectionKind.Cells;
                    _sheet.Selection = _sheet.ExpandToMerges(region);
                    AfterSelectionChanged();
                    return;
                }
            }
            SelectAll();
        }

        /// <summary>
        /// Looks at the eight surrounding cells, skipping positions above row 1 or left of column
        /// 1.
        /// </summary>
        private bool HasAdjacentContent(CellPos p)
        {
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                {
                    int r = p.Row + dr, c = p.Col + dc;
                    if (dr == 0 && dc == 0) continue;
                    if (r >= 1 && c >= 1 && _sheet!.HasContent(r, c)) return true;
                }
            return false;
        }

        /// <summary>
        /// c1 is the anchor and c2 the moving end, in either order; the active cell is the leftmost
        /// column at the top visible row, and that row is stored in _anchor and _extendEnd so later
        /// extension only changes columns.
        /// </summary>
        public void SelectColumns(int c1, int c2)
        {
            var sheet = _sheet!;
            int topRow = sheet.FrozenRows > 0 ? 1 : sheet.TopRow;
            _selectionKind = SelectionKind.Columns;
            _anchor = new CellPos(topRow, c1);
            _extendEnd = new CellPos(topRow, c2);
            sheet.ActiveCell = new CellPos(topRow, Math.Min(c1, c2));
            sheet.Selection = CellRange.Columns(Math.Min(c1, c2), Math.Max(c1, c2));
            AfterSelectionChanged();
        }

        /// <summary>
        /// Row counterpart of SelectColumns: r1 anchors, r2 moves, and the active cell is the top
        /// row at the leftmost visible column.
        /// </summary>
        public void SelectRows(int r1, int r2)
        {
            var sheet = _sheet!;
            int left = sheet.FrozenColumns > 0 ? 1 : sheet.LeftColumn;
            _selectionKind = SelectionKind.Rows;
            _anchor = new CellPos(r1, left);
            _extendEnd = new CellPos(r2, left);
            sheet.ActiveCell = new CellPos(Math.Min(r1, r2), left);
            sheet.Selection = CellRange.Rows(Math.Min(r1, r2), Math.Max(r1, r2));
            AfterSelectionChanged();
        }

        /// <summary>
        /// Moves the moving end while keeping _anchor: column selections use only col, row
        /// selections only row, and a whole-sheet selection ignores the call; e.g. anchor B2
        /// extended to D4 selects B2:D4 before merge widening.
        /// </summary>
        private void ExtendTo(int row, int col)
        {
            var sheet = _sheet!;
            row = Math.Clamp(row, 1, A1.MaxRows);
            col = Math.Clamp(col, 1, A1.MaxCols);
            switch (_selectionKind)
            {
                case SelectionKind.Columns:
                    _extendEnd = new CellPos(_extendEnd.Row, col);
                    sheet.Selection = CellRange.Columns(Math.Min(_anchor.Col, col), Math.Max(_anchor.Col, col));
                    EnsureVisible(sheet.TopRow, col);
                    break;
                case SelectionKind.Rows:
                    _extendEnd = new CellPos(row, _extendEnd.Col);
                    sheet.Selection = CellRange.Rows(Math.Min(_anchor.Row, row), Math.Max(_anchor.Row, row));
                    EnsureVisible(row, sheet.LeftColumn);
                    break;
                case SelectionKind.All:
                    // Returns before AfterSelectionChanged, so nothing is redrawn or raised.
                    return;
                default:
                    _extendEnd = new CellPos(row, col);
                    sheet.Selection = sheet.ExpandToMerges(new CellRange(_anchor, _extendEnd));
                    EnsureVisible(row, col);
                    break;
            }
            AfterSelectionChanged();
        }

        /// <summary>
        /// Steps from the moving corner, not the active cell, skipping hidden rows and columns.
        /// </summary>
        private void ExtendBy(int dr, int dc)
        {
            var p = _extendEnd;
            ExtendTo(NextVisibleRow(p.Row, dr), NextVisibleCol(p.Col, dc));
        }

        /// <summary>
        /// A merged active cell is left from the edge facing the direction of travel; for a merge
        /// B2:C4, Down starts from row 4 and lands on row 5, not row 3.
        /// </summary>
        public void MoveActive(int dr, int dc)
        {
            if (_sheet == null) return;
            var cur = _sheet.ActiveCell;
            int r = cur.Row, c = cur.Col;
            var merge = _sheet.GetMergeAt(r, c);
            if (merge != null)
            {
                // step out of the merge toward the direction of travel
                if (dr > 0) r = merge.Value.Row2;
                if (dr < 0) r = merge.Value.Row1;
                if (dc > 0) c = merge.Value.Col2;
                if (dc < 0) c = merge.Value.Col1;
            }
            // SelectCell then collapses the selection to the new cell.
            SelectCell(NextVisibleRow(r, dr), NextVisibleCol(c, dc));
        }

        /// <summary>
        /// Moves only the active cell and keeps the selection, wrapping within it; in A1:B2, Down
        /// from A2 wraps to B1, and past B2 it returns to A1, while horizontal moves wrap across
        /// rows the same way.
        /// </summary>
        private void MoveWithinSelection(int dr, int dc)
        {
            var sheet = _sheet!;
            var range = sheet.Selection;
            var cur = sheet.ActiveCell;
            int r = cur.Row, c = cur.Col;
            // As in MoveActive, a merged active cell is left from its edge in the direction of
            // travel.
            if (sheet.GetMergeAt(r, c) is { } from)
            {
                if (dr > 0) r = from.Row2;
                if (dc > 0) c = from.Col2;
            }
            if (dr != 0)
            {
                r += dr;
                if (r > range.Row2) { r = range.Row1; c = c + 1 > range.Col2 ? range.Col1 : c + 1; }
                else if (r < range.Row1) { r = range.Row2; c = c - 1 < range.Col1 ? range.Col2 : c - 1; }
            }
            if (dc != 0)
            {
                c += dc;
                if (c > range.Col2) { c = range.Col1; r = r + 1 > range.Row2 ? range.Row1 : r + 1; }
                else if (c < range.Col1) { c = range.Col2; r = r - 1 < range.Row1 ? range.Row2 : r - 1; }
            }
            // The active cell snaps to a merge origin, but scrolling uses the raw r, c.
            var merge = sheet.GetMergeAt(r, c);
            sheet.ActiveCell = merge?.TopLeft ?? new CellPos(r, c);
            EnsureVisible(r, c);
            AfterSelectionChanged();
        }

        /// <summary>Step from <paramref name="r"/> by <paramref name="dr"/>, skipping hidden rows.</summary>
        private int NextVisibleRow(int r, int dr)
        {
            // Each of the |dr| steps skips hidden rows; if no visible row is left before the sheet
            // edge, the last reached row is kept. With rows 3–4 hidden, stepping down from 2 gives
            // 5.
            if (dr == 0 || _sheet == null) return r;
            int dir = Math.Sign(dr);
            int result = r;
            for (int step = 0; step < Math.Abs(dr); step++)
            {
                int rr = result + dir;
                while (rr >= 1 && rr <= A1.MaxRows && _sheet.Layout.IsRowHidden(rr))
                    rr += dir;
                if (rr < 1 || rr > A1.MaxRows) break;
                result = rr;
            }
            return result;
        }

        /// <summary>Step from <paramref name="c"/> by <paramref name="dc"/>, skipping hidden columns.</summary>
        private int NextVisibleCol(int c, int dc)
        {
            // Column counterpart of NextVisibleRow, using column hiding.
            if (dc == 0 || _sheet == null) return c;
            int dir = Math.Sign(dc);
            int result = c;
            for (int step = 0; step < Math.Abs(dc); step++)
            {
                int cc = result + dir;
                while (cc >= 1 && cc <= A1.MaxCols && _sheet.Layout.IsColumnHidden(cc))
                    cc += dir;
                if (cc < 1 || cc > A1.MaxCols) break;
                result = cc;
            }
            return result;
        }

        /// <summary>Ctrl+arrow: jump to the edge of the current data block.</summary>
        private CellPos JumpEdge(CellPos from, int dr, int dc)
        {
            // Returns from unchanged when the first step would leave the sheet.
            var sheet = _sheet!;
            bool InBounds(int rr, int cc) => rr >= 1 && rr <= A1.MaxRows && cc >= 1 && cc <= A1.MaxCols;

            var bounds = sheet.UsedBounds;
            int r = from.Row, c = from.Col;
            int nr = r + dr, nc = c + dc;
            if (!InBounds(nr, nc)) return from;

            // If both the current cell and the next one are filled, the move runs to the last
            // filled cell of that run; with A1:A5 filled, Down from A1 gives A5.
            if (sheet.HasContent(r, c) && sheet.HasContent(nr, nc))
            {
                // both cells have content: move to end of the contiguous run
                while (true)
                {
                    int fr = nr + dr, fc = nc + dc;
                    if (!InBounds(fr, fc) || !sheet.HasContent(fr, fc)) break;
                    nr = fr; nc = fc;
                }
                return new CellPos(nr, nc);
            }

            // empty sheet: go straight to the sheet edge
            if (bounds == null)
                return new CellPos(dr > 0 ? A1.MaxRows : dr < 0 ? 1 : r, dc > 0 ? A1.MaxCols : dc < 0 ? 1 : c);

            // current cell empty (or next empty): move toward the next content or the used-range edge
            while (true)
            {
                // Past the used bounds toward the bottom or right, the move goes straight to the
                // sheet edge; toward the top or left from beyond them, it is first pulled back to
                // the used edge, so the empty gap is skipped.
                if (dr > 0 && nr > bounds.Value.Row2) return new CellPos(A1.MaxRows, c);
                if (dc > 0 && nc > bounds.Value.Col2) return new CellPos(r, A1.MaxCols);
                if (dr < 0 && nr > bounds.Value.Row2) nr = bounds.Value.Row2;
                if (dc < 0 && nc > bounds.Value.Col2) nc = bounds.Value.Col2;
                // Otherwise the first filled cell is the target; with A5 and A10 filled and A6–A9
                // empty, Down from A5 gives A10.
                if (sheet.HasContent(nr, nc)) return new CellPos(nr, nc);

                int fr = nr + dr, fc = nc + dc;
                // Reaching the sheet border without finding content stops on the last in-bounds
                // cell, e.g. row 1 when moving up.
                if (!InBounds(fr, fc)) return new CellPos(nr, nc);
                nr = fr; nc = fc;
            }
        }

        /// <summary>
        /// Shared tail of the selection changes: repaint, scroll bar update, then the public event.
        /// </summary>
        private void AfterSelectionChanged()
        {
            _surface.InvalidateVisual();
            UpdateScrollBars();
            SelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any pointer that is not a mouse, pen included, counts as touch.
        /// </summary>
        private static bool IsTouch(PointerEventArgs e) => e.Pointer.Type != PointerType.Mouse;
    }
}

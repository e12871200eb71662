/*
 * Draws everything on the spreadsheet canvas except the cells: the column and row headers with a
 * corner triangle, the frozen-pane divider lines, dashed resize guides with a size label, the
 * fill-handle target outline and a floating comment bubble. A nested SheetSurface control hands
 * its rendering to the owning view. When its arranged size changes, it refreshes the view's layout
 * cache and scroll bars and then posts a repaint. Header drawing walks the view's column and row
 * segment lists, split at the frozen segment counts, so that frozen and scrolling headers are
 * clipped separately. The drawing methods here read shared fields such as _sheet, _theme, the
 * header extents and the drag state without assigning them.
 */
using System.Buffers.Text;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using SheetCore.Core;

namespace SheetCore.App.Controls;

/// <summary>
/// Renders and edits a <see cref="SheetModel"/> on a pixel canvas with fully custom headers and grid.
/// </summary>
public sealed partial class SpreadsheetView : Grid
{
    /// <summary>The one drawn surface where the spreadsheet is rendered and edited.</summary>
    private sealed class SheetSurface : Control
    {
        /// <summary>
        /// The view that holds all layout state and does the real drawing; the surface only
        /// forwards to it.
        /// </summary>
        private readonly SpreadsheetView _owner;
        /// <summary>
        /// Arrange can run many times at the same size, so the layout cache and scroll bars are
        /// recomputed only when the final size differs from this stored one.
        /// </summary>
        private Size _lastSize;

        public SheetSurface(SpreadsheetView owner)
        {
            _owner = owner;
            ClipToBounds = true;
            // The surface itself never takes keyboard focus.
            Focusable = false;
            // Aliased edges keep the 1-pixel separators and grid lines on whole pixels instead of
            // smearing them over two, while text stays antialiased.
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            RenderOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
        }

        /// <summary>
        /// Passes the surface's own size, so the owner draws in local coordinates starting at 0,0.
        /// </summary>
        public override void Render(DrawingContext dc) => _owner.Render(dc, Bounds.Size);

        protected override Size ArrangeOverride(Size finalSize)
        {
            Size size = base.ArrangeOverride(finalSize);
            if (finalSize != _lastSize)
            {
                _lastSize = finalSize;
                _owner.UpdateLayoutCache();
                _owner.UpdateScrollBars();
                // The surface can be measured/arranged again while its own frame is still in
                // flight, so re-render once on the next frame.
                Dispatcher.UIThread.Post(_owner.InvalidateAll, DispatcherPriority.Render);
            }

            return size;
        }
    }
    /// <summary>
    /// The active pointer gesture; the overlay code reads it to choose resize guides or the fill
    /// outline, and any value other than None suppresses the comment bubble.
    /// </summary>
    private enum DragMode
    {
        None,
        SelectCells,
        SelectColumns,
        SelectRows,
        ResizeColumn,
        ResizeRow,
        FillHandle,
        PointRef,
        TouchPending,
        TouchPan,
        TouchPinch,
        TouchExtend
    }

    /// <summary>What a view row/column currently points to in the sheet.</summary>
    /// <remarks>Start is a screen pixel that already includes the header width, or the height for rows.</remarks>
    private readonly struct Seg
    {
        /// <summary>
        /// Example: a column segment with Start 110 and Size 64 covers screen x 110 up to End 174,
        /// exclusive.
        /// </summary>
        public Seg(int index, double start, double size)
        {
            Index = index;
            Start = start;
            Size = size;
        }

        public int Index { get; }
        public double Start { get; }
        public double Size { get; }
        public double End => Start + Size;
    }

    private enum SelectionKind
    {
        Cells,
        Columns,
        Rows,
        All
    }

    private static readonly Color[] RefColors =
    {
        Color.FromRgb(0x00, 0xE5, 0xFF), Color.FromRgb(0xFF, 0x2B, 0xD6),
        Color.FromRgb(0xFF, 0xC2, 0x4D), Color.FromRgb(0x2B, 0xFF, 0xA3),
        Color.FromRgb(0x9D, 0x7B, 0xFF), Color.FromRgb(0xFF, 0x7A, 0x45)
    };

    /// <summary>
    /// Paints the header backgrounds first, then the frozen and scrolling header ranges, then the
    /// separators, then the corner, so each later step overdraws the earlier ones.
    /// </summary>
    private void DrawHeaders(DrawingContext dc, Size size)
    {
        GridTheme theme = _theme;
        CellRange selection = _sheet.Selection;
        IBrush headerBrush = theme.HeaderBrush;
        IImmutableSolidColorBrush separator = theme.Brush(theme.HeaderBorder);
        IImmutableSolidColorBrush accent = theme.Brush(theme.Accent);
        // Base size 12.5 in touch mode or 11.5 otherwise, times HeaderScale, floored at 9 and
        // rounded to a half point; e.g. 11.5 × 1.3 = 14.95 → ×2 = 29.9 → 30 → 15.
        double fontSize = Math.Round(Math.Max(9d, (_touchMode ? 12.5 : 11.5) * HeaderScale) * 2) / 2;

        dc.FillRectangle(headerBrush, new Rect(0, 0, size.Width, _colHeaderH)); // keeps scrolled-over edges hidden
        dc.FillRectangle(headerBrush, new Rect(0, _colHeaderH, _rowHeaderW, Math.Max(0, size.Height - _colHeaderH)));
        // Frozen segments [0, _frozenColSegs) get a clip from the row header to _frozenColsEnd;
        // with nothing frozen the width clamps to 0 and ColumnHeaders returns at once.
        ColumnHeaders(0, _frozenColSegs, new Rect(_rowHeaderW, 0, Math.Max(0, _frozenColsEnd - _rowHeaderW), _colHeaderH));
        ColumnHeaders(_frozenColSegs, _cols.Count, new Rect(_frozenColsEnd, 0, Math.Max(0, size.Width - _frozenColsEnd), _colHeaderH));
        // Drawn after the column labels so that the bottom border lies on top of any selection
        // fill.
        dc.FillRectangle(separator, new Rect(0, _colHeaderH - 1, size.Width, 1));
        RowHeaders(0, _frozenRowSegs, new Rect(0, _colHeaderH, _rowHeaderW, Math.Max(0, _frozenRowsEnd - _colHeaderH)));
        RowHeaders(_frozenRowSegs, _rows.Count, new Rect(0, _frozenRowsEnd, _rowHeaderW, Math.Max(0, size.Height - _frozenRowsEnd)));
        dc.FillRectangle(separator, new Rect(_rowHeaderW - 1, 0, 1, size.Height));
        // Repaints the corner one pixel short on each side, erasing where the two separator lines
        // crossed it while leaving its right and bottom borders.
        dc.FillRectangle(headerBrush, new Rect(0, 0, _rowHeaderW - 1, _colHeaderH - 1));
        var corner = new StreamGeometry();
        using (StreamGeometryContext ctx = corner.Open())
        {
            const double d = 5;
            double right = _rowHeaderW - d;
            double bottom = _colHeaderH - d;
            // The triangle's legs are 10 px, or shorter in low headers; e.g. a 16 px header gives
            // min(10, 8) = 8.
            double len = Math.Min(10, _colHeaderH - 8);
            ctx.BeginFigure(new Point(right, bottom), true);
            ctx.LineTo(new Point(right, bottom - len));
            ctx.LineTo(new Point(right - len, bottom));
            ctx.EndFigure(true);
        }
        // The corner triangle turns accent-coloured only when the whole sheet is selected.
        dc.DrawGeometry(selection.IsFullSheet ? accent : theme.Brush(theme.HeaderText), null, corner);
        // Ends the drawing before the local functions declared below.
        return;

        // Renders one range of view segments inside a clip (frozen or scroll area).
        void ColumnHeaders(int from, int to, Rect clip)
        {
            if (clip.Width <= 0) return;
            using (dc.PushClip(clip))
                for (int s = from; s < to; s++)
                {
                    Seg seg = _cols[s];
                    // Matches by sheet column index against the inclusive Col1..Col2 range, not by
                    // segment position.
                    bool selected = seg.Index >= selection.Col1 && seg.Index <= selection.Col2;
                    if (selected)
                        dc.FillRectangle(theme.Brush(selection.IsFullColumns ? theme.HeaderSelectedStrong : theme.HeaderSelected),
                            new Rect(seg.Start, 0, seg.Size, _colHeaderH));
                    dc.FillRectangle(separator, new Rect(seg.End - 1, 0, 1, _colHeaderH));
                    // A jump of more than one in Index between neighbouring segments marks hidden
                    // columns, e.g. 4 then 7 means 5 and 6 are hidden; at the frozen cut the jump
                    // comes from scrolling, so it is not marked.
                    if (s + 1 < _cols.Count && _cols[s + 1].Index > seg.Index + 1 && s + 1 != _frozenColSegs)
                        dc.FillRectangle(accent, new Rect(seg.End - 2, 3, 2, _colHeaderH - 6)); // accent = hidden columns follow (but not at the cut)
                    FormattedText text = HeaderText(A1.ColumnName(seg.Index), selected, fontSize);
                    // A label wider than its column (e.g. a zoomed-out dozen columns) would bleed into its neighbors.
                    if (text.Width < seg.Size - 2)
                        dc.DrawText(text, new Point(Math.Round(seg.Start + (seg.Size - text.Width) / 2), Math.Round((_colHeaderH - text.Height) / 2)));
                    // The accent underline starts 1 px to the left so it also covers the previous
                    // column's separator.
                    if (selected) dc.FillRectangle(accent, new Rect(seg.Start - 1, _colHeaderH - 2, seg.Size + 1, 2));
                }
        }

        void RowHeaders(int from, int to, Rect clip)
        {
            // No frozen rows gives a zero-height clip here, so nothing is drawn.
            if (clip.Height <= 0) return;
            using (dc.PushClip(clip))
                for (int s = from; s < to; s++)
                {
                    Seg seg = _rows[s];
                    bool selected = seg.Index >= selection.Row1 && seg.Index <= selection.Row2;
                    if (selected)
                        dc.FillRectangle(theme.Brush(selection.IsFullRows ? theme.HeaderSelectedStrong : theme.HeaderSelected),
                            new Rect(0, seg.Start, _rowHeaderW, seg.Size));
                    dc.FillRectangle(separator, new Rect(0, seg.End - 1, _rowHeaderW, 1));
                    if (s + 1 < _rows.Count && _rows[s + 1].Index > seg.Index + 1 && s + 1 != _frozenRowSegs)
                        dc.FillRectangle(accent, new Rect(3, seg.End - 2, _rowHeaderW - 6, 2));
                    // The label is the segment's Index formatted as an invariant number, whereas
                    // columns go through A1.ColumnName.
                    FormattedText text = HeaderText(seg.Index.ToString(CultureInfo.InvariantCulture), selected, fontSize);
                    // Allows text up to 2 px taller than the row before dropping the label.
                    if (text.Height < seg.Size + 2) // skip labels in absurdly flattened rows
                        dc.DrawText(text, new Point(Math.Round(_rowHeaderW - text.Width - 8), Math.Round(seg.Start + (seg.Size - text.Height) / 2)));
                    if (selected) dc.FillRectangle(accent, new Rect(_rowHeaderW - 2, seg.Start - 1, 2, seg.Size + 1));
                }
        }
    }

    /// <summary>
    /// Each divider is a 3 px band at alpha 80 spanning End-2 to End+1, with a solid 1 px line at
    /// End-1 drawn over its middle.
    /// </summary>
    private void DrawFrozenLines(DrawingContext dc, Size size)
    {
        SheetModel sheet = _sheet;
        Color line = _theme.FrozenLine;
        IImmutableSolidColorBrush halo = _theme.Brush(Color.FromArgb(80, line.R, line.G, line.B));
        IImmutableSolidColorBrush solid = _theme.Brush(line);
        if (sheet.FrozenColumns > 0)
        {
            dc.FillRectangle(halo, new Rect(_frozenColsEnd - 2, 0, 3, size.Height));
            dc.FillRectangle(solid, new Rect(_frozenColsEnd - 1, 0, 1, size.Height));
        }
        if (sheet.FrozenRows > 0)
        {
            dc.FillRectangle(halo, new Rect(0, _frozenRowsEnd - 2, size.Width, 3));
            dc.FillRectangle(solid, new Rect(0, _frozenRowsEnd - 1, size.Width, 1));
        }
    }

    /// <summary>
    /// Clamps the box so it stays on screen: with width 800 and text 100 wide, x is at most 680,
    /// and the box is text plus 16 wide.
    /// </summary>
    private void DrawLabel(DrawingContext dc, string label, Point pos, Size bounds)
    {
        var text = new FormattedText(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 12, _theme.Brush(Color.FromRgb(0xE6, 0xED, 0xF7)));
        var r = new Rect(Math.Min(pos.X, Math.Max(0, bounds.Width - text.Width - 20)),
            Math.Min(pos.Y, Math.Max(0, bounds.Height - text.Height - 12)), text.Width + 16, text.Height + 8);
        dc.DrawRectangle(_theme.Brush(Color.FromArgb(238, 10, 17, 31)), new ImmutablePen(_theme.Brush(_theme.Accent), 1), r, 5, 5);
        dc.DrawText(text, new Point(r.X + 8, r.Y + 4));
    }

    private void DrawDragFeedback(DrawingContext dc, Size size)
    {
        GridTheme theme = _theme;
        if (_dragMode == DragMode.ResizeColumn || _dragMode == DragMode.ResizeRow)
        {
            // A dashed pen, 4 px on and 3 px off; the +0.5 below centres the 1 px line on a pixel
            // so the aliased stroke stays one pixel wide.
            var guide = new ImmutablePen(theme.Brush(theme.Accent), 1, new ImmutableDashStyle(new[] { 4d, 3d }, 0));
            string label;
            Point pos;
            if (_dragMode == DragMode.ResizeColumn)
            {
                dc.DrawLine(guide, new Point(_resizeEdge + 0.5, 0), new Point(_resizeEdge + 0.5, size.Height));
                // A drag past the opposite edge can make the new size negative, and it is shown as
                // 0.
                double px = Math.Max(0, _resizeNewSize);
                // Shows the SheetLayout.PixelsToChars value with up to two decimals in the current
                // culture, then the raw size rounded to whole pixels.
                label = $"Breite: {SheetLayout.PixelsToChars(px).ToString("0.##", CultureInfo.CurrentCulture)} ({px:0} Pixel)";
                pos = new Point(_resizeEdge + 8, _colHeaderH + 6);
            }
            else
            {
                dc.DrawLine(guide, new Point(0, _resizeEdge + 0.5), new Point(size.Width, _resizeEdge + 0.5));
                double px = Math.Max(0, _resizeNewSize);
                label = $"Höhe: {SheetLayout.PixelsToPoints(px).ToString("0.##", CultureInfo.CurrentCulture)} ({px:0} Pixel)";
                pos = new Point(_rowHeaderW + 8, _resizeEdge + 6);
            }
            DrawLabel(dc, label, pos, size);
        }
        else if (_dragMode == DragMode.FillHandle && _fillTarget is { } target)
        {
            // RangeRectApprox may give no rectangle, and then nothing is outlined; otherwise the
            // outline grows 1 px to the left and top so the 2 px stroke sits around the range.
            if (RangeRectApprox(target) is { } r)
                dc.DrawRectangle(null, new ImmutablePen(theme.Brush(theme.FillHandle), 2, new ImmutableDashStyle(new[] { 3d, 2d }, 0)),
                    new Rect(r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1));
        }
    }

    private void DrawCommentBubble(DrawingContext dc, Size size)
    {
        // No bubble while editing or during any drag, so it never covers the editor or drag
        // feedback.
        if (_sheet is null || _isEditing || _dragMode != DragMode.None) return;
        CellPos? pos = _commentCell;
        // With no comment cell set, touch mode falls back to the active cell.
        if (pos is null && _touchMode) pos = _sheet.ActiveCell; // touch: the bubble belongs to the selected cell
        if (pos is not { } cell) return;
        CellVisual visual = _sheet.GetVisual(cell.Row, cell.Col);
        // Needs both the comment flag and non-blank text.
        if (!visual.HasComment || string.IsNullOrWhiteSpace(visual.Comment)) return;
        Rect? cellRect = CellRectOnScreen(cell.Row, cell.Col);
        if (cellRect is not { } rc) return; // cell not visible

        var text = new FormattedText(visual.Comment.Trim(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            Typeface.Default, 13, _theme.Brush(Color.FromRgb(0xE6, 0xED, 0xF7)))
        {
            // Wraps between 120 and 300 px, narrowing with small views; e.g. a 200 px wide view
            // gives min(300, max(120, 160)) = 160, at most 12 lines.
            MaxTextWidth = Math.Min(300, Math.Max(120, size.Width - 40)),
            MaxLineCount = 12
        };
        const double padH = 10, padV = 7;
        double w = text.Width + padH * 2, h = text.Height + padV * 2;

        // Prefer the right of the cell; flip to the left, then below, anywhere that fits.
        double x = rc.Right + 6;
        double y = rc.Top;
        // Example: a 640 px view, cell right edge 600 and a 200 px bubble: 806 > 636, so x =
        // max(4, left − 206).
        if (x + w > size.Width - 4) x = Math.Max(4, rc.Left - w - 6);
        // When the left side does not fit either, the bubble moves below the cell, aligned with
        // its left edge where possible.
        if (x < 4)
        {
            x = Math.Max(4, Math.Min(rc.Left, size.Width - w - 4));
            y = rc.Bottom + 6;
        }
        // Pushed up to fit the bottom, but never above the column header plus 2 px.
        if (y + h > size.Height - 4) y = Math.Max(_colHeaderH + 2, size.Height - h - 4);

        var bubble = new Rect(x, y, w, h);
        dc.DrawRectangle(_theme.Brush(Color.FromArgb(242, 16, 24, 42)),
            new ImmutablePen(_theme.Brush(_theme.CommentMarker), 1), bubble, 7, 7, BoxShadows.Parse("0 4 14 0 #80000000"));
        dc.DrawText(text, new Point(x + padH, y + padV));
    }

    // ---------- lazy text measurement + view-level caches ----------

    /// <summary>Measured text of exactly one cell + the inputs that make it valid.</summary>
    private sealed class CachedText
    {
        public CachedText(FormattedText text, string source, double maxWidth, IBrush brush)
        {
            Text = text;
            Source = source;
            MaxWidth = maxWidth;
            Brush = brush;
        }

        /// <summary>
        /// Reused only while Source, MaxWidth and Brush still match the values the caller would use
        /// now.
        /// </summary>
        public FormattedText Text { get; }
        public string Source { get; }
        public double MaxWidth { get; }
        public IBrush Brush { get; }
    }

    private static readonly char[] LineBreaks = { '\n', '\r' };
}

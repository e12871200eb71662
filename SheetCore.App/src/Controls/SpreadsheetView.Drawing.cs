using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using SheetCore.Core;
using Avalonia.Media.Imaging;
using ClosedXML.Excel.Drawings;
using Avalonia.Threading;
using System.Linq;
using System.Text.RegularExpressions;

namespace SheetCore.App.Controls;


public sealed partial class SpreadsheetView : Grid
{
    /// <summary>
    /// A strip the width of one column segment, painted with that cell's own fill
    /// (or the theme background when it has none), so overflowing text covers the
    /// gridline underneath. rightSide starts the strip one pixel to the left.
    /// </summary>
    private void PaintOverflowPatch(DrawingContext dc, int row, Seg s, Rect cell, bool rightSide)
    {
        uint? fill = _sheet.GetVisual(row, s.Index).FillArgb;
        var brush = fill.HasValue ? _theme.Brush(fill.Value) : _theme.Brush(_theme.Background);
        // On the right side the strip starts one pixel left so it also covers the gridline at the
        // segment's start.
        var r = rightSide
            ? new Rect(s.Start - 1, cell.Top, s.Size, Math.Max(0, cell.Height - 1))
            : new Rect(s.Start, cell.Top, s.Size, Math.Max(0, cell.Height - 1));
        dc.FillRectangle(brush, r);
    }

    /// <summary>Draws text at the cell's text rotation, centred on the cell
    /// (1–90 = rotated upwards, 91–180 = rotated downwards, 255 = stacked).</summary>
    private void DrawRotatedText(DrawingContext dc, CellVisual v, string text, Rect cell, IBrush brush)
    {
        // Rotation 1–90 turns the text counter-clockwise (upwards) and 91–180 turns it clockwise
        // by Rotation − 90, so 135 gives 45°. 255 stacks one character per line, unrotated. 0
        // stays 0.
        double rot; if (v.Rotation == 255) { text = string.Join("\n", text.ToCharArray()); rot = 0; }
        else if (v.Rotation <= 90) rot = -v.Rotation;
        else rot = v.Rotation - 90;   // OOXML 91–180: rotated downwards
        var ft = GetText(v, text, brush, 0);
        if (v.Rotation == 255) ft.TextAlignment = TextAlignment.Center;
        // Width and height are one pixel short so text never paints over the right or bottom
        // gridline.
        using (dc.PushClip(new Rect(cell.X, cell.Y, Math.Max(0, cell.Width - 1), Math.Max(0, cell.Height - 1))))
        {
            var c = new Point(cell.Left + cell.Width / 2, cell.Top + cell.Height / 2);
            // Avalonia matrices apply left to right: move the centre to the origin, rotate, then
            // move back, so the text turns about the cell centre.
            var m = Matrix.CreateTranslation(-c.X, -c.Y) * Matrix.CreateRotation(rot * Math.PI / 180)
                    * Matrix.CreateTranslation(c.X, c.Y);
            // Stacked text centres on its block width. Other text centres on
            // WidthIncludingTrailingWhitespace, so trailing spaces shift it.
            using (dc.PushTransform(m))
                dc.DrawText(ft, new Point(v.Rotation == 255 ? c.X - ft.Width / 2 : c.X - ft.WidthIncludingTrailingWhitespace / 2,
                                          c.Y - ft.Height / 2));
        }
    }

    private IBrush ResolveForeground(CellVisual v)
    {
        var theme = _theme;
        if (v.FontArgb.HasValue)
        {
            // An explicit font colour on an unfilled cell that is near-invisible against
            // the theme background is replaced by the theme text colour, like the borders.
            uint f = v.FontArgb.Value;
            if (!v.FillArgb.HasValue)
            {
                double fl = ColorResolver.Luminance(f);
                // Thresholds: on dark themes a colour darker than 0.30 is replaced, and on light
                // themes one brighter than 0.93.
                if (theme.IsDark && fl < 0.30) return theme.Brush(theme.CellText);
                if (!theme.IsDark && fl > 0.93) return theme.Brush(theme.CellText);
            }
            return theme.Brush(f);
        }
        if (v.FillArgb.HasValue)
        {
            uint bg = v.FillArgb.Value;
            // An automatic colour contrasts with the fill: black when its luminance is above 0.55,
            // white otherwise.
            return ColorResolver.Luminance(bg) > 0.55 ? theme.Brush(0xFF000000) : theme.Brush(0xFFFFFFFF);
        }
        return theme.Brush(theme.CellText);
    }
    
    /// <summary>Typeface for a cell font, cached per (name, bold, italic).</summary>
    private Typeface GetTypeface(string name, bool bold, bool italic)
    {
        // The key holds the raw font name. MapFontName runs only on a miss.
        var key = (name, bold, italic);
        if (!_typefaces.TryGetValue(key, out var tf))
        {
            tf = new Typeface(new FontFamily(MapFontName(name)),
                italic ? FontStyle.Italic : FontStyle.Normal,
                bold ? FontWeight.Bold : FontWeight.Normal);
            _typefaces[key] = tf;
        }
        return tf;
    }

    /// <summary>Cached FormattedText for a cell's current (visual, text, width, brush). Text
    /// rendering is the dominant per-frame cost on a densely-filled sheet, so the layout is
    /// reused across frames.</summary>
    private FormattedText GetText(CellVisual v, string text, IBrush brush, double maxWidth)
    {
        // Hit only for the same text, a width within half a pixel, and the same brush instance.
        // One entry is kept per CellVisual, and a miss replaces it.
        if (_textCache.TryGetValue(v, out var c) && c.Source == text
            && Math.Abs(c.MaxWidth - maxWidth) < 0.5 && ReferenceEquals(c.Brush, brush))
            return c.Text;
        var ft = CreateText(v, text, brush, maxWidth);
        _textCache[v] = new CachedText(ft, text, maxWidth, brush);
        return ft;
    }

    /// <summary>Width of a single "#" in the cell's font at the current zoom, cached per
    /// font name, size and style.</summary>
    private double HashWidth(CellVisual v, IBrush brush)
    {
        // The key holds the zoomed point size, so each zoom level measures its own "#".
        var key = (v.FontName, v.FontSizePt * Zoom, v.Bold, v.Italic);
        if (!_hashWidths.TryGetValue(key, out var w))
        {
            w = CreateText(v, "#", brush, 0).WidthIncludingTrailingWhitespace;
            _hashWidths[key] = w;
        }
        return w;
    }

    private FormattedText CreateText(CellVisual v, string text, IBrush brush, double maxWidth, double? zoom = null)
    {
        var tf = GetTypeface(v.FontName, v.Bold, v.Italic);
        // Never below one pixel.
        double size = Math.Max(1.0, v.FontSizePt * 96.0 / 72.0 * (zoom ?? Zoom));
        var ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, size, brush);
        // Alignment only has a box to work in when a width is given. Otherwise the caller places
        // the text.
        if (maxWidth > 0)
        {
            ft.MaxTextWidth = maxWidth;
            ft.TextAlignment = v.EffectiveHorizontal switch
            {
                HAlign.Center => TextAlignment.Center,
                HAlign.Right => TextAlignment.Right,
                HAlign.Justify => TextAlignment.Justify,
                _ => TextAlignment.Left,
            };
        }
        if (v.Underline || v.Strikethrough)
        {
            var decorations = new TextDecorationCollection();
            if (v.Underline) decorations.AddRange(TextDecorations.Underline);
            if (v.Strikethrough) decorations.AddRange(TextDecorations.Strikethrough);
            ft.SetTextDecorations(decorations);
        }
        return ft;
    }

    /// <summary>
    /// Width of <paramref name="text"/> in the cell's font at 100% zoom, or its height
    /// when wrapped at <paramref name="wrapWidth"/>.
    /// </summary>
    internal double MeasureCellText(CellVisual v, string text, double wrapWidth = 0)
    {
        // Zoom 1 keeps measurements independent of the current zoom. The brush colour has no
        // effect on size.
        var ft = CreateText(v, text, Brushes.Black, wrapWidth, 1);
        return wrapWidth > 0 ? ft.Height : ft.WidthIncludingTrailingWhitespace;
    }

    /// <summary>
    /// The height the text needs at 100% zoom when wrapped at <paramref name="wrapWidth"/>.
    /// </summary>
    internal double MeasureCellTextHeight(CellVisual v, string text, double wrapWidth)
        => CreateText(v, text.Length == 0 ? "Xg" : text, Brushes.Black, wrapWidth, 1).Height;

    /// <summary>Draws the requested edges of the cell's own border.</summary>
    private void DrawBorders(DrawingContext dc, CellVisual v, Rect cell, bool l, bool t, bool r, bool b)
    {
        // Edges sit one pixel up and left of the cell box, on the gridline shared with the
        // neighbour.
        if (l && v.Left.IsVisible) DrawEdge(dc, v.Left, v, cell.Left - 1, cell.Top - 1, cell.Left - 1, cell.Bottom - 1, vertical: true);
        if (t && v.Top.IsVisible) DrawEdge(dc, v.Top, v, cell.Left - 1, cell.Top - 1, cell.Right - 1, cell.Top - 1, vertical: false);
        if (r && v.Right.IsVisible) DrawEdge(dc, v.Right, v, cell.Right - 1, cell.Top - 1, cell.Right - 1, cell.Bottom - 1, vertical: true);
        if (b && v.Bottom.IsVisible) DrawEdge(dc, v.Bottom, v, cell.Left - 1, cell.Bottom - 1, cell.Right - 1, cell.Bottom - 1, vertical: false);
    }

    private void DrawEdge(DrawingContext dc, BorderEdge e, CellVisual v, double x1, double y1, double x2, double y2, bool vertical)
    {
        uint argb = e.Argb; var theme = _theme;
        if (!v.FillArgb.HasValue)
        {
            double lum = ColorResolver.Luminance(argb);
            // Only unfilled cells on a dark theme swap a near-black border (luminance below 0.25)
            // for the automatic border colour.
            if (theme.IsDark && lum < 0.25) argb = theme.BorderAuto.ToUInt32();
        }
        var brush = theme.Brush(argb);
        // Line thickness scales with zoom but only to 1 or 2: zoom 1.4 gives 1, while 1.6 and 3
        // both give 2.
        double s = Math.Clamp(Math.Round(Zoom), 1, 2);
        switch (e.Line)
        {
            case BorderLine.Dashed:
            case BorderLine.Dotted:
            case BorderLine.Hair:
                {
                    // Pens are cached per colour and style. Dotted and Hair share the 1-on-1-off
                    // pattern but have separate entries.
                    if (!_borderPens.TryGetValue((argb, e.Line), out var dashPen))
                    {
                        dashPen = new ImmutablePen(brush, 1,
                            e.Line == BorderLine.Dashed
                                ? new ImmutableDashStyle(new[] { 3.0, 2.0 }, 0)
                                : new ImmutableDashStyle(new[] { 1.0, 1.0 }, 0),
                            PenLineCap.Flat, PenLineJoin.Miter);
                        _borderPens[(argb, e.Line)] = dashPen;
                    }
                    // The half-pixel offset centres the 1px pen on a pixel row or column so it
                    // stays crisp.
                    dc.DrawLine(dashPen, new Point(x1 + 0.5, y1 + 0.5), new Point(x2 + 0.5, y2 + 0.5));
                    break;
                }
            case BorderLine.Double:
                {
                    // Two crisp single-pixel lines, one either side of the edge.
                    if (vertical)
                    {
                        // One pixel either side leaves the edge pixel itself as the gap.
                        dc.FillRectangle(brush, new Rect(x1 - 1, y1, 1, y2 - y1 + 1));
                        dc.FillRectangle(brush, new Rect(x1 + 1, y1, 1, y2 - y1 + 1));
                    }
                    else
                    {
                        dc.FillRectangle(brush, new Rect(x1, y1 - 1, x2 - x1 + 1, 1));
                        dc.FillRectangle(brush, new Rect(x1, y1 + 1, x2 - x1 + 1, 1));
                    }
                    break;
                }
            default:
                {
                    int wpt = e.Line == BorderLine.Medium ? 2
                        : (e.Line == BorderLine.Thick ? 3 : 1);
                    // Worked numbers: a 1px line gives halfBefore 0. A 2px line also gives 0 and
                    // grows right or down from the edge. A 3px line gives 1, so it is centred on
                    // the edge. A Medium line at s = 2 is 4px wide with halfBefore 1.
                    double w = wpt * s, halfBefore = Math.Floor((w - 1) / 2.0);
                    if (vertical) dc.FillRectangle(brush, new Rect(x1 - halfBefore, y1, w, y2 - y1 + 1));
                    else dc.FillRectangle(brush, new Rect(x1, y1 - halfBefore, x2 - x1 + 1, w));
                    break;
                }
        }
    }

    /// <summary>
    /// ci0..ci1 and ri0..ri1 are exclusive ranges of visible segments with ascending Index. Returns
    /// null when the range has no visible column or row here.
    /// </summary>
    private Rect? RegionRangeRect(CellRange range, int ci0, int ci1, int ri0, int ri1, Rect clip)
    {
        int firstCol = _cols[ci0].Index, lastCol = _cols[ci1 - 1].Index, firstRow = _rows[ri0].Index, lastRow = _rows[ri1 - 1].Index;
        if (range.Col2 < firstCol || range.Col1 > lastCol || range.Row2 < firstRow || range.Row1 > lastRow) return null; // not visible
        // Edges that continue off-screen sit 8px past the clip, so outlines are cut off there
        // instead of closing at the pane edge.
        double x1 = clip.Left - 8, x2 = clip.Right + 8, y1 = clip.Top - 8, y2 = clip.Bottom + 8;
        if (range.Col1 >= firstCol)
        {
            x1 = double.NaN;
            // A hidden first column makes the box start at the next visible column.
            for (int ci = ci0; ci < ci1; ci++) if (_cols[ci].Index >= range.Col1) { x1 = _cols[ci].Start; break; }
            if (double.IsNaN(x1)) return null;
        }
        if (range.Col2 <= lastCol)
        {
            x2 = double.NaN;
            for (int ci = ci1 - 1; ci >= ci0; ci--) if (_cols[ci].Index <= range.Col2) { x2 = _cols[ci].End; break; }
            if (double.IsNaN(x2)) return null;
        }
        if (range.Row1 >= firstRow)
        {
            y1 = double.NaN;
            for (int ri = ri0; ri < ri1; ri++) if (_rows[ri].Index >= range.Row1) { y1 = _rows[ri].Start; break; }
            if (double.IsNaN(y1)) return null;
        }
        if (range.Row2 <= lastRow)
        {
            y2 = double.NaN;
            for (int ri = ri1 - 1; ri >= ri0; ri--) if (_rows[ri].Index <= range.Row2) { y2 = _rows[ri].End; break; }
            if (double.IsNaN(y2)) return null;
        }
        // A range lying wholly in hidden columns or rows leaves x2 <= x1 or y2 <= y1.
        if (x2 <= x1 || y2 <= y1) return null;
        return new Rect(x1, y1, x2 - x1, y2 - y1);
    }

    /// <summary>Selection pens, cached per theme so they are not recreated every frame.</summary>
    private void EnsureSelectionPens()
    {
        // Pens are rebuilt only when the theme instance changes.
        if (ReferenceEquals(_selPenTheme, _theme) && _selPen is not null) return;
        var border = _theme.SelectionBorder;
        _selPen = new ImmutablePen(_theme.Brush(border), 2.0);
        _selGlow1 = new ImmutablePen(_theme.Brush(Color.FromArgb(64, border.R, border.G, border.B)), 5.0);
        _selGlow2 = new ImmutablePen(_theme.Brush(Color.FromArgb(28, border.R, border.G, border.B)), 9.0);
        _selPenTheme = _theme;
    }

    private void DrawSelection(DrawingContext dc, int ci0, int ci1, int ri0, int ri1, Rect clip)
    {
        var sheet = _sheet; var range = sheet.Selection;
        var rect = RegionRangeRect(range, ci0, ci1, ri0, ri1, clip);
        if (rect is null) return;
        EnsureSelectionPens();
        var r = rect.Value;
        // The selection fill covers the whole range but leaves out the active cell
        // (or the merged block holding it).
        var activeBlock = sheet.GetMergeAt(sheet.ActiveCell.Row, sheet.ActiveCell.Col) is { } gm
            ? gm : CellRange.Single(sheet.ActiveCell);
        // When the selection is only the active cell or its merged block, no fill is drawn.
        if (range != activeBlock)
        {
            // EvenOdd punches the active cell out of the band. The hole is one pixel smaller to
            // match the cell interior.
            var band = new GeometryGroup { FillRule = FillRule.EvenOdd };
            band.Children.Add(new RectangleGeometry(r));
            if (RegionRangeRect(activeBlock, ci0, ci1, ri0, ri1, clip) is { } ar)
                band.Children.Add(new RectangleGeometry(new Rect(ar.X, ar.Y, Math.Max(0, ar.Width - 1), Math.Max(0, ar.Height - 1))));
            dc.DrawGeometry(_theme.Brush(_theme.SelectionFill), null, band);
        }
        // Grown one pixel up and left to sit on the gridlines, like the borders.
        var selRect = new Rect(r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1);
        // Widest and faintest first, so the solid 2px pen ends on top.
        dc.DrawRectangle(null, _selGlow2, selRect);                   // outermost soft halo
        dc.DrawRectangle(null, _selGlow1, selRect);
        dc.DrawRectangle(null, _selPen!, selRect);
        // Excel's fill-handle: a small square at the bottom-right corner of the
        // selection (hidden while editing). On touch DrawTouchHandle draws it instead.
        if (!_isEditing && !_touchMode)
        {
            // Excel hides the fill handle on whole-column/whole-row selections.
            if (range.IsFullRows || range.IsFullColumns) return;
            int hci = -1, hri = -1;
            // The handle is drawn only when the selection's last column and last row are both
            // visible in this pane.
            for (int ci = ci0; ci < ci1; ci++) if (_cols[ci].Index == range.Col2) hci = ci;
            for (int ri = ri0; ri < ri1; ri++) if (_rows[ri].Index == range.Row2) hri = ri;
            if (hci >= 0 && hri >= 0)
            {
                double hx = _cols[hci].End - 1, hy = _rows[hri].End - 1;
                var fh = _theme.FillHandle;
                // A 12px translucent halo, a 9px background ring and a 7px solid square, all
                // centred on the corner.
                dc.FillRectangle(_theme.Brush(Color.FromArgb(85, fh.R, fh.G, fh.B)), new Rect(hx - 6, hy - 6, 12, 12));
                dc.FillRectangle(_theme.Brush(_theme.Background), new Rect(hx - 4, hy - 4, 9, 9));
                dc.FillRectangle(_theme.Brush(fh), new Rect(hx - 3, hy - 3, 7, 7));
            }
        }
    }

    private void DrawTouchHandle(DrawingContext dc)
    {
        // Hidden during a fill-handle drag.
        if (!_touchMode || _dragMode == DragMode.FillHandle) return;
        if (TouchHandleCenter() is not Point cen) return;
        var border = _theme.SelectionBorder;
        dc.DrawEllipse(_theme.Brush(Color.FromArgb(64, border.R, border.G, border.B)), null, cen, 13, 13);
        dc.DrawEllipse(_theme.Brush(_theme.Background), new ImmutablePen(_theme.Brush(border), 2.5), cen, 7.5, 7.5);
    }

    /// <summary>The dashed "marching ants" marquee around the copied range. Only drawn
    /// while the same sheet is shown and the range is on screen.</summary>
    private void DrawMarquee(DrawingContext dc, Size size)
    {
        if (_marqueeRange is not { } range || !ReferenceEquals(_marqueeSheet, _sheet) || _sheet is null) return;
        var rect = RangeRectApprox(range);
        if (rect is null) return;
        var b = rect.Value;
        var color = _theme.CopyMarquee;
        // The clip keeps the marquee off the row and column headers.
        using (dc.PushClip(new Rect(_rowHeaderW, _colHeaderH, Math.Max(0, size.Width - _rowHeaderW), Math.Max(0, size.Height - _colHeaderH))))
        {
            var rr = new Rect(b.X - 1, b.Y - 1, Math.Max(0, b.Width + 1), Math.Max(0, b.Height + 1));
            dc.DrawRectangle(null, new ImmutablePen(_theme.Brush(Color.FromArgb(69, color.R, color.G, color.B)), 5.0), rr);   // soft copy-marquee glow
            // Advancing _marqueeOffset shifts the dash phase, which makes the dashes march.
            var pen = new ImmutablePen(_theme.Brush(color), 2.0, new ImmutableDashStyle([3.0, 2.0], -_marqueeOffset / 2));
            dc.DrawRectangle(null, pen, rr);
        }
    }


    /// <summary>Excel formula-reference highlighting while editing a formula: each distinct
    /// cell/range the formula references gets a tinted box and a matching coloured border.</summary>
    private void DrawReferenceHighlights(DrawingContext dc, int ci0, int ci1, int ri0, int ri1, Rect clip)
    {
        if (!_isEditing || _refHighlights.Count == 0) return;
        foreach (var (range, color) in _refHighlights)
        {
            var rect = RegionRangeRect(range, ci0, ci1, ri0, ri1, clip);
            if (rect is null) continue;
            var r = rect.Value;
            dc.FillRectangle(_theme.Brush(Color.FromArgb(34, color.R, color.G, color.B)), r);   // light fill
            var pen = new ImmutablePen(_theme.Brush(color), 2.0, new ImmutableDashStyle([2.5, 1.5], 0));
            dc.DrawRectangle(null, pen, new Rect(r.X - 1, r.Y - 1, r.Width + 1, r.Height + 1));
        }
    }

    /// <summary>Cell references in the formula being edited, in order of appearance, with a palette colour.
    /// Skips string literals and references to other sheets; ignores anything that isn't a valid A1 range.</summary>
    private void UpdateReferenceHighlights(string text)
    {
        _refHighlights.Clear();
        if (!text.StartsWith('=') || _sheet is null) return;
        // Blank string literals first (same length) so a "B2" inside quotes isn't matched.
        string scrub = Regex.Replace(text, "\"[^\"]*\"", m => new string(' ', m.Length));
        int colorIndex = 0;
        foreach (Match m in RefRegex().Matches(scrub))
        {
            if (m.Groups["sheet"].Success)
            {
                // Example: 'My Sheet'! first loses its leading quote, then the "!", then the
                // trailing quote, giving My Sheet.
                var prefix = m.Groups["sheet"].Value.Trim('\'').TrimEnd('!').Trim('\'');
                if (!string.Equals(prefix, _sheet.Name, StringComparison.OrdinalIgnoreCase)) continue; // another sheet
            }
            CellRange range = default;
            if (!A1.TryParseRange(m.Groups["ref"].Value, out range)) continue;
            // Colours cycle through the palette. colorIndex only advances on references that parse, so
            // skipped matches don't use up a colour.
            _refHighlights.Add((range, RefColors[colorIndex++ % RefColors.Length]));
            // The check runs after the add, so at most 41 boxes are kept.
            if (_refHighlights.Count > 40) return;   // don't let a pathological formula flood the overlay
        }
    }

    /// <summary>
    /// The lookbehind skips refs glued to a name, and the lookahead skips ones followed by "(", so
    /// function names such as LOG10( are not taken as cells. Columns are 1–3 letters and rows 1–7
    /// digits, each optionally prefixed with $.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Za-z0-9_\.])(?<sheet>(?:'[^']+'|[A-Za-z0-9_\.]+)!)?(?<ref>\$?[A-Za-z]{1,3}\$?\d{1,7}(?::\$?[A-Za-z]{1,3}\$?\d{1,7})?)(?![A-Za-z0-9_\(])")]
    private static partial Regex RefRegex();


    /// <summary>Draws the sheet's pictures whose top-left anchor cell lies in the given
    /// frozen/scrolling pane.</summary>
    private void DrawPictures(DrawingContext dc, Rect clip, bool frozenC, bool frozenR)
    {
        var ws = _sheet.Worksheet;
        IXLPictures pics;
        // If reading the picture collection throws, the sheet is treated as having none.
        try { pics = ws.Pictures; }
        catch { return; }               // no drawings sub-document
        if (pics.Count == 0) return;
        double z = Zoom;
        foreach (var p in pics)
        {
            // A picture that fails to place or decode is skipped, and the rest still draw.
            try
            {
                var tl = p.TopLeftCell;
                int r = tl.Address.RowNumber, c = tl.Address.ColumnNumber;
                // Each picture is drawn only in the pane matching its anchor cell's frozen status.
                if ((c <= _sheet.FrozenColumns) != frozenC || (r <= _sheet.FrozenRows) != frozenR) continue;
                // Offsets from the anchor cell and the picture size are scaled by zoom.
                var rect = new Rect(ColX(c, frozenC) + p.Left * z, RowY(r, frozenR) + p.Top * z,
                    p.Width * z, p.Height * z);
                if (!rect.Intersects(clip)) continue;
                // A failed decode caches null, so it is not retried every frame.
                var key = ws.Name + "|" + p.Name + "|" + p.Id;
                if (!_pictureCache.TryGetValue(key, out var bmp))
                {
                    bmp = LoadImage(p.ImageStream);
                    _pictureCache[key] = bmp;
                }
                if (bmp != null) dc.DrawImage(bmp, rect);
            }
            catch { }
        }
    }


    private static Bitmap? LoadImage(System.IO.MemoryStream? stream)
    {
        if (stream == null) return null;
        try
        {
            // Decode from a copy of the bytes, leaving the picture's own stream untouched.
            using var copy = new System.IO.MemoryStream(stream.ToArray());
            return new Bitmap(copy);
        }
        catch { return null; }
    }

    private FormattedText HeaderText(string text, bool selected, double size)
    {
        // The size is rounded to one decimal, so sizes within 0.05 of each other share an entry.
        var key = text + (selected ? "|s|" : "|n|") + size.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        if (!_headerTextCache.TryGetValue(key, out var ft))
        {
            var tf = new Typeface(FontFamily.Default, FontStyle.Normal, selected ? FontWeight.SemiBold : FontWeight.Normal);
            ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tf, size,
                _theme.Brush(selected ? _theme.HeaderSelectedText : _theme.HeaderText));
            // Once past 4000 entries the whole cache is dropped rather than trimmed.
            if (_headerTextCache.Count > 4000) _headerTextCache.Clear();   // bounded; headers are few in practice
            _headerTextCache[key] = ft;
        }
        return ft;
    }

}

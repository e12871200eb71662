using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>
/// Reusable undo snapshot over an arbitrary rectangular range, optionally including
/// row/column/sheet defaults. Captures full cell content (not just geometry), so
/// undo restores actual data, not just formatting.
///
/// LineStyles also captures formatting of cells that are NOT physically materialized
/// in the worksheet but still carry a non-default style — common in real-world xlsx
/// files with column definitions and range-applied styles. Without this, undo would
/// restore only the physical cells while losing the un-materialized formatting.
/// </summary>
internal sealed class RangeSnapshot
{
    /// <summary>
    /// Upper limit on how many columns or rows get their line styles captured. A wider full-column
    /// or full-row selection records none, and Restore then leaves line styles untouched.
    /// </summary>
    public const int MaxLineStyles = 512;

    public CellRange Range { get; private init; }
    public List<CellSnapshot> Cells { get; } = new();
    public List<CellRange> Merges { get; } = new();
    /// <summary>
    /// Null unless comments were requested, and Restore reads null as leaving comments alone.
    /// </summary>
    public List<(int Row, int Col, string Text)> Comments { get; private set; }
    /// <summary>
    /// ColumnStyles and RowStyles stay null unless captured, and Capture sets at most one of them.
    /// </summary>
    public List<(int Col, IXLStyle Style)> ColumnStyles { get; private set; }
    public List<(int Row, IXLStyle Style)> RowStyles { get; private set; }

    public static RangeSnapshot Capture(IXLWorksheet ws, CellRange range, bool includeLineStyles = false, bool includeComments = false)
    {
        var snap = new RangeSnapshot { Range = range };
        var xlRange = ws.Range(range.Row1, range.Col1, range.Row2, range.Col2);

        // NormalFormats makes formatting-only cells count as used, so empty but styled cells are
        // captured too.
        var usedOptions = XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats;
        if (includeComments) usedOptions |= XLCellsUsedOptions.Comments;

        foreach (var cell in xlRange.CellsUsed(usedOptions))
        {
            snap.Cells.Add(CellSnapshot.Capture(cell));
            if (includeComments && cell.HasComment)
            {
                snap.Comments ??= new();
                snap.Comments.Add((cell.Address.RowNumber, cell.Address.ColumnNumber, cell.GetComment().Text));
            }
        }
        // When comments are requested but none exist this is an empty list rather than null, so
        // Restore still clears comments added after capture.
        if (includeComments) snap.Comments ??= new();

        foreach (var merge in ws.MergedRanges)
        {
            var addr = merge.RangeAddress;
            var merged = new CellRange(addr.FirstAddress.RowNumber, addr.FirstAddress.ColumnNumber,
                                       addr.LastAddress.RowNumber, addr.LastAddress.ColumnNumber);
            // A merge that only partly overlaps the range is recorded at its full extent, matching
            // Restore, which unmerges every intersecting merge whole.
            if (merged.Intersects(range)) snap.Merges.Add(merged);
        }

        if (includeLineStyles)
        {
            // Only when the range is a *pure* single-dimension selection (full column sets,
            // NOT a 2D rectangle) that lies entirely along a column scope or a row scope.
            // Otherwise a 2D range rectangle would also catch line styles for ANY column or
            // row that intersects its columns/rows, expanding it beyond the requested area.
            if (range.IsFullColumns && !range.IsFullRows && range.ColCount <= MaxLineStyles)
            {
                // Column-scoped action: capture every column in the range with its current style.
                snap.ColumnStyles = new();
                for (int c = range.Col1; c <= range.Col2; c++)
                    snap.ColumnStyles.Add((c, ws.Column(c).Style));
            }
            else if (range.IsFullRows && !range.IsFullColumns && range.RowCount <= MaxLineStyles)
            {
                // Row-scoped action: capture every row in the range.
                snap.RowStyles = new();
                for (int r = range.Row1; r <= range.Row2; r++)
                    snap.RowStyles.Add((r, ws.Row(r).Style));
            }
        }
        return snap;
    }

    public void Restore(IXLWorksheet ws)
    {
        // Unmerge anything in the target area first
        foreach (var merge in ws.MergedRanges.ToList())
        {
            var addr = merge.RangeAddress;
            var merged = new CellRange(addr.FirstAddress.RowNumber, addr.FirstAddress.ColumnNumber,
                                       addr.LastAddress.RowNumber, addr.LastAddress.ColumnNumber);
            // The ToList copy above means unmerging here does not change the collection being
            // enumerated.
            if (merged.Intersects(Range)) merge.Unmerge();
        }

        // Clear target cells, then write back captured state.
        // Note: line-style snapshots are applied AFTER the Clear() call. Clear with Styles
        // option resets cell styles in the area, which would wipe out freshly restored
        // line-style entries if we applied them first. Applying after Clear ensures the
        // un-materialized formatting persists.
        var xlRange = ws.Range(Range.Row1, Range.Col1, Range.Row2, Range.Col2);
        var clearOptions = XLClearOptions.Contents | XLClearOptions.NormalFormats;
        if (Comments != null) clearOptions |= XLClearOptions.Comments;
        xlRange.Clear(clearOptions);

        if (ColumnStyles != null)
        {
            foreach (var (col, style) in ColumnStyles)
                ws.Column(col).Style = style;
        }
        if (RowStyles != null)
        {
            foreach (var (row, style) in RowStyles)
                ws.Row(row).Style = style;
        }

        // Restore merges
        foreach (var m in Merges)
        {
            ws.Range(m.Row1, m.Col1, m.Row2, m.Col2).Merge();
        }

        foreach (var s in Cells)
        {
            // Only captured cells are rewritten, and every other cell in the area stays as Clear
            // left it.
            s.RestoreTo(ws.Cell(s.Row, s.Col));
        }

        if (Comments != null)
        {
            foreach (var (row, col, text) in Comments)
                ws.Cell(row, col).CreateComment().AddText(text);
        }
    }
}

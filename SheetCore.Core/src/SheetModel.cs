/*
 * Holds one ClosedXML worksheet together with its SheetLayout and the per-sheet view state: active
 * cell, selection, scroll origin, zoom and frozen panes, all read from the saved sheet view. Cell
 * visuals, merged ranges and used bounds are computed on first use and cached. After edits,
 * Invalidate drops all three caches and InvalidateVisualsOnly drops only the visuals. Merge
 * lookups scan the cached list linearly.
 */
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>
/// ClosedXML-Arbeitsblatt mit derjenigen Bildschirmdarstellung, die Excel gespeichert hat.
/// </summary>
public sealed class SheetModel
{
    private readonly WorkbookDocument _doc;
    /// <summary>
    /// Keyed by row and column packed into one long. The whole cache is dropped once it holds more
    /// than 60000 entries.
    /// </summary>
    private readonly Dictionary<long, CellVisual> _visuals = new();
    private List<CellRange>? _merges;
    private CellRange? _usedBounds;
    private bool _usedBoundsValid;

    public CellPos ActiveCell { get; set; } = new(1, 1);
    public CellRange Selection { get; set; } = CellRange.Single(1, 1);
    public int TopRow { get; set; } = 1;
    public int LeftColumn { get; set; } = 1;
    public double Zoom { get; set; } = 1.0;

    internal SheetModel(WorkbookDocument doc, IXLWorksheet worksheet, SheetLayout layout)
    {
        _doc = doc;
        Worksheet = worksheet;
        Layout = layout;
        // If reading the view throws part way, values already assigned stay, e.g. frozen counts
        // set but zoom left at 1.0.
        try
        {
            IXLSheetView view = worksheet.SheetView;
            FrozenRows = Math.Max(0, view.SplitRow);
            FrozenColumns = Math.Max(0, view.SplitColumn);
            // A zoom outside 10..400 percent keeps 1.0, while 150 becomes 1.5.
            if (view.ZoomScale is >= 10 and <= 400) Zoom = view.ZoomScale / 100.0;
            IXLAddress? top = view.TopLeftCellAddress;
            if (top != null && top.RowNumber > 0 && top.ColumnNumber > 0)
            {
                // The scroll origin never lies inside the frozen area, e.g. with 2 frozen rows a
                // saved top row of 1 gives TopRow 3.
                TopRow = Math.Max(top.RowNumber, FrozenRows + 1);
                LeftColumn = Math.Max(top.ColumnNumber, FrozenColumns + 1);
            }
            else
            {
                TopRow = FrozenRows + 1;
                LeftColumn = FrozenColumns + 1;
            }
        }
        catch { /* Ansicht unbekannt: von A1 starten */ }
    }

    public WorkbookDocument Document => _doc;
    public IXLWorksheet Worksheet { get; internal set; } = default!;
    public SheetLayout Layout { get; }
    public string Name => Worksheet.Name;
    public bool IsHidden => Worksheet.Visibility != XLWorksheetVisibility.Visible;
    public uint? TabColor => ColorResolver.ToArgb(Worksheet.TabColor, _doc.Workbook.Theme);

    public int FrozenRows { get; internal set; }
    public int FrozenColumns { get; internal set; }

    /// <summary>
    /// Built once from the worksheet's merged ranges. After merges change, Invalidate must run or
    /// the old list is returned.
    /// </summary>
    public IReadOnlyList<CellRange> Merges
    {
        get
        {
            if (_merges == null)
            {
                List<CellRange> list = new();
                foreach (IXLRange m in Worksheet.MergedRanges)
                {
                    var a = m.RangeAddress;
                    list.Add(new CellRange(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber));
                }
                _merges = list;
            }
            return _merges;
        }
    }

    /// <summary>
    /// Returns the first cached merge containing the cell, or null. The cost grows with the number
    /// of merges.
    /// </summary>
    public CellRange? GetMergeAt(int row, int col)
    {
        IReadOnlyList<CellRange> merges = Merges;
        for (int i = 0; i < merges.Count; i++)
            if (merges[i].Contains(row, col)) return merges[i];
        return null;
    }

    /// <summary>Erweitert einen Bereich um alle Verbünde, die er zerschneiden würde.</summary>
    public CellRange ExpandToMerges(CellRange range)
    {
        IReadOnlyList<CellRange> merges = Merges;
        if (merges.Count == 0) return range;
        // Repeats until a full pass adds nothing, because growing the range can make it touch a
        // merge checked earlier. With merges A2:A3 then B1:C2 and range A1:B1, pass one grows it
        // to A1:C2, pass two to A1:C3, and pass three stops.
        bool grown = true;
        while (grown)
        {
            grown = false;
            foreach (CellRange m in merges)
            {
                if (m.Intersects(range) && !range.Contains(m))
                {
                    range = range.Union(m);
                    grown = true;
                }
            }
        }
        return range;
    }

    public CellVisual GetVisual(int row, int col)
    {
        // The row is shifted left by 15 bits and OR'd with the column, e.g. row 2, column 3 gives
        // 65539.
        long key = ((long)row << 15) | (uint)col;
        if (_visuals.TryGetValue(key, out CellVisual? v)) return v;
        if (_visuals.Count > 60000) _visuals.Clear();
        // A cell whose visual cannot be built is cached as Empty, so it is not retried until the
        // cache is cleared.
        try { v = CellVisualFactory.Create(Worksheet.Cell(row, col), _doc.Workbook.Theme, _doc.Culture, _doc.Language); }
        catch { v = CellVisual.Empty; }
        _visuals[key] = v;
        return v;
    }

    /// <summary>
    /// Once used bounds have been computed, a cell outside them, or any cell of an empty sheet, is
    /// reported without content and no visual is built. Before that, every call goes to GetVisual.
    /// </summary>
    public bool HasContent(int row, int col) => !(_usedBoundsValid && (_usedBounds == null || row > _usedBounds.Value.Row2 || col > _usedBounds.Value.Col2)) && !GetVisual(row, col).IsEmpty;

    public CellRange? UsedBounds
    {
        get
        {
            if (!_usedBoundsValid)
            {
                int maxRow = 0, maxCol = 0;
                // Counts cells with contents or normal formats. Merges are added next because a
                // merged area can reach past the last used cell.
                foreach (IXLCell c in Worksheet.CellsUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats))
                {
                    var a = c.Address;
                    if (a.RowNumber > maxRow) maxRow = a.RowNumber;
                    if (a.ColumnNumber > maxCol) maxCol = a.ColumnNumber;
                }
                foreach (CellRange m in Merges)
                {
                    maxRow = Math.Max(maxRow, m.Row2);
                    maxCol = Math.Max(maxCol, m.Col2);
                }
                // The bounds always start at A1, e.g. a last cell at D10 and a merge ending at F3
                // give A1:F10. The result is null when there are neither used cells nor merges.
                _usedBounds = maxRow > 0 ? new CellRange(1, 1, maxRow, maxCol) : null;
                _usedBoundsValid = true;
            }
            return _usedBounds;
        }
    }

    /// <summary>Schneidet <paramref name="range"/> auf den genutzten Bereich zu; null, wenn das Blatt leer ist.</summary>
    public CellRange? ClampToUsed(CellRange range)
    {
        CellRange? used = UsedBounds;
        // Returns null for an empty sheet. Otherwise the result is whatever Intersect returns for
        // the range and the used area.
        return used == null ? null : range.Intersect(used.Value);
    }

    public void Invalidate()
    {
        _visuals.Clear();
        _merges = null;
        _usedBoundsValid = false;
    }

    internal void InvalidateVisualsOnly() => _visuals.Clear();

    public override string ToString() => Name;
}

/*
 * Holds one copied or cut rectangle: its source sheet and range, a cut flag, a grid of cell
 * snapshots, a list of merged ranges and a text form, all set once by the internal constructor.
 */
using System.Collections.Generic;
using ClosedXML.Excel;

namespace SheetCore.Core;

public sealed class ClipboardPayload
{
    internal ClipboardPayload(SheetModel sheet, CellRange range, bool isCut,
                              CellSnapshot[,] cells, List<CellRange> merges, string text)
    {
        SourceSheet = sheet;
        SourceRange = range;
        IsCut = isCut;
        Cells = cells;
        Merges = merges;
        Text = text;
    }

    public SheetModel SourceSheet { get; }
    public CellRange SourceRange { get; }
    public bool IsCut { get; }
    internal CellSnapshot[,] Cells { get; }
    internal List<CellRange> Merges { get; }
    public string Text { get; }
    /// <summary>
    /// The grid's first dimension is rows and its second is columns, so a grid sized [3,2] gives
    /// Rows 3 and Cols 2.
    /// </summary>
    public int Rows => Cells.GetLength(0);
    public int Cols => Cells.GetLength(1);
}

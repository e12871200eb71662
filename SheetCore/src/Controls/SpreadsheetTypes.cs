/*
 * Two enumerations: grid regions a hit test can report, and three ways editing can start.
 */
namespace SheetCore.Controls;

public enum GridHitKind
{
    None, Corner, ColumnHeader, RowHeader, ColumnBorder, RowBorder, Cell, FillHandle
}

public enum EditStart
{
    Replace,
    Edit,
    FormulaBar
}

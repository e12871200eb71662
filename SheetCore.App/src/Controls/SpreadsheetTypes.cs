/*
 * Declares enums naming how cell editing starts and which grid region a hit lands on.
 */
namespace SheetCore.App.Controls;

public enum EditStart { Replace, Edit, FormulaBar }

public enum GridHitKind
{
	None,
	Corner,
	ColumnHeader,
	RowHeader,
	ColumnBorder,
	RowBorder,
	Cell,
	FillHandle,
	TouchHandle
}

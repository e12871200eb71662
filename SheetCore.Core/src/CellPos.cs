namespace SheetCore.Core;

/// <summary>Eine Zellposition (1-basiert).</summary>
public readonly record struct CellPos(int Row, int Col)
{
    /// <summary>A1-Form, z. B. "B3".</summary>
    public override string ToString() => A1.Format(Row, Col);
}

/// <summary>Rechteckiger Zellbereich, immer normalisiert (Row1 ≤ Row2, Col1 ≤ Col2).</summary>
public readonly record struct CellRange
{
    public int Row1 { get; }
    public int Col1 { get; }
    public int Row2 { get; }
    public int Col2 { get; }

    public CellRange(int row1, int col1, int row2, int col2)
    {
        // Corners may arrive in any order and are swapped here, so Row1 ≤ Row2 and Col1 ≤ Col2
        // hold for every instance. For example, (5, 3, 2, 1) becomes rows 2…5 and columns 1…3.
        Row1 = Math.Min(row1, row2);
        Row2 = Math.Max(row1, row2);
        Col1 = Math.Min(col1, col2);
        Col2 = Math.Max(col1, col2);
    }

    public CellRange(CellPos a, CellPos b) : this(a.Row, a.Col, b.Row, b.Col) { }

    public static CellRange Single(CellPos pos) => new(pos, pos);
    public static CellRange Single(int row, int col) => new(row, col, row, col);
    /// <summary>Ganze Zeilen r1…r2 (alle Spalten).</summary>
    public static CellRange Rows(int r1, int r2) => new(r1, 1, r2, A1.MaxCols);
    /// <summary>Ganze Spalten c1…c2 (alle Zeilen).</summary>
    public static CellRange Columns(int c1, int c2) => new(1, c1, A1.MaxRows, c2);
    public static CellRange All => new(1, 1, A1.MaxRows, A1.MaxCols);

    public CellPos TopLeft => new(Row1, Col1);
    public CellPos BottomRight => new(Row2, Col2);
    /// <summary>
    /// Bounds are inclusive, so rows 2…5 give a count of 4.
    /// </summary>
    public int RowCount => Row2 - Row1 + 1;
    public int ColCount => Col2 - Col1 + 1;

    public bool IsSingleCell => Row1 == Row2 && Col1 == Col2;
    /// <summary>
    /// A range spanning every column counts as full rows. The whole sheet is both full rows and
    /// full columns.
    /// </summary>
    public bool IsFullRows => Col1 == 1 && Col2 == A1.MaxCols;
    public bool IsFullColumns => Row1 == 1 && Row2 == A1.MaxRows;
    public bool IsFullSheet => IsFullRows && IsFullColumns;

    public bool Contains(int row, int col) => row >= Row1 && row <= Row2 && col >= Col1 && col <= Col2;
    public bool Contains(CellPos pos) => Contains(pos.Row, pos.Col);
    /// <summary>
    /// Both ranges are normalized, so containing the two opposite corners means containing all of
    /// the other range.
    /// </summary>
    public bool Contains(CellRange other) => Contains(other.Row1, other.Col1) && Contains(other.Row2, other.Col2);

    public bool Intersects(CellRange other) =>
        other.Row1 <= Row2 && other.Row2 >= Row1 && other.Col1 <= Col2 && other.Col2 >= Col1;

    /// <summary>Schnittmenge; null, wenn die Bereiche sich nicht berühren.</summary>
    public CellRange? Intersect(CellRange other) => Intersects(other)
        ? new CellRange(Math.Max(Row1, other.Row1), Math.Max(Col1, other.Col1), Math.Min(Row2, other.Row2), Math.Min(Col2, other.Col2))
        : null;

    /// <summary>Kleinster Bereich, der beide umfasst.</summary>
    public CellRange Union(CellRange other) =>
        new(Math.Min(Row1, other.Row1), Math.Min(Col1, other.Col1), Math.Max(Row2, other.Row2), Math.Max(Col2, other.Col2));

    /// <summary>A1-Form: "A1", "A1:C4", ganze Zeilen "3:5", ganze Spalten "B:D".</summary>
    public override string ToString()
    {
        var ic = System.Globalization.CultureInfo.InvariantCulture;
        // Full rows are checked first, so the whole sheet is written in row form.
        if (IsFullRows) return Row1.ToString(ic) + ":" + Row2.ToString(ic);
        if (IsFullColumns) return A1.ColumnName(Col1) + ":" + A1.ColumnName(Col2);
        return IsSingleCell ? A1.Format(Row1, Col1) : A1.Format(Row1, Col1) + ":" + A1.Format(Row2, Col2);
    }
}

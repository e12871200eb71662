namespace SheetCore.Core;

/// <summary>Кодирование и разбор координат в синтаксисе A1.</summary>
public static class A1
{
    /// <summary>Максимально допустимое число строк листа (1,048,576).</summary>
    public const int MaxRows = 1_048_576;

    /// <summary>Максимально допустимое число столбцов листа (16,384).</summary>
    public const int MaxCols = 16_384;

    /// <summary>Буквенное имя столбца по его индексу (1 -> A, 26 -> Z, 27 -> AA).</summary>
    public static string ColumnName(int col)
    {
        // Indexes below 1 have no letter name, so "?" is returned instead of throwing, and
        // Format(1, 0) gives "?1".
        if (col < 1) return "?";
        var sb = new System.Text.StringBuilder(3);
        while (col > 0)
        {
            // Base 26 here has no zero digit, hence the shift by one: 28 gives rem 1 ("B"), then
            // col 1 gives "A", so "AB".
            var rem = (col - 1) % 26;
            sb.Insert(0, (char)('A' + rem));
            col = (col - 1) / 26;
        }
        return sb.ToString();
    }

    /// <summary>Индекс столбца по буквенному имени (A -> 1, AA -> 27). Пустую строку и имя длиннее
    /// 3 букв считает ошибкой.</summary>
    public static int ColumnIndex(string letters)
    {
        // Three letters at most keeps the sum far from int overflow. 0 means failure, because real
        // indexes start at 1.
        if (string.IsNullOrEmpty(letters) || letters.Length > 3) return 0;
        var col = 0;
        foreach (var c in letters)
        {
            var u = char.ToUpperInvariant(c);
            if (u is < 'A' or > 'Z') return 0;
            col = col * 26 + (u - 'A' + 1);
        }
        return col <= MaxCols ? col : 0;          // > 16384 — не существует (XFD — последний столбец)
    }

    /// <summary>Координаты в A1 (1,1 -> "A1").</summary>
    public static string Format(int row, int col)
        => $"{ColumnName(col)}{row.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    /// <summary>A1-представление позиции: <c>A1</c>, <c>B2</c> и т.п.</summary>
    public static string Format(CellPos p) => Format(p.Row, p.Col);

    /// <summary>Разбор одной ячейки из текста вида "A1", "$A$1". Возвращает false,
    /// если строка не является одной ячейкой.</summary>
    public static bool TryParseCell(string? text, out CellPos pos)
    {
        pos = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Dollar signs are stripped wherever they stand, so "A$1", "$A1" and "A$$1" all parse.
        var t = text.Trim().Replace("$", "");
        var i = 0;
        while (i < t.Length && char.IsAsciiLetter(t[i])) i++;   // только ASCII-буквы
        if (i == 0 || i == t.Length) return false;

        var col = ColumnIndex(t[..i]);
        if (col == 0) return false;

        // NumberStyles.None rejects signs and spaces. Leading zeros pass, so "A01" is row 1.
        if (!int.TryParse(t[i..], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var row))
            return false;
        if (row < 1 || row > MaxRows) return false;

        pos = new CellPos(row, col);
        return true;
    }

    /// <summary>Разбор диапазона вида "A1:B5", "$C$3", "1:1" (строки целиком) и "A:A"
    /// (столбцы целиком). Одиночная ячейка даёт диапазон из одной ячейки.
    /// Возвращает false, если строка не является диапазоном.</summary>
    public static bool TryParseRange(string? text, out CellRange range)
    {
        range = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim().Replace("$", "");
        var parts = t.Split(':');

        if (parts.Length == 1)
            return TryParseCell(parts[0], out var single) && (range = CellRange.Single(single), true).Item2;

        if (parts.Length != 2) return false;

        // Whole cells are tried first. A bare "A" fails as a cell and falls through to the column
        // form.
        if (TryParseCell(parts[0], out var a) && TryParseCell(parts[1], out var b))
        { range = new CellRange(a, b); return true; }

        var ca = ColumnIndex(parts[0]);
        var cb = ColumnIndex(parts[1]);
        if (ca > 0 && cb > 0)
        { range = CellRange.Columns(ca, cb); return true; }            // A:A / A:C / AA:BB

        return int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var ra) &&
            int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var rb) &&
            ra is >= 1 and <= MaxRows && rb is >= 1 and <= MaxRows &&
            (range = CellRange.Rows(ra, rb), true).Item2;
    }
}

/*
 * Keeps one sheet's column widths and row heights in screen pixels. Sizes set explicitly are
 * stored in sparse dictionaries, hidden indices in sets, and any index without an entry falls back
 * to the default size. The visible getters return 0 for hidden entries, while the raw getters keep
 * the stored size so it comes back after unhiding. Inserting or deleting renumbers the keys so
 * that sizes stay with their column or row, and Capture and Restore save and put back a span for
 * undo. Static helpers convert character widths and points to pixels and back.
 */
namespace SheetCore.Core;

/// <summary>
/// Größen und Sichtbarkeiten eines Blatts in Bildschirm-Pixeln.
/// </summary>
public sealed class SheetLayout
{
    /// <summary>
    /// Only columns with an explicit width are keys here. ResetColumnWidth removes the key, so the
    /// column follows DefaultColumnWidth again, including later changes to that default.
    /// </summary>
    private readonly Dictionary<int, double> _colWidths = new();
    private readonly Dictionary<int, double> _rowHeights = new();
    private readonly HashSet<int> _hiddenCols = new();
    private readonly HashSet<int> _hiddenRows = new();

    public const double StandardColumnWidthPx = 64;
    public const double StandardRowHeightPx = 20;
    public const double MinRowHeightPx = 4;

    /// <summary>
    /// Changing this default resizes every column that has no entry in _colWidths.
    /// </summary>
    public double DefaultColumnWidth { get; set; } = StandardColumnWidthPx;
    public double DefaultRowHeight { get; set; } = StandardRowHeightPx;

    // Obergrenzen wie Excel (255 Zeichen / 409 Punkt), in Pixeln bei diesen Einstellungen
    public const double MaxColumnWidthPx = 1790;
    public const double MaxRowHeightPx = 546;

    /// <summary>Sichtbare Breite: 0 für ausgeblendete Spalten.</summary>
    public double GetColumnWidth(int col)
    { return _hiddenCols.Count > 0 && _hiddenCols.Contains(col) ? 0 : _colWidths.GetValueOrDefault(col, DefaultColumnWidth); }
    /// <summary>Sichtbare Höhe: 0 für ausgeblendete Zeilen.</summary>
    public double GetRowHeight(int row)
    { return _hiddenRows.Count > 0 && _hiddenRows.Contains(row) ? 0 : _rowHeights.GetValueOrDefault(row, DefaultRowHeight); }
    // Eingestellte Breite/Höhe ohne Berücksichtigung der Ausblendung
    public double GetRawColumnWidth(int col) => _colWidths.GetValueOrDefault(col, DefaultColumnWidth);
    public double GetRawRowHeight(int row) => _rowHeights.GetValueOrDefault(row, DefaultRowHeight);
    public bool HasCustomColumnWidth(int col) => _colWidths.ContainsKey(col);
    public bool HasCustomRowHeight(int row) => _rowHeights.ContainsKey(row);
    public bool IsColumnHidden(int col) => _hiddenCols.Contains(col);
    public bool IsRowHidden(int row) => _hiddenRows.Contains(row);

    /// <summary>
    /// Clamping keeps stored sizes within 0..MaxColumnWidthPx, e.g. 2000 is stored as 1790 and -10
    /// as 0. A stored 0 is a custom width and is separate from the hidden flag.
    /// </summary>
    public void SetColumnWidth(int col, double px) => _colWidths[col] = Math.Clamp(px, 0, MaxColumnWidthPx);
    public void SetRowHeight(int row, double px) => _rowHeights[row] = Math.Clamp(px, 0, MaxRowHeightPx);
    public void ResetColumnWidth(int col) => _colWidths.Remove(col);
    public void ResetRowHeight(int row) => _rowHeights.Remove(row);
    /// <summary>
    /// The hidden flag is kept apart from the stored width, so hiding and then unhiding a column
    /// leaves its width unchanged.
    /// </summary>
    public void SetColumnHidden(int col, bool hidden)
    { if (hidden) _hiddenCols.Add(col); else _hiddenCols.Remove(col); }
    public void SetRowHidden(int row, bool hidden)
    { if (hidden) _hiddenRows.Add(row); else _hiddenRows.Remove(row); }
    public int HiddenColumnCount => _hiddenCols.Count;
    public int HiddenRowCount => _hiddenRows.Count;

    // MARK: - Strukturelle Änderungen

    public void InsertColumns(int at, int count) { Shift(_colWidths, at, count); Shift(_hiddenCols, at, count); }
    /// <summary>
    /// Entries in at..at+count-1 are dropped and later entries move down. For example, deleting 2
    /// at column 3 loses columns 3 and 4 and moves column 5 to 3. Capture the span first if the
    /// deletion must be undoable.
    /// </summary>
    public void DeleteColumns(int at, int count) { Remove(_colWidths, at, count); Remove(_hiddenCols, at, count); }
    public void InsertRows(int at, int count) { Shift(_rowHeights, at, count); Shift(_hiddenRows, at, count); }
    public void DeleteRows(int at, int count) { Remove(_rowHeights, at, count); Remove(_hiddenRows, at, count); }

    /// <summary>Größen einer Spanne für die Undo-Sicherung.</summary>
    public SizeSnapshot CaptureColumns(int from, int count) => Capture(_colWidths, _hiddenCols, from, count);
    public SizeSnapshot CaptureRows(int from, int count) => Capture(_rowHeights, _hiddenRows, from, count);
    public void RestoreColumns(SizeSnapshot s) => Restore(_colWidths, _hiddenCols, s);
    public void RestoreRows(SizeSnapshot s) => Restore(_rowHeights, _hiddenRows, s);

    /// <summary>
    /// Records only the entries that exist. An index missing from the snapshot means default size
    /// and visible, and Restore reproduces that.
    /// </summary>
    private static SizeSnapshot Capture(Dictionary<int, double> sizes, HashSet<int> hidden, int from, int count)
    {
        SizeSnapshot snap = new(from, count);
        for (int i = from; i < from + count; i++)
        {
            if (sizes.TryGetValue(i, out double v)) snap.Sizes[i] = v;
            if (hidden.Contains(i)) snap.Hidden.Add(i);
        }
        return snap;
    }
    /// <summary>
    /// Overwrites or removes every index in the span, so sizes set after the capture are cleared as
    /// well. The indices must mean the same columns or rows as when the snapshot was taken.
    /// </summary>
    private static void Restore(Dictionary<int, double> sizes, HashSet<int> hidden, SizeSnapshot s)
    {
        for (int i = s.From; i < s.From + s.Count; i++)
        {
            if (s.Sizes.TryGetValue(i, out double v)) sizes[i] = v; else sizes.Remove(i);
            if (s.Hidden.Contains(i)) hidden.Add(i); else hidden.Remove(i);
        }
    }

    /// <summary>
    /// Every moved key is removed before the shifted keys are added. Otherwise a shifted key could
    /// overwrite an entry that has not moved yet, e.g. when shifting keys 3 and 4 by 1.
    /// </summary>
    private static void Shift(Dictionary<int, double> map, int at, int count)
    {
        if (map.Count == 0) return;
        List<KeyValuePair<int, double>> moved = map.Where(kv => kv.Key >= at).OrderByDescending(kv => kv.Key).ToList();
        foreach (KeyValuePair<int, double> kv in moved) map.Remove(kv.Key);
        foreach (KeyValuePair<int, double> kv in moved) map[kv.Key + count] = kv.Value;
    }
    private static void Shift(HashSet<int> set, int at, int count)
    {
        if (set.Count == 0) return;
        List<int> moved = set.Where(k => k >= at).ToList();
        foreach (int k in moved) set.Remove(k);
        foreach (int k in moved) set.Add(k + count);
    }
    /// <summary>
    /// Rebuilds the whole map because keys are both dropped and renumbered. Keys before at are kept
    /// as they are.
    /// </summary>
    private static void Remove(Dictionary<int, double> map, int at, int count)
    {
        if (map.Count == 0) return;
        List<KeyValuePair<int, double>> all = map.ToList();
        map.Clear();
        foreach (KeyValuePair<int, double> kv in all)
        {
            if (kv.Key < at) map[kv.Key] = kv.Value;
            else if (kv.Key >= at + count) map[kv.Key - count] = kv.Value;
        }
    }
    private static void Remove(HashSet<int> set, int at, int count)
    {
        if (set.Count == 0) return;
        List<int> all = set.ToList();
        set.Clear();
        foreach (int k in all)
        {
            if (k < at) set.Add(k);
            else if (k >= at + count) set.Add(k - count);
        }
    }

    // MARK: - Umrechnung Maß <-> Pixel

    /// <summary>
    /// Pixelbreite einer Spaltenbreite in Zeichen: 7 Pixel je Zeichen plus 5 Pixel Rand.
    /// </summary>
    public static double CharsToPixels(double chars)
        => chars <= 0 ? 0 : Math.Round(chars * 7 + 5);

    /// <summary>
    /// Umkehrung von <see cref="CharsToPixels"/>.
    /// </summary>
    public static double PixelsToChars(double px)
        => px <= 5 ? 0 : Math.Round((px - 5) / 7.0, 2);

    /// <summary>Schrifthöhe/Zeilenhöhe in Punkt → Pixel bei 96 Pixel je Zoll.</summary>
    public static double PointsToPixels(double pt) => Math.Round(pt * 96.0 / 72.0, 2);
    /// <summary>
    /// Inverse of PointsToPixels, rounded to two decimals, e.g. 20 px gives 15 pt.
    /// </summary>
    public static double PixelsToPoints(double px) => Math.Round(px * 72.0 / 96.0, 2);
}

/// <summary>
/// Sizes and Hidden hold only indices from From to From+Count-1 that had their own entry when
/// captured.
/// </summary>
public sealed class SizeSnapshot
{
    public int From { get; }
    public int Count { get; }
    public Dictionary<int, double> Sizes { get; } = new();
    public HashSet<int> Hidden { get; } = new();
    public SizeSnapshot(int from, int count) { From = from; Count = count; }
}

/*
 * Keeps user actions as pairs of undo and redo delegates in two stores. Undo uses a linked list so
 * the oldest entry can be dropped when Limit is exceeded, and redo uses a stack. Pushing a new
 * action clears redo. Undo and Redo run the matching handler, move the action to the other store
 * and raise StateChanged. CellSnapshot captures a cell's value, formula and style so that an undo
 * handler can write them back.
 */
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>Eine umkehrbare Anwender-Aktion.</summary>
public sealed class UndoAction
{
    /// <summary>
    /// Shared by all actions and incremented atomically, so ids stay distinct across threads. The
    /// first id is 1, which lets StateId use 0 for an empty stack.
    /// </summary>
    private static long _nextId;

    public UndoAction(string description, Action undo, Action redo, SheetModel? sheet = null, CellRange? range = null)
    {
        Description = description;
        UndoHandler = undo;
        RedoHandler = redo;
        Sheet = sheet;
        Range = range;
        Id = Interlocked.Increment(ref _nextId);
    }

    /// <summary>Fortlaufende Kennung, bei jeder neuen Aktion vergeben.</summary>
    public long Id { get; }
    public string Description { get; }
    internal Action UndoHandler { get; }
    internal Action RedoHandler { get; }
    public SheetModel? Sheet { get; }
    /// <summary>Betroffener Bereich, falls bekannt.</summary>
    public CellRange? Range { get; }
}

/// <summary>
/// Undo-/Redo-Stapel mit begrenzter Tiefe.
/// </summary>
public sealed class UndoManager
{
    private readonly LinkedList<UndoAction> _undo = new();
    private readonly Stack<UndoAction> _redo = new();
    public int Limit { get; set; } = 300;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoDescription => _undo.Last?.Value.Description;
    public string? RedoDescription => _redo.Count > 0 ? _redo.Peek().Description : null;

    /// <summary>Kennung der zuletzt ausgeführten Aktion; 0, wenn der Undo-Stapel leer ist.</summary>
    public long StateId => _undo.Last?.Value.Id ?? 0;

    public event EventHandler? StateChanged;

    /// <summary>
    /// Trims the oldest entries after adding. A lowered Limit only takes effect on the next Push,
    /// and a Limit of 0 or less leaves the list empty.
    /// </summary>
    public void Push(UndoAction action)
    {
        _undo.AddLast(action);
        _redo.Clear();
        while (_undo.Count > Limit) _undo.RemoveFirst();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public UndoAction? Undo()
    {
        if (_undo.Last == null) return null;
        UndoAction action = _undo.Last.Value;
        _undo.RemoveLast();
        // The action is removed before its handler runs, so if the handler throws, the action is
        // in neither store and no event is raised.
        action.UndoHandler();
        _redo.Push(action);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return action;
    }

    public UndoAction? Redo()
    {
        if (_redo.Count == 0) return null;
        UndoAction action = _redo.Pop();
        // Redo does not trim to Limit. If the handler throws, the action is already off the redo
        // stack and is not re-added.
        action.RedoHandler();
        _undo.AddLast(action);
        StateChanged?.Invoke(this, EventArgs.Empty);
        return action;
    }

    /// <summary>
    /// Removes the newest action without running its handler, without pushing it to redo and
    /// without raising StateChanged.
    /// </summary>
    internal UndoAction? TakeLast()
    {
        if (_undo.Last == null) return null;
        UndoAction action = _undo.Last.Value;
        _undo.RemoveLast();
        return action;
    }

    public void Clear()
    {
        _undo.Clear();
        _redo.Clear();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>Vollständiger Zustand einer Zelle (Wert, Formel, Format) für Undo.</summary>
internal sealed class CellSnapshot
{
    public int Row { get; init; }
    public int Col { get; init; }
    public XLCellValue Value { get; init; }
    public string? FormulaA1 { get; init; }
    public string? FormulaR1C1 { get; init; }
    public IXLStyle Style { get; init; }

    public static CellSnapshot Capture(IXLCell cell, bool withR1C1 = false)
    {
        // The A1 formula is read only for cells that have one, and for those the stored value is
        // the cached result.
        string? formula = cell.HasFormula ? cell.FormulaA1 : null;
        XLCellValue value;
        // If reading the value throws, the snapshot stores Blank.
        try { value = formula != null ? cell.CachedValue : cell.Value; }
        catch { value = Blank.Value; }
        return new CellSnapshot
        {
            Row = cell.Address.RowNumber,
            Col = cell.Address.ColumnNumber,
            Value = value,
            FormulaA1 = formula,
            FormulaR1C1 = withR1C1 && formula != null ? SafeR1C1(cell) : null,
            Style = cell.Style
        };
    }

    private static string? SafeR1C1(IXLCell cell)
    {
        try { return cell.FormulaR1C1; }
        catch { return null; }
    }

    public void RestoreTo(IXLCell cell)
    {
        // A non-empty formula is restored instead of the value, otherwise the value is written
        // through WriteValue. FormulaR1C1 is not used here.
        if (!string.IsNullOrEmpty(FormulaA1)) cell.FormulaA1 = FormulaA1!;
        else WorkbookDocument.WriteValue(cell, Value);
        if (Style != null) cell.Style = Style;
    }
}

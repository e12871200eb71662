using System.Windows;

namespace SheetCore.Controls;

/// <summary>What a point in the grid resolves to.</summary>
public readonly record struct GridHit(GridHitKind Kind, int Row, int Col);

/// <summary>Carries the kind of grid area a context-menu request refers to.</summary>
public sealed class GridContextMenuEventArgs(GridHitKind kind) : EventArgs
{
    /// <summary>
    /// Set once by the constructor and read-only afterwards.
    /// </summary>
    public GridHitKind Kind { get; } = kind;
}

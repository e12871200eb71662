using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Media.Transformation;

namespace SheetCore.App.Controls;

/// <summary>
/// Ergebnis eines Treffertests im Raster: Art des Treffers, Zeile und Spalte.
/// </summary>
public readonly record struct GridHit(GridHitKind Kind, int Row, int Col);

/// <summary>Argumente des Rechtsklick-Events: Art des Treffers, Position und ob
/// der Klick per Touch ausgelöst wurde (<see cref="Touch"/>).</summary>
public sealed class GridContextMenuEventArgs(GridHitKind kind, Avalonia.Point position, bool touch) : EventArgs
{
    /// <summary>
    /// All three values are fixed at construction and are read-only afterwards.
    /// </summary>
    public GridHitKind Kind { get; } = kind;
    public Avalonia.Point Position { get; } = position;
    /// <summary>
    /// True when the right-click came from a touch input.
    /// </summary>
    public bool Touch { get; } = touch;
}

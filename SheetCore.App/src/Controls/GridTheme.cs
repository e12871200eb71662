/*
 * Holds one fixed set of grid colors and hands out brushes built from them. Every color is a
 * required init property, so a theme must supply all of them at construction and cannot change
 * them later, which keeps the brush caches consistent with the colors. The three static instances
 * are created once and reused, so every view showing the same theme shares one brush dictionary
 * and one header gradient. Brush(Color) feeds into Brush(uint), where the packed ARGB value serves
 * as the cache key.
 */
using System.Collections.Generic;
using SheetCore.Core;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace SheetCore.App.Controls;

/// <summary>Farbschema der <see cref="SpreadsheetView"/> mit den drei Standards Neon, Dunkel und Hell.
/// Pinsel werden je Farbe zwischengespeichert (<see cref="Brush(Color)"/>,
/// <see cref="HeaderBrush"/>).</summary>
public sealed class GridTheme
{
    public required string Name { get; init; }
    public required bool IsDark { get; init; }

    public required Color Background { get; init; }
    public required Color GridLine { get; init; }

    public required Color HeaderTop { get; init; }
    public required Color HeaderBottom { get; init; }
    public required Color HeaderText { get; init; }
    public required Color HeaderBorder { get; init; }
    /// <summary>
    /// In all three themes, HeaderSelected and HeaderSelectedStrong have a leading alpha byte below
    /// FF, so they blend with whatever is painted beneath them.
    /// </summary>
    public required Color HeaderSelected { get; init; }
    public required Color HeaderSelectedStrong { get; init; }
    public required Color HeaderSelectedText { get; init; }

    /// <summary>Akzent (Sparkline/Führungslinie, DataBar-Standardverlauf).</summary>
    public required Color Accent { get; init; }

    /// <summary>Zellwerttext.</summary>
    public required Color CellText { get; init; }

    /// <summary>Selektionsfüllung (halbtransparent) und Aktive-Zelle-Rand.</summary>
    public required Color SelectionFill { get; init; }
    /// <summary>
    /// SelectionFill has an alpha below FF in each theme, but this border color is opaque in all
    /// three.
    /// </summary>
    public required Color SelectionBorder { get; init; }

    /// <summary>Ausfüllkästchen der Selektion.</summary>
    public required Color FillHandle { get; init; }

    /// <summary>Freeze-Linie.</summary>
    public required Color FrozenLine { get; init; }

    /// <summary>Farbe automatischer Rahmen.</summary>
    public required Color BorderAuto { get; init; }

    /// <summary>Kommentar-Marker.</summary>
    public required Color CommentMarker { get; init; }

    /// <summary>Kopier-Laufrand.</summary>
    public required Color CopyMarquee { get; init; }

    private static GridTheme Branded(GridTheme t, bool dark) => t;

    /// <summary>
    /// Each static theme is built once by its initializer, and the getter returns that same object
    /// on every access.
    /// </summary>
    public static GridTheme Neon { get; } = Branded(new()
    {
        Name = "Neon", IsDark = true,
        Background = Color.FromUInt32(0xFF09101E),
        GridLine = Color.FromUInt32(0xFF18253B),
        HeaderTop = Color.FromUInt32(0xFF101B2E), HeaderBottom = Color.FromUInt32(0xFF0B1424), HeaderText = Color.FromUInt32(0xFF7D8FB0), HeaderBorder = Color.FromUInt32(0xFF1D2C46),
        HeaderSelected = Color.FromUInt32(0x5500E5FF), HeaderSelectedStrong = Color.FromUInt32(0x9900B8D4), HeaderSelectedText = Color.FromUInt32(0xFFE8FDFF),
        Accent = Color.FromUInt32(0xFF00E5FF),
        CellText = Color.FromUInt32(0xFFE3EBF7),
        SelectionFill = Color.FromUInt32(0x2600E5FF), SelectionBorder = Color.FromUInt32(0xFF00E5FF),
        FillHandle = Color.FromUInt32(0xFFFF2BD6),
        FrozenLine = Color.FromUInt32(0xFF7C4DFF),
        BorderAuto = Color.FromUInt32(0xFF6A7FA3),
        CommentMarker = Color.FromUInt32(0xFFFF2BD6), CopyMarquee = Color.FromUInt32(0xFFFF2BD6),
    }, dark: false);

    public static GridTheme Dark { get; } = Branded(new()
    {
        Name = "Dunkel", IsDark = true,
        Background = Color.FromUInt32(0xFF1E1E22),
        GridLine = Color.FromUInt32(0xFF33333A),
        HeaderTop = Color.FromUInt32(0xFF2B2B30), HeaderBottom = Color.FromUInt32(0xFF26262B), HeaderText = Color.FromUInt32(0xFFA8A8B0), HeaderBorder = Color.FromUInt32(0xFF3A3A42),
        HeaderSelected = Color.FromUInt32(0x554C9DFF), HeaderSelectedStrong = Color.FromUInt32(0x993A86E8), HeaderSelectedText = Color.FromUInt32(0xFFFFFFFF),
        Accent = Color.FromUInt32(0xFF4C9DFF),
        CellText = Color.FromUInt32(0xFFE6E6EA),
        SelectionFill = Color.FromUInt32(0x264C9DFF), SelectionBorder = Color.FromUInt32(0xFF4C9DFF),
        FillHandle = Color.FromUInt32(0xFF4C9DFF),
        FrozenLine = Color.FromUInt32(0xFF7A86FF),
        BorderAuto = Color.FromUInt32(0xFF8A8A94),
        CommentMarker = Color.FromUInt32(0xFFE06C9F), CopyMarquee = Color.FromUInt32(0xFF4C9DFF),
    }, dark: true);

    /// <summary>
    /// Paper is the only one of the three themes with IsDark false; its Name is "Hell".
    /// </summary>
    public static GridTheme Paper { get; } = Branded(new()
    {
        Name = "Hell", IsDark = false,
        Background = Colors.White,
        GridLine = Color.FromUInt32(0xFFE1E4EA),
        HeaderTop = Color.FromUInt32(0xFF121D31), HeaderBottom = Color.FromUInt32(0xFF0C1526), HeaderText = Color.FromUInt32(0xFF8C9DBC), HeaderBorder = Color.FromUInt32(0xFF22324E),
        HeaderSelected = Color.FromUInt32(0x5500E5FF), HeaderSelectedStrong = Color.FromUInt32(0x9900B8D4), HeaderSelectedText = Color.FromUInt32(0xFFE8FDFF),
        Accent = Color.FromUInt32(0xFF00B8D4),
        CellText = Color.FromUInt32(0xFF10141C),
        SelectionFill = Color.FromUInt32(0x22009EC2), SelectionBorder = Color.FromUInt32(0xFF00A8CC),
        FillHandle = Color.FromUInt32(0xFFE01EB8),
        FrozenLine = Color.FromUInt32(0xFF7C4DFF),
        BorderAuto = Color.FromUInt32(0xFF202020),
        CommentMarker = Color.FromUInt32(0xFFE01EB8), CopyMarquee = Color.FromUInt32(0xFFE01EB8),
    }, dark: false);

    /// <summary>
    /// This cache belongs to each instance and is keyed by the full ARGB value, so colors that
    /// differ only in alpha get separate brushes.
    /// </summary>
    private readonly Dictionary<uint, IImmutableSolidColorBrush> _brushes = [];

    /// <summary>
    /// Two Color values with the same channels map to the same key and therefore to the same brush
    /// object.
    /// </summary>
    public IImmutableSolidColorBrush Brush(Color c) => Brush(c.ToUInt32());

    public IImmutableSolidColorBrush Brush(uint argb)
    {
        // On a hit the stored brush is returned as-is; a new brush is created only on a miss.
        if (!_brushes.TryGetValue(argb, out IImmutableSolidColorBrush? b))
        {
            b = new ImmutableSolidColorBrush(Color.FromUInt32(argb));
            // The limit is checked before inserting. At 4096 entries one more is still added, and
            // the next miss sees 4097 > 4096, empties the dictionary and starts again with just
            // the new brush, so the cache never holds more than 4097 entries. Brushes already
            // handed out remain usable because they are immutable.
            if (_brushes.Count > 4096)
            {
                _brushes.Clear();
            }
            _brushes[argb] = b;
        }
        return b;
    }

    /// <summary>
    /// Backing field for HeaderBrush; it stays null until HeaderBrush is first read.
    /// </summary>
    private IBrush? _header;

    /// <summary>
    /// The brush is built on first access and then reused. Start (0,0) and end (0,1) in relative
    /// units give a top-to-bottom gradient from HeaderTop to HeaderBottom at full opacity, which
    /// stretches to the header area at any size.
    /// </summary>
    public IBrush HeaderBrush => _header ??= new ImmutableLinearGradientBrush(
        [new ImmutableGradientStop(0, HeaderTop), new ImmutableGradientStop(1, HeaderBottom)],
        1, startPoint: RelativePoint.TopLeft, endPoint: new RelativePoint(0, 1, RelativeUnit.Relative));
}

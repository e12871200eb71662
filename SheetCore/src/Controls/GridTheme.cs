/*
 * Describes one grid colour scheme as a set of required, init-only colours and turns them into
 * frozen brushes for drawing. Three static presets are built when the type initialises, and each
 * is passed once through Branded, which returns either the preset unchanged or a new instance with
 * remapped colours. Brush caches one frozen SolidColorBrush per ARGB value in a per-instance
 * dictionary, and HeaderBrush builds the header gradient on first use. Since every colour is
 * init-only, neither cache can go stale after construction.
 */
using System.Windows.Media;
using SheetCore.Services;

namespace SheetCore.Controls;

/// <summary>
/// Visual appearance of <see cref="SpreadsheetView"/>. Brushes are
/// created once and frozen so that rendering
/// reuses them instead of allocating per cell.
/// </summary>
public sealed class GridTheme
{
    /// <summary>
    /// Branded copies Name verbatim, and IsDark decides there which colours of a preset get
    /// remapped.
    /// </summary>
    public required string Name { get; init; }
    public required bool IsDark { get; init; }

    /// <summary>
    /// All colours are required, so a theme can only be built in an object initializer that sets
    /// each one, and Branded must list every property again when it copies a theme.
    /// </summary>
    public required Color Background { get; init; }
    public required Color GridLine { get; init; }
    public required Color HeaderTop { get; init; }
    public required Color HeaderBottom { get; init; }
    public required Color HeaderText { get; init; }
    public required Color HeaderBorder { get; init; }
    public required Color HeaderSelected { get; init; }
    public required Color HeaderSelectedStrong { get; init; }
    public required Color HeaderSelectedText { get; init; }
    public required Color Accent { get; init; }
    public required Color CellText { get; init; }
    public required Color SelectionFill { get; init; }
    public required Color SelectionBorder { get; init; }
    public required Color FillHandle { get; init; }
    public required Color FrozenLine { get; init; }
    public required Color BorderAuto { get; init; }
    public required Color CommentMarker { get; init; }
    public required Color CopyMarquee { get; init; }

    /// <summary>
    /// Company branding: re-map the theme’s colours.
    /// Applied once when each preset is built; no-op without a theme.
    /// A white background stays untouched.
    /// </summary>
    private static GridTheme Branded(GridTheme t, bool dark)
    {
        // Without an active branding theme the preset object itself is returned, so its values and
        // caches are used as they are.
        if (CompanyBranding.Theme == null) return t;

        // The dark argument, not IsDark, picks the theme source handed to the colour mapper; Neon
        // passes false while its IsDark is true.
        var source = App.ThemeUri(dark);
        Color M(Color c) => CompanyBranding.MapColor(c, source);
        return new GridTheme
        {
            Name = t.Name,
            IsDark = t.IsDark,
            Background = t.Background == Colors.White ? t.Background : M(t.Background),
            GridLine = t.IsDark ? M(t.GridLine) : t.GridLine,
            HeaderTop = M(t.HeaderTop),
            HeaderBottom = M(t.HeaderBottom),
            HeaderText = M(t.HeaderText),
            HeaderBorder = M(t.HeaderBorder),
            HeaderSelected = M(t.HeaderSelected),
            HeaderSelectedStrong = M(t.HeaderSelectedStrong),
            HeaderSelectedText = M(t.HeaderSelectedText),
            Accent = M(t.Accent),
            CellText = t.IsDark ? M(t.CellText) : t.CellText,
            SelectionFill = M(t.SelectionFill),
            SelectionBorder = M(t.SelectionBorder),
            FillHandle = M(t.FillHandle),
            FrozenLine = M(t.FrozenLine),
            BorderAuto = t.IsDark ? M(t.BorderAuto) : t.BorderAuto,
            CommentMarker = M(t.CommentMarker),
            CopyMarquee = M(t.CopyMarquee),
        };
    }

    /// <summary>
    /// The cache is keyed by packed ARGB and lives per theme instance, so a branded copy starts
    /// with an empty cache.
    /// </summary>
    private readonly Dictionary<uint, SolidColorBrush> _brushes = new();

    /// <summary>
    /// Packs the four channels into one key so equal colours share a brush; for example A=FF, R=4C,
    /// G=9D, B=FF gives 0xFF4C9DFF.
    /// </summary>
    public SolidColorBrush Brush(Color c)
        => Brush(((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B);

    public SolidColorBrush Brush(uint argb)
    {
        if (!_brushes.TryGetValue(argb, out var b))
        {
            // Each byte cast keeps the low eight bits of the shifted key, which reverses the
            // packing above. Freezing makes the brush immutable and shareable.
            b = new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            b.Freeze();
            // Past 4096 entries the whole cache is dropped before adding, which bounds memory.
            // Brushes already handed out stay valid because they are frozen; only later lookups
            // allocate again.
            if (_brushes.Count > 4096) _brushes.Clear();
            _brushes[argb] = b;
        }
        return b;
    }

    private LinearGradientBrush? _header;
    public LinearGradientBrush HeaderBrush
    {
        get
        {
            if (_header == null)
            {
                // An angle of 90 degrees runs the gradient top to bottom, with HeaderTop at the
                // top edge; the brush is built once and frozen on first access.
                _header = new LinearGradientBrush(HeaderTop, HeaderBottom, 90);
                _header.Freeze();
            }
            return _header;
        }
    }

    /// <summary>
    /// Static presets are created once when the type initialises, so branding is applied a single
    /// time per preset for the life of the process.
    /// </summary>
    public static GridTheme Neon { get; } = Branded(new GridTheme
    {
        Name = "Neon",
        IsDark = true,
        Background = Color.FromRgb(0x09, 0x10, 0x1E),
        GridLine = Color.FromRgb(0x18, 0x25, 0x3B),
        HeaderTop = Color.FromRgb(0x10, 0x1B, 0x2E),
        HeaderBottom = Color.FromRgb(0x0B, 0x14, 0x24),
        HeaderText = Color.FromRgb(0x7D, 0x8F, 0xB0),
        HeaderBorder = Color.FromRgb(0x1D, 0x2C, 0x46),
        HeaderSelected = Color.FromArgb(0x55, 0x00, 0xE5, 0xFF),
        HeaderSelectedStrong = Color.FromArgb(0x99, 0x00, 0xB8, 0xD4),
        HeaderSelectedText = Color.FromRgb(0xE8, 0xFD, 0xFF),
        Accent = Color.FromRgb(0x00, 0xE5, 0xFF),
        CellText = Color.FromRgb(0xE3, 0xEB, 0xF7),
        SelectionFill = Color.FromArgb(0x26, 0x00, 0xE5, 0xFF),
        SelectionBorder = Color.FromRgb(0x00, 0xE5, 0xFF),
        FillHandle = Color.FromRgb(0xFF, 0x2B, 0xD6),
        FrozenLine = Color.FromRgb(0x7C, 0x4D, 0xFF),
        BorderAuto = Color.FromRgb(0x6A, 0x7F, 0xA3),
        CommentMarker = Color.FromRgb(0xFF, 0x2B, 0xD6),
        CopyMarquee = Color.FromRgb(0xFF, 0x2B, 0xD6),
    }, dark: false);

    public static GridTheme Dark { get; } = Branded(new GridTheme
    {
        Name = "Dunkel",
        IsDark = true,
        Background = Color.FromRgb(0x1E, 0x1E, 0x22),
        GridLine = Color.FromRgb(0x33, 0x33, 0x3A),
        HeaderTop = Color.FromRgb(0x2B, 0x2B, 0x30),
        HeaderBottom = Color.FromRgb(0x26, 0x26, 0x2B),
        HeaderText = Color.FromRgb(0xA8, 0xA8, 0xB0),
        HeaderBorder = Color.FromRgb(0x3A, 0x3A, 0x42),
        HeaderSelected = Color.FromArgb(0x55, 0x4C, 0x9D, 0xFF),
        HeaderSelectedStrong = Color.FromArgb(0x99, 0x3A, 0x86, 0xE8),
        HeaderSelectedText = Color.FromRgb(0xFF, 0xFF, 0xFF),
        Accent = Color.FromRgb(0x4C, 0x9D, 0xFF),
        CellText = Color.FromRgb(0xE6, 0xE6, 0xEA),
        SelectionFill = Color.FromArgb(0x26, 0x4C, 0x9D, 0xFF),
        SelectionBorder = Color.FromRgb(0x4C, 0x9D, 0xFF),
        FillHandle = Color.FromRgb(0x4C, 0x9D, 0xFF),
        FrozenLine = Color.FromRgb(0x7A, 0x86, 0xFF),
        BorderAuto = Color.FromRgb(0x8A, 0x8A, 0x94),
        CommentMarker = Color.FromRgb(0xE0, 0x6C, 0x9F),
        CopyMarquee = Color.FromRgb(0x4C, 0x9D, 0xFF),
    }, dark: true);

    public static GridTheme Paper { get; } = Branded(new GridTheme
    {
        Name = "Hell",
        IsDark = false,
        Background = Colors.White,
        GridLine = Color.FromRgb(0xE1, 0xE4, 0xEA),
        HeaderTop = Color.FromRgb(0x12, 0x1D, 0x31),
        HeaderBottom = Color.FromRgb(0x0C, 0x15, 0x26),
        HeaderText = Color.FromRgb(0x8C, 0x9D, 0xBC),
        HeaderBorder = Color.FromRgb(0x22, 0x32, 0x4E),
        HeaderSelected = Color.FromArgb(0x55, 0x00, 0xE5, 0xFF),
        HeaderSelectedStrong = Color.FromArgb(0x99, 0x00, 0xB8, 0xD4),
        HeaderSelectedText = Color.FromRgb(0xE8, 0xFD, 0xFF),
        Accent = Color.FromRgb(0x00, 0xB8, 0xD4),
        CellText = Color.FromRgb(0x10, 0x14, 0x1C),
        SelectionFill = Color.FromArgb(0x22, 0x00, 0x9E, 0xC2),
        SelectionBorder = Color.FromRgb(0x00, 0xA8, 0xCC),
        FillHandle = Color.FromRgb(0xE0, 0x1E, 0xB8),
        FrozenLine = Color.FromRgb(0x7C, 0x4D, 0xFF),
        BorderAuto = Color.FromRgb(0x20, 0x20, 0x20),
        CommentMarker = Color.FromRgb(0xE0, 0x1E, 0xB8),
        CopyMarquee = Color.FromRgb(0xE0, 0x1E, 0xB8),
    }, dark: false);
}

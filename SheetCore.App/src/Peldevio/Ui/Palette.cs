using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Peldevio.Ui;

/// <summary>
/// Die Farben der Oberfläche. <see cref="Apply"/> legt sie als Pinsel-Ressourcen (Bg0, Bg1, Bg2,
/// Line, LineBright, Text, TextDim, TextMute, Accent, Accent3, Warning, Danger, AppBackground) in die
/// Anwendung und fügt einmal die Styles der Klassen hinzu, die die Ansichten setzen.
/// </summary>
public sealed class Palette
{
    /// <summary>Dunkel mit Neon-Akzenten (Cyan, Magenta) auf fast schwarzem Blau.</summary>
    public static readonly Palette Neon = new(new()
    {
        ["AppBackground"] = 0x050913, ["Bg0"] = 0x09101E, ["Bg1"] = 0x0E1729, ["Bg2"] = 0x16223A,
        ["Line"] = 0x1D2C46, ["LineBright"] = 0x34496E, ["Text"] = 0xE3EBF7, ["TextDim"] = 0x9AABC8,
        ["TextMute"] = 0x6A7FA3, ["Accent"] = 0x00E5FF, ["Accent3"] = 0xFF2BD6, ["Warning"] = 0xFFC24D,
        ["Danger"] = 0xFF4D6D,
    });

    /// <summary>Neutrales Dunkelgrau mit blauem Akzent.</summary>
    public static readonly Palette Dark = new(new()
    {
        ["AppBackground"] = 0x18181B, ["Bg0"] = 0x1E1E22, ["Bg1"] = 0x26262B, ["Bg2"] = 0x303036,
        ["Line"] = 0x3A3A42, ["LineBright"] = 0x585862, ["Text"] = 0xE6E6EA, ["TextDim"] = 0xA8A8B0,
        ["TextMute"] = 0x7C7C86, ["Accent"] = 0x4C9DFF, ["Accent3"] = 0xE06C9F, ["Warning"] = 0xE8B450,
        ["Danger"] = 0xF05A5A,
    });

    /// <summary>The palette applied last; Neon until Apply is called.</summary>
    public static Palette Current { get; private set; } = Neon;

    /// <summary>True while the neutral Dark palette is applied.</summary>
    public static bool IsDark => Current == Dark;

    private readonly Dictionary<string, SolidColorBrush> _brushes;

    private Palette(Dictionary<string, uint> rgb) =>
        _brushes = rgb.ToDictionary(p => p.Key, p => new SolidColorBrush(Color.FromUInt32(0xFF000000 | p.Value)));

    /// <summary>Der Pinsel der aktuellen Palette zu einem Schlüssel wie "Accent".</summary>
    public static IBrush Brush(string key) => Current._brushes[key];

    private static Styles? _styles;

    /// <summary>Setzt die Palette als Ressourcen der Anwendung; Styles binden die Ressourcen
    /// dynamisch und folgen so einem späteren Wechsel.</summary>
    public static void Apply(Application app, Palette palette)
    {
        Current = palette;
        app.RequestedThemeVariant = ThemeVariant.Dark;
        // Each palette has its own brush objects, so a switch replaces every value and each
        // GetResourceObservable binding is notified.
        foreach (var (key, brush) in palette._brushes) app.Resources[key] = brush;
        // Fluent's own controls (check boxes, focus borders, progress bars) take the accent too.
        Color accent = palette._brushes["Accent"].Color;
        foreach (string key in new[] { "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2",
                     "SystemAccentColorLight3", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3" })
            app.Resources[key] = accent;
        // Built once per application; switching palettes only swaps the resources above.
        if (_styles is null || !app.Styles.Contains(_styles))
        {
            _styles = BuildStyles();
            app.Styles.Add(_styles);
        }
    }

    // ------------------------------------------------------------------ styles

    private static DynamicResourceExtension R(string key) => new(key);

    private static Style S(Func<Selector?, Selector> selector, params (AvaloniaProperty Property, object? Value)[] setters)
    {
        var style = new Style(selector);
        foreach (var (property, value) in setters) style.Setters.Add(new Setter(property, value));
        return style;
    }

    /// <summary>
    /// A plain theme for the classed buttons in place of Fluent's: one ContentPresenter that shows
    /// the control's own Background, BorderBrush, CornerRadius and Padding, so the styles below set
    /// the states on the control itself and no Fluent state style paints over them.
    /// </summary>
    private static readonly ControlTheme Flat = new(typeof(ContentControl))
    {
        Setters = { new Setter(TemplatedControl.TemplateProperty, FlatTemplate()) },
    };

    private static FuncControlTemplate<ContentControl> FlatTemplate() => new((c, _) =>
    {
        var p = new ContentPresenter { Name = "PART_ContentPresenter" };
        foreach (var (target, source) in new (AvaloniaProperty, AvaloniaProperty)[]
                 {
                     (ContentPresenter.ContentProperty, ContentControl.ContentProperty),
                     (ContentPresenter.ContentTemplateProperty, ContentControl.ContentTemplateProperty),
                     (ContentPresenter.BackgroundProperty, TemplatedControl.BackgroundProperty),
                     (ContentPresenter.BorderBrushProperty, TemplatedControl.BorderBrushProperty),
                     (ContentPresenter.BorderThicknessProperty, TemplatedControl.BorderThicknessProperty),
                     (ContentPresenter.CornerRadiusProperty, TemplatedControl.CornerRadiusProperty),
                     (ContentPresenter.PaddingProperty, TemplatedControl.PaddingProperty),
                     (ContentPresenter.ForegroundProperty, TemplatedControl.ForegroundProperty),
                     (ContentPresenter.HorizontalContentAlignmentProperty, ContentControl.HorizontalContentAlignmentProperty),
                     (ContentPresenter.VerticalContentAlignmentProperty, ContentControl.VerticalContentAlignmentProperty),
                 })
            p.Bind(target, new TemplateBinding(source));
        return p;
    });

    private static Selector Classed(Selector? x) => Selectors.Or(
        x.OfType<Button>().Class("tool"), x.OfType<ToggleButton>().Class("tool"),
        x.OfType<Button>().Class("primary"), x.OfType<Button>().Class("ghost"),
        x.OfType<Button>().Class("row"), x.OfType<ToggleButton>().Class("chip"),
        x.OfType<RadioButton>().Class("tab"), x.OfType<RadioButton>().Class("sheet"));

    private static Styles BuildStyles()
    {
        var transparent = Brushes.Transparent;
        return new Styles
        {
            // Text
            S(x => x.OfType<TextBlock>().Class("dim"), (TextBlock.ForegroundProperty, R("TextDim"))),
            S(x => x.OfType<TextBlock>().Class("mute"), (TextBlock.ForegroundProperty, R("TextMute"))),
            S(x => x.OfType<TextBlock>().Class("accent"), (TextBlock.ForegroundProperty, R("Accent"))),
            S(x => x.OfType<TextBlock>().Class("label"),
                (TextBlock.ForegroundProperty, R("TextMute")), (TextBlock.FontSizeProperty, 11.0),
                (TextBlock.FontWeightProperty, FontWeight.SemiBold), (TextBlock.LetterSpacingProperty, 1.0)),
            S(x => x.OfType<TextBlock>().Class("h1"),
                (TextBlock.ForegroundProperty, R("Text")), (TextBlock.FontSizeProperty, 22.0),
                (TextBlock.FontWeightProperty, FontWeight.SemiBold)),

            // Card
            S(x => x.OfType<Border>().Class("card"),
                (Border.BackgroundProperty, R("Bg1")), (Border.BorderBrushProperty, R("Line")),
                (Border.BorderThicknessProperty, new Thickness(1)), (Border.CornerRadiusProperty, new CornerRadius(10))),

            // Every classed button gets the flat template and shared basics.
            S(Classed,
                (StyledElement.ThemeProperty, Flat), (TemplatedControl.BackgroundProperty, transparent),
                (TemplatedControl.ForegroundProperty, R("Text")), (TemplatedControl.BorderBrushProperty, transparent),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                (ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                (InputElement.CursorProperty, new Cursor(StandardCursorType.Hand))),
            S(x => Classed(x).Class(":disabled"), (Visual.OpacityProperty, 0.4)),

            // tool: transparent icon buttons of the ribbon and the header
            S(x => Selectors.Or(x.OfType<Button>().Class("tool"), x.OfType<ToggleButton>().Class("tool")),
                (TemplatedControl.PaddingProperty, new Thickness(8, 5)), (Layoutable.MinHeightProperty, 32.0)),
            S(x => Selectors.Or(x.OfType<Button>().Class("tool"), x.OfType<ToggleButton>().Class("tool")).Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, R("Bg2"))),
            S(x => Selectors.Or(x.OfType<Button>().Class("tool"), x.OfType<ToggleButton>().Class("tool")).Class(":pressed"),
                (TemplatedControl.BackgroundProperty, R("Line"))),
            S(x => x.OfType<ToggleButton>().Class("tool").Class(":checked"),
                (TemplatedControl.BackgroundProperty, R("Bg2")), (TemplatedControl.ForegroundProperty, R("Accent")),
                (TemplatedControl.BorderBrushProperty, R("LineBright")), (TemplatedControl.BorderThicknessProperty, new Thickness(1))),

            // primary / ghost: dialog and panel buttons
            S(x => x.OfType<Button>().Class("primary"),
                (TemplatedControl.BackgroundProperty, R("Accent")), (TemplatedControl.ForegroundProperty, R("Bg0")),
                (TemplatedControl.PaddingProperty, new Thickness(16, 7)), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                (Layoutable.MinWidthProperty, 88.0)),
            S(x => x.OfType<Button>().Class("primary").Class(":pointerover"), (Visual.OpacityProperty, 0.88)),
            S(x => x.OfType<Button>().Class("ghost"),
                (TemplatedControl.BorderBrushProperty, R("LineBright")), (TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                (TemplatedControl.PaddingProperty, new Thickness(14, 6)), (Layoutable.MinWidthProperty, 88.0)),
            S(x => x.OfType<Button>().Class("ghost").Class(":pointerover"),
                (TemplatedControl.BackgroundProperty, R("Bg2")), (TemplatedControl.BorderBrushProperty, R("Accent"))),

            // row: wide menu entries (backstage, choices)
            S(x => x.OfType<Button>().Class("row"),
                (TemplatedControl.PaddingProperty, new Thickness(12, 8)),
                (Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                (ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)),
            S(x => x.OfType<Button>().Class("row").Class(":pointerover"), (TemplatedControl.BackgroundProperty, R("Bg2"))),

            // chip: small toggles of the find bar
            S(x => x.OfType<ToggleButton>().Class("chip"),
                (TemplatedControl.ForegroundProperty, R("TextDim")), (TemplatedControl.BorderBrushProperty, R("Line")),
                (TemplatedControl.BorderThicknessProperty, new Thickness(1)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(12)),
                (TemplatedControl.PaddingProperty, new Thickness(10, 3)), (TemplatedControl.FontSizeProperty, 12.0)),
            S(x => x.OfType<ToggleButton>().Class("chip").Class(":checked"),
                (TemplatedControl.ForegroundProperty, R("Accent")), (TemplatedControl.BorderBrushProperty, R("Accent"))),

            // tab: ribbon tabs, underlined when checked
            S(x => x.OfType<RadioButton>().Class("tab"),
                (TemplatedControl.ForegroundProperty, R("TextDim")), (TemplatedControl.PaddingProperty, new Thickness(14, 6)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 2)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                (TemplatedControl.FontSizeProperty, 12.0), (TemplatedControl.FontWeightProperty, FontWeight.SemiBold)),
            S(x => x.OfType<RadioButton>().Class("tab").Class(":pointerover"), (TemplatedControl.ForegroundProperty, R("Text"))),
            S(x => x.OfType<RadioButton>().Class("tab").Class(":checked"),
                (TemplatedControl.ForegroundProperty, R("Accent")), (TemplatedControl.BorderBrushProperty, R("Accent"))),

            // sheet: sheet tabs at the bottom, marked on top when checked
            S(x => x.OfType<RadioButton>().Class("sheet"),
                (TemplatedControl.ForegroundProperty, R("TextDim")), (TemplatedControl.PaddingProperty, new Thickness(14, 5)),
                (TemplatedControl.BorderThicknessProperty, new Thickness(0, 2, 0, 0)), (TemplatedControl.CornerRadiusProperty, new CornerRadius(0))),
            S(x => x.OfType<RadioButton>().Class("sheet").Class(":pointerover"), (TemplatedControl.ForegroundProperty, R("Text"))),
            S(x => x.OfType<RadioButton>().Class("sheet").Class(":checked"),
                (TemplatedControl.BackgroundProperty, R("Bg0")), (TemplatedControl.ForegroundProperty, R("Text")),
                (TemplatedControl.BorderBrushProperty, R("Accent"))),

            // bare: borderless text boxes of the formula bar, in every state
            S(x => x.OfType<TextBox>().Class("bare").Template().OfType<Border>().Name("PART_BorderElement"),
                (Border.BackgroundProperty, transparent), (Border.BorderThicknessProperty, new Thickness(0))),
            S(x => x.OfType<TextBox>().Class("bare"), (TextBox.ForegroundProperty, R("Text"))),

            // touch: bigger targets on touch screens
            S(x => x.Class("touch").Descendant().OfType<Button>().Class("tool"),
                (Layoutable.MinHeightProperty, 44.0), (Layoutable.MinWidthProperty, 44.0)),
            S(x => x.Class("touch").Descendant().OfType<RadioButton>(), (Layoutable.MinHeightProperty, 40.0)),
        };
    }
}

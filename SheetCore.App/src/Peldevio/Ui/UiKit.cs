/*
 * Builds Avalonia controls in code for toolbars and menus: icons, icon-plus-label content, styled
 * buttons, separators, text blocks and a horizontally scrolling viewer. The icon buttons take
 * their content from IconLabel. Each button factory tags the button with a style class such as
 * "tool", "primary", "ghost" or "row" so styles can target it, and wires Click to the given
 * callback. No state is shared; each call returns a new control.
 */
using Material.Icons;
using Material.Icons.Avalonia;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Peldevio.Ui;

/// <summary>Helpers DRY para montar a UI via código (botões, rows, labels cortáveis com ícone).</summary>
public static class UiKit
{
    // ---------- Ícones ----------
    public static MaterialIcon Icon(MaterialIconKind kind, double size = 18) =>
        new() { Kind = kind, Width = size, Height = size };

    /// <summary>Ícone + label lado-a-lado ou topo-baixo.</summary>
    public static Control IconLabel(MaterialIconKind kind, string label, double size = 18, bool vertical = false)
    {
        // A null or empty label gives just the icon, so callers such as Tool can pass their
        // optional label straight through.
        if (string.IsNullOrEmpty(label)) return Icon(kind, size);
        // Vertical stacks sit tighter (spacing 2) and use smaller text (11) than horizontal ones
        // (7 and 13), which suits a caption placed under an icon.
        var sp = new StackPanel
        {
            Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = vertical ? 2 : 7,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        sp.Children.Add(Icon(kind, size));
        var text = new TextBlock
        {
            Text = label,
            FontSize = vertical ? 11 : 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        if (vertical) text.HorizontalAlignment = HorizontalAlignment.Center;
        sp.Children.Add(text);
        return sp;
    }

    // ---------- Botoes ----------
    public static Button Tool(MaterialIconKind kind, string tip, Action onClick, string? label = null, bool vertical = false)
    {
        // Vertical tool buttons get a 20-pixel icon and horizontal ones get 18.
        var b = new Button { Content = IconLabel(kind, label, vertical ? 20 : 18, vertical) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        // The tip doubles as the accessible name, because an icon-only button has no text for
        // screen readers to announce.
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static ToggleButton Toggle(MaterialIconKind kind, string tip, Action onClick, string? label = null)
    {
        var b = new ToggleButton { Content = IconLabel(kind, label) };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        AutomationProperties.SetName(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button TextTool(string text, string tip, Action onClick, double fontSize = 13, FontWeight? weight = null)
    {
        var b = new Button { Content = new TextBlock { Text = text, FontSize = fontSize, FontWeight = weight ?? FontWeight.Normal } };
        b.Classes.Add("tool");
        ToolTip.SetTip(b, tip);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Control VSep()
    {
        var b = new Border
        {
            Width = 1,
            Height = 24,
            Margin = new Thickness(6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Binding to the "Line" resource observable, rather than reading it once, lets the
        // separator colour follow resource changes such as a palette switch.
        b.Bind(Border.BackgroundProperty, b.GetResourceObservable("Line"));
        return b;
    }

    public static TextBlock Text(string text, string? cls = null, double? size = null, TextWrapping wrap = TextWrapping.NoWrap)
    {
        var t = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = wrap };
        // cls may hold several space-separated classes, so "mute small" adds two, and repeated
        // spaces are ignored.
        if (cls != null) foreach (var c in cls.Split(' ', StringSplitOptions.RemoveEmptyEntries)) t.Classes.Add(c);
        if (size is { } s) t.FontSize = s;
        return t;
    }

    public static Button Primary(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("primary");
        b.Click += (_, _) => onClick();
        return b;
    }

    public static Button Ghost(string text, Action onClick)
    {
        var b = new Button { Content = text };
        b.Classes.Add("ghost");
        b.Click += (_, _) => onClick();
        return b;
    }

    // Linha grande para menus (ícone + título em 1 linha maior + subtítulo em 1 linha menor).
    public static Button Row(MaterialIconKind kind, string title, string? subtitle, Action onClick)
    {
        // Column 0 sizes to the icon and column 1 takes the remaining width, so the texts trim
        // with an ellipsis instead of overflowing.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var icon = Icon(kind, 20);
        icon.Margin = new Thickness(0, 0, 12, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var col = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        col.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        // The subtitle trims by path segments, which suits file paths, and is left out entirely
        // when empty.
        if (!string.IsNullOrEmpty(subtitle))
            col.Children.Add(new TextBlock
            {
                Text = subtitle,
                FontSize = 11.5,
                Classes = { "mute" },
                TextTrimming = TextTrimming.PathSegmentEllipsis
            });
        Grid.SetColumn(col, 1);
        grid.Children.Add(col);

        var b = new Button { Content = grid };
        b.Classes.Add("row");
        b.Click += (_, _) => onClick();
        return b;
    }

    // ScrollViewer que ao receber wheel vertical converte em scroll horizontal.
    public static ScrollViewer HScroll(Control content)
    {
        // With vertical scrolling disabled, the content is measured at the viewer's height and
        // only the horizontal axis scrolls.
        var sv = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        sv.PointerWheelChanged += (_, e) =>
        {
            // Wheel events with any horizontal component are left to the viewer's own handling.
            if (e.Delta.X != 0) return; // horizontal nativo: deixa passar
            // Each wheel step moves 60 pixels: a Delta.Y of 1 (wheel up) from X=100 gives 40,
            // scrolling left, while the same step from X=30 is clamped to 0.
            sv.Offset = new Vector(Math.Max(0, sv.Offset.X - e.Delta.Y * 60), 0);
            // Marking the event handled stops it from bubbling up to an outer scroller.
            e.Handled = true;
        };
        return sv;
    }
}

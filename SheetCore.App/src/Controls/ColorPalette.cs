/*
 * Builds a color-picker popup in code and hands the chosen color to a caller callback. Show
 * assembles a flyout whose stack panel holds an optional no-color button, a theme block of one
 * base row plus one row per tint level, a standard row, a neon row and a hex entry line. Every way
 * of choosing ends in the local Pick, which closes the flyout before it invokes the callback. Row
 * turns 32-bit ARGB constants into clickable swatches. SwatchBrush is a separate preview helper
 * that uses the same channel extraction, which drops the top byte.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using SheetCore.Core;

namespace SheetCore.App.Controls;

/// <summary>Farbauswahl-Popup: Design-Farben im Haupt/Tönung-Raster wie in Office
/// (Theme1-Basis mit 5 Tönungsstufen), Standardfarben, Neon und ein eigener Hex-Wert.
/// Das Popup ist ein <see cref="Flyout"/>; eine Auswahl schließt es und meldet die
/// Farbe an den Aufrufer.</summary>
public static class ColorPalette
{
    // Office-Design-Grundfarben (Theme1)
    private static readonly uint[] ThemeBase = [
        0xFFFFFFFF, 0xFF000000, 0xFFE7E6E6, 0xFF44546A, 0xFF4472C4, 0xFFED7D31, 0xFFA5A5A5, 0xFFFFC000, 0xFF5B9BD5, 0xFF70AD47,
    ];
    /// <summary>
    /// As with ThemeBase, only the lower three bytes of each entry are read when swatches are
    /// built, so the leading byte has no effect.
    /// </summary>
    private static readonly uint[] Standard = [
        0xFFC00000, 0xFFFF0000, 0xFFFFC000, 0xFFFFFF00, 0xFF92D050, 0xFF00B050, 0xFF00B0F0, 0xFF0070C0, 0xFF002060, 0xFF7030A0,
    ];
    private static readonly uint[] Neon = [
        0xFF00E5FF, 0xFF7C4DFF, 0xFFFF2BD6, 0xFF2BFFA3, 0xFFFFC24D, 0xFFFF4D6D, 0xFF4D9BFF, 0xFF0A111F, 0xFF16253F, 0xFF9AABC7,
    ];
    // Tönungsstufen light→dark (Office: Weißer 80/60/40 %, Schwarzer 25/50 %)
    private static readonly double[] Tints = [0.80, 0.60, 0.40, -0.25, -0.50];

    /// <summary>Öffnet die Palette verankert am <paramref name="target"/>.
    /// <paramref name="noneLabel"/>: Beschriftung des Eintrags ohne Farbe
    /// (null = kein solcher Eintrag). <paramref name="large"/>: größere Farbfelder.</summary>
    public static void Show(Control target, string? noneLabel, Action<Color?> onPick, bool large = false)
    {
        // A new flyout and panel are created on every call and nothing is kept between openings,
        // so each Show rebuilds all the swatches.
        Flyout flyout = new()
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            ShowMode = FlyoutShowMode.Standard,
        };

        void Pick(Color? c)
        {
            // Hiding first means the callback runs after the popup has closed; the null from the
            // no-color button reaches the caller unchanged.
            flyout.Hide();
            onPick(c);
        }

        StackPanel panel = new() { Margin = new Thickness(2) };
        // im Ribbon (large) größere Farbfelder
        double swatchSize = large ? 28 : 20;
        // With a null label no button is added, and the caller can then only receive non-null
        // colors, because both the swatches and the hex path pass a value.
        if (noneLabel is not null)
        {
            Button none = new()
            {
                Content = noneLabel,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                MinHeight = large ? 40 : 30,
            };
            none.Classes.Add("ghost");
            none.Click += (_, _) => Pick(null);
            panel.Children.Add(none);
        }

        panel.Children.Add(Caption("DESIGNFARBEN"));
        panel.Children.Add(Row(ThemeBase, Pick, swatchSize));
        // Each tint value produces a full row of the ten base colors passed through
        // ColorResolver.ApplyTint, so the theme block has six rows in total.
        foreach (double tint in Tints)
        {
            panel.Children.Add(Row(ThemeBase.Select(c => ColorResolver.ApplyTint(c, tint)).ToArray(), Pick, swatchSize, compact: true));
        }

        panel.Children.Add(Caption("STANDARDFARBEN"));
        panel.Children.Add(Row(Standard, Pick, swatchSize));
        panel.Children.Add(Caption("NEON"));
        panel.Children.Add(Row(Neon, Pick, swatchSize));

        // eigener Hex-Wert
        DockPanel hexPanel = new() { Margin = new Thickness(0, 10, 0, 0) };
        Button apply = new()
        {
            Content = "OK",
            MinWidth = 50,
            Margin = new Thickness(6, 0, 0, 0),
        };
        apply.Classes.Add("ghost");
        DockPanel.SetDock(apply, Dock.Right);
        // Pressing OK without editing the box picks this prefilled value.
        TextBox hex = new() { Text = "#00E5FF", FontFamily = new FontFamily("monospace") };
        ToolTip.SetTip(hex, "Farbe als Hex-Wert, z. B. #FF8800");
        apply.Click += (_, _) => TryApply();
        hex.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                TryApply();
                // Marking Enter as handled keeps the key from routing further up to parent
                // controls.
                e.Handled = true;
            }
        };
        hexPanel.Children.Add(apply);
        hexPanel.Children.Add(hex);
        panel.Children.Add(hexPanel);

        // This local function is declared after the handlers that call it, which C# allows. It
        // reads hex.Text when it is called, so it always uses the current text.
        void TryApply()
        {
            // Trim, then TrimStart, removes the surrounding spaces and any leading '#' characters,
            // so "  #FF8800 " becomes "FF8800".
            string text = (hex.Text ?? "").Trim().TrimStart('#');
            // Exactly six hex digits are required. Three- or eight-digit forms and non-hex text do
            // nothing: the flyout stays open and gives no feedback.
            if (text.Length == 6 && uint.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
            {
                // For example, "FF8800" parses to 0xFF8800. Shifting by 16 and casting gives R
                // 0xFF, shifting by 8 gives G 0x88, and the plain cast gives B 0x00.
                Pick(Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
            }
        }

        flyout.Content = panel;
        flyout.ShowAt(target);
    }

    /// <summary>
    /// Captions carry the "mute" style class, so their color comes from the app styles and is not
    /// set here.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 10,
        Margin = new Thickness(0, 6, 0, 4),
        Classes = { "mute" },
        LetterSpacing = 1,
    };

    /// <summary>Eine Reihe Farbfelder; ein Klick übernimmt die Farbe. Tönungsreihen
    /// kommen ohne Außenabstand und mit flacheren Feldern, damit die Tönungsfamilie
    /// zusammenhängend sichtbar bleibt.</summary>
    private static StackPanel Row(uint[] colors, Action<Color?> pick, double size, bool compact = false)
    {
        // Compact rows get no vertical margin. Normal rows get one unit above and below, on top of
        // each swatch's own 1.5 margin.
        StackPanel row = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, Margin = new Thickness(0, compact ? 0 : 1, 0, compact ? 0 : 1) };
        // All swatches in the row share one semi-transparent white border brush. Hovering swaps in
        // a new highlight brush, and leaving restores this shared one.
        IBrush normal = new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF));
        foreach (uint argb in colors)
        {
            // The top byte of each ARGB value is dropped. For 0xFF4472C4, argb >> 16 is 0xFF44,
            // and the byte cast keeps 0x44 as red; green is 0x72 and blue 0xC4, and the result is
            // always fully opaque.
            Color c = Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            // Tint rows are 0.8 of the width in height: 16 for the normal size of 20, and 22.4 for
            // the large size of 28.
            Border swatch = new()
            {
                Width = size,
                Height = compact ? size * 0.8 : size,  // Tönungsreihen einen Tick kürzer
                Margin = new Thickness(1.5),
                Background = new SolidColorBrush(c),
                BorderThickness = new Thickness(1),
                BorderBrush = normal,
                CornerRadius = new CornerRadius(3),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The tooltip shows the color as six hex digits, the same form the hex box accepts.
            ToolTip.SetTip(swatch, $"#{c.R:X2}{c.G:X2}{c.B:X2}");

            swatch.PointerEntered += (_, _) =>
                swatch.BorderBrush = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
            swatch.PointerExited += (_, _) =>
                swatch.BorderBrush = normal;

            // Selection fires on release, not on press. Marking the event handled keeps the
            // release from reaching parent handlers.
            swatch.PointerReleased += (_, e) =>
            {
                pick(c);
                e.Handled = true;
            };
            row.Children.Add(swatch);
        }
        return row;
    }

    /// <summary>Vorschau-Pinsel für ein Farbfeld; ohne Farbe ein diagonaler
    /// Strich auf transparentem Grund wie Excel »Ohne Füllung«.</summary>
    public static IBrush SwatchBrush(uint? argb)
    {
        // A value yields a plain brush. As in Row, the top byte is ignored, so even a value with
        // zero alpha previews as a solid color.
        if (argb is uint v)
        {
            return new SolidColorBrush(Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
        }
        // transparent bis 0,46, Strich 0,46–0,54, danach wieder transparent
        LinearGradientBrush brush = new()
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        // The color stop at 0.50 fades to transparent over 0.04 on each side. The regions before
        // 0.46 and after 0.54 take the transparent end stops, which leaves a thin line from
        // top-left to bottom-right.
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.46));
        brush.GradientStops.Add(new GradientStop(Color.FromRgb(0xFF, 0x4D, 0x6D), 0.50));
        brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.54));
        return brush;
    }
}

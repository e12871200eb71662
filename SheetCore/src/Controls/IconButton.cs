/*
 * Ribbon button that exposes glyph, label, size, drop-down and accent settings as dependency
 * properties, so a style or template can bind to them. The only behaviour it adds is that a click
 * opens the attached drop-down menu below the button instead of performing a normal click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SheetCore.Controls;

/// <summary>
/// Ribbon-style button with a glyph and a label.
/// Supports optional drop-down menu for commands with options.
/// </summary>
public class IconButton : Button
{
    /// <summary>
    /// Every property here is registered with plain metadata and no change callback, so setting one
    /// only affects the templates that bind to it.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(IconButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(IconButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsLargeProperty =
        DependencyProperty.Register(nameof(IsLarge), typeof(bool), typeof(IconButton),
            new PropertyMetadata(false));

    /// <summary>
    /// The default font family lists fallbacks in order, so a glyph resolves through the first of
    /// these icon fonts that has the character; the default glyph size is 15.
    /// </summary>
    public static readonly DependencyProperty GlyphFontFamilyProperty =
        DependencyProperty.Register(nameof(GlyphFontFamily), typeof(FontFamily), typeof(IconButton),
            new PropertyMetadata(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol")));

    public static readonly DependencyProperty GlyphSizeProperty =
        DependencyProperty.Register(nameof(GlyphSize), typeof(double), typeof(IconButton),
            new PropertyMetadata(15.0));

    /// <summary>
    /// Null by default, which keeps ordinary button click behaviour.
    /// </summary>
    public static readonly DependencyProperty DropDownMenuProperty =
        DependencyProperty.Register(nameof(DropDownMenu), typeof(ContextMenu), typeof(IconButton),
            new PropertyMetadata(null));

    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(IconButton),
            new PropertyMetadata(null));

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public bool IsLarge
    {
        get => (bool)GetValue(IsLargeProperty);
        set => SetValue(IsLargeProperty, value);
    }

    public FontFamily GlyphFontFamily
    {
        get => (FontFamily)GetValue(GlyphFontFamilyProperty);
        set => SetValue(GlyphFontFamilyProperty, value);
    }

    public double GlyphSize
    {
        get => (double)GetValue(GlyphSizeProperty);
        set => SetValue(GlyphSizeProperty, value);
    }

    public ContextMenu? DropDownMenu
    {
        get => (ContextMenu?)GetValue(DropDownMenuProperty);
        set => SetValue(DropDownMenuProperty, value);
    }

    public Brush? AccentBrush
    {
        get => (Brush?)GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    // Override OnClick to open drop-down menu if present
    protected override void OnClick()
    {
        // With a menu attached, the click only opens it, placed under the button. base.OnClick is
        // skipped, so the Click event and any bound Command do not run for that click.
        if (DropDownMenu != null)
        {
            DropDownMenu.PlacementTarget = this;
            DropDownMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            DropDownMenu.IsOpen = true;
        }
        else
        {
            // Normal button behavior
            base.OnClick();
        }
    }
}

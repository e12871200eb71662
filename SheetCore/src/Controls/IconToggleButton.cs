/*
 * Toggle counterpart of IconButton: it keeps ToggleButton's checked-state behaviour unchanged and
 * only adds glyph, label and glyph font properties, with the same defaults, for a style or
 * template to bind.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace SheetCore.Controls;

/// <summary>
/// ToggleButton with a glyph and a label.
/// Glyph/Label/GlyphFontFamily/GlyphSize form the same contract <see cref="IconButton"/> uses.
/// </summary>
public class IconToggleButton : ToggleButton
{
    /// <summary>
    /// These are registered on IconToggleButton itself, so they are separate properties from
    /// IconButton's even though the names and defaults match; a setter or binding written against
    /// one type's property does not reach the other.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(IconToggleButton),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(IconToggleButton),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Uses the same fallback font list and default size of 15 as IconButton, so both button kinds
    /// render glyphs alike unless overridden.
    /// </summary>
    public static readonly DependencyProperty GlyphFontFamilyProperty =
        DependencyProperty.Register(nameof(GlyphFontFamily), typeof(FontFamily), typeof(IconToggleButton),
            new PropertyMetadata(new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets, Segoe UI Symbol")));

    public static readonly DependencyProperty GlyphSizeProperty =
        DependencyProperty.Register(nameof(GlyphSize), typeof(double), typeof(IconToggleButton),
            new PropertyMetadata(15.0));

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
}

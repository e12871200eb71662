using System;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>
/// A complete description of how one cell is formatted — font, fill, alignment,
/// number format and borders — with no dependency on the workbook it came from.
/// Think of it as a compact, well-typed <c>CSS</c> rule for a cell: it carries no
/// position, no row/column structure and no sizing.
/// </summary>
/// <remarks>
/// <para>
/// It is a C# <c>record</c>, which buys us two things for free: structural
/// <see cref="Equals(object)"/>/<see cref="GetHashCode"/> (so equal formats compare
/// as equal), and a meaningful <c>{ ... }</c> in <see cref="ToString"/> for debugging.
/// </para>
/// </remarks>
public sealed record CellFormat
{
    // -------- Font properties --------
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public bool Strikethrough { get; init; }
    public XLFontUnderlineValues Underline { get; init; } = XLFontUnderlineValues.None;
    /// <summary>
    /// These defaults are what Default returns. Setting a field to one of these values still writes
    /// it onto the target when the target differs.
    /// </summary>
    public string? FontName { get; init; } = "Calibri";
    public double FontSize { get; init; } = 11.0;
    public XLColor FontColor { get; init; } = XLColor.FromTheme(XLThemeColor.Text1);

    // -------- Background/Fill properties --------
    public XLFillPatternValues PatternType { get; init; } = XLFillPatternValues.None;
    public XLColor BackgroundColor { get; init; } = XLColor.NoColor;
    public XLColor PatternColor { get; init; } = XLColor.NoColor;

    // -------- Alignment --------
    public XLAlignmentHorizontalValues Horizontal { get; init; } = XLAlignmentHorizontalValues.General;
    public XLAlignmentVerticalValues Vertical { get; init; } = XLAlignmentVerticalValues.Bottom;
    public bool WrapText { get; init; }
    public int Indent { get; init; }
    public int TextRotation { get; init; }
    public bool ShrinkToFit { get; init; }

    // -------- NumberFormat --------
    public int NumberFormatId { get; init; } = 0;
    /// <summary>
    /// An empty string means "use NumberFormatId". From turns a null Format into an empty string,
    /// so captured formats carry a string here, never null.
    /// </summary>
    public string? NumberFormat { get; init; } = "";

    // -------- Borders --------
    public BorderSide Left { get; init; } = BorderSide.None;
    public BorderSide Right { get; init; } = BorderSide.None;
    public BorderSide Top { get; init; } = BorderSide.None;
    public BorderSide Bottom { get; init; } = BorderSide.None;

    /// <summary>Whether this format puts a background fill pattern behind a cell.</summary>
    public bool HasFill => PatternType != XLFillPatternValues.None;

    /// <summary>
    /// The number-format code actually in effect: the custom <see cref="NumberFormat"/> string when
    /// there is one, otherwise the code resolved from the built-in <see cref="NumberFormatId"/>.
    /// </summary>
    public string EffectiveNumberFormat =>
        string.IsNullOrEmpty(NumberFormat) ? NumberFormats.BuiltInFormatCode(NumberFormatId) : NumberFormat;

    // -----------------------------------------------------------------
    // Capture
    // -----------------------------------------------------------------
    /// <summary>Capture the current values from a ClosedXML <see cref="IXLStyle"/>.</summary>
    public static CellFormat From(IXLStyle s)
    {
        var f = s.Font;
        var fill = s.Fill;
        var a = s.Alignment;
        var b = s.Border;
        var nf = s.NumberFormat;

        // Every property is read from the style, so two cells that look the same produce records
        // that compare equal field by field.
        return new CellFormat
        {
            Bold = f.Bold,
            Italic = f.Italic,
            Strikethrough = f.Strikethrough,
            Underline = f.Underline,
            FontName = f.FontName,
            FontSize = f.FontSize,
            FontColor = f.FontColor,

            PatternType = fill.PatternType,
            BackgroundColor = fill.BackgroundColor,
            PatternColor = fill.PatternColor,

            Horizontal = a.Horizontal,
            Vertical = a.Vertical,
            WrapText = a.WrapText,
            Indent = a.Indent,
            TextRotation = a.TextRotation,
            ShrinkToFit = a.ShrinkToFit,

            NumberFormatId = nf.NumberFormatId,
            NumberFormat = nf.Format ?? "",

            Left = new BorderSide(b.LeftBorder, b.LeftBorderColor),
            Right = new BorderSide(b.RightBorder, b.RightBorderColor),
            Top = new BorderSide(b.TopBorder, b.TopBorderColor),
            Bottom = new BorderSide(b.BottomBorder, b.BottomBorderColor),
        };
    }

    // -----------------------------------------------------------------
    // Apply
    // -----------------------------------------------------------------
    /// <summary>
    /// Apply this format onto a ClosedXML <see cref="IXLStyle"/>, transferring all
    /// font, fill, alignment, number-format and border properties.
    /// </summary>
    /// <remarks>
    /// Every write is guarded with an "only write if the value differs" check, so only
    /// the properties that actually change are touched.
    ///
    /// Key semantics:
    /// - Fill: Clears the pattern entirely when PatternType is None; colors are only written for a real pattern
    /// - Number formats: A custom format string wins; without one, the built-in NumberFormatId is applied
    /// - Colors: Skips assignment when color value is unchanged
    /// </remarks>
    public void ApplyTo(IXLStyle s)
    {
        // Each section of the style is read once into a local, and every later read and write in
        // that section goes through it.
        var f = s.Font;

        // ---- Font ----
        // Each value is written only when it differs from the current one.
        if (f.Bold != Bold) f.Bold = Bold;
        if (f.Italic != Italic) f.Italic = Italic;
        if (f.Strikethrough != Strikethrough) f.Strikethrough = Strikethrough;
        if (f.Underline != Underline) f.Underline = Underline;
        // A null, empty or whitespace FontName is never written, so the cell keeps its current
        // font name rather than getting a blank one.
        if (f.FontName != FontName && !string.IsNullOrWhiteSpace(FontName)) f.FontName = FontName!;
        // Sizes within 0.001 count as equal, so 11.0 against 11.0005 writes nothing. Zero or
        // negative target sizes are skipped and the current size stays.
        if (Math.Abs(f.FontSize - FontSize) > 0.001 && FontSize > 0) f.FontSize = FontSize;
        // The static Equals is used because the two sides can be null, and a null on either side
        // must still compare without throwing.
        if (!Equals(f.FontColor, FontColor)) f.FontColor = FontColor;

        // ---- Background/Fill ----
        var fill = s.Fill;
        // A None pattern only clears the pattern type. The stored background and pattern colors
        // are left as they are.
        if (PatternType == XLFillPatternValues.None)
        {
            if (fill.PatternType != XLFillPatternValues.None)
                fill.PatternType = XLFillPatternValues.None;
        }
        else
        {
            // The pattern type is set before the colors, so the colors are written onto the
            // pattern that is actually in effect.
            if (fill.PatternType != PatternType) fill.PatternType = PatternType;
            if (!Equals(fill.BackgroundColor, BackgroundColor)) fill.BackgroundColor = BackgroundColor;
            if (!Equals(fill.PatternColor, PatternColor)) fill.PatternColor = PatternColor;
        }

        // ---- Alignment ----
        var a = s.Alignment;
        if (a.Horizontal != Horizontal) a.Horizontal = Horizontal;
        if (a.Vertical != Vertical) a.Vertical = Vertical;
        if (a.WrapText != WrapText) a.WrapText = WrapText;
        if (a.Indent != Indent) a.Indent = Indent;
        if (a.TextRotation != TextRotation) a.TextRotation = TextRotation;
        if (a.ShrinkToFit != ShrinkToFit) a.ShrinkToFit = ShrinkToFit;

        // ---- NumberFormat ----
        var nf = s.NumberFormat;
        // A non-empty custom string always wins, whatever NumberFormatId holds. Otherwise the ID
        // is rewritten when it differs or when the cell still carries a custom string, because
        // equal IDs alone would leave that string in effect.
        if (!string.IsNullOrEmpty(NumberFormat))
        {
            // A custom number format is present - apply it regardless of NumberFormatId.
            // This handles the case where a format like '0.00' is used instead of a built-in
            // NumberFormatId; we must not skip the assignment just because NumberFormatId is 0.
            if (nf.Format != NumberFormat) nf.Format = NumberFormat;
        }
        else if (nf.NumberFormatId != NumberFormatId || !string.IsNullOrEmpty(nf.Format))
        {
            // No custom format string - apply the built-in ID, replacing any custom format.
            nf.NumberFormatId = NumberFormatId;
        }

        // ---- Border ----
        var b = s.Border;
        // Each edge reads its own current style and color and writes back through its own setters,
        // so one edge never overwrites another.
        ApplyBorder(b.LeftBorder, Left, v => b.LeftBorder = v, b.LeftBorderColor, c => b.LeftBorderColor = c);
        ApplyBorder(b.RightBorder, Right, v => b.RightBorder = v, b.RightBorderColor, c => b.RightBorderColor = c);
        ApplyBorder(b.TopBorder, Top, v => b.TopBorder = v, b.TopBorderColor, c => b.TopBorderColor = c);
        ApplyBorder(b.BottomBorder, Bottom, v => b.BottomBorder = v, b.BottomBorderColor, c => b.BottomBorderColor = c);
    }

    /// <summary>
    /// Apply a single border edge by evaluating and conditionally writing style/color properties.
    /// </summary>
    /// <param name="current">The currently applied border style on this edge (e.g., Left, Right).</param>
    /// <param name="target">The desired border configuration (style + color) to apply.</param>
    /// <param name="setStyle">Delegate that invokes the underlying border style setter.</param>
    /// <param name="currentColor">The color value that is currently assigned to this border.</param>
    /// <param name="setColor">Delegate that invokes the underlying border color setter.</param>
    /// <remarks>
    /// The style is written only if it differs. The color is written only when the target border
    /// style is not None, the target color has a value, and it differs from the current color.
    /// </remarks>
    private static void ApplyBorder(
        XLBorderStyleValues current, BorderSide target,
        Action<XLBorderStyleValues> setStyle,
        XLColor currentColor, Action<XLColor> setColor)
    {
        // The style is written before the color. A None target only resets the style, and any
        // color already on that edge stays.
        if (current != target.Style) setStyle(target.Style);

        // Only set a color for a border that actually draws; absent borders (None) are left untouched.
        if (target.Style != XLBorderStyleValues.None && target.Color != null &&
            target.Color.HasValue && !Equals(currentColor, target.Color))
            setColor(target.Color);
    }

    /// <summary>A format with every property at its default value.</summary>
    public static CellFormat Default { get; } = new CellFormat();
}

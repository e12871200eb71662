using System.Globalization;
using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>
/// Builds the <see cref="CellVisual"/> of a ClosedXML cell: the text as Excel shows it under the
/// cell's number format and the culture, plus its font, fill, alignment, borders and comment.
/// </summary>
public static class CellVisualFactory
{
    public static CellVisual Create(IXLCell cell, IXLTheme? theme, CultureInfo culture, FormulaLanguage language)
    {
        var (text, type) = GetDisplayText(cell, culture, language);
        IXLStyle s = cell.Style;
        IXLFont font = s.Font;
        IXLAlignment a = s.Alignment;
        IXLBorder b = s.Border;
        return new CellVisual
        {
            Text = text,
            IsNumber = type is XLDataType.Number or XLDataType.DateTime or XLDataType.TimeSpan,
            IsError = type == XLDataType.Error,
            IsBoolean = type == XLDataType.Boolean,
            HasFormula = cell.HasFormula,
            HasComment = cell.HasComment,
            Comment = cell.HasComment ? cell.GetComment().Text : null,

            FillArgb = s.Fill.PatternType == XLFillPatternValues.None ? null : ColorResolver.ToArgb(s.Fill.BackgroundColor, theme),
            FontArgb = ColorResolver.ToArgb(font.FontColor, theme),
            FontName = string.IsNullOrWhiteSpace(font.FontName) ? "Calibri" : font.FontName,
            FontSizePt = font.FontSize > 0 ? font.FontSize : 11,
            Bold = font.Bold,
            Italic = font.Italic,
            Underline = font.Underline != XLFontUnderlineValues.None,
            Strikethrough = font.Strikethrough,

            Horizontal = a.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => HAlign.Left,
                XLAlignmentHorizontalValues.Center => HAlign.Center,
                XLAlignmentHorizontalValues.Right => HAlign.Right,
                XLAlignmentHorizontalValues.Fill => HAlign.Fill,
                XLAlignmentHorizontalValues.Justify or XLAlignmentHorizontalValues.Distributed => HAlign.Justify,
                XLAlignmentHorizontalValues.CenterContinuous => HAlign.CenterAcross,
                _ => HAlign.General,
            },
            Vertical = a.Vertical switch
            {
                XLAlignmentVerticalValues.Top => VAlign.Top,
                XLAlignmentVerticalValues.Bottom => VAlign.Bottom,
                _ => VAlign.Center,   // Center, Justify, Distributed
            },
            Wrap = a.WrapText,
            Indent = a.Indent,
            Rotation = a.TextRotation,

            Left = Edge(b.LeftBorder, b.LeftBorderColor, theme),
            Right = Edge(b.RightBorder, b.RightBorderColor, theme),
            Top = Edge(b.TopBorder, b.TopBorderColor, theme),
            Bottom = Edge(b.BottomBorder, b.BottomBorderColor, theme),
        };
    }

    /// <summary>
    /// The displayed text and the value's type. Formula cells show their computed value, or the
    /// cached one when the formula cannot be evaluated; errors and booleans are written in the
    /// formula language.
    /// </summary>
    public static (string Text, XLDataType Type) GetDisplayText(IXLCell cell, CultureInfo culture, FormulaLanguage language)
    {
        XLCellValue value;
        try { value = cell.Value; }
        catch { value = cell.CachedValue; }
        string text = value.Type switch
        {
            XLDataType.Blank => "",
            XLDataType.Boolean => FormulaLocalizer.LocalizeBoolean(value.GetBoolean(), language),
            XLDataType.Error => FormulaLocalizer.LocalizeError(value.ToString(CultureInfo.InvariantCulture), language),
            _ => Format(cell, value, culture),
        };
        return (text, value.Type);
    }

    private static string Format(IXLCell cell, XLCellValue value, CultureInfo culture)
    {
        IXLNumberFormat nf = cell.Style.NumberFormat;
        // Built-in ids 14 and 22 are Excel's system short date (and time). ClosedXML formats them
        // month first in every culture, which shows 5 March as "3.5.2024" in German.
        if (string.IsNullOrEmpty(nf.Format) && nf.NumberFormatId is 14 or 22 && value.IsUnifiedNumber)
        {
            double serial = value.GetUnifiedNumber();
            if (serial is >= 0 and < 2958466)
            {
                DateTime d = value.IsDateTime ? value.GetDateTime() : DateTime.FromOADate(serial);
                string pattern = culture.DateTimeFormat.ShortDatePattern + (nf.NumberFormatId == 22 ? " H:mm" : "");
                return d.ToString(pattern, culture);
            }
        }
        try { return cell.GetFormattedString(culture); }
        catch { return value.ToString(culture); }
    }

    private static BorderEdge Edge(XLBorderStyleValues style, XLColor color, IXLTheme? theme)
    {
        BorderLine line = style switch
        {
            XLBorderStyleValues.None => BorderLine.None,
            XLBorderStyleValues.Thin => BorderLine.Thin,
            XLBorderStyleValues.Medium => BorderLine.Medium,
            XLBorderStyleValues.Thick => BorderLine.Thick,
            XLBorderStyleValues.Dotted => BorderLine.Dotted,
            XLBorderStyleValues.Double => BorderLine.Double,
            XLBorderStyleValues.Hair => BorderLine.Hair,
            _ => BorderLine.Dashed,   // Dashed, the (medium) dash-dot variants and SlantDashDot
        };
        // An automatic border colour is black, as in Excel.
        return line == BorderLine.None ? default : new BorderEdge(line, ColorResolver.ToArgb(color, theme) ?? 0xFF000000);
    }
}

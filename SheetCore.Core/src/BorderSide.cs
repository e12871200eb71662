using ClosedXML.Excel;

namespace SheetCore.Core;

/// <summary>Одна сторона обводки ячейки: стиль линии и цвет.</summary>
public readonly record struct BorderSide(XLBorderStyleValues Style, XLColor Color)
{
    /// <summary>Обводки нет — линия XLBorderStyleValues.None.</summary>
    public static BorderSide None => new(XLBorderStyleValues.None, XLColor.NoColor);
    /// <summary>Тонкая линия цвета текста темы (Text1).</summary>
    public static BorderSide Thin => new(XLBorderStyleValues.Thin, XLColor.FromTheme(XLThemeColor.Text1));

    /// <summary>
    /// Visibility depends on the style alone, so a None line counts as hidden whatever its colour.
    /// </summary>
    public bool IsVisible => Style != XLBorderStyleValues.None;
}

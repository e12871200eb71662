using System.Globalization;
using ClosedXML.Excel;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

public class CellVisualTests
{
    /// <summary>
    /// Culture and formula language are passed separately, so display does not depend on the thread
    /// culture.
    /// </summary>
    private static readonly CultureInfo De = new("de-DE");
    private static readonly CultureInfo En = new("en-US");

    private static IXLCell NewCell(out XLWorkbook wb)
    {
        wb = new XLWorkbook();
        return wb.AddWorksheet("T").Cell(2, 2);
    }

    [Theory]
    [InlineData("#,##0.00", "1.234,50", "1,234.50")]
    [InlineData("", "1234,5", "1234.5")]
    [InlineData("0.00%", "123450,00%", "123450.00%")]
    public void NumberFormat_FollowsCulture(string code, string german, string english)
    {
        // 1234.5 under General shows no grouping, and under 0.00% it is multiplied by 100.
        var cell = NewCell(out var wb);
        using (wb)
        {
            cell.Value = 1234.5;
            if (code != "") cell.Style.NumberFormat.Format = code;
            Assert.Equal(german, CellVisualFactory.GetDisplayText(cell, De, FormulaLanguage.German).Text);
            Assert.Equal(english, CellVisualFactory.GetDisplayText(cell, En, FormulaLanguage.English).Text);
            Assert.True(CellVisualFactory.Create(cell, wb.Theme, De, FormulaLanguage.German).IsNumber);
        }
    }

    [Fact]
    public void Dates_ShortDateIdUsesCultureOrder_CustomCodeAsWritten()
    {
        var cell = NewCell(out var wb);
        using (wb)
        {
            cell.Value = new DateTime(2024, 3, 5);
            // Built-in ID 14 is short date in the culture's order; a custom code is applied as
            // written, whatever the culture.
            cell.Style.NumberFormat.NumberFormatId = 14;
            Assert.Equal("05.03.2024", CellVisualFactory.GetDisplayText(cell, De, FormulaLanguage.German).Text);
            Assert.Equal("3/5/2024", CellVisualFactory.GetDisplayText(cell, En, FormulaLanguage.English).Text);
            cell.Style.NumberFormat.Format = "dd.MM.yyyy";
            Assert.Equal("05.03.2024", CellVisualFactory.GetDisplayText(cell, En, FormulaLanguage.English).Text);
        }
    }

    [Fact]
    public void FormulaErrorsAndBooleans_AreLocalized()
    {
        var cell = NewCell(out var wb);
        using (wb)
        {
            cell.FormulaA1 = "NA()";
            var v = CellVisualFactory.Create(cell, wb.Theme, De, FormulaLanguage.German);
            Assert.Equal(("#NV", true, true), (v.Text, v.IsError, v.HasFormula));
            // The error text follows the formula language, not the culture: English gives #N/A
            // even with de-DE.
            Assert.Equal("#N/A", CellVisualFactory.GetDisplayText(cell, De, FormulaLanguage.English).Text);

            cell.FormulaA1 = "1=1";
            v = CellVisualFactory.Create(cell, wb.Theme, De, FormulaLanguage.German);
            // A boolean result is centred when no alignment is set.
            Assert.Equal(("WAHR", true, HAlign.Center), (v.Text, v.IsBoolean, v.EffectiveHorizontal));
        }
    }

    [Fact]
    public void ThemeColours_ResolveThroughThemeWithTint()
    {
        // Office defaults when no theme is given; Excel's own "Accent 1, lighter 40 %" / "darker 25 %".
        Assert.Equal(0xFF8FAADCu, ColorResolver.ToArgb(XLColor.FromTheme(XLThemeColor.Accent1, 0.4), null));
        Assert.Equal(0xFF2F5597u, ColorResolver.ToArgb(XLColor.FromTheme(XLThemeColor.Accent1, -0.25), null));
        Assert.Equal(0xFFF2F2F2u, ColorResolver.ToArgb(XLColor.FromTheme(XLThemeColor.Background1, -0.05), null));
        Assert.Equal(0xFF000000u, ColorResolver.ToArgb(XLColor.FromTheme(XLThemeColor.Text1), null));

        using var wb = new XLWorkbook();
        wb.Theme.Accent2 = XLColor.FromArgb(0x12, 0x34, 0x56);
        Assert.Equal(0xFF123456u, ColorResolver.ToArgb(XLColor.FromTheme(XLThemeColor.Accent2), wb.Theme));

        // Legacy palette index 10 is red; index 64 resolves to no colour, like NoColor.
        Assert.Equal(0xFFFF0000u, ColorResolver.ToArgb(XLColor.FromIndex(10), null));
        Assert.Null(ColorResolver.ToArgb(XLColor.FromIndex(64), null));
        Assert.Null(ColorResolver.ToArgb(XLColor.NoColor, null));
        // 0.55 is the cut-off these two accents fall on either side of.
        Assert.True(ColorResolver.Luminance(0xFFFFC000) > 0.55);
        Assert.True(ColorResolver.Luminance(0xFF4472C4) < 0.55);
    }

    [Fact]
    public void EmptyCell_KeepsFillAndBorders()
    {
        var cell = NewCell(out var wb);
        using (wb)
        {
            // With no fill set, FillArgb is null rather than white.
            Assert.Null(CellVisualFactory.Create(cell, wb.Theme, De, FormulaLanguage.German).FillArgb);

            cell.Style.Fill.BackgroundColor = XLColor.FromArgb(0xFF, 0xC0, 0x00);
            cell.Style.Border.TopBorder = XLBorderStyleValues.Thin;
            cell.Style.Border.TopBorderColor = XLColor.FromIndex(10);
            // MediumDashDot shows as Dashed, and Distributed vertical alignment as Center.
            cell.Style.Border.BottomBorder = XLBorderStyleValues.MediumDashDot;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Distributed;
            var v = CellVisualFactory.Create(cell, wb.Theme, De, FormulaLanguage.German);

            Assert.True(v.IsEmpty);
            Assert.Equal(0xFFFFC000u, v.FillArgb);
            Assert.Equal(new BorderEdge(BorderLine.Thin, 0xFFFF0000), v.Top);
            Assert.Equal(BorderLine.Dashed, v.Bottom.Line);
            Assert.False(v.Left.IsVisible);
            Assert.Equal(VAlign.Center, v.Vertical);
        }
    }
}

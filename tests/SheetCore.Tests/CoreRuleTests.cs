using System.Globalization;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

public class CoreRuleTests
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    [Fact]
    public void A1_and_ranges_parse_and_format()
    {
        // Column 28 is AB (Z = 26, AA = 27); XFD is the last column, 16384.
        Assert.Equal("AB", A1.ColumnName(28));
        Assert.Equal(16384, A1.ColumnIndex("XFD"));
        // Lower case and $ markers are accepted; rows start at 1, so B0 fails.
        Assert.True(A1.TryParseCell("$b$3", out var pos));
        Assert.Equal(new CellPos(3, 2), pos);
        Assert.Equal("B3", pos.ToString());
        Assert.False(A1.TryParseCell("B0", out _));

        Assert.True(A1.TryParseRange("C4:A1", out var r));
        // Reversed corners are normalised, top-left first.
        Assert.Equal(new CellRange(1, 1, 4, 3), r);
        Assert.Equal("A1:C4", r.ToString());
        Assert.True(A1.TryParseRange("3:5", out var rows));
        Assert.True(rows.IsFullRows && !rows.IsFullColumns);
        Assert.Equal("3:5", rows.ToString());
        Assert.True(A1.TryParseRange("B:D", out var cols));
        Assert.True(cols.IsFullColumns);
        Assert.Equal("B:D", cols.ToString());
        Assert.True(CellRange.All.IsFullSheet);
    }

    [Fact]
    public void CellRange_set_operations()
    {
        var a = new CellRange(1, 1, 3, 3);
        var b = new CellRange(3, 3, 5, 5);
        Assert.True(a.Intersects(b));
        // Ranges sharing only C3 intersect in that cell; disjoint ranges give null, and Union is
        // the bounding box.
        Assert.Equal(CellRange.Single(3, 3), a.Intersect(b));
        Assert.Null(a.Intersect(new CellRange(4, 4, 5, 5)));
        Assert.Equal(new CellRange(1, 1, 5, 5), a.Union(b));
        Assert.True(a.Union(b).Contains(b));
        Assert.False(a.Contains(b));
        Assert.Equal((3, 3), (a.RowCount, a.ColCount));
    }

    [Fact]
    public void Input_is_parsed_by_culture()
    {
        // In de-DE the dot groups thousands and the comma is the decimal mark.
        var num = CellInputParser.Parse("1.234,5", De, FormulaLanguage.German);
        Assert.Equal((InputKind.Number, 1234.5), (num.Kind, num.Number));
        Assert.Equal(1234.5, CellInputParser.Parse("1,234.5", En, FormulaLanguage.English).Number);

        var pct = CellInputParser.Parse("50%", De, FormulaLanguage.German);
        Assert.Equal((InputKind.Number, 0.5), (pct.Kind, pct.Number));
        Assert.NotNull(pct.SuggestedFormat ?? pct.SuggestedFormatId?.ToString());

        // The currency symbol is dropped and the value kept as a number.
        var cur = CellInputParser.Parse("12,50 €", De, FormulaLanguage.German);
        Assert.Equal((InputKind.Number, 12.5), (cur.Kind, cur.Number));

        var date = CellInputParser.Parse("24.12.2024", De, FormulaLanguage.German);
        Assert.Equal((InputKind.DateTime, new DateTime(2024, 12, 24)), (date.Kind, date.DateTime));

        var time = CellInputParser.Parse("13:45", De, FormulaLanguage.German);
        Assert.Equal((InputKind.TimeSpan, new TimeSpan(13, 45, 0)), (time.Kind, time.TimeSpan));

        var formula = CellInputParser.Parse("=SUMME(A1;A2)", De, FormulaLanguage.German);
        Assert.Equal(InputKind.Formula, formula.Kind);
        // Parsing turns German names and ";" into English names and ",".
        Assert.Contains("SUM(A1,A2)", formula.Formula);
        // A leading minus before a function or an absolute reference starts a formula too.
        Assert.Equal("-SUM(A1:A3)", CellInputParser.Parse("-SUMME(A1:A3)", De, FormulaLanguage.German).Formula);
        // A minus before a plain number would stay a number.
        Assert.Equal(InputKind.Formula, CellInputParser.Parse("-$A$1", De, FormulaLanguage.German).Kind);

        Assert.Equal(InputKind.Text, CellInputParser.Parse("Hallo", De, FormulaLanguage.German).Kind);
    }

    [Fact]
    public void Formulas_translate_both_ways()
    {
        Assert.Equal("SUMME(A1:A3;1,5)", FormulaLocalizer.ToLocal("SUM(A1:A3,1.5)", FormulaLanguage.German));
        Assert.Equal("SUM(A1:A3,1.5)", FormulaLocalizer.ToInvariant("SUMME(A1:A3;1,5)", FormulaLanguage.German));
        // The separator inside a string literal is left alone.
        Assert.Equal("WENN(A1=\"a;b\";1;0)", FormulaLocalizer.ToLocal("IF(A1=\"a;b\",1,0)", FormulaLanguage.German));
        Assert.Equal("#NV", FormulaLocalizer.LocalizeError("#N/A", FormulaLanguage.German));
        // German array constants use "." between columns and ";" between rows.
        Assert.Equal("COLUMNS({TRUE,FALSE;1,2})", FormulaLocalizer.ToInvariant("SPALTEN({WAHR.FALSCH;1.2})", FormulaLanguage.German));
    }

    [Fact]
    public void Number_format_decimals_change()
    {
        Assert.Equal("0.00", NumberFormats.ChangeDecimals("0.0", 1));
        Assert.Equal("#,##0", NumberFormats.ChangeDecimals("#,##0.0", -1));
        // General gains one decimal as 0.0; date formats have no decimals to change.
        Assert.Equal("0.0", NumberFormats.ChangeDecimals("General", 1));
        Assert.Equal("dd.mm.yyyy", NumberFormats.ChangeDecimals("dd.mm.yyyy", 1));
    }

    [Fact]
    public void Layout_shifts_with_inserted_and_deleted_rows()
    {
        var layout = new SheetLayout();
        layout.SetRowHeight(5, 40);
        layout.SetRowHidden(6, true);
        // Inserting two rows at 3 moves row 5's height to 7 and hidden row 6 to 8. Deleting row 7
        // then drops that height, and the hidden row moves back to 7.
        layout.InsertRows(3, 2);
        Assert.Equal(40, layout.GetRowHeight(7));
        Assert.True(layout.IsRowHidden(8));
        layout.DeleteRows(7, 1);
        Assert.False(layout.HasCustomRowHeight(7));
        Assert.True(layout.IsRowHidden(7));
    }

    [Fact]
    public void Undo_history_keeps_at_most_its_limit()
    {
        // With a limit of 2, step 1 is dropped; after two undos, value is 1.
        var history = new UndoManager { Limit = 2 };
        int value = 0;
        for (int i = 1; i <= 3; i++)
        {
            int v = i;
            history.Push(new UndoAction("Schritt " + i, () => value = v - 1, () => value = v));
            value = i;
        }
        Assert.Equal("Schritt 3", history.Undo()!.Description);
        Assert.Equal("Schritt 2", history.Undo()!.Description);
        Assert.Null(history.Undo());
        Assert.Equal(1, value);
        Assert.Equal("Schritt 2", history.Redo()!.Description);
    }

    [Fact]
    public void Saved_workbook_opens_with_content_and_layout()
    {
        var path = Path.Combine(Path.GetTempPath(), $"sheetcore-{Guid.NewGuid():N}.xlsx");
        try
        {
            // German culture here makes the reopened sum read "3,5".
            CultureInfo.CurrentCulture = De;
            using (var doc = WorkbookDocument.CreateNew())
            {
                var sheet = doc.Sheets[0];
                var ws = sheet.Worksheet;
                ws.Cell(1, 1).Value = 1.5;
                ws.Cell(2, 1).Value = 2;
                ws.Cell(3, 1).FormulaA1 = "SUM(A1:A2)";
                ws.Cell(1, 2).Value = "Text";
                ws.Cell(1, 2).Style.NumberFormat.Format = "0.00";
                ws.Range(5, 1, 5, 3).Merge();
                sheet.Layout.SetColumnWidth(2, 120);
                sheet.Layout.SetRowHeight(2, 30);
                sheet.Layout.SetRowHidden(4, true);
                sheet.Zoom = 1.3;
                doc.Sheets.Add(new SheetModel(doc, doc.Workbook.AddWorksheet("Tabelle2"), new SheetLayout()));
                // The sheet passed to Save becomes the active sheet on load (index 1), and saving
                // clears IsDirty.
                doc.Save(path, doc.Sheets[1]);
                Assert.False(doc.IsDirty);
            }

            using var back = WorkbookDocument.Open(path);
            Assert.Equal(2, back.Sheets.Count);
            Assert.Equal(1, back.ActiveSheetIndexOnLoad);
            var s = back.Sheets[0];
            Assert.Equal(1.5, s.Worksheet.Cell(1, 1).GetDouble());
            Assert.Equal("SUM(A1:A2)", s.Worksheet.Cell(3, 1).FormulaA1);
            Assert.Equal("3,5", s.GetVisual(3, 1).Text);
            Assert.Equal("0.00", s.Worksheet.Cell(1, 2).Style.NumberFormat.Format);
            Assert.Equal(new CellRange(5, 1, 5, 3), Assert.Single(s.Merges));
            Assert.Equal(120, s.Layout.GetColumnWidth(2));
            Assert.Equal(30, s.Layout.GetRowHeight(2));
            Assert.True(s.Layout.IsRowHidden(4));
            Assert.False(s.Layout.IsRowHidden(3));
            // Zoom is saved per sheet; the untouched sheet stays at 1.0.
            Assert.Equal((1.3, 1.0), (s.Zoom, back.Sheets[1].Zoom));
            // Only the columns in use or sized are written, not all 16384.
            using (var zip = System.IO.Compression.ZipFile.OpenRead(path))
            using (var xml = new StreamReader(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()))
                Assert.DoesNotContain("max=\"16384\"", xml.ReadToEnd());
        }
        finally { File.Delete(path); }
    }

    /// <summary>A workbook as other programs write it: formulas with empty values and a full
    /// calculation asked for on load, a comment whose text has no runs.</summary>
    private static string ForeignWorkbook()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sheetcore-foreign-").FullName, "fremd.xlsx");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Daten");
            ws.Cell("A1").Value = 2;
            ws.Cell("A2").Value = 3;
            ws.Cell("A3").Value = 4;
            ws.Cell("B1").FormulaA1 = "SUM(A1:A3)";
            ws.Cell("B2").FormulaA1 = "B1*10";
            ws.Cell("D4").CreateComment().AddText("x");
            wb.AddWorksheet("Zwei").Cell("A1").FormulaA1 = "Daten!B1+1";
            wb.SaveAs(path);
        }
        using var pkg = SpreadsheetDocument.Open(path, true);
        var book = pkg.WorkbookPart!;
        // Empty cached values plus full calculation on load make the reader compute every formula
        // itself.
        book.Workbook.CalculationProperties = new CalculationProperties { FullCalculationOnLoad = true };
        foreach (var cell in book.WorksheetParts.SelectMany(p => p.Worksheet.Descendants<Cell>()).Where(c => c.CellFormula != null))
            cell.CellValue = new CellValue("");
        var comment = book.WorksheetParts.First(p => p.WorksheetCommentsPart != null).WorksheetCommentsPart!.Comments.Descendants<Comment>().Single();
        // Text placed directly in CommentText, without runs.
        comment.CommentText = new CommentText(new Text("Aus Datei"));
        return path;
    }

    [Fact]
    public void Formulas_without_values_are_computed_on_open_and_after_input()
    {
        using var doc = WorkbookDocument.Open(ForeignWorkbook());
        var (data, other) = (doc.Sheets[0], doc.Sheets[1]);
        // B1 = 2 + 3 + 4 = 9, B2 = 90, Zwei!A1 = 10. After A1 = 12: 19, 190 and 20, across sheets.
        Assert.Equal(("9", "90", "10"), (data.GetVisual(1, 2).Text, data.GetVisual(2, 2).Text, other.GetVisual(1, 1).Text));
        doc.SetCellInput(data, 1, 1, "12");
        Assert.Equal(("19", "190", "20"), (data.GetVisual(1, 2).Text, data.GetVisual(2, 2).Text, other.GetVisual(1, 1).Text));
    }

    [Fact]
    public void Comment_text_without_runs_is_shown_and_saved()
    {
        var path = ForeignWorkbook();
        using (var doc = WorkbookDocument.Open(path))
        {
            var sheet = doc.Sheets[0];
            Assert.Equal(("Aus Datei", "Aus Datei"), (doc.GetComment(sheet, 4, 4), sheet.GetVisual(4, 4).Comment));
            doc.Save(path, sheet);
        }
        using var back = new XLWorkbook(path);
        Assert.Equal("Aus Datei", back.Worksheet(1).Cell("D4").GetComment().Text);
    }

    [Fact]
    public void Failing_change_is_taken_back_whole()
    {
        using var doc = WorkbookDocument.CreateNew();
        var sheet = doc.Sheets[0];
        Assert.ThrowsAny<Exception>(() => doc.ApplyStyle(sheet, CellRange.Single(1, 1), s =>
        {
            s.Font.Bold = true;
            s.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // This step makes the callback throw; bold set before it must be rolled back, and no
            // history entry may remain.
            s.Alignment.Indent = 2;
        }, "Zellen formatieren"));
        Assert.False(sheet.Worksheet.Cell(1, 1).Style.Font.Bold);
        Assert.False(doc.History.CanUndo);
    }
}

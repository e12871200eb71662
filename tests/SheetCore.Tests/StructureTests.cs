/*
 * Exercises WorkbookDocument directly, without any UI. The tests cover row and column edits,
 * layout, merges, find and replace, sheet management, and CSV import and export, and most of them
 * check undo and redo as well. Each test builds a fresh document through New, which sets the
 * German culture because number input and display depend on it. Results are read from the
 * SheetModel's layout and merges and from its ClosedXML worksheet.
 */
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

public class StructureTests
{
    private static WorkbookDocument New(out SheetModel sheet)
    {
        // Sets the culture for the current thread, so input such as "1,5" is parsed as 1.5 and
        // numbers are shown with a decimal comma.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        var doc = WorkbookDocument.CreateNew();
        sheet = doc.Sheets[0];
        return doc;
    }

    private static XLCellValue V(SheetModel s, string a1) => s.Worksheet.Cell(a1).Value;

    [Fact]
    public void Deleting_and_inserting_rows_and_columns_shifts_values_sizes_merges_and_undo_restores()
    {
        using var doc = New(out var s);
        var ws = s.Worksheet;
        // A1..A10 hold 1..10. B1 sums them to 55, and B2 references A5, which holds 5.
        for (int r = 1; r <= 10; r++) ws.Cell(r, 1).Value = r;
        ws.Cell("B1").FormulaA1 = "SUM(A1:A10)";
        ws.Cell("B2").FormulaA1 = "A5*2";
        ws.Range("C3:D5").Merge();
        s.Layout.SetRowHeight(6, 40);
        s.Layout.SetRowHidden(5, true);

        // Deleting 2 rows from row 4 removes rows 4 and 5. A4 then holds 6, the sum falls to 55 -
        // 4 - 5 = 46, row 6's height of 40 moves to row 4, and the hidden row 5 is gone.
        doc.DeleteRows(s, 4, 2);
        Assert.Equal((6.0, 46.0, 40.0, false), (V(s, "A4").GetNumber(), V(s, "B1").GetNumber(), s.Layout.GetRowHeight(4), s.Layout.IsRowHidden(5)));

        Assert.NotNull(doc.Undo());
        // ClosedXML verschiebt Bezüge auf gelöschte Zellen; Rückgängig stellt die Formel wieder her.
        Assert.Equal((4.0, 55.0, "A5*2"), (V(s, "A4").GetNumber(), V(s, "B1").GetNumber(), ws.Cell("B2").FormulaA1));
        // Undo also restores the row layout, with row 6's height and row 5's hidden flag back in
        // place, as well as the merge.
        Assert.Equal((40.0, true), (s.Layout.GetRowHeight(6), s.Layout.IsRowHidden(5)));
        Assert.Equal([new CellRange(3, 3, 5, 4)], s.Merges);
        doc.Redo();
        Assert.Equal(6.0, V(s, "A4"));
        doc.Undo();

        // Inserting 2 rows at row 2 moves the value 2 to A4, row 6's height to row 8, and the
        // merge C3:D5 to C5:D7.
        doc.InsertRows(s, 2, 2);
        Assert.Equal((2.0, 40.0), (V(s, "A4").GetNumber(), s.Layout.GetRowHeight(8)));
        Assert.Equal([new CellRange(5, 3, 7, 4)], s.Merges);
        doc.Undo();
        Assert.Equal((2.0, 40.0), (V(s, "A2").GetNumber(), s.Layout.GetRowHeight(6)));

        s.Layout.SetColumnWidth(3, 100);
        // Deleting column A moves column C's width of 100 to column B and the merge C3:D5 to
        // B3:C5.
        doc.DeleteColumns(s, 1, 1);
        Assert.Equal((100.0, new CellRange(3, 2, 5, 3)), (s.Layout.GetColumnWidth(2), s.Merges.Single()));
        doc.Undo();
        Assert.Equal((4.0, "A5*2", 100.0), (V(s, "A4").GetNumber(), ws.Cell("B2").FormulaA1, s.Layout.GetColumnWidth(3)));
        doc.InsertColumns(s, 2, 1);
        // Inserting at column 2 moves B1 to C1. Its formula stays SUM(A1:A10) because column A
        // does not move, and column 3's width moves to column 4.
        Assert.Equal(("SUM(A1:A10)", 100.0), (ws.Cell("C1").FormulaA1, s.Layout.GetColumnWidth(4)));
    }

    [Fact]
    public void Hiding_sizes_and_freeze_are_undoable_steps()
    {
        using var doc = New(out var s);
        doc.SetRowsHidden(s, 2, 3, true);
        // A hidden row reports a height of 0, and Undo returns a non-null step and shows row 3
        // again.
        Assert.Equal(0, s.Layout.GetRowHeight(3));
        Assert.False(doc.Undo() is null || s.Layout.IsRowHidden(3));

        doc.SetColumnsHidden(s, 2, 2, true);
        doc.SetColumnWidth(s, 2, 2, 120);
        // A width set while the column is hidden is stored as its raw width; it is not dropped.
        Assert.True(s.Layout.IsColumnHidden(2) && s.Layout.GetRawColumnWidth(2) == 120);

        // Das ganze Blatt ändert die Standardbreite, Rückgängig stellt die Einzelbreite wieder her.
        doc.SetColumnWidth(s, 1, A1.MaxCols, 80);
        Assert.Equal((80.0, false), (s.Layout.DefaultColumnWidth, s.Layout.HasCustomColumnWidth(2)));
        doc.Undo();
        // After Undo the default width is back at StandardColumnWidthPx and column 2 has its own
        // 120 again.
        Assert.Equal((SheetLayout.StandardColumnWidthPx, 120.0), (s.Layout.DefaultColumnWidth, s.Layout.GetRawColumnWidth(2)));

        // SetRowHeights takes row and height pairs plus a description, which becomes the undo
        // step's Description. After Undo, row 4 returns to its default height of 20.
        doc.SetRowHeights(s, new List<(int, double)> { (1, 30), (4, 50) }, "Zeilenhöhe anpassen");
        Assert.Equal(50, s.Layout.GetRowHeight(4));
        Assert.Equal("Zeilenhöhe anpassen", doc.Undo()!.Description);
        Assert.Equal(20, s.Layout.GetRowHeight(4));

        doc.SetFreeze(s, 2, 1);
        // SetFreeze also writes the frozen rows into the worksheet's SheetView.SplitRow, and
        // freezing 0 rows and 0 columns resets it to 0.
        Assert.Equal((2, 1, 2), (s.FrozenRows, s.FrozenColumns, s.Worksheet.SheetView.SplitRow));
        doc.SetFreeze(s, 0, 0);
        Assert.Equal(0, s.Worksheet.SheetView.SplitRow);
        doc.Undo();
        Assert.Equal((2, 1), (s.FrozenRows, s.FrozenColumns));
    }

    [Fact]
    public void Merge_keeps_top_left_centres_and_undoes_unmerge_hits_every_merge()
    {
        using var doc = New(out var s);
        s.Worksheet.Cell("A1").Value = "links";
        // MergeWouldLoseData is false while only the top-left cell holds a value and true once B2
        // holds one.
        bool before = doc.MergeWouldLoseData(s, new CellRange(1, 1, 2, 2));
        s.Worksheet.Cell("B2").Value = "weg";
        Assert.Equal((false, true), (before, doc.MergeWouldLoseData(s, new CellRange(1, 1, 2, 2))));

        doc.MergeCells(s, new CellRange(1, 1, 2, 2), center: true);
        Assert.Equal([new CellRange(1, 1, 2, 2)], s.Merges);
        Assert.True(s.Worksheet.Cell("B2").IsEmpty() && s.Worksheet.Cell("A1").Style.Alignment.Horizontal == XLAlignmentHorizontalValues.Center);
        doc.Undo();
        Assert.True(s.Merges.Count == 0 && V(s, "B2").GetText() == "weg");

        doc.MergeCells(s, new CellRange(1, 1, 1, 2), false);
        doc.MergeCells(s, new CellRange(3, 1, 3, 2), false);
        // The unmerge range B1:B3 touches both merges, A1:B1 and A3:B3, only in column B, yet it
        // removes both, and a single Undo brings both back.
        doc.UnmergeCells(s, new CellRange(1, 2, 3, 2));
        Assert.Empty(s.Merges);
        Assert.True(doc.Undo() != null && s.Merges.Count == 2);
    }

    [Fact]
    public void Find_honours_options_wraps_and_crosses_sheets()
    {
        using var doc = New(out var s);
        s.Worksheet.Cell("A1").Value = "Apfel";
        s.Worksheet.Cell("B2").Value = "apfelsaft";
        s.Worksheet.Cell("A3").FormulaA1 = "SUM(1,2)";
        var t2 = doc.AddSheet(null, 1);
        t2.Worksheet.Cell("C5").Value = "Apfelkuchen";

        int Count(FindOptions o) => doc.FindAll(s, o).Count;
        // By default the search is case-insensitive, on shown values, and on the given sheet only.
        // "apfel" finds A1 and B2, but with MatchCase only B2. "SUMME" finds nothing, while "3"
        // finds A3's result.
        Assert.Equal((2, 1, 0, 1), (Count(new("apfel")), Count(new("apfel") { MatchCase = true }), Count(new("SUMME")), Count(new("3"))));
        Assert.Equal(new CellPos(1, 1), doc.FindAll(s, new("APFEL") { WholeCell = true }).Single().Pos);
        // WholeCell needs the whole value to match, so only A1 is found. InFormulas searches the
        // formula text as shown in German, where SUM appears as SUMME.
        Assert.Equal(new CellPos(3, 1), doc.FindAll(s, new("SUMME") { InFormulas = true }).Single().Pos);

        var opts = new FindOptions("apfel");
        Assert.Equal(new CellPos(2, 2), doc.FindNext(s, new CellPos(1, 1), opts, true)!.Pos);
        // Forward from B2, the last hit, the search wraps around to A1; backward from A1 it wraps
        // to B2.
        Assert.Equal(new CellPos(1, 1), doc.FindNext(s, new CellPos(2, 2), opts, true)!.Pos);   // Umlauf
        Assert.Equal(new CellPos(2, 2), doc.FindNext(s, new CellPos(1, 1), opts, false)!.Pos);  // rückwärts umlaufen
        // With AllSheets, the search goes forward from the first sheet's last hit into the second
        // sheet's C5, and from there wraps back to the first sheet's A1.
        Assert.Equal(new FindHit(t2, new CellPos(5, 3)), doc.FindNext(s, new CellPos(2, 2), opts with { AllSheets = true }, true));
        Assert.Equal(new FindHit(s, new CellPos(1, 1)), doc.FindNext(t2, new CellPos(5, 3), opts with { AllSheets = true }, true));
        Assert.Null(doc.FindNext(s, new CellPos(1, 1), new("Birne"), true));
    }

    [Fact]
    public void Replace_in_cell_and_replace_all_across_sheets_as_one_step()
    {
        using var doc = New(out var s);
        s.Worksheet.Cell("A1").Value = "Preis 1";
        s.Worksheet.Cell("A2").Value = "Preis";
        s.Worksheet.Cell("A3").FormulaA1 = "A4*2";
        var t2 = doc.AddSheet(null, 1);
        t2.Worksheet.Cell("A1").Value = "preis";

        // ReplaceInCell returns false when the cell does not match. The replacement text is read
        // as input, so "12" becomes a number.
        Assert.False(doc.ReplaceInCell(s, new CellPos(1, 1), new("Birne"), "x"));
        Assert.True(doc.ReplaceInCell(s, new CellPos(2, 1), new("Preis") { WholeCell = true }, "12"));
        Assert.Equal(12.0, V(s, "A2"));   // als Eingabe gelesen: Zahl

        // A3's formula text is searched only with InFormulas, and then A4*2 becomes A5*2.
        Assert.False(doc.ReplaceInCell(s, new CellPos(3, 1), new("A4"), "A5"));
        Assert.True(doc.ReplaceInCell(s, new CellPos(3, 1), new("A4") { InFormulas = true }, "A5") && s.Worksheet.Cell("A3").FormulaA1 == "A5*2");

        long before = doc.History.StateId;
        // ReplaceAll returns the number of cells changed. Here that is the first sheet's A1 and
        // the second sheet's A1, since A2 now holds 12. A single Undo restores both and brings
        // History.StateId back to its earlier value.
        Assert.Equal(2, doc.ReplaceAll(s, new("preis") { AllSheets = true }, "Kosten"));
        Assert.Equal(("Kosten 1", "Kosten"), (V(s, "A1").GetText(), V(t2, "A1").GetText()));
        doc.Undo();
        Assert.Equal(before, doc.History.StateId);
        Assert.Equal(("Preis 1", "preis"), (V(s, "A1").GetText(), V(t2, "A1").GetText()));
        // With MatchCase and without AllSheets, only "Preis 1" on the first sheet is checked, and
        // it does not match the lowercase "preis".
        Assert.Equal(0, doc.ReplaceAll(s, new("preis") { MatchCase = true }, "x"));
    }

    [Theory]
    [InlineData("Neu", null)]
    [InlineData("tabelle2", null)]
    [InlineData("", "leer")]
    [InlineData("1234567890123456789012345678901X", "31")]
    [InlineData("a/b", "Zeichen")]
    [InlineData("'x", "Apostroph")]
    [InlineData("TABELLE1", "vorhanden")]
    public void Sheet_names_follow_excel_rules(string name, string? error)
    {
        using var doc = New(out _);
        var second = doc.AddSheet("Tabelle2", 1);
        // Validation is checked against the second sheet. Its own name in other case ("tabelle2")
        // is allowed, while another sheet's name in other case ("TABELLE1") is taken. A null
        // result means valid; otherwise the message must contain the expected word.
        var result = doc.ValidateSheetName(name, second);
        if (error == null) Assert.Null(result);
        else Assert.Contains(error, result);
    }

    [Fact]
    public void Sheets_add_copy_move_rename_hide_and_delete()
    {
        using var doc = New(out var s);
        s.Worksheet.Cell("A1").Value = "x";
        s.Layout.SetColumnWidth(2, 99);
        // Without a name, AddSheet picks "Tabelle2", and position 0 places it before the existing
        // sheet.
        var added = doc.AddSheet(null, 0);
        Assert.Equal(["Tabelle2", "Tabelle1"], doc.Workbook.Worksheets.OrderBy(w => w.Position).Select(w => w.Name));
        doc.SetCellInput(added, 1, 1, "neu");
        doc.Undo();
        doc.Undo();
        Assert.Single(doc.Sheets);
        // Two Undos remove the input and then the sheet; two Redos bring back the same SheetModel
        // object along with its input.
        doc.Redo();
        doc.Redo();   // die Eingabe landet im neu angelegten Arbeitsblatt
        Assert.Equal((added, "neu"), (doc.Sheets[0], V(added, "A1").GetText()));

        var copy = doc.CopySheet(s);
        // The copy is named with " (2)", is placed directly after its source at index 2, and takes
        // over values and column widths.
        Assert.Equal(("Tabelle1 (2)", 2, "x", 99.0), (copy.Name, doc.Sheets.IndexOf(copy), V(copy, "A1").GetText(), copy.Layout.GetColumnWidth(2)));

        doc.MoveSheet(copy, 0);
        // MoveSheet keeps the Sheets order and the worksheet Position values in step, and Undo
        // moves the copy back to index 2.
        Assert.Equal(doc.Sheets.Select(x => x.Name), doc.Workbook.Worksheets.OrderBy(w => w.Position).Select(w => w.Name));
        Assert.Same(copy, doc.Sheets[0]);
        doc.Undo();
        Assert.Same(copy, doc.Sheets[2]);

        doc.RenameSheet(s, "Daten");
        // FindSheet ignores case. Renaming to another sheet's name throws ArgumentException, and
        // Undo restores the old name.
        Assert.Same(s, doc.FindSheet("DATEN"));
        Assert.Throws<ArgumentException>(() => doc.RenameSheet(s, "Tabelle2"));
        doc.Undo();
        Assert.Equal("Tabelle1", s.Name);

        // The tab colour is an ARGB value, and undoing it restores null (no colour).
        doc.SetSheetTabColor(s, 0xFF4472C4);
        Assert.Equal(0xFF4472C4u, s.TabColor);
        Assert.True(doc.Undo() != null && s.TabColor == null);

        doc.SetSheetHidden(added, true);
        doc.SetSheetHidden(copy, true);
        // With both other sheets hidden, s is the only visible sheet, so it cannot be deleted and
        // hiding it throws. Undoing the last hide makes the copy visible again.
        Assert.False(doc.CanDeleteSheet(s));
        Assert.Throws<InvalidOperationException>(() => doc.SetSheetHidden(s, true));
        doc.Undo();
        Assert.True(doc.CanDeleteSheet(s));

        long state = doc.History.StateId;
        // DeleteSheet removes the sheet from both the document and the workbook, and it sets
        // IsDirty while leaving History.StateId unchanged.
        doc.DeleteSheet(s);
        Assert.True(!doc.Sheets.Contains(s) && !doc.Workbook.Worksheets.Contains("Tabelle1"));
        Assert.True(doc.IsDirty && doc.History.StateId == state);

        string path = Path.Combine(Path.GetTempPath(), $"sheets-{Guid.NewGuid():N}.xlsx");
        try
        {
            doc.Save(path, copy);
            using var back = WorkbookDocument.Open(path);
            // Reopening the saved file must give the same sheet names and hidden flags in the same
            // order.
            Assert.Equal(doc.Sheets.Select(x => (x.Name, x.IsHidden)), back.Sheets.Select(x => (x.Name, x.IsHidden)));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Csv_import_detects_encoding_and_delimiter_and_export_quotes()
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        string dir = Directory.CreateTempSubdirectory("sheetcore-csv").FullName;
        try
        {
            string utf8 = Path.Combine(dir, "Umsätze: 2024.csv");
            // The file is written in UTF-8 with a byte order mark. One quoted field spans a line
            // break and contains doubled quotes, which are read back as single quotes.
            File.WriteAllText(utf8, "Name;Betrag;Notiz\r\nÄpfel;1,5;\"zwei\nZeilen; \"\"zitiert\"\"\"\r\nBirnen;2;\r\n", new UTF8Encoding(true));
            using (var doc = WorkbookDocument.FromCsv(utf8))
            {
                var s = doc.Sheets.Single();
                // The colon is dropped from the sheet name, and the display name takes the .xlsx
                // extension. The import has no FilePath and is not dirty.
                Assert.Equal(("Umsätze 2024", "Umsätze: 2024.xlsx"), (s.Name, doc.DisplayName));
                Assert.True(doc.FilePath == null && !doc.IsDirty);
                Assert.Equal(("Äpfel", 1.5, 2.0), (V(s, "A2").GetText(), V(s, "B2").GetNumber(), V(s, "B3").GetNumber()));
                Assert.Equal("zwei\nZeilen; \"zitiert\"", V(s, "C2"));
            }

            string ansi = Path.Combine(dir, "kunden.csv");
            // Registering CodePagesEncodingProvider makes code page 1252 available. The file has
            // no byte order mark and is not UTF-8, yet its umlauts are read correctly and the
            // comma is detected as the delimiter.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            File.WriteAllBytes(ansi, Encoding.GetEncoding(1252).GetBytes("Name,Ort\nMüller,Köln\nSchön,\"Bonn, Rhein\"\n"));
            using (var doc = WorkbookDocument.FromCsv(ansi))
                Assert.Equal(("Müller", "Bonn, Rhein"), (V(doc.Sheets[0], "A2").GetText(), V(doc.Sheets[0], "B3").GetText()));

            // Separated by the German decimal mark: '.' is the decimal point, quoted fields are read in the culture.
            string comma = Path.Combine(dir, "preise.csv");
            File.WriteAllText(comma, "Item,Price,Qty\nA,3.5,2\nB,10.25,\"1,5\"\nC,1000.5,01.02.2024\n");
            using (var doc = WorkbookDocument.FromCsv(comma))
            {
                var s = doc.Sheets[0];
                // Unquoted numbers such as 3.5 are read with a decimal point. The quoted "1,5" is
                // read in the German culture as 1.5, and C4 is read as a date in German
                // day.month.year order.
                Assert.Equal((3.5, 10.25, 1000.5), (V(s, "B2").GetNumber(), V(s, "B3").GetNumber(), V(s, "B4").GetNumber()));
                Assert.Equal((1.5, new DateTime(2024, 2, 1)), (V(s, "C3").GetNumber(), V(s, "C4").GetDateTime()));
            }

            string tabs = Path.Combine(dir, "liste.txt");
            // The tab is chosen as the delimiter, so the comma and semicolon in the first line
            // stay inside the text values.
            File.WriteAllText(tabs, "a,b\tc;d\n1\t2\n");
            using (var doc = WorkbookDocument.FromCsv(tabs))
                Assert.Equal(("a,b", "c;d", 2.0), (V(doc.Sheets[0], "A1").GetText(), V(doc.Sheets[0], "B1").GetText(), V(doc.Sheets[0], "B2").GetNumber()));

            using (var doc = New(out var e))
            {
                doc.SetCellInput(e, 1, 1, "1,5");
                doc.SetCellInput(e, 1, 2, "a;b");
                doc.SetCellInput(e, 2, 1, "sagt \"hi\"");
                doc.SetCellInput(e, 2, 3, "=A1*2");
                string path = Path.Combine(dir, "export.csv");
                // Export writes a UTF-8 byte order mark, ends lines with CRLF, and quotes fields
                // that contain the delimiter or quotes, doubling the quotes. Numbers use the
                // decimal comma, and formulas are written as their results (1.5 * 2 = 3). Empty
                // cells up to column C stay as empty fields.
                doc.ExportCsv(e, path, ';');
                byte[] bytes = File.ReadAllBytes(path);
                Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
                Assert.Equal("1,5;\"a;b\";\r\n\"sagt \"\"hi\"\"\";;3\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            }
        }
        finally { Directory.Delete(dir, true); }
    }
}

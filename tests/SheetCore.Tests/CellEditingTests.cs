using System.Globalization;
using ClosedXML.Excel;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

/// <summary>
/// Edits go through WorkbookDocument with a German document culture unless stated, so typed text
/// follows de-DE rules.
/// </summary>
public class CellEditingTests
{
    /// <summary>WorkbookDocument.Culture folgt CurrentCulture beim Anlegen.</summary>
    private static (WorkbookDocument Doc, SheetModel Sheet, IXLWorksheet Ws) New(string culture = "de-DE")
    {
        // The culture is switched only around CreateNew, because the document captures it there;
        // the finally block restores it for the rest of the thread.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(culture);
        try
        {
            var doc = WorkbookDocument.CreateNew();
            return (doc, doc.Sheets[0], doc.Sheets[0].Worksheet);
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    private static void Input(WorkbookDocument doc, SheetModel sheet, string a1, string text)
    {
        // Fails on a mistyped address instead of writing to a default position.
        Assert.True(A1.TryParseCell(a1, out var p));
        doc.SetCellInput(sheet, p.Row, p.Col, text);
    }

    [Fact]
    public void Input_is_stored_by_kind_and_edited_as_typed()
    {
        var (doc, sheet, ws) = New();
        Input(doc, sheet, "A1", "50%");
        Input(doc, sheet, "A2", "2.5.2024");
        Input(doc, sheet, "A3", "wahr");
        Input(doc, sheet, "A4", "'0123");
        Input(doc, sheet, "A5", "=SUMME(A1:A2)");
        Input(doc, sheet, "A6", "14:30");

        // "50%" is stored as 0.5 with built-in format 9 (0%), but is edited back as typed.
        Assert.Equal(0.5, ws.Cell("A1").Value.GetNumber());
        Assert.Equal(9, ws.Cell("A1").Style.NumberFormat.NumberFormatId);
        Assert.Equal("50%", doc.GetEditText(sheet, 1, 1));
        // In de-DE "2.5.2024" is day first, 2 May 2024; the edit text is padded to "02.05.2024".
        Assert.Equal(new DateTime(2024, 5, 2), ws.Cell("A2").Value.GetDateTime());
        Assert.Equal("02.05.2024", doc.GetEditText(sheet, 2, 1));
        Assert.True(ws.Cell("A3").Value.GetBoolean());
        Assert.Equal("WAHR", doc.GetEditText(sheet, 3, 1));
        // The leading apostrophe forces text and keeps the zero; it is not stored, but the edit
        // text shows it again.
        Assert.Equal("0123", ws.Cell("A4").Value.GetText());
        Assert.Equal("'0123", doc.GetEditText(sheet, 4, 1));
        // Formulas are stored in English with comma separators and shown for editing in German.
        Assert.Equal("SUM(A1:A2)", ws.Cell("A5").FormulaA1);
        Assert.Equal("=SUMME(A1:A2)", doc.GetEditText(sheet, 5, 1));
        // 14:30 becomes 14.5 hours, with built-in time format 20 (h:mm).
        Assert.Equal(TimeSpan.FromHours(14.5), ws.Cell("A6").Value.GetTimeSpan());
        Assert.Equal(20, ws.Cell("A6").Style.NumberFormat.NumberFormatId);

        // Ein vorhandenes Zahlenformat bleibt, leere Eingabe löscht nur den Inhalt.
        ws.Cell("B1").Style.NumberFormat.Format = "0.00";
        // The cell already has "0.00", so the percent input must not replace it.
        Input(doc, sheet, "B1", "12,5%");
        Assert.Equal("0.00", ws.Cell("B1").Style.NumberFormat.Format);
        Input(doc, sheet, "B1", "");
        Assert.True(ws.Cell("B1").Value.IsBlank);
        Assert.Equal("0.00", ws.Cell("B1").Style.NumberFormat.Format);
    }

    [Theory]
    [InlineData("de-DE", "1,5")]
    [InlineData("en-US", "1.5")]
    public void Numbers_follow_the_culture(string culture, string typed)
    {
        var (doc, sheet, ws) = New(culture);
        Input(doc, sheet, "A1", typed);
        Assert.Equal(1.5, ws.Cell("A1").Value.GetNumber());
        Assert.Equal(typed, doc.GetEditText(sheet, 1, 1));
    }

    [Fact]
    public void Formulas_recalculate_and_input_undoes_and_redoes()
    {
        var (doc, sheet, _) = New();
        Input(doc, sheet, "A1", "2");
        Input(doc, sheet, "A2", "=A1*2");
        Input(doc, sheet, "A1", "5");
        // A2 = A1*2 is recalculated from the new A1: 5 * 2 = 10.
        Assert.Equal("10", sheet.GetVisual(2, 1).Text);
        Assert.True(doc.IsDirty);

        var undone = doc.Undo();
        // Undo returns the affected range and a German description, and reverts only the last
        // input: A2 shows 2 * 2 = 4 again.
        Assert.Equal(CellRange.Single(1, 1), undone!.Range);
        Assert.Equal("Eingabe in A1", undone.Description);
        Assert.Equal("4", sheet.GetVisual(2, 1).Text);
        doc.Redo();
        Assert.Equal("10", sheet.GetVisual(2, 1).Text);
    }

    [Fact]
    public void Invalid_formulas_are_reported()
    {
        var (doc, _, _) = New();
        // Unbalanced brackets, an unclosed string, a trailing operator and an unknown sheet are
        // all errors.
        Assert.NotNull(doc.ValidateFormulaInput("=SUMME(A1"));
        Assert.NotNull(doc.ValidateFormulaInput("=A1)"));
        Assert.NotNull(doc.ValidateFormulaInput("=\"abc"));
        Assert.NotNull(doc.ValidateFormulaInput("=A1+"));
        Assert.NotNull(doc.ValidateFormulaInput("=Fehlt!A1"));
        // A bracket inside a string literal does not count, and input without "=" is not checked
        // as a formula.
        Assert.Null(doc.ValidateFormulaInput("=SUMME(Tabelle1!A1:A2;\"(\")"));
        Assert.Null(doc.ValidateFormulaInput("Text (offen"));
    }

    [Fact]
    public void Range_input_shifts_relative_references()
    {
        var (doc, sheet, ws) = New();
        // The formula is written for A1 and shifted per cell: B2 is one row down and one column
        // right, so C1 becomes D2; $C$1 stays.
        doc.SetRangeInput(sheet, new CellRange(1, 1, 2, 2), "=C1*2+$C$1");
        Assert.Equal("D2*2+$C$1", ws.Cell("B2").FormulaA1);
        Assert.Equal("C2*2+$C$1", ws.Cell("A2").FormulaA1);
        doc.Undo();
        // One undo removes the formula from the whole range.
        Assert.False(ws.Cell("A1").HasFormula || ws.Cell("B2").HasFormula);
    }

    [Fact]
    public void Paste_modes_transpose_and_repeat()
    {
        var (doc, sheet, ws) = New();
        Input(doc, sheet, "A1", "1");
        Input(doc, sheet, "A2", "=A1+1");
        ws.Cell("A1").Style.Font.Bold = true;
        var copy = doc.Copy(sheet, new CellRange(1, 1, 2, 1), false);
        // The copied text holds displayed values one per line; A2's formula shows 2.
        Assert.Equal("1\n2", copy.Text);

        // A single target cell grows to the 2x1 source size. A2's formula moves two columns, so
        // A1+1 becomes C1+1.
        Assert.Equal(new CellRange(1, 3, 2, 3), doc.Paste(sheet, CellRange.Single(1, 3), copy, PasteMode.All));
        Assert.Equal("C1+1", ws.Cell("C2").FormulaA1);
        Assert.True(ws.Cell("C1").Style.Font.Bold);

        // Values mode writes the computed 2 and drops both the formula and A1's bold.
        doc.Paste(sheet, CellRange.Single(1, 4), copy, PasteMode.Values);
        Assert.False(ws.Cell("D2").HasFormula);
        Assert.Equal(2, ws.Cell("D2").Value.GetNumber());
        Assert.False(ws.Cell("D1").Style.Font.Bold);

        doc.Paste(sheet, CellRange.Single(1, 5), copy, PasteMode.Formats);
        Assert.True(ws.Cell("E1").Value.IsBlank);
        Assert.True(ws.Cell("E1").Style.Font.Bold);

        // Transposing turns the column into a row; the reference to the cell above becomes one to
        // the cell on the left: A5+1, showing 2.
        Assert.Equal(new CellRange(5, 1, 5, 2), doc.Paste(sheet, CellRange.Single(5, 1), copy, PasteMode.Transpose));
        Assert.Equal("A5+1", ws.Cell("B5").FormulaA1);
        Assert.Equal("2", sheet.GetVisual(5, 2).Text);

        // Eine Auswahl, die ein Vielfaches der Quelle ist, wiederholt sie.
        Assert.Equal(new CellRange(1, 6, 4, 7), doc.Paste(sheet, new CellRange(1, 6, 4, 7), copy, PasteMode.All));
        // F1:G4 is 4x2, twice the 2x1 source each way. G4 holds the second copy of A2, so it
        // refers to G3.
        Assert.Equal("G3+1", ws.Cell("G4").FormulaA1);

        // The whole repeated paste is undone and redone as one step.
        doc.Undo();
        Assert.True(ws.Cell("G4").Value.IsBlank);
        doc.Redo();
        Assert.Equal("G3+1", ws.Cell("G4").FormulaA1);
    }

    [Fact]
    public void Cut_moves_once_and_undoes_both_places()
    {
        var (doc, sheet, ws) = New();
        Input(doc, sheet, "A1", "1");
        Input(doc, sheet, "A2", "=A1+B1");
        var cut = doc.Copy(sheet, new CellRange(1, 1, 2, 1), true);

        doc.Paste(sheet, CellRange.Single(3, 3), cut, PasteMode.All);
        // Moved formulas keep pointing at moved cells (A1 becomes C3), while B1 outside the cut
        // stays as written.
        Assert.Equal("C3+B1", ws.Cell("C4").FormulaA1);
        Assert.True(ws.Cell("A1").Value.IsBlank && !ws.Cell("A2").HasFormula);
        // A cut can be pasted only once; the second paste throws.
        Assert.Throws<InvalidOperationException>(() => doc.Paste(sheet, CellRange.Single(9, 9), cut, PasteMode.All));

        // One undo restores the source and clears the target.
        doc.Undo();
        Assert.Equal("A1+B1", ws.Cell("A2").FormulaA1);
        Assert.True(ws.Cell("C3").Value.IsBlank && !ws.Cell("C4").HasFormula);
    }

    [Fact]
    public void Pasted_text_is_read_as_input()
    {
        var (doc, sheet, ws) = New();
        // Tab-separated fields, CRLF rows; the quoted field keeps its tab. The trailing CRLF adds
        // no row, so B2:C3 results.
        var range = doc.PasteText(sheet, CellRange.Single(2, 2), "1,5\tx\r\n\"a\tb\"\t=B2*2\r\n");
        Assert.Equal(new CellRange(2, 2, 3, 3), range);
        Assert.Equal(1.5, ws.Cell("B2").Value.GetNumber());
        Assert.Equal("a\tb", ws.Cell("B3").Value.GetText());
        // Each field is parsed as typed input: "1,5" is 1.5 and =B2*2 gives 3.
        Assert.Equal("3", sheet.GetVisual(3, 3).Text);
    }

    [Fact]
    public void Fill_continues_series_and_repeats_the_rest()
    {
        var (doc, sheet, ws) = New();
        Input(doc, sheet, "A1", "1");
        Input(doc, sheet, "A2", "2");
        Input(doc, sheet, "B1", "30.1.2024");
        Input(doc, sheet, "C1", "x");
        Input(doc, sheet, "C2", "=A1*10");
        Input(doc, sheet, "D3", "5");
        Input(doc, sheet, "D4", "7");
        Input(doc, sheet, "E1", "4");

        // 1, 2 gives step 1, so the series continues 3, 4, 5.
        doc.AutoFill(sheet, new CellRange(1, 1, 2, 1), new CellRange(1, 1, 5, 1));
        Assert.Equal([3.0, 4, 5], [ws.Cell("A3").Value.GetNumber(), ws.Cell("A4").Value.GetNumber(), ws.Cell("A5").Value.GetNumber()]);
        // A single date steps by one day: 30.1., 31.1., 1.2.
        doc.AutoFill(sheet, CellRange.Single(1, 2), new CellRange(1, 2, 3, 2));
        Assert.Equal(new DateTime(2024, 2, 1), ws.Cell("B3").Value.GetDateTime());
        // In a mixed column, text repeats and the formula shifts: C2 =A1*10 two rows down becomes
        // A3*10.
        doc.AutoFill(sheet, new CellRange(1, 3, 2, 3), new CellRange(1, 3, 4, 3));
        Assert.Equal("x", ws.Cell("C3").Value.GetText());
        Assert.Equal("A3*10", ws.Cell("C4").FormulaA1);
        // Filling upward from 5, 7 continues backwards with step 2: 3, then 1.
        doc.AutoFill(sheet, new CellRange(3, 4, 4, 4), new CellRange(1, 4, 4, 4));
        Assert.Equal(1, ws.Cell("D1").Value.GetNumber());
        // A single number repeats rather than counting on, unlike a single date.
        doc.AutoFill(sheet, CellRange.Single(1, 5), new CellRange(1, 5, 2, 5));
        Assert.Equal(4, ws.Cell("E2").Value.GetNumber());

        Input(doc, sheet, "F1", "=A1");
        doc.FillDown(sheet, new CellRange(1, 6, 3, 6));
        Assert.Equal("A3", ws.Cell("F3").FormulaA1);
        doc.FillRight(sheet, new CellRange(1, 6, 1, 7));
        Assert.Equal("B1", ws.Cell("G1").FormulaA1);
    }

    [Fact]
    public void Sort_keeps_the_header_and_puts_blanks_last()
    {
        var (doc, sheet, ws) = New();
        // Column B mixes numbers, text, an empty cell and a formula; d's formula refers to c's
        // row, which holds 1.
        string[][] rows = [["Name", "Wert"], ["b", "2"], ["e", ""], ["a", "x"], ["c", "1"], ["d", "=B5*3"]];
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < 2; c++) doc.SetCellInput(sheet, r + 1, c + 1, rows[r][c]);
        // The italic on c's row must travel with the row when sorted.
        ws.Cell("A5").Style.Font.Italic = true;

        var region = doc.CurrentRegion(sheet, new CellPos(2, 1));
        Assert.Equal(new CellRange(1, 1, 6, 2), region);
        Assert.True(doc.GuessHasHeader(sheet, region));

        // Sorting by the second column gives numbers 1, 2, 3 (d's formula), then text x, then the
        // blank. d's formula moves with its row from 6 to 4, so B5 becomes B3.
        doc.Sort(sheet, region, 2, true, true);
        string Col(int c) => string.Join(",", Enumerable.Range(1, 6).Select(r => ws.Cell(r, c).Value.ToString()));
        Assert.Equal("Name,c,b,d,a,e", Col(1));
        Assert.True(ws.Cell("A2").Style.Font.Italic);
        Assert.Equal("B3*3", ws.Cell("B4").FormulaA1);

        doc.Sort(sheet, region, 1, false, true);
        Assert.Equal("Name,e,d,c,b,a", Col(1));
        doc.Undo();
        // Two undos return the original order.
        doc.Undo();
        Assert.Equal("Name,b,e,a,c,d", Col(1));
    }

    [Fact]
    public void Current_region_grows_over_diagonal_neighbours()
    {
        var (doc, sheet, _) = New();
        Input(doc, sheet, "B2", "1");
        Input(doc, sheet, "C3", "2");
        Input(doc, sheet, "D4", "3");
        Input(doc, sheet, "F6", "far");
        // Diagonal contact joins B2, C3 and D4. F6 is cut off by empty row 5 and column E; an
        // empty start cell yields just itself.
        Assert.Equal(new CellRange(2, 2, 4, 4), doc.CurrentRegion(sheet, new CellPos(3, 3)));
        Assert.Equal(CellRange.Single(9, 9), doc.CurrentRegion(sheet, new CellPos(9, 9)));
    }

    [Fact]
    public void Styles_borders_comments_and_clearing_are_undoable()
    {
        var (doc, sheet, ws) = New();
        doc.ApplyStyle(sheet, CellRange.Columns(2, 2), s => s.Font.Bold = true, "Fett");
        // Styling a whole column reaches cells far below any content.
        Assert.True(ws.Cell("B100").Style.Font.Bold);
        Assert.True(doc.GetFormat(sheet, 100, 2).Bold);
        doc.Undo();
        Assert.False(ws.Cell("B100").Style.Font.Bold);

        // Outside draws only outer edges: A1 gets a top line but no right line, because its right
        // edge is inside the range.
        doc.SetBorders(sheet, new CellRange(1, 1, 2, 2), BorderPreset.Outside, null);
        Assert.Equal(XLBorderStyleValues.Thin, ws.Cell("A1").Style.Border.TopBorder);
        Assert.Equal(XLBorderStyleValues.None, ws.Cell("A1").Style.Border.RightBorder);
        doc.SetBorders(sheet, new CellRange(1, 1, 2, 2), BorderPreset.None, null);
        Assert.Equal(XLBorderStyleValues.None, ws.Cell("B2").Style.Border.BottomBorder);

        doc.SetComment(sheet, 1, 1, "Hinweis");
        Input(doc, sheet, "A1", "7");
        ws.Cell("A1").Style.Font.Italic = true;
        // Clearing contents keeps both the cell's style and its comment.
        doc.ClearRange(sheet, CellRange.Single(1, 1), ClearMode.Contents);
        Assert.True(ws.Cell("A1").Value.IsBlank);
        Assert.True(ws.Cell("A1").Style.Font.Italic);
        Assert.Equal("Hinweis", doc.GetComment(sheet, 1, 1));
        doc.ClearRange(sheet, CellRange.Single(1, 1), ClearMode.Comments);
        Assert.Null(doc.GetComment(sheet, 1, 1));
        doc.Undo();
        Assert.Equal("Hinweis", doc.GetComment(sheet, 1, 1));
        // Setting empty comment text removes the comment.
        doc.SetComment(sheet, 1, 1, "");
        Assert.Null(doc.GetComment(sheet, 1, 1));
    }
}

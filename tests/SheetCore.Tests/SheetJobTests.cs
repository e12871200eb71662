/*
 * Exercises the insert, data and view tabs, the sheet tabs and grid keys through a headless main
 * view, checking worksheet cells, the sheet layout and the view's selection. Most tests start from
 * the small table built by StartWithData, names in column A and amounts in column B. ClickTool
 * presses a ribbon button found by label or tooltip, Menu opens a button's drop-down and picks an
 * entry, SheetMenu walks a sheet tab's context menu, and Answer fills and confirms the single open
 * input dialog. Each helper runs the dispatcher's queued jobs after acting, so the next check sees
 * the finished result. Cell positions are given row first, then column.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SheetCore.App;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

/// <summary>Jobs of the EINFÜGEN, DATEN and ANSICHT tabs and of the sheet tabs, through the real MainView.</summary>
public class SheetJobTests
{
    /// <summary>The view with "Name/Menge" in A1:B1 and 3, 1, 2 below in B2:B4 (names C, A, B).</summary>
    private static (Window Window, MainView View, SheetModel Sheet) StartWithData()
    {
        var (window, view) = UiTests.Start();
        foreach (var text in new[] { "Name", "C", "A", "B" }) UiTests.Type(window, text);
        // Row 1, column 2 is B1, where the amount column starts.
        view.View.SelectCell(1, 2);
        foreach (var text in new[] { "Menge", "3", "1", "2" }) UiTests.Type(window, text);
        return (window, view, view.View.Sheet!);
    }

    /// <summary>Clicks the open menu's entry, or opens its submenu.</summary>
    private static void ClickItem(Window window, string header)
    {
        // First matches the header exactly and throws if no entry has it. An item with child items
        // only opens its submenu, so a path such as Registerfarbe then Grün is walked one level
        // per call; leaf items get their Click event raised directly.
        var item = window.GetVisualDescendants().OfType<MenuItem>().First(m => (string?)m.Header == header);
        if (item.ItemCount > 0) item.IsSubMenuOpen = true;
        else item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Lets the opened submenu or the clicked job finish before the next lookup.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Opens the drop-down of a ribbon button and clicks one of its entries.</summary>
    private static void Menu(Window window, string button, string entry)
    {
        var b = UiKitButton(window, button);
        // The ! expects the button to have a drop-down, and showing it puts its entries in the
        // visual tree for ClickItem to find.
        b.Flyout!.ShowAt(b);
        Dispatcher.UIThread.RunJobs();
        ClickItem(window, entry);
    }

    /// <summary>A ribbon button by its label or, for buttons without one, its tooltip.</summary>
    private static Button UiKitButton(Window window, string text) =>
        UiTests.FindButton(window, text) ?? UiTests.ToolByTip(window, text);

    private static void ClickTool(Window window, string text)
    {
        // Raises the Click event directly, without pointer input.
        UiKitButton(window, text).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Answers the open input dialog with <paramref name="text"/> and OK.</summary>
    private static void Answer(Window window, string text)
    {
        // Single fails the test if no dialog or more than one is open, and the last visible
        // TextBox is taken as the input field.
        var host = window.GetVisualDescendants().OfType<Peldevio.Ui.DialogHost>().Single();
        host.GetVisualDescendants().OfType<TextBox>().Last(t => t.IsEffectivelyVisible).Text = text;
        UiTests.Click(window, "OK");
    }

    /// <summary>
    /// Sheet tabs are radio buttons with the "sheet" class whose content is the sheet name; Single
    /// fails if two tabs match.
    /// </summary>
    private static RadioButton Tab(Window window, string sheet) =>
        window.GetVisualDescendants().OfType<RadioButton>().Single(t => t.Classes.Contains("sheet") && (string?)t.Content == sheet);

    /// <summary>Opens the context menu of a sheet tab and clicks one of its entries.</summary>
    private static void SheetMenu(Window window, string sheet, params string[] path)
    {
        // A ContextRequested event on the tab opens its context menu, and each header in path is
        // then opened or clicked in order.
        Tab(window, sheet).RaiseEvent(new ContextRequestedEventArgs());
        Dispatcher.UIThread.RunJobs();
        foreach (var header in path) ClickItem(window, header);
    }

    [AvaloniaFact]
    public void Rows_and_columns_are_inserted_from_the_ribbon_and_deleted_with_ctrl_minus()
    {
        var (window, view, sheet) = StartWithData();
        // Inserting a row with all of row 2 selected pushes C from A2 down to A3.
        view.View.SelectRange(CellRange.Rows(2, 2));
        UiTests.Click(window, "EINFÜGEN");
        ClickTool(window, "Zeilen");
        Assert.Equal("C", sheet.Worksheet.Cell("A3").GetString());
        // Inserting a column at A pushes Name to B1, and the new empty column stays selected.
        view.View.SelectRange(CellRange.Columns(1, 1));
        ClickTool(window, "Spalten");
        Assert.Equal("Name", sheet.Worksheet.Cell("B1").GetString());
        // Ctrl+minus deletes that selected empty column, bringing Name back to A1.
        UiTests.Press(window, Key.OemMinus, RawInputModifiers.Control);
        Assert.Equal("Name", sheet.Worksheet.Cell("A1").GetString());
        // Row 2 is the empty row inserted earlier; deleting it returns C to A2, and Ctrl+plus then
        // inserts a fresh empty row there.
        view.View.SelectRange(CellRange.Rows(2, 2));
        UiTests.Press(window, Key.OemMinus, RawInputModifiers.Control);
        Assert.Equal("C", sheet.Worksheet.Cell("A2").GetString());
        UiTests.Press(window, Key.OemPlus, RawInputModifiers.Control);
        Assert.True(sheet.Worksheet.Cell("A2").IsEmpty());
        window.Close();
    }

    [AvaloniaFact]
    public void Rows_and_columns_hide_unhide_and_take_sizes_from_the_dialogs()
    {
        var (window, view, sheet) = StartWithData();
        // The active cell B3 alone is enough to hide its whole row 3 and column B.
        view.View.SelectCell(3, 2);
        Menu(window, "Format", "Zeilen ausblenden");
        Menu(window, "Format", "Spalten ausblenden");
        Assert.True(sheet.Layout.IsRowHidden(3));
        Assert.True(sheet.Layout.IsColumnHidden(2));
        // The unhide range spans rows 2 to 4 and columns A to C, around the hidden row and column.
        view.View.SelectRange(new CellRange(2, 1, 4, 3));
        Menu(window, "Format", "Zeilen einblenden");
        Menu(window, "Format", "Spalten einblenden");
        Assert.False(sheet.Layout.IsRowHidden(3));
        Assert.False(sheet.Layout.IsColumnHidden(2));

        view.View.SelectCell(2, 1);
        Menu(window, "Format", "Zeilenhöhe …");
        Answer(window, "30");
        // The dialogs take points for height and characters for width while the layout holds
        // pixels, so the checks convert with the same helpers and allow one decimal place.
        Assert.Equal(SheetLayout.PointsToPixels(30), sheet.Layout.GetRowHeight(2), 1);
        Menu(window, "Format", "Spaltenbreite …");
        Answer(window, "20");
        Assert.Equal(SheetLayout.CharsToPixels(20), sheet.Layout.GetColumnWidth(1), 1);
        window.Close();
    }

    [AvaloniaFact]
    public void Comment_is_added_edited_and_deleted()
    {
        var (window, view, sheet) = StartWithData();
        // Row 2, column 2 is B2, the cell holding the amount 3.
        view.View.SelectCell(2, 2);
        UiTests.Click(window, "EINFÜGEN");
        ClickTool(window, "Kommentar");
        Answer(window, "prüfen");
        // The comment is checked both in the document and in the visual the grid draws for the
        // cell.
        Assert.Equal("prüfen", view.Document!.GetComment(sheet, 2, 2));
        Assert.Equal("prüfen", sheet.GetVisual(2, 2).Comment);
        // Shift+F2 opens the editor for the comment that already exists.
        UiTests.Press(window, Key.F2, RawInputModifiers.Shift);
        Answer(window, "geprüft");
        Assert.Equal("geprüft", view.Document.GetComment(sheet, 2, 2));
        ClickTool(window, "Kommentar löschen");
        Assert.Null(view.Document.GetComment(sheet, 2, 2));
        window.Close();
    }

    [AvaloniaFact]
    public void Ctrl_period_puts_todays_date_and_autosum_totals_the_block_above()
    {
        var (window, view, sheet) = StartWithData();
        // Row 1, column 4 is D1, outside the table.
        view.View.SelectCell(1, 4);
        UiTests.Press(window, Key.OemPeriod, RawInputModifiers.Control);
        Assert.Equal(DateTime.Today, sheet.Worksheet.Cell("D1").GetDateTime());

        // B5 is the first empty cell below the amounts; AutoSum proposes the numbers above,
        // stopping before the text header, and Enter confirms it.
        view.View.SelectCell(5, 2);
        UiTests.Click(window, "EINFÜGEN");
        ClickTool(window, "Summe");
        UiTests.Press(window, Key.Enter);
        Assert.Equal("SUM(B2:B4)", sheet.Worksheet.Cell("B5").FormulaA1);
        // With B2:B3 selected the sum goes straight into B4 below the selection, replacing its 2,
        // with no Enter needed.
        view.View.SelectRange(new CellRange(2, 2, 3, 2));
        ClickTool(window, "Summe");
        Assert.Equal("SUM(B2:B3)", sheet.Worksheet.Cell("B4").FormulaA1);
        window.Close();
    }

    [AvaloniaFact]
    public void Sort_keeps_the_detected_header_and_fill_and_recalculate_work()
    {
        var (window, view, sheet) = StartWithData();
        // The active cell B3 lies inside the table, so the sort takes the whole block and keeps
        // the text header row in place.
        view.View.SelectCell(3, 2);
        UiTests.Click(window, "DATEN");
        ClickTool(window, "A → Z");
        // The amounts 1, 2 and 3 belong to A, B and C, so an ascending sort leaves column A as
        // Name, A, B, C.
        Assert.Equal(["Name", "A", "B", "C"], Enumerable.Range(1, 4).Select(r => sheet.Worksheet.Cell(r, 1).GetString()));
        ClickTool(window, "Z → A");
        Assert.Equal("C", sheet.Worksheet.Cell("A2").GetString());
        Assert.True(UiTests.Shows(window, "erste Zeile als Überschrift erkannt"));

        // After the descending sort B2 holds 3; filling down copies it to B3 and B4, and filling
        // right then copies column B into column C, so C4 is also 3.
        view.View.SelectRange(new CellRange(2, 2, 4, 3));
        ClickTool(window, "Unten");
        Assert.Equal(3, sheet.Worksheet.Cell("B4").GetDouble());
        ClickTool(window, "Rechts");
        Assert.Equal(3, sheet.Worksheet.Cell("C4").GetDouble());
        // F9 recalculates every formula and reports it.
        UiTests.Press(window, Key.F9);
        Assert.True(UiTests.Shows(window, "Alle Formeln wurden neu berechnet."));
        window.Close();
    }

    [AvaloniaFact]
    public void Find_goes_on_across_sheets_with_enter_and_replace_all_is_one_step()
    {
        var (window, view, sheet) = StartWithData();
        UiTests.Click(window, "EINFÜGEN");
        // The new sheet Tabelle2 becomes active and gets a in A1, then Ctrl+PageUp returns to the
        // first sheet.
        ClickTool(window, "Blatt");
        UiTests.Type(window, "a");
        UiTests.Press(window, Key.PageUp, RawInputModifiers.Control);
        Assert.Same(sheet, view.View.Sheet);

        UiTests.Press(window, Key.F, RawInputModifiers.Control);
        // Ctrl+F puts the keyboard in the find box, so the focused visible TextBox is that box.
        var find = window.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible && t.IsFocused);
        find.Text = "a";
        UiKitButton(window, "Alle Blätter").SetValue(ToggleButton.IsCheckedProperty, true);
        view.View.SelectCell(1, 1);
        // The search starts after the active A1, skips C in A2 and stops at A in A3, so matching
        // ignores case.
        UiTests.Press(window, Key.Enter);
        Assert.Equal(new CellPos(3, 1), view.View.ActiveCell);
        // The only other match is A1 of Tabelle2, so the next Enter switches sheets.
        UiTests.Press(window, Key.Enter);
        Assert.Equal("Tabelle2", view.View.Sheet!.Name);
        // The find box keeps the keyboard after the sheet switch, so Enter goes on searching.
        UiTests.Press(window, Key.Enter);
        // After Tabelle2 the search wraps round to the first sheet and finds Name in A1.
        Assert.Same(sheet, view.View.Sheet);
        Assert.Equal(new CellPos(1, 1), view.View.ActiveCell);

        UiTests.Press(window, Key.H, RawInputModifiers.Control);
        var replace = window.GetVisualDescendants().OfType<TextBox>().First(t => t.IsEffectivelyVisible && t.Watermark == "Ersetzen durch …");
        // A replacement the cell can't hold leaves its error on show.
        view.Document!.SetCellInput(sheet, 1, 3, new string('a', 20000));
        view.View.SelectCell(1, 3);
        replace.Text = "aa";
        UiTests.Click(window, "Ersetzen");
        Assert.True(UiTests.Shows(window, "32,767"));
        // With whole-cell matching only cells consisting of a alone count, A3 with A and A1 of
        // Tabelle2, hence 2 replacements; Name and the long text in C1 are left.
        UiKitButton(window, "Ganze Zelle").SetValue(ToggleButton.IsCheckedProperty, true);
        replace.Text = "Z";
        UiTests.Click(window, "Alle");
        Assert.True(UiTests.Shows(window, "2 Zelle(n) ersetzt."));
        Assert.Equal("Z", sheet.Worksheet.Cell("A3").GetString());
        Assert.Equal("Z", view.Document!.Sheets[1].Worksheet.Cell("A1").GetString());
        // Escape is pressed with a button of the bar focused, not the text box, and still has to
        // close the bar.
        UiKitButton(window, "Alle").Focus();
        UiTests.Press(window, Key.Escape);
        Assert.False(find.IsEffectivelyVisible);
        // One Ctrl+Z restores a in A1 of Tabelle2, which the replace-all changed from the first
        // sheet.
        UiTests.Press(window, Key.Z, RawInputModifiers.Control);
        Assert.Equal("a", view.Document.Sheets[1].Worksheet.Cell("A1").GetString());
        window.Close();
    }

    [AvaloniaFact]
    public void Go_to_selects_the_typed_reference_on_its_sheet()
    {
        var (window, view, _) = StartWithData();
        UiTests.Click(window, "EINFÜGEN");
        ClickTool(window, "Blatt");
        UiTests.Press(window, Key.PageUp, RawInputModifiers.Control);
        UiTests.Press(window, Key.G, RawInputModifiers.Control);
        // Typing confirms the reference, and A1:B3 becomes rows 1 to 3, columns 1 to 2.
        UiTests.Type(window, "A1:B3");
        Assert.Equal(new CellRange(1, 1, 3, 2), view.View.Selection);
        UiTests.Press(window, Key.G, RawInputModifiers.Control);
        // A sheet prefix switches to that sheet; C5 is row 5, column 3.
        UiTests.Type(window, "Tabelle2!C5");
        Assert.Equal("Tabelle2", view.View.Sheet!.Name);
        Assert.Equal(new CellPos(5, 3), view.View.ActiveCell);
        window.Close();
    }

    [AvaloniaFact]
    public void View_tab_freezes_zooms_and_switches_grid_formulas_language_and_themes()
    {
        var (window, view, sheet) = StartWithData();
        // Freezing at B3 fixes the two rows above it and the one column to its left.
        view.View.SelectCell(3, 2);
        UiTests.Click(window, "ANSICHT");
        Menu(window, "Fixieren", "An aktiver Zelle fixieren");
        Assert.Equal((2, 1), (sheet.FrozenRows, sheet.FrozenColumns));
        Menu(window, "Fixieren", "Fixierung aufheben");
        Assert.Equal((0, 0), (sheet.FrozenRows, sheet.FrozenColumns));

        // One zoom step goes from 1.0 to 1.1, checked to three decimal places.
        ClickTool(window, "Vergrößern");
        Assert.Equal(1.1, view.View.Zoom, 3);
        ClickTool(window, "Zoom 100 %");
        Assert.Equal(1.0, view.View.Zoom, 3);

        // The gridline state is read first, so the test only checks that the button flips it.
        bool lines = view.View.GridLinesVisible;
        ClickTool(window, "Gitter");
        Assert.NotEqual(lines, view.View.GridLinesVisible);
        // Ctrl+# is OemPipe on Linux with a German keyboard.
        view.View.Focus();
        UiTests.Press(window, Key.OemPipe, RawInputModifiers.Control);
        Assert.True(view.View.ShowFormulas);
        ClickTool(window, "Formeln");
        Assert.False(view.View.ShowFormulas);

        // EN and DE switch the document's formula language.
        ClickTool(window, "EN");
        Assert.Equal(FormulaLanguage.English, view.Document!.Language);
        ClickTool(window, "DE");
        Assert.Equal(FormulaLanguage.German, view.Document.Language);
        // Raster hell sets the grid scheme to Paper, Dark and Neon switch the shared palette, and
        // Raster dunkel replaces Paper again.
        ClickTool(window, "Raster hell");
        Assert.Same(SheetCore.App.Controls.GridTheme.Paper, view.View.Scheme);
        ClickTool(window, "Dark");
        Assert.True(Peldevio.Ui.Palette.IsDark);
        ClickTool(window, "Neon");
        Assert.False(Peldevio.Ui.Palette.IsDark);
        ClickTool(window, "Raster dunkel");
        Assert.NotSame(SheetCore.App.Controls.GridTheme.Paper, view.View.Scheme);
        window.Close();
    }

    [AvaloniaFact]
    public void Sheet_tabs_add_rename_duplicate_move_colour_and_switch()
    {
        var (window, view) = UiTests.Start();
        var doc = view.Document!;
        // The button is found by its tooltip, since it has no label.
        ClickTool(window, "Neues Tabellenblatt (Umschalt+F11)");
        Assert.Equal(["Tabelle1", "Tabelle2"], doc.Sheets.Select(s => s.Name));
        // Double-tapping a tab opens the rename dialog that Answer fills.
        Tab(window, "Tabelle2").RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        Dispatcher.UIThread.RunJobs();
        Answer(window, "Umsatz");
        // Duplicating Umsatz adds Umsatz (2), and moving Umsatz one place left then puts it first.
        SheetMenu(window, "Umsatz", "Duplizieren");
        SheetMenu(window, "Umsatz", "Nach links verschieben");
        SheetMenu(window, "Umsatz (2)", "Registerfarbe", "Grün");
        Assert.Equal(["Umsatz", "Tabelle1", "Umsatz (2)"], doc.Sheets.Select(s => s.Name));
        // The OR sets the alpha byte, so only the colour channels are compared, whatever alpha the
        // tab colour was stored with.
        Assert.Equal(0xFF2BFFA3u, doc.Sheets[2].TabColor | 0xFF000000u);
        // Two Ctrl+PageDown steps must end on the last sheet, with its tab checked as well.
        UiTests.Press(window, Key.PageDown, RawInputModifiers.Control);
        UiTests.Press(window, Key.PageDown, RawInputModifiers.Control);
        Assert.Equal("Umsatz (2)", view.View.Sheet!.Name);
        Assert.True(Tab(window, "Umsatz (2)").IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void Hidden_active_sheet_leaves_the_grid_and_comes_back_from_the_menu()
    {
        var (window, view) = UiTests.Start();
        var doc = view.Document!;
        ClickTool(window, "Neues Tabellenblatt (Umschalt+F11)");
        // Hiding the active sheet moves the grid and the checked tab to the first sheet.
        SheetMenu(window, "Tabelle2", "Ausblenden");
        Assert.True(doc.Sheets[1].IsHidden);
        Assert.Same(doc.Sheets[0], view.View.Sheet);
        Assert.True(Tab(window, "Tabelle1").IsChecked);
        // The Einblenden submenu lists the hidden sheets by name.
        SheetMenu(window, "Tabelle1", "Einblenden", "Tabelle2");
        Assert.False(doc.Sheets[1].IsHidden);
        window.Close();
    }

    [AvaloniaFact]
    public void Undoing_the_shown_new_sheet_brings_the_grid_back()
    {
        var (window, view) = UiTests.Start();
        ClickTool(window, "Neues Tabellenblatt (Umschalt+F11)");
        Assert.Equal("Tabelle2", view.View.Sheet!.Name);
        // Undo removes the new sheet while it is shown, and the grid must go back to the remaining
        // sheet without a failure message.
        UiTests.Press(window, Key.Z, RawInputModifiers.Control);
        Assert.Same(Assert.Single(view.Document!.Sheets), view.View.Sheet);
        Assert.True(Tab(window, "Tabelle1").IsChecked);
        Assert.False(UiTests.Shows(window, "fehlgeschlagen"));
        window.Close();
    }

    [AvaloniaFact]
    public void Deleting_the_active_sheet_asks_and_lands_on_its_neighbour()
    {
        var (window, view) = UiTests.Start();
        UiTests.Click(window, "EINFÜGEN");
        UiTests.Click(window, "Blatt");
        Assert.Equal("Tabelle2", view.View.Sheet!.Name);

        SheetMenu(window, "Tabelle2", "Löschen …");
        // Deleting asks first, and Ja confirms.
        UiTests.Click(window, "Ja");
        Assert.Equal("Tabelle1", Assert.Single(view.Document!.Sheets).Name);
        Assert.Same(view.Document.Sheets[0], view.View.Sheet);
        // The view must show the remaining neighbour and no text containing disposed.
        Assert.False(UiTests.Shows(window, "disposed"));
        window.Close();
    }

    [AvaloniaFact]
    public void Keyboard_moves_jumps_and_extends_in_the_grid()
    {
        var (window, view, _) = StartWithData();
        view.View.SelectCell(1, 1);
        // Ctrl+Down from A1 jumps to the last filled cell of the block, A4.
        UiTests.Press(window, Key.Down, RawInputModifiers.Control);
        Assert.Equal(new CellPos(4, 1), view.View.ActiveCell);
        // Ctrl+Shift+Right extends the selection to the block's right edge, B4.
        UiTests.Press(window, Key.Right, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal(new CellRange(4, 1, 4, 2), view.View.Selection);
        // Home goes to A4, the start of the row, and Shift+Up then extends the selection up to A3.
        UiTests.Press(window, Key.Home);
        UiTests.Press(window, Key.Up, RawInputModifiers.Shift);
        Assert.Equal(new CellRange(3, 1, 4, 1), view.View.Selection);
        // Ctrl+End goes to the last used cell, B4.
        UiTests.Press(window, Key.End, RawInputModifiers.Control);
        Assert.Equal(new CellPos(4, 2), view.View.ActiveCell);
        UiTests.Press(window, Key.PageDown);
        Assert.True(view.View.ActiveCell.Row > 4);
        // Ctrl+A selects the whole sheet, all rows and all columns at once.
        UiTests.Press(window, Key.A, RawInputModifiers.Control);
        Assert.True(view.View.Selection.IsFullRows && view.View.Selection.IsFullColumns);
        // Enter in a selection steps out of a merged active cell.
        view.Document!.MergeCells(view.View.Sheet!, new CellRange(1, 1, 2, 1), false);
        // A1:A2 is merged and A1 is active in A1:B3; Enter moves down within the selection past
        // A2, part of the merge, to A3.
        view.View.SelectRange(new CellRange(1, 1, 3, 2), new CellPos(1, 1));
        UiTests.Press(window, Key.Enter);
        Assert.Equal(new CellPos(3, 1), view.View.ActiveCell);
        window.Close();
    }
}

/*
 * Drives the real MainView in a headless Avalonia window and checks the ClosedXML worksheet after
 * simulated user input. Each test gets a window and view from UiTests.Start and acts through typed
 * text, key presses, mouse presses at translated points, and ribbon tools found by their tooltips.
 * It then asserts on cell values, formulas, styles or rendered text and closes the window. After
 * every input the helpers run the dispatcher's queued jobs so that handlers have finished before
 * anything is asserted. Clipboard steps also wait in Settle because they complete asynchronously.
 * Controls are looked up by their German tooltip, header or content strings, so renaming a label
 * in the app breaks the lookup here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using SheetCore.App;
using SheetCore.App.Dialogs;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

/// <summary>Jobs of the START tab and of work in the cells, through the real MainView.</summary>
public class StartTabJobTests
{
    /// <summary>A real click on a control, in its upper part: the ribbon's scroll bar lies over the lower one.</summary>
    private static void ClickOn(Window window, Control c)
    {
        // BringIntoView scrolls a tool that lies outside the ribbon's visible part into place, and
        // RunJobs lets the layout pass finish before TranslatePoint reads the bounds.
        c.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        // The hit point is centred horizontally and a quarter of the way down. A 32×24 control,
        // for example, is pressed at (16, 6) in its own space, and that point is then translated
        // into window coordinates. The null-forgiving Value throws if the control is not in the
        // window's visual tree.
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 4), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Clicks an entry of a ribbon menu button.</summary>
    private static void MenuEntry(Window window, string tip, string entry)
    {
        ((MenuFlyout)UiTests.ToolByTip(window, tip).Flyout!).Items.OfType<MenuItem>().First(m => (string?)m.Header == entry)
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The entry's click is raised as a routed event on the MenuItem itself, so the flyout
        // never opens. RunJobs then drains the work the handler posted.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Where a cell lies in the window (the selection is kept).</summary>
    private static Rect CellRect(Window window, MainView view, int row, int col)
    {
        var grid = view.View;
        // ActiveCellRect reports only the active cell, so the selection and active cell are saved,
        // the target is made active and measured, and both are restored. Later steps therefore
        // still act on the original selection; the fill-handle test, for example, keeps A1:A2
        // selected while it measures A4.
        var (keep, active) = (grid.Selection, grid.ActiveCell);
        grid.SelectCell(row, col);
        var r = grid.ActiveCellRect()!.Value;
        grid.SelectRange(keep, active);
        // The rect arrives in grid coordinates, so only its position is translated into window
        // coordinates and the size is used as is.
        return new Rect(grid.TranslatePoint(r.Position, window)!.Value, r.Size);
    }

    /// <summary>
    /// Unlike SelectCell, this sends a press and a release at the cell's centre, so the grid's own
    /// pointer handling runs. A left click selects the cell or applies the format painter, and a
    /// right click opens the context menu.
    /// </summary>
    private static void ClickCell(Window window, MainView view, int row, int col, MouseButton button = MouseButton.Left)
    {
        var p = CellRect(window, view, row, col).Center;
        window.MouseDown(p, button);
        window.MouseUp(p, button);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Used to check that the keyboard focus returned to the grid control after a ribbon button was
    /// clicked.
    /// </summary>
    private static IInputElement? Focused(Window window) => window.FocusManager!.GetFocusedElement();

    private static async Task Settle()
    {
        // Clipboard reads and writes are asynchronous; the short real delay lets their
        // continuations be posted before RunJobs executes them.
        await Task.Delay(50);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Formula_bar_autocomplete_and_F4_build_a_German_formula()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        // Each Type commits into the active cell and moves one row down, as the later checks on A3
        // show, so 2 lands in A1, 3 in A2 and the formula in A3.
        UiTests.Type(window, "2");
        UiTests.Type(window, "3");
        var bar = window.GetVisualDescendants().OfType<TextBox>().First(t => ToolTip.GetTip(t) as string == "Bearbeitungsleiste");
        ClickOn(window, bar);
        // Tab accepts the autocomplete proposal for "=SUMM", and the bar then reads "=SUMME(".
        // Pressing F4 right after "A1" turns that reference absolute into $A$1.
        window.KeyTextInput("=SUMM");
        UiTests.Press(window, Avalonia.Input.Key.Tab);
        window.KeyTextInput("A1");
        UiTests.Press(window, Avalonia.Input.Key.F4);
        window.KeyTextInput(":A2)");
        Assert.Equal("=SUMME($A$1:A2)", bar.Text);
        UiTests.Press(window, Avalonia.Input.Key.Enter);

        // The bar shows the German function name, but the stored formula uses SUM, so the name is
        // translated on commit. GetVisual(3, 1) is A3's rendered text: 2 + 3 gives 5.
        Assert.Equal("SUM($A$1:A2)", ws.Cell("A3").FormulaA1);
        Assert.Equal("5", view.Document.Sheets[0].GetVisual(3, 1).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Alt_Enter_breaks_the_line_Ctrl_Enter_fills_the_selection_and_Escape_cancels()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        window.KeyTextInput("Zeile1");
        // Alt+Enter puts a line break into the edit instead of committing it, and committing text
        // that holds a break also turns on wrap text for the cell.
        UiTests.Press(window, Avalonia.Input.Key.Enter, RawInputModifiers.Alt);
        window.KeyTextInput("Zeile2");
        UiTests.Press(window, Avalonia.Input.Key.Enter);
        Assert.Equal("Zeile1\nZeile2", ws.Cell("A1").GetText());
        Assert.True(ws.Cell("A1").Style.Alignment.WrapText);

        // The CellRange arguments are first row, first column, last row, last column, so this
        // selects B2:C3. Ctrl+Enter writes the typed formula into every selected cell. Entered for
        // B2 as A$1, the reference becomes B$1 in C3: the relative column shifts by one and the
        // $-fixed row stays at 1.
        view.View.SelectRange(new CellRange(2, 2, 3, 3));
        window.KeyTextInput("=A$1&\"!\"");
        UiTests.Press(window, Avalonia.Input.Key.Enter, RawInputModifiers.Control);
        Assert.Equal("B$1&\"!\"", ws.Cell("C3").FormulaA1);

        view.View.SelectCell(5, 1);
        window.KeyTextInput("verworfen");
        // Escape discards the pending edit, so the grid leaves edit mode and A5 stays blank.
        UiTests.Press(window, Avalonia.Input.Key.Escape);
        Assert.False(view.View.IsEditing);
        Assert.True(ws.Cell("A5").Value.IsBlank);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Clipboard_keys_paste_menu_and_external_text()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "1");
        // A1 holds 1 and A2 holds =A1+1, which evaluates to 2.
        UiTests.Type(window, "=A1+1");
        view.View.SelectRange(new CellRange(1, 1, 2, 1));
        UiTests.Press(window, Avalonia.Input.Key.C, RawInputModifiers.Control);
        await Settle();
        view.View.SelectCell(1, 2);
        // Ctrl+Shift+V pastes values only. The two copied cells fill B1:B2 downward from the
        // single selected cell, and B2 receives the computed 2 without a formula.
        UiTests.Press(window, Avalonia.Input.Key.V, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Settle();
        Assert.False(ws.Cell("B2").HasFormula);
        Assert.Equal(2, ws.Cell("B2").GetDouble());
        view.View.SelectCell(4, 1);
        // A transposed paste at A4 lays the column A1:A2 out as the row A4:B4. The formula from A2
        // pointed one row up and now points one column left, which gives A4+1 in B4.
        MenuEntry(window, "Inhalte einfügen", "Transponieren");
        await Settle();
        Assert.Equal("A4+1", ws.Cell("B4").FormulaA1);

        // Text copied in another program is read as typed input.
        await window.Clipboard!.SetTextAsync("7,5\tx\n=A1*3");
        // Tab separates columns and the line break separates rows. "7,5" is read with the German
        // decimal comma as 7.5, and "=A1*3" lands in A7, where it evaluates to 3 because A1 holds
        // 1.
        view.View.SelectCell(6, 1);
        UiTests.Press(window, Avalonia.Input.Key.V, RawInputModifiers.Control);
        await Settle();
        Assert.Equal(7.5, ws.Cell("A6").GetDouble());
        Assert.Equal("x", ws.Cell("B6").GetText());
        Assert.Equal("3", view.Document.Sheets[0].GetVisual(7, 1).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Format_painter_clicked_twice_paints_until_Escape()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        // Ctrl+B makes the active cell A1 bold, which makes it the source the painter copies from.
        UiTests.Press(window, Avalonia.Input.Key.B, RawInputModifiers.Control);
        var painter = UiTests.ToolByTip(window, "Format übertragen (zweimal tippen: mehrfach)");
        // A second click on the painter switches it to repeated painting. Each cell clicked
        // afterwards receives A1's format until Escape, after which a click on A4 paints nothing
        // and the toggle is released.
        ClickOn(window, painter);
        ClickOn(window, painter);
        ClickCell(window, view, 2, 1);
        ClickCell(window, view, 3, 2);
        Assert.True(ws.Cell("A2").Style.Font.Bold && ws.Cell("B3").Style.Font.Bold);
        UiTests.Press(window, Avalonia.Input.Key.Escape);
        ClickCell(window, view, 4, 1);
        Assert.False(ws.Cell("A4").Style.Font.Bold);
        Assert.False(((ToggleButton)painter).IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void Font_tools_and_keys_format_the_selection()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        view.View.SelectRange(new CellRange(1, 1, 2, 2));
        UiTests.Press(window, Avalonia.Input.Key.I, RawInputModifiers.Control);
        UiTests.Press(window, Avalonia.Input.Key.D5, RawInputModifiers.Control);
        ClickOn(window, UiTests.ToolByTip(window, "Unterstrichen (Strg+U)"));
        // The grow-font tool runs before the size box is set, so only the final size of 16 is
        // asserted.
        ClickOn(window, UiTests.ToolByTip(window, "Schrift vergrößern"));
        var size = window.GetVisualDescendants().OfType<ComboBox>().First(c => ToolTip.GetTip(c) as string == "Schriftgrad");
        // Setting SelectedItem in code fires the box's change handler like a user pick, and
        // RunJobs lets the new size reach the cells.
        size.SelectedItem = "16";
        Dispatcher.UIThread.RunJobs();

        var font = ws.Cell("B2").Style.Font;
        Assert.True(font.Italic && font.Strikethrough);
        Assert.Equal(XLFontUnderlineValues.Single, font.Underline);
        Assert.Equal(16, font.FontSize);
        // The italic toggle mirrors the selection's state after the keyboard shortcut, not only
        // after its own click.
        Assert.True(((ToggleButton)UiTests.ToolByTip(window, "Kursiv (Strg+I)")).IsChecked);
        window.Close();
    }

    [AvaloniaFact]
    public void Font_picked_from_the_list_by_keyboard_or_click_is_applied()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        var names = window.GetVisualDescendants().OfType<AutoCompleteBox>().First(b => ToolTip.GetTip(b) as string == "Schriftart");
        // A fixed list replaces the font names, so the suggestions do not depend on which fonts
        // are installed.
        names.ItemsSource = new[] { "Calibri", "DejaVu Sans", "DejaVu Serif" };
        var box = names.GetVisualDescendants().OfType<TextBox>().First();
        void TypeInBox(string text)
        {
            // TypeInBox focuses the inner TextBox and replaces its whole text. "DejaVu Se" matches
            // only DejaVu Serif of the three names, Down selects that suggestion, and Enter
            // applies it to A1.
            box.Focus();
            box.SelectAll();
            window.KeyTextInput(text);
            Dispatcher.UIThread.RunJobs();
        }
        TypeInBox("DejaVu Se");
        UiTests.Press(window, Avalonia.Input.Key.Down);
        UiTests.Press(window, Avalonia.Input.Key.Enter);
        Assert.Equal("DejaVu Serif", ws.Cell("A1").Style.Font.FontName);
        // The keyboard is back in the grid.
        UiTests.Type(window, "x");
        // The typed x landing in A1 proves that focus returned to the grid. Type also moves the
        // active cell to A2, which is where the second pick is applied.
        Assert.Equal("x", ws.Cell("A1").GetText());

        TypeInBox("DejaVu S");
        // The suggestions live in the AutoCompleteBox's Popup, so the item is searched for in the
        // popup's child and clicked with real pointer input.
        var list = names.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.Popup>().First().Child!;
        ClickOn(window, list.GetVisualDescendants().OfType<ListBoxItem>().First(i => i.Content as string == "DejaVu Sans"));
        Assert.Equal("DejaVu Sans", ws.Cell("A2").Style.Font.FontName);
        window.Close();
    }

    [AvaloniaFact]
    public void Colour_palettes_borders_and_the_fill_button()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        // The fill button paints its bar colour before any colour was picked.
        ClickOn(window, UiTests.ToolByTip(window, "Füllfarbe"));
        Assert.Equal(XLFillPatternValues.Solid, ws.Cell("A1").Style.Fill.PatternType);
        // This is the bar colour the fill button applies before any colour has been chosen.
        Assert.Equal(XLColor.FromArgb(255, 194, 77), ws.Cell("A1").Style.Fill.BackgroundColor);

        var boxes = new List<TextBox>();
        // The colour picker's controls are created on the click. A class handler on LoadedEvent
        // collects every TextBox that loads meanwhile, and disposing it at the end of the using
        // removes the handler. The hex box is then found by its initial text.
        using (Control.LoadedEvent.AddClassHandler<TextBox>((t, _) => boxes.Add(t)))
            ClickOn(window, UiTests.ToolByTip(window, "Schriftfarbe – Farbe wählen"));
        var hex = boxes.Single(t => t.Text == "#00E5FF");
        hex.Focus();
        // The text is set directly and committed with Enter, and the new colour goes to the font
        // of A1.
        hex.Text = "#3366FF";
        UiTests.Press(window, Avalonia.Input.Key.Enter);
        Assert.Equal(XLColor.FromArgb(0x33, 0x66, 0xFF), ws.Cell("A1").Style.Font.FontColor);

        view.View.SelectRange(new CellRange(2, 2, 3, 3));
        // A thick outside border on B2:C3 draws only the outline. C3's bottom edge lies on it,
        // while B2's right edge is inside the range and stays without a border.
        MenuEntry(window, "Rahmenlinien", "Dicke Rahmenlinie außen");
        Assert.Equal(XLBorderStyleValues.Thick, ws.Cell("C3").Style.Border.BottomBorder);
        Assert.Equal(XLBorderStyleValues.None, ws.Cell("B2").Style.Border.RightBorder);
        window.Close();
    }

    [AvaloniaFact]
    public void Alignment_wrap_and_indent_buttons()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        ClickOn(window, UiTests.ToolByTip(window, "Oben ausrichten"));
        ClickOn(window, UiTests.ToolByTip(window, "Zeilenumbruch"));
        ClickOn(window, UiTests.ToolByTip(window, "Zentriert"));
        Assert.Equal(XLAlignmentVerticalValues.Top, ws.Cell("A1").Style.Alignment.Vertical);
        Assert.True(ws.Cell("A1").Style.Alignment.WrapText);

        // A centred cell is indented from the left, as in Excel, instead of failing.
        ClickOn(window, UiTests.ToolByTip(window, "Einzug vergrößern"));
        Assert.Equal(XLAlignmentHorizontalValues.Left, ws.Cell("A1").Style.Alignment.Horizontal);
        Assert.Equal(1, ws.Cell("A1").Style.Alignment.Indent);
        // No visible text containing "indents" is expected once the indent has been applied.
        Assert.False(UiTests.Shows(window, "indents"));
        window.Close();
    }

    [AvaloniaFact]
    public void Merging_asks_before_it_drops_values()
    {
        var (window, view) = UiTests.Start();
        var sheet = view.Document!.Sheets[0];
        UiTests.Type(window, "oben");
        UiTests.Type(window, "unten");
        view.View.SelectRange(new CellRange(1, 1, 2, 1));
        MenuEntry(window, "Verbinden", "Verbinden und zentrieren");
        // A1 and A2 both hold text, so merging would drop A2's value and a question is shown
        // first. "Nein" cancels and leaves no merge, while "Ja" merges A1:A2 and empties A2.
        UiTests.Click(window, "Nein");
        Assert.Empty(sheet.Merges);

        MenuEntry(window, "Verbinden", "Verbinden und zentrieren");
        UiTests.Click(window, "Ja");
        Assert.Equal(new CellRange(1, 1, 2, 1), Assert.Single(sheet.Merges));
        Assert.True(sheet.Worksheet.Cell("A2").Value.IsBlank);
        window.Close();
    }

    [AvaloniaFact]
    public void Number_format_box_and_decimal_buttons()
    {
        var (window, view) = UiTests.Start();
        var sheet = view.Document!.Sheets[0];
        // "0,256" is read as 0.256. The percent preset shows it as 25,60% with two decimals, and
        // removing one decimal gives 25,6%.
        UiTests.Type(window, "0,256");
        view.View.SelectCell(1, 1);
        // The number format box is found as the ComboBox whose items are NumberFormatPreset
        // objects.
        var box = window.GetVisualDescendants().OfType<ComboBox>().First(c => c.Items.OfType<NumberFormatPreset>().Any());
        box.SelectedItem = box.Items.OfType<NumberFormatPreset>().First(p => p.Name == "Prozent");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("25,60%", sheet.GetVisual(1, 1).Text);
        ClickOn(window, UiTests.ToolByTip(window, "Dezimalstelle entfernen"));
        Assert.Equal("25,6%", sheet.GetVisual(1, 1).Text);
        window.Close();
    }

    [AvaloniaFact]
    public void Format_cells_panel_applies_every_tab()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "1234,5");
        view.View.SelectCell(1, 1);
        // Ctrl+1 opens a FormatCellsPanel inside the window's visual tree, and Single requires
        // exactly one such panel.
        UiTests.Press(window, Avalonia.Input.Key.D1, RawInputModifiers.Control);
        var panel = window.GetVisualDescendants().OfType<FormatCellsPanel>().Single();
        // Only effectively visible descendants match, so a lookup finds controls on the tab page
        // that is currently shown.
        T In<T>(Func<T, bool> match) where T : Control =>
            panel.GetVisualDescendants().OfType<T>().First(c => c.IsEffectivelyVisible && match(c));
        void Page(string header) => ClickOn(window, In<TabItem>(t => (string?)t.Header == header));

        var list = In<ListBox>(_ => true);
        list.SelectedItem = list.Items.OfType<NumberFormatPreset>().First(p => p.Name == "Zahl");
        Page("Ausrichtung");
        // Index 3 of the alignment list is taken as right-aligned, which the later check for Right
        // confirms.
        In<ComboBox>(c => c.Items.OfType<ComboBoxItem>().Any(i => (string?)i.Content == "Rechts")).SelectedIndex = 3;
        var numbers = panel.GetVisualDescendants().OfType<NumericUpDown>().ToList();
        // In visual order, the first NumericUpDown sets the indent and the second the text
        // rotation, as the asserts on 2 and -45 show.
        numbers[0].Value = 2;
        numbers[1].Value = -45;
        Page("Schrift");
        ClickOn(window, In<CheckBox>(c => (string?)c.Content == "Fett"));
        Page("Füllung");
        var boxes = new List<TextBox>();
        using (Control.LoadedEvent.AddClassHandler<TextBox>((t, _) => boxes.Add(t)))
            ClickOn(window, In<Button>(b => b.Content as string == "Füllfarbe wählen …"));
        var hex = boxes.Single(t => t.Text == "#00E5FF");
        hex.Focus();
        // Enter on the untouched hex box accepts its initial colour #00E5FF as the fill.
        UiTests.Press(window, Avalonia.Input.Key.Enter);
        UiTests.Click(window, "OK");

        var style = ws.Cell("A1").Style;
        // The "Zahl" preset shows 1234.5 with a German thousands point and two decimals.
        Assert.Equal("1.234,50", view.Document.Sheets[0].GetVisual(1, 1).Text);
        Assert.Equal(XLAlignmentHorizontalValues.Right, style.Alignment.Horizontal);
        Assert.Equal(2, style.Alignment.Indent);
        Assert.Equal(-45, style.Alignment.TextRotation);
        Assert.True(style.Font.Bold);
        Assert.Equal(XLColor.FromArgb(0x00, 0xE5, 0xFF), style.Fill.BackgroundColor);
        // A single Undo after OK takes the bold back off.
        view.Document.Undo();
        Assert.False(ws.Cell("A1").Style.Font.Bold);
        window.Close();
    }

    [AvaloniaFact]
    public void Delete_key_and_clear_menu()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "1");
        UiTests.Type(window, "2");
        view.View.SelectRange(new CellRange(1, 1, 2, 1));
        UiTests.Press(window, Avalonia.Input.Key.B, RawInputModifiers.Control);
        // Delete empties the values but keeps the formats, so A1 stays bold until "Formate
        // löschen" clears the formats as well.
        UiTests.Press(window, Avalonia.Input.Key.Delete);
        Assert.True(ws.Cell("A1").Value.IsBlank);
        Assert.True(ws.Cell("A1").Style.Font.Bold);
        MenuEntry(window, "Inhalte/Formate löschen", "Formate löschen");
        Assert.False(ws.Cell("A2").Style.Font.Bold);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Grid_context_menu_pastes_values()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "4");
        UiTests.Type(window, "=A1*2");
        var items = new List<MenuItem>();
        // The using var keeps the LoadedEvent handler for the whole test, so every MenuItem that
        // loads is recorded. Context clears the list before each right click, so only the items of
        // the menu just opened are searched.
        using var loaded = Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => items.Add(m));
        void Context(int row, int col, string entry)
        {
            items.Clear();
            ClickCell(window, view, row, col, MouseButton.Right);
            var item = items.First(m => (string?)m.Header == entry);
            var menu = TopLevel.GetTopLevel(item)!;
            // The context menu opens in its own TopLevel, so the item's centre is translated into
            // that top level and the press is sent there rather than to the window.
            var p = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), menu)!.Value;
            menu.MouseDown(p, MouseButton.Left);
            menu.MouseUp(p, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }
        Context(2, 1, "Kopieren");
        await Settle();
        Context(2, 2, "Werte einfügen");
        await Settle();
        Assert.False(ws.Cell("B2").HasFormula);
        // B2 receives the value of A2, which is 4 * 2 = 8, without the formula.
        Assert.Equal(8, ws.Cell("B2").GetDouble());
        window.Close();
    }

    [AvaloniaFact]
    public void Fill_handle_continues_the_series_and_Ctrl_D_copies_down()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "5");
        UiTests.Type(window, "10");
        view.View.SelectRange(new CellRange(1, 1, 2, 1));
        // The press lands one pixel inside the bottom-right corner of the selection A1:A2, where
        // the fill handle sits. Dragging to A4 continues the series 5, 10 with a step of 5, giving
        // 15 in A3 and 20 in A4.
        var corner = CellRect(window, view, 2, 1).BottomRight - new Vector(1, 1);
        var target = CellRect(window, view, 4, 1).Center;
        window.MouseDown(corner, MouseButton.Left);
        window.MouseMove(target, RawInputModifiers.LeftMouseButton);
        window.MouseUp(target, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(20, ws.Cell("A4").GetDouble());

        view.View.SelectCell(1, 2);
        UiTests.Type(window, "=A1*2");
        view.View.SelectRange(new CellRange(1, 2, 4, 2));
        // Ctrl+D copies the top cell B1 down through B1:B4. Its relative reference shifts three
        // rows, so =A1*2 becomes A4*2 in B4.
        UiTests.Press(window, Avalonia.Input.Key.D, RawInputModifiers.Control);
        Assert.Equal("A4*2", ws.Cell("B4").FormulaA1);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Undo_and_paste_buttons_give_the_keyboard_back_to_the_grid()
    {
        var (window, view) = UiTests.Start();
        var ws = view.Document!.Sheets[0].Worksheet;
        UiTests.Type(window, "a");
        UiTests.Type(window, "b");
        // The undo button's tooltip names the last step ("Eingabe in A2"), so it is found only
        // while that step is on top of the history.
        ClickOn(window, UiTests.ToolByTip(window, "Rückgängig: Eingabe in A2 (Strg+Z)"));
        Assert.True(ws.Cell("A2").Value.IsBlank);
        Assert.Same(view.View, Focused(window));
        // Ctrl+Y reaches the grid only because focus went back to it after the button click, and
        // it redoes the input in A2.
        UiTests.Press(window, Avalonia.Input.Key.Y, RawInputModifiers.Control);
        Assert.Equal("b", ws.Cell("A2").GetText());

        // The active cell A2, holding "b", is copied and then pasted into C1 with the ribbon's
        // paste button.
        UiTests.Press(window, Avalonia.Input.Key.C, RawInputModifiers.Control);
        await Settle();
        view.View.SelectCell(1, 3);
        ClickOn(window, UiTests.ToolByTip(window, "Einfügen (Strg+V)"));
        await Settle();
        Assert.Equal("b", ws.Cell("C1").GetText());
        Assert.Same(view.View, Focused(window));
        window.Close();
    }
}

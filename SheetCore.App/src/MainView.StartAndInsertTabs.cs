/*
 * Builds the controls of two spreadsheet ribbon tabs from buttons, toggles, drop-down menus and,
 * outside compact mode, input boxes. Each group is made with Strip, and the groups are passed to
 * Ribbon, whose result each builder returns. The start tab also assigns the view's shared control
 * fields: format painter, font boxes, style toggles, colour bars, alignment toggles and number
 * format box. In compact mode the font and number format boxes are set to null and replaced by a
 * dialog button and a preset menu. Handlers such as ApplyStyle, PasteAsync or InsertAggregate do
 * the work when a control is used.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Peldevio.Ui;
using Material.Icons;
using Material.Icons.Avalonia;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Each call creates new controls and overwrites every control field it assigns, so code
    /// holding older references would point at controls that are no longer in the returned ribbon.
    /// </summary>
    private Control BuildStartTab()
    {
        // Zwischenablage
        var paste = new Button { Content = UiKit.IconLabel(MaterialIconKind.ContentPaste, _compact ? null : "Einfügen"), Classes = { "tool" } };
        ToolTip.SetTip(paste, "Einfügen (Strg+V)");
        // A plain click always pastes everything; the chevron menu next to it picks one of the
        // other paste modes.
        paste.Click += (_, _) => PasteAsync(Core.PasteMode.All);
        // A null label keeps this menu button icon-only in both modes.
        var pasteMenu = Menu(MaterialIconKind.ChevronDown, "Inhalte einfügen", null,
            ("Alles einfügen", () => PasteAsync(Core.PasteMode.All)),
            ("Nur Werte", () => PasteAsync(Core.PasteMode.Values)),
            ("Nur Formeln", () => PasteAsync(Core.PasteMode.Formulas)),
            ("Nur Formate", () => PasteAsync(Core.PasteMode.Formats)),
            ("Transponieren", () => PasteAsync(Core.PasteMode.Transpose)));

        // The toggle is kept in a field rather than a local so code outside this builder can reach
        // it.
        FormatPainterButton = UiKit.Toggle(MaterialIconKind.FormatPaint, "Format übertragen (zweimal tippen: mehrfach)", OnFormatPainter);
        var clipboard = Strip(
            paste,
            pasteMenu,
            UiKit.Tool(MaterialIconKind.ContentCut, "Ausschneiden (Strg+X)", () => CopyOrCutAsync(cut: true)),
            UiKit.Tool(MaterialIconKind.ContentCopy, "Kopieren (Strg+C)", () => CopyOrCutAsync(cut: false)),
            FormatPainterButton);

        // Schrift (im kompakten Modus dialogbasiert – der Ribbon bleibt schlank)
        var font = Strip();
        if (!_compact)
        {
            // With the Contains filter and a minimum prefix of one character, suggestions appear
            // after a single keystroke and match anywhere in a name, so typing "ria" offers
            // "Arial".
            FontFamilyBox = new AutoCompleteBox { Width = 150, FilterMode = AutoCompleteFilterMode.Contains, MinimumPrefixLength = 1, VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(FontFamilyBox, "Schriftart");
            try
            {
                // Calibri is appended so it is offered even when the system lacks it, and Distinct
                // drops it again when the system already lists it; the names are then sorted
                // alphabetically.
                FontFamilyBox.ItemsSource = Avalonia.Media.FontManager.Current.SystemFonts
                    .Select(f => f.Name).Append("Calibri").Distinct().OrderBy(s => s).ToList();
            }
            catch
            {
                // If reading the system fonts throws, the box falls back to this fixed list
                // instead of staying empty.
                FontFamilyBox.ItemsSource = new[] { "Calibri", "Arial", "Times New Roman" };
            }
            FontFamilyBox.KeyDown += (_, e) =>
            {
                // Only Enter is handled here; other keys go on to the box's own filtering.
                if (e.Key != Key.Enter) return;
                // A name typed by hand is applied even if it is not in the list, while a blank or
                // whitespace-only entry trims to empty and is skipped, though the Enter key is
                // still marked handled.
                var name = (FontFamilyBox.Text ?? "").Trim();
                if (name.Length > 0) ApplyStyle(s => s.Font.FontName = name, "Schriftart");
                e.Handled = true;
            };
            // Posted: a click in the list closes it before the box takes the clicked name as SelectedItem.
            FontFamilyBox.DropDownClosed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The _updatingUi check stops selections set by code from writing a style back,
                // and comparing with the current FontName skips re-applying an unchanged font;
                // when CurrentFormat() returns null the comparison is true and the font is
                // applied.
                if (!_updatingUi && FontFamilyBox.SelectedItem is string name && name != CurrentFormat()?.FontName)
                {
                    ApplyStyle(s => s.Font.FontName = name, "Schriftart");
                    // The box takes the focus back once its list has closed, so the grid gets it
                    // afterwards.
                    if (!_mobile) Avalonia.Threading.Dispatcher.UIThread.Post(() => GridView.Focus());
                }
            });
            // Sizes are rendered with the current culture, so a step of 10.5 appears as "10,5"
            // under a German culture; the handler below parses with the same culture, so the text
            // converts back to the same number.
            FontSizeBox = new ComboBox { Width = 76, ItemsSource = FontSteps.Select(s => s.ToString(System.Globalization.CultureInfo.CurrentCulture)).ToList(), VerticalAlignment = VerticalAlignment.Center };
            ToolTip.SetTip(FontSizeBox, "Schriftgrad");
            FontSizeBox.SelectionChanged += (_, _) =>
            {
                // A null or non-string selection and selections set while _updatingUi is true are
                // ignored.
                if (_updatingUi || FontSizeBox.SelectedItem is not string s) return;
                // Text that does not parse as a number is dropped without changing the cells.
                if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var size)) ApplyFontSize(size);
            };
            font.Spacing = 4;
            font.Children.Add(FontFamilyBox);
            font.Children.Add(FontSizeBox);
        }
        else
        {
            // In compact mode both fields hold null, so any code that reads FontFamilyBox or
            // FontSizeBox must check _compact first.
            FontFamilyBox = null;
            FontSizeBox = null;
            // The compact replacement opens the formatting dialog with 2, where the other entries
            // in this file that open it pass 0.
            font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFont, "Schrift …", () => FormatCellsAsync(2)));
        }
        // The grow and shrink buttons are added in both modes, after whichever font controls were
        // added above.
        font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFontSizeIncrease, "Schrift vergrößern", OnGrowFont));
        font.Children.Add(UiKit.Tool(MaterialIconKind.FormatFontSizeDecrease, "Schrift verkleinern", OnShrinkFont));

        BoldButton = UiKit.Toggle(MaterialIconKind.FormatBold, "Fett (Strg+B)", OnBold);
        ItalicButton = UiKit.Toggle(MaterialIconKind.FormatItalic, "Kursiv (Strg+I)", OnItalic);
        UnderlineButton = UiKit.Toggle(MaterialIconKind.FormatUnderline, "Unterstrichen (Strg+U)", OnUnderline);
        StrikeButton = UiKit.Toggle(MaterialIconKind.FormatStrikethrough, "Durchgestrichen (Strg+5)", OnStrike);
        // The main part of the split button reapplies the last used font colour, the other part
        // opens the picker, and the colour bar it creates is handed back through the out parameter
        // into FontColorBar.
        var fontColor = ColorSplit(MaterialIconKind.FormatColorText, "Schriftfarbe", () => ApplyFontColor(_lastFontColor), PickFontColor, out FontColorBar);
        var fill = ColorSplit(MaterialIconKind.FormatColorFill, "Füllfarbe", () => ApplyFill(_lastFillColor), PickFill, out FillColorBar);
        // This runs only after both FontColorBar and FillColorBar have been assigned by the two
        // calls above.
        UpdateColorBars();
        // The ("-", null) pairs carry no action and split the menu entries into groups.
        var borders = Menu(MaterialIconKind.BorderAll, "Rahmenlinien", null,
            ("Alle Rahmenlinien", () => SetBorders(Core.BorderPreset.All)),
            ("Rahmenlinien außen", () => SetBorders(Core.BorderPreset.Outside)),
            ("Dicke Rahmenlinie außen", () => SetBorders(Core.BorderPreset.ThickOutside)),
            ("Innere Linien", () => SetBorders(Core.BorderPreset.Inside)),
            ("-", null),
            ("Rahmenlinie oben", () => SetBorders(Core.BorderPreset.Top)),
            ("Rahmenlinie unten", () => SetBorders(Core.BorderPreset.Bottom)),
            ("Rahmenlinie links", () => SetBorders(Core.BorderPreset.Left)),
            ("Rahmenlinie rechts", () => SetBorders(Core.BorderPreset.Right)),
            ("Doppelte Rahmenlinie unten", () => SetBorders(Core.BorderPreset.DoubleBottom)),
            ("-", null),
            ("Kein Rahmen", () => SetBorders(Core.BorderPreset.None)));

        var text = Strip(BoldButton, ItalicButton, UnderlineButton, StrikeButton, fontColor, fill, borders);

        // Ausrichtung
        AlignLeftButton = UiKit.Toggle(MaterialIconKind.FormatAlignLeft, "Linksbündig", () => OnHAlign("Left"));
        AlignCenterButton = UiKit.Toggle(MaterialIconKind.FormatAlignCenter, "Zentriert", () => OnHAlign("Center"));
        AlignRightButton = UiKit.Toggle(MaterialIconKind.FormatAlignRight, "Rechtsbündig", () => OnHAlign("Right"));
        AlignTopButton = UiKit.Toggle(MaterialIconKind.FormatAlignTop, "Oben ausrichten", () => OnVAlign("Top"));
        AlignMiddleButton = UiKit.Toggle(MaterialIconKind.FormatAlignMiddle, "Mittig ausrichten", () => OnVAlign("Center"));
        AlignBottomButton = UiKit.Toggle(MaterialIconKind.FormatAlignBottom, "Unten ausrichten", () => OnVAlign("Bottom"));
        WrapButton = UiKit.Toggle(MaterialIconKind.Wrap, "Zeilenumbruch", OnWrap);
        var merge = Menu(MaterialIconKind.TableMergeCells, "Verbinden", null,
            ("Verbinden und zentrieren", () => MergeAsync(center: true)),
            ("Zellen verbinden", () => MergeAsync(center: false)),
            ("Zellverbund aufheben", OnUnmerge));
        var align = Strip(
            AlignLeftButton, AlignCenterButton, AlignRightButton, AlignTopButton, AlignMiddleButton, AlignBottomButton, WrapButton, merge,
            UiKit.Tool(MaterialIconKind.FormatIndentDecrease, "Einzug verkleinern", OnIndentDecrease),
            UiKit.Tool(MaterialIconKind.FormatIndentIncrease, "Einzug vergrößern", OnIndentIncrease));

        // Zahlen
        var number = Strip();
        if (!_compact)
        {
            // This box exists only in the expanded layout; the compact branch below offers the
            // same presets as a menu.
            NumberFormatBox = new ComboBox { Width = 150, VerticalAlignment = VerticalAlignment.Center };
            var fmts = Core.NumberFormats.Presets.ToList();
            // This extra last entry stands for the custom format. Its id -2 and empty format code
            // set it apart from the presets.
            fmts.Add(new Core.NumberFormatPreset("Benutzerdefiniert …", -2, ""));
            // The list holds every preset from Core.NumberFormats.Presets plus the custom entry as
            // its last item.
            NumberFormatBox.ItemsSource = fmts;
            ToolTip.SetTip(NumberFormatBox, "Zahlenformat");
            NumberFormatBox.SelectionChanged += (_, _) => OnNumberFormatChanged();
            number.Spacing = 2;
            number.Children.Add(NumberFormatBox);
        }
        else
        {
            NumberFormatBox = null;
            // Each entry pairs a label with an optional action, the shape the Menu helper
            // receives.
            var numberMenu = new System.Collections.Generic.List<(string, Action?)>();
            foreach (var fmt in Core.NumberFormats.Presets)
            {
                // The foreach variable is fresh in each iteration, so every lambda applies its own
                // preset rather than the last one.
                numberMenu.Add((fmt.Name, () => ApplyPreset(fmt)));
            }
            numberMenu.Add(("-", null));
            // The custom entry opens the formatting dialog with 0, the same call used by the
            // "Zellen formatieren" menu entry.
            numberMenu.Add(("Benutzerdefiniert …", () => FormatCellsAsync(0)));
            number.Children.Add(Menu(MaterialIconKind.Numeric, "Zahlenformat", null, numberMenu.ToArray()));
        }
        // Currency writes a literal format code with thousands grouping, two decimals and a euro
        // sign, while percent and thousands grouping below set a numeric format id instead.
        number.Children.Add(UiKit.Tool(MaterialIconKind.CurrencyUsd, "Währung", () => ApplyStyle(s => s.NumberFormat.Format = "#,##0.00 \"€\"", "Währung")));
        number.Children.Add(UiKit.Tool(MaterialIconKind.Percent, "Prozent", () => ApplyStyle(s => s.NumberFormat.NumberFormatId = 9, "Prozent")));
        // This tool shows the text "000" in 12-point semibold instead of an icon.
        number.Children.Add(UiKit.TextTool("000", "1000er-Trennzeichen", () => ApplyStyle(s => s.NumberFormat.NumberFormatId = 4, "1000er-Trennzeichen"), 12, FontWeight.SemiBold));
        // ChangeDecimals receives +1 here and -1 on the next button, so both buttons share one
        // handler.
        number.Children.Add(UiKit.Tool(MaterialIconKind.DecimalIncrease, "Dezimalstelle hinzufügen", () => ChangeDecimals(1)));
        number.Children.Add(UiKit.Tool(MaterialIconKind.DecimalDecrease, "Dezimalstelle entfernen", () => ChangeDecimals(-1)));

        // Each menu shows its label next to the icon only when the ribbon is not compact.
        var structure = Strip(
            Menu(MaterialIconKind.TablePlus, "Einfügen", _compact ? null : "Einfügen",
                ("Zeilen oberhalb einfügen", OnInsertRows),
                ("Spalten links einfügen", OnInsertColumns),
                ("-", null),
                ("Blatt einfügen", OnAddSheet)),
            Menu(MaterialIconKind.TableRemove, "Löschen", _compact ? null : "Löschen",
                ("Zeilen löschen", OnDeleteRows),
                ("Spalten löschen", OnDeleteColumns),
                ("-", null),
                ("Blatt löschen …", () => { if (GridView.Sheet is not null) DeleteSheetAsync(GridView.Sheet); })),
            Menu(MaterialIconKind.TableCog, "Format", _compact ? null : "Format",
                ("Zellen formatieren … (Strg+1)", () => FormatCellsAsync(0)),
                ("-", null),
                ("Zeilenhöhe …", () => OnRowHeightAsync()),
                ("Zeilenhöhe automatisch anpassen", OnAutoFitRows),
                ("Spaltenbreite …", () => OnColumnWidthAsync()),
                ("Spaltenbreite automatisch anpassen", OnAutoFitColumns),
                ("-", null),
                ("Zeilen ausblenden", OnHideRows),
                ("Zeilen einblenden", OnUnhideRows),
                ("Spalten ausblenden", OnHideColumns),
                ("Spalten einblenden", OnUnhideColumns)));

        // Aggregates are passed by their function names, independent of the German menu labels.
        var tools = Strip(
            Menu(MaterialIconKind.Sigma, "AutoSumme (Alt+=)", null,
                ("Summe", () => InsertAggregate("SUM")),
                ("Mittelwert", () => InsertAggregate("AVERAGE")),
                ("Anzahl", () => InsertAggregate("COUNT")),
                ("Maximum", () => InsertAggregate("MAX")),
                ("Minimum", () => InsertAggregate("MIN"))),
            Menu(MaterialIconKind.ArrowDownBold, "Ausfüllen", null,
                ("Nach unten (Strg+D)", OnFillDown),
                ("Nach rechts (Strg+R)", OnFillRight)),
            Menu(MaterialIconKind.Eraser, "Inhalte/Formate löschen", null,
                ("Alles löschen", () => OnClear(Core.ClearMode.All)),
                ("Formate löschen", () => OnClear(Core.ClearMode.Formats)),
                ("Inhalte löschen (Entf)", () => OnClear(Core.ClearMode.Contents)),
                ("Kommentare löschen", () => OnClear(Core.ClearMode.Comments))),
            Menu(MaterialIconKind.SortAlphabeticalAscending, "Sortieren", null,
                ("Aufsteigend sortieren (A → Z)", () => Sort(true)),
                ("Absteigend sortieren (Z → A)", () => Sort(false))),
            Menu(MaterialIconKind.Magnify, "Suchen", null,
                ("Suchen … (Strg+F)", () => ShowFind(false)),
                ("Ersetzen … (Strg+H)", () => ShowFind(true)),
                ("Gehe zu … (Strg+G)", OnGoTo)));

        return Ribbon(clipboard, font, text, align, number, structure, tools);
    }

    /// <summary>
    /// Unlike the start tab, this builder assigns no fields; it only returns new controls wired to
    /// the shared handlers.
    /// </summary>
    private Control BuildInsertTab()
    {
        // When expanded, each tool gets the short caption passed as its last argument; in compact
        // mode that argument is null and the tools show only their icons.
        var expanded = !_compact;
        var functions = Strip(
            UiKit.Tool(MaterialIconKind.Function, "Formel beginnen", OnInsertFunction, expanded ? "Funktion" : null),
            UiKit.Tool(MaterialIconKind.Sigma, "AutoSumme (Alt+=)", () => InsertAggregate("SUM"), expanded ? "Summe" : null),
            Menu(MaterialIconKind.FunctionVariant, "Weitere Funktionen", expanded ? "Weitere" : null,
                ("Mittelwert", () => InsertAggregate("AVERAGE")),
                ("Anzahl", () => InsertAggregate("COUNT")),
                ("Maximum", () => InsertAggregate("MAX")),
                ("Minimum", () => InsertAggregate("MIN"))));

        var dates = Strip(
            UiKit.Tool(MaterialIconKind.CalendarToday, "Aktuelles Datum (Strg+.)", () => InsertNow(false), expanded ? "Datum" : null),
            UiKit.Tool(MaterialIconKind.ClockOutline, "Aktuelle Uhrzeit (Strg+Umschalt+.)", () => InsertNow(true), expanded ? "Uhrzeit" : null));

        var notes = Strip(
            UiKit.Tool(MaterialIconKind.CommentPlusOutline, "Kommentar einfügen/bearbeiten (Umschalt+F2)", () => OnEditCommentAsync(), expanded ? "Kommentar" : null),
            UiKit.Tool(MaterialIconKind.CommentRemoveOutline, "Kommentar löschen", OnDeleteComment));

        // Zeilen, Spalten, Blatt
        var structure = Strip(
            UiKit.Tool(MaterialIconKind.TableRowPlusBefore, "Zeilen oberhalb einfügen (Strg++)", OnInsertRows, expanded ? "Zeilen" : null),
            UiKit.Tool(MaterialIconKind.TableColumnPlusBefore, "Spalten links einfügen", OnInsertColumns, expanded ? "Spalten" : null),
            UiKit.Tool(MaterialIconKind.TablePlus, "Neues Tabellenblatt (Umschalt+F11)", OnAddSheet, expanded ? "Blatt" : null));

        // The four groups are passed to Ribbon in the order they were built.
        return Ribbon(functions, dates, notes, structure);
    }
}

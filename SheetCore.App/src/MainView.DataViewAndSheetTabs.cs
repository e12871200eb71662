using System;
using Material.Icons;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ClosedXML.Excel;
using SheetCore.App.Controls;
using SheetCore.App.Dialogs;
using Peldevio.Ui;
using SheetCore.Core;

namespace SheetCore.App;

/// <summary>
/// Band-Tabs „Daten“ und „Ansicht“, Format-Anzeige der aktiven Zelle und die Blatt-Reiter.
/// </summary>
public sealed partial class MainView
{
    #region Band-Tabs: Daten & Ansicht

    /// <summary>Band „Daten": Sortieren, Ausfüllen, Neuberechnen, CSV und Suchen.</summary>
    private Control BuildDataTab()
    {
        // In compact mode the tools get no text label and show only icon and tooltip.
        bool expanded = !_compact;

        StackPanel sort = Strip(
            UiKit.Tool(MaterialIconKind.SortAscending, "Aufsteigend sortieren (nach aktiver Spalte)", () => Sort(true),
                expanded ? "A → Z" : null),
            UiKit.Tool(MaterialIconKind.SortDescending, "Absteigend sortieren (nach aktiver Spalte)", () => Sort(false),
                expanded ? "Z → A" : null));

        StackPanel fill = Strip(
            UiKit.Tool(MaterialIconKind.ArrowDownBold, "Nach unten ausfüllen (Strg+D)", OnFillDown, expanded ? "Unten" : null),
            UiKit.Tool(MaterialIconKind.ArrowRightBold, "Nach rechts ausfüllen (Strg+R)", OnFillRight, expanded ? "Rechts" : null));

        StackPanel recalc = Strip(
            UiKit.Tool(MaterialIconKind.Refresh, "Alle Formeln neu berechnen (F9)", OnRecalculate, expanded ? "Neu berechnen" : null));

        StackPanel csv = Strip(
            UiKit.Tool(MaterialIconKind.FileDelimited, "CSV-Datei als neue Mappe öffnen",
                () => OpenAsync(csvOnly: true), expanded ? "CSV öffnen" : null),
            UiKit.Tool(MaterialIconKind.FileExport, "Aktuelles Blatt als CSV speichern",
                () => ExportCsvAsync(), expanded ? "Als CSV" : null));

        StackPanel find = Strip(
            UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", () => ShowFind(false), expanded ? "Suchen" : null),
            UiKit.Tool(MaterialIconKind.FindReplace, "Ersetzen (Strg+H)", () => ShowFind(true), expanded ? "Ersetzen" : null),
            UiKit.Tool(MaterialIconKind.MapSearchOutline, "Gehe zu (Strg+G)", OnGoTo, expanded ? "Gehe zu" : null));

        return Ribbon(sort, fill, recalc, csv, find);
    }

    /// <summary>Band „Ansicht": Fixieren, Gitternetzlinien, Zoom, Raster, Design und Formelsprache.</summary>
    private Control BuildViewTab()
    {
        bool expanded = !_compact;

        var freeze = Menu(MaterialIconKind.PinOutline, "Fenster fixieren", expanded ? "Fixieren" : null,
            ("An aktiver Zelle fixieren", OnFreezeAtSelection),
            ("Oberste Zeile fixieren", OnFreezeTopRow),
            ("Erste Spalte fixieren", OnFreezeFirstColumn),
            ("-", null),
            ("Fixierung aufheben", OnUnfreeze));

        GridLinesToggle = UiKit.Toggle(MaterialIconKind.BorderAll, "Gitternetzlinien", OnToggleGridLines, expanded ? "Gitter" : null);
        ShowFormulasToggle = UiKit.Toggle(MaterialIconKind.FunctionVariant, "Formeln statt Ergebnisse anzeigen (Strg+#)", OnToggleShowFormulas, expanded ? "Formeln" : null);

        StackPanel grid = Strip(freeze, GridLinesToggle, ShowFormulasToggle);

        // Each step changes zoom by 0.1, e.g. 1.0 to 1.1. The middle button resets it to 1.0.
        StackPanel zoom = Strip(
            UiKit.Tool(MaterialIconKind.Minus, "Verkleinern", () => GridView.SetZoom(GridView.Zoom - 0.1)),
            UiKit.TextTool("100 %", "Zoom 100 %", () => GridView.SetZoom(1.0), 13),
            UiKit.Tool(MaterialIconKind.Plus, "Vergrößern", () => GridView.SetZoom(GridView.Zoom + 0.1)));

        GridDarkToggle = UiKit.Toggle(MaterialIconKind.GridLarge, "Dunkles Raster", () => SetGridTheme(false), expanded ? "Raster dunkel" : null);
        GridPaperToggle = UiKit.Toggle(MaterialIconKind.GridOff, "Helles Raster (wie Papier)", () => SetGridTheme(true), expanded ? "Raster hell" : null);
        StackPanel grids = Strip(GridDarkToggle, GridPaperToggle);

        // UI-Design umschalten: Neon oder schlichter Dark Mode.
        UiNeonToggle = UiKit.Toggle(MaterialIconKind.LightbulbOn, "Neon-Design", () => SwitchUiTheme("Neon"), expanded ? "Neon" : null);
        UiDarkToggle = UiKit.Toggle(MaterialIconKind.WeatherNight, "Schlichter Dark Mode", () => SwitchUiTheme("Dark"), expanded ? "Dark" : null);
        StackPanel theme = Strip(UiNeonToggle, UiDarkToggle);

        // Formelsprache: Deutsch oder Englisch.
        LangDeToggle = UiKit.Toggle(MaterialIconKind.Translate, "Formeln auf Deutsch (SUMME; 1,5)",
            () => SetFormulaLanguage(true), "DE");
        LangEnToggle = UiKit.Toggle(MaterialIconKind.Translate, "Formeln auf Englisch (SUM, 1.5)",
            () => SetFormulaLanguage(false), "EN");
        StackPanel lang = Strip(LangDeToggle, LangEnToggle);

        return Ribbon(grid, zoom, grids, theme, lang);
    }

    /// <summary>
    /// Bringt die Häkchen im Band „Ansicht" in Einklang mit den aktuellen Einstellungen.
    /// </summary>
    private void UpdateViewToggles()
    {
        if (GridLinesToggle is not null) GridLinesToggle.IsChecked = GridView.GridLinesVisible;
        if (ShowFormulasToggle is not null) ShowFormulasToggle.IsChecked = GridView.ShowFormulas;
        bool paper = GridView.Scheme == GridTheme.Paper;
        // The two grid toggles are set as opposites, so exactly one of them shows as checked.
        if (GridDarkToggle is not null) GridDarkToggle.IsChecked = !paper;
        if (GridPaperToggle is not null) GridPaperToggle.IsChecked = paper;

        // Genau einer der beiden UI-Theme-Schalter ist als gedrückt markiert.
        if (UiNeonToggle is not null) UiNeonToggle.IsChecked = !Palette.IsDark;
        if (UiDarkToggle is not null) UiDarkToggle.IsChecked = Palette.IsDark;

        bool de = _doc?.Language != FormulaLanguage.English; // null (kein Dokument) fällt aufs Deutsche zurück
        if (LangDeToggle is not null) LangDeToggle.IsChecked = de;
        if (LangEnToggle is not null) LangEnToggle.IsChecked = !de;
    }
    #endregion

    #region Schriftart-Leiste: Format der aktiven Zelle anzeigen

    /// <summary>Format der aktiven Zelle oder null, wenn kein Blatt offen ist oder das Lesen scheitert.</summary>
    private CellFormat? CurrentFormat()
    {
        if (_doc is null || GridView.Sheet is null) return null;
        // Any exception while reading counts as "no format" instead of reaching the UI.
        try { return _doc.GetFormat(GridView.Sheet, GridView.ActiveCell.Row, GridView.ActiveCell.Col); }
        catch { return null; }
    }

    /// <summary>
    /// Spiegelt das Format der aktiven Zelle (<see cref="CurrentFormat"/>) in Schriftarten-Leiste,
    /// Zahlenformat-Combo und Ausrichtung.
    /// </summary>
    private void UpdateFormatUi()
    {
        CellFormat? f = CurrentFormat();
        // When no format can be read, the toolbar keeps showing the values of the previously
        // active cell.
        if (f is null) return;

        // Reset in finally, so the flag never stays set when reading or assigning a value throws.
        _updatingUi = true;
        try
        {
            // Skipped while the box has keyboard focus, so the text the user is typing is not
            // overwritten.
            if (FontFamilyBox is not null && !FontFamilyBox.IsKeyboardFocusWithin) FontFamilyBox.Text = f.FontName;
            if (FontSizeBox is not null)
            {
                // Formatted with the current culture to match the list entries, e.g. 10.5 becomes
                // "10,5" under a German culture. A size not in the list leaves no selection and
                // shows only as the placeholder.
                string size = f.FontSize.ToString(System.Globalization.CultureInfo.CurrentCulture);
                FontSizeBox.SelectedItem = FontSizeBox.ItemsSource is IEnumerable<string> sizes
                    ? sizes.FirstOrDefault(s => s == size) : null;
                FontSizeBox.PlaceholderText = size;
            }
            if (BoldButton is not null) BoldButton.IsChecked = f.Bold;
            if (ItalicButton is not null) ItalicButton.IsChecked = f.Italic;
            if (UnderlineButton is not null) UnderlineButton.IsChecked = f.Underline != XLFontUnderlineValues.None;
            if (StrikeButton is not null) StrikeButton.IsChecked = f.Strikethrough;
            if (WrapButton is not null) WrapButton.IsChecked = f.WrapText;

            if (AlignLeftButton is not null) AlignLeftButton.IsChecked = f.Horizontal == XLAlignmentHorizontalValues.Left;
            // CenterContinuous also lights the centre button.
            if (AlignCenterButton is not null) AlignCenterButton.IsChecked = f.Horizontal is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous;
            if (AlignRightButton is not null) AlignRightButton.IsChecked = f.Horizontal == XLAlignmentHorizontalValues.Right;
            if (AlignTopButton is not null) AlignTopButton.IsChecked = f.Vertical == XLAlignmentVerticalValues.Top;
            if (AlignMiddleButton is not null) AlignMiddleButton.IsChecked = f.Vertical == XLAlignmentVerticalValues.Center;
            if (AlignBottomButton is not null) AlignBottomButton.IsChecked = f.Vertical == XLAlignmentVerticalValues.Bottom;

            if (NumberFormatBox is not null)
            {
                string code = f.EffectiveNumberFormat;
                NumberFormatPreset? match = null;
                foreach (object? entry in NumberFormatBox.Items)
                {
                    // Entries with Id -2 never count as a match.
                    if (entry is not NumberFormatPreset preset || preset.Id == -2) continue;
                    // Presets with a code match the cell's own format string. Presets without one
                    // match by built-in id, and only when the cell has no format string of its
                    // own.
                    bool same = preset.Code.Length > 0
                        ? preset.Code == f.NumberFormat
                        : string.IsNullOrEmpty(f.NumberFormat) && preset.Id == f.NumberFormatId;
                    if (same) { match = preset; break; }
                }
                NumberFormatBox.SelectedItem = match;
                // Without a matching preset, the placeholder shows the effective code, or
                // "Standard" for the general format.
                NumberFormatBox.PlaceholderText = match is not null ? null
                    : NumberFormats.IsGeneral(code) ? "Standard" : code;
                ToolTip.SetTip(NumberFormatBox, $"Zahlenformat: {(NumberFormats.IsGeneral(code) ? "Standard" : code)}");
            }

            UpdateFormatPainterUi();
        }
        finally { _updatingUi = false; }
    }

    /// <summary>Aktualisiert die „Farbbalken" unter den Schaltflächen für Füllfarbe und Schriftfarbe.</summary>
    private void UpdateColorBars()
    {
        if (FillColorBar is not null) FillColorBar.Background = new SolidColorBrush(_lastFillColor);
        if (FontColorBar is not null)
        {
            // Without an explicit font colour, the bar binds to the theme resource "Text" and so
            // follows theme switches.
            if (_lastFontColor is { } fc) FontColorBar.Background = new SolidColorBrush(fc);
            else FontColorBar.Bind(Border.BackgroundProperty, FontColorBar.GetResourceObservable("Text"));
        }
    }
    #endregion

    #region Blatt-Umschalter (RadioButton-Tabs, echte Mappenblätter)

    /// <summary>
    /// Baut je sichtbarem Blatt einen RadioButton-Tab, gruppiert unter „SheetTabs". Doppelklick benennt um,
    /// Rechtsklick oder langes Drücken öffnet das Kontextmenü.
    /// </summary>
    private void RebuildSheetTabs()
    {
        // Cleared before the null check, so with no document the tab bar ends up empty.
        SheetTabsPanel.Children.Clear();
        if (_doc is null) return;
        // A sheet that leaves the workbook (undoing its insertion or duplication) leaves the grid
        // too, before its worksheet is deleted; the first visible sheet takes its place.
        if (GridView.Sheet is { } shown && !_doc.Sheets.Contains(shown))
            GridView.Sheet = _doc.Sheets.FirstOrDefault(s => !s.IsHidden);

        foreach (SheetModel sheet in _doc.Sheets)
        {
            if (sheet.IsHidden) continue; // ausgeblendete Blätter erscheinen erst nach „Einblenden"

            var tab = new RadioButton
            {
                Content = sheet.Name,
                GroupName = "SheetTabs",
                IsChecked = sheet == GridView.Sheet
            };
            tab.Classes.Add("sheet");
            ToolTip.SetTip(tab, _mobile
                ? null
                : $"{sheet.Name} – Doppelklick zum Umbenennen, Rechtsklick für weitere Optionen");

            // Blattfarbe: der Tab trägt den Pinsel als Hintergrund.
            if (sheet.TabColor is { } tabArgb)
                tab.Background = new SolidColorBrush(Color.FromRgb(
                    (byte)(tabArgb >> 16), (byte)(tabArgb >> 8), (byte)tabArgb));

            SheetModel captured = sheet;
            // Nur wechseln, wenn der Tab gedrückt wurde und nicht schon das aktive Blatt zeigt.
            tab.IsCheckedChanged += (_, _) =>
            {
                // SwitchToSheet sets GridView.Sheet before it re-checks the tabs. So when the
                // check comes from code, this handler finds the sheet already active and does not
                // switch a second time.
                if (tab.IsChecked == true && GridView.Sheet != captured) SwitchToSheet(captured);
            };
            tab.DoubleTapped += (_, e) =>
            {
                // The dialog is started without awaiting it. Handled keeps the double tap from
                // travelling further up.
                _ = RenameSheetAsync(captured);
                e.Handled = true;
            };
            tab.ContextRequested += (_, e) =>
            {
                // The menu's actions refer to captured, so the grid is brought to that sheet first
                // and the user sees the sheet they act on.
                if (GridView.Sheet != captured) SwitchToSheet(captured);
                BuildSheetMenu(captured).ShowAt(tab);
                e.Handled = true;
            };

            // Langes Drücken (nicht mit der Maus): öffnet das Tab-Menü unter dem Reiter, genau wie ein Rechtsklick.
            InputElement.SetIsHoldWithMouseEnabled(tab, false);
            // Hold with the mouse is switched off above, so only touch and pen reach this handler.
            // The mouse opens the same menu through ContextRequested.
            tab.Holding += (_, e) =>
            {
                // Holding is raised again when the press ends or is cancelled. Reacting only to
                // Started opens the menu once, while the finger is still down.
                if (e.HoldingState != HoldingState.Started) return;
                if (GridView.Sheet != captured) SwitchToSheet(captured);
                BuildSheetMenu(captured).ShowAt(tab);
                e.Handled = true;
            };

            SheetTabsPanel.Children.Add(tab);
        }
    }

    /// <summary>Schaltet das Gitter auf ein anderes Blatt und zieht Reiter-Häkchen und Anzeige nach.</summary>
    private void SwitchToSheet(SheetModel sheet)
    {
        // If the edit cannot be committed, the clicked radio tab is already checked. Rebuilding
        // the tabs re-checks the tab of the sheet that stays active.
        if (_doc is null) return;
        // Lässt sich die laufende Bearbeitung nicht übernehmen, bleibt das bisherige Blatt aktiv.
        if (GridView.IsEditing && !GridView.CommitEdit()) { RebuildSheetTabs(); return; }

        // Must stay ahead of the loop below. The IsCheckedChanged handlers compare against
        // GridView.Sheet, and they would call back into this method if it were still the old
        // sheet.
        GridView.Sheet = sheet;
        foreach (RadioButton child in SheetTabsPanel.Children.OfType<RadioButton>())
        {
            // Tabs are matched by their Content, which RebuildSheetTabs sets to the sheet name.
            // This holds only while sheet names are unique.
            bool isActive = (string?)child.Content == sheet.Name;
            if (child.IsChecked != isActive) child.IsChecked = isActive;
            if (isActive) child.BringIntoView();
        }
        OnSelectionChanged();
        UpdateZoomUi();
        // Tastaturfokus zurück ins Gitter (nicht auf Mobilgeräten).
        if (!_mobile) GridView.Focus();
    }

    /// <summary>Kontextmenü eines Reiters (Rechtsklick oder langes Drücken): Einfügen, Umbenennen, Duplizieren, Löschen, Verschieben, Farbe, Aus- und Einblenden.</summary>
    private MenuFlyout BuildSheetMenu(SheetModel sheet)
    {
        var menu = new MenuFlyout();
        // Captured once, so every item acts on the workbook this menu was built for, even if _doc
        // changes while the menu is open.
        WorkbookDocument? doc = _doc;

        void Item(string header, Action action, MaterialIconKind? icon, bool enabled = true)
        {
            var entry = new MenuItem { Header = header, IsEnabled = enabled };
            if (icon is { } kind) entry.Icon = UiKit.Icon(kind);
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }

        // Inserts at the sheet's own index, i.e. in front of it. OnAddSheet inserts behind the
        // active sheet instead.
        Item("Einfügen", () => AddSheet(doc!.Sheets.IndexOf(sheet)), MaterialIconKind.PlusBoxOutline);
        Item("Umbenennen …", () => _ = RenameSheetAsync(sheet), MaterialIconKind.RenameBox);
        Item("Duplizieren", () => Run(() => doc!.CopySheet(sheet)), MaterialIconKind.ContentDuplicate);
        Item("Löschen …", () => _ = DeleteSheetAsync(sheet), MaterialIconKind.TrashCanOutline, doc!.CanDeleteSheet(sheet));
        menu.Items.Add(new Separator());

        // Index in the full list, hidden sheets counted, taken when the menu is built. The move
        // entries are enabled only while index ± 1 stays within 0 … Count - 1.
        int index = doc!.Sheets.IndexOf(sheet);
        Item("Nach links verschieben", () => Run(() => doc!.MoveSheet(sheet, index - 1)),
            MaterialIconKind.ArrowLeft, index > 0);
        Item("Nach rechts verschieben", () => Run(() => doc!.MoveSheet(sheet, index + 1)),
            MaterialIconKind.ArrowRight, index < doc.Sheets.Count - 1);
        menu.Items.Add(new Separator());

        var color = new MenuItem { Header = "Registerfarbe", Icon = UiKit.Icon(MaterialIconKind.PaletteOutline) };
        // Vorgegebene Registerfarben (ARGB); „Keine Farbe" entfernt die Farbe.
        foreach (var (name, argb) in new (string, uint?)[]
        {
            ("Neon-Cyan", 0xFF00E5FFu), ("Violett", 0xFF7C4DFFu), ("Magenta", 0xFFFF2BD6u),
            ("Grün", 0xFF2BFFA3u), ("Gelb", 0xFFFFC24Du), ("Rot", 0xFFFF4D6Du),
            ("Blau", 0xFF4472C4u), ("Orange", 0xFFED7D31u), ("Keine Farbe", null)
        })
        {
            var item = new MenuItem { Header = name };
            // The top byte (alpha) is dropped and each cast keeps the low eight bits. For example,
            // 0xFF7C4DFF gives R 0x7C, G 0x4D, B 0xFF, and the swatch is always opaque.
            if (argb is { } c)
                item.Icon = new Border
                {
                    Width = 12,
                    Height = 12,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(
                        (byte)(c >> 16), (byte)(c >> 8), (byte)c))
                };
            item.Click += (_, _) => Run(() => doc!.SetSheetTabColor(sheet, argb));
            color.Items.Add(item);
        }
        menu.Items.Add(color);

        // Enabled only while more than one sheet is visible, so hiding never leaves the workbook
        // without a visible sheet.
        // The grid then moves to the next visible sheet, or to the last one when none follows.
        Item("Ausblenden", () => Run(() =>
        {
            doc!.SetSheetHidden(sheet, true);
            if (GridView.Sheet == sheet)
                SwitchToSheet(doc.Sheets.Skip(index + 1).FirstOrDefault(s => !s.IsHidden) ?? doc.Sheets.Last(s => !s.IsHidden));
        }), MaterialIconKind.EyeOffOutline, doc.Sheets.Count(s => !s.IsHidden) > 1);

        List<SheetModel> hidden = doc.Sheets.Where(s => s.IsHidden).ToList();
        if (hidden.Count > 0)
        {
            var show = new MenuItem { Header = "Einblenden", Icon = UiKit.Icon(MaterialIconKind.EyeOutline) };
            foreach (SheetModel h in hidden)
            {
                var item = new MenuItem { Header = h.Name };
                item.Click += (_, _) => Run(() => doc!.SetSheetHidden(h, false));
                show.Items.Add(item);
            }
            menu.Items.Add(show);
        }

        return menu;
    }

    /// <summary>Neues Blatt hinter dem aktuellen anlegen (wie in Excel) und sofort darauf wechseln.</summary>
    private void OnAddSheet()
    {
        if (_doc is null) return;
        // Example: an active sheet at index 2 gives position 3, directly behind it. Without an
        // active sheet the new one is appended at Count.
        int position = GridView.Sheet is not null ? _doc.Sheets.IndexOf(GridView.Sheet) + 1 : _doc.Sheets.Count;
        AddSheet(position);
    }

    /// <summary>Fügt ein Blatt an <paramref name="position"/> ein und scrollt die Reiterleiste zum Ende.</summary>
    private void AddSheet(int position)
    {
        if (_doc is null) return;
        // Lässt sich die laufende Bearbeitung nicht übernehmen, wird kein Blatt angelegt.
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        Run(() =>
        {
            SheetModel sheet = _doc.AddSheet(null, position);
            SwitchToSheet(sheet);
            // Reiterleiste ans Ende scrollen. Post statt synchron, damit vorher ein Layoutdurchlauf stattfindet.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                TabScroller.Offset = new Avalonia.Vector(TabScroller.Extent.Width, 0);
            }, Avalonia.Threading.DispatcherPriority.Background);
        });
    }

    /// <summary>Blatt umbenennen (einzeilige Dialog-Eingabe mit Namensvalidierung).</summary>
    private async Task RenameSheetAsync(SheetModel sheet)
    {
        if (_doc is null) return;
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        // Kept in a local so that validation and rename after the await use the workbook the
        // dialog was opened for.
        WorkbookDocument doc = _doc;
        string? name = await Dialogs.InputAsync("Blatt umbenennen", "Neuer Name für das Tabellenblatt:",
            sheet.Name, n => doc.ValidateSheetName(n.Trim(), sheet));
        if (name is null) return;
        // Trimmed the same way as in the validator, so the stored name is the one that passed
        // validation.
        Run(() => doc.RenameSheet(sheet, name.Trim()));
    }

    #endregion
    #region Blatt verschieben, hinzufügen, löschen

    /// <summary>Löscht ein Blatt nach Bestätigung; danach springt das Gitter auf das benachbarte sichtbare Blatt.</summary>
    private async Task DeleteSheetAsync(SheetModel sheet)
    {
        if (_doc is null) return;
        WorkbookDocument doc = _doc;
        // The menu's enabled state was computed when it was built. This checks again against the
        // workbook as it is now.
        if (!doc.CanDeleteSheet(sheet))
        {
            await ShowError("Eine Arbeitsmappe muss mindestens ein sichtbares Blatt enthalten.");
            return;
        }
        if (!await Confirm("Blatt löschen", $"Das Blatt „{sheet.Name}“ wird endgültig gelöscht. Dies kann nicht rückgängig gemacht werden.\n\nFortfahren?"))
            return;

        if (GridView.IsEditing) GridView.CancelEdit(); // sonst schreibt der Edit später in ein totes Blatt
        // Read before DeleteSheet, because afterwards IndexOf would return -1 for the removed
        // sheet. Only visible sheets count, as in the list the target is taken from.
        int index = doc.Sheets.Where(s => !s.IsHidden).ToList().IndexOf(sheet);
        // Kopierzustand hängt am Blatt: nach seinem Entfernen würde die nächste Einfügung ins Leere gehen –
        // die Kopie vorher verwerfen.
        if (_clipboard?.SourceSheet == sheet) { _clipboard = null; GridView.SetCopyMarquee(null, null); }
        Run(() =>
        {
            doc.DeleteSheet(sheet);
            List<SheetModel> visible = doc.Sheets.Where(s => !s.IsHidden).ToList();
            // index is the deleted sheet's position among the visible sheets. With
            // three visible sheets A, B, C, deleting B (index 1) leaves [A, C] and lands on C,
            // which moved into B's slot. Deleting C (index 2) gives Min(2, 1) = 1 and lands on B.
            // With no visible sheet left the index becomes -1, both lookups yield null and no
            // switch happens.
            SheetModel? target = visible.ElementAtOrDefault(Math.Min(index, visible.Count - 1)) ?? visible.FirstOrDefault();
            if (target is not null) SwitchToSheet(target);
        });
    }

    /// <summary>Geht ein sichtbares Blatt weiter (<paramref name="delta"/> = 1) oder zurück (<paramref name="delta"/> = -1), ohne über die Enden hinauszulaufen.</summary>
    private void StepSheet(int delta)
    {
        if (_doc is null || GridView.Sheet is null) return;
        List<SheetModel> visible = _doc.Sheets.Where(s => !s.IsHidden).ToList();
        int index = visible.IndexOf(GridView.Sheet);
        // Stops at both ends: on the first visible sheet, delta -1 clamps to 0, which equals
        // index, so nothing happens. If the active sheet is hidden, index is -1 and either
        // direction lands on the first visible sheet.
        int next = Math.Clamp(index + delta, 0, visible.Count - 1);
        if (next != index) SwitchToSheet(visible[next]);
    }
    #endregion
}

/*
 * Runs the spreadsheet commands behind menus, the context menu and keyboard shortcuts, and passes
 * each change to the document model. Most handlers first call Prepare to get the document and
 * sheet, and stop when it returns false. They then read the sheet selection or the active cell,
 * work out the target rows, columns or ranges, and make the change inside Run. OnGridContextMenu
 * builds a new flyout for each right-click based on what was hit. OnPreviewKeyDown routes key
 * presses in stages: the backstage view first, then global shortcuts, then grid commands only when
 * the grid or this view has focus and no cell is being edited. View toggles write to _settings,
 * call Save, then refresh the toggles through UpdateViewToggles.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    /// <summary>Spaltenbreite der (ggf. ganzen) Spaltenauswahl an den Inhalt anpassen.</summary>
    private void OnAutoFitColumns()
    {
        // Prepare supplies the document and sheet through out parameters; on false the command
        // does nothing.
        if (!Prepare(out var doc, out var sheet)) return;

        // The selection is read once here and used inside the Run lambda.
        SheetCore.Core.CellRange sel = sheet.Selection;
        Run(() =>
        {
            // With full rows selected, the end column becomes the right edge of the used area, or
            // column 1 when the sheet has no used bounds. Example: rows 3 to 5 selected and the
            // used area ending in column F gives an end column of 6.
            GridView.AutoFitColumns(sel.Col1, sel.IsFullRows ? (sheet.UsedBounds?.Col2 ?? 1) : sel.Col2);
        });
    }

    /// <summary>Zeilenhöhe der (ggf. ganzen) Zeilenauswahl an den Inhalt anpassen.</summary>
    private void OnAutoFitRows()
    {
        if (!Prepare(out var doc, out var sheet)) return;

        SheetCore.Core.CellRange sel = sheet.Selection;
        // With full columns selected, the end row is the last used row, or 1 when nothing is used.
        int r2 = sel.IsFullColumns ? (sheet.UsedBounds?.Row2 ?? 1) : sel.Row2;
        // At most 5000 rows past Row1 are fitted. Example: Row1 = 10 and r2 = 20000 fits rows 10
        // to 5010.
        Run(() => GridView.AutoFitRows(sel.Row1, Math.Min(r2, sel.Row1 + 5000)));
    }

    private void OnHideRows()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellRange sel = sheet.Selection;
        // A full-column selection covers every row, so hiding rows is ignored for it.
        if (sel.IsFullColumns) return;
        Run(() => doc.SetRowsHidden(sheet, sel.Row1, sel.Row2, true));
    }

    private void OnUnhideRows()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellRange sel = sheet.Selection;
        // r1 is kept at 1 or more. For full columns, r2 is the last used row, also at least 1.
        int r1 = Math.Max(1, sel.Row1), r2 = sel.IsFullColumns ? Math.Max(1, sheet.UsedBounds?.Row2 ?? 1) : sel.Row2;
        // Example: only row 5 is selected. r1 becomes 4, and with the r2 + 1 below, rows 4 to 6
        // are unhidden.
        if (sel.RowCount == 1 && r1 > 1) r1--; // gängige Excel-Geste: Einblenden prüft die Nachbarzeile
        // Adding one row past the selection reaches a hidden neighbour below; the cap keeps the
        // end within A1.MaxRows.
        Run(() => doc.SetRowsHidden(sheet, r1, Math.Min(r2 + 1, SheetCore.Core.A1.MaxRows), false));
    }

    private void OnHideColumns()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellRange sel = sheet.Selection;
        // A full-row selection spans every column, so hiding columns is ignored for it.
        if (sel.IsFullRows) return;
        Run(() => doc.SetColumnsHidden(sheet, sel.Col1, sel.Col2, true));
    }

    private void OnUnhideColumns()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellRange sel = sheet.Selection;
        // Unlike the row version, c1 is taken from the selection without a lower bound of 1. With
        // full rows, c2 is the last used column, at least 1.
        int c1 = sel.Col1, c2 = sel.IsFullRows ? Math.Max(1, sheet.UsedBounds?.Col2 ?? 1) : sel.Col2;
        // As with rows, a single selected column also reaches the column to its left. Example:
        // only column D (4) gives c1 = 3, and with c2 + 1 columns C to E are unhidden.
        if (sel.ColCount == 1 && c1 > 1) c1--;
        Run(() => doc.SetColumnsHidden(sheet, c1, Math.Min(c2 + 1, SheetCore.Core.A1.MaxCols), false));
    }

    /// <summary>
    /// The ClearMode decides what is removed from the selected range. The context menu passes
    /// Contents.
    /// </summary>
    private void OnClear(SheetCore.Core.ClearMode mode)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.ClearRange(sheet, sheet.Selection, mode));
    }

    private void OnFillDown()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.FillDown(sheet, sheet.Selection));
    }

    private void OnFillRight()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.FillRight(sheet, sheet.Selection));
    }

    /// <summary>
    /// <c>Σ</c>: bei Mehrfach-Markierung die Spaltensummen darunter setzen,
    /// sonst eine Funktion in die aktive Zelle einfügen.
    /// </summary>
    private void InsertAggregate(string function)
    {
        // The editing branch comes before Prepare, so during an edit the function name is typed
        // into the editor and no cell is changed.
        if (_doc is null || GridView.Sheet is null) return;

        if (GridView.IsEditing)
        {
            // The name plus an opening parenthesis is put into the formula language. TrimEnd(')')
            // leaves the inserted text ending open, so the user types the arguments.
            GridView.InsertText(SheetCore.Core.FormulaLocalizer.ToLocal(function + "(", _doc.Language).TrimEnd(')'));
            return;
        }
        if (!Prepare(out var doc, out var sheet)) return;

        SheetCore.Core.CellRange sel = sheet.Selection;
        SheetCore.Core.FormulaLanguage lang = doc.Language;
        // Builds the cell input: a leading "=" and the formula turned into the document language.
        string Input(string formula) => "=" + SheetCore.Core.FormulaLocalizer.ToLocal(formula, lang);

        // A selection that is exactly the merged area at its top-left corner counts as a single
        // cell.
        if (sel.IsSingleCell || sel == sheet.GetMergeAt(sel.Row1, sel.Col1))
        {
            SheetCore.Core.CellPos cell = GridView.ActiveCell;
            // With no numeric block found, the edit starts with empty parentheses, for example
            // "=SUM()". Otherwise the guessed range goes between them. Replace starts the edit
            // with this text in place of the cell content.
            string? guess = GuessSumRange(sheet, cell);
            GridView.BeginEdit(SheetCore.App.Controls.EditStart.Replace,
                guess is not null ? Input(function + "(" + guess + ")") : Input(function + "()"));
            return;
        }

        // Mehrfach-Markierung: Summe(n) unter den markierten Bereich als Fußzeile setzen.
        if (sel.IsFullColumns || sel.IsFullRows)
        {
            // The footer row is placed under the selection, which cannot be done for whole rows or
            // columns.
            ShowError("Bitte einen Zellbereich markieren (keine ganzen Zeilen/Spalten).");
            return;
        }

        // Totals go one row below the selection. If that row would pass A1.MaxRows, nothing is
        // written.
        int targetRow = sel.Row2 + 1;
        if (targetRow > SheetCore.Core.A1.MaxRows) return;
        string first = $"{function}({SheetCore.Core.A1.Format(sel.Row1, sel.Col1)}:{SheetCore.Core.A1.Format(sel.Row2, sel.Col1)})";
        Run(() =>
        {
            // Each selected column gets its own formula. Example: selection B2:C4 writes
            // "=SUM(B2:B4)" to B5 and "=SUM(C2:C4)" to C5, in the document language.
            for (int c = sel.Col1; c <= sel.Col2; c++)
                doc.SetCellInput(sheet, targetRow, c, Input(function + "("
                    + SheetCore.Core.A1.Format(sel.Row1, c) + ":" + SheetCore.Core.A1.Format(sel.Row2, c) + ")"));
        });
        // Runs after Run returns. The selection grows to include the new total row, with the
        // active cell on its first total.
        GridView.SelectRange(new SheetCore.Core.CellRange(sel.Row1, sel.Col1, targetRow, sel.Col2),
            new SheetCore.Core.CellPos(targetRow, sel.Col1));
    }

    /// <summary>Numerischen Block direkt über oder links der Zelle als Summen-Bereich raten.</summary>
    private static string? GuessSumRange(SheetCore.Core.SheetModel sheet, SheetCore.Core.CellPos a)
    {
        // Coordinates below 1 count as not numeric, so the search stops at the sheet edge. A cell
        // counts when its visual is numeric and not empty.
        bool IsNumber(int r, int c)
        {
            if (r < 1 || c < 1) return false;
            SheetCore.Core.CellVisual v = sheet.GetVisual(r, c);
            return v.IsNumber && !v.IsEmpty;
        }

        // The block above the cell is tried first. Example: active cell A5 with numbers in A2 to
        // A4 and text in A1 returns "A2:A4".
        int above = a.Row - 1;
        if (IsNumber(above, a.Col))
        {
            int start = above;
            while (start > 1 && IsNumber(start - 1, a.Col)) start--;
            return SheetCore.Core.A1.Format(start, a.Col) + ":" + SheetCore.Core.A1.Format(above, a.Col);
        }
        // The row to the left is tried only when the cell directly above is not numeric. Example:
        // C3 with numbers in A3 and B3 returns "A3:B3".
        int left = a.Col - 1;
        if (IsNumber(a.Row, left))
        {
            int start = left;
            while (start > 1 && IsNumber(a.Row, start - 1)) start--;
            return SheetCore.Core.A1.Format(a.Row, start) + ":" + SheetCore.Core.A1.Format(a.Row, left);
        }
        // Neither neighbour is numeric, so the caller starts an empty function call.
        return null;
    }

    private void OnInsertFunction()
    {
        if (_doc is null || GridView.Sheet is null) return;
        // During an edit, "=" is inserted at the caret. Otherwise a new edit starts with the
        // content replaced by "=".
        if (GridView.IsEditing) { GridView.InsertText("="); return; }
        GridView.BeginEdit(SheetCore.App.Controls.EditStart.Replace, "=");
    }

    private void InsertNow(bool time)
    {
        if (_doc is null || GridView.Sheet is null) return;
        // Datum/Uhrzeit als Text im Anzeigeformat einsetzen.
        System.Globalization.CultureInfo culture = _doc.Culture;
        // Time uses the fixed pattern HH:mm. Date uses the short date pattern of the document
        // culture, so the text matches how that culture writes dates.
        string text = time ? DateTime.Now.ToString("HH:mm", culture)
                           : DateTime.Today.ToString(culture.DateTimeFormat.ShortDatePattern, culture);
        if (GridView.IsEditing) { GridView.InsertText(text); return; }
        // Cell and sheet are taken before Run, so the lambda writes to the cell that was active
        // when the command began.
        SheetCore.Core.CellPos cell = GridView.ActiveCell;
        SheetCore.Core.SheetModel sheet = GridView.Sheet;
        Run(() =>
        {
            _doc.SetCellInput(sheet, cell.Row, cell.Col, text);
        });
    }

    private async Task OnEditCommentAsync()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellPos cell = GridView.ActiveCell;
        // A cell without a comment opens the dialog with empty text.
        string existing = doc.GetComment(sheet, cell.Row, cell.Col) ?? "";
        string? text = await Dialogs.InputAsync("Kommentar", $"Kommentar für Zelle {cell}:", existing);
        // Null means the dialog was cancelled. An empty string is still passed on to SetComment.
        if (text is null) return;
        Run(() => doc.SetComment(sheet, cell.Row, cell.Col, text));
    }

    private void OnDeleteComment()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        // Comments are cleared for the whole selection, not just the active cell.
        Run(() => doc.ClearRange(sheet, sheet.Selection, SheetCore.Core.ClearMode.Comments));
    }

    private void Sort(bool ascending)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellRange sel = sheet.Selection;
        SheetCore.Core.CellPos active = GridView.ActiveCell;
        // A single cell or a merged area sorts the current region around the active cell. A larger
        // selection is sorted as it is.
        SheetCore.Core.CellRange range = sel.IsSingleCell || sel == sheet.GetMergeAt(sel.Row1, sel.Col1)
            ? doc.CurrentRegion(sheet, active) : sel;
        if (range.IsFullColumns || range.IsFullRows)
            range = sheet.ClampToUsed(range) ?? range;
        // A range with fewer than two rows has nothing to reorder.
        if (range.RowCount < 2) return;
        // The header guess is made before sorting. A detected header row is passed to Sort and
        // named in the status text.
        bool header = doc.GuessHasHeader(sheet, range);
        Run(() =>
        {
            // The sort key is the active column clamped into the range. Example: range B2:D10 with
            // the active cell in column F sorts by column D (4).
            int key = Math.Clamp(active.Col, range.Col1, range.Col2);
            doc.Sort(sheet, range, key, ascending, header);
            GridView.SelectRange(range, active);
            SetStatus($"Bereich {range} {(ascending ? "aufsteigend" : "absteigend")} nach Spalte "
                      + $"{SheetCore.Core.A1.ColumnName(key)} sortiert" + (header ? " (erste Zeile als Überschrift erkannt)." : "."));
        });
    }

    private void OnRecalculate()
    {
        if (!Prepare(out var doc, out var _)) return;
        Run(() =>
        {
            // Recalculation comes first, then the document and the grid are invalidated so the new
            // values are drawn.
            doc.Workbook.RecalculateAllFormulas();
            doc.InvalidateAll();
            GridView.InvalidateAll();
            SetStatus("Alle Formeln wurden neu berechnet.");
        });
    }

    private void ShowFind(bool replace)
    {
        if (_doc is null) return;
        // An open edit is committed first. If the commit fails, the find panel is not shown.
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        _find.ShowMode(replace, null);
    }

    private void OnGoTo()
    {
        if (_doc is null) return;
        // Go-to works through the name box: it gets focus and its text is selected, so a typed
        // address replaces it.
        NameBox.Focus();
        NameBox.SelectAll();
        SetStatus("Gehe zu: Adresse im Namenfeld eingeben und Enter drücken.");
    }

    // === Ansicht: Ausfrieren (Fenster fixieren), Gitter ein/aus ===

    private void OnFreezeAtSelection()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        SheetCore.Core.CellPos cell = GridView.ActiveCell;
        // Uses the rows above and the columns left of the active cell. Example: active C4 passes 3
        // and 2, the same form as 1,0 for the top row and 0,0 for unfreeze.
        Run(() => doc.SetFreeze(sheet, cell.Row - 1, cell.Col - 1));
    }

    private void OnFreezeTopRow()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 1, 0));
    }

    private void OnFreezeFirstColumn()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 0, 1));
    }

    private void OnUnfreeze()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 0, 0));
    }

    private void OnToggleGridLines()
    {
        // The grid-line setting is saved at once and the toggles are refreshed to match.
        GridView.GridLinesVisible = !GridView.GridLinesVisible;
        _settings.ShowGridLines = GridView.GridLinesVisible;
        _settings.Save();
        UpdateViewToggles();
    }

    private void OnToggleShowFormulas()
    {
        // Unlike grid lines, the show-formulas toggle is not written to _settings.
        GridView.ShowFormulas = !GridView.ShowFormulas;
        UpdateViewToggles();
    }

    private void SetGridTheme(bool paper)
    {
        // The non-paper scheme is stored as "Neon".
        GridView.Scheme = paper ? SheetCore.App.Controls.GridTheme.Paper : DarkGridTheme;
        _settings.GridTheme = paper ? "Paper" : "Neon";
        _settings.Save();
        UpdateViewToggles();
    }

    // === Ansicht: UI-Theme Neon / Dunkel ===

    private void SwitchUiTheme(string theme)
    {
        // The palette is applied only when an application instance exists. Any theme name other
        // than "Dark" gets the Neon palette.
        if (Avalonia.Application.Current is { } app)
            Peldevio.Ui.Palette.Apply(app, theme == "Dark" ? Peldevio.Ui.Palette.Dark : Peldevio.Ui.Palette.Neon);
        _settings.Theme = theme;
        _settings.Save();
        // Außer beim Paper-Gitter das dunkle Gitter-Schema übernehmen.
        if (GridView.Scheme != SheetCore.App.Controls.GridTheme.Paper)
            GridView.Scheme = DarkGridTheme;
        UpdateViewToggles();
        UpdateEditState();
    }

    // === Formelsprache Deutsch/Englisch ===

    private void SetFormulaLanguage(bool german)
    {
        if (_doc is null) return;
        // An open edit must commit before the language changes. If it fails, UpdateViewToggles
        // puts the language toggle back to the language still in use.
        if (GridView.IsEditing && !GridView.CommitEdit())
        {
            UpdateViewToggles();
            return;
        }
        _doc.Language = german ? SheetCore.Core.FormulaLanguage.German : SheetCore.Core.FormulaLanguage.English;
        _settings.FormulaLanguage = german ? "German" : "English";
        _settings.Save();
        UpdateLanguageUi();
        // Called after the language has changed, so its work sees the new language.
        OnSelectionChanged();
    }

    private void UpdateLanguageUi()
    {
        if (_doc is null) return;
        bool german = _doc.Language == SheetCore.Core.FormulaLanguage.German;
        // The badge shows the function name and decimal and argument separators for each language.
        LanguageBadge.Text = german ? "Formeln: DE  (SUMME; 1,5)" : "Formeln: EN  (SUM, 1.5)";
        UpdateViewToggles();
    }

    // === Kontextmenu im Zellbereich ===

    private void OnGridContextMenu(object? sender, SheetCore.App.Controls.GridContextMenuEventArgs e)
    {
        // A new flyout is built on each request, so items like the comment delete entry reflect
        // the current cell.
        MenuFlyout menu = new();
        // Adds one entry with an optional icon and gesture. In Avalonia, InputGesture on a
        // MenuItem only shows the shortcut; the keys themselves are handled in OnPreviewKeyDown.
        void Item(string header, Action action, Material.Icons.MaterialIconKind? icon = null, string? gesture = null)
        {
            MenuItem item = new() { Header = header };
            if (icon.HasValue) item.Icon = new Material.Icons.Avalonia.MaterialIcon { Kind = icon.Value };
            if (gesture is not null) item.InputGesture = Avalonia.Input.KeyGesture.Parse(gesture);
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        // Adds a submenu. Its child items have no icon or gesture.
        void Group(string header, Material.Icons.MaterialIconKind icon, params (string Name, Action Run)[] subs)
        {
            MenuItem sub = new() { Header = header, Icon = new Material.Icons.Avalonia.MaterialIcon { Kind = icon } };
            foreach ((string name, Action run) in subs)
            {
                MenuItem item = new() { Header = name };
                item.Click += (_, _) => run();
                sub.Items.Add(item);
            }
            menu.Items.Add(sub);
        }

        // The clipboard tasks are started and their results discarded, so the click handler
        // returns at once.
        Item("Ausschneiden", () => CopyOrCutAsync(cut: true), Material.Icons.MaterialIconKind.ContentCut, "Ctrl+X");
        Item("Kopieren", () => CopyOrCutAsync(cut: false), Material.Icons.MaterialIconKind.ContentCopy, "Ctrl+C");
        Item("Einfügen", () => PasteAsync(SheetCore.Core.PasteMode.All), Material.Icons.MaterialIconKind.ContentPaste, "Ctrl+V");
        Item("Werte einfügen", () => PasteAsync(SheetCore.Core.PasteMode.Values), null, "Ctrl+Shift+V");
        menu.Items.Add(new Separator());

        // Column headers get column commands, row headers get row commands, and any other hit gets
        // cell-range commands.
        if (e.Kind is SheetCore.App.Controls.GridHitKind.ColumnHeader)
        {
            Item("Spalten einfügen", OnInsertColumns, Material.Icons.MaterialIconKind.TableColumnPlusBefore);
            Item("Spalten löschen", OnDeleteColumns, Material.Icons.MaterialIconKind.TableColumnRemove);
            Item("Inhalte löschen", () => OnClear(SheetCore.Core.ClearMode.Contents), Material.Icons.MaterialIconKind.Eraser, "Delete");
            menu.Items.Add(new Separator());
            Item("Spaltenbreite …", () => _ = OnColumnWidthAsync());
            Item("Breite automatisch anpassen", OnAutoFitColumns);
            Item("Ausblenden", OnHideColumns, Material.Icons.MaterialIconKind.EyeOffOutline);
            Item("Einblenden", OnUnhideColumns, Material.Icons.MaterialIconKind.EyeOutline);
        }
        else if (e.Kind is SheetCore.App.Controls.GridHitKind.RowHeader)
        {
            Item("Zeilen einfügen", OnInsertRows, Material.Icons.MaterialIconKind.TableRowPlusBefore);
            Item("Zeilen löschen", OnDeleteRows, Material.Icons.MaterialIconKind.TableRowRemove);
            Item("Inhalte löschen", () => OnClear(SheetCore.Core.ClearMode.Contents), Material.Icons.MaterialIconKind.Eraser, "Delete");
            menu.Items.Add(new Separator());
            Item("Zeilenhöhe …", () => _ = OnRowHeightAsync());
            Item("Höhe automatisch anpassen", OnAutoFitRows);
            Item("Ausblenden", OnHideRows, Material.Icons.MaterialIconKind.EyeOffOutline);
            Item("Einblenden", OnUnhideRows, Material.Icons.MaterialIconKind.EyeOutline);
        }
        else
        {
            // Zellbereich
            Group("Einfügen", Material.Icons.MaterialIconKind.TablePlus,
                ("Ganze Zeile(n) oberhalb", OnInsertRows),
                ("Ganze Spalte(n) links", OnInsertColumns));
            Group("Löschen", Material.Icons.MaterialIconKind.TableRemove,
                ("Ganze Zeile(n)", OnDeleteRows),
                ("Ganze Spalte(n)", OnDeleteColumns));
            Item("Inhalte löschen", () => OnClear(SheetCore.Core.ClearMode.Contents), Material.Icons.MaterialIconKind.Eraser, "Delete");
            // The fill submenu appears only when _mobile is set.
            if (_mobile)
                Group("Ausfüllen", Material.Icons.MaterialIconKind.ArrowDown,
                    ("Nach unten", OnFillDown), ("Nach rechts", OnFillRight));
            menu.Items.Add(new Separator());
            Group("Sortieren", Material.Icons.MaterialIconKind.SortAlphabeticalAscending,
                ("Aufsteigend (A → Z)", () => Sort(true)),
                ("Absteigend (Z → A)", () => Sort(false)));
            Item("Kommentar bearbeiten …", () => _ = OnEditCommentAsync(), Material.Icons.MaterialIconKind.CommentEdit, "Shift+F2");
            // The delete entry is offered only when the active cell has a comment, though the
            // command then clears comments across the whole selection.
            if (_doc is not null && GridView.Sheet is not null
                && _doc.GetComment(GridView.Sheet, GridView.ActiveCell.Row, GridView.ActiveCell.Col) is not null)
                Item("Kommentar löschen", OnDeleteComment, Material.Icons.MaterialIconKind.CommentRemove);
            menu.Items.Add(new Separator());
            Item("Verbinden und zentrieren", () => _ = MergeAsync(true), Material.Icons.MaterialIconKind.TableMergeCells);
            Item("Zellverbund aufheben", OnUnmerge);
        }
        menu.Items.Add(new Separator());
        Item("Zellen formatieren …", () => _ = FormatCellsAsync(0), Material.Icons.MaterialIconKind.TableCog, "Ctrl+D1");
        // The flyout opens at the pointer over the grid.
        menu.Placement = Avalonia.Controls.PlacementMode.Pointer;
        menu.ShowAt(GridView, showAtPointer: true);
    }

    private void OnPreviewKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        // Events already handled elsewhere are left alone.
        if (e.Handled) return;
        // Solange ein Dialog offen ist, behält er die Tastatur.
        if (Dialogs.HasOpenDialog) return;

        Avalonia.Input.KeyModifiers mods = e.KeyModifiers;
        // Control and Meta both count as ctrl, so Command-key shortcuts on macOS map to the same
        // commands.
        bool ctrl = (mods & (Avalonia.Input.KeyModifiers.Control | Avalonia.Input.KeyModifiers.Meta)) != 0;
        bool shift = (mods & Avalonia.Input.KeyModifiers.Shift) != 0;
        bool alt = (mods & Avalonia.Input.KeyModifiers.Alt) != 0;
        Avalonia.Input.Key key = e.Key;

        // Solange die Backstage-Ansicht offen ist, schließt Escape sie; andere Tasten bleiben unberührt.
        if (_backstageLayer.IsVisible)
        {
            // Escape is marked handled only when it closes the backstage. Every key stops here
            // while the backstage is visible.
            if (key == Avalonia.Input.Key.Escape) { HideBackstage(); e.Handled = true; }
            return;
        }
        // These shortcuts act before the focus check below, so they also work while a text box has
        // focus or a cell is being edited.
        if (ctrl && !alt)
        {
            switch (key)
            {
                case Avalonia.Input.Key.O:
                    _ = OpenAsync(); e.Handled = true; return;
                // The Shift case must come before plain S, because the first matching case wins.
                case Avalonia.Input.Key.S when shift:
                    _ = SaveDocumentAsync(saveAs: true); e.Handled = true; return;
                case Avalonia.Input.Key.S:
                    _ = SaveDocumentAsync(saveAs: false); e.Handled = true; return;
                case Avalonia.Input.Key.N:
                    _ = NewAsync(); e.Handled = true; return;
                case Avalonia.Input.Key.F:
                    ShowFind(false); e.Handled = true; return;
                case Avalonia.Input.Key.H:
                    ShowFind(true); e.Handled = true; return;
                case Avalonia.Input.Key.G:
                    OnGoTo(); e.Handled = true; return;
                case Avalonia.Input.Key.PageUp:
                    StepSheet(-1); e.Handled = true; return;
                case Avalonia.Input.Key.PageDown:
                    StepSheet(1); e.Handled = true; return;
            }
        }
        if (!ctrl && !alt)
        {
            switch (key)
            {
                // Escape first cancels the format painter. Otherwise it closes the find panel, but
                // only when focus is outside the panel, leaving Escape to the panel itself.
                case Avalonia.Input.Key.Escape when _formatPainter is not null && !GridView.IsEditing:
                    CancelFormatPainter();
                    e.Handled = true; return;
                case Avalonia.Input.Key.Escape when _find.IsVisible && !GridView.IsEditing
                    && !_find.IsKeyboardFocusWithin:
                    _find.Close();
                    e.Handled = true; return;
                case Avalonia.Input.Key.F5 when !shift:
                    OnGoTo(); e.Handled = true; return;
                case Avalonia.Input.Key.F11 when shift:
                    OnAddSheet(); e.Handled = true; return;
                case Avalonia.Input.Key.F12:
                    _ = SaveDocumentAsync(saveAs: true); e.Handled = true; return;
            }
        }

        // Tabellenbefehle nur, wenn kein Eingabefeld den Fokus hat und keine Zelle bearbeitet wird.
        Avalonia.Input.IInputElement? focus = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();
        // Text inputs and an open cell edit keep their own keys, so grid commands are skipped.
        if (focus is Avalonia.Controls.TextBox or Avalonia.Controls.ComboBox or Avalonia.Controls.AutoCompleteBox
            || GridView.IsEditing)
            return;
        // Focus on any other control also skips the grid commands. No focus, this view or the grid
        // itself lets them through.
        if (focus is not null && focus != this && focus != GridView) return;
        // Starts as handled. Each switch sets it to false for keys it does not map. The branch for
        // Alt+OemPlus or Alt+Shift+0 inserts SUM and stays handled.
        bool handled = true;
        if (ctrl && !alt)
        {
            switch (key)
            {
                case Avalonia.Input.Key.C:
                    _ = CopyOrCutAsync(cut: false); break;
                case Avalonia.Input.Key.X:
                    _ = CopyOrCutAsync(cut: true); break;
                // Shift+V is checked before plain V so it pastes values only.
                case Avalonia.Input.Key.V when shift:
                    _ = PasteAsync(SheetCore.Core.PasteMode.Values); break;
                case Avalonia.Input.Key.V:
                    _ = PasteAsync(SheetCore.Core.PasteMode.All); break;
                case Avalonia.Input.Key.Z:
                    OnUndo(); break;
                case Avalonia.Input.Key.Y:
                    OnRedo(); break;
                case Avalonia.Input.Key.B:
                    OnBold(); break;
                case Avalonia.Input.Key.I:
                    OnItalic(); break;
                case Avalonia.Input.Key.U:
                    OnUnderline(); break;
                case Avalonia.Input.Key.D5:
                case Avalonia.Input.Key.NumPad5:
                    OnStrike(); break;
                case Avalonia.Input.Key.D1:
                case Avalonia.Input.Key.NumPad1:
                    _ = FormatCellsAsync(0); break;
                case Avalonia.Input.Key.D:
                    OnFillDown(); break;
                case Avalonia.Input.Key.R:
                    OnFillRight(); break;
                case Avalonia.Input.Key.OemPlus:
                case Avalonia.Input.Key.Add:
                    OnInsertRowsOrColumnsSmart(); break;
                case Avalonia.Input.Key.OemMinus:
                case Avalonia.Input.Key.Subtract:
                    OnDeleteRowsOrColumnsSmart(); break;
                case Avalonia.Input.Key.OemSemicolon:
                case Avalonia.Input.Key.OemPeriod:
                    // Shift selects time over date. Example: Ctrl+Shift+. inserts the current time
                    // as HH:mm.
                    InsertNow(time: shift); break;
                case Avalonia.Input.Key.OemQuestion:
                // Several keys toggle formula display, so the shortcut works on more than one
                // keyboard layout.
                case Avalonia.Input.Key.OemTilde:
                case Avalonia.Input.Key.OemBackslash:
                // The German '#' key on Linux (X11 gives it no key of its own, only its US place).
                case Avalonia.Input.Key.OemPipe:
                    OnToggleShowFormulas(); break;
                default:
                    handled = false; break;
            }
        }
        else if (alt && !ctrl && (key == Avalonia.Input.Key.OemPlus
                    || key == Avalonia.Input.Key.D0 && shift))
            InsertAggregate("SUM");
        else if (!ctrl && !alt)
        {
            switch (key)
            {
                // Shift+F2 edits the comment. Plain F2 is not handled here.
                case Avalonia.Input.Key.F2 when shift:
                    _ = OnEditCommentAsync(); break;
                case Avalonia.Input.Key.F9:
                    OnRecalculate(); break;
                default:
                    handled = false; break;
            }
        }
        else handled = false;
        // Marked handled only when a command ran, so unmapped keys still reach other handlers.
        if (handled) e.Handled = true;
    }

    /// <summary>Zeilen/Spalten einfügen anhand der Markierung (ganze Spalten → Spalten, sonst Zeilen).</summary>
    private void OnInsertRowsOrColumnsSmart()
    {
        // Reads the grid selection directly, without Prepare. Only full columns that are not also
        // full rows act on columns; anything else, including a whole-sheet selection, acts on
        // rows.
        SheetCore.Core.CellRange sel = GridView.Selection;
        if (sel.IsFullColumns && !sel.IsFullRows) OnInsertColumns();
        else OnInsertRows();
    }

    private void OnDeleteRowsOrColumnsSmart()
    {
        // Uses the same column-or-row rule as the insert command above.
        SheetCore.Core.CellRange sel = GridView.Selection;
        if (sel.IsFullColumns && !sel.IsFullRows) OnDeleteColumns();
        else OnDeleteRows();
    }

    // === Titel und Beenden ===

    /// <summary>Meldet den aktuellen Dokumenttitel.</summary>
    public event EventHandler<string>? TitleChanged;

    /// <summary>Fordert das Beenden der Anwendung an.</summary>
    public event EventHandler? QuitRequested;
}

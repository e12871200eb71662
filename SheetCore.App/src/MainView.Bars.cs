/*
 * Builds the main view's formula bar, mobile input bar, sheet bar and status bar, and keeps their
 * contents in step with the loaded workbook. LoadDocument swaps the workbook: it moves the event
 * subscriptions from the old document to the new one, picks a start sheet, disposes the old
 * document and refreshes every indicator. Document, dirty, history and sheet-collection events
 * then drive the title, the undo buttons, the sheet tabs and the selection displays. Selection
 * changes update the name box and the formula bar at once. They also restart a 120 ms timer, so
 * the status-bar statistics are recomputed only once the selection has stopped changing.
 */
#nullable enable
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SheetCore.App.Controls;
using Peldevio.Ui;
using Material.Icons;
using SheetCore.Core;
using System;
using System.Collections.Specialized;
using System.Linq;
using ClosedXML.Excel;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    private Control BuildFormulaBar()
    {
        // Mobile layouts get a taller bar (44 instead of 34). The colours are bound through
        // resource observables, so they follow theme resource changes.
        var bar = new Border { MinHeight = _mobile ? 44 : 34, BorderThickness = new Thickness(0, 0, 0, 1) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg0"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));

        var dock = new DockPanel();
        NameBox.Padding = new Thickness(10, 0);
        ToolTip.SetTip(NameBox, "Namenfeld – Adresse eingeben (z. B. B12, A1:D20, Tabelle2!A1) und Enter drücken");
        NameBox.GotFocus += OnNameBoxGotFocus;
        NameBox.KeyDown += OnNameBoxKeyDown;
        DockPanel.SetDock(NameBox, Dock.Left);
        dock.Children.Add(NameBox);
        dock.Children.Add(Sep(Dock.Left));

        CancelEditButton = UiKit.Tool(MaterialIconKind.Close, "Abbrechen (Esc)", () => GridView.CancelEdit());
        // The offsets (0, 0) commit without moving the active cell; the accessory bar uses (0, 1)
        // to move right and (1, 0) to move down.
        CommitEditButton = UiKit.Tool(MaterialIconKind.Check, "Eingeben (Enter)", () => GridView.CommitEdit(0, 0));
        var fx = UiKit.TextTool("fx", "Formel beginnen (mit Autovervollständigung)", OnInsertFunction,
            fontSize: 14, weight: FontWeight.SemiBold);
        fx.FontStyle = FontStyle.Italic;
        foreach (var c in new Control[] { CancelEditButton, CommitEditButton, fx })
        {
            DockPanel.SetDock(c, Dock.Left);
            dock.Children.Add(c);
        }
        dock.Children.Add(Sep(Dock.Left));

        FormulaBar.Padding = new Thickness(8, 0);
        ToolTip.SetTip(FormulaBar, "Bearbeitungsleiste");
        // FormulaBar is added last without a dock side, so the DockPanel stretches it over the
        // width left after the name box and the buttons.
        dock.Children.Add(FormulaBar);

        bar.Child = dock;
        return bar;
    }

    /// <summary>
    /// Draws a one-pixel vertical divider, docked on the given side, whose colour follows the
    /// "Line" resource.
    /// </summary>
    private static Control Sep(Dock dock)
    {
        var line = new Border { Width = 1, Margin = new Thickness(2, 6) };
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        DockPanel.SetDock(line, dock);
        return line;
    }

    private Control BuildAccessoryBar()
    {
        _accessoryBar.Bind(Border.BackgroundProperty, _accessoryBar.GetResourceObservable("Bg1"));
        _accessoryBar.Bind(Border.BorderBrushProperty, _accessoryBar.GetResourceObservable("Line"));

        var strip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 2) };
        foreach (var t in new[] { "=", "(", ")", ";", ":", "+", "−", "×", "÷", "^", "&", "\"", "%", "<", ">" })
        {
            // The button shows a typographic glyph but inserts the typed operator; for example "×"
            // inserts "*" and "÷" inserts "/".
            var insert = t switch { "−" => "-", "×" => "*", "÷" => "/", _ => t };
            var b = UiKit.TextTool(t, $"„{insert}“ einfügen", () => GridView.InsertText(insert), fontSize: 17);
            // The button is not focusable, so pressing it does not take keyboard focus away from
            // the editor it types into.
            b.Focusable = false;
            strip.Children.Add(b);
        }
        var abs = UiKit.TextTool("$", "Bezug absolut/relativ (F4)", () => GridView.ToggleAbsoluteReference(),
            fontSize: 16, weight: FontWeight.SemiBold);
        abs.Focusable = false;
        strip.Children.Add(abs);
        var auto = UiKit.TextTool("Σ", "AutoSumme", () => InsertAggregate("SUM"), fontSize: 17);
        auto.Focusable = false;
        strip.Children.Add(auto);

        var dock = new DockPanel();
        var enterCluster = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2,
            Margin = new Thickness(0, 2, 4, 2) };
        var enterRight = UiKit.Tool(MaterialIconKind.ArrowRight, "Eingeben und nach rechts",
            () => GridView.CommitEdit(0, 1));
        var enterDown = UiKit.Tool(MaterialIconKind.KeyboardReturn,
            "Eingeben und nach unten", () => GridView.CommitEdit(1, 0));
        (enterRight.Focusable, enterDown.Focusable) = (false, false);
        enterCluster.Children.Add(enterRight);
        enterCluster.Children.Add(enterDown);
        DockPanel.SetDock(enterCluster, Dock.Right);
        dock.Children.Add(enterCluster);
        // The scrollable symbol strip is the last child, so it fills the space left of the Enter
        // buttons pinned on the right.
        dock.Children.Add(UiKit.HScroll(strip));
        _accessoryBar.Child = dock;
        return _accessoryBar;
    }

    private Control BuildSheetBar()
    {
        var bar = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(4, 0, 6, 0),
        };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));

        var dock = new DockPanel();
        var addBtn = UiKit.Tool(MaterialIconKind.Plus, "Neues Tabellenblatt (Umschalt+F11)",
            OnAddSheet);
        DockPanel.SetDock(addBtn, Dock.Left);
        dock.Children.Add(addBtn);

        // Zoom ganz rechts: Verkleinern · Prozentanzeige (setzt 100 %) · Vergrößern
        var zoom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0,
            Margin = new Thickness(8, 0, 0, 0) };
        // Each step changes the zoom by 0.1; for example 1.0 becomes 0.9, and the value goes to
        // SetZoom as computed.
        zoom.Children.Add(UiKit.Tool(MaterialIconKind.Minus, "Verkleinern",
            () => GridView.SetZoom(GridView.Zoom - 0.1)));
        var pct = new Button { Content = ZoomText, Padding = new Thickness(2) };
        pct.Classes.Add("tool");
        ToolTip.SetTip(pct, "Zoom auf 100 % zurücksetzen");
        pct.Click += (_, _) => GridView.SetZoom(1.0);
        zoom.Children.Add(pct);
        zoom.Children.Add(UiKit.Tool(MaterialIconKind.Plus, "Vergrößern",
            () => GridView.SetZoom(GridView.Zoom + 0.1)));
        // The zoom controls are hidden in the mobile layout.
        zoom.IsVisible = !_mobile;
        DockPanel.SetDock(zoom, Dock.Right);
        dock.Children.Add(zoom);

        AggregateText.Margin = new Thickness(8, 0, 0, 0);
        AggregateText.MaxWidth = 420;    // breite Auswahlen kürzen statt das Tabellenblatt zu verdrängen
        DockPanel.SetDock(AggregateText, Dock.Right);
        dock.Children.Add(AggregateText);
        TabScroller.VerticalAlignment = VerticalAlignment.Top;
        // The tab scroller is the last, undocked child, so it takes the width between the add
        // button and the right-docked statistics and zoom.
        dock.Children.Add(TabScroller);
        bar.Child = dock;
        return bar;
    }

    private Control BuildStatusBar()
    {
        _statusBar.Bind(Border.BackgroundProperty, _statusBar.GetResourceObservable("Bg0"));
        _statusBar.Bind(Border.BorderBrushProperty, _statusBar.GetResourceObservable("Line"));
        var dock = new DockPanel();
        var modeStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        modeStack.Children.Add(ModeDot);
        modeStack.Children.Add(ModeText);
        DockPanel.SetDock(modeStack, Dock.Left);
        dock.Children.Add(modeStack);

        LanguageBadge.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(LanguageBadge, Dock.Right);
        dock.Children.Add(LanguageBadge);

        StatusText.Margin = new Thickness(16, 0, 0, 0);
        dock.Children.Add(StatusText);
        _statusBar.Child = dock;
        return _statusBar;
    }

    // ---------------- Dokument ----------------

    private void LoadDocument(WorkbookDocument doc, Services.DocumentLocation location)
    {
        // Unhooks the previous document first, so its events no longer update this view after the
        // swap.
        if (_doc != null)
        {
            _doc.Changed -= OnDocumentChanged;
            _doc.DirtyChanged -= OnDirtyChanged;
            _doc.History.StateChanged -= OnHistoryChanged;
            _doc.Sheets.CollectionChanged -= OnSheetsCollectionChanged;
        }
        var old = _doc;
        // The clipboard and the format painter are cleared, so nothing picked up in the previous
        // workbook carries over.
        _clipboard = null;
        _formatPainter = null;
        _doc = doc;
        _location = location;
        // Only the exact values "English" and "German" override the formula language; any other
        // setting leaves the document's own language.
        if (_settings.FormulaLanguage == "English") doc.Language = FormulaLanguage.English;
        else if (_settings.FormulaLanguage == "German") doc.Language = FormulaLanguage.German;
        doc.Changed += OnDocumentChanged;
        doc.DirtyChanged += OnDirtyChanged;
        doc.History.StateChanged += OnHistoryChanged;
        doc.Sheets.CollectionChanged += OnSheetsCollectionChanged;

        GridView.Document = doc;
        // The stored sheet index is used only if it is in range and that sheet is visible.
        // Otherwise the first visible sheet is chosen, then the first sheet if all are hidden, or
        // null if there are none. Example: with three sheets and index 1 hidden, sheet 0 is used.
        int preferAt = doc.ActiveSheetIndexOnLoad;
        if (preferAt >= 0 && preferAt < doc.Sheets.Count && !doc.Sheets[preferAt].IsHidden)
            GridView.Sheet = doc.Sheets[preferAt];
        else
            GridView.Sheet = doc.Sheets.FirstOrDefault(s => !s.IsHidden) ?? doc.Sheets.FirstOrDefault();
        // The old document is disposed only after the grid has been pointed at the new document
        // and sheet.
        old?.Dispose();
        RebuildSheetTabs();
        UpdateLanguageUi();
        UpdateTitle();
        UpdateUndoButtons();
        OnSelectionChanged();
        UpdateZoomUi();
        UpdateFormatPainterUi();
        if (doc.Warnings.Count > 0)
        {
            // All load warnings are shown on one line, joined by two spaces.
            _warningText.Text = "Hinweis: " + string.Join("  ", doc.Warnings);
            _warningBar.IsVisible = true;
        }
        else _warningBar.IsVisible = false;
    }

    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        // Only structural changes rebuild the sheet tabs; every change refreshes the
        // selection-dependent displays.
        if (e.Structural) RebuildSheetTabs();
        OnSelectionChanged();
    }

    private void OnDirtyChanged(object? sender, EventArgs e) => UpdateTitle();

    private void OnHistoryChanged(object? sender, EventArgs e) => UpdateUndoButtons();

    private void OnSheetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => RebuildSheetTabs();

    // ---------------- Statusanzeigen ----------------

    private string DocName => _location?.FileName ?? _doc?.DisplayName ?? WorkbookDocument.DefaultFileName;

    private void UpdateTitle()
    {
        if (_doc == null) return;
        TitleText.Text = DocName;
        DirtyMarker.IsVisible = _doc.IsDirty;
        // Hosts receive the window title, with a "● " prefix while there are unsaved changes, e.g.
        // "● Mappe.xlsx – SheetCore".
        TitleChanged?.Invoke(this, (_doc.IsDirty ? "● " : "") + DocName + " – SheetCore");
    }

    private void UpdateUndoButtons()
    {
        if (_doc == null) return;
        UndoButton.IsEnabled = _doc.History.CanUndo;
        RedoButton.IsEnabled = _doc.History.CanRedo;
        // When an undo step exists, its description goes into the tooltip; otherwise the plain
        // shortcut text is shown.
        ToolTip.SetTip(UndoButton, _doc.History.CanUndo ? $"Rückgängig: {_doc.History.UndoDescription} (Strg+Z)" : "Rückgängig (Strg+Z)");
        ToolTip.SetTip(RedoButton, _doc.History.CanRedo ? $"Wiederholen: {_doc.History.RedoDescription} (Strg+Y)" : "Wiederholen (Strg+Y)");
    }

    private void OnSelectionChanged()
    {
        if (_doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        var sel = GridView.Selection;
        var active = GridView.ActiveCell;

        // A selection that exactly covers the merged area at the active cell counts as one cell,
        // so the name box shows the active cell address instead of the range.
        var merge = sheet.GetMergeAt(active.Row, active.Col);
        // The name box is left alone while it has keyboard focus, so an address being typed is not
        // overwritten.
        if (!NameBox.IsKeyboardFocusWithin)
            NameBox.Text = sel.IsSingleCell || (merge != null && sel == merge) ? active.ToString() : sel.ToString();

        // While a cell is being edited, the formula bar holds the user's text and is not replaced.
        // Outside editing, it is assigned only when the text differs.
        if (!GridView.IsEditing)
        {
            var editText = _doc.GetEditText(sheet, active.Row, active.Col);
            if (FormulaBar.Text != editText) FormulaBar.Text = editText;
        }
        UpdateFormatUi();
        // The timer is created on first use. Stop then Start restarts the interval, so rapid
        // selection changes lead to a single statistics update.
        _aggregateTimer ??= CreateAggregateTimer();
        _aggregateTimer.Stop();
        _aggregateTimer.Start();
    }

    private DispatcherTimer CreateAggregateTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        t.Tick += (_, _) =>
        {
            // The timer stops itself on each tick, so each restart yields exactly one update.
            t.Stop();
            UpdateAggregates();
        };
        return t;
    }

    private void UpdateEditState()
    {
        bool editing = GridView.IsEditing;
        CancelEditButton.IsEnabled = editing;
        CommitEditButton.IsEnabled = editing;
        // The accessory bar appears only while editing in the mobile layout.
        _accessoryBar.IsVisible = editing && _mobile;

        if (editing)
        {
            ModeText.Text = GridView.IsEnterMode ? "EINGEBEN" : "BEARBEITEN";
            ModeText.Bind(TextBlock.ForegroundProperty, ModeText.GetResourceObservable("Accent3"));
            ModeDot.Bind(Border.BackgroundProperty, ModeDot.GetResourceObservable("Accent3"));
        }
        else
        {
            ModeText.Text = "BEREIT";
            ModeText.Bind(TextBlock.ForegroundProperty, ModeText.GetResourceObservable("Accent"));
            ModeDot.Bind(Border.BackgroundProperty, ModeDot.GetResourceObservable("Accent"));
            // Leaving edit mode refreshes the formula bar and the name box, which were held while
            // editing.
            OnSelectionChanged();
        }
    }

    private void UpdateAggregates()
    {
        if (_doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        var sel = sheet.Selection;
        // A single cell, or a selection equal to the merge at its top-left corner, shows no
        // statistics.
        if (sel.IsSingleCell || (sheet.GetMergeAt(sel.Row1, sel.Col1) is { } m && sel == m))
        {
            AggregateText.Text = "";
            return;
        }
        // The selection is limited to the used area; if nothing is left, the text is cleared.
        var clamped = sheet.ClampToUsed(sel);
        if (clamped == null) { AggregateText.Text = ""; return; }

        int count = 0, numeric = 0;
        // Min and max start at the opposite extremes, so the first number replaces both.
        double sum = 0, min = double.MaxValue, max = double.MinValue;
        int scanned = 0;
        foreach (var cell in sheet.Worksheet.Range(clamped.Value.Row1, clamped.Value.Col1,
            clamped.Value.Row2, clamped.Value.Col2).CellsUsed(XLCellsUsedOptions.Contents))
        {
            // Scanning stops after 300,000 cells, so the figures for larger ranges cover only the
            // cells read so far.
            if (++scanned > 300_000) break;
            XLCellValue v;
            // Cells whose value cannot be read are skipped rather than ending the update.
            try { v = cell.Value; } catch { continue; }
            if (v.IsBlank) continue;
            count++;
            // Count includes every non-blank value, while sum, average, min and max use numbers
            // only. Example: 2, 4 and "x" give count 3, average 3, min 2, max 4 and sum 6.
            if (v.IsUnifiedNumber)
            {
                double d = v.GetUnifiedNumber();
                numeric++;
                sum += d;
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        var culture = _doc.Culture;
        if (count == 0) AggregateText.Text = "";
        else if (numeric == 0) AggregateText.Text = $"Anzahl: {count}";
        else
            AggregateText.Text = _compact
                ? $"Σ {Fmt(sum, culture)}  ·  Ø {Fmt(sum / numeric, culture)}"
                : $"Ø {Fmt(sum / numeric, culture)}   Anzahl: {count}   Min: {Fmt(min, culture)}   Max: {Fmt(max, culture)}   Σ {Fmt(sum, culture)}";
    }

    private static string Fmt(double d, System.Globalization.CultureInfo c)
        => !(Math.Abs(d) >= 1e12) ? d.ToString("#,##0.####", c) : d.ToString("0.###E+0", c);
    /// <summary>
    /// The zoom factor is shown as a whole percentage, e.g. 1.25 becomes "125 %".
    /// </summary>
    private void UpdateZoomUi() => ZoomText.Text = $"{GridView.Zoom * 100:0} %";
}

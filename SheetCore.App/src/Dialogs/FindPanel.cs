using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SheetCore.App.Controls;
using SheetCore.Core;

namespace SheetCore.App.Dialogs;

/// <summary>
/// Excel‑artiger Such‑/Ersetzen‑Leiste über dem Arbeitsblatt (Strg+F / Strg+H):
/// Suchfeld, optional Ersetzen‑Feld, Optionen (Groß/Klein, Ganze Zelle, In Formeln,
/// alle Blätter), Schrittbuttons mit Treffer‑Navigation (inkl. Blattwechsel), „Alle
/// markieren" und Ersetzen („Ersetzen" / „Alle ersetzen" sind einzeln rückgängig
/// machbar).
/// </summary>
public sealed class FindPanel : Border
{
    private readonly Func<WorkbookDocument?> _doc;
    private readonly SpreadsheetView _view;
    private readonly Action<SheetModel, CellPos> _navigate;

    private readonly TextBox _find, _replace;
    private readonly ToggleButton _matchCase, _wholeCell, _inFormulas, _allSheets;
    private readonly TextBlock _status;
    private readonly Control _replaceRow;

    /// <summary>Wird ausgelöst, wenn die Leiste geschlossen wurde.</summary>
    public event EventHandler? Closed;

    public FindPanel(Func<WorkbookDocument?> doc, SpreadsheetView view,
                     Action<SheetModel, CellPos> navigate)
    {
        // The document is fetched on every action, so the panel follows whichever workbook is
        // current. It may be null, and every action then does nothing.
        _doc = doc; _view = view; _navigate = navigate;

        // --- Eingabezeile 1: Suchen nach ---
        _find = new TextBox { Watermark = "Suchen nach …", MinWidth = 160 };
        _replace = new TextBox { Watermark = "Ersetzen durch …", MinWidth = 160 };

        _matchCase  = Chip("Aa", "Groß-/Kleinschreibung beachten");
        _wholeCell  = Chip("Ganze Zelle", "Gesamten Zellinhalt vergleichen");
        _inFormulas = Chip("In Formeln", "Auch in Formeln suchen");
        _allSheets  = Chip("Alle Blätter", "In allen Tabellenblättern suchen");
        // Formulas are searched by default.
        _inFormulas.IsChecked = true;

        _status = new TextBlock { Classes = { "accent" }, FontSize = 12.5,
                                  TextWrapping = Avalonia.Media.TextWrapping.Wrap };

        BorderThickness = new Avalonia.Thickness(0, 0, 0, 1);
        Padding = new Avalonia.Thickness(10, 8);
        Bind(BackgroundProperty, this.GetResourceObservable("Bg1"));
        Bind(BorderBrushProperty, this.GetResourceObservable("Line"));

        var row1 = new DockPanel();
        var closeBtn = UiKit.Tool(MaterialIconKind.Close, "Schließen (Esc)", Close);
        DockPanel.SetDock(closeBtn, Dock.Right);
        row1.Children.Add(closeBtn);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        nav.Children.Add(UiKit.Tool(MaterialIconKind.ArrowUp, "Vorheriger Treffer", () => Find(false)));
        nav.Children.Add(UiKit.Tool(MaterialIconKind.ArrowDown, "Nächster Treffer (Enter)", () => Find(true)));
        nav.Children.Add(UiKit.Tool(MaterialIconKind.FormatColorHighlight, "Alle Treffer markieren", FindAll));
        DockPanel.SetDock(nav, Dock.Right);
        row1.Children.Add(nav);
        row1.Children.Add(_find);

        // --- Eingabezeile 2: Ersetzen durch (optional) ---
        var row2 = new DockPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        var repBtns = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Avalonia.Thickness(6, 0, 0, 0) };
        var replaceBtn = UiKit.Ghost("Ersetzen", ReplaceOne);
        var replaceAllBtn = UiKit.Ghost("Alle", ReplaceAll);
        replaceAllBtn.Padding = replaceBtn.Padding = new Avalonia.Thickness(12, 6);
        repBtns.Children.Add(replaceBtn);
        repBtns.Children.Add(replaceAllBtn);
        DockPanel.SetDock(repBtns, Dock.Right);
        row2.Children.Add(repBtns);
        row2.Children.Add(_replace);
        _replaceRow = row2;

        // --- Optionszeile ---
        var opts = new WrapPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
        opts.Children.Add(_matchCase);
        opts.Children.Add(_wholeCell);
        opts.Children.Add(_inFormulas);
        opts.Children.Add(_allSheets);

        var stack = new StackPanel();
        stack.Children.Add(row1);
        stack.Children.Add(row2);
        stack.Children.Add(opts);
        stack.Children.Add(_status);
        Child = stack;

        // Tastatur: Enter = weitersuchen, Shift+Enter = rückwärts, Esc = schließen
        _find.KeyDown += (_, e) =>
        {
            // Shift reverses the direction.
            if (e.Key == Key.Enter) { Find((e.KeyModifiers & KeyModifiers.Shift) == 0); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        _replace.KeyDown += (_, e) =>
        {
            // Enter in the replace box replaces the current match and jumps to the next one.
            if (e.Key == Key.Enter) { ReplaceOne(); e.Handled = true; }
            else if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        };
        // Esc also closes the bar while one of its buttons or option chips has the focus.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } };
    }

    private static ToggleButton Chip(string text, string tip)
    {
        var b = new ToggleButton { Content = text, Classes = { "chip" } };
        ToolTip.SetTip(b, tip);
        return b;
    }

    /// <summary>Blendet die Leiste ein, fokussiert das Suchfeld. <paramref name="replace"/>
    /// zeigt zusätzlich die „Ersetzen durch"‑Zeile; ein übergebener Text
    /// wird als Suchbegriff vorbelegt.</summary>
    public void ShowMode(bool replace, string? initialText)
    {
        _replaceRow.IsVisible = replace;
        // Null or empty leaves the previous search term in place.
        if (!string.IsNullOrEmpty(initialText)) _find.Text = initialText;
        IsVisible = true;
        _status.Text = "";
        // Focus and selection are posted so they run after the panel has been made visible.
        Dispatcher.UIThread.Post(() => { _find.Focus(); _find.SelectAll(); });
    }

    public void Close()
    {
        IsVisible = false;
        // Raised after hiding, so handlers see the panel already invisible.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    // ---------- Optionen ----------

    private FindOptions Options() => new(_find.Text ?? "")
    {
        MatchCase = _matchCase.IsChecked == true,
        WholeCell = _wholeCell.IsChecked == true,
        InFormulas = _inFormulas.IsChecked == true,
        AllSheets = _allSheets.IsChecked == true,
    };

    /// <summary>
    /// Null counts as empty. Every action returns early on an empty search term.
    /// </summary>
    private string Needle => _find.Text ?? "";

    // ---------- Suchen ----------

    /// <summary>Nächsten/vorherigen Treffer anfahren (auch blattübergreifend).</summary>
    private void Find(bool forward)
    {
        var doc = _doc();
        if (doc is null || _view.Sheet is null || Needle.Length == 0) return;
        // An open cell edit is committed first so the search sees the current cell text. If the
        // commit fails, the search is not run.
        if (!_view.CommitEdit()) return;

        var hit = doc.FindNext(_view.Sheet, _view.ActiveCell, Options(), forward);
        if (hit is null)
        {
            _status.Text = $"„{Needle}“ wurde nicht gefunden.";
            return;
        }
        // Switching sheets focuses the grid; the box being typed in keeps the keyboard, so Enter
        // goes on searching.
        TextBox? typing = _find.IsKeyboardFocusWithin ? _find : _replace.IsKeyboardFocusWithin ? _replace : null;
        _navigate(hit.Sheet, hit.Pos);
        typing?.Focus();
        _status.Text = $"Gefunden: {hit.Sheet.Name}!{hit.Pos}";
    }

    /// <summary>Markiert alle Treffer auf dem aktuellen Blatt als Bereichsauswahl.</summary>
    private void FindAll()
    {
        var doc = _doc();
        if (doc is null || _view.Sheet is null || Needle.Length == 0) return;

        // The selection can only cover the current sheet, so "all sheets" is switched off on a
        // copy of the options. The toggle itself stays unchanged.
        var results = doc.FindAll(_view.Sheet, Options() with { AllSheets = false });
        if (results.Count == 0)
        {
            _status.Text = $"„{Needle}“ wurde auf diesem Blatt nicht gefunden.";
            return;
        }
        // results is non-empty here, so Aggregate without a seed cannot throw. The first match
        // becomes the active cell.
        var bbox = results.Select(r => CellRange.Single(r.Pos)).Aggregate((a, b) => a.Union(b));
        _view.SelectRange(bbox, results[0].Pos);
        _status.Text = $"{results.Count} Treffer auf „{_view.Sheet.Name}“ (Bereich {bbox} markiert).";
    }

    // ---------- Ersetzen ----------

    /// <summary>Ersetzt den Treffer der Auswahlzelle und springt zum nächsten.</summary>
    private void ReplaceOne()
    {
        var doc = _doc();
        if (doc is null || _view.Sheet is null || Needle.Length == 0) return;
        if (!_view.CommitEdit()) return;
        try
        {
            // A false result means the active cell held no match, so the status text is left as
            // is. Errors from the document are shown as status text.
            if (doc.ReplaceInCell(_view.Sheet, _view.ActiveCell, Options(), _replace.Text ?? ""))
                _status.Text = $"{_view.ActiveCell} ersetzt.";
        }
        catch (Exception ex) { _status.Text = ex.Message; return; }
        // This runs even when nothing was replaced. Pressing Replace on a non-matching cell
        // therefore just moves to the next match; after an error its message stays shown.
        Find(true);
    }

    private void ReplaceAll()
    {
        var doc = _doc();
        if (doc is null || _view.Sheet is null || Needle.Length == 0) return;
        if (!_view.CommitEdit()) return;
        try
        {
            // The options passed here include the all-sheets toggle, so the replace scope follows
            // it.
            var n = doc.ReplaceAll(_view.Sheet, Options(), _replace.Text ?? "");
            _status.Text = n == 0 ? $"„{Needle}“ wurde nicht gefunden."
                                  : $"{n} Zelle(n) ersetzt. (Rückgängig mit Strg+Z)";
        }
        catch (Exception ex) { _status.Text = ex.Message; }
    }
}

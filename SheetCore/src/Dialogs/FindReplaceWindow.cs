/*
 * Provides a non-modal find/replace window that works on the main window's current document and
 * sheet view. The constructor builds a five-row grid with the search box, the replacement box, the
 * option check boxes, a status line and the buttons, and wires each button to Find, FindAll,
 * ReplaceOne or ReplaceAll. Each handler fetches the document and view from the main window at
 * click time and reads the check boxes through Options(). Outcomes and exception messages go to
 * the status line instead of message boxes. ShowMode switches between the find-only and
 * find-and-replace layouts, and it shows the window only when it is not already visible.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SheetCore.Core;
using SheetCore.Controls;

namespace SheetCore.Dialogs;

/// <summary>
/// Nicht-modales Suchen/Ersetzen.
/// </summary>
public sealed class FindReplaceWindow : NeonWindow
{
    /// <summary>
    /// Supplies Document, View and NavigateTo to every handler, and also serves as Owner so this
    /// window stays with the main window.
    /// </summary>
    private readonly MainWindow _main;
    private readonly TextBox _find;
    private readonly TextBox _replace;
    private readonly CheckBox _matchCase;
    private readonly CheckBox _wholeCell;
    private readonly CheckBox _inFormulas;
    private readonly CheckBox _allSheets;
    private readonly TextBlock _status;
    private readonly FrameworkElement _replaceLabel;
    /// <summary>
    /// Groups only the two replace buttons, so ShowMode can hide both with a single Visibility
    /// switch.
    /// </summary>
    private readonly StackPanel _replaceButtons;

    public FindReplaceWindow(MainWindow main)
    {
        _main = main;
        Owner = main;
        Title = "Suchen und Ersetzen";
        // Manual placement lets the Loaded handler's Left/Top take effect instead of a
        // system-chosen position.
        WindowStartupLocation = WindowStartupLocation.Manual;
        ShowActivated = true;

        var grid = new Grid { MinWidth = 460 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Rows are 0 search, 1 replacement, 2 options, 3 status, 4 buttons; all size to their
        // content.
        for (var i = 0; i < 5; i++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        _find = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        _replace = new TextBox { Margin = new Thickness(0, 0, 0, 8) };
        AddRow(grid, 0, "Suchen nach:", _find);
        _replaceLabel = AddRow(grid, 1, "Ersetzen durch:", _replace);

        var options = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        _matchCase = new CheckBox { Content = "Groß-/Kleinschreibung", Margin = new Thickness(0, 0, 16, 6) };
        _wholeCell = new CheckBox { Content = "Gesamten Zellinhalt vergleichen", Margin = new Thickness(0, 0, 16, 6) };
        // Searching in formulas is the only option that starts checked.
        _inFormulas = new CheckBox { Content = "In Formeln suchen", IsChecked = true, Margin = new Thickness(0, 0, 16, 6) };
        _allSheets = new CheckBox { Content = "Alle Blätter", Margin = new Thickness(0, 0, 16, 6) };
        options.Children.Add(_matchCase);
        options.Children.Add(_wholeCell);
        options.Children.Add(_inFormulas);
        options.Children.Add(_allSheets);
        Grid.SetRow(options, 2);
        Grid.SetColumnSpan(options, 2);
        grid.Children.Add(options);

        _status = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, MinHeight = 18 };
        _status.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        Grid.SetRow(_status, 3);
        Grid.SetColumnSpan(_status, 2);
        grid.Children.Add(_status);

        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        var prev = new Button { Content = "◀ Zurück", Margin = new Thickness(6, 0, 0, 6) };
        // IsDefault makes Enter in either text box run a forward search, and IsCancel on the close
        // button lets Escape close the window.
        var next = new Button { Content = "Weitersuchen ▶", Margin = new Thickness(6, 0, 0, 6), IsDefault = true };
        next.SetResourceReference(StyleProperty, "PrimaryButton");
        var all = new Button { Content = "Alle markieren", Margin = new Thickness(6, 0, 0, 6) };
        _replaceButtons = new StackPanel { Orientation = Orientation.Horizontal };
        var rep = new Button { Content = "Ersetzen", Margin = new Thickness(6, 0, 0, 6) };
        var repAll = new Button { Content = "Alle ersetzen", Margin = new Thickness(6, 0, 0, 6) };
        _replaceButtons.Children.Add(rep);
        _replaceButtons.Children.Add(repAll);
        var close = new Button { Content = "Schließen", Margin = new Thickness(6, 0, 0, 6), IsCancel = true };
        close.Click += (_, _) => Close();
        buttons.Children.Add(prev);
        buttons.Children.Add(next);
        buttons.Children.Add(all);
        buttons.Children.Add(_replaceButtons);
        buttons.Children.Add(close);
        Grid.SetRow(buttons, 4);
        Grid.SetColumnSpan(buttons, 2);
        grid.Children.Add(buttons);

        next.Click += (_, _) => Find(true);
        prev.Click += (_, _) => Find(false);
        all.Click += (_, _) => FindAll();
        rep.Click += (_, _) => ReplaceOne();
        repAll.Click += (_, _) => ReplaceAll();

        Content = grid;

        Loaded += (_, _) =>
        {
            // Right-aligns the window 40 px inside the main window's right edge, e.g. main Left
            // 100 and width 1200 with a 500-wide dialog gives 100 + 1200 - 500 - 40 = 760.
            Left = _main.Left + _main.ActualWidth - ActualWidth - 40;
            Top = _main.Top + 150;
            _find.Focus();
            _find.SelectAll();
        };
    }

    /// <summary>Modus wählen (Suchen / Ersetzen), ggf. Suchbegriff übernehmen.</summary>
    public void ShowMode(bool replace, string? initialText)
    {
        // _replaceLabel is only the label from AddRow, so the text box must be hidden separately.
        _replaceLabel.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        _replace.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        _replaceButtons.Visibility = replace ? Visibility.Visible : Visibility.Collapsed;
        Title = replace ? "Suchen und Ersetzen" : "Suchen";
        // A null or empty initial text keeps whatever was searched last.
        if (!string.IsNullOrEmpty(initialText)) _find.Text = initialText;
        // Activate also brings an already open window to the front.
        if (!IsVisible) Show();
        Activate();
        _find.Focus();
        _find.SelectAll();
    }

    /// <summary>
    /// Returns the label rather than the box, so the caller can hide it separately.
    /// </summary>
    private static FrameworkElement AddRow(Grid grid, int row, string label, Control box)
    {
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 8) };
        l.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        Grid.SetRow(l, row);
        Grid.SetRow(box, row);
        Grid.SetColumn(box, 1);
        grid.Children.Add(l);
        grid.Children.Add(box);
        return l;
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true turns an unset or indeterminate box
    /// into false.
    /// </summary>
    private FindOptions Options() => new(_find.Text)
    {
        MatchCase = _matchCase.IsChecked == true,
        WholeCell = _wholeCell.IsChecked == true,
        InFormulas = _inFormulas.IsChecked == true,
        AllSheets = _allSheets.IsChecked == true,
    };

    private void Find(bool forward)
    {
        var doc = _main.Document;
        var view = _main.View;
        // With no document, no sheet or an empty search term, the click does nothing and the
        // status text stays as it was.
        if (doc is null || view.Sheet is null || _find.Text.Length == 0) return;
        // noch laufende/geparkte Zelleingabe übernehmen (bei Fehlern bleibt sie zum Korrigieren offen)
        if (!view.CommitEdit(0, 0, checkDocked: false)) return;
        // The search starts at the active cell and runs in the chosen direction. A null result
        // means no match.
        var result = doc.FindNext(view.Sheet, view.ActiveCell, Options(), forward);
        if (result is null)
        {
            _status.Text = $"„{_find.Text}“ wurde nicht gefunden.";
            return;
        }
        _main.NavigateTo(result.Sheet, result.Pos);
        // The sheet name is part of the text because, with "Alle Blätter" checked, the match may
        // be on a sheet other than the current one.
        _status.Text = $"Gefunden: {result.Sheet.Name}!{result.Pos}";
    }

    private void FindAll()
    {
        var doc = _main.Document;
        var view = _main.View;
        if (doc is null || view.Sheet is null || _find.Text.Length == 0) return;
        // Nur das aktuelle Blatt – über alle Blätter zugleich lässt sich schlecht navigieren.
        var results = doc.FindAll(view.Sheet, Options() with { AllSheets = false });
        if (results.Count == 0)
        {
            _status.Text = $"„{_find.Text}“ wurde auf diesem Blatt nicht gefunden.";
            return;
        }
        // Folds one single-cell range per hit into one range with Union. Aggregate without a seed
        // throws on an empty list, which is why the zero-hit check has to come first.
        var bbox = results.Select(r => CellRange.Single(r.Pos)).Aggregate((a, b) => a.Union(b));
        // The first hit becomes the selection anchor.
        view.SelectRange(bbox, anchor: results[0].Pos);
        _status.Text = $"{results.Count} Treffer auf „{view.Sheet.Name}“ (Bereich {bbox} markiert).";
    }

    private void ReplaceOne()
    {
        var doc = _main.Document;
        var view = _main.View;
        if (doc is null || view.Sheet is null || _find.Text.Length == 0) return;
        if (!view.CommitEdit(0, 0, checkDocked: false)) return;
        // Ersetzen bezieht sich auf die aktive Zelle – vorher weitersuchen ist üblich
        try
        {
            // If nothing was replaced, the status is not changed here.
            if (doc.ReplaceInCell(view.Sheet, view.ActiveCell, Options(), _replace.Text))
                _status.Text = $"{view.ActiveCell} ersetzt.";
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            return;
        }
        // Moves on to the next match, also when nothing was replaced; after an error its message
        // stays.
        Find(true);
    }

    private void ReplaceAll()
    {
        var doc = _main.Document;
        var view = _main.View;
        if (doc is null || view.Sheet is null || _find.Text.Length == 0) return;
        if (!view.CommitEdit(0, 0, checkDocked: false)) return;
        try
        {
            // Unlike FindAll, this passes the "Alle Blätter" option through unchanged.
            var count = doc.ReplaceAll(view.Sheet, Options(), _replace.Text);
            _status.Text = count == 0 ? $"„{_find.Text}“ wurde nicht gefunden."
                : $"{count} Zelle(n) ersetzt. (Rückgängig mit Strg+Z)";
        }
        catch (Exception ex)
        {
            // The window stays open with the message so the input can be corrected.
            _status.Text = ex.Message;
        }
    }
}

/*
 * Asks the user for a single value or a block of text in a modal dialog and returns it, or null if
 * cancelled. The static Show method is the only way to open it: it builds the dialog, runs
 * ShowDialog, and reads the text box only when the result is true. An optional validate callback
 * receives the text on OK and returns an error message to keep the dialog open, or null to accept
 * the input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SheetCore.Controls;

namespace SheetCore.Dialogs;

/// <summary>Einfacher Eingabedialog im App-Design (Zeilenname, Argumente-Vorlage ...).</summary>
public sealed class InputDialog : NeonWindow
{
    private readonly TextBox _box;
    /// <summary>
    /// When null, any text, including an empty one, is accepted.
    /// </summary>
    private readonly Func<string, string?>? _validate;
    private readonly TextBlock _error;

    private InputDialog(string title, string prompt, string value, Func<string, string?>? validate, bool multiline)
    {
        Title = title;
        _validate = validate;

        var panel = new StackPanel { MinWidth = 340 };
        var label = new TextBlock { Text = prompt, Margin = new Thickness(0, 4, 0, 8), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");

        _box = new TextBox { Text = value };
        if (multiline)
        {
            _box.AcceptsReturn = true;
            _box.TextWrapping = TextWrapping.Wrap;
            _box.Height = 110;
            _box.VerticalContentAlignment = VerticalAlignment.Top;
            _box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        _error = new TextBlock { Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, MaxWidth = 420 };
        _error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // In multiline mode OK is not the default button, so Enter inserts a line break in the box
        // instead of confirming.
        var ok = new Button { Content = "OK", IsDefault = !multiline };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        ok.Click += (_, _) => TryAccept();
        // Escape or this button closes the dialog with a non-true result and skips validation, so
        // Show returns null.
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);

        panel.Children.Add(label);
        panel.Children.Add(_box);
        panel.Children.Add(_error);
        panel.Children.Add(buttons);
        Content = panel;

        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }

    private void TryAccept()
    {
        // An error message stays visible until the dialog closes and is replaced on the next
        // failed attempt.
        var error = _validate?.Invoke(_box.Text);
        if (error is not null)
        {
            _error.Text = error;
            _error.Visibility = Visibility.Visible;
        }
        else DialogResult = true;
    }

    /// <summary>Zeigt den Dialog; gibt den eingegebenen Text zurück oder null (abgebrochen).</summary>
    public static string? Show(Window owner, string title, string prompt, string value = "",
        Func<string, string?>? validate = null, bool multiline = false)
    {
        var dlg = new InputDialog(title, prompt, value, validate, multiline) { Owner = owner };
        return dlg.ShowDialog() == true ? dlg._box.Text : null;
    }
}

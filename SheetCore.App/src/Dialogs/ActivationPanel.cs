/*
 * Builds the blocking licence screen: a themed border holding a scrollable card with an optional
 * account button, a product-key field, a paste button, an error line, a progress bar and the key
 * activation button. Account activation is offered only when the platform reports account sign-in
 * as available. Both activation paths share one busy state through SetBusy, show failures in the
 * error line and raise Activated with the LicenseInfo on success. An account activation may return
 * licence options instead of info; each option then becomes a button that calls the account
 * activation again with the earlier result and the chosen reference.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.VisualTree;
using Peldevio.Ui;
using SheetCore.App.Services;
namespace SheetCore.App.Dialogs;

/// <summary>The blocking licence entry screen: activation with the account
/// or with a product key.</summary>
public sealed class ActivationPanel : Avalonia.Controls.Border
{
    /// <summary>
    /// Read through KeyText rather than Text, so uncommitted IME composition is counted too.
    /// </summary>
    private readonly TextBox _key;
    private readonly TextBlock _error;
    /// <summary>
    /// _account is assigned only when account sign-in is available and otherwise stays null, so
    /// SetBusy checks it before use.
    /// </summary>
    private readonly Button _activate, _account;
    /// <summary>
    /// Filled with one button per licence option after an account activation that needs a choice;
    /// hidden until then.
    /// </summary>
    private readonly StackPanel _choices;
    private readonly ProgressBar _busy;

    /// <summary>Raised as soon as the activation succeeded.</summary>
    public event EventHandler<LicenseInfo>? Activated;

    /// <summary>
    /// appName only appears in the intro text; previousError is shown at once unless it is empty or
    /// the plain not-yet-activated message.
    /// </summary>
    public ActivationPanel(string appName, string? previousError)
    {
        _key = new TextBox
        {
            Watermark = "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX",
            FontFamily = new FontFamily("monospace"),
            FontSize = 16,
            MinHeight = 46,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        _error = new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false, FontSize = 13 };
        _choices = new StackPanel { Spacing = 8, IsVisible = false };
        _busy = new ProgressBar { IsIndeterminate = true, IsVisible = false, Height = 4 };

        // A resource binding rather than a one-time lookup, so the background follows later theme
        // changes.
        Bind(BackgroundProperty, this.GetResourceObservable("AppBackground"));

        Console.WriteLine($"PeldevioOffice: Geraete-Kennung {License.MyDevice}");

        var card = new Border { MaxWidth = 460, Padding = new Thickness(24, 26), Margin = new Thickness(16), VerticalAlignment = VerticalAlignment.Center };
        card.Classes.Add("card");
        var stack = new StackPanel { Spacing = 12 };
        // Also decides button weight further down: with an account the account button is primary
        // and the key button a ghost, without one the key button is primary.
        var accountAvailable = Platform.Current.AccountSignInAvailable;
        // A missing or unreadable logo is ignored and the screen is built without it.
        try
        {
            using var logo = AssetLoader.Open(new Uri("avares://SheetCore.App/Assets/logo.png"));
            stack.Children.Add(new Image { Source = new Avalonia.Media.Imaging.Bitmap(logo),
                Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Center });
        }
        catch { /* the logo is decorative */ }
        stack.Children.Add(new TextBlock { Text = "PeldevioOffice aktivieren", Classes = { "h1" } });
        stack.Children.Add(new TextBlock
        {
            Text = (accountAvailable
                       ? $"Für {appName} auf Android wird eine PeldevioOffice-Lizenz benötigt. " +
                         "Mit deinem GalvoVel-Konto (Firma oder privat) geht das mit einem Tipp – " +
                         "oder gib einen Produktschlüssel ein. "
                       : $"Für {appName} auf Android wird ein Produktschlüssel benötigt. ") +
                   "Eine PeldevioOffice-Lizenz gilt für SheetCore, WriteCore, PageSight, " +
                   "SlideBeam, ViseNotes, ScanGate und VectorSlate – auf diesem Gerät " +
                   "muss nur einmal aktiviert werden. Danach funktioniert alles ohne " +
                   "Internet.",
            TextWrapping = TextWrapping.Wrap,
            Classes = { "dim" },
        });
        if (accountAvailable)
        {
            _account = UiKit.Primary("Mit GalvoVel aktivieren", () => _ = ActivateWithAccountAsync(null, null));
            _account.HorizontalAlignment = HorizontalAlignment.Left;
            _account.HorizontalContentAlignment = HorizontalAlignment.Center;
            _account.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(_account);
            // Placed directly under the account button so licence options appear next to it.
            stack.Children.Add(_choices);       // org/license choice (if the account has several)
        }
        stack.Children.Add(new TextBlock
        {
            Text = accountAvailable ? "ODER MIT PRODUKTSCHLÜSSEL" : "PRODUKTSCHLÜSSEL",
            Classes = { "label" }, Margin = new Thickness(0, 6, 0, -4),
        });
        // Requests capitals and no suggestions from on-screen keyboards, since the key is an
        // uppercase code and word suggestions would only get in the way.
        TextInputOptions.SetUppercase(_key, true);              // product key: CAPS on keyboards
        TextInputOptions.SetAutoCapitalization(_key, true);
        TextInputOptions.SetShowSuggestions(_key, false);
        stack.Children.Add(_key);
        var paste = UiKit.Ghost("Aus Zwischenablage einfügen", () => _ = PasteAsync());
        paste.Focusable = false;        // the focus stays in the key field
        paste.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(paste);

        _error.Bind(TextBlock.ForegroundProperty, _error.GetResourceObservable("Danger"));
        // The exact not-activated text is excluded, so a device that has simply never been
        // activated opens without an error.
        if (!string.IsNullOrEmpty(previousError) && previousError != "Noch nicht aktiviert.")
        {
            _error.Text = previousError;
            _error.IsVisible = true;
        }
        stack.Children.Add(_error);
        stack.Children.Add(_busy);

        // Ghost style when the account button is primary, otherwise the primary button.
        _activate = accountAvailable
            ? UiKit.Ghost("Mit Schlüssel aktivieren", () => _ = ActivateAsync())
            : UiKit.Primary("Aktivieren", () => _ = ActivateAsync());
        // Not focusable, so tapping it leaves the focus in the key field.
        _activate.Focusable = false;
        _activate.HorizontalAlignment = HorizontalAlignment.Left;
        _activate.HorizontalContentAlignment = HorizontalAlignment.Center;
        stack.Children.Add(_activate);

        stack.Children.Add(new TextBlock
        {
            Text = "Den Schlüssel erhältst du von deinem Firmen-Administrator " +
                   "(updates.example). " +
                   $"Gerät: {Platform.Current.DeviceName}",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Classes = { "mute" }});

        card.Child = stack;
        Child = new ScrollViewer { Content = card };

        // Enter starts key activation; marking it handled stops further processing of that key.
        _key.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _ = ActivateAsync(); e.Handled = true; } };
    }

    /// <summary>The key field's text, including uncommitted IME preedit text
    /// inserted at the caret.</summary>
    private string KeyText()
    {
        var committed = _key.Text ?? "";
        // The preedit lives on the TextPresenter inside the TextBox template; when none is found
        // yet it is null and only the committed text is used.
        var preedit = _key.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.TextPresenter>()
                          .FirstOrDefault()?.PreeditText;
        if (string.IsNullOrEmpty(preedit)) return committed;
        // The caret is clamped so Insert cannot go out of range; e.g. committed "ABCDE", caret 5
        // and preedit "F" give "ABCDEF".
        var caret = Math.Clamp(_key.CaretIndex, 0, committed.Length);
        return committed.Insert(caret, preedit);
    }

    private async Task PasteAsync()
    {
        try
        {
            // Without a top level or clipboard this awaits null and falls through to the no-text
            // message.
            var text = await (TopLevel.GetTopLevel(this)?.Clipboard?.TryGetTextAsync() ?? Task.FromResult<string?>(null));
            if (string.IsNullOrWhiteSpace(text)) { ShowError("Die Zwischenablage enthält keinen Text."); return; }
            // The normalised key if one is recognised, else the trimmed text.
            var norm = License.NormalizeKey(text);
            // A recognised key replaces the field in normalised form; anything else is kept
            // trimmed, so ActivateAsync can report how many characters it found.
            _key.Text = norm.Length > 0 ? norm : text.Trim();
            // Moves the caret to the end so typing continues after the pasted text.
            _key.CaretIndex = _key.Text.Length;
            _error.IsVisible = false;
        }
        catch (Exception ex) { ShowError("Einfügen fehlgeschlagen: " + ex.Message); }
    }

    private void ShowError(string text) { _error.Text = text; _error.IsVisible = true; }

    /// <summary>
    /// Disables every button that can start an activation, including the option buttons, and clears
    /// an old error when work begins.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _activate.IsEnabled = !busy;
        if (_account != null) _account.IsEnabled = !busy;
        foreach (var b in _choices.Children.OfType<Button>()) b.IsEnabled = !busy;
        _busy.IsVisible = busy;
        if (busy) _error.IsVisible = false;
    }

    /// <summary>Activation with the GalvoVel account.</summary>
    private async Task ActivateWithAccountAsync(License.AccountActivation? previous, string? choice)
    {
        // Checks _activate even on the account path: SetBusy disables it during any activation, so
        // a second tap while one runs returns here.
        if (!_activate.IsEnabled) return;            // Anti-Doppel-Lauf
        SetBusy(true);
        try
        {
            // First call passes null for both; an option button passes the earlier result and its
            // reference.
            var result = await License.ActivateWithAccountAsync(UpdateService.DisplayVersion, previous, choice);
            if (result.Info is { } info) { Activated?.Invoke(this, info); return; }

            // Several licences: let the user choose.
            _choices.Children.Clear();
            _choices.Children.Add(new TextBlock { Text = "Welche Lizenz soll PeldevioOffice nutzen?",
                TextWrapping = TextWrapping.Wrap, Classes = { "dim" } });
            // Each option becomes a button such as "Label (3 frei)", where the number is the free
            // count.
            foreach (var (reference, label, free) in result.Options)
            {
                var option = UiKit.Ghost($"{label} ({free} frei)",
                    () => _ = ActivateWithAccountAsync(result, reference));
                option.HorizontalAlignment = HorizontalAlignment.Stretch;
                _choices.Children.Add(option);
            }
            _choices.IsVisible = true;
        }
        catch (AccountSignInException ex) when (ex.Code == "canceled")
        {
            // dismissed – stay on the screen, no error
        }
        catch (AccountSignInException ex)
        {
            // A cancelled sign-in is caught silently above; "no_account" gets its own hint, any
            // other code shows the exception message.
            ShowError(ex.Code == "no_account"
                ? "Auf diesem Gerät ist kein GalvoVel-Konto angemeldet. " +
                  "Bitte in Vise Yard anmelden oder den Produktschlüssel eingeben."
                : ex.Message);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }

    private async Task ActivateAsync()
    {
        if (!_activate.IsEnabled) return;            // Anti-Doppel-Lauf
        SetBusy(true);
        try
        {
            var text = KeyText();
            // An empty normalised key means the text is not a valid key; counting ASCII letters
            // and digits gives a precise message, e.g. "ABCDE-FGH" reports 8.
            if (License.NormalizeKey(text).Length == 0)
            {
                var typed = text.Count(char.IsAsciiLetterOrDigit);
                throw new InvalidOperationException(typed == 0
                    ? "Bitte den Produktschlüssel eingeben (25 Zeichen, 5 Gruppen zu je 5)."
                    : "Der Produktschlüssel hat 25 Zeichen (5 Gruppen zu je 5) – " +
                      $"erkannt wurden {typed}.");
            }
            // Differs only when preedit text was merged in, so the field then shows what is
            // actually sent.
            if (_key.Text != text) _key.Text = text;
            // The raw text, not the normalised key, is passed on.
            var info = await License.ActivateAsync(text, UpdateService.DisplayVersion);
            Activated?.Invoke(this, info);
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { SetBusy(false); }
    }
}

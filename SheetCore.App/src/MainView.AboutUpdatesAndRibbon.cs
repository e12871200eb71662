/*
 * Builds the About dialog, the shortcut help, the update check with download and install, and the
 * ribbon toolbar for the main view. The About dialog can start a manual update check, which shares
 * its path with the startup check. Only one update run can be active at a time, tracked in
 * _updateRunning. Ribbon tabs are built on first selection and cached in _tabs by key. Clearing
 * that cache and reselecting the current tab rebuilds the ribbon. The static helpers at the end
 * compose tool buttons, menus and grouped strips for the tab builders.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Peldevio.Ui;
using Material.Icons;
using SheetCore.App.Services;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Assembles the dialog content top to bottom, then shows it with two buttons; the returned
    /// index 1 means the second button, which starts a manual update check once the dialog has
    /// closed.
    /// </summary>
    private async Task ShowAboutAsync()
    {
        var panel = new StackPanel { Spacing = 6 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        // If the logo asset cannot be opened or decoded, the exception is swallowed and the header
        // shows only the title.
        try
        {
            using var logo = AssetLoader.Open(new Uri("avares://SheetCore.App/Assets/logo.png"));
            header.Children.Add(new Image { Source = new Avalonia.Media.Imaging.Bitmap(logo), Width = 68, Height = 68 });
        }
        catch { /* ohne Grafik */ }
        var title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var brand = new TextBlock { FontSize = 26, LetterSpacing = 2 };
        // The brand name is two runs in one TextBlock, so the accent colour and semibold weight
        // apply only to the first word.
        brand.Inlines!.Add(new Avalonia.Controls.Documents.Run("PELDEVIO") { FontWeight = FontWeight.SemiBold, Foreground = Peldevio.Ui.Palette.Brush("Accent") });
        brand.Inlines.Add(new Avalonia.Controls.Documents.Run("SHEET") { FontWeight = FontWeight.Light });
        title.Children.Add(brand);
        title.Children.Add(new TextBlock { Text = "Version " + UpdateService.DisplayVersion + " · " + Platform.Current.Name, Classes = { "dim" } });
        header.Children.Add(title);
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = "Tabellenkalkulation für Linux und Android: Excel-Dateien (.xlsx) öffnen, bearbeiten und erstellen – mit " +
                   "Formeln (Deutsch/Englisch), Formaten, verbundenen Zellen, fixierten Bereichen, Sortieren, " +
                   "Suchen & Ersetzen, CSV-Import/-Export und Mehrfach-Rückgängig.",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 10, 0, 0)
        });
        // Shows the platform's data directory so users can find where settings are stored.
        panel.Children.Add(new TextBlock
        {
            Text = "Einstellungen: " + Platform.Current.DataDirectory +
                   "\n\nVerwendete Bibliotheken: ClosedXML (MIT), Open XML SDK (MIT), Avalonia (MIT), " +
                   "Material Design Icons (Apache 2.0), Schrift Carlito (SIL OFL 1.1), Inter (SIL OFL 1.1).",
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Classes = { "mute" }, Margin = new Avalonia.Thickness(0, 6, 0, 0)
        });
        var creator = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
        creator.Children.Add(new TextBlock { Text = "Ein Programm von GalvoVel · ", Classes = { "dim" }, VerticalAlignment = VerticalAlignment.Center });
        var website = new Button { Content = "galvovel.example", Padding = new Avalonia.Thickness(0), Background = Brushes.Transparent, BorderThickness = new Avalonia.Thickness(0), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        // Binding to the resource observable instead of reading the brush once lets the link
        // colour follow later changes to the "Accent" resource.
        website.Bind(TemplatedControl.ForegroundProperty, website.GetResourceObservable("Accent"));
        website.Click += (_, _) => Platform.Current.OpenUrl("https://galvovel.example");
        creator.Children.Add(website);
        panel.Children.Add(creator);
        // The year comes from the local clock each time the dialog opens.
        panel.Children.Add(new TextBlock { Text = "© " + DateTime.Now.Year + " GalvoVel", FontSize = 11, Classes = { "mute" } });
        // The licence line appears only on platforms that require a licence and only for a valid
        // one. The label and expiry parts are left out when they are null.
        if (Platform.Current.RequiresLicense)
        {
            var license = License.Current();
            if (license is { Valid: true })
                panel.Children.Add(new TextBlock
                {
                    Text = "Lizenz: PeldevioOffice für Android · " + license.Company + (license.Label is null ? "" : " (" + license.Label + ")") +
                           " · Schlüssel " + license.Key + (license.Expires is null ? "" : " · gültig bis " + license.Expires),
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12, Classes = { "dim" }, Margin = new Avalonia.Thickness(0, 6, 0, 0)
                });
        }
        // Each toggle writes and saves the setting at once, so closing the dialog with either
        // button keeps the change.
        var auto = new CheckBox { Content = "Beim Start automatisch nach Updates suchen", IsChecked = _settings.CheckUpdatesOnStartup, Margin = new Avalonia.Thickness(0, 12, 0, 0) };
        auto.IsCheckedChanged += (_, _) => { _settings.CheckUpdatesOnStartup = auto.IsChecked == true; _settings.Save(); };
        panel.Children.Add(auto);
        var action = await Dialogs.ShowAsync("Über SheetCore", panel, new[] { "OK", "Nach Updates suchen" }, 0, 0, width: 520);
        if (action == 1)
            await CheckUpdatesAsync(manual: true);
    }

    /// <summary>
    /// Static help text; the middle dots separate two shortcuts that share one line.
    /// </summary>
    private Task ShowShortcutsAsync() => Dialogs.MessageAsync("Tastenkürzel",
        "F2 – Zelle bearbeiten · Alt+Enter – Zeilenumbruch in der Zelle\n" +
        "Strg+Enter – Eingabe in alle markierten Zellen\n" +
        "Strg+Pfeiltasten – zum Datenrand springen · Strg+A – Bereich/alles markieren\n" +
        "Strg+C / X / V – Kopieren / Ausschneiden / Einfügen · Strg+Umschalt+V – Werte einfügen\n" +
        "Strg+Z / Y – Rückgängig / Wiederholen · Strg+D / R – nach unten / rechts ausfüllen\n" +
        "Strg+B / I / U / 5 – Fett / Kursiv / Unterstrichen / Durchgestrichen\n" +
        "Strg+1 – Zellen formatieren · Strg+F / H – Suchen / Ersetzen · Strg+G – Gehe zu\n" +
        "Strg++ / Strg+- – Zeilen einfügen / löschen · Alt+= – AutoSumme · F4 – Bezug absolut\n" +
        "Strg+. – heutiges Datum · Strg+Bild↑/↓ – Blatt wechseln · Strg+Mausrad – Zoom");

    /// <summary>
    /// With manual set, an up-to-date result is reported and the skip option is hidden. Automatic
    /// runs stay silent when nothing is found and honour a previously skipped version.
    /// </summary>
    private async Task CheckUpdatesAsync(bool manual)
    {
        // This guard stops a second check, for example from the About dialog during the startup
        // check; the finally block clears it on every return path.
        if (_updateRunning) return;
        _updateRunning = true;
        try
        {
            Core.Updates.UpdateOffer? offer;
            // A failed check shows an error in both modes and ends the run.
            try { offer = await UpdateService.CheckAsync(manual); }
            catch (Exception ex) { await ShowError("Die Update-Prüfung ist fehlgeschlagen. Besteht eine Internetverbindung?\n\nDetails: " + ex.Message); return; }
            if (offer is null) { if (manual) await Dialogs.MessageAsync("Updates", "SheetCore ist auf dem neuesten Stand (Version " + UpdateService.DisplayVersion + ")."); return; }
            // The skip key pairs version and commit, e.g. "2.0" and "abc123" give "2.0-abc123", so
            // a new build of the same version is offered again.
            var key = offer.Version + "-" + offer.Commit;
            if (!manual && _settings.SkippedUpdate == key) return;
            // Bytes are converted to megabytes with one decimal, e.g. 5242880 gives " (5.0 MB)"
            // (the separator follows the current culture); a size of zero or less omits the part.
            var size = offer.Size > 0 ? $" ({offer.Size / 1024.0 / 1024:0.0} MB)" : "";
            var install = Platform.Current.UpdatesViaStore ? "In Vise Yard öffnen" : "Jetzt installieren";
            // Choice indexes are 0 install, 1 later, 2 skip; index 2 exists only in automatic
            // runs, and any other result except 0 just ends the run.
            var choice = await Dialogs.MessageAsync("Neue Version verfügbar", $"SheetCore {offer.Label} ist verfügbar{size}.\nInstalliert ist {UpdateService.DisplayVersion}.",
                DialogKind.Info, manual ? new[] { install, "Später" } : new[] { install, "Später", "Überspringen" });
            if (choice == 2) { _settings.SkippedUpdate = key; _settings.Save(); return; }
            if (choice != 0) return;
            // On store-updated platforms the store takes over and nothing is downloaded here.
            if (Platform.Current.UpdatesViaStore) { Platform.Current.OpenStore(); return; }

            var bar = new Avalonia.Controls.ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
            var label = new TextBlock { Text = "Lade herunter …", Classes = { "dim" } };
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(label); panel.Children.Add(bar);
            var cts = new CancellationTokenSource();
            // The progress dialog is not awaited. Its continuation cancels the download whenever
            // the dialog completes, whether the user pressed cancel or the code closed it.
            var dialog = Dialogs.ShowAsync("Update", panel, new[] { "Abbrechen" }, -1, 0, width: 520);
            dialog.ContinueWith(_ => cts.Cancel(), TaskScheduler.FromCurrentSynchronizationContext());
            string file;
            try
            {
                // Progress reports fractions from 0 to 1, matching the bar's range; 0.42 shows "42
                // %". Progress<T> raises its callback on the context captured at construction,
                // here the UI thread.
                file = await UpdateService.DownloadAsync(offer, new Progress<double>(v => { bar.Value = v; label.Text = $"Lade herunter … {v * 100:0} %"; }), cts.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { Dialogs.CancelTop(); await ShowError("Das Update konnte nicht geladen werden.\n\nDetails: " + ex.Message); return; }
            // Closes the progress dialog after a successful download; the cancel this triggers has
            // no effect on the finished download.
            if (!dialog.IsCompleted) Dialogs.CancelTop();
            try
            {
                // On mobile, unsaved work must be confirmed as discardable before installing;
                // declining ends the run with the file already downloaded.
                if (_mobile && !await ConfirmDiscardAsync()) return;
                // The platform may return a notice to show; null means there is nothing to tell.
                var notice = await Platform.Current.InstallUpdateAsync(file);
                if (notice != null) await Dialogs.MessageAsync("Update", notice);
            }
            catch (Exception ex) { await Dialogs.MessageAsync("Update", "Die Installation konnte nicht gestartet werden.\n\nDetails: " + ex.Message); }
        }
        finally { _updateRunning = false; }
    }

    /// <summary>
    /// Marks the matching radio button by its Tag, then shows the cached tab or builds it once.
    /// Unknown keys get the start tab but are cached under their own key. The two refresh calls
    /// sync the shown controls with the current selection and view state.
    /// </summary>
    private void SelectTab(string key)
    {
        _currentTab = key;
        foreach (var rb in TabStrip.Children.OfType<RadioButton>())
            rb.IsChecked = (string?)rb.Tag == key;
        if (!_tabs.TryGetValue(key, out var c))
        {
            c = key switch { "Einfügen" => BuildInsertTab(), "Daten" => BuildDataTab(), "Ansicht" => BuildViewTab(), _ => BuildStartTab() };
            _tabs[key] = c;
        }
        RibbonHost.Content = c;
        UpdateFormatUi();
        UpdateViewToggles();
    }

    /// <summary>
    /// Dropping the cache rebuilds only the current tab now; the others are rebuilt on their next
    /// selection.
    /// </summary>
    private void RebuildRibbon()
    {
        _tabs.Clear();
        SelectTab(_currentTab);
    }

    // Werkzeuge zu einer Leiste reihen
    private static StackPanel Strip(params Control[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    // Ribbon-Registerkarte: Gruppen nebeneinander, von Trennlinien geteilt (mit Scrollbar)
    private static Control Ribbon(params Control[] groups)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 1 };
        for (int i = 0; i < groups.Length; i++)
        {
            // Separators go only between groups: three groups give group, line, group, line,
            // group.
            if (i > 0) p.Children.Add(UiKit.VSep());
            p.Children.Add(groups[i]);
        }
        // The horizontal scroll wrapper keeps wide tabs usable on narrow screens.
        return UiKit.HScroll(p);
    }

    // Menüschalter für die Leiste; items: (Name, Befehl) oder ("-", null)
    private static Button Menu(MaterialIconKind kind, string tip, string label, params (string Name, Action? Click)[] items)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        content.Children.Add(UiKit.IconLabel(kind, label));
        content.Children.Add(UiKit.Icon(MaterialIconKind.ChevronDown, 13));
        var btn = new Button { Content = content, Classes = { "tool" } };
        ToolTip.SetTip(btn, tip);
        var menu = new MenuFlyout();
        foreach (var (name, click) in items)
        {
            // A "-" entry becomes a separator and its action is ignored.
            if (name == "-") { menu.Items.Add(new Separator()); continue; }
            var mi = new MenuItem { Header = name };
            // An entry with a null action is still listed but does nothing when clicked.
            if (click != null) mi.Click += (_, _) => click();
            menu.Items.Add(mi);
        }
        btn.Flyout = menu;
        return btn;
    }

    // Zweiteiliger Farb-Schalter: Symbol + farbige Leiste + Pfeil für die Farbwahl
    private Control ColorSplit(MaterialIconKind kind, string tip, Action apply, Action<Control> pick, out Border bar)
    {
        // The Grid overlays the icon at the top and the colour bar at the bottom of the same 22 by
        // 22 cell.
        var icon = new Grid { Width = 22, Height = 22 };
        icon.Children.Add(new Material.Icons.Avalonia.MaterialIcon { Kind = kind, Width = 18, Height = 18, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center });
        // The bar is handed out so the caller can paint it with the current colour and update it
        // later.
        bar = new Border { Height = 4, CornerRadius = new CornerRadius(1), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Avalonia.Thickness(2, 0) };
        icon.Children.Add(bar);
        var tool = new Button { Content = icon, Padding = new Avalonia.Thickness(6, 4, 2, 4), Classes = { "tool" } };
        ToolTip.SetTip(tool, tip);
        tool.Click += (_, _) => apply();
        // The arrow is wider on mobile to give a larger touch target.
        var arrow = new Button { Content = UiKit.Icon(MaterialIconKind.ChevronDown, 13), Padding = new Avalonia.Thickness(1, 4), MinWidth = _mobile ? 26 : 18, Classes = { "tool" } };
        ToolTip.SetTip(arrow, tip + " – Farbe wählen");
        var strip = Strip(tool, arrow);
        // The picker receives the whole strip, not just the arrow, so it can anchor to both
        // buttons together.
        arrow.Click += (_, _) => pick(strip);
        return strip;
    }
}

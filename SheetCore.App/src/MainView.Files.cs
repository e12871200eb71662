/*
 * Implements the file side of the main view: the name box's jump to a typed reference, opening,
 * CSV export, recent files, drag and drop, window closing and back navigation, and the full-screen
 * "Datei" backstage. Every way of opening a file ends in OpenLocalPathAsync. That includes the
 * picker, drop, recent entries and external streams. It parses the file on a worker thread and
 * then hands the result to LoadDocument. Storage files without a local path, and external streams,
 * are first copied to a working copy under the cache directory. Commands that would replace or
 * leave the current document first await ConfirmDiscardAsync, which commits a pending cell edit
 * and asks about unsaved changes.
 */
using System.Runtime.Versioning;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Material.Icons;
using Peldevio.Ui;
using SheetCore.App.Controls;
using SheetCore.App.Dialogs;
using SheetCore.App.Services;
using SheetCore.Core;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Escape throws away the typed text by showing the selection's address again. Enter parses the
    /// text as a range, optionally prefixed by a sheet name and '!'.
    /// </summary>
    private void OnNameBoxKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            OnSelectionChanged();   // echte Adresse wieder anzeigen
            GridView.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key != Key.Enter || _doc is null) return;

        e.Handled = true;
        var text = (NameBox.Text ?? "").Trim();

        SheetModel? target = GridView.Sheet;
        // The last '!' splits sheet from range. For example, "'Tabelle 2'!B3" gives bang 11, sheet
        // "Tabelle 2" once the quotes are trimmed, and text "B3". A leading '!' (bang 0) is not
        // taken as a sheet prefix.
        int bang = text.LastIndexOf('!');
        if (bang > 0)
        {
            var sheetName = text[..bang].Trim('\'');
            target = _doc.FindSheet(sheetName);
            text = text[(bang + 1)..];
        }

        // An unknown sheet name leaves target null and gets the same message as an unparsable
        // range.
        if (target is null || !A1.TryParseRange(text, out var r))
        {
            ShowError("Ungültiger Bezug. Beispiele: B12, A1:D20, C:C, 5:8 oder Tabelle2!A1");
            return;
        }

        // The sheet is switched first so the range is selected on the sheet it names.
        if (!ReferenceEquals(target, GridView.Sheet)) SwitchToSheet(target);
        GridView.SelectRange(r);
        GridView.Focus();
    }

    /// <summary>
    /// Switches sheet only when needed, then selects the single cell and scrolls it into view.
    /// </summary>
    public void NavigateTo(SheetModel sheet, CellPos pos)
    {
        if (!ReferenceEquals(sheet, GridView.Sheet)) SwitchToSheet(sheet);
        GridView.SelectCell(pos.Row, pos.Col, ensureVisible: true);
    }

    /// <summary>
    /// Each back request closes only the topmost layer, in this order: dialog, backstage, cell
    /// edit, find bar, format painter. Only when none of these is open does it ask about unsaved
    /// changes and raise QuitRequested.
    /// </summary>
    private async void OnBackRequested(object? sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (Dialogs.CancelTop()) return;
        if (_backstageLayer.IsVisible) { HideBackstage(); return; }
        if (GridView.IsEditing) { GridView.CancelEdit(); return; }
        if (_find.IsVisible) { _find.Close(); return; }
        if (_formatPainter is not null) { CancelFormatPainter(); return; }
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The out values are assigned before the null check because out parameters must be set on
    /// every path. Callers may use them only when this returns true, which also requires that a
    /// pending edit committed successfully.
    /// </summary>
    private bool Prepare(out WorkbookDocument doc, out SheetModel sheet)
    {
        doc = _doc!;
        sheet = GridView.Sheet!;
        if (_doc is null || GridView.Sheet is null) return false;
        if (GridView.IsEditing && !GridView.CommitEdit()) return false;
        return true;
    }

    private void Run(System.Action action)
    {
        // Errors are shown without awaiting the dialog, so the action's caller is not blocked.
        // After the command its button doesn't keep the keyboard: typing and shortcuts go on in the
        // grid. An error dialog keeps it instead.
        try { action(); if (!_mobile) GridView.Focus(); }
        catch (Exception ex) { _ = ShowError(ex.Message); }
    }

    private Task ShowError(string message) =>
        Dialogs.MessageAsync("SheetCore", message, DialogKind.Warning);

    private Task<bool> Confirm(string title, string message) =>
        Dialogs.ConfirmAsync(title, message, "Ja", "Nein");

    /// <summary>
    /// In the compact layout a non-empty status is also shown as a toast, since the status line may
    /// not be visible.
    /// </summary>
    private void SetStatus(string text)
    {
        StatusText.Text = text;
        if (_compact && !string.IsNullOrEmpty(text)) Dialogs.Toast(text);
    }

    /// <summary>
    /// This is null while the control is not attached to a top level; the commands that need it
    /// then return without a message.
    /// </summary>
    private IStorageProvider? Storage => TopLevel.GetTopLevel(this)?.StorageProvider;

    /// <summary>Fragt bei ungespeicherten Änderungen; <c>true</c>, wenn fortgefahren werden darf.</summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        // Without a document there is nothing to lose, so callers may proceed.
        if (_doc is null) return true;
        if (GridView.IsEditing && !GridView.CommitEdit()) return false;
        if (!_doc.IsDirty) return true;

        int answer = await Dialogs.MessageAsync(
            "Änderungen speichern?",
            $"Möchten Sie die Änderungen an „{DocName}“ speichern?",
            DialogKind.Question, "Speichern", "Nicht speichern", "Abbrechen");
        // Button 0 continues only if the save succeeds, button 1 discards, and any other result
        // cancels.
        return answer switch
        {
            0 => await SaveDocumentAsync(saveAs: false),
            1 => true,
            _ => false,
        };
    }

    /// <summary>Schließen des Fensters: bei ungespeicherten Änderungen erst fragen. Ein Schließen
    /// aus dem Programm kommt von <see cref="QuitRequested"/>, das schon gefragt hat.</summary>
    private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // A close from code passes through. A user's close is cancelled at once because the event
        // cannot wait for the asynchronous prompt; after confirmation QuitRequested is raised
        // instead.
        if (e.IsProgrammatic) return;
        e.Cancel = true;
        // While a dialog is open (such as the prompt of an earlier close), it is answered first.
        if (Dialogs.HasOpenDialog) return;
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Aktualisiert die Oberfläche auf dem UI-Thread; ein Fehler darin erscheint mit
    /// <paramref name="label"/> in der Statuszeile, statt die Anwendung zu beenden.</summary>
    private void RunOnUi(string label, Action action)
    {
        // Calls from another thread re-post themselves to the UI thread and return immediately, so
        // the action runs later and its error still lands in the status line.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => RunOnUi(label, action)); return; }
        try { action(); }
        catch (Exception ex) { StatusText.Text = label + ": " + ex.Message; }
    }

    // ----------------------- Befehle: Datei -----------------------

    private async Task NewAsync()
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        // The new document gets a null location, so it has no file behind it.
        LoadDocument(WorkbookDocument.CreateNew(), null);
        GridView.Focus();
    }

    private async Task OpenAsync(bool csvOnly = false)
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync() || Storage is not { } storage) return;

        IReadOnlyList<IStorageFile> files;
        try
        {
            files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = csvOnly ? "CSV-Datei öffnen" : "Arbeitsmappe öffnen",
                AllowMultiple = false,
                FileTypeFilter = csvOnly
                    ? new[] { CsvType, FilePickerFileTypes.All }
                    : new[] { XlsxType, CsvType, FilePickerFileTypes.All },
            });
        }
        catch (Exception ex)
        {
            await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
            return;
        }
        // Cancelling the picker yields an empty list.
        if (files.Count == 0) return;
        await OpenStorageFileAsync(files[0]);
    }

    private async Task OpenStorageFileAsync(IStorageFile file)
    {
        // Files with a local path are opened in place. For others the content is read into a
        // working copy, while the location still refers to the picked file.
        if (file.TryGetLocalPath() is { } localPath)
        {
            await OpenLocalPathAsync(localPath, new StorageLocation(file));
            return;
        }
        try
        {
            var path = WorkingCopyPath(file.Name);
            // Both streams are disposed before the copy is opened, so the working copy is complete
            // and no longer held open.
            await using (var src = await file.OpenReadAsync())
            await using (var dst = File.Create(path))
                await src.CopyToAsync(dst);
            await OpenLocalPathAsync(path, new StorageLocation(file));
        }
        catch (Exception ex)
        {
            await ShowError($"„{file.Name}“ konnte nicht gelesen werden.\n\nDetails: {ex.Message}");
        }
    }

    /// <summary>
    /// Every call makes a new folder named by the first 12 hex digits of a fresh GUID, so two files
    /// with the same name don't overwrite each other's copies.
    /// </summary>
    private static string WorkingCopyPath(string fileName)
    {
        var dir = Path.Combine(Platform.Current.CacheDirectory, "dokumente", Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(dir);
        // Invalid filename characters become underscores. For example, "a:b.xlsx" becomes
        // "a_b.xlsx" where ':' is invalid. A blank result falls back to "Mappe.xlsx".
        var safe = string.Join("_", fileName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(dir, string.IsNullOrWhiteSpace(safe) ? "Mappe.xlsx" : safe);
    }

    public async Task OpenExternalAsync(Stream content, string name, string where, Func<string, Task<bool>> writeBack)
    {
        // The caller's stream is read completely into memory before this method waits for startup
        // or asks the user anything.
        var buffer = new MemoryStream();
        await content.CopyToAsync(buffer);
        buffer.Position = 0;
        content = buffer;

        // Opening waits until the view has started.
        await _startedTcs.Task;
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;
        try
        {
            var path = WorkingCopyPath(name);
            await using (var dst = File.Create(path))
                await content.CopyToAsync(dst);
            // External documents are not added to the recent list.
            await OpenLocalPathAsync(path, new ExternalLocation(name, where, writeBack), addRecent: false);
        }
        catch (Exception ex)
        {
            await ShowError($"„{name}“ konnte nicht gelesen werden.\n\nDetails: {ex.Message}");
        }
    }

    public async Task OpenLocalPathAsync(string path, DocumentLocation? location = null, bool fallbackToNew = false, bool addRecent = true)
    {
        // Without a given location the path itself becomes a local location.
        location ??= new LocalLocation(path);
        try
        {
            SetStatus($"Lade {location.FileName} …");
            // The format is chosen from the location's file name, not from the path, because a
            // working copy keeps the original name only where the picker provides one. ".csv" and
            // ".txt" are read as CSV; everything else is opened as a workbook.
            var ext = Path.GetExtension(location.FileName).ToLowerInvariant();
            var doc = await Task.Run(() => ext is ".csv" or ".txt"
                ? WorkbookDocument.FromCsv(path)
                : WorkbookDocument.Open(path));
            LoadDocument(doc, location);
            // The recent entry is optional; if the location yields none, nothing is added.
            if (addRecent && await location.ToRecentAsync() is { } recent)
                _settings.AddRecent(recent);
            SetStatus($"{location.FileName} geöffnet · {doc.Sheets.Count} Blatt/Blätter");
        }
        catch (Exception ex)
        {
            // Clears the "Lade …" status that would otherwise remain.
            StatusText.Text = "";
            var reason = ex switch
            {
                IOException => "Die Datei ist möglicherweise gesperrt oder nicht vorhanden.",
                InvalidDataException or FileFormatException => "Die Datei ist keine gültige Excel-Arbeitsmappe (.xlsx).",
                _ => "Die Datei konnte nicht gelesen werden.",
            };
            // A new empty workbook is loaded only when no document exists yet, so startup with a
            // broken file still leaves a usable view; an already open document is kept.
            if (fallbackToNew && _doc is null) LoadDocument(WorkbookDocument.CreateNew(), null);
            await ShowError($"„{location.FileName}“ konnte nicht geöffnet werden.\n\n{reason}\n\nDetails: {ex.Message}");
        }
    }

    private async Task ExportCsvAsync()
    {
        HideBackstage();
        // Prepare commits a pending edit first, so the exported sheet includes it. Doc and sheet
        // are captured here, before the dialogs are awaited.
        if (!Prepare(out var doc, out var sheet) || Storage is not { } storage) return;

        int choice = await Dialogs.ChooseAsync("Blatt als CSV speichern", new (MaterialIconKind, string, string)[]
        {
            (MaterialIconKind.FileDelimited, "Semikolon-getrennt (;)", "Für Excel in Deutschland"),
            (MaterialIconKind.FileDelimitedOutline, "Komma-getrennt (,)", "Internationaler Standard"),
            (MaterialIconKind.KeyboardTab, "Tabstopp-getrennt", "Textdatei (.txt)"),
        });
        // A negative choice means the chooser was dismissed.
        if (choice < 0) return;

        // Index 1 gives a comma and 2 a tab (saved as .txt); 0 and any other index give a
        // semicolon.
        char sep = choice switch { 1 => ',', 2 => '\t', _ => ';' };
        var ext = choice == 2 ? "txt" : "csv";

        IStorageFile? file;
        try
        {
            file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Blatt als CSV speichern",
                SuggestedFileName = $"{sheet.Name}.{ext}",
                DefaultExtension = ext,
                FileTypeChoices = new[] { CsvType },
                ShowOverwritePrompt = true,
            });
        }
        catch (Exception ex)
        {
            await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
            return;
        }
        if (file is null) return;

        try
        {
            var target = new StorageLocation(file);
            // When the chosen target has a local path the export is written there directly.
            // Otherwise it goes to a working copy that CommitAsync then hands to the target.
            var working = target.LocalPath ?? WorkingCopyPath(file.Name);
            await Task.Run(() => doc.ExportCsv(sheet, working, sep));
            await target.CommitAsync(working);
            SetStatus($"Blatt „{sheet.Name}“ als {file.Name} exportiert.");
        }
        catch (Exception ex)
        {
            await ShowError("Die CSV-Datei konnte nicht gespeichert werden.\n\nDetails: " + ex.Message);
        }
    }

    private async Task OpenRecentAsync(RecentFile recent)
    {
        HideBackstage();
        if (!await ConfirmDiscardAsync()) return;

        // Path entries whose file is gone are removed from the settings and saved before the
        // message is shown.
        if (recent.Path is not null)
        {
            if (!File.Exists(recent.Path))
            {
                _settings.Recent.Remove(recent);
                _settings.Save();
                await ShowError($"„{recent.Name}“ wurde nicht gefunden (verschoben oder gelöscht).");
                return;
            }
            await OpenLocalPathAsync(recent.Path);
            return;
        }

        // An entry with neither a path nor a usable bookmark, or with no storage provider, is left
        // alone without a message.
        if (recent.Bookmark is not null && Storage is { } storage)
        {
            try
            {
                if (await storage.OpenFileBookmarkAsync(recent.Bookmark) is { } file)
                {
                    await OpenStorageFileAsync(file);
                    return;
                }
            }
            catch { }
            _settings.Recent.Remove(recent);
            _settings.Save();
            await ShowError($"„{recent.Name}“ kann nicht mehr geöffnet werden. Bitte die Datei erneut über „Öffnen“ auswählen.");
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles()?.OfType<IStorageFile>().ToList();
        if (files is null || files.Count == 0) return;

        // Prefers the first file with a workbook or text extension; otherwise the first dropped
        // file is used anyway.
        var file = files.FirstOrDefault(f => Path.GetExtension(f.Name).ToLowerInvariant()
                       is ".xlsx" or ".xlsm" or ".xltx" or ".csv" or ".txt")
                   ?? files[0];
        // Posting lets the drop handler return before the confirmation dialog is awaited.
        Dispatcher.UIThread.Post(async () =>
        {
            if (await ConfirmDiscardAsync()) await OpenStorageFileAsync(file);
        });
    }

    /// <summary>
    /// The backstage is rebuilt on every opening, so the file name, sheet name and recent list are
    /// current. A cell edit that cannot be committed keeps it closed.
    /// </summary>
    private void ShowBackstage()
    {
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        _backstageLayer.Children.Clear();
        _backstageLayer.Children.Add(BuildBackstage());
        _backstageLayer.IsVisible = true;
    }

    private void HideBackstage()
    {
        // Returning early keeps the grid from taking focus when the backstage wasn't shown.
        if (!_backstageLayer.IsVisible) return;
        _backstageLayer.IsVisible = false;
        _backstageLayer.Children.Clear();
        GridView.Focus();
    }

    private Control BuildBackstage()
    {
        var root = new Border();
        // Binding to the resource, rather than reading it once, lets the background follow
        // resource changes such as a theme switch.
        root.Bind(Border.BackgroundProperty, root.GetResourceObservable("AppBackground"));

        var commands = new StackPanel { Spacing = 2 };
        void Command(MaterialIconKind icon, string title, string? detail, Action action) =>
            commands.Children.Add(UiKit.Row(icon, title, detail, action));

        Command(MaterialIconKind.FilePlusOutline, "Neu", "Leere Arbeitsmappe", () => _ = NewAsync());
        Command(MaterialIconKind.FolderOpenOutline, "Öffnen …", ".xlsx, .xlsm, .csv", () => _ = OpenAsync());
        Command(MaterialIconKind.ContentSaveOutline, "Speichern", _location?.FileName, () => _ = SaveDocumentAsync(saveAs: false));
        Command(MaterialIconKind.ContentSaveEditOutline, "Speichern unter …", "Als .xlsx an einem neuen Ort", () => _ = SaveDocumentAsync(saveAs: true));
        Command(MaterialIconKind.FileImportOutline, "CSV öffnen …", "Trennzeichen und Kodierung werden erkannt", () => _ = OpenAsync(csvOnly: true));
        Command(MaterialIconKind.FileExportOutline, "Blatt als CSV …", GridView.Sheet?.Name, () => _ = ExportCsvAsync());
        commands.Children.Add(HSep());
        Command(MaterialIconKind.Update, "Nach Updates suchen", "Aktuelle Version: " + UpdateService.DisplayVersion, () => _ = CheckUpdatesAsync(manual: true));
        // On mobile the shortcuts and quit entries are not built.
        if (!_mobile)
            Command(MaterialIconKind.KeyboardOutline, "Tastenkürzel", null, () => _ = ShowShortcutsAsync());
        Command(MaterialIconKind.InformationOutline, "Über SheetCore", null, () => _ = ShowAboutAsync());
        if (!_mobile)
            Command(MaterialIconKind.ExitToApp, "Beenden", null, () => _ = QuitAsync());

        var recentPanel = new StackPanel { Spacing = 2 };
        recentPanel.Children.Add(new TextBlock
        {
            Text = "ZULETZT VERWENDET",
            Classes = { "label" },
            Margin = new Thickness(12, 4, 0, 8),
        });
        // Bookmark entries are always listed, and path entries only while their file exists; at
        // most 12 are shown. Hidden entries stay in the settings.
        var recent = _settings.Recent
            .Where(r => r.Bookmark is not null || (r.Path is not null && File.Exists(r.Path)))
            .Take(12)
            .ToList();
        if (recent.Count == 0)
        {
            recentPanel.Children.Add(new TextBlock
            {
                Text = "Noch keine Dateien geöffnet.",
                Classes = { "mute" },
                Margin = new Thickness(12, 0, 0, 0),
            });
        }
        foreach (var item in recent)
            recentPanel.Children.Add(UiKit.Row(MaterialIconKind.FileTableOutline, item.Name, item.Path ?? item.Location, () => _ = OpenRecentAsync(item)));

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        var back = UiKit.Tool(MaterialIconKind.ArrowLeft, "Zurück (Esc)", HideBackstage);
        DockPanel.SetDock(back, Dock.Left);
        header.Children.Add(back);
        header.Children.Add(new TextBlock
        {
            Text = "Datei",
            Classes = { "h1" },
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });

        Control body;
        // The compact layout stacks the two cards. Otherwise a grid puts the commands in a
        // 320-pixel column and the recent files in the rest, top-aligned.
        if (_compact)
        {
            body = new StackPanel { Spacing = 14, Children = { Card(commands), Card(recentPanel) } };
        }
        else
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("320,*") };
            grid.Children.Add(Card(commands));
            var recentCard = Card(recentPanel);
            recentCard.Margin = new Thickness(16, 0, 0, 0);
            recentCard.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(recentCard, 1);
            grid.Children.Add(recentCard);
            body = grid;
        }

        var content = new StackPanel
        {
            Margin = new Thickness(_compact ? 12 : 28, _compact ? 10 : 22),
            MaxWidth = 1100,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        content.Children.Add(header);
        content.Children.Add(body);

        // With horizontal scrolling disabled the content takes the viewport's width, up to
        // MaxWidth 1100, and only scrolls vertically.
        root.Child = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
        return root;
    }

    private static Border Card(Control child)
    {
        var card = new Border { Padding = new Thickness(6), Child = child };
        card.Classes.Add("card");
        return card;
    }

    private static Control HSep()
    {
        var line = new Border { Height = 1, Margin = new Thickness(10, 6) };
        // The separator's color is bound to the "Line" resource in the same way as the backstage
        // background.
        line.Bind(Border.BackgroundProperty, line.GetResourceObservable("Line"));
        return line;
    }

    private async Task QuitAsync()
    {
        // Uses the same unsaved-changes prompt as closing the window or going back.
        if (await ConfirmDiscardAsync()) QuitRequested?.Invoke(this, EventArgs.Empty);
    }
}

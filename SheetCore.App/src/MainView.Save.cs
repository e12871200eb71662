/*
 * Saves the open spreadsheet, either over its current location or to a file the user picks, and
 * selects the name box text on focus. SaveDocumentAsync commits any pending cell edit and decides
 * whether an in-place overwrite is allowed. Otherwise it asks for a new .xlsx target. It then
 * writes the document on a background task to a local working path and commits that path to the
 * location. Cancellation or failure returns false.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SheetCore.App.Services;
using System;
using System.IO;
using System.Threading.Tasks;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    private void OnNameBoxGotFocus(object sender, FocusChangedEventArgs e)
    {
        // If a pending cell edit is refused, the name box text is left unselected.
        if (GridView.IsEditing && !GridView.CommitEdit(0, 0, false)) return;
        // Posting defers the selection until the focus event has been handled.
        Dispatcher.UIThread.Post(NameBox.SelectAll);
    }

    private async Task<bool> SaveDocumentAsync(bool saveAs)
    {
        HideBackstage();
        if (_doc == null)
        {
            return false;
        }

        if (GridView.IsEditing && !GridView.CommitEdit(0, 0, false))
        {
            return false;
        }

        DocumentLocation location = _location;
        // Overwriting needs a plain Save, a known location and file path, and no external location
        // that reports it cannot write.
        bool overwrite = !saveAs && location != null && _doc.FilePath != null
            && !(location is ExternalLocation external && !external.CanWrite);
        if (overwrite)
        {
            string extension = Path.GetExtension(location.FileName).ToLowerInvariant();
            // E.g. "data.XLS" lowercases to ".xls", fails this test and falls through to the Save
            // As picker.
            overwrite = extension == ".xlsx" || extension == ".xlsm" || extension == ".xltx" || extension == ".xltm";
        }

        if (overwrite)
        {
            // The warning needs both the flag and at least one warning to list; choice 0 is
            // "Speichern".
            if (_doc.HasUnsupportedContent && _doc.Warnings.Count > 0)
            {
                int choice = await Dialogs.MessageAsync(
                    "Speichern",
                    "Diese Datei enthält Inhalte, die SheetCore nicht vollständig unterstützt:\n\n• " + string.Join("\n• ", _doc.Warnings) + "\n\nTrotzdem speichern und die Originaldatei überschreiben?",
                    Peldevio.Ui.DialogKind.Warning,
                    new[] { "Speichern", "Abbrechen" });
                if (choice != 0)
                {
                    return false;
                }
            }
        }
        else
        {
            IStorageProvider storage = Storage;
            if (storage == null)
            {
                return false;
            }

            // E.g. "Report.csv" suggests "Report.xlsx"; without a location the display name is
            // used.
            string suggestedName = Path.GetFileNameWithoutExtension(location?.FileName ?? _doc.DisplayName) + ".xlsx";
            IStorageFile file;
            try
            {
                file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Speichern unter",
                    SuggestedFileName = suggestedName,
                    DefaultExtension = "xlsx",
                    FileTypeChoices = new[] { XlsxType },
                    ShowOverwritePrompt = true,
                });
            }
            catch (Exception ex)
            {
                await ShowError("Die Dateiauswahl konnte nicht geöffnet werden.\n\nDetails: " + ex.Message);
                return false;
            }

            // A null file means the picker was cancelled.
            if (file == null)
            {
                return false;
            }

            location = new StorageLocation(file);
        }

        try
        {
            string working = location.LocalPath;
            if (working == null)
            {
                // A new location gets a fresh working copy, while re-saving to the same location
                // reuses the document's file path.
                if (_doc.FilePath == null || location != _location)
                {
                    working = WorkingCopyPath(location.FileName);
                }
                else
                {
                    working = _doc.FilePath;
                }
            }

            // Captured before the save moves off the UI thread.
            var doc = _doc;
            var sheet = GridView.Sheet;
            await Task.Run(() => doc.Save(working, sheet));
            await location.CommitAsync(working);
            // Set only after write and commit succeed, so a failed Save As keeps the old target.
            _location = location;
            RecentFile recent = await location.ToRecentAsync();
            if (recent != null)
            {
                _settings.AddRecent(recent);
            }

            UpdateTitle();
            SetStatus($"Gespeichert: {location.FileName} · {DateTime.Now:HH:mm:ss}");
            return true;
        }
        catch (Exception ex)
        {
            string reason = ex is IOException || ex is UnauthorizedAccessException
                ? "Die Datei ist vermutlich in einem anderen Programm geöffnet oder schreibgeschützt."
                : "Beim Schreiben ist ein Fehler aufgetreten.";
            await ShowError("Die Datei konnte nicht gespeichert werden.\n\n" + reason + "\n\nDetails: " + ex.Message);
            return false;
        }
    }
}

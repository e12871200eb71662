/*
 * Runs the main window of a WPF spreadsheet editor. It owns the current WorkbookDocument, binds it
 * to the SpreadsheetView grid, and turns buttons, context menus and keyboard shortcuts into calls
 * on that document. Most commands first call Prepare, which commits a pending cell edit and
 * returns the document and the displayed sheet, and then Run, which shows any exception as a
 * warning dialog. Document events (Changed, DirtyChanged, history and sheet-collection changes)
 * update the title, undo buttons, sheet tabs and format controls; the _updatingUi flag stops those
 * refreshes from being written back to cells. Clipboard and format-painter payloads live in fields
 * and are dropped when another workbook is loaded, while window placement, themes, grid lines and
 * formula language persist through AppSettings.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using SheetCore.Controls;
using SheetCore.Core;
using SheetCore.Dialogs;

namespace SheetCore;

public partial class MainWindow : Window
{
    /// <summary>
    /// Upper bound on used cells read by UpdateAggregates for the status bar figures; scanning
    /// stops after this many cells, so very large selections show partial totals instead of
    /// stalling the UI thread.
    /// </summary>
    private const int AnalysisScanLimit = 300000;
    /// <summary>
    /// Id given to the "custom" entry appended to the number-format box. Selecting it opens the
    /// Format Cells dialog instead of applying a format, and UpdateFormatUi skips it when matching
    /// the active cell's format.
    /// </summary>
    private const int CustomFormatId = -2;

    /// <summary>
    /// Ordered size ladder used by OnGrowFont and OnShrinkFont to pick the next larger or smaller
    /// font size.
    /// </summary>
    private static readonly double[] FontSteps = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

    /// <summary>
    /// Internal copy payload from the last copy or cut. It is only reused on paste while the system
    /// clipboard still holds the matching text; a cut payload is dropped after its first paste.
    /// </summary>
    private ClipboardPayload? _clipboard;
    /// <summary>
    /// Text written to the system clipboard at copy time, kept so Paste can tell whether another
    /// program has replaced the clipboard contents since then.
    /// </summary>
    private string? _clipboardText;
    /// <summary>
    /// Format payload captured by the format painter; non-null means the painter is armed and the
    /// next completed selection receives these formats.
    /// </summary>
    private ClipboardPayload? _formatPainter;
    /// <summary>
    /// True when the painter was double-clicked, so it stays armed after each application until
    /// Escape or another click.
    /// </summary>
    private bool _formatPainterSticky;
    /// <summary>
    /// Time of the previous painter button click; two clicks less than 400 ms apart count as a
    /// double-click.
    /// </summary>
    private DateTime _lastPainterClick;
    private WorkbookDocument? _doc;
    /// <summary>
    /// Set while controls are filled from the model (zoom slider, font and number-format boxes) so
    /// their change handlers do not apply those values back as user edits.
    /// </summary>
    private bool _updatingUi;
    private FindReplaceWindow? _findWindow;
    /// <summary>
    /// Set before a restart-driven shutdown so OnClosing does not ask about unsaved changes a
    /// second time.
    /// </summary>
    private bool _skipCloseConfirm;
    /// <summary>
    /// Created on first use; restarted on every selection change so the status bar figures are
    /// recomputed only after the selection has been still for 120 ms.
    /// </summary>
    private DispatcherTimer? _aggregateTimer;
    /// <summary>
    /// Colour reapplied by the main fill button; it changes only when a colour (not "no fill") is
    /// picked from the palette.
    /// </summary>
    private Color _lastFillColor = Color.FromRgb(255, 194, 77);
    /// <summary>
    /// Colour reapplied by the main font-colour button; null means the automatic theme text colour.
    /// </summary>
    private Color? _lastFontColor = Color.FromRgb(255, 43, 214);
    /// <summary>
    /// Loaded during field initialisation, before the constructor body runs, so
    /// RestoreWindowPlacement and the theme setup below can already read it.
    /// </summary>
    private readonly SheetCore.Services.AppSettings _settings = SheetCore.Services.AppSettings.Load();

    // ---------------------------------------------------------------------
    //  Window setup
    // ---------------------------------------------------------------------

    /// <summary>The open workbook.</summary>
    public WorkbookDocument? Document => _doc;

    /// <summary>The grid control.</summary>
    public SpreadsheetView View => GridView;

    /// <summary>
    /// Sets up the window in a fixed order: placement and grid wiring first, then themes and format
    /// controls, and the workbook is only loaded in a Loaded handler, once the visual tree exists.
    /// </summary>
    public MainWindow(string? startupFile = null)
    {
        InitializeComponent();
        // Runs before the window is shown, so the saved position and size take effect without a
        // visible jump.
        RestoreWindowPlacement();

        // Grid events are routed to the window: selection changes refresh the name box, formula
        // bar and status figures, and a completed selection is where the format painter applies.
        GridView.AttachFormulaBar(FormulaBar);
        GridView.SelectionChanged += (_, _) => OnSelectionChanged();
        GridView.SelectionCompleted += (_, _) => ApplyFormatPainterIfActive();
        GridView.EditStateChanged += (_, _) => UpdateEditState();
        GridView.ZoomChanged += (_, _) => UpdateZoomUi();
        GridView.ErrorRaised += (_, msg) => ShowError(msg);
        GridView.ContextMenuRequested += OnGridContextMenu;

        // Any stored grid theme other than "Paper" maps to the dark grid theme, which itself
        // depends on whether the UI runs in dark mode.
        GridView.Theme = _settings.GridTheme == "Paper"
            ? GridTheme.Paper
            : (DarkGridTheme);
        GridView.GridLinesVisible = _settings.ShowGridLines;
        GridLinesToggle.IsChecked = _settings.ShowGridLines;
        ThemeNeonToggle.IsChecked = GridView.Theme == DarkGridTheme;
        // The same toggle is labelled for whichever dark grid theme DarkGridTheme resolves to
        // under the current UI mode.
        ThemeNeonToggle.Label = App.IsDark ? "Dunkel" : "Neon (dunkel)";
        UiNeonToggle.IsChecked = !App.IsDark;
        UiDarkToggle.IsChecked = App.IsDark;
        ThemePaperToggle.IsChecked = GridView.Theme == GridTheme.Paper;

        InitFormatControls();
        RebuildRecentFiles();

        Drop += OnFileDrop;
        // Accepts only file drops and shows a copy cursor; everything else is refused.
        DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        StateChanged += (_, _) => MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        // Background checks for app and design updates. This handler is async, so it hands control
        // back at its first pending await and does not hold up the second Loaded handler that
        // loads the workbook.
        Loaded += async (_, _) =>
        {
            // Startup check for app updates.
            await SheetCore.Services.UpdateService.CheckOnStartupAsync(this);

            // Company build: check for an updated corporate design in the background.
            await CheckCompanyThemeAsync();
        };

        // Opens the file passed on the command line, falling back to an empty workbook if it
        // cannot be read, or starts with a new workbook.
        Loaded += (_, _) =>
        {
            if (startupFile != null)
                OpenPath(startupFile, showErrors: true, fallbackToNew: true);
            else
                LoadDocument(WorkbookDocument.CreateNew());
            GridView.Focus();
        };
    }

    /// <summary>
    /// Swaps in a new workbook: detaches event handlers from the old one, attaches them to the new
    /// one, shows a visible sheet, disposes the old document and refreshes every workbook-dependent
    /// part of the UI.
    /// </summary>
    private void LoadDocument(WorkbookDocument doc)
    {
        // Handlers must come off the old document first; otherwise its events would keep calling
        // into this window after it is replaced and disposed.
        if (_doc != null)
        {
            _doc.Changed -= OnDocumentChanged;
            _doc.DirtyChanged -= OnDirtyChanged;
            _doc.History.StateChanged -= OnHistoryChanged;
            _doc.Sheets.CollectionChanged -= OnSheetsCollectionChanged;
        }
        var old = _doc;

        // Clipboard and filter state refer to the previous workbook.
        _clipboard = null;
        // The format painter payload also belongs to the old workbook and is dropped along with
        // the clipboard payload.
        _formatPainter = null;
        FormatPainterButton.IsChecked = false;

        _doc = doc;
        // A stored language preference overrides the file's language; with any other stored value
        // the document keeps the language it loaded with.
        if (_settings.FormulaLanguage == "English") doc.Language = FormulaLanguage.English;
        else if (_settings.FormulaLanguage == "German") doc.Language = FormulaLanguage.German;
        doc.Changed += OnDocumentChanged;
        doc.DirtyChanged += OnDirtyChanged;
        doc.History.StateChanged += OnHistoryChanged;
        doc.Sheets.CollectionChanged += OnSheetsCollectionChanged;

        // Prefers the sheet that was active when the file was saved, unless that index is out of
        // range or the sheet is hidden. Otherwise it shows the first visible sheet, or the first
        // sheet at all if every sheet is hidden.
        GridView.Document = doc;
        int active = doc.ActiveSheetIndexOnLoad;
        if (active >= 0 && active < doc.Sheets.Count && !doc.Sheets[active].IsHidden)
            GridView.Sheet = doc.Sheets[active];
        else
            GridView.Sheet = doc.Sheets.FirstOrDefault(s => !s.IsHidden) ?? doc.Sheets.FirstOrDefault();

        // The old document is disposed only after the grid points at the new one, so the grid is
        // never left holding a disposed workbook.
        old?.Dispose();

        RebuildSheetTabs();
        UpdateLanguageUi();
        UpdateTitle();
        UpdateUndoButtons();
        OnSelectionChanged();
        UpdateZoomUi();

        // Load-time warnings about content that could not be fully read are joined into the
        // warning bar; SaveDocument repeats them before overwriting the file.
        if (doc.Warnings.Count > 0)
        {
            WarningText.Text = "Hinweis: " + string.Join("  ", doc.Warnings);
            WarningBar.Visibility = Visibility.Visible;
        }
        else
        {
            WarningBar.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Only structural changes (for example sheets added, removed or renamed) rebuild the tab
    /// strip; every change refreshes the formula bar, format controls and status figures.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        if (e.Structural) RebuildSheetTabs();
        OnSelectionChanged();
    }

    private void OnDirtyChanged(object? sender, EventArgs e) => UpdateTitle();
    private void OnHistoryChanged(object? sender, EventArgs e) => UpdateUndoButtons();
    private void OnSheetsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => RebuildSheetTabs();

    /// <summary>
    /// The dirty state shows both as a marker in the custom title bar and as a bullet prefix on the
    /// OS window title.
    /// </summary>
    private void UpdateTitle()
    {
        if (_doc == null) return;
        TitleText.Text = _doc.DisplayName;
        DirtyMarker.Visibility = _doc.IsDirty ? Visibility.Visible : Visibility.Collapsed;
        Title = (_doc.IsDirty ? "● " : "") + _doc.DisplayName + " – SheetCore";
    }

    /// <summary>
    /// Tooltips name the next undo and redo step taken from the history, or fall back to a plain
    /// label when nothing is available.
    /// </summary>
    private void UpdateUndoButtons()
    {
        if (_doc == null) return;
        UndoButton.IsEnabled = _doc.History.CanUndo;
        RedoButton.IsEnabled = _doc.History.CanRedo;
        UndoButton.ToolTip = _doc.History.CanUndo
            ? "Rückgängig: " + _doc.History.UndoDescription + " (Strg+Z)"
            : "Rückgängig (Strg+Z)";
        RedoButton.ToolTip = _doc.History.CanRedo
            ? "Wiederholen: " + _doc.History.RedoDescription + " (Strg+Y)"
            : "Wiederholen (Strg+Y)";
    }

    /// <summary>Returns false if the user cancels or saving fails; otherwise the current workbook may be discarded.</summary>
    private bool ConfirmDiscard()
    {
        // With no workbook there is nothing to lose.
        if (_doc == null) return true;
        // A cell still being edited is committed first; if the grid rejects the input, closing or
        // replacing the workbook is aborted so the typed text is not silently lost.
        if (GridView.IsEditing && !GridView.CommitEdit()) return false;
        if (!_doc.IsDirty) return true;
        var result = MessageDialog.Show(this, "Änderungen speichern?",
            "Möchten Sie die Änderungen an „" + _doc.DisplayName + "“ speichern?",
            MessageBoxButton.YesNoCancel, DialogIcon.Question);
        if (result == MessageBoxResult.Cancel) return false;
        // Choosing Yes runs the normal save, which may show a Save As dialog; cancelling that
        // dialog or a failed write returns false and keeps the workbook open.
        if (result == MessageBoxResult.Yes) return SaveDocument(false);
        return true;
    }

    // ---------------------------------------------------------------------
    //  File commands
    // ---------------------------------------------------------------------

    private void OnNew(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        LoadDocument(WorkbookDocument.CreateNew());
        GridView.Focus();
    }

    /// <summary>
    /// Asks about unsaved changes before showing the file dialog, then passes skipConfirm so
    /// OpenPath does not ask a second time.
    /// </summary>
    private void OnOpen(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Arbeitsmappe öffnen",
            Filter = "Excel-Arbeitsmappen (*.xlsx;*.xlsm;*.xltx)|*.xlsx;*.xlsm;*.xltx;*.xltm|CSV-Dateien (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*",
        };
        // The filter's first entry also accepts .xltm files, although the OnFileDrop extension
        // list does not include that extension.
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName, showErrors: true, skipConfirm: true);
    }

    /// <summary>Shared loader for file open commands and external file activation.</summary>
    public void OpenPath(string path, bool showErrors, bool fallbackToNew = false, bool skipConfirm = false)
    {
        // Used by Open, Import CSV, recent files, drag and drop and startup; a load that throws
        // leaves the current workbook untouched because LoadDocument runs only after a successful
        // read.
        if (!skipConfirm && !ConfirmDiscard()) return;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            StatusText.Text = "Lade " + System.IO.Path.GetFileName(path) + " …";
            // The file type is chosen by extension alone: .csv and .txt go through the CSV
            // importer, anything else is opened as a workbook.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            bool isCsv = ext is ".csv" or ".txt";
            var doc = isCsv ? WorkbookDocument.FromCsv(path) : WorkbookDocument.Open(path);
            LoadDocument(doc);
            _settings.AddRecent(path);
            RebuildRecentFiles();
            StatusText.Text = $"{System.IO.Path.GetFileName(path)} geöffnet · {doc.Sheets.Count} Blatt/Blätter";
        }
        catch (Exception ex)
        {
            StatusText.Text = "";
            if (showErrors)
            {
                string reason = ex is System.IO.IOException ? "Die Datei ist möglicherweise gesperrt oder nicht vorhanden."
                    : ex is System.IO.InvalidDataException or System.IO.FileFormatException ? "Die Datei ist keine gültige Excel-Arbeitsmappe (.xlsx)."
                    : "Die Datei konnte nicht gelesen werden.";
                ShowError($"„{System.IO.Path.GetFileName(path)}“ konnte nicht geöffnet werden.\n\n{reason}\n\nDetails: {ex.Message}");
            }
            // fallbackToNew only matters at startup, when no workbook is loaded yet; a failed open
            // later keeps the existing workbook.
            if (fallbackToNew && _doc == null)
                LoadDocument(WorkbookDocument.CreateNew());
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Both commands share SaveDocument; only Save As forces the file dialog.
    /// </summary>
    private void OnSave(object sender, RoutedEventArgs e) => SaveDocument(false);
    private void OnSaveAs(object sender, RoutedEventArgs e) => SaveDocument(true);

    /// <returns>True if the document was saved.</returns>
    private bool SaveDocument(bool saveAs)
    {
        if (_doc == null) return false;
        if (GridView.IsEditing && !GridView.CommitEdit()) return false;

        // A null path (Save As, or a workbook that has never been saved as xlsx) sends the user
        // through the file dialog.
        string? path = saveAs ? null : _doc.FilePath;
        if (path == null)
        {
            // The suggestion keeps the original base name and swaps the extension, so "data.csv"
            // is offered as "data.xlsx"; a new workbook gets its display name.
            string suggested = _doc.OriginalPath != null
                ? System.IO.Path.GetFileNameWithoutExtension(_doc.OriginalPath) + ".xlsx"
                : _doc.DisplayName;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Speichern unter",
                Filter = "Excel-Arbeitsmappe (*.xlsx)|*.xlsx",
                FileName = suggested,
                DefaultExt = ".xlsx",
                AddExtension = true,
            };
            if (_doc.OriginalPath != null)
                dlg.InitialDirectory = System.IO.Path.GetDirectoryName(_doc.OriginalPath);
            if (dlg.ShowDialog(this) != true) return false;
            path = dlg.FileName;
        }
        else if (_doc.HasUnsupportedContent && _doc.Warnings.Count > 0)
        {
            // Reached only when overwriting the existing file without a dialog: if the workbook
            // has content SheetCore cannot fully support, the load warnings are listed and the
            // user must confirm before the file is overwritten. Save As does not show this prompt.
            var confirm = MessageDialog.Show(this, "Speichern",
                "Diese Datei enthält Inhalte, die SheetCore nicht vollständig unterstützt:\n\n• " +
                string.Join("\n• ", _doc.Warnings) +
                "\n\nTrotzdem speichern und die Originaldatei überschreiben?",
                MessageBoxButton.YesNo, DialogIcon.Warning);
            if (confirm != MessageBoxResult.Yes) return false;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // The displayed sheet is passed to Save along with the path; recent files and the
            // title (dirty marker) are refreshed only after the write succeeds.
            _doc.Save(path, GridView.Sheet);
            _settings.AddRecent(path);
            RebuildRecentFiles();
            UpdateTitle();
            StatusText.Text = $"Gespeichert: {System.IO.Path.GetFileName(path)} · {DateTime.Now:HH:mm:ss}";
            return true;
        }
        catch (Exception ex)
        {
            // I/O and access errors get a hint that the file may be open elsewhere or read-only;
            // any other exception gets a generic message, and both include the exception text.
            string hint = ex is System.IO.IOException or UnauthorizedAccessException
                ? "Die Datei ist vermutlich in einem anderen Programm (z. B. Excel) geöffnet oder schreibgeschützt."
                : "Beim Schreiben ist ein Fehler aufgetreten.";
            ShowError("Die Datei konnte nicht gespeichert werden.\n\n" + hint + "\n\nDetails: " + ex.Message);
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    /// <summary>
    /// Same flow as OnOpen but with a CSV-only filter; OpenPath still picks the CSV importer by
    /// extension.
    /// </summary>
    private void OnImportCsv(object sender, RoutedEventArgs e)
    {
        if (!ConfirmDiscard()) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "CSV-Datei öffnen",
            Filter = "CSV-Dateien (*.csv;*.txt)|*.csv;*.txt|Alle Dateien (*.*)|*.*",
        };
        if (dlg.ShowDialog(this) == true) OpenPath(dlg.FileName, showErrors: true, skipConfirm: true);
    }

    /// <summary>
    /// Exports only the displayed sheet. The separator follows the chosen filter entry, and the
    /// 1-based FilterIndex maps 2 to comma, 3 to tab and anything else to semicolon.
    /// </summary>
    private void OnExportCsv(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Blatt als CSV speichern",
            Filter = "CSV (Semikolon-getrennt) (*.csv)|*.csv|CSV (Komma-getrennt) (*.csv)|*.csv|Text (Tabstopp-getrennt) (*.txt)|*.txt",
            FileName = sheet.Name + ".csv",
        };
        if (dlg.ShowDialog(this) != true) return;
        // For example, choosing the "Text (Tabstopp-getrennt)" entry gives FilterIndex 3 and a tab
        // separator.
        char sep = dlg.FilterIndex switch { 2 => ',', 3 => '\t', _ => ';' };
        Run(() =>
        {
            doc.ExportCsv(sheet, dlg.FileName, sep);
            StatusText.Text = $"Blatt „{sheet.Name}“ als {System.IO.Path.GetFileName(dlg.FileName)} exportiert.";
        });
    }

    /// <summary>
    /// Rebuilt after every open and save; files that no longer exist are skipped, and at most ten
    /// buttons are shown.
    /// </summary>
    private void RebuildRecentFiles()
    {
        RecentPanel.Children.Clear();
        // The existence check runs on every rebuild, so entries for moved or deleted files
        // disappear without being removed from the settings list.
        var files = _settings.RecentFiles.Where(System.IO.File.Exists).Take(10).ToList();
        if (files.Count == 0)
        {
            var empty = new TextBlock { Text = "Noch keine Dateien geöffnet.", Margin = new Thickness(6, 6, 0, 0) };
            empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            RecentPanel.Children.Add(empty);
            return;
        }
        foreach (var path in files)
        {
            var btn = new IconButton
            {
                Glyph = "\uE8A5",
                Label = System.IO.Path.GetFileName(path),
                ToolTip = path,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 210,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            btn.Click += (_, _) => OpenPath(path, showErrors: true);
            RecentPanel.Children.Add(btn);
        }
    }

    /// <summary>
    /// Opens one file per drop: the first dropped file with a supported extension, or the first
    /// file when none matches.
    /// </summary>
    private void OnFileDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
        string file = files.FirstOrDefault(f =>
        {
            string ext = System.IO.Path.GetExtension(f).ToLowerInvariant();
            return ext is ".xlsx" or ".xlsm" or ".xltx" or ".csv" or ".txt";
        }) ?? files[0];
        // Opening is deferred through the dispatcher so the drop event finishes before any
        // unsaved-changes prompt or error dialog is shown.
        Dispatcher.BeginInvoke(new Action(() => OpenPath(file, showErrors: true)));
    }

    /// <summary>
    /// Company build: checks in the background for an updated corporate design and
    /// tells the user that it takes effect on the next start.
    /// </summary>
    private async System.Threading.Tasks.Task CheckCompanyThemeAsync()
    {
        if (!SheetCore.Services.CompanyBranding.IsCompanyBuild) return;
        // Respects the same "check on startup" preference as the app update check.
        if (!SheetCore.Services.UpdateService.LoadPreferences().CheckOnStartup) return;

        int? installed = await SheetCore.Services.CompanyBranding.CheckForUpdateAsync();
        // installed has a value only when a new design was fetched; the IsVisible check skips the
        // status message if the window is already gone after the await.
        if (installed.HasValue && IsVisible)
        {
            string name = SheetCore.Services.CompanyBranding.Theme?.CompanyName is { Length: > 0 } n ? n : "Ihrer Firma";
            StatusText.Text = "Neues Design von " + name + " geladen – es wird beim nächsten Start übernommen.";
        }
    }

    // ---------------------------------------------------------------------
    //  UI theme
    // ---------------------------------------------------------------------

    private static GridTheme DarkGridTheme => App.IsDark ? GridTheme.Dark : GridTheme.Neon;

    /// <summary>
    /// Both UI theme commands go through SwitchUiTheme, which restarts the app; the grid theme
    /// alone switches live in OnTheme.
    /// </summary>
    private void OnUiThemeNeon(object sender, RoutedEventArgs e) => SwitchUiTheme("Neon");
    private void OnUiThemeDark(object sender, RoutedEventArgs e) => SwitchUiTheme("Dark");

    /// <summary>
    /// Switches between the Neon and the plain dark UI by saving the setting and starting a new
    /// instance that reopens the current file, then shutting down this one.
    /// </summary>
    private void SwitchUiTheme(string theme)
    {
        // Toggles are first reset to the running theme, so if the user declines any prompt the
        // clicked toggle does not show a theme that is not active.
        UiNeonToggle.IsChecked = !App.IsDark;
        UiDarkToggle.IsChecked = App.IsDark;
        // Choosing the theme that is already running does nothing.
        if ((theme == "Dark") == App.IsDark) return;
        if (MessageDialog.Show(this, "Design wechseln",
            (theme == "Dark" ? "Zum schlichten Dark Mode" : "Zum Neon-Design") + " wechseln? SheetCore wird dafür neu gestartet.",
            MessageBoxButton.YesNo, DialogIcon.Question) != MessageBoxResult.Yes) return;
        // Unsaved changes are settled before the restart; cancelling here leaves the app running
        // with the setting unchanged.
        if (!ConfirmDiscard()) return;
        _settings.Theme = theme;
        _settings.Save();
        // Only a workbook with a saved file path is reopened; a new or unsaved workbook restarts
        // empty.
        string? path = _doc?.FilePath;
        try
        {
            // The path is quoted so file names with spaces reach the new instance as one argument.
            // If starting the process throws, the exception is ignored and this instance still
            // shuts down.
            string? exe = Environment.ProcessPath;
            if (exe != null) System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(exe, path != null ? "\"" + path + "\"" : "") { UseShellExecute = false });
        }
        catch { }
        // Changes were already confirmed or saved above, so the close prompt is skipped.
        _skipCloseConfirm = true;
        Application.Current.Shutdown();
    }

    private void OnAbout(object sender, RoutedEventArgs e) => AboutDialog.Show(this);

    /// <summary>
    /// Static help text listing the keyboard shortcuts that OnPreviewKeyDown and the grid handle.
    /// </summary>
    private void OnShortcuts(object sender, RoutedEventArgs e)
    {
        MessageDialog.Show(this, "Tastenkürzel",
            "Wichtige Tastenkürzel:\n" +
            "  F2 – Zelle bearbeiten · Alt+Enter – Zeilenumbruch in der Zelle\n" +
            "  Strg+Enter – Eingabe in alle markierten Zellen\n" +
            "  Strg+Pfeiltasten – zum Datenrand springen · Strg+A – Bereich/alles markieren\n" +
            "  Strg+C / X / V – Kopieren / Ausschneiden / Einfügen · Strg+Umschalt+V – Werte einfügen\n" +
            "  Strg+Z / Y – Rückgängig / Wiederholen · Strg+D / R – nach unten / rechts ausfüllen\n" +
            "  Strg+B / I / U / 5 – Fett / Kursiv / Unterstrichen / Durchgestrichen\n" +
            "  Strg+1 – Zellen formatieren · Strg+F / H – Suchen / Ersetzen · Strg+G – Gehe zu\n" +
            "  Strg++ / Strg+- – Zeilen einfügen / löschen · Alt+= – AutoSumme · F4 – Bezug absolut\n" +
            "  Strg+. – heutiges Datum · Strg+Bild↑/↓ – Blatt wechseln · Strg+Mausrad – Zoom",
            MessageBoxButton.OK, DialogIcon.Info);
    }

    // ---------------------------------------------------------------------
    //  Window chrome
    // ---------------------------------------------------------------------

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();
    private void OnCloseWarning(object sender, RoutedEventArgs e) => WarningBar.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Cancels closing if the user aborts the unsaved-changes prompt; otherwise saves the window
    /// placement and closes the modeless find window before the base handler runs.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        // _skipCloseConfirm is set only by the theme restart, which has already dealt with unsaved
        // changes.
        if (!_skipCloseConfirm && !ConfirmDiscard())
        {
            e.Cancel = true;
            return;
        }
        SaveWindowPlacement();
        _findWindow?.Close();
        base.OnClosing(e);
    }

    /// <summary>
    /// The workbook is disposed only after the window has actually closed, so a cancelled close
    /// keeps it usable.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _doc?.Dispose();
    }

    /// <summary>
    /// Restores the saved position only if it still lies on the virtual screen, with 50 px
    /// tolerance past the left and top edges and at least 100 px of window inside the right and
    /// bottom edges. For a virtual screen starting at 0 and 1920 px wide, a saved left of 1850 is
    /// rejected and the default startup location is used.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        // NaN marks a position that was never saved.
        if (!double.IsNaN(_settings.WindowLeft) && !double.IsNaN(_settings.WindowTop))
        {
            double left = SystemParameters.VirtualScreenLeft, top = SystemParameters.VirtualScreenTop;
            if (_settings.WindowLeft >= left - 50 && _settings.WindowTop >= top - 50 &&
                _settings.WindowLeft < left + SystemParameters.VirtualScreenWidth - 100 &&
                _settings.WindowTop < top + SystemParameters.VirtualScreenHeight - 100)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _settings.WindowLeft;
                Top = _settings.WindowTop;
            }
        }
        // Saved sizes below the window's minimum are raised to it.
        Width = Math.Max(MinWidth, _settings.WindowWidth);
        Height = Math.Max(MinHeight, _settings.WindowHeight);
        if (_settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Stores the normal-state bounds even when the window is maximized or minimized, so the next
    /// start restores a sensible size and then applies the maximized flag.
    /// </summary>
    private void SaveWindowPlacement()
    {
        // RestoreBounds holds the last normal-state rectangle while the window is not in the
        // Normal state.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        _settings.WindowLeft = bounds.Left;
        _settings.WindowTop = bounds.Top;
        _settings.WindowWidth = bounds.Width;
        _settings.WindowHeight = bounds.Height;
        _settings.WindowMaximized = WindowState == WindowState.Maximized;
        _settings.Save();
    }

    // ---------------------------------------------------------------------
    //  Maximized window sizing (no overflow past the screen edge, no taskbar overlap)
    // ---------------------------------------------------------------------

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    /// <summary>
    /// Win32 calls used by WndProc to find the work area of the monitor that holds the window.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    /// <summary>
    /// The message hook can only be added once the native window handle exists, which is why it is
    /// attached here and not in the constructor.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // WM_GETMINMAXINFO: when maximizing, place the window exactly on the
        // monitor's work area so it neither extends past the screen edge nor
        // covers the taskbar.
        const int WM_GETMINMAXINFO = 0x0024;
        const int MONITOR_DEFAULTTONEAREST = 0x00000002;
        // ptMaxPosition is relative to the monitor's top-left corner, so it is the work area's
        // offset within the monitor. With a 40 px taskbar at the top of a 1920×1080 monitor, work
        // is (0,40)-(1920,1080), giving position (0,40) and size 1920×1040.
        if (msg == WM_GETMINMAXINFO)
        {
            var mmi = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO))!;
            IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor != IntPtr.Zero)
            {
                // cbSize must be set before GetMonitorInfo, which reads it to know which structure
                // version it is filling.
                var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
                if (GetMonitorInfo(monitor, ref info))
                {
                    RECT work = info.rcWork;
                    RECT mon = info.rcMonitor;
                    mmi.ptMaxPosition.x = Math.Abs(work.left - mon.left);
                    mmi.ptMaxPosition.y = Math.Abs(work.top - mon.top);
                    mmi.ptMaxSize.x = Math.Abs(work.right - work.left);
                    mmi.ptMaxSize.y = Math.Abs(work.bottom - work.top);
                    // The adjusted structure is written back into the message buffer, which is
                    // where the system reads the maximized bounds from.
                    Marshal.StructureToPtr(mmi, lParam, true);
                }
            }
        }
        // handled is left false, so the default window procedure still processes the message after
        // the values are changed.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Sequential layouts mirror the Win32 POINT, MINMAXINFO, MONITORINFO and RECT structures field
    /// for field, which is what the marshalling above depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x; public int y; }
    [StructLayout(LayoutKind.Sequential)] private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left; public int top; public int right; public int bottom; }

    // ---------------------------------------------------------------------
    //  Selection wiring
    // ---------------------------------------------------------------------

    private void OnSelectionChanged()
    {
        // Refreshes everything tied to the active cell: name box, formula bar, format controls,
        // and, after a short delay, the status bar figures.
        if (_doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        var sel = GridView.Selection;
        var active = GridView.ActiveCell;
        var merge = sheet.GetMergeAt(active.Row, active.Col);

        // The name box is not overwritten while the user is typing an address into it. It shows
        // the range for a multi-cell selection, but the plain cell address when the selection is
        // exactly the merged area of the active cell.
        if (!NameBox.IsKeyboardFocusWithin)
            NameBox.Text = (!sel.IsSingleCell && sel != merge) ? sel.ToString() : active.ToString();

        // During an edit the formula bar holds the user's input and must not be replaced by the
        // stored cell text.
        if (!GridView.IsEditing)
        {
            string text = _doc.GetEditText(sheet, active.Row, active.Col);
            if (FormulaBar.Text != text) FormulaBar.Text = text;
        }

        UpdateFormatUi();

        // Stop then Start restarts the 120 ms wait, so fast selection changes such as dragging or
        // arrow-key repeats trigger only one aggregate scan.
        _aggregateTimer ??= CreateAggregateTimer();
        _aggregateTimer.Stop();
        _aggregateTimer.Start();
    }

    /// <summary>
    /// One-shot use of a repeating timer: each tick stops it before computing the status bar
    /// figures.
    /// </summary>
    private DispatcherTimer CreateAggregateTimer()
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        t.Tick += (_, _) => { t.Stop(); UpdateAggregates(); };
        return t;
    }

    /// <summary>
    /// Mirrors the grid's edit mode in the status bar and in the enabled state of the formula-bar
    /// buttons.
    /// </summary>
    private void UpdateEditState()
    {
        bool editing = GridView.IsEditing;
        CancelEditButton.IsEnabled = editing;
        CommitEditButton.IsEnabled = editing;
        if (editing)
        {
            // IsEnterMode separates typing into a cell from editing its existing content, matching
            // the two mode labels.
            ModeText.Text = GridView.IsEnterMode ? "EINGEBEN" : "BEARBEITEN";
            ModeText.Foreground = (Brush)FindResource("Accent3");
            ModeDot.Fill = (Brush)FindResource("Accent3");
            ModeDot.Effect = (System.Windows.Media.Effects.Effect)FindResource("GlowMagenta");
        }
        else
        {
            ModeText.Text = "BEREIT";
            ModeText.Foreground = (Brush)FindResource("Accent");
            ModeDot.Fill = (Brush)FindResource("Accent");
            ModeDot.Effect = (System.Windows.Media.Effects.Effect)FindResource("GlowCyan");
            // Leaving edit mode may have changed the cell value, so the formula bar and status
            // figures are refreshed.
            OnSelectionChanged(); // restore aggregates etc.
        }
    }

    /// <summary>
    /// Computes the status bar figures for the current selection: average, non-blank count,
    /// minimum, maximum and sum, with only numeric values counted for the numeric figures.
    /// </summary>
    private void UpdateAggregates()
    {
        if (_doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        // Reads the selection stored on the sheet model, not the grid's Selection property used in
        // OnSelectionChanged.
        var sel = sheet.Selection;
        var merge = sheet.GetMergeAt(sel.Row1, sel.Col1);
        // A single cell, or a selection that is exactly one merged area, shows no figures.
        if (sel.IsSingleCell || sel == merge)
        {
            AggregateText.Text = "";
            return;
        }
        // Full-row or full-column selections are cut down to the used area first; null means the
        // selection does not overlap any used cells.
        var range = sheet.ClampToUsed(sel);
        if (range == null)
        {
            AggregateText.Text = "";
            return;
        }

        // min and max start at the opposite extremes so the first number replaces both; they are
        // only displayed when at least one number was found.
        int count = 0, numCount = 0;
        double sum = 0, min = double.MaxValue, max = double.MinValue;
        int scanned = 0;
        var ws = sheet.Worksheet;
        // Only cells with contents are visited, so formatted but empty cells are skipped before
        // the scan limit is counted.
        foreach (var cell in ws.Range(range.Value.Row1, range.Value.Col1, range.Value.Row2, range.Value.Col2).CellsUsed(XLCellsUsedOptions.Contents))
        {
            if (++scanned > AnalysisScanLimit) break;
            XLCellValue v;
            // A cell whose value cannot be read (for example a formula that fails to evaluate) is
            // skipped instead of aborting the whole status line.
            try { v = cell.Value; } catch { continue; }
            if (v.IsBlank) continue;
            count++;
            if (v.IsUnifiedNumber)
            {
                double d = v.GetUnifiedNumber();
                numCount++;
                sum += d;
                if (d < min) min = d;
                if (d > max) max = d;
            }
        }

        // For cells 2, 4 and "x": count 3, numCount 2, giving "Ø 3   Anzahl: 3   Min: 2   Max: 4
        // Σ 6". If only text is selected, just the count is shown.
        var culture = _doc.Culture;
        if (count == 0) AggregateText.Text = "";
        else if (numCount == 0) AggregateText.Text = $"Anzahl: {count}";
        else AggregateText.Text =
            $"Ø {Fmt(sum / numCount, culture)}   Anzahl: {count}   Min: {Fmt(min, culture)}   Max: {Fmt(max, culture)}   Σ {Fmt(sum, culture)}";
    }

    /// <summary>
    /// Values of a trillion or more in magnitude use scientific notation (1.5e12 gives "1.5E+12" in
    /// invariant style); smaller values get group separators and up to four decimals, with
    /// separators taken from the workbook culture.
    /// </summary>
    private static string Fmt(double d, System.Globalization.CultureInfo c) =>
        Math.Abs(d) >= 1e12 ? d.ToString("0.###E+0", c) : d.ToString("#,##0.####", c);

    // ---------------------------------------------------------------------
    //  Zoom
    // ---------------------------------------------------------------------

    private void UpdateZoomUi()
    {
        // The flag stops the slider change handler from sending the value straight back to the
        // grid as a new zoom.
        _updatingUi = true;
        double pct = GridView.Zoom * 100.0;
        ZoomSlider.Value = pct;
        ZoomText.Text = $"{pct:0} %";
        _updatingUi = false;
    }

    /// <summary>
    /// Snaps slider input to 5 % steps: a slider value of 87 rounds to 85 and sets zoom 0.85.
    /// Events raised before the window is loaded or during UpdateZoomUi are ignored.
    /// </summary>
    private void OnZoomSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_updatingUi || !IsLoaded) return;
        GridView.SetZoom(Math.Round(e.NewValue / 5.0) * 5.0 / 100.0);
    }

    /// <summary>
    /// Buttons step the zoom by 10 percentage points; reset returns to 100 %.
    /// </summary>
    private void OnZoomIn(object sender, RoutedEventArgs e) => GridView.SetZoom(GridView.Zoom + 0.1);
    private void OnZoomOut(object sender, RoutedEventArgs e) => GridView.SetZoom(GridView.Zoom - 0.1);
    private void OnZoomReset(object sender, RoutedEventArgs e) => GridView.SetZoom(1.0);

    // ---------------------------------------------------------------------
    //  Formula bar / name box
    // ---------------------------------------------------------------------

    private void OnCancelEditClick(object sender, RoutedEventArgs e) => GridView.CancelEdit();
    private void OnCommitEditClick(object sender, RoutedEventArgs e) => GridView.CommitEdit();

    /// <summary>
    /// Focusing the name box first commits a pending cell edit; if the commit fails, the text is
    /// not selected.
    /// </summary>
    private void OnNameBoxGotFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        NameBox.SelectAll();
    }

    private void OnNameBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape throws away the typed address by refreshing the box from the current
            // selection, then returns focus to the grid.
            OnSelectionChanged();
            GridView.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            if (_doc == null) return;
            e.Handled = true;
            string text = NameBox.Text.Trim();
            var targetSheet = GridView.Sheet;
            // The last '!' separates an optional sheet name; a leading '!' (position 0) is not
            // treated as a sheet prefix.
            int bang = text.LastIndexOf('!');
            if (bang > 0)
            {
                // Surrounding quotes are removed, so "'Tabelle 2'!B3" looks up the sheet "Tabelle
                // 2" and selects B3.
                string sheetName = text[..bang].Trim('\'');
                targetSheet = _doc.FindSheet(sheetName);
                text = text[(bang + 1)..];
            }
            // An unknown sheet name and an unparseable address both end in the same error, which
            // lists accepted forms such as columns "C:C" and rows "5:8".
            if (targetSheet == null || !A1.TryParseRange(text, out var range))
            {
                ShowError("Ungültiger Bezug. Beispiele: B12, A1:D20, C:C, 5:8 oder Tabelle2!A1");
                return;
            }
            // SwitchToSheet may refuse if a pending edit cannot be committed; the range is then
            // selected on the current sheet.
            if (targetSheet != GridView.Sheet) SwitchToSheet(targetSheet);
            GridView.SelectRange(range);
            GridView.Focus();
        }
    }

    /// <summary>
    /// Public entry point that shows another sheet if needed and selects and scrolls to a cell.
    /// </summary>
    public void NavigateTo(SheetModel sheet, CellPos pos)
    {
        if (sheet != GridView.Sheet) SwitchToSheet(sheet);
        GridView.SelectCell(pos.Row, pos.Col, ensureVisible: true);
    }

    // ---------------------------------------------------------------------
    //  Formatting
    // ---------------------------------------------------------------------

    private void InitFormatControls()
    {
        // Font names are de-duplicated and sorted; the list comes from the installed system fonts.
        FontFamilyBox.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).Distinct().OrderBy(s => s).ToList();
        // Sizes are formatted with the current UI culture, so 10.5 shows as "10,5" under German
        // settings, matching the parsing in the font-size handlers.
        foreach (double size in new[] { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 })
            FontSizeBox.Items.Add(size.ToString(CultureInfo.CurrentCulture));
        foreach (var preset in NumberFormats.Presets)
            NumberFormatBox.Items.Add(preset);
        // The custom entry goes last and carries CustomFormatId so it is never matched as a real
        // format.
        NumberFormatBox.Items.Add(new NumberFormatPreset("Benutzerdefiniert …", CustomFormatId, ""));
    }

    /// <summary>
    /// Fills the format controls from the active cell's format while _updatingUi suppresses their
    /// change handlers.
    /// </summary>
    private void UpdateFormatUi()
    {
        if (_doc == null || GridView.Sheet == null) return;
        var active = GridView.ActiveCell;
        CellFormat format;
        // If the format cannot be read, the controls keep their previous state.
        try { format = _doc.GetFormat(GridView.Sheet, active.Row, active.Col); }
        catch { return; }

        _updatingUi = true;
        try
        {
            // Boxes that have keyboard focus are left alone so text the user is typing is not
            // overwritten.
            if (!FontFamilyBox.IsKeyboardFocusWithin) FontFamilyBox.Text = format.FontName;
            if (!FontSizeBox.IsKeyboardFocusWithin) FontSizeBox.Text = format.FontSize.ToString(CultureInfo.CurrentCulture);
            BoldButton.IsChecked = format.Bold;
            ItalicButton.IsChecked = format.Italic;
            UnderlineButton.IsChecked = format.Underline != XLFontUnderlineValues.None;
            StrikeButton.IsChecked = format.Strikethrough;
            WrapButton.IsChecked = format.WrapText;
            AlignLeftButton.IsChecked = format.Horizontal == XLAlignmentHorizontalValues.Left;
            AlignCenterButton.IsChecked = format.Horizontal is XLAlignmentHorizontalValues.Center or XLAlignmentHorizontalValues.CenterContinuous;
            AlignRightButton.IsChecked = format.Horizontal == XLAlignmentHorizontalValues.Right;
            AlignTopButton.IsChecked = format.Vertical == XLAlignmentVerticalValues.Top;
            AlignMiddleButton.IsChecked = format.Vertical == XLAlignmentVerticalValues.Center;
            AlignBottomButton.IsChecked = format.Vertical == XLAlignmentVerticalValues.Bottom;

            string code = format.EffectiveNumberFormat;
            NumberFormatPreset? match = null;
            foreach (var item in NumberFormatBox.Items)
            {
                // Presets with a format code match only on that exact code. Presets without a code
                // stand for built-in format ids and match only when the cell has no custom code
                // and the same id.
                if (item is NumberFormatPreset preset && preset.Id != CustomFormatId &&
                    (preset.Code.Length > 0
                        ? preset.Code == format.NumberFormat
                        : string.IsNullOrEmpty(format.NumberFormat) && preset.Id == format.NumberFormatId))
                {
                    match = preset;
                    break;
                }
            }
            // A null match clears the box selection, which is how a format without a matching
            // preset is shown; the tooltip still displays the effective code.
            NumberFormatBox.SelectedItem = match;
            // The general format is shown as "Standard" instead of its code.
            NumberFormatBox.ToolTip = "Zahlenformat: " + (NumberFormats.IsGeneral(code) ? "Standard" : code);
        }
        finally
        {
            _updatingUi = false;
        }
    }

    /// <summary>
    /// Shared path for formatting commands: commits any pending edit, applies the change to the
    /// whole selection as one document operation with an undo description, reports failures, and
    /// returns focus to the grid.
    /// </summary>
    private void ApplyStyle(Action<IXLStyle> apply, string description)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.ApplyStyle(sheet, sheet.Selection, apply, description));
        GridView.Focus();
    }

    /// <summary>
    /// Callers reach this only from commands; it assumes a workbook and a displayed sheet exist.
    /// </summary>
    private CellFormat ActiveFormat() =>
        _doc!.GetFormat(GridView.Sheet!, GridView.ActiveCell.Row, GridView.ActiveCell.Col);

    /// <summary>
    /// Toggle commands read the state of the active cell and apply the opposite to the whole
    /// selection, so with a bold active cell every selected cell becomes non-bold.
    /// </summary>
    private void OnBold(object sender, RoutedEventArgs e)
    {
        bool v = !ActiveFormat().Bold;
        ApplyStyle(s => s.Font.Bold = v, "Fett");
    }

    private void OnItalic(object sender, RoutedEventArgs e)
    {
        bool v = !ActiveFormat().Italic;
        ApplyStyle(s => s.Font.Italic = v, "Kursiv");
    }

    /// <summary>
    /// Toggles between no underline and single underline; any other underline style on the active
    /// cell counts as underlined and is removed.
    /// </summary>
    private void OnUnderline(object sender, RoutedEventArgs e)
    {
        var v = ActiveFormat().Underline == XLFontUnderlineValues.None ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
        ApplyStyle(s => s.Font.Underline = v, "Unterstrichen");
    }

    private void OnStrike(object sender, RoutedEventArgs e)
    {
        bool v = !ActiveFormat().Strikethrough;
        ApplyStyle(s => s.Font.Strikethrough = v, "Durchgestrichen");
    }

    private void OnWrap(object sender, RoutedEventArgs e)
    {
        bool v = !ActiveFormat().WrapText;
        ApplyStyle(s => s.Alignment.WrapText = v, "Zeilenumbruch");
    }

    /// <summary>
    /// The button's Tag selects the alignment; any tag other than "Left" or "Center" means right.
    /// </summary>
    private void OnHAlign(object sender, RoutedEventArgs e)
    {
        var target = (string)((FrameworkElement)sender).Tag switch
        {
            "Left" => XLAlignmentHorizontalValues.Left,
            "Center" => XLAlignmentHorizontalValues.Center,
            _ => XLAlignmentHorizontalValues.Right,
        };
        // Clicking the alignment the active cell already has resets it to General, so the buttons
        // behave like toggles.
        if (ActiveFormat().Horizontal == target) target = XLAlignmentHorizontalValues.General;
        ApplyStyle(s => s.Alignment.Horizontal = target, "Ausrichtung");
    }

    /// <summary>
    /// Unlike horizontal alignment, clicking the active vertical alignment again does not reset it.
    /// </summary>
    private void OnVAlign(object sender, RoutedEventArgs e)
    {
        var target = (string)((FrameworkElement)sender).Tag switch
        {
            "Top" => XLAlignmentVerticalValues.Top,
            "Center" => XLAlignmentVerticalValues.Center,
            _ => XLAlignmentVerticalValues.Bottom,
        };
        ApplyStyle(s => s.Alignment.Vertical = target, "Ausrichtung");
    }

    /// <summary>
    /// The indent is capped at 15 levels.
    /// </summary>
    private void OnIndentIncrease(object sender, RoutedEventArgs e)
    {
        int v = Math.Min(15, ActiveFormat().Indent + 1);
        ApplyStyle(s =>
        {
            s.Alignment.Indent = v;
            // An indent is only visible with an explicit alignment, so General is switched to
            // Left; an existing right or centre alignment is kept.
            if (s.Alignment.Horizontal == XLAlignmentHorizontalValues.General)
                s.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
        }, "Einzug");
    }

    private void OnIndentDecrease(object sender, RoutedEventArgs e)
    {
        // Stops at zero; unlike increase, it does not change the alignment.
        int v = Math.Max(0, ActiveFormat().Indent - 1);
        ApplyStyle(s => s.Alignment.Indent = v, "Einzug");
    }

    private void OnFontFamilyChanged(object sender, SelectionChangedEventArgs e)
    {
        // Applies only picks made from the open drop-down; selection changes from typing or from
        // UpdateFormatUi are ignored, and typed names are applied on Enter instead.
        if (_updatingUi || !FontFamilyBox.IsDropDownOpen || FontFamilyBox.SelectedItem is not string name) return;
        ApplyStyle(s => s.Font.FontName = name, "Schriftart");
    }

    /// <summary>
    /// Applies whatever name was typed, trimmed; an empty entry applies nothing, but Enter is still
    /// marked handled.
    /// </summary>
    private void OnFontFamilyKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        string name = FontFamilyBox.Text.Trim();
        if (name.Length > 0)
            ApplyStyle(s => s.Font.FontName = name, "Schriftart");
        e.Handled = true;
    }

    /// <summary>
    /// Like the font family box, only picks from the open list are applied; parsing uses the same
    /// culture the list entries were formatted with.
    /// </summary>
    private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || !FontSizeBox.IsDropDownOpen || FontSizeBox.SelectedItem is not string text) return;
        // Text that does not parse as a number is ignored without an error.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size))
            ApplyFontSize(size);
    }

    private void OnFontSizeKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        if (double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size))
            ApplyFontSize(size);
        e.Handled = true;
    }

    /// <summary>
    /// Shared by the size box, Enter and grow/shrink; sizes outside 1–409 points are ignored.
    /// </summary>
    private void ApplyFontSize(double size)
    {
        // For example, typing 500 applies nothing, and no message is shown.
        if (size < 1 || size > 409) return;
        ApplyStyle(s => s.Font.FontSize = size, "Schriftgrad");
    }

    private void OnGrowFont(object sender, RoutedEventArgs e)
    {
        double cur = ActiveFormat().FontSize;
        // Takes the first step above the current size (11 gives 12); beyond the last step it adds
        // 12 points, capped at 409, so 72 gives 84. The 0.01 margin keeps rounding noise from
        // choosing the current size again.
        ApplyFontSize(FontSteps.FirstOrDefault(s => s > cur + 0.01, Math.Min(409, cur + 12)));
    }

    private void OnShrinkFont(object sender, RoutedEventArgs e)
    {
        double cur = ActiveFormat().FontSize;
        // Takes the last step below the current size (12 gives 11); below the smallest step it
        // subtracts one point with a floor of 1, so 8 gives 7.
        ApplyFontSize(FontSteps.LastOrDefault(s => s < cur - 0.01, Math.Max(1, cur - 1)));
    }

    /// <summary>
    /// The main button reapplies the last used colour; the drop-down part opens the palette.
    /// </summary>
    private void OnFillColor(object sender, RoutedEventArgs e) => ApplyFill(_lastFillColor);
    private void OnPickFillColorClick(object sender, RoutedEventArgs e) => PickFill();

    private void OnPickFillColor(object sender, MouseButtonEventArgs e)
    {
        PickFill();
        e.Handled = true;
    }

    /// <summary>
    /// The palette's null choice means "no fill". Only a real colour is remembered and shown on the
    /// button; null just removes the fill from the selection.
    /// </summary>
    private void PickFill()
    {
        ColorPalette.Show(FillColorButton, "Keine Füllung", c =>
        {
            if (c.HasValue)
            {
                _lastFillColor = c.Value;
                FillColorButton.AccentBrush = new SolidColorBrush(c.Value);
            }
            ApplyFill(c);
        });
    }

    /// <summary>
    /// A colour sets a solid fill pattern with that background; only the RGB channels are passed
    /// on. Null sets the pattern to none.
    /// </summary>
    private void ApplyFill(Color? c)
    {
        if (c.HasValue)
        {
            var col = c.Value;
            ApplyStyle(s =>
            {
                s.Fill.PatternType = XLFillPatternValues.Solid;
                s.Fill.BackgroundColor = XLColor.FromArgb(col.R, col.G, col.B);
            }, "Füllfarbe");
            return;
        }
        ApplyStyle(s => s.Fill.PatternType = XLFillPatternValues.None, "Füllung entfernen");
    }

    /// <summary>
    /// Unlike fill, the remembered font colour may be null, in which case the main button reapplies
    /// the automatic theme text colour.
    /// </summary>
    private void OnFontColor(object sender, RoutedEventArgs e) => ApplyFontColor(_lastFontColor);
    private void OnPickFontColorClick(object sender, RoutedEventArgs e) => PickFontColor();

    private void OnPickFontColor(object sender, MouseButtonEventArgs e)
    {
        PickFontColor();
        e.Handled = true;
    }

    /// <summary>
    /// Every palette choice, including "Automatisch" (null), becomes the new remembered colour, and
    /// the button accent falls back to the Text brush for null.
    /// </summary>
    private void PickFontColor()
    {
        ColorPalette.Show(FontColorButton, "Automatisch", c =>
        {
            _lastFontColor = c;
            FontColorButton.AccentBrush = c.HasValue ? new SolidColorBrush(c.Value) : (Brush)FindResource("Text");
            ApplyFontColor(c);
        });
    }

    /// <summary>
    /// Null maps to the Text1 theme colour, which is how an automatic font colour is stored in the
    /// workbook.
    /// </summary>
    private void ApplyFontColor(Color? c)
    {
        XLColor color = c.HasValue
            ? XLColor.FromArgb(c.Value.R, c.Value.G, c.Value.B)
            : XLColor.FromTheme(XLThemeColor.Text1);
        ApplyStyle(s => s.Font.FontColor = color, "Schriftfarbe");
    }

    /// <summary>
    /// The sender's Tag must be the name of a BorderPreset member; it is parsed before the document
    /// call.
    /// </summary>
    private void OnBorder(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        // Enum.Parse is outside Run, so a tag that is not a member name throws here instead of
        // showing the usual error dialog.
        var preset = Enum.Parse<BorderPreset>((string)((FrameworkElement)sender).Tag);
        Run(() => doc.SetBorders(sheet, sheet.Selection, preset, null));
        GridView.Focus();
    }

    /// <summary>
    /// Applies the picked preset unless the change came from UpdateFormatUi filling the box.
    /// </summary>
    private void OnNumberFormatChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingUi || NumberFormatBox.SelectedItem is not NumberFormatPreset preset) return;
        // The custom entry opens the full Format Cells dialog; UpdateFormatUi afterwards reselects
        // whatever matches the cell, so the custom entry does not stay selected.
        if (preset.Id == CustomFormatId)
        {
            OnFormatCells(sender, e);
            UpdateFormatUi();
            return;
        }
        // Presets with a code set the format string; presets without one set a built-in format id.
        if (preset.Code.Length > 0)
        {
            ApplyStyle(s => s.NumberFormat.Format = preset.Code, "Zahlenformat");
            return;
        }
        ApplyStyle(s => s.NumberFormat.NumberFormatId = preset.Id, "Zahlenformat");
    }

    /// <summary>
    /// Fixed two-decimal currency format with grouping and the euro sign after the number.
    /// </summary>
    private void OnCurrency(object sender, RoutedEventArgs e) =>
        ApplyStyle(s => s.NumberFormat.Format = "#,##0.00 \"€\"", "Währung");

    /// <summary>
    /// Percent and thousands commands apply built-in number format ids instead of format strings.
    /// </summary>
    private void OnPercent(object sender, RoutedEventArgs e) =>
        ApplyStyle(s => s.NumberFormat.NumberFormatId = 9, "Prozent");

    private void OnThousands(object sender, RoutedEventArgs e) =>
        ApplyStyle(s => s.NumberFormat.NumberFormatId = 4, "1000er-Trennzeichen");

    private void OnDecimalsUp(object sender, RoutedEventArgs e) => ChangeDecimals(1);
    private void OnDecimalsDown(object sender, RoutedEventArgs e) => ChangeDecimals(-1);

    /// <summary>
    /// Adds or removes one decimal place based on the active cell's effective format;
    /// NumberFormats.ChangeDecimals builds the new code and also receives the cell's number when it
    /// has one.
    /// </summary>
    private void ChangeDecimals(int delta)
    {
        if (_doc == null || GridView.Sheet == null) return;
        var active = GridView.ActiveCell;
        var format = ActiveFormat();
        // Stays null for text, blank or unreadable cells.
        double? value = null;
        try
        {
            var v = GridView.Sheet.Worksheet.Cell(active.Row, active.Col).Value;
            if (v.IsUnifiedNumber) value = v.GetUnifiedNumber();
        }
        catch { }
        // The resulting code is written to the whole selection, so cells with different formats
        // all receive the one derived from the active cell.
        string code = NumberFormats.ChangeDecimals(format.EffectiveNumberFormat, delta, value);
        ApplyStyle(s => s.NumberFormat.Format = code, delta > 0 ? "Dezimalstelle hinzufügen" : "Dezimalstelle entfernen");
    }

    /// <summary>
    /// Opens the Format Cells dialog seeded with the active cell's format and value, then applies
    /// the dialog's change to the whole selection.
    /// </summary>
    private void OnFormatCells(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var active = GridView.ActiveCell;
        XLCellValue value;
        // A value that cannot be read is shown to the dialog as blank.
        try { value = sheet.Worksheet.Cell(active.Row, active.Col).Value; }
        catch { value = Blank.Value; }
        var dialog = new FormatCellsDialog(this, doc.GetFormat(sheet, active.Row, active.Col), value, doc.Culture);
        if (dialog.ShowDialog() == true)
        {
            var change = dialog.BuildChange();
            // A null change means the dialog produced nothing to apply, so no undo step is
            // recorded.
            if (change != null)
                Run(() => doc.ApplyStyle(sheet, sheet.Selection, change, "Zellen formatieren"));
        }
        GridView.Focus();
    }

    private void OnMergeCenter(object sender, RoutedEventArgs e) => Merge(true);
    private void OnMerge(object sender, RoutedEventArgs e) => Merge(false);

    /// <summary>
    /// Merges the selection, optionally centred, after checking that it is a bounded cell range and
    /// confirming possible data loss.
    /// </summary>
    private void Merge(bool center)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // A single cell has nothing to merge with.
        if (sel.IsSingleCell) return;
        // Whole rows or columns are refused with a message.
        if (sel.IsFullColumns || sel.IsFullRows)
        {
            ShowError("Ganze Zeilen oder Spalten können nicht verbunden werden. Bitte einen Zellbereich markieren.");
            return;
        }
        // The warning is shown only when the document reports that cells other than the top-left
        // one hold data.
        if (doc.MergeWouldLoseData(sheet, sel) &&
            !Confirm("Zellen verbinden", "Beim Verbinden bleibt nur der Wert der Zelle links oben erhalten. Fortfahren?"))
            return;
        Run(() => doc.MergeCells(sheet, sel, center));
        // Afterwards the selection is widened to cover any merges it touches, so it matches the
        // merged area.
        GridView.SelectRange(sheet.ExpandToMerges(sel));
    }

    /// <summary>
    /// Unmerges every merge in the selection as one undoable step.
    /// </summary>
    private void OnUnmerge(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.UnmergeCells(sheet, sheet.Selection));
    }

    // ---------------------------------------------------------------------
    //  Clipboard and format painter
    // ---------------------------------------------------------------------

    private void OnCopy(object sender, RoutedEventArgs e) => CopyOrCut(false);
    private void OnCut(object sender, RoutedEventArgs e) => CopyOrCut(true);

    /// <summary>
    /// Copies the selection into an internal payload and puts its text on the system clipboard, so
    /// other programs receive the text while pastes inside this workbook keep formats and formulas.
    /// </summary>
    private void CopyOrCut(bool cut)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        try
        {
            // cut only marks the payload; the source cells are moved when the payload is pasted.
            var payload = doc.Copy(sheet, sheet.Selection, cut);
            _clipboard = payload;
            _clipboardText = payload.Text;
            SetClipboardText(payload.Text);
            // The marquee marks the source range until a cut is pasted, the painter ends, or the
            // source sheet is deleted.
            GridView.SetCopyMarquee(sheet, payload.SourceRange);
            StatusText.Text = cut
                ? "Ausgeschnitten – Zielzelle wählen und Strg+V drücken."
                : "Kopiert – Zielzelle wählen und Strg+V drücken.";
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
    }

    private void OnPaste(object sender, RoutedEventArgs e) => Paste(PasteMode.All);
    private void OnPasteValues(object sender, RoutedEventArgs e) => Paste(PasteMode.Values);
    private void OnPasteFormulas(object sender, RoutedEventArgs e) => Paste(PasteMode.Formulas);
    private void OnPasteFormats(object sender, RoutedEventArgs e) => Paste(PasteMode.Formats);
    private void OnPasteTranspose(object sender, RoutedEventArgs e) => Paste(PasteMode.Transpose);

    /// <summary>
    /// Pastes into the selection, either from the internal payload or, when the system clipboard
    /// holds other text, as parsed plain text; the pasted area is then selected.
    /// </summary>
    private void Paste(PasteMode mode)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        string? text = GetClipboardText();
        try
        {
            CellRange target;
            // The internal payload is used only while its source sheet still exists and the
            // clipboard text is unreadable or equal to what was copied. If another program has
            // copied something in the meantime, its text wins.
            if (_clipboard != null && doc.Sheets.Contains(_clipboard.SourceSheet) &&
                (text == null || Normalize(text) == Normalize(_clipboardText)))
            {
                var payload = _clipboard;
                target = doc.Paste(sheet, sheet.Selection, payload, mode);
                // A cut can be pasted once; afterwards the payload and marquee are cleared so a
                // second paste cannot move the same cells again.
                if (payload.IsCut)
                {
                    _clipboard = null;
                    GridView.SetCopyMarquee(null, null);
                }
            }
            else if (!string.IsNullOrEmpty(text))
            {
                // Plain text carries no formats, so "paste formats" with external text does
                // nothing.
                if (mode == PasteMode.Formats) return;
                target = doc.PasteText(sheet, sheet.Selection, text);
            }
            else
            {
                return;
            }
            GridView.SelectRange(target, target.TopLeft);
            StatusText.Text = $"Eingefügt in {target}.";
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        GridView.Focus();
    }

    /// <summary>
    /// Makes copied and read-back text comparable: CRLF becomes LF and trailing line breaks are
    /// removed, so "a\tb\r\n" and "a\tb" compare equal.
    /// </summary>
    private static string Normalize(string? s) => (s ?? "").Replace("\r\n", "\n").TrimEnd('\n', '\r');

    /// <summary>
    /// Retries up to five times, 40 ms apart, because setting the clipboard throws COMException
    /// while another process has it open; if every attempt fails the text is simply not set.
    /// </summary>
    private static void SetClipboardText(string text)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                // The true argument asks for the data to stay on the clipboard after the
                // application exits.
                Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), true);
                return;
            }
            catch (COMException)
            {
                System.Threading.Thread.Sleep(40);
            }
        }
    }

    /// <summary>
    /// Same retry pattern as SetClipboardText; null means no text on the clipboard or the clipboard
    /// stayed busy for all five attempts.
    /// </summary>
    private static string? GetClipboardText()
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (COMException)
            {
                System.Threading.Thread.Sleep(40);
            }
        }
        return null;
    }

    /// <summary>
    /// A single click arms the painter with the selection's formats, a click while armed cancels
    /// it, and a second click within 400 ms of the arming click keeps it armed for repeated use.
    /// </summary>
    private void OnFormatPainter(object sender, RoutedEventArgs e)
    {
        var now = DateTime.Now;
        // For example, clicks 300 ms apart arm on the first and turn sticky on the second; a later
        // click more than 400 ms after that cancels.
        bool doubleClick = (now - _lastPainterClick).TotalMilliseconds < 400;
        _lastPainterClick = now;
        // The sticky switch requires an armed painter, so two fast clicks on an idle painter arm
        // it and then immediately cancel it.
        if (doubleClick && _formatPainter != null)
        {
            _formatPainterSticky = true;
            FormatPainterButton.IsChecked = true;
            StatusText.Text = "Format übertragen (mehrfach) – Esc oder erneuter Klick beendet.";
            return;
        }
        if (_formatPainter != null)
        {
            CancelFormatPainter();
            return;
        }
        if (!Prepare(out var doc, out var sheet))
        {
            FormatPainterButton.IsChecked = false;
            return;
        }
        try
        {
            // Copies without cutting; only the format part of this payload is used when the
            // painter applies.
            _formatPainter = doc.Copy(sheet, sheet.Selection, false);
            _formatPainterSticky = false;
            FormatPainterButton.IsChecked = true;
            GridView.SetCopyMarquee(sheet, _formatPainter.SourceRange);
            StatusText.Text = "Format übertragen – Zielbereich markieren.";
        }
        catch (Exception ex)
        {
            FormatPainterButton.IsChecked = false;
            ShowError(ex.Message);
        }
        GridView.Focus();
    }

    /// <summary>
    /// Called when the grid reports a finished selection; pastes the captured formats onto it and
    /// ends the painter unless it is sticky.
    /// </summary>
    private void ApplyFormatPainterIfActive()
    {
        if (_formatPainter == null || _doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        Run(() => _doc.Paste(sheet, sheet.Selection, _formatPainter, PasteMode.Formats));
        if (!_formatPainterSticky) CancelFormatPainter();
    }

    /// <summary>
    /// Clears the painter and puts the marquee back on the pending copy, if any, so a copy made
    /// before using the painter stays marked.
    /// </summary>
    private void CancelFormatPainter()
    {
        _formatPainter = null;
        _formatPainterSticky = false;
        FormatPainterButton.IsChecked = false;
        GridView.SetCopyMarquee(_clipboard?.SourceSheet, _clipboard?.SourceRange);
        StatusText.Text = "";
    }

    // ---------------------------------------------------------------------
    //  Undo / redo
    // ---------------------------------------------------------------------

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // While a cell is being edited, undo only cancels the edit and does not touch the history.
        if (GridView.IsEditing)
        {
            GridView.CancelEdit();
            return;
        }
        try
        {
            AfterHistoryStep(_doc.Undo());
        }
        catch (Exception ex)
        {
            ShowError("Rückgängig fehlgeschlagen: " + ex.Message);
        }
    }

    private void OnRedo(object sender, RoutedEventArgs e)
    {
        // Redo commits a pending edit first and stops if the commit fails, so the typed value
        // becomes the latest state before any step is redone.
        if (_doc == null || (GridView.IsEditing && !GridView.CommitEdit())) return;
        try
        {
            AfterHistoryStep(_doc.Redo());
        }
        catch (Exception ex)
        {
            ShowError("Wiederholen fehlgeschlagen: " + ex.Message);
        }
    }

    /// <summary>
    /// Takes the user to the sheet and range affected by the undone or redone step, if that sheet
    /// still exists, and shows the step's description.
    /// </summary>
    private void AfterHistoryStep(UndoAction? action)
    {
        if (action == null || _doc == null) return;
        if (action.Sheet != null && _doc.Sheets.Contains(action.Sheet))
        {
            if (action.Sheet != GridView.Sheet) SwitchToSheet(action.Sheet);
            if (action.Range is { } range) GridView.SelectRange(range);
        }
        StatusText.Text = action.Description;
        GridView.Focus();
    }

    // ---------------------------------------------------------------------
    //  Rows and columns
    // ---------------------------------------------------------------------

    private void OnInsertRows(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // Inserts as many rows as are selected (capped at 10,000) above the selection; a
        // full-column selection inserts a single row. Selecting rows 3–5 inserts three rows at row
        // 3.
        int count = sel.IsFullColumns ? 1 : Math.Min(sel.RowCount, 10000);
        Run(() => doc.InsertRows(sheet, sel.Row1, count));
        // The new rows are selected afterwards, for example rows 3–5 again in the example above.
        GridView.SelectRange(CellRange.Rows(sel.Row1, sel.Row1 + count - 1));
    }

    private void OnInsertColumns(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // Same rule for columns, capped at 1,000; a full-row selection inserts one column.
        int count = sel.IsFullRows ? 1 : Math.Min(sel.ColCount, 1000);
        Run(() => doc.InsertColumns(sheet, sel.Col1, count));
        GridView.SelectRange(CellRange.Columns(sel.Col1, sel.Col1 + count - 1));
    }

    private void OnDeleteRows(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // A full-column selection spans every row, so deleting its rows is refused.
        if (sel.IsFullColumns)
        {
            ShowError("Bitte Zeilen oder Zellen markieren, deren Zeilen gelöscht werden sollen.");
            return;
        }
        Run(() => doc.DeleteRows(sheet, sel.Row1, sel.RowCount));
        // Afterwards only the top-left cell of the old selection is selected.
        GridView.SelectCell(sel.Row1, sel.Col1, ensureVisible: true);
    }

    /// <summary>
    /// Mirror of OnDeleteRows; a full-row selection is refused because it spans every column.
    /// </summary>
    private void OnDeleteColumns(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        if (sel.IsFullRows)
        {
            ShowError("Bitte Spalten oder Zellen markieren, deren Spalten gelöscht werden sollen.");
            return;
        }
        Run(() => doc.DeleteColumns(sheet, sel.Col1, sel.ColCount));
        GridView.SelectCell(sel.Row1, sel.Col1, ensureVisible: true);
    }

    /// <summary>
    /// Sets the height of the selected rows from a value entered in points; the dialog's validator
    /// accepts 0 to 409.
    /// </summary>
    private void OnRowHeight(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // The prompt is pre-filled with the first selected row's height, converted from layout
        // pixels to points.
        double current = SheetLayout.PixelsToPoints(sheet.Layout.GetRowHeight(sel.Row1));
        var culture = CultureInfo.CurrentCulture;
        string? input = InputDialog.Show(this, "Zeilenhöhe", "Zeilenhöhe in Punkt (0 – 409):", current.ToString("0.##", culture),
            s => double.TryParse(s, NumberStyles.Float, culture, out double d) && d >= 0 && d <= 409
                ? null
                : "Bitte eine Zahl zwischen 0 und 409 eingeben.", false);
        if (input == null) return;
        // The validator has already accepted this text with the same culture, so parsing it again
        // cannot fail.
        double pt = double.Parse(input, NumberStyles.Float, culture);
        // For a full-column selection only the first row is changed; otherwise the range is capped
        // at 20,001 rows starting at Row1.
        int r2 = sel.IsFullColumns ? sel.Row1 : Math.Min(sel.Row2, sel.Row1 + 20000);
        Run(() => doc.SetRowHeight(sheet, sel.Row1, r2, SheetLayout.PointsToPixels(pt)));
    }

    /// <summary>
    /// Width works like row height but in character units (0–255); a full-row selection changes
    /// only the first column, otherwise at most 2,001 columns starting at Col1.
    /// </summary>
    private void OnColumnWidth(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        double current = SheetLayout.PixelsToChars(sheet.Layout.GetColumnWidth(sel.Col1));
        var culture = CultureInfo.CurrentCulture;
        string? input = InputDialog.Show(this, "Spaltenbreite", "Spaltenbreite in Zeichen (0 – 255):", current.ToString("0.##", culture),
            s => double.TryParse(s, NumberStyles.Float, culture, out double d) && d >= 0 && d <= 255
                ? null
                : "Bitte eine Zahl zwischen 0 und 255 eingeben.", false);
        if (input == null) return;
        double chars = double.Parse(input, NumberStyles.Float, culture);
        int c2 = sel.IsFullRows ? sel.Col1 : Math.Min(sel.Col2, sel.Col1 + 2000);
        Run(() => doc.SetColumnWidth(sheet, sel.Col1, c2, SheetLayout.CharsToPixels(chars)));
    }

    private void OnAutoFitColumns(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out _, out var sheet)) return;
        var sel = sheet.Selection;
        // With whole rows selected, autofit runs up to the last used column, or just column 1 on
        // an empty sheet.
        Run(() => GridView.AutoFitColumns(sel.Col1, sel.IsFullRows ? (sheet.UsedBounds?.Col2 ?? 1) : sel.Col2));
    }

    private void OnAutoFitRows(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out _, out var sheet)) return;
        var sel = sheet.Selection;
        int r2 = sel.IsFullColumns ? (sheet.UsedBounds?.Row2 ?? 1) : sel.Row2;
        // With whole columns selected the range ends at the last used row; either way at most
        // 5,001 rows starting at Row1 are measured.
        Run(() => GridView.AutoFitRows(sel.Row1, Math.Min(r2, sel.Row1 + 5000)));
    }

    private void OnHideRows(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // Hiding every row of a full-column selection is refused without a message.
        if (sel.IsFullColumns) return;
        Run(() => doc.SetRowsHidden(sheet, sel.Row1, sel.Row2, true));
    }

    /// <summary>
    /// Unhides the selected rows plus the row below, and for a single selected row also the one
    /// above, so hidden rows next to the visible ones reappear. With only row 5 selected, rows 4–6
    /// are unhidden.
    /// </summary>
    private void OnUnhideRows(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        int r1 = Math.Max(1, sel.Row1);
        // A full-column selection unhides everything up to the last used row plus one.
        int r2 = sel.IsFullColumns ? Math.Max(1, sheet.UsedBounds?.Row2 ?? 1) : sel.Row2;
        if (sel.RowCount == 1 && r1 > 1) r1--;
        // The extra row below is clamped to the sheet's last row.
        Run(() => doc.SetRowsHidden(sheet, r1, Math.Min(r2 + 1, A1.MaxRows), false));
    }

    /// <summary>
    /// Hiding every column of a full-row selection is refused without a message.
    /// </summary>
    private void OnHideColumns(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        if (sel.IsFullRows) return;
        Run(() => doc.SetColumnsHidden(sheet, sel.Col1, sel.Col2, true));
    }

    /// <summary>
    /// Same neighbour rule as rows: one selected column also unhides its left and right neighbours,
    /// clamped to the last column.
    /// </summary>
    private void OnUnhideColumns(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        int c1 = sel.Col1;
        int c2 = sel.IsFullRows ? Math.Max(1, sheet.UsedBounds?.Col2 ?? 1) : sel.Col2;
        if (sel.ColCount == 1 && c1 > 1) c1--;
        Run(() => doc.SetColumnsHidden(sheet, c1, Math.Min(c2 + 1, A1.MaxCols), false));
    }

    // ---------------------------------------------------------------------
    //  Editing commands
    // ---------------------------------------------------------------------

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        // The sender's Tag must name a ClearMode member, for example "Contents" on the context
        // menu items.
        var mode = Enum.Parse<ClearMode>((string)((FrameworkElement)sender).Tag);
        Run(() => doc.ClearRange(sheet, sheet.Selection, mode));
        GridView.Focus();
    }

    /// <summary>
    /// Fill commands copy the first row or column of the selection across the rest, as one document
    /// operation.
    /// </summary>
    private void OnFillDown(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.FillDown(sheet, sheet.Selection));
    }

    private void OnFillRight(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.FillRight(sheet, sheet.Selection));
    }

    /// <summary>
    /// AutoSum is InsertAggregate with SUM; other aggregate buttons pass their function name in
    /// Tag.
    /// </summary>
    private void OnAutoSum(object sender, RoutedEventArgs e) => InsertAggregate("SUM");

    private void OnInsertAggregate(object sender, RoutedEventArgs e) =>
        InsertAggregate((string)((FrameworkElement)sender).Tag);

    /// <summary>
    /// For a single cell, opens the editor with a formula over a guessed neighbouring range so the
    /// user can adjust it. For a cell range, writes the aggregate into the row below, one formula
    /// per column.
    /// </summary>
    private void InsertAggregate(string function)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        var lang = doc.Language;
        // Functions are written in English and converted to the workbook's formula language before
        // entry.
        string Localize(string formula) => "=" + FormulaLocalizer.ToLocal(formula, lang);

        // A merged area counts as a single cell here.
        if (sel.IsSingleCell || sel == sheet.GetMergeAt(sel.Row1, sel.Col1))
        {
            var active = GridView.ActiveCell;
            string? range = GuessSumRange(sheet, active);
            string formula = range != null ? Localize(function + "(" + range + ")") : Localize(function + "()");
            // The formula is placed in the editor but not committed; with no guessable range the
            // function gets empty parentheses.
            GridView.BeginEdit(EditStart.Replace, formula);
            return;
        }

        if (sel.IsFullColumns || sel.IsFullRows)
        {
            ShowError("Bitte einen Zellbereich markieren (keine ganzen Zeilen/Spalten).");
            return;
        }
        // The results go into the row directly below the selection; if that row would be past the
        // sheet's last row, nothing happens.
        int targetRow = sel.Row2 + 1;
        if (targetRow > A1.MaxRows) return;
        // The formula is built for the first column only and handed to SetRangeInput for the whole
        // target row. For B2:D4, the target row is 5 and the text is "SUM(B2:B4)".
        string first = $"{function}({A1.Format(sel.Row1, sel.Col1)}:{A1.Format(sel.Row2, sel.Col1)})";
        Run(() => doc.SetRangeInput(sheet, new CellRange(targetRow, sel.Col1, targetRow, sel.Col2), Localize(first)));
        // The selection grows to include the results, with the first result cell active, B2:D5
        // with B5 in the example.
        GridView.SelectRange(new CellRange(sel.Row1, sel.Col1, targetRow, sel.Col2), new CellPos(targetRow, sel.Col1));
    }

    /// <summary>
    /// Guesses the range an aggregate should cover from the cells next to the active one: the
    /// contiguous numbers above it first, otherwise those to its left.
    /// </summary>
    private static string? GuessSumRange(SheetModel sheet, CellPos active)
    {
        // A cell counts only if it is inside the sheet and shows a non-empty number; text or
        // blanks end the run.
        bool IsNumber(int row, int col)
        {
            if (row < 1 || col < 1) return false;
            var visual = sheet.GetVisual(row, col);
            return visual.IsNumber && !visual.IsEmpty;
        }

        // With numbers in A1:A3 and A4 active, the walk goes up from A3 to A1 and returns "A1:A3".
        int above = active.Row - 1;
        if (IsNumber(above, active.Col))
        {
            int top = above;
            while (top > 1 && IsNumber(top - 1, active.Col)) top--;
            return A1.Format(top, active.Col) + ":" + A1.Format(above, active.Col);
        }

        // Checked only when the cell above is not numeric, so a column of numbers takes priority
        // over a row.
        int left = active.Col - 1;
        if (IsNumber(active.Row, left))
        {
            int start = left;
            while (start > 1 && IsNumber(active.Row, start - 1)) start--;
            return A1.Format(active.Row, start) + ":" + A1.Format(active.Row, left);
        }
        // Null makes InsertAggregate start the function with empty parentheses.
        return null;
    }

    private void OnInsertFunction(object sender, RoutedEventArgs e)
    {
        if (_doc == null || GridView.Sheet == null) return;
        // Does nothing during an edit; otherwise starts an edit that replaces the cell content
        // with "=".
        if (GridView.IsEditing) return;
        GridView.BeginEdit(EditStart.Replace, "=");
    }

    private void OnInsertDate(object sender, RoutedEventArgs e) => InsertNow(false);
    private void OnInsertTime(object sender, RoutedEventArgs e) => InsertNow(true);

    /// <summary>
    /// Enters the current date or time as ordinary cell input text, so the document parses it like
    /// typed input. The time uses HH:mm; the date uses the workbook culture's short date pattern.
    /// </summary>
    private void InsertNow(bool time)
    {
        if (_doc == null || GridView.Sheet == null) return;
        var culture = _doc.Culture;
        string text = time
            ? DateTime.Now.ToString("HH:mm", culture)
            : DateTime.Today.ToString(culture.DateTimeFormat.ShortDatePattern, culture);
        // Checked after the text is built; during an edit nothing is inserted.
        if (GridView.IsEditing) return;
        var active = GridView.ActiveCell;
        Run(() => _doc.SetCellInput(GridView.Sheet, active.Row, active.Col, text));
    }

    private void OnEditComment(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var active = GridView.ActiveCell;
        string current = doc.GetComment(sheet, active.Row, active.Col) ?? "";
        // The prompt is pre-filled with the existing comment, empty if none, and the final true
        // allows multi-line input; a cancelled dialog returns null and changes nothing.
        string? text = InputDialog.Show(this, "Kommentar", $"Kommentar für Zelle {active}:", current, null, true);
        if (text == null) return;
        Run(() => doc.SetComment(sheet, active.Row, active.Col, text));
    }

    /// <summary>
    /// Removes comments across the whole selection through the comment clear mode.
    /// </summary>
    private void OnDeleteComment(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.ClearRange(sheet, sheet.Selection, ClearMode.Comments));
    }

    private void OnSortAscending(object sender, RoutedEventArgs e) => Sort(true);
    private void OnSortDescending(object sender, RoutedEventArgs e) => Sort(false);

    /// <summary>
    /// Sorts the selection, or for a single cell the surrounding data region, by the column of the
    /// active cell.
    /// </summary>
    private void Sort(bool ascending)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        var active = GridView.ActiveCell;
        // A single cell or a single merged area stands for its current region, the block of data
        // around the active cell.
        var range = (!sel.IsSingleCell && sel != sheet.GetMergeAt(sel.Row1, sel.Col1))
            ? sel
            : doc.CurrentRegion(sheet, active);
        // Whole rows or columns are cut down to the used area; if nothing is used, the range is
        // left unchanged.
        if (range.IsFullColumns || range.IsFullRows)
            range = sheet.ClampToUsed(range) ?? range;
        // Fewer than two rows leaves nothing to reorder.
        if (range.RowCount < 2) return;

        // The document decides whether the first row looks like a header; a detected header stays
        // in place and is named in the status text.
        bool header = doc.GuessHasHeader(sheet, range);
        Run(() =>
        {
            // The key column is the active column clamped into the range, so an active cell
            // outside it sorts by the nearest edge column.
            int key = Math.Clamp(active.Col, range.Col1, range.Col2);
            doc.Sort(sheet, range, key, ascending, header);
            GridView.SelectRange(range, active);
            StatusText.Text = $"Bereich {range} {(ascending ? "aufsteigend" : "absteigend")} nach Spalte {A1.ColumnName(key)} sortiert"
                + (header ? " (erste Zeile als Überschrift erkannt)." : ".");
        });
    }

    /// <summary>
    /// Forces a full formula recalculation through ClosedXML with a wait cursor, then drops the
    /// document's and the grid's cached values so the new results are shown.
    /// </summary>
    private void OnRecalculate(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out _)) return;
        Run(() =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The finally resets the cursor even if recalculation throws; Run then shows the
                // error and the caches are not invalidated.
                doc.Workbook.RecalculateAllFormulas();
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            // The document's cache is cleared before the grid's, so repainting reads fresh values.
            doc.InvalidateAll();
            GridView.InvalidateAll();
            StatusText.Text = "Alle Formeln wurden neu berechnet.";
        });
    }

    private void OnFind(object sender, RoutedEventArgs e) => ShowFind(false);
    private void OnReplace(object sender, RoutedEventArgs e) => ShowFind(true);

    /// <summary>
    /// Keeps a single modeless find window: it is created on first use, reused while open, and the
    /// field is cleared when it closes.
    /// </summary>
    private void ShowFind(bool replace)
    {
        if (_doc == null) return;
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        // The pending edit is committed first; if that fails, the window is not opened.
        if (_findWindow == null)
        {
            _findWindow = new FindReplaceWindow(this);
            _findWindow.Closed += (_, _) => _findWindow = null;
        }
        _findWindow.ShowMode(replace, null);
    }

    /// <summary>
    /// Go To just moves focus to the name box; the jump itself happens in OnNameBoxKeyDown on
    /// Enter.
    /// </summary>
    private void OnGoTo(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        NameBox.Focus();
        NameBox.SelectAll();
        StatusText.Text = "Gehe zu: Adresse im Namenfeld eingeben und Enter drücken.";
    }

    // ---------------------------------------------------------------------
    //  View
    // ---------------------------------------------------------------------

    private void OnFreezeAtSelection(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var active = GridView.ActiveCell;
        // Freezes the rows above and the columns to the left of the active cell: with C4 active,
        // three rows and two columns are frozen. A1 active gives 0 and 0, which removes any
        // freeze.
        Run(() => doc.SetFreeze(sheet, active.Row - 1, active.Col - 1));
    }

    /// <summary>
    /// Freeze arguments are (rows, columns): top row is (1, 0), first column is (0, 1), and (0, 0)
    /// unfreezes.
    /// </summary>
    private void OnFreezeTopRow(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 1, 0));
    }

    private void OnFreezeFirstColumn(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 0, 1));
    }

    private void OnUnfreeze(object sender, RoutedEventArgs e)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetFreeze(sheet, 0, 0));
    }

    /// <summary>
    /// Grid line visibility follows the toggle and is saved for the next start.
    /// </summary>
    private void OnToggleGridLines(object sender, RoutedEventArgs e)
    {
        GridView.GridLinesVisible = GridLinesToggle.IsChecked == true;
        _settings.ShowGridLines = GridView.GridLinesVisible;
        _settings.Save();
    }

    /// <summary>
    /// Formula display is not saved and resets on the next start.
    /// </summary>
    private void OnToggleShowFormulas(object sender, RoutedEventArgs e) =>
        GridView.ShowFormulas = ShowFormulasToggle.IsChecked == true;

    /// <summary>
    /// Switches the grid theme live; "Paper" is stored as is, and any other choice is stored as
    /// "Neon" and resolves through DarkGridTheme to Dark or Neon by the UI mode.
    /// </summary>
    private void OnTheme(object sender, RoutedEventArgs e)
    {
        bool paper = (string)((FrameworkElement)sender).Tag == "Paper";
        GridView.Theme = paper ? GridTheme.Paper : DarkGridTheme;
        ThemeNeonToggle.IsChecked = !paper;
        ThemePaperToggle.IsChecked = paper;
        _settings.GridTheme = paper ? "Paper" : "Neon";
        _settings.Save();
    }

    /// <summary>
    /// Changes the language formulas are shown and entered in, saves it as the default for future
    /// workbooks, and refreshes the formula bar.
    /// </summary>
    private void OnFormulaLanguage(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        // If the pending edit cannot be committed, the toggles are set back to the current
        // language and nothing changes.
        if (GridView.IsEditing && !GridView.CommitEdit())
        {
            UpdateLanguageUi();
            return;
        }
        bool german = (string)((FrameworkElement)sender).Tag == "German";
        _doc.Language = german ? FormulaLanguage.German : FormulaLanguage.English;
        _settings.FormulaLanguage = german ? "German" : "English";
        _settings.Save();
        UpdateLanguageUi();
        // Refreshing the selection rewrites the formula bar text in the new language.
        OnSelectionChanged();
    }

    /// <summary>
    /// Syncs the language toggles and the badge, which shows the function name and decimal style
    /// for the current language.
    /// </summary>
    private void UpdateLanguageUi()
    {
        if (_doc == null) return;
        bool german = _doc.Language == FormulaLanguage.German;
        LangDeToggle.IsChecked = german;
        LangEnToggle.IsChecked = !german;
        LanguageBadge.Text = german ? "Formeln: DE  (SUMME; 1,5)" : "Formeln: EN  (SUM, 1.5)";
    }

    // ---------------------------------------------------------------------
    //  Grid context menu
    // ---------------------------------------------------------------------

    private void OnGridContextMenu(object? sender, GridContextMenuEventArgs e)
    {
        // Builds a fresh menu for each request, with the shared clipboard items first and then
        // items chosen by what was clicked: column header, row header or a cell.
        var menu = new ContextMenu();

        // Items call the same handlers as the buttons; tag becomes the item's Tag, which OnClear
        // parses into a ClearMode.
        MenuItem AddItem(string header, RoutedEventHandler handler, string? glyph = null, string? gesture = null, string? tag = null)
        {
            var item = new MenuItem { Header = header, InputGestureText = gesture ?? "", Tag = tag };
            if (glyph != null) item.Icon = new TextBlock { Text = glyph };
            item.Click += handler;
            menu.Items.Add(item);
            return item;
        }

        // Submenu items need no icon, gesture or tag.
        static void AddSubItem(MenuItem parent, string header, RoutedEventHandler handler)
        {
            var item = new MenuItem { Header = header };
            item.Click += handler;
            parent.Items.Add(item);
        }

        AddItem("Ausschneiden", OnCut, "\uE8C6", "Strg+X");
        AddItem("Kopieren", OnCopy, "\uE8C8", "Strg+C");
        AddItem("Einfügen", OnPaste, "\uE77F", "Strg+V");
        AddItem("Werte einfügen", OnPasteValues, null, "Strg+Umschalt+V");
        menu.Items.Add(new Separator());

        // Header menus act on whole columns or rows; the selection is used as it stands when the
        // menu opens.
        if (e.Kind == GridHitKind.ColumnHeader)
        {
            AddItem("Spalten einfügen", OnInsertColumns, "\uE710");
            AddItem("Spalten löschen", OnDeleteColumns, "\uE74D");
            AddItem("Inhalte löschen", OnClear, "\uE75C", "Entf", "Contents");
            menu.Items.Add(new Separator());
            AddItem("Spaltenbreite …", OnColumnWidth);
            AddItem("Breite automatisch anpassen", OnAutoFitColumns);
            AddItem("Ausblenden", OnHideColumns, "\uE7B3");
            AddItem("Einblenden", OnUnhideColumns, "\uE890");
        }
        else if (e.Kind == GridHitKind.RowHeader)
        {
            AddItem("Zeilen einfügen", OnInsertRows, "\uE710");
            AddItem("Zeilen löschen", OnDeleteRows, "\uE74D");
            AddItem("Inhalte löschen", OnClear, "\uE75C", "Entf", "Contents");
            menu.Items.Add(new Separator());
            AddItem("Zeilenhöhe …", OnRowHeight);
            AddItem("Höhe automatisch anpassen", OnAutoFitRows);
            AddItem("Ausblenden", OnHideRows, "\uE7B3");
            AddItem("Einblenden", OnUnhideRows, "\uE890");
        }
        else
        {
            var insert = new MenuItem { Header = "Einfügen", Icon = new TextBlock { Text = "\uE710" } };
            AddSubItem(insert, "Ganze Zeile(n) oberhalb", OnInsertRows);
            AddSubItem(insert, "Ganze Spalte(n) links", OnInsertColumns);
            menu.Items.Add(insert);

            var delete = new MenuItem { Header = "Löschen", Icon = new TextBlock { Text = "\uE74D" } };
            AddSubItem(delete, "Ganze Zeile(n)", OnDeleteRows);
            AddSubItem(delete, "Ganze Spalte(n)", OnDeleteColumns);
            menu.Items.Add(delete);

            AddItem("Inhalte löschen", OnClear, "\uE75C", "Entf", "Contents");
            menu.Items.Add(new Separator());

            var sort = new MenuItem { Header = "Sortieren", Icon = new TextBlock { Text = "\uE8CB" } };
            AddSubItem(sort, "Aufsteigend (A → Z)", OnSortAscending);
            AddSubItem(sort, "Absteigend (Z → A)", OnSortDescending);
            menu.Items.Add(sort);

            AddItem("Kommentar bearbeiten …", OnEditComment, "\uE90A", "Umschalt+F2");
            // "Delete comment" appears only when the active cell has a comment.
            if (_doc != null && GridView.Sheet != null &&
                _doc.GetComment(GridView.Sheet, GridView.ActiveCell.Row, GridView.ActiveCell.Col) != null)
                AddItem("Kommentar löschen", OnDeleteComment);
            menu.Items.Add(new Separator());
            AddItem("Verbinden und zentrieren", OnMergeCenter, "⬌");
            AddItem("Zellverbund aufheben", OnUnmerge);
        }

        menu.Items.Add(new Separator());
        AddItem("Zellen formatieren …", OnFormatCells, "\uE713", "Strg+1");
        // The menu opens at the mouse position over the grid.
        menu.PlacementTarget = GridView;
        menu.Placement = PlacementMode.MousePoint;
        menu.IsOpen = true;
    }

    // ---------------------------------------------------------------------
    //  Keyboard shortcuts
    // ---------------------------------------------------------------------

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handlers registered on the window run first; a key they already handled is not processed
        // again.
        base.OnPreviewKeyDown(e);
        if (e.Handled) return;

        var mods = Keyboard.Modifiers;
        bool ctrl = (mods & ModifierKeys.Control) != 0;
        bool shift = (mods & ModifierKeys.Shift) != 0;
        bool alt = (mods & ModifierKeys.Alt) != 0;
        // With Alt held, WPF reports Key.System and puts the actual key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Window-wide shortcuts, also while a text box has focus.
        if (ctrl && !alt)
        {
            // These Ctrl shortcuts work whatever has focus, including the name box and the formula
            // bar.
            switch (key)
            {
                case Key.PageUp: OnPrevSheet(this, e); e.Handled = true; return;
                case Key.PageDown: OnNextSheet(this, e); e.Handled = true; return;
                case Key.F: OnFind(this, e); e.Handled = true; return;
                case Key.G: OnGoTo(this, e); e.Handled = true; return;
                case Key.H: OnReplace(this, e); e.Handled = true; return;
                case Key.O: OnOpen(this, e); e.Handled = true; return;
                case Key.N: OnNew(this, e); e.Handled = true; return;
                case Key.S:
                    if (shift) OnSaveAs(this, e);
                    else OnSave(this, e);
                    e.Handled = true;
                    return;
            }
        }
        // F5 and F12 work like Go To and Save As everywhere; Escape ends an armed format painter
        // unless a cell is being edited.
        if (!ctrl && !alt)
        {
            switch (key)
            {
                case Key.F5 when !shift: OnGoTo(this, e); e.Handled = true; return;
                case Key.F11 when shift: OnAddSheet(this, e); e.Handled = true; return;
                case Key.F12: OnSaveAs(this, e); e.Handled = true; return;
                case Key.Escape when _formatPainter != null && !GridView.IsEditing:
                    CancelFormatPainter();
                    e.Handled = true;
                    return;
            }
        }

        // Grid shortcuts: not while typing in a text box or editing a cell.
        var focused = Keyboard.FocusedElement;
        // Everything below is a grid shortcut and is skipped while a text box or combo box has
        // focus or a cell is being edited, so those keys keep their normal text meaning.
        if (focused is TextBox or ComboBox or ComboBoxItem || GridView.IsEditing) return;
        // Also skipped when focus is in another control of the window outside the grid.
        if (focused != null && focused != this && !GridView.IsKeyboardFocusWithin) return;

        // Alt+= or Alt+Shift+0 runs AutoSum, Shift+F2 edits the comment and F9 recalculates; any
        // other key is left unhandled.
        bool handled = true;
        if (ctrl && !alt)
        {
            switch (key)
            {
                case Key.C: CopyOrCut(false); break;
                case Key.X: CopyOrCut(true); break;
                case Key.V: Paste(shift ? PasteMode.Values : PasteMode.All); break;
                case Key.Z: OnUndo(this, e); break;
                case Key.Y: OnRedo(this, e); break;
                case Key.B: OnBold(this, e); break;
                case Key.I: OnItalic(this, e); break;
                case Key.U: OnUnderline(this, e); break;
                case Key.D5:
                case Key.NumPad5: OnStrike(this, e); break;
                case Key.D1:
                case Key.NumPad1: OnFormatCells(this, e); break;
                case Key.D: OnFillDown(this, e); break;
                case Key.R: OnFillRight(this, e); break;
                // Ctrl with plus or minus inserts or deletes rows or columns depending on the
                // selection shape.
                case Key.Add:
                case Key.OemPlus: OnInsertRowsOrColumnsSmart(); break;
                case Key.Subtract:
                case Key.OemMinus: OnDeleteRowsOrColumnsSmart(); break;
                // Ctrl with ';' or '.' inserts today's date, and adding Shift inserts the current
                // time.
                case Key.OemSemicolon:
                case Key.OemPeriod: InsertNow(shift); break;
                // Flips the toggle first so OnToggleShowFormulas reads the new state.
                case Key.OemQuestion:
                case Key.OemTilde:
                    ShowFormulasToggle.IsChecked = ShowFormulasToggle.IsChecked != true;
                    OnToggleShowFormulas(this, e);
                    break;
                default: handled = false; break;
            }
        }
        else if (alt && !ctrl && (key == Key.OemPlus || (key == Key.D0 && shift)))
            OnAutoSum(this, e);
        else if (!ctrl && !alt && key == Key.F2 && shift)
            OnEditComment(this, e);
        else if (!ctrl && !alt && key == Key.F9)
            OnRecalculate(this, e);
        else
            handled = false;

        if (handled) e.Handled = true;
    }

    /// <summary>
    /// Acts on columns only when whole columns (but not the whole sheet) are selected; every other
    /// selection acts on rows.
    /// </summary>
    private void OnInsertRowsOrColumnsSmart()
    {
        var sel = GridView.Selection;
        if (sel.IsFullColumns && !sel.IsFullRows) OnInsertColumns(this, new RoutedEventArgs());
        else OnInsertRows(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Same choice as OnInsertRowsOrColumnsSmart, but deleting.
    /// </summary>
    private void OnDeleteRowsOrColumnsSmart()
    {
        var sel = GridView.Selection;
        if (sel.IsFullColumns && !sel.IsFullRows) OnDeleteColumns(this, new RoutedEventArgs());
        else OnDeleteRows(this, new RoutedEventArgs());
    }

    // ---------------------------------------------------------------------
    //  Sheet tabs
    // ---------------------------------------------------------------------

    private void RebuildSheetTabs()
    {
        // Recreates one radio button per visible sheet in sheet order; hidden sheets get no tab.
        SheetTabsPanel.Children.Clear();
        if (_doc == null) return;
        foreach (var sheet in _doc.Sheets)
        {
            if (sheet.IsHidden) continue;
            var tab = new RadioButton
            {
                Content = sheet.Name,
                GroupName = "SheetTabs",
                IsChecked = sheet == GridView.Sheet,
                ToolTip = sheet.Name + " – Doppelklick zum Umbenennen, Rechtsklick für weitere Optionen",
            };
            tab.SetResourceReference(StyleProperty, "SheetTab");
            // The ARGB tab colour becomes an opaque brush in Tag for the SheetTab style;
            // 0xFF4472C4 gives R 0x44, G 0x72, B 0xC4, and the alpha byte is dropped.
            if (sheet.TabColor is uint argb)
                tab.Tag = new SolidColorBrush(Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
            // Checking a tab switches sheets; the equality check avoids a second switch when
            // SwitchToSheet itself checks the tab.
            tab.Checked += (_, _) =>
            {
                if (GridView.Sheet != sheet) SwitchToSheet(sheet);
            };
            tab.MouseDoubleClick += (_, args) =>
            {
                RenameSheet(sheet);
                args.Handled = true;
            };
            // A right-click first switches to the tab's sheet and then builds its menu fresh, so
            // enabled states and the hidden-sheet list are current.
            tab.PreviewMouseRightButtonDown += (_, _) =>
            {
                if (GridView.Sheet != sheet) SwitchToSheet(sheet);
                tab.ContextMenu = BuildSheetMenu(sheet);
            };
            SheetTabsPanel.Children.Add(tab);
        }
    }

    /// <summary>
    /// Shows another sheet after committing any pending edit, checks the matching tab, and
    /// refreshes the name box, formula bar, status and zoom.
    /// </summary>
    private void SwitchToSheet(SheetModel sheet)
    {
        if (_doc == null) return;
        // If the edit cannot be committed, the tabs are rebuilt so the clicked tab is unchecked
        // again and the current sheet stays.
        if (GridView.IsEditing && !GridView.CommitEdit())
        {
            RebuildSheetTabs();
            return;
        }
        GridView.Sheet = sheet;
        foreach (var tab in SheetTabsPanel.Children.OfType<RadioButton>())
        {
            // Tabs are matched to the sheet by their displayed name text.
            bool isActive = (string)tab.Content == sheet.Name;
            if (tab.IsChecked != isActive) tab.IsChecked = isActive;
            if (isActive) tab.BringIntoView();
        }
        OnSelectionChanged();
        UpdateZoomUi();
        GridView.Focus();
    }

    /// <summary>
    /// Builds the tab context menu for one sheet; enabled states reflect the workbook at the moment
    /// the menu is built.
    /// </summary>
    private ContextMenu BuildSheetMenu(SheetModel sheet)
    {
        var menu = new ContextMenu();

        MenuItem AddItem(string header, Action action, string? glyph = null, bool enabled = true)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            if (glyph != null) item.Icon = new TextBlock { Text = glyph };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }

        // Inserting from this menu places the new sheet at this sheet's position, while OnAddSheet
        // inserts after the current sheet.
        AddItem("Einfügen", () => AddSheet(_doc!.Sheets.IndexOf(sheet)), "\uE710");
        AddItem("Umbenennen …", () => RenameSheet(sheet), "\uE8AC");
        // Copies the sheet and shows the copy.
        AddItem("Duplizieren", () => Run(() => SwitchToSheet(_doc!.CopySheet(sheet))), "\uE8C8");
        AddItem("Löschen …", () => DeleteSheet(sheet), "\uE74D", _doc!.CanDeleteSheet(sheet));
        menu.Items.Add(new Separator());

        // The index is captured when the menu is built; moves shift the sheet one place left or
        // right of it, and the items are disabled at the ends.
        int index = _doc.Sheets.IndexOf(sheet);
        AddItem("Nach links verschieben", () => Run(() => _doc!.MoveSheet(sheet, index - 1)), "\uE76B", index > 0);
        AddItem("Nach rechts verschieben", () => Run(() => _doc!.MoveSheet(sheet, index + 1)), "\uE76C", index < _doc.Sheets.Count - 1);
        menu.Items.Add(new Separator());

        var colorMenu = new MenuItem { Header = "Registerfarbe", Icon = new TextBlock { Text = "\uE790" } };
        (string Name, uint? Argb)[] colors =
        {
            ("Neon-Cyan", 0xFF00E5FFu),
            ("Violett", 0xFF7C4DFFu),
            ("Magenta", 0xFFFF2BD6u),
            ("Grün", 0xFF2BFFA3u),
            ("Gelb", 0xFFFFC24Du),
            ("Rot", 0xFFFF4D6Du),
            ("Blau", 0xFF4472C4u),
            ("Orange", 0xFFED7D31u),
            ("Keine Farbe", null),
        };
        // Each colour item sets the tab colour as one document operation; "Keine Farbe" passes
        // null to remove it.
        foreach (var (name, argb) in colors)
        {
            var item = new MenuItem { Header = name };
            if (argb is uint value)
            {
                item.Icon = new Border
                {
                    Width = 12,
                    Height = 12,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value)),
                };
            }
            // Each item captures its own argb value through the deconstructed loop variable.
            item.Click += (_, _) => Run(() => _doc!.SetSheetTabColor(sheet, argb));
            colorMenu.Items.Add(item);
        }
        menu.Items.Add(colorMenu);

        // Hiding is only enabled while more than one sheet is visible; afterwards the first
        // visible sheet is shown.
        AddItem("Ausblenden", () => Run(() =>
        {
            _doc!.SetSheetHidden(sheet, true);
            var next = _doc.Sheets.FirstOrDefault(s => !s.IsHidden);
            if (next != null) SwitchToSheet(next);
        }), "\uE7B3", _doc.Sheets.Count(s => !s.IsHidden) > 1);

        // The unhide submenu lists hidden sheets by name and appears only if there are any;
        // picking one unhides and shows it.
        var hidden = _doc.Sheets.Where(s => s.IsHidden).ToList();
        if (hidden.Count > 0)
        {
            var unhideMenu = new MenuItem { Header = "Einblenden", Icon = new TextBlock { Text = "\uE890" } };
            foreach (var target in hidden)
            {
                var item = new MenuItem { Header = target.Name };
                item.Click += (_, _) => Run(() =>
                {
                    _doc!.SetSheetHidden(target, false);
                    SwitchToSheet(target);
                });
                unhideMenu.Items.Add(item);
            }
            menu.Items.Add(unhideMenu);
        }
        return menu;
    }

    /// <summary>
    /// New sheets go right after the current sheet, or at the end when no sheet is displayed.
    /// </summary>
    private void OnAddSheet(object sender, RoutedEventArgs e)
    {
        if (_doc == null) return;
        int position = GridView.Sheet != null ? _doc.Sheets.IndexOf(GridView.Sheet) + 1 : _doc.Sheets.Count;
        AddSheet(position);
    }

    /// <summary>
    /// Adds a sheet with a generated name (null) at the given position and switches to it; the edit
    /// is committed first so it lands on the old sheet.
    /// </summary>
    private void AddSheet(int position)
    {
        if (_doc == null) return;
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        Run(() =>
        {
            var sheet = _doc.AddSheet(null, position);
            SwitchToSheet(sheet);
        });
    }

    /// <summary>
    /// Renames through an input dialog whose validator runs the document's sheet-name rules on the
    /// trimmed text; the same trimmed text is applied.
    /// </summary>
    private void RenameSheet(SheetModel sheet)
    {
        if (_doc == null) return;
        if (GridView.IsEditing && !GridView.CommitEdit()) return;
        // The current sheet is passed to the validator so keeping the same name is not reported as
        // a duplicate.
        string? name = InputDialog.Show(this, "Blatt umbenennen", "Neuer Name für das Tabellenblatt:", sheet.Name,
            n => _doc.ValidateSheetName(n.Trim(), sheet), false);
        if (name == null) return;
        Run(() => _doc.RenameSheet(sheet, name.Trim()));
        GridView.Focus();
    }

    /// <summary>
    /// Deletes the displayed sheet through the same checks and confirmation as the tab menu.
    /// </summary>
    private void OnDeleteSheet(object sender, RoutedEventArgs e)
    {
        if (GridView.Sheet != null) DeleteSheet(GridView.Sheet);
    }

    /// <summary>
    /// Deletes a sheet after checking that a visible sheet would remain and asking for
    /// confirmation, then shows a neighbouring visible sheet.
    /// </summary>
    private void DeleteSheet(SheetModel sheet)
    {
        if (_doc == null) return;
        // The document decides whether the sheet may go; the message names the rule that at least
        // one visible sheet must remain.
        if (!_doc.CanDeleteSheet(sheet))
        {
            ShowError("Eine Arbeitsmappe muss mindestens ein sichtbares Blatt enthalten.");
            return;
        }
        if (!Confirm("Blatt löschen", "Das Blatt „" + sheet.Name + "“ wird endgültig gelöscht. Dies kann nicht rückgängig gemacht werden.\n\nFortfahren?"))
            return;
        if (GridView.IsEditing) GridView.CancelEdit();

        // The position among visible sheets is taken before deleting, so the neighbour can be
        // found afterwards.
        int index = _doc.Sheets.Where(s => !s.IsHidden).ToList().IndexOf(sheet);
        // A copy taken from the deleted sheet can no longer be pasted, so it and its marquee are
        // dropped.
        if (_clipboard?.SourceSheet == sheet)
        {
            _clipboard = null;
            GridView.SetCopyMarquee(null, null);
        }
        Run(() =>
        {
            _doc.DeleteSheet(sheet);
            var visible = _doc.Sheets.Where(s => !s.IsHidden).ToList();
            // Shows the sheet that moved into the same position, or the new last one. With visible
            // [A, B, C], deleting C gives index min(2, 1) = 1 and shows B.
            var next = visible.ElementAtOrDefault(Math.Min(index, visible.Count - 1)) ?? visible.FirstOrDefault();
            if (next != null) SwitchToSheet(next);
        });
    }

    private void OnPrevSheet(object sender, RoutedEventArgs e) => StepSheet(-1);
    private void OnNextSheet(object sender, RoutedEventArgs e) => StepSheet(1);

    /// <summary>
    /// Moves to the neighbouring visible sheet for Ctrl+PageUp and Ctrl+PageDown; at either end it
    /// stays put and does not wrap around.
    /// </summary>
    private void StepSheet(int delta)
    {
        if (_doc == null || GridView.Sheet == null) return;
        var visible = _doc.Sheets.Where(s => !s.IsHidden).ToList();
        int current = visible.IndexOf(GridView.Sheet);
        // A current sheet that is hidden gives index -1, so a step forward lands on the first
        // visible sheet.
        int next = Math.Clamp(current + delta, 0, visible.Count - 1);
        if (next != current) SwitchToSheet(visible[next]);
    }

    /// <summary>
    /// Scrolls the tab strip sideways with the mouse wheel; a standard notch of 120 moves it by 40
    /// units.
    /// </summary>
    private void OnTabScrollerWheel(object sender, MouseWheelEventArgs e)
    {
        TabScroller.ScrollToHorizontalOffset(TabScroller.HorizontalOffset - e.Delta / 3.0);
        e.Handled = true;
    }

    // ---------------------------------------------------------------------
    //  Helpers
    // ---------------------------------------------------------------------

    private bool Prepare(out WorkbookDocument doc, out SheetModel sheet)
    {
        // Out parameters must be assigned before returning, so they are filled even when null;
        // callers must not use them when the result is false.
        doc = _doc!;
        sheet = GridView.Sheet!;
        if (_doc == null || GridView.Sheet == null) return false;
        if (GridView.IsEditing && !GridView.CommitEdit()) return false;
        return true;
    }

    /// <summary>
    /// Wraps document commands so any exception ends as a warning dialog with its message instead
    /// of reaching the dispatcher.
    /// </summary>
    private void Run(Action action)
    {
        try { action(); }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    /// <summary>
    /// Every error in this window uses the same warning dialog with the application name as title.
    /// </summary>
    private void ShowError(string message)
        => MessageDialog.Show(this, "SheetCore", message, MessageBoxButton.OK, DialogIcon.Warning);

    /// <summary>
    /// True only when the user picks Yes; closing the dialog counts as No.
    /// </summary>
    private bool Confirm(string title, string message)
        => MessageDialog.Show(this, title, message, MessageBoxButton.YesNo, DialogIcon.Question) == MessageBoxResult.Yes;
}

/*
 * Drives the file menu's jobs through a headless main window. Each test acts through clicks, key
 * presses, drops or direct view calls, then checks the document, the window title, texts on screen
 * or files on disk. Start opens the window with the update check off, TempFile gives each file its
 * own new temporary folder, Prompts counts the visible save-changes question, UserClose imitates
 * the window manager's close and Save presses Ctrl+S. Opening runs asynchronously, so tests either
 * await the returned task or poll with UiTests.WaitFor until a title or text appears.
 * SheetCoreApp.Settings is static, so its update flag and recent list are shared by all tests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using SheetCore.App;
using SheetCore.App.Services;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

/// <summary>The file menu's jobs through the main view: new, open, save, recent files, about, closing.</summary>
public class FileJobTests
{
    private static (MainWindow Window, MainView View) Start()
    {
        // Sets the shared static flag before UiTests.Start builds the window, so the window starts
        // without an update check.
        SheetCoreApp.Settings.CheckUpdatesOnStartup = false;
        return UiTests.Start();
    }

    /// <summary>
    /// Each call makes a new temporary folder, so two tests asking for the same file name get
    /// different paths; the file itself is not created here.
    /// </summary>
    private static string TempFile(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("sheetcore-file-").FullName, name);

    /// <summary>
    /// Counts visible TextBlocks showing the save-changes question, so a result of 1 means exactly
    /// one prompt is open and a stacked second dialog would show as 2.
    /// </summary>
    private static int Prompts(Window window) => window.GetVisualDescendants().OfType<TextBlock>()
        .Count(t => t.IsEffectivelyVisible && t.Text == "Änderungen speichern?");

    /// <summary>The close of the window manager (X button, Alt+F4), as the platform reports it to the window.</summary>
    private static void UserClose(Window window)
    {
        // The close goes through Window's non-public HandleClosing by reflection with
        // WindowClosing as the reason, unlike a call to Window.Close; the null-forgiving ! makes a
        // missing method fail the test with an exception.
        typeof(Window).GetMethod("HandleClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(window, new object[] { WindowCloseReason.WindowClosing });
        // Runs the queued dispatcher work so the prompt the close opens is in the visual tree
        // before the test counts it.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Ctrl+S as one headless key press with key, physical key and text all given.
    /// </summary>
    private static void Save(Window window) => window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");

    [AvaloniaFact]
    public void Closing_twice_asks_once_and_closes_after_Nicht_speichern()
    {
        var (window, view) = Start();
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        // Typing one character makes the document dirty, which is why every close below asks
        // first.
        UiTests.Type(window, "1");

        UserClose(window);
        // The second close arrives while the first prompt is still open, and the count right after
        // shows it added no second one.
        UserClose(window);
        Assert.Equal(1, Prompts(window));
        // Cancelling must keep the window open and the edit unsaved.
        UiTests.Click(window, "Abbrechen");
        Assert.Equal(0, Prompts(window));
        Assert.False(closed);
        Assert.True(view.Document!.IsDirty);

        // A fresh close after the cancel asks again, and discarding then lets the window close.
        UserClose(window);
        UiTests.Click(window, "Nicht speichern");
        Assert.True(closed);
    }

    [AvaloniaFact]
    public void Beenden_asks_once_and_closes()
    {
        var (window, _) = Start();
        bool closed = false;
        window.Closed += (_, _) => closed = true;
        UiTests.Type(window, "1");

        // Beenden in the file menu goes through the same question as the window's close and asks
        // only once.
        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Beenden");
        Assert.Equal(1, Prompts(window));
        UiTests.Click(window, "Nicht speichern");
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Startup_file_opens_and_a_broken_one_leaves_a_new_workbook()
    {
        // This test builds MainView with a file path instead of calling Start, so it clears the
        // update flag itself.
        SheetCoreApp.Settings.CheckUpdatesOnStartup = false;
        var csv = TempFile("Start.csv");
        // Semicolon-separated text with a and b in row 1 and 1 and 2 in row 2, so B2 must read as
        // the number 2.
        File.WriteAllText(csv, "a;b\n1;2\n");
        var view = new MainView(csv);
        var window = new MainWindow(view);
        window.Show();
        // The startup file loads asynchronously, and the title changes to the file name only once
        // it is open.
        await UiTests.WaitFor(() => window.Title == "Start.csv – SheetCore");
        Assert.Equal(2, view.Document!.Sheets[0].Worksheet.Cell("B2").GetDouble());
        window.Close();

        var bad = TempFile("Kaputt.xlsx");
        File.WriteAllText(bad, "keine Arbeitsmappe");
        view = new MainView(bad);
        window = new MainWindow(view);
        window.Show();
        // The broken file is plain text under an .xlsx name; the error names the file and the view
        // falls back to a new workbook with the default name.
        await UiTests.WaitFor(() => UiTests.Shows(window, "„Kaputt.xlsx“ konnte nicht geöffnet werden"));
        Assert.Equal(WorkbookDocument.DefaultFileName, view.Document!.DisplayName);
        window.Close();
    }

    [AvaloniaFact]
    public void New_asks_about_changes_and_discards_them()
    {
        var (window, view) = Start();
        UiTests.Type(window, "1");
        // Kept so the test can check that Neu replaces the document object rather than clearing
        // the old one.
        var old = view.Document;

        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Neu");
        Assert.Equal(1, Prompts(window));
        UiTests.Click(window, "Nicht speichern");

        Assert.NotSame(old, view.Document);
        Assert.False(view.Document!.IsDirty);
        Assert.True(view.Document.Sheets[0].Worksheet.Cell("A1").IsEmpty());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Not_a_workbook_is_reported_and_the_open_one_stays_usable()
    {
        var (window, view) = Start();
        UiTests.Type(window, "7");
        var doc = view.Document;
        var bad = TempFile("Kaputt.xlsx");
        File.WriteAllText(bad, "keine Arbeitsmappe");

        // The open is started but not awaited yet, because its error dialog has to be answered
        // with OK first.
        var open = view.OpenLocalPathAsync(bad);
        await UiTests.WaitFor(() => UiTests.Shows(window, "keine gültige Excel-Arbeitsmappe"));
        UiTests.Click(window, "OK");
        await open;

        // A failed open must leave the same document object in place.
        Assert.Same(doc, view.Document);
        UiTests.Type(window, "8");
        // The second entry lands one row below the first, in A2, showing that the kept document
        // still takes input.
        Assert.Equal(8, doc!.Sheets[0].Worksheet.Cell("A2").GetDouble());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Unsupported_content_shows_a_warning_and_saving_asks_before_overwriting()
    {
        var path = TempFile("Makro.xlsm");
        // ClosedXML writes an ordinary workbook, then the OpenXML SDK adds a VBA project part of
        // four bytes, the content the warning lists as macros.
        using (var wb = new XLWorkbook()) { wb.AddWorksheet("M").Cell("A1").Value = 1; wb.SaveAs(path); }
        using (var pkg = SpreadsheetDocument.Open(path, true))
        using (var vba = pkg.WorkbookPart!.AddNewPart<VbaProjectPart>().GetStream())
            vba.Write(new byte[] { 1, 2, 3, 4 });
        // The bytes are read before opening, so the cancelled save can later be shown to have left
        // the file untouched.
        var original = File.ReadAllBytes(path);
        var (window, view) = Start();
        await view.OpenLocalPathAsync(path);
        Assert.True(UiTests.Shows(window, "Makros (VBA)"));

        // Saving a file with such content first asks whether to save anyway, and cancelling there
        // must not write.
        Save(window);
        await UiTests.WaitFor(() => UiTests.Shows(window, "Trotzdem speichern"));
        UiTests.Click(window, "Abbrechen");
        Assert.Equal(original, File.ReadAllBytes(path));

        Save(window);
        await UiTests.WaitFor(() => UiTests.Shows(window, "Trotzdem speichern"));
        // Confirming writes the file and reports its name.
        UiTests.Click(window, "Speichern");
        await UiTests.WaitFor(() => UiTests.Shows(window, "Gespeichert: Makro.xlsm"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Saving_keeps_sizes_hidden_frozen_merges_formats_comments_and_active_sheet()
    {
        var path = TempFile("Erhalten.xlsx");
        // The workbook carries each feature checked after the round trip: a formatted number and a
        // comment on Daten, a custom width and height, a hidden column and row, a merge over
        // A8:C9, a frozen first row and column, and Daten as the active tab.
        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet("Erstes").Cell("A1").Value = "x";
            var ws = wb.AddWorksheet("Daten");
            ws.Cell("B2").Value = 1234.5;
            ws.Cell("B2").Style.NumberFormat.Format = "#,##0.00 €";
            ws.Cell("C2").GetComment().AddText("Notiz");
            ws.Column(2).Width = 30;
            ws.Row(2).Height = 40;
            ws.Column(4).Hide();
            ws.Row(6).Hide();
            ws.Range("A8:C9").Merge();
            ws.SheetView.Freeze(1, 1);
            // The first sheet is made neither active nor selected, so only Daten counts as active
            // when the file opens.
            wb.Worksheet(1).SetTabActive(false).SetTabSelected(false);
            ws.SetTabActive().SetTabSelected();
            wb.SaveAs(path);
        }
        var (window, view) = Start();
        await view.OpenLocalPathAsync(path);
        // The one edit goes into A1 of the active sheet Daten, so the save has a change to write.
        UiTests.Type(window, "5");
        Save(window);
        await UiTests.WaitFor(() => UiTests.Shows(window, "Gespeichert: Erhalten.xlsx"));

        // Opening the same path again reads the saved file back from disk, so each assertion below
        // checks what the save wrote.
        await view.OpenLocalPathAsync(path);
        var sheet = view.View.Sheet!;
        Assert.Equal("Daten", sheet.Name);
        Assert.Equal((1, 1), (sheet.FrozenRows, sheet.FrozenColumns));
        Assert.True(sheet.Layout.IsColumnHidden(4) && sheet.Layout.IsRowHidden(6));
        Assert.True(sheet.Layout.HasCustomColumnWidth(2) && sheet.Layout.HasCustomRowHeight(2));
        // CellRange takes first row, first column, last row, last column, so (8, 1, 9, 3) is
        // A8:C9.
        Assert.Contains(new CellRange(8, 1, 9, 3), sheet.Merges);
        Assert.Equal("#,##0.00 €", sheet.Worksheet.Cell("B2").Style.NumberFormat.Format);
        Assert.Equal("Notiz", sheet.Worksheet.Cell("C2").GetComment().Text);
        Assert.Equal(5, sheet.Worksheet.Cell("A1").GetDouble());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Recent_file_opens_and_a_missing_one_is_reported_and_removed()
    {
        var path = TempFile("Zuletzt.xlsx");
        // A new empty workbook saved to disk and then copied gives two real files, and opening
        // both puts both in the recent list.
        using (var doc = WorkbookDocument.CreateNew()) doc.Save(path, null);
        var gone = TempFile("Weg.xlsx");
        File.Copy(path, gone);
        var (window, view) = Start();
        await view.OpenLocalPathAsync(path);
        await view.OpenLocalPathAsync(gone);

        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Zuletzt.xlsx");
        await UiTests.WaitFor(() => view.Document!.DisplayName == "Zuletzt.xlsx");

        UiTests.Click(window, "DATEI");
        // The file is deleted only after the menu is open, so its entry is still listed when
        // clicked.
        File.Delete(gone);
        UiTests.Click(window, "Weg.xlsx");
        await UiTests.WaitFor(() => UiTests.Shows(window, "wurde nicht gefunden"));
        UiTests.Click(window, "OK");
        // The missing file's entry must be gone from the shared settings, not only from the menu.
        Assert.DoesNotContain(SheetCoreApp.Settings.Recent, r => r.Path == gone);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Dropped_file_opens_after_the_prompt()
    {
        // An empty PNG is dropped together with the CSV, and the test expects the CSV to be the
        // file that opens.
        var picture = TempFile("Bild.png");
        File.WriteAllText(picture, "");
        var csv = TempFile("Liste.csv");
        File.WriteAllText(csv, "Name;Wert\nAnna;3\n");
        var (window, view) = Start();
        // The typed character makes the document dirty, so the drop asks about unsaved changes
        // before opening.
        UiTests.Type(window, "1");
        var data = new DataTransfer();
        foreach (var path in new[] { picture, csv })
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(new Uri(path)))!));

        var at = new Point(400, 400);
        // DragEnter comes before Drop, as in a real drag, and RunJobs then lets the drop show its
        // prompt.
        window.DragDrop(at, RawDragEventType.DragEnter, data, DragDropEffects.Copy, RawInputModifiers.None);
        window.DragDrop(at, RawDragEventType.Drop, data, DragDropEffects.Copy, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(1, Prompts(window));
        UiTests.Click(window, "Nicht speichern");
        // The sheet takes its name from the file name without its extension.
        await UiTests.WaitFor(() => view.Document!.Sheets[0].Name == "Liste");
        Assert.Equal("Anna", view.Document!.Sheets[0].Worksheet.Cell("A2").GetString());
        window.Close();
    }

    [AvaloniaFact]
    public void About_shows_version_and_data_folder_and_shortcuts_are_listed()
    {
        var (window, _) = Start();
        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Über SheetCore");
        // Both expected texts are built from the values the app itself reports, so the checks hold
        // for any version and data folder.
        Assert.True(UiTests.Shows(window, "Version " + UpdateService.DisplayVersion));
        Assert.True(UiTests.Shows(window, "Einstellungen: " + Platform.Current.DataDirectory));
        UiTests.Click(window, "OK");

        UiTests.Click(window, "Tastenkürzel");
        Assert.True(UiTests.Shows(window, "F2 – Zelle bearbeiten"));
        window.Close();
    }
}

/*
 * Drives the real main view and window on the headless platform with simulated keys and routed
 * clicks, then reads results from the workbook model and the visual tree. Start must run first,
 * and the other helpers act on the window it returns. Each helper drains the UI-thread queue after
 * acting, so the next assertion sees the effect. The two tests check that typed input lands in
 * cells and that an opened file is saved back to the same path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SheetCore.App;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

public class UiTests
{
    /// <summary>The app's own view in its window, with the empty workbook that the start loads.</summary>
    internal static (MainWindow Window, MainView View) Start()
    {
        var view = new MainView();
        var window = new MainWindow(view);
        window.Show();
        // Runs the jobs queued while the window was shown, so that work is done before the caller
        // reads View.Document.
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    internal static void Type(Window window, string text)
    {
        window.KeyTextInput(text);
        // Enter commits the typed text, and the first test shows it also moves the active cell one
        // row down.
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds a visible button whose Content is the string or that holds a TextBlock with exactly
    /// that text. It returns null when nothing matches, and Click turns that into a failed
    /// assertion.
    /// </summary>
    internal static Button? FindButton(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => b.IsEffectivelyVisible
            && (b.Content as string == text || b.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == text)));

    /// <summary>A ribbon or header tool by its tooltip.</summary>
    internal static Button ToolByTip(Window window, string tip) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && ToolTip.GetTip(b) as string == tip);

    internal static void Press(Window window, Key key, RawInputModifiers mods = RawInputModifiers.None)
    {
        window.KeyPress(key, mods, PhysicalKey.None, null);
        Dispatcher.UIThread.RunJobs();
    }

    internal static void Click(Window window, string text)
    {
        var button = FindButton(window, text);
        Assert.NotNull(button);
        // Raises Click as a routed event directly, so no pointer hit-testing or on-screen position
        // is involved.
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    internal static bool Shows(Window window, string text) =>
        window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text?.Contains(text) == true);

    /// <summary>Lets the UI thread run until <paramref name="condition"/> holds (30 s at most).</summary>
    internal static async Task WaitFor(Func<bool> condition)
    {
        // 1500 rounds of about 20 ms give the 30 s limit. The final Assert checks once more, so a
        // timeout fails the test instead of returning silently.
        for (int i = 0; i < 1500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public void Typed_value_and_formula_reach_the_workbook()
    {
        var (window, view) = Start();
        var doc = view.Document!;
        Type(window, "21");
        // Each Enter moves down one row: "21" lands in A1, the formula in A2, and row 3 is left
        // active.
        Type(window, "=A1*2");

        var sheet = doc.Sheets[0];
        Assert.Equal(21, sheet.Worksheet.Cell("A1").GetDouble());
        Assert.Equal("A1*2", sheet.Worksheet.Cell("A2").FormulaA1);
        // GetVisual takes the row first, so (2, 1) is A2, which shows 21 × 2 = 42. The stored
        // formula has no leading '='.
        Assert.Equal("42", sheet.GetVisual(2, 1).Text);
        Assert.True(doc.IsDirty);
        Assert.Equal(new CellPos(3, 1), sheet.ActiveCell);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Opened_workbook_is_edited_and_saved_in_place()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sheetcore-ui-").FullName, "Daten.xlsx");
        using (var doc = WorkbookDocument.CreateNew()) doc.Save(path, null);
        var (window, view) = Start();
        await view.OpenLocalPathAsync(path);
        Assert.Equal("Daten.xlsx", view.Document!.DisplayName);

        Type(window, "5");
        window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        // Polls for the status text, because the save confirmation may appear only after later
        // UI-thread jobs.
        await WaitFor(() => Shows(window, "Gespeichert: Daten.xlsx"));
        Assert.False(view.Document.IsDirty);
        // Reads the file back on its own to prove the value reached the disk, not just the
        // in-memory model.
        using var back = WorkbookDocument.Open(path);
        Assert.Equal(5, back.Sheets[0].Worksheet.Cell("A1").GetDouble());
        window.Close();
    }
}

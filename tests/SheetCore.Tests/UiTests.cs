using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using SheetCore.App;
using SheetCore.Core;
using Xunit;

namespace SheetCore.Tests;

public class UiTests
{
    /// <summary>The app's own view in its window, with the empty workbook that the start loads.</summary>
    internal static (MainWindow Window, MainView View) Start()
    {
        var view = ((SheetCoreApp)Application.Current!).MainView!;
        var window = new MainWindow(view);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, view);
    }

    internal static void Type(Window window, string text)
    {
        window.KeyTextInput(text);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Typed_value_and_formula_reach_the_workbook()
    {
        var (window, view) = Start();
        var doc = view.Document!;
        Type(window, "21");
        Type(window, "=A1*2");

        var sheet = doc.Sheets[0];
        Assert.Equal(21, sheet.Worksheet.Cell("A1").GetDouble());
        Assert.Equal("A1*2", sheet.Worksheet.Cell("A2").FormulaA1);
        Assert.Equal("42", sheet.GetVisual(2, 1).Text);
        Assert.True(doc.IsDirty);
        Assert.Equal(new CellPos(3, 1), sheet.ActiveCell);
        window.Close();
    }
}

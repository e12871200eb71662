using Avalonia.Controls;

namespace SheetCore.App;

/// <summary>Das Desktop-Fenster um die Hauptansicht: Titel aus <see cref="MainView.TitleChanged"/>,
/// schließt bei <see cref="MainView.QuitRequested"/>.</summary>
public sealed class MainWindow : Window
{
    public MainWindow(MainView view)
    {
        Title = "SheetCore";
        Width = 1280;
        Height = 800;
        MinWidth = 360;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = view;
        view.TitleChanged += (_, title) => Title = title;
        // The view has already asked about unsaved changes when it raises QuitRequested; this
        // Close is programmatic, which the view's own Closing handler (hooked when the view is
        // attached to this window) lets through.
        view.QuitRequested += (_, _) => Close();
    }
}

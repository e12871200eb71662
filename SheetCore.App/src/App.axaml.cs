/*
 * Sets up the Avalonia application. Fonts are registered on the builder. When the framework
 * starts, settings are loaded, a theme palette is applied, and one MainView is hosted, either
 * inside a desktop window or directly in a single-view lifetime.
 */
using SheetCore.App.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Fonts;
using Material.Icons.Avalonia;

namespace SheetCore.App;

public partial class SheetCoreApp : Application
{
    public static AppSettings Settings { get; private set; } = new();
    /// <summary>
    /// It is read only when MainView is constructed during framework initialization, so it has to
    /// be set before that point to have any effect on startup.
    /// </summary>
    public static string? StartupFile { get; set; }
    public MainView? MainView { get; private set; }

    // registra a fonte Inter e a fonte embarcada
    public static AppBuilder Configure(AppBuilder builder) => builder.WithInterFont()
        .ConfigureFonts(fm => fm.AddFontCollection(new EmbeddedFontCollection(
            new Uri("fonts:SheetCore", UriKind.Absolute),
            new Uri("avares://SheetCore.App/Assets/Fonts", UriKind.Absolute))));

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        Settings = AppSettings.Load();
        // Any theme value other than "Dark" falls back to the Neon palette, including an empty or
        // unknown one.
        Peldevio.Ui.Palette.Apply(this, Settings.Theme == "Dark" ? Peldevio.Ui.Palette.Dark : Peldevio.Ui.Palette.Neon);
        MainView = new MainView(StartupFile);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(MainView);
        else if (ApplicationLifetime is ISingleViewApplicationLifetime single)
            single.MainView = MainView;
        base.OnFrameworkInitializationCompleted();
    }
}

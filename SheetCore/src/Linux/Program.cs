using Avalonia;

namespace SheetCore.Linux;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        var file = args.FirstOrDefault(a => !a.StartsWith('-'));
        if (file is not null && file.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            file = new Uri(file).LocalPath;
        App.SheetCoreApp.StartupFile = file;
        // Set before the app starts, so the app's code can already reach this platform.
        App.Services.Platform.Current = new LinuxPlatform();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        App.SheetCoreApp.Configure(AppBuilder.Configure<App.SheetCoreApp>()
            .UsePlatformDetect()).LogToTrace();
}

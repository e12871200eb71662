using Avalonia;
using Avalonia.Headless;
using SheetCore.App;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SheetCore.Tests.TestApp))]
// Platform.Current and the settings folder are process-wide, so test classes don't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SheetCore.Tests;

/// <summary>The real SheetCoreApp on Avalonia's headless platform. Settings, cache and home go to a
/// temporary folder; the update check asks 127.0.0.1:<see cref="UpdatePort"/>, where tests start the stand-in.</summary>
public static class TestApp
{
    public static int UpdatePort { get; private set; }

    public static AppBuilder BuildAvaloniaApp()
    {
        var home = Directory.CreateTempSubdirectory("sheetcore-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Environment.SetEnvironmentVariable("XDG_CACHE_HOME", Path.Combine(home, ".cache"));
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        UpdatePort = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("SHEETCORE_UPDATE_URL", $"http://127.0.0.1:{UpdatePort}/download/");
        return SheetCoreApp.Configure(AppBuilder.Configure<SheetCoreApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()));
    }
}

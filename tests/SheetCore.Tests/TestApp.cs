using Avalonia;
using Avalonia.Headless;
using SheetCore.App;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SheetCore.Tests.TestApp))]
// Platform.Current and the settings folder are process-wide, so test classes don't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SheetCore.Tests;

/// <summary>The real SheetCoreApp on Avalonia's headless platform; settings go to a temporary folder.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sheetcore-config-").FullName);
        return SheetCoreApp.Configure(AppBuilder.Configure<SheetCoreApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()));
    }
}

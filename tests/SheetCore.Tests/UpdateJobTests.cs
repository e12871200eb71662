/*
 * Runs the update flow against a local UpdateServerHost on the port the app is set to query,
 * clicking through the real UI to check, install and skip. Serve writes a random package and
 * starts the server, and returns both so a test can compare the bytes that end up installed.
 * SheetCoreApp.Settings is shared across tests, so each test sets the flags it relies on before
 * UiTests.Start. The last test calls UpdateService.DownloadAsync directly, with a platform whose
 * cache folder is a fresh temporary directory.
 */
using System.Security.Cryptography;
using Avalonia.Headless.XUnit;
using SheetCore.App;
using SheetCore.App.Services;
using SheetCore.Core.Updates;
using SheetCore.Stubs;
using Xunit;

namespace SheetCore.Tests;

public class UpdateJobTests
{
    /// <summary>The stand-in serves <paramref name="version"/> where the program looks for updates.</summary>
    private static (UpdateServerHost Server, byte[] Package) Serve(string version)
    {
        var package = Path.Combine(Directory.CreateTempSubdirectory("sheetcore-package-").FullName, $"sheetcore_{version}_amd64.deb");
        // 300,000 random bytes give the installed copy exact content to compare against.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(package, bytes);
        var server = new UpdateServerHost();
        // TestApp.UpdatePort is the port in the app's update URL, so the app's own checks reach
        // this server. The commit is joined to the version in the skipped-update value, as in
        // "1.1.0-abc1234".
        server.Start(package, version, TestApp.UpdatePort, commit: "abc1234");
        return (server, bytes);
    }

    [AvaloniaFact]
    public async Task Newer_version_is_offered_downloaded_and_handed_to_the_installer()
    {
        Platform.Current = new SheetCore.Linux.LinuxPlatform();
        // Turned off, so the only check is the one started from the menu.
        SheetCoreApp.Settings.CheckUpdatesOnStartup = false;
        var (server, package) = Serve("1.1.0");
        using var _ = server;
        var (window, _) = UiTests.Start();

        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Nach Updates suchen");
        // The message sits in a scroll viewer, so it is in the tree one layout pass after the buttons.
        await UiTests.WaitFor(() => UiTests.Shows(window, "SheetCore 1.1.0 ist verfügbar"));
        UiTests.Click(window, "Jetzt installieren");
        await UiTests.WaitFor(() => UiTests.Shows(window, "Die neue Version wurde nach"));

        var home = Environment.GetEnvironmentVariable("HOME")!;
        // The download also leaves a copy under .cache. With that excluded, Single needs exactly
        // one other copy under HOME and throws if there are none or several.
        var installed = Directory.GetFiles(home, "sheetcore_1.1.0_amd64.deb", SearchOption.AllDirectories)
            .Single(f => !f.StartsWith(Path.Combine(home, ".cache")));
        Assert.Equal(package, File.ReadAllBytes(installed));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Same_version_is_reported_as_current()
    {
        SheetCoreApp.Settings.CheckUpdatesOnStartup = false;
        using var _ = Serve("1.0.0").Server;
        var (window, _) = UiTests.Start();

        UiTests.Click(window, "DATEI");
        UiTests.Click(window, "Nach Updates suchen");
        await UiTests.WaitFor(() => UiTests.Shows(window, "auf dem neuesten Stand"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Skipped_version_is_not_offered_again_at_start()
    {
        // With the start-up check on and nothing skipped, the first start offers 1.1.0 by itself.
        SheetCoreApp.Settings.CheckUpdatesOnStartup = true;
        SheetCoreApp.Settings.SkippedUpdate = null;
        using var _ = Serve("1.1.0").Server;
        var (window, _) = UiTests.Start();
        await UiTests.WaitFor(() => UiTests.FindButton(window, "Überspringen") is not null);
        UiTests.Click(window, "Überspringen");
        Assert.Equal("1.1.0-abc1234", SheetCoreApp.Settings.SkippedUpdate);
        // Loading from disk shows that the skip was saved, not just held in memory.
        Assert.Equal("1.1.0-abc1234", AppSettings.Load().SkippedUpdate);
        window.Close();

        var (again, _) = UiTests.Start();
        // Gives the second start's check time to run, and the offer must still be absent
        // afterward.
        await Task.Delay(1500);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Assert.False(UiTests.Shows(again, "Neue Version verfügbar"));
        again.Close();
        // Put back, because later tests in the same process share these settings.
        SheetCoreApp.Settings.CheckUpdatesOnStartup = false;
    }

    /// <summary>
    /// A plain Fact, since DownloadAsync is called directly and no window is needed.
    /// </summary>
    [Fact]
    public async Task Download_WithWrongSha256_IsRefusedAndLeavesNoFile()
    {
        var dir = Directory.CreateTempSubdirectory("sheetcore-cache-").FullName;
        Platform.Current = new CachePlatform(dir);
        var package = Path.Combine(dir, "sheetcore_1.1.0_amd64.deb");
        File.WriteAllBytes(package, new byte[50_000]);
        using var server = new UpdateServerHost();
        // Without a port, Start returns the base URL that the package is served under.
        var baseUrl = server.Start(package, "1.1.0");
        var offer = new UpdateOffer("1.1.0", "abc1234", "1.1.0", 50_000,
            baseUrl + "sheetcore_1.1.0_amd64.deb", new string('0', 64));

        await Assert.ThrowsAsync<InvalidDataException>(
            () => UpdateService.DownloadAsync(offer, null, TestContext.Current.CancellationToken));
        // Directory.GetFiles throws when the folder is missing, so this also expects DownloadAsync
        // to have created "updates" under the cache directory.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "updates")));
    }

    /// <summary>
    /// Overrides only CacheDirectory, so downloads go into this test's own folder.
    /// </summary>
    private sealed class CachePlatform(string cache) : DesktopPlatform
    {
        public override string CacheDirectory => cache;
    }
}

/*
 * Copies a downloaded update package into the user's download folder and tries to open it in a
 * graphical package installer found on PATH. If none starts, it opens the folder itself and
 * returns German instructions for installing with apt. Either way the caller gets a message to
 * show the user.
 */
using System.Diagnostics;
using SheetCore.App.Services;

namespace SheetCore.Linux;

internal sealed class LinuxPlatform : DesktopPlatform
{
    public override async Task<string> InstallUpdateAsync(string file)
    {
        var downloads = DownloadDirectory();
        Directory.CreateDirectory(downloads);
        var target = Path.Combine(downloads, Path.GetFileName(file));
        // Overwrites any earlier copy with the same file name, so downloading the same package
        // again does not fail.
        File.Copy(file, target, true);
        // The array order is the preference order, and the first installer that starts wins.
        foreach (var exe in new[] { "gnome-software", "plasma-discover", "gdebi-gtk" })
        {
            // gnome-software takes the package after a --local-filename option; the other tools
            // take the path alone.
            if (await TryStartAsync(exe, exe == "gnome-software" ? new[] { "--local-filename", target } : new[] { target }))
                return $"Die neue Version wurde nach {target} geladen und die Paketinstallation geöffnet.\n\nNach der Installation SheetCore neu starten.";
        }
        // The result is ignored because the manual-install message is returned in both cases.
        await TryStartAsync("xdg-open", downloads);
        return $"Die neue Version wurde nach {target} geladen.\n\nInstallation per Doppelklick im Dateimanager oder im Terminal:\n" +
               $"sudo apt install \"{target}\"\n\nDanach SheetCore neu starten.";
    }

    private static string DownloadDirectory()
    {
        try
        {
            // xdg-user-dir prints the configured download folder; if it is absent, fails, or names
            // a missing directory, the ~/Downloads fallback is used.
            using var p = Process.Start(new ProcessStartInfo("xdg-user-dir", "DOWNLOAD") { RedirectStandardOutput = true, UseShellExecute = false });
            var d = p?.StandardOutput.ReadToEnd().Trim();
            p?.WaitForExit(2000);
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d;
        }
        catch { }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    private static async Task<bool> TryStartAsync(string exe, params string[] args)
    {
        try
        {
            // UseShellExecute is false, so the executable is found by walking PATH by hand; an
            // unset PATH or no match returns false.
            var resolved = Environment.GetEnvironmentVariable("PATH")?.Split(':')
                .Select(d => Path.Combine(d, exe)).FirstOrDefault(File.Exists);
            if (resolved is null) return false;
            var info = new ProcessStartInfo(resolved) { UseShellExecute = false };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            Process.Start(info);
            await Task.Delay(300);
            return true;
        }
        catch { return false; }
    }
}

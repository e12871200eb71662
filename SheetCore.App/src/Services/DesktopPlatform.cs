/*
 * Supplies the Linux defaults of IPlatform: XDG-based data and cache directories, updates from a
 * download page rather than a store, no licence requirement and no account sign-in. Every member
 * is virtual so a derived platform can replace single parts.
 */
using System.Diagnostics;
using Avalonia.Platform.Storage;
using SheetCore.App.Dialogs;
namespace SheetCore.App.Services;

/// <summary>Desktop platform (Linux).</summary>
public class DesktopPlatform : IPlatform
{
    public virtual bool IsMobile => false;
    public virtual string Name => "Linux";

    public virtual string DataDirectory
    {
        get
        {
            // An unset or empty XDG_CONFIG_HOME falls back to ~/.config; e.g. with home /home/u
            // the result is /home/u/.config/SheetCore after LegacyData.Adopt moves a directory
            // with the old name there.
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            var configHome = !string.IsNullOrEmpty(xdg)
                ? xdg
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
            return LegacyData.Adopt(Path.Combine(configHome, LegacyData.OldName), Path.Combine(configHome, "SheetCore"));
        }
    }

    public virtual string CacheDirectory
    {
        get
        {
            // Same XDG rule for the cache, without legacy adoption.
            var xdg = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(
                !string.IsNullOrEmpty(xdg) ? xdg : Path.Combine(home, ".cache"), "SheetCore");
        }
    }

    public virtual string UpdateEntry => "SheetCore-Linux";
    public virtual string UpdateFileKey => "deb";
    /// <summary>Desktop updates come from the download page, not a store.</summary>
    public virtual bool UpdatesViaStore => false;
    public virtual void OpenStore() { }

    /// <summary>Desktop: there is nothing to hand off here.</summary>
    public virtual Task<string?> InstallUpdateAsync(string file) => Task.FromResult<string?>(null);

    public virtual void OpenUrl(string url)
    {
        try
        {
            // Passed via ArgumentList without a shell, so the URL stays one argument; a missing
            // xdg-open is ignored by the catch.
            var start = new ProcessStartInfo("xdg-open") { UseShellExecute = false };
            start.ArgumentList.Add(url);
            Process.Start(start);
        }
        catch { }
    }

    // ----- licensing ---------------------------------------------------
    public virtual bool RequiresLicense => false;
    public virtual bool AccountSignInAvailable => false;
    /// <summary>
    /// Device id and name are both the machine name.
    /// </summary>
    public virtual string DeviceId => Environment.MachineName;
    public virtual string DeviceName => Environment.MachineName;

    public virtual IEnumerable<string> ReadSiblingLicenses() => Array.Empty<string>();

    // ----- deployment --------------------------------------------------

    /// <summary>Copies the finished file onto the picked target.</summary>
    public virtual async Task WriteStorageFileAsync(IStorageFile target, string localFile)
    {
        // A local path allows a plain overwriting copy; otherwise the file is streamed into the
        // storage item.
        var local = target.TryGetLocalPath();
        if (local is not null) { File.Copy(localFile, local, overwrite: true); return; }
        await using var src = File.OpenRead(localFile);
        await using var dst = await target.OpenWriteAsync();
        // Truncates seekable targets so a longer earlier file leaves no trailing bytes.
        if (dst.CanSeek) dst.SetLength(0);   // overwrite cleanly
        await src.CopyToAsync(dst);
    }
}

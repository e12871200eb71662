using Avalonia.Platform.Storage;
namespace SheetCore.App.Services;

/// <summary>What the app needs from the platform it runs on (folders, updates, licensing, files).</summary>
public interface IPlatform
{
    bool IsMobile { get; }
    string Name { get; }
    /// <summary>Folder of the settings file.</summary>
    string DataDirectory { get; }
    string CacheDirectory { get; }

    /// <summary>Manifest entry and file key of this platform's update package.</summary>
    string UpdateEntry { get; }
    string UpdateFileKey { get; }
    /// <summary>True where updates come only through the platform's store.</summary>
    bool UpdatesViaStore { get; }
    void OpenStore();
    /// <summary>Hands a downloaded package to the installer; returns a notice for the user or null.</summary>
    Task<string?> InstallUpdateAsync(string file);
    void OpenUrl(string url);

    bool RequiresLicense { get; }
    bool AccountSignInAvailable { get; }
    string DeviceId { get; }
    string DeviceName { get; }

    /// <summary>Writes the finished local file onto a picked storage file.</summary>
    Task WriteStorageFileAsync(IStorageFile target, string localFile);
}

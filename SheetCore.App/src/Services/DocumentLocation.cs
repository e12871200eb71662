using Avalonia.Platform.Storage;
namespace SheetCore.App.Services;

/// <summary>An entry of the recent-files list: a local path, or a storage bookmark with a
/// description of where the file is.</summary>
public sealed record RecentFile(string Name, string? Path, string? Bookmark, string? Location = null);

/// <summary>Where the open document came from and where saving writes it.</summary>
public abstract class DocumentLocation
{
    public abstract string FileName { get; }

    /// <summary>A real file that can be written directly; null when saving has to go through a
    /// working copy and <see cref="CommitAsync"/>.</summary>
    public virtual string? LocalPath => null;

    /// <summary>Transfers the saved working file to this location.</summary>
    public abstract Task CommitAsync(string workingFile);

    /// <summary>The recent-list entry for this location, or null when it gets none.</summary>
    public virtual Task<RecentFile?> ToRecentAsync() => Task.FromResult<RecentFile?>(null);
}

/// <summary>A file on the local file system.</summary>
public sealed class LocalLocation(string path) : DocumentLocation
{
    public override string FileName => Path.GetFileName(path);
    public override string? LocalPath => path;

    public override Task CommitAsync(string workingFile)
    {
        // Saving straight to the path leaves nothing to transfer.
        if (!string.Equals(Path.GetFullPath(workingFile), Path.GetFullPath(path), StringComparison.Ordinal))
            File.Copy(workingFile, path, overwrite: true);
        return Task.CompletedTask;
    }

    public override Task<RecentFile?> ToRecentAsync() =>
        Task.FromResult<RecentFile?>(new RecentFile(FileName, Path.GetFullPath(path), null));
}

/// <summary>A file picked through the storage provider; written through
/// <see cref="IPlatform.WriteStorageFileAsync"/> unless it has a local path.</summary>
public sealed class StorageLocation(IStorageFile file) : DocumentLocation
{
    private readonly string? _localPath = file.TryGetLocalPath();

    public override string FileName => file.Name;
    public override string? LocalPath => _localPath;

    public override Task CommitAsync(string workingFile) =>
        _localPath is not null && string.Equals(Path.GetFullPath(workingFile), Path.GetFullPath(_localPath), StringComparison.Ordinal)
            ? Task.CompletedTask
            : Platform.Current.WriteStorageFileAsync(file, workingFile);

    public override async Task<RecentFile?> ToRecentAsync()
    {
        // A local path is enough to reopen the file; otherwise only a bookmark can bring it back.
        if (_localPath is not null) return new RecentFile(FileName, _localPath, null);
        if (!file.CanBookmark) return null;
        var bookmark = await file.SaveBookmarkAsync();
        return bookmark is null ? null : new RecentFile(FileName, null, bookmark, Uri.UnescapeDataString(file.Path.ToString()));
    }
}

/// <summary>A document handed over by another app: saving goes back through
/// <paramref name="writeBack"/>; it never enters the recent list.</summary>
public sealed class ExternalLocation(string name, string where, Func<string, Task<bool>> writeBack) : DocumentLocation
{
    public override string FileName => name;

    /// <summary>False once the other app refused a write; saving then asks for a new place.</summary>
    public bool CanWrite { get; private set; } = true;

    public override async Task CommitAsync(string workingFile)
    {
        if (await writeBack(workingFile)) return;
        CanWrite = false;
        throw new IOException($"„{name}“ konnte nicht nach {where} zurückgeschrieben werden.");
    }
}

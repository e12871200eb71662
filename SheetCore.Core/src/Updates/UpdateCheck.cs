using System.Text.Json;

namespace SheetCore.Core.Updates;

/// <summary>Decides from a verified manifest whether a newer build is offered.</summary>
/// <remarks>Manifest: an object keyed by update entry, e.g.
/// <c>{"SheetCore-Linux": {"version": "1.1.0", "commit": "…", "label": "1.1.0",
/// "files": {"deb": {"url": "…", "size": 123, "sha256": "…"}}}}</c>.</remarks>
public static class UpdateCheck
{
    /// <summary>"1.4.0+abcdef123" → ("1.4.0", "abcdef123"); without '+' the hash is "".</summary>
    public static (string Release, string Hash) SplitInformational(string informationalVersion)
    {
        var plus = informationalVersion.IndexOf('+');
        return plus < 0 ? (informationalVersion, "") : (informationalVersion[..plus], informationalVersion[(plus + 1)..]);
    }

    /// <summary>The offer for <paramref name="updateEntry"/>/<paramref name="fileKey"/>, or null when
    /// the manifest has none or its version is not newer than the running release.</summary>
    public static UpdateOffer? Evaluate(JsonElement manifest, string informationalVersion, string updateEntry, string fileKey)
    {
        if (!manifest.TryGetProperty(updateEntry, out var entry)
            || !entry.GetProperty("files").TryGetProperty(fileKey, out var file))
            return null;
        var version = entry.GetProperty("version").GetString()!;
        if (Normalize(version) <= Normalize(SplitInformational(informationalVersion).Release))
            return null;
        return new UpdateOffer(version,
            entry.GetProperty("commit").GetString()!,
            entry.GetProperty("label").GetString()!,
            file.GetProperty("size").GetInt64(),
            file.GetProperty("url").GetString()!,
            file.GetProperty("sha256").GetString()!);
    }

    // Missing parts count as 0, so "1.0" and "1.0.0" compare equal.
    private static Version Normalize(string text)
    {
        var v = Version.Parse(text);
        return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}

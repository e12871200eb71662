using System.Reflection;
using SheetCore.Core.Updates;

namespace SheetCore.App.Services;

/// <summary>Own update check: reads the signed manifest from the update
/// server, downloads the offered package and verifies its SHA-256.</summary>
public static class UpdateService
{
    /// <summary>Base address of latest.json and the packages; the environment variable
    /// SHEETCORE_UPDATE_URL points it elsewhere, e.g. at the stand-in in stubs/UpdateServer.</summary>
    public static readonly string DownloadPage =
        Environment.GetEnvironmentVariable("SHEETCORE_UPDATE_URL") is { Length: > 0 } url ? url : "https://updates.example/download/";

    /// <summary>AssemblyInformationalVersion of the running build.</summary>
    public static string InformationalVersion =>
        typeof(UpdateService).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>Release version, followed by the short build hash if there is one.</summary>
    public static string DisplayVersion
    {
        get
        {
            var (release, hash) = UpdateCheck.SplitInformational(InformationalVersion);
            // Example: release "1.4.0" with hash "abcdef123" gives "1.4.0 (abcdef1)"; a hash
            // shorter than 7 characters is left out.
            return hash.Length >= 7 ? $"{release} ({hash[..7]})" : release;
        }
    }

    /// <remarks>Static: the client is created once on first use; the
    /// User-Agent is the update entry plus the release version.</remarks>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The same client fetches both the manifest and the full package, so the timeout has to
        // cover a complete package download.
        var h = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd(
            Platform.Current.UpdateEntry + "/" + UpdateCheck.SplitInformational(InformationalVersion).Release);
        return h;
    }

    /// <summary>Queries the manifest and decides. Errors are thrown when
    /// <paramref name="throwOnError"/> is set, otherwise swallowed and null
    /// is returned.</summary>
    public static async Task<UpdateOffer?> CheckAsync(bool throwOnError, CancellationToken ct = default)
    {
        try
        {
            // Only a manifest that passed the signature check reaches Evaluate.
            var manifest = await ManifestSignature.FetchVerifiedAsync(
                Http, DownloadPage + "latest.json", ct);
            return UpdateCheck.Evaluate(manifest, InformationalVersion,
                                        Platform.Current.UpdateEntry, Platform.Current.UpdateFileKey);
        }
        catch when (!throwOnError)
        {
            // Every exception, including cancellation, ends up here when throwOnError is false.
            return null;
        }
    }

    /// <summary>Loads the offered file into the cache, verifies its SHA-256
    /// against the manifest and returns the complete path.</summary>
    public static async Task<string> DownloadAsync(
        UpdateOffer offer, IProgress<double>? progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(Platform.Current.CacheDirectory, "updates");
        Directory.CreateDirectory(dir);
        // Files left by earlier runs are cleared; a file that can't be deleted, for example one
        // still in use, is skipped.
        foreach (var old in Directory.GetFiles(dir))   // stale files out of the way
            try { File.Delete(old); } catch { }

        // A URL path that ends in "/" yields no file name, so a generic name with the platform's
        // file key is used.
        var name = Path.GetFileName(new Uri(offer.DownloadUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(name)) name = "update." + Platform.Current.UpdateFileKey;
        var target = Path.Combine(dir, name);
        // The download goes to ".part" first, so the target name appears only after the checksum
        // matched.
        var part = target + ".part";

        // Streams the body instead of buffering the whole package in memory.
        using (var response = await Http.GetAsync(offer.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // With neither Content-Length nor a manifest size, total is 0 and no progress is
            // reported.
            var total = response.Content.Headers.ContentLength ?? offer.Size;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var dest = File.Create(part);
            var buffer = new byte[81920];
            long done = 0; int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await dest.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // Clamped because the server may send more than announced; 120 MB read of 100 MB
                // stated reports 1.0.
                if (total > 0) progress?.Report(Math.Min(1.0, done / (double)total));
            }
        }

        string hash;
        // The write stream is disposed by now, so all bytes are on disk before hashing.
        await using (var src = File.OpenRead(part))
        {
            hash = Convert.ToHexString(await System.Security.Cryptography.SHA256.HashDataAsync(src, ct)).ToLowerInvariant();
        }
        // Case-insensitive, so an uppercase hex digest in the manifest matches too.
        if (!string.Equals(hash, offer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException(
                "Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). " +
                "Bitte später erneut versuchen.");
        }
        File.Move(part, target, overwrite: true);
        return target;
    }
}

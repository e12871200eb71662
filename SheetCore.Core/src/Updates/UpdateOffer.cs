namespace SheetCore.Core.Updates;

/// <summary>A newer build the update server offers for this platform; Size in bytes (0 = unknown),
/// Sha256 as hex digest of the package.</summary>
public sealed record UpdateOffer(string Version, string Commit, string Label, long Size, string DownloadUrl, string Sha256);

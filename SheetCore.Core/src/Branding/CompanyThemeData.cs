namespace SheetCore.Core.Branding;

/// <summary>Geparste Theme-Datei einer Firma.</summary>
public sealed class CompanyThemeData
{
    public int Version { get; init; }
    public string CompanyId { get; init; } = "";
    public string CompanyName { get; init; } = "";
    /// <summary>
    /// Defaults to an empty map, so a theme file without colours gives no entries instead of null.
    /// </summary>
    public IReadOnlyDictionary<string, uint> Colors { get; init; } = new Dictionary<string, uint>();
}

/// <summary>Feed-Eintrag eines Theme-Pakets.</summary>
public sealed record CompanyThemeFeed(int Version, string Pack, string Sha256, long Size);

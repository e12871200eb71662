using System.Globalization;
using System.Text.Json;

namespace SheetCore.Core.Branding;

/// <summary>
/// Pro Firma austauschbarer UI-Look: Theme-Datei und Feed parsen und die
/// Basispalette auf die Firmenfarben abbilden (flache Palette ARGB → ARGB).
/// </summary>
public static class CompanyTheme
{
    /// <summary>Obergrenze für die im Feed angegebene Paketgröße (40 MB).</summary>
    public const long MaxPackSize = 41943040L;

    /// <summary>Parst die Theme-Datei; akzeptiert ARGB ("FFD92D20") und RGB ("D92D20").</summary>
    public static CompanyThemeData Parse(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // A missing or non-numeric schema falls back to 0 and is rejected like any value other
        // than 1.
        if (root.ValueKind != JsonValueKind.Object || Int(root, "schema", 0) != 1)
        {
            throw new FormatException("Unbekanntes Theme-Format.");
        }
        Dictionary<string, uint> colors = new(StringComparer.Ordinal);
        if (root.TryGetProperty("colors", out JsonElement palette) && palette.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty prop in palette.EnumerateObject())
            {
                // Entries that are not strings or not 6 or 8 hex digits are dropped silently; a
                // repeated key keeps the last value.
                if (prop.Value.ValueKind == JsonValueKind.String
                    && TryParseColor(prop.Value.GetString(), out uint argb))
                {
                    colors[prop.Name] = argb;
                }
            }
        }
        // Without a company object the default element has kind Undefined, so Str yields an empty
        // id and name.
        JsonElement comp = root.TryGetProperty("company", out JsonElement c)
            ? c
            : default;
        return new CompanyThemeData
        {
            Version = Int(root, "version", 0),
            CompanyId = Str(comp, "id"),
            CompanyName = Str(comp, "name"),
            Colors = colors
        };
    }

    /// <summary>
    /// Feed parsen: {pack,sha256,size,version}. null = nicht auswertbar (keine
    /// absolute HTTPS-URL, Hash-Länge ≠ 64, Größe ≤ 0 oder über der Quota).
    /// </summary>
    public static CompanyThemeFeed ParseFeed(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        string pack = Str(root, "pack");
        // Str returns "" for a missing hash, so lowercasing never sees null; the empty hash then
        // fails the length check.
        string hash = Str(root, "sha256").ToLowerInvariant();
        // A missing or non-integer size becomes 0 and is rejected below.
        long size = root.TryGetProperty("size", out JsonElement szEl) && szEl.TryGetInt64(out long sz)
            ? sz
            : 0L;
        if (!Uri.TryCreate(pack, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        // MaxPackSize is 40 × 1024 × 1024 = 41943040 bytes; exactly that size still passes.
        if (hash.Length != 64 || size <= 0 || size > MaxPackSize)
        {
            return null;
        }
        return new CompanyThemeFeed(Int(root, "version", 0), pack, hash, size);
    }

    /// <summary>"#RRGGBB" / "#AARRGGBB" (führendes # optional) → ARGB.</summary>
    public static bool TryParseColor(string value, out uint argb)
    {
        argb = 0;
        string hex = (value ?? "").Trim().TrimStart('#');
        if (hex.Length == 6)
        {
            // Six digits mean opaque: "D92D20" becomes "FFD92D20".
            hex = "FF" + hex;
        }
        return hex.Length == 8
            && uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb);
    }

    /// <summary>
    /// Palette-Brücke: Basistöne → Firmentöne gleicher Rolle (ohne Alpha).
    /// Ist ein Basiston schon gemappt, gewinnt der erste Eintrag.
    /// </summary>
    public static IReadOnlyList<(uint from, uint to)> BuildMap(
        IReadOnlyDictionary<string, uint> basePalette,
        IReadOnlyDictionary<string, uint> company)
    {
        List<(uint from, uint to)> map = new();
        foreach ((string role, uint from) in basePalette)
        {
            // Roles absent from the company palette are skipped; base tones equal in RGB keep the
            // first role in enumeration order.
            if (!company.TryGetValue(role, out uint to)
                || map.Exists(m => (m.from & 0xFFFFFF) == (from & 0xFFFFFF)))
            {
                continue;
            }
            map.Add((from & 0xFFFFFF, to & 0xFFFFFF));
        }
        return map;
    }

    /// <summary>
    /// Farbe um den Versatz des nächsten Basistons in Richtung Firmenfarbe
    /// verschieben. Alpha bleibt; ohne Basiston-Treffer unverändert.
    /// </summary>
    /// <param name="maxDistance">Höchster Abstand zum nächsten Basiston; liegt die
    /// Farbe weiter weg, bleibt sie unangetastet.</param>
    public static uint MapColor(
        uint argb,
        IReadOnlyList<(uint from, uint to)> map,
        int maxDistance = 48)
    {
        static int Ch(uint g, int shift) => (int)((g >> shift) & 0xFF);
        if (map.Count == 0)
        {
            return argb;
        }
        uint a = argb & 0xFF000000;
        uint rgb = argb & 0xFFFFFF;
        (uint from, uint to) best = default;
        // Applies the pair's per-channel offset, clamped to 0–255. Example: pair 2060C0→304050 and
        // colour 2862C0 give 384250.
        uint Shift(int shift) => (uint)(System.Math.Clamp(Ch(rgb, shift) + Ch(best.to, shift) - Ch(best.from, shift), 0, 255) << shift);

        int min = int.MaxValue;
        foreach ((uint from, uint to) in map)
        {
            int d = Distance(rgb, from);
            // The strict comparison lets the earlier pair win on equal distance.
            if (d < min)
            {
                min = d;
                best = (from, to);
            }
        }
        if (min == 0)
        {
            return a | best.to;
        }
        // Distance is truncated to an integer; exactly maxDistance still shifts.
        return min > maxDistance
            ? argb
            : a | Shift(16) | Shift(8) | Shift(0);
    }

    /// <summary>Euklidischer Abstand zweier RGB-Farben.</summary>
    private static int Distance(uint a, uint b)
    {
        uint dr = ((a >> 16) & 0xFF) - ((b >> 16) & 0xFF);
        int dg = (int)((a >> 8) & 0xFF) - (int)((b >> 8) & 0xFF);
        int db = (int)(a & 0xFF) - (int)(b & 0xFF);
        return (int)System.Math.Sqrt(dr * dr + dg * dg + db * db);
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(name, out JsonElement v)
            && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? ""
                : "";

    private static int Int(JsonElement e, string name, int fallback) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out JsonElement v)
        && v.TryGetInt32(out int i)
            ? i
            : fallback;
}

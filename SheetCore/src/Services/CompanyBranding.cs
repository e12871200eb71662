/*
 * Recolors WPF resource dictionaries to a company palette and keeps that palette current. Only
 * when the assembly carries a company id and an https feed does Initialize pick the newest valid
 * pack from the on-disk caches and the embedded resource. LoadTheme and MapColor then build a
 * color map for each source from that dictionary's "...Color" keys and apply it to colors, brushes
 * and drop shadows. CheckForUpdateAsync downloads a newer pack, verifies it and writes it to a
 * cache, where a later Initialize finds it. Theme and the per-source map cache are shared static
 * state, so Theme should be set before any map is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using SheetCore.Core.Branding;

namespace SheetCore.Services;

/// <summary>
/// Firmen-Branding: die Palette eines Firmenverbunds wird über ein Farb-Mapping auf
/// Farben, Pinsel und Schatten der Vorlagen gelegt.
///
/// Geladen wird die neueste gültige Palette aus dem Cache (theme.zip im Datenordner bzw.
/// LocalAppData) oder aus dem eingebetteten Verbund PeldevioCompanyTheme.zip. Updates kommen über
/// den Feed der Firmen-Edition und werden per Größe, SHA-256 und Firmenkennung geprüft.
/// </summary>
public static class CompanyBranding
{
    /// <summary>Eingebetteter Verbund.</summary>
    private const string EmbeddedPack = "PeldevioCompanyTheme.zip";
    private const string CacheFile = "theme.zip";

    /// <summary>Firmen-Edition: Firmenkennung gesetzt und Feed über HTTPS.</summary>
    public static bool IsCompanyBuild =>
        CompanyId.Length > 0 && Feed.StartsWith("https://", StringComparison.Ordinal);

    /// <summary>Aktiv geladener Zustand - null = keine Firmen-Edition.</summary>
    public static CompanyThemeData Theme { get; private set; }

    /// <summary>Feed-Adresse des installierten Releases
    /// (Feed + "download/latest.json") - null außerhalb der Firmen-Edition.</summary>
    public static string UpdateUrl => IsCompanyBuild ? Feed + "download/latest.json" : null;

    /// <summary>Neueste Palette aus Cache und eingebettetem Verbund aktivieren.</summary>
    public static void Initialize()
    {
        // Without a company id and an https feed, Theme stays null, and LoadTheme and MapColor
        // return their input unchanged.
        if (!IsCompanyBuild)
            return;
        // The cache candidate comes first, and OrderByDescending is stable, so on equal versions
        // the cached pack wins over the embedded one. If both are null, Theme is null.
        Theme = new[] { ReadCache(), ReadEmbedded() }
            .Where(c => c != null)
            .OrderByDescending(c => c.Version)
            .FirstOrDefault();
    } // Initialize

    /// <summary>Lädt eine Vorlage und färbt ihre Farben, Pinsel und Schatten auf die
    /// Firmenpalette um.</summary>
    public static ResourceDictionary LoadTheme(Uri source)
    {
        // This instance is the one that gets mutated and returned.
        var theme = new ResourceDictionary { Source = source };
        if (Theme == null || Theme.Colors.Count == 0)
            return theme;

        // This is a separately loaded copy that is never mutated. It supplies the original values
        // for the type checks and for PaletteMap's base palette.
        var probe = new ResourceDictionary { Source = source };
        var map = PaletteMap(source, probe);
        var colorKeys = new List<object>(); // Farb-Schlüssel (in-Platz-Tausch nach der Iteration)
        // Reference equality makes a brush that is shared by several keys count once. Mapping it
        // twice would feed already mapped colors through the map again.
        var done = new HashSet<object>(ReferenceEqualityComparer.Instance);
        // The keys are snapshotted with ToList. Brushes and shadows are recolored in place on the
        // theme's objects, while colors are only collected here.
        foreach (object key in probe.Keys.Cast<object>().ToList())
        {
            object probeValue = probe[key];
            if (probeValue is Color)
                colorKeys.Add(key);
            else if (probeValue is Brush or DropShadowEffect)
                Recolor(theme[key], map, done);
        }

        // Color is a struct, so it cannot be changed in place and must be written back into the
        // dictionary, which happens in this second pass.
        foreach (object key in colorKeys)
        {
            object value = theme[key];
            if (value is Color color)
                theme[key] = Map(color, map);
        }
        return theme;
    } // LoadTheme

    /// <summary>Pinsel in Place umfärben: eingefrorene bleiben unangetastet, geteilte werden
    /// nur einmal bearbeitet.</summary>
    private static void Recolor(object value, IReadOnlyList<(uint from, uint to)> map,
        HashSet<object> done)
    {
        // The pattern is false for null, so a missing pen brush returns here. Frozen objects are
        // skipped because setting a property on them throws.
        if (value is not Freezable { IsFrozen: false } || !done.Add(value))
            return;
        switch (value)
        {
            case SolidColorBrush b:
                b.Color = Map(b.Color, map);
                break;
            case GradientBrush g:
                foreach (var stop in g.GradientStops)
                {
                    // A frozen stop inside an unfrozen brush keeps its color.
                    if (!stop.IsFrozen)
                        stop.Color = Map(stop.Color, map);
                }
                break;
            case DrawingBrush d:
                // Drawing brushes are handled by walking their drawing tree. Any other brush type
                // falls through the switch untouched.
                RecolorDrawing(d.Drawing, map, done);
                break;
            case DropShadowEffect e:
                e.Color = Map(e.Color, map);
                break;
        }
    } // Recolor

    /// <summary>Drawing-Bäume in Place umfärben.</summary>
    private static void RecolorDrawing(Drawing drawing, IReadOnlyList<(uint from, uint to)> map,
        HashSet<object> done)
    {
        switch (drawing)
        {
            // A frozen group is skipped together with all its children. Other drawing types, such
            // as images or glyph runs, are ignored.
            case DrawingGroup { IsFrozen: false } group:
                foreach (var d in group.Children)
                    RecolorDrawing(d, map, done);
                break;
            case GeometryDrawing gd:
                Recolor(gd.Brush, map, done);
                Recolor(gd.Pen?.Brush, map, done);
                break;
        }
    } // RecolorDrawing

    /// <summary>Einzelne Farbe auf die Palette legen. Ohne aktive Palette: Durchreichen.</summary>
    public static Color MapColor(Color color, Uri source)
        => Theme == null || Theme.Colors.Count == 0 ? color : Map(color, PaletteMap(source, null));

    /// <summary>Fragt den Feed nach einer neueren Palette, prüft Größe, Hash und Firmenkennung
    /// und legt sie im Cache ab. Liefert die neue Version oder null.</summary>
    public static async Task<int?> CheckForUpdateAsync(CancellationToken ct = default)
    {
        if (!IsCompanyBuild)
            return null;
        try
        {
            var feed = CompanyTheme.ParseFeed(
                await Http.GetStringAsync(Feed + "theme/theme.json", ct));
            // Only a feed version above the active one counts. With no active theme, any version
            // above 0 qualifies.
            if (feed == null || feed.Version <= (Theme?.Version ?? 0))
                return null;
            var cached = ReadCache();
            // A cache that is already as new as the feed skips the download. Its version is
            // returned without activating it.
            if (cached != null && cached.Version >= feed.Version)
                return cached.Version;
            byte[] data = await Http.GetByteArrayAsync(feed.Pack, ct);
            // The length must match exactly. The hex hash is compared ignoring case, because
            // Convert.ToHexString yields uppercase.
            if (data.Length != feed.Size || !Convert.ToHexString(SHA256.HashData(data))
                    .Equals(feed.Sha256, StringComparison.OrdinalIgnoreCase))
                return null;
            var pack = ReadPack(data);
            // The pack's own version and company id must agree with the feed and this build, or it
            // is discarded.
            if (pack == null || pack.Version != feed.Version || pack.CompanyId != CompanyId)
                return null;
            // Each directory is tried in order, and the first one that can be written receives the
            // pack.
            foreach (string dir in CacheDirectories())
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    var path = Path.Combine(dir, CacheFile);
                    var tmp = path + ".tmp";
                    // The pack is written to a .tmp file and then moved over theme.zip, so
                    // ReadCache never sees a partly written file.
                    await File.WriteAllBytesAsync(tmp, data, ct);
                    File.Move(tmp, path, true);
                    // Theme is not replaced here. The new palette takes effect only after a later
                    // Initialize.
                    return feed.Version;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                     or IOException or FormatException
                                     or JsonException or InvalidDataException) { }
        // This is reached when no cache directory could be written or when a listed exception was
        // swallowed. Other exception types propagate to the caller.
        return null;
    } // CheckForUpdateAsync

    /// <summary>Ablagen in Suchfolge: portabel im Datenordner, sonst
    /// LocalAppData\GalvoVel\SheetCore.</summary>
    private static IEnumerable<string> CacheDirectories()
    {
        // Reading Root first runs AppPaths' lazy root detection, which is what sets IsPortable.
        string root = AppPaths.Root;
        if (AppPaths.IsPortable)
            yield return root;
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalvoVel", "SheetCore");
    } // CacheDirectories

    /// <summary>Farb-Mapping je Vorlage, aus ihren "...Color"-Schlüsseln und der Palette
    /// gerechnet und pro Quelle gecacht.</summary>
    private static IReadOnlyList<(uint from, uint to)> PaletteMap(
        Uri source, ResourceDictionary probe)
    {
        lock (Maps)
        {
            // Maps are cached per source Uri for the whole process and never rebuilt, even if
            // Theme changes later.
            if (Maps.TryGetValue(source, out var cached))
                return cached;
            probe ??= new ResourceDictionary { Source = source };
            var basePalette = new Dictionary<string, uint>();
            foreach (string key in probe.Keys.OfType<string>())
            {
                // Only string keys ending in "Color" whose value really is a Color form the base
                // palette.
                if (!key.EndsWith("Color", StringComparison.Ordinal))
                    continue;
                if (probe[key] is Color c)
                    basePalette[key] = ToArgb(c);
            }
            // With no active theme, BuildMap gets an empty palette.
            var map = CompanyTheme.BuildMap(basePalette, Theme?.Colors ?? new Dictionary<string, uint>());
            Maps[source] = map;
            return map;
        }
    } // PaletteMap

    /// <summary>Cache über alle Ablagen - die neueste Version mit passender Firmenkennung
    /// gewinnt.</summary>
    private static CompanyThemeData ReadCache()
    {
        CompanyThemeData best = null;
        foreach (string dir in CacheDirectories())
        {
            try
            {
                string file = Path.Combine(dir, CacheFile);
                if (!File.Exists(file))
                    continue;
                var cached = ReadPack(File.ReadAllBytes(file));
                // A pack for another company id is ignored. On equal versions the first directory,
                // the portable one, is kept.
                if (cached != null && cached.CompanyId == CompanyId &&
                    (best == null || cached.Version > best.Version))
                    best = cached;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return best;
    } // ReadCache

    /// <summary>Den eingebetteten Verbund aus der Anwendungs-DLL lesen.</summary>
    private static CompanyThemeData ReadEmbedded()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(EmbeddedPack);
        // A missing embedded resource yields null, and Initialize then relies on the cache alone.
        if (stream == null)
            return null;
        using var mem = new MemoryStream();
        stream.CopyTo(mem);
        return ReadPack(mem.ToArray());
    } // ReadEmbedded

    /// <summary>Verbundsdatei lesen: Paket höchstens 40 MB, theme.json höchstens 1 MB.
    /// Fehlerhafte Pakete liefern null.</summary>
    private static CompanyThemeData ReadPack(byte[] data)
    {
        // The size limit is checked before the archive is opened.
        if (data.Length > CompanyTheme.MaxPackSize) // das gesamte Paket
            return null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read);
            var entry = zip.GetEntry("theme.json");
            // The entry's uncompressed length is capped at 1 << 20 = 1,048,576 bytes before it is
            // read into a string.
            if (entry == null || entry.Length > 1 << 20)
                return null;
            using var reader = new StreamReader(entry.Open());
            return CompanyTheme.Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is InvalidDataException or FormatException
                                     or JsonException or IOException)
        {
            return null;
        }
    } // ReadPack

    /// <summary>
    /// This returns the trimmed value of the assembly metadata attribute with that key, or "" when
    /// the attribute is absent, which makes IsCompanyBuild false.
    /// </summary>
    private static string Metadata(string key)
        => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
               .FirstOrDefault(a => a.Key == key)?.Value?.Trim() ?? "";

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0";
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SheetCore/" + version + " (Firmen-Edition)");
        return client;
    } // CreateClient

    /// <summary>
    /// Packs the channels into one ARGB word. For example, A=0xFF, R=0x12, G=0x34, B=0x56 gives
    /// 0xFF123456.
    /// </summary>
    private static uint ToArgb(Color c)
        => ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

    private static Color Map(Color c, IReadOnlyList<(uint from, uint to)> map)
    {
        // The value 48 is passed through to CompanyTheme.MapColor. The result is split back into
        // A, R, G and B bytes from the high bits down.
        uint v = CompanyTheme.MapColor(ToArgb(c), map, 48);
        return Color.FromArgb((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
    } // Map

    /// <summary>Pinsel kopieren und umfärben; unbekannte Pinselarten liefern null.</summary>
    private static Brush MapBrush(Brush brush, IReadOnlyList<(uint from, uint to)> map)
    {
        switch (brush)
        {
            case SolidColorBrush solid:
            {
                var mapped = new SolidColorBrush(Map(solid.Color, map));
                mapped.Opacity = solid.Opacity;
                mapped.Freeze();
                return mapped;
            }
            case GradientBrush gradient:
            {
                var mapped = gradient.Clone();
                foreach (var stop in mapped.GradientStops)
                    stop.Color = Map(stop.Color, map);
                mapped.Freeze();
                return mapped;
            }
            case DrawingBrush drawingBrush:
            {
                var mapped = drawingBrush.Clone();
                MapDrawing(mapped.Drawing, map);
                mapped.Freeze();
                return mapped;
            }
            default:
                return null;
        }
    } // MapBrush

    private static void MapDrawing(Drawing drawing, IReadOnlyList<(uint from, uint to)> map)
    {
        switch (drawing)
        {
            case DrawingGroup group:
                foreach (var d in group.Children)
                    MapDrawing(d, map);
                break;
            case GeometryDrawing gd:
                if (gd.Brush != null)
                    gd.Brush = MapBrush(gd.Brush, map) ?? gd.Brush;
                if (gd.Pen?.Brush != null)
                    gd.Pen.Brush = MapBrush(gd.Pen.Brush, map) ?? gd.Pen.Brush;
                break;
        }
    } // MapDrawing

    private static DropShadowEffect MapEffect(DropShadowEffect e,
        IReadOnlyList<(uint from, uint to)> map)
    {
        var mapped = e.Clone();
        mapped.Color = Map(e.Color, map);
        mapped.Freeze();
        return mapped;
    } // MapEffect

    /// <summary>
    /// One shared client with a 30-second timeout serves both the feed and the pack download.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    /// <summary>
    /// This cache is guarded by locking on itself in PaletteMap.
    /// </summary>
    private static readonly Dictionary<Uri, IReadOnlyList<(uint from, uint to)>> Maps = new();

    public static string CompanyId { get; } = Metadata("PeldevioCompanyId");

    public static string Feed { get; } = Metadata("PeldevioCompanyFeed");
} // CompanyBranding

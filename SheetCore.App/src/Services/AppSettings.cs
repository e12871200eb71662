using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SheetCore.App.Services;

/// <summary>
/// Zentrale Datenablage. Portabel: Ordner SheetCore-Daten neben der EXE (alles an einem Ort).
/// Systeminstallation: %AppData%\SheetCore. Ein alter PeldevioSheet-Ordner wird
/// als Ablage übernommen (umbenannt, nicht kopiert). Ein Probeschreiben entscheidet,
/// ob der portable Ordner nutzbar ist.
/// </summary>
public static class AppPaths
{
    /// <summary>Einmal ermittelt, ändert sich nicht während der Laufzeit.</summary>
    public static string Root {
        // DetermineRoot runs once, on first access, and any folder move happens then.
        get {
            return LazyRoot.Value;
        }
    }

    /// <summary>
    /// Set while resolving Root, so it reads false until Root has been accessed.
    /// </summary>
    public static bool IsPortable { get; private set; }

    public static string SettingsFile => Path.Combine(Root, "einstellungen.json");

    private static string Ensure(string dir)
    {
        try { Directory.CreateDirectory(dir); } catch { }
        return dir;
    } // Ensure

    private static string DetermineRoot()
    {
        string exeDir = AppContext.BaseDirectory;
        string portable = Path.Combine(exeDir, "SheetCore-Daten");
        // Alte portable Ablage adoptieren; vorhandener neuer Ordner behält Vorrang.
        AdoptLegacy(Path.Combine(exeDir, "PeldevioSheet-Daten"), portable);
        // A writable program folder makes the install portable; otherwise the data goes to the
        // profile.
        if (CanWrite(portable))
        {
            IsPortable = true;
            return portable;
        }

        // Fallback: %AppData% (z. B. SheetCore in C:\Program Files).
        string fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SheetCore");
        AdoptLegacy(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LegacyData.OldName),
            fallback);
        Ensure(fallback);
        return fallback;
    } // DetermineRoot

    /// <summary>Alten Ordner umbenennen, falls der neue noch fehlt (einmalige Migration).</summary>
    private static void AdoptLegacy(string oldDir, string newDir)
    {
        try
        {
            // Never overwrites an existing new folder; a failed move leaves the old one in place.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
        }
        catch { }
    } // AdoptLegacy

    /// <summary>Echtes Probeschreiben: Anlegen + Schreiben + Löschen testen.</summary>
    private static bool CanWrite(string dir)
    {
        try
        {
            // An existing folder does not prove that files can be written, so a real file is
            // written and removed.
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".schreibtest");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    } // CanWrite

    private static readonly Lazy<string> LazyRoot = new Lazy<string>(DetermineRoot);
} // AppPaths

/// <summary>Persistente Einstellungen (einstellungen.json im Datenordner).</summary>
public sealed class AppSettings
{
    /// <summary>Zuletzt verwendete Dateien, neueste zuerst.</summary>
    public List<RecentFile> Recent { get; set; } = new();
    /// <summary>Rechengitter-Design; Standard Neon.</summary>
    public string GridTheme { get; set; } = "Neon";
    public string Theme { get; set; } = "Neon";
    public bool ShowGridLines { get; set; } = true;
    /// <summary>Letzte Formelsprache.</summary>
    public string? FormulaLanguage { get; set; }
    /// <summary>Automatische Update-Prüfung beim Start.</summary>
    public bool CheckUpdatesOnStartup { get; set; } = true;
    /// <summary>Übersprungenes Update (Version-Commit); nur die automatische Prüfung schweigt dazu.</summary>
    public string? SkippedUpdate { get; set; }
    /// <summary>Fenstergeometrie der letzten Sitzung; NaN = Standardplatzierung.</summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public double WindowWidth { get; set; } = 1400;
    public double WindowHeight { get; set; } = 860;
    /// <summary>Beim Beenden maximiert?</summary>
    public bool WindowMaximized { get; set; }

    /// <summary>Kanonische Ablage im Datenordner; eine alte PeldevioSheet-Datei wird beim Laden
    /// einmalig übernommen.</summary>
    private static string FilePath => Path.Combine(Platform.Current.DataDirectory, "einstellungen.json");

    // The platform adopts the old PeldevioSheet folder as the data folder, so its file is found there.
    private static string LegacyFile => Path.Combine(Platform.Current.DataDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                // Named literals are needed because WindowLeft and WindowTop default to NaN, which
                // System.Text.Json rejects otherwise; Save uses the same option.
                var v = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
                return JsonSerializer.Deserialize<AppSettings>(json, v) ?? new AppSettings();
            }
            if (File.Exists(LegacyFile))
            {
                string json = File.ReadAllText(LegacyFile);
                var v = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
                var s = JsonSerializer.Deserialize<AppSettings>(json, v) ?? new AppSettings();
                // Copies the legacy values into the new file, so the legacy file is read only
                // while no new file exists.
                s.Save();
                return s;
            }
        }
        catch { }
        // Any read or parse failure yields defaults.
        return new AppSettings();
    } // Load

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var v = new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, v));
        }
        catch { }
    } // Save

    public void AddRecent(RecentFile recent)
    {
        // Removing the same path (or, without a path, the same bookmark) moves a reopened file to
        // the front instead of listing it twice. Linux paths are case-sensitive.
        Recent.RemoveAll(r => recent.Path is not null ? r.Path == recent.Path : r.Path is null && r.Bookmark == recent.Bookmark);
        Recent.Insert(0, recent);
        // Caps the list at 12: adding a 13th entry drops the oldest entry.
        if (Recent.Count > 12) Recent.RemoveRange(12, Recent.Count - 12);
        Save();
    } // AddRecent
} // AppSettings

namespace SheetCore.App.Services;

/// <summary>One-time adoption of the data directory that still carries the
/// old product name.</summary>
public static class LegacyData
{
    public const string OldName = "PeldevioSheet";

    /// <summary>Moves the old directory to the new location if the new one
    /// does not exist yet. An existing new directory always wins. Returns the
    /// directory to use – always the new path.</summary>
    public static string Adopt(string oldDir, string newDir)
    {
        try
        {
            // An existing new directory always wins. A failed move, for example across file
            // systems, leaves the old data where it is and still returns the new path.
            if (!Directory.Exists(newDir) && Directory.Exists(oldDir))
                Directory.Move(oldDir, newDir);
            return newDir;
        }
        catch
        {
            return newDir;
        }
    }
}

namespace SheetCore.App.Services;

/// <summary>Static accessor for the platform the app runs on.</summary>
public static class Platform
{
    /// <summary>
    /// Settable so another IPlatform can replace the desktop default. Set it before the first
    /// update call, because the update client reads UpdateEntry only once.
    /// </summary>
    public static IPlatform Current { get; set; } = new DesktopPlatform();
}

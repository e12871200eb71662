namespace Peldevio.Ui;

/// <summary>Kurze Erfolgsmeldungen; zeigt sie als Hinweis im zuletzt erstellten <see cref="DialogHost"/>.</summary>
public static class NotificationService
{
    /// <summary>Zeigt <paramref name="text"/> als Hinweis; ohne DialogHost geschieht nichts.</summary>
    public static void Success(string text) => DialogHost.Current?.Toast(text);
}

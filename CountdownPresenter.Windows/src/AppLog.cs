namespace CountdownPresenter.Windows;

/// <summary>
/// Appends timestamped event lines to a log beside the settings. Callers pass no credentials or
/// window titles.
/// </summary>
internal static class AppLog
{
    private static readonly object Gate = new();

    public static void Write(string eventName, string details)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(SettingsStore.Folder);
                File.AppendAllText(Path.Combine(SettingsStore.Folder, "companion.log"),
                    $"{DateTimeOffset.Now:O} {eventName} {details}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // Logging never breaks the app.
        }
    }
}

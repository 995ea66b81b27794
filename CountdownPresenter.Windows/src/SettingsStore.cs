using System.Text.Json;

namespace CountdownPresenter.Windows;

/// <summary>
/// Keeps the settings as JSON in the user's local application data, outside the install folder,
/// so that uninstalling keeps them.
/// </summary>
internal static class SettingsStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CountdownPresenter");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static UserSettings Load()
    {
        try
        {
            var settings = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath), Options) ?? new UserSettings();
            // A null in the file would otherwise replace a default; these are never null.
            settings.SessionId ??= "";
            settings.SocketPath ??= "";
            settings.ClientType ??= "powerpoint";
            settings.Role ??= "viewer";
            return settings;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new UserSettings();
        }
    }

    /// <summary>
    /// IOException and UnauthorizedAccessException reach the caller.
    /// </summary>
    public static void Save(UserSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(settings, Options));
    }
}

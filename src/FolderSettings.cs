using System.Text.Json;

namespace Astrid.Tray;

/// <summary>How loose files get in: one drop folder the user owns, and whether the downloads folder is
/// watched as well.</summary>
internal sealed record FolderSettings(string DropFolder, bool WatchDownloads)
{
    /// <summary>
    /// Kept beside the rest of the tray configuration.
    /// </summary>
    private static string FilePath => Path.Combine(TrayConfig.Folder, "folders.json");

    /// <summary>Where a fresh sign-in starts: a folder under the profile.</summary>
    public static string DefaultDropFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Astrid Inbox");

    public static FolderSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var stored = JsonSerializer.Deserialize<FolderSettings>(File.ReadAllText(FilePath));
                // A stored null or an empty DropFolder counts as no settings.
                if (stored is { DropFolder.Length: > 0 }) return stored;
            }
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            Log.Info("Couldn't read " + FilePath + ": " + e.Message);
        }
        // Fresh settings watch the downloads folder as well.
        return new FolderSettings(DefaultDropFolder, WatchDownloads: true);
    }

    public void Save()
    {
        Directory.CreateDirectory(TrayConfig.Folder);
        // The whole file is rewritten each time.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}

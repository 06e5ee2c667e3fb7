using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Astrid.Tray;

/// <summary>
/// What the tray needs to talk to the server: which one, and the API key it was handed.
/// </summary>
/// <param name="ServerUrl">Base URL, no trailing slash.</param>
/// <param name="AccessToken">The raw API key.</param>
/// <param name="Email">Who it was issued for, if known.</param>
internal sealed record TrayConfig(string ServerUrl, string AccessToken, string? Email = null)
{
    /// <summary>%APPDATA%\Astrid\tray.json.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Astrid");

    private static string FilePath => Path.Combine(Folder, "tray.json");

    /// <summary>Bound entropy, so a copied file isn't just another user's own to try.</summary>
    private static readonly byte[] Entropy =
        "Astrid.Tray"u8.ToArray();

    public static TrayConfig? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
            // A file holding the JSON literal null deserializes to null.
            if (stored is null)
            {
                return null;
            }

            // Decryption needs the same entropy and account as Save; a file from another account
            // or machine throws CryptographicException and loads as null.
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored.ProtectedToken), Entropy, DataProtectionScope.CurrentUser);
            return new TrayConfig(stored.ServerUrl, Encoding.UTF8.GetString(bytes), stored.Email);
        }
        catch (Exception ex) when (ex is JsonException or CryptographicException or FormatException or IOException)
        {
            Log.Info($"Couldn't read {FilePath}: {ex.Message}");
            return null;
        }
    }

    public void Save()
    {
        // Does nothing if the folder already exists.
        Directory.CreateDirectory(Folder);
        var protectedToken = ProtectedData.Protect(Encoding.UTF8.GetBytes(AccessToken), Entropy, DataProtectionScope.CurrentUser);
        // Only the stored copy has its trailing slash trimmed; this instance keeps ServerUrl as
        // given.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(new Stored(ServerUrl.TrimEnd('/'), Convert.ToBase64String(protectedToken), Email)));
    }

    // The token is DPAPI-sealed: unreadable from any other account, and from this account off
    // this machine.
    private sealed record Stored(string ServerUrl, string ProtectedToken, string? Email = null);
}

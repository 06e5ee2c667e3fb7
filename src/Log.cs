using System.Globalization;

namespace Astrid.Tray;

/// <summary>
/// Append-only diagnostics in %LOCALAPPDATA%\Astrid\tray.log.
///
/// A Debug.WriteLine goes nowhere anyone will look — this runs under
/// OutputType "WinExe", so there is no window to print to. Each entry
/// is its own open-write-close under a lock: short-lived writers for
/// short-lived events.
/// </summary>
internal static class Log
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Astrid", "tray.log");

    private static readonly Lock Gate = new();

    /// <summary>Record one line. A diagnostic that should never be the thing that throws.</summary>
    public static void Info(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);

                // Diagnostics, not an archive — rotate rather than keep a year of it.
                var current = new FileInfo(FilePath);
                if (current.Exists && current.Length > 1_000_000)
                {
                    File.Delete(FilePath);
                }

                // Invariant, so the timestamp reads the same whatever the user's culture.
                var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                File.AppendAllText(FilePath, $"{stamp} {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
            // Nowhere to write isn't something worth raising over.
        }
    }
}

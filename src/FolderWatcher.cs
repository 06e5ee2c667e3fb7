namespace Astrid.Tray;

/// <summary>
/// Feeds the upload queue from the folders where papers turn up: everything put into the drop folder, and
/// new documents in Downloads. Watcher events come on pool threads; the queue takes them from any thread.
/// </summary>
internal sealed class FolderWatcher : IDisposable
{
    /// <summary>What counts as a document in Downloads and in an import: PDFs, photos, Word and Excel files,
    /// as the import dialog tells the user. A browser's .crdownload or .part isn't one; its rename is.</summary>
    public static readonly HashSet<string> Documents = new(StringComparer.OrdinalIgnoreCase)
        { ".pdf", ".jpg", ".jpeg", ".png", ".heic", ".doc", ".docx", ".xls", ".xlsx" };

    private static readonly string Downloads =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    private readonly UploadQueue _uploads;
    private readonly List<FileSystemWatcher> _watchers = [];

    public FolderWatcher(UploadQueue uploads, FolderSettings settings)
    {
        _uploads = uploads;
        Settings = settings;
    }

    /// <summary>The settings in force.</summary>
    public FolderSettings Settings { get; private set; }

    /// <summary>Saves the user's choice and watches by it at once.</summary>
    public void Apply(FolderSettings settings)
    {
        settings.Save();
        Settings = settings;
        Start();
    }

    /// <summary>Watches by the settings, and takes what came while nobody was watching.</summary>
    public void Start()
    {
        Dispose();   // the watching of earlier settings

        var drop = Settings.DropFolder;
        Directory.CreateDirectory(drop);
        Watch(drop, true, path => Drop(drop, path));
        foreach (var entry in Directory.EnumerateFileSystemEntries(drop)) Drop(drop, entry);

        if (!Settings.WatchDownloads) return;
        Directory.CreateDirectory(Downloads);
        Watch(Downloads, false, Download);

        // Only what arrived since the last read: a name it didn't see, whatever the file's time (a copy or an
        // unzip keeps an old one); the time only where no names were kept. The first read records what's there
        // and sends none of it, so years of old downloads don't go up.
        var (last, seen) = (_uploads.LastScan(Downloads), _uploads.LastSeen(Downloads));
        var now = DateTime.UtcNow;
        var names = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Downloads))
        {
            var name = Path.GetFileName(file);
            names.Add(name);
            if (last is not null && (seen is null ? File.GetLastWriteTimeUtc(file) > last : !seen.Contains(name)))
                Download(file);
        }
        _uploads.MarkScanned(Downloads, now, names);
    }

    /// <summary>A path under root as the server takes it: '/' between the parts.</summary>
    public static string Relative(string root, string path) =>
        path.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>Browsers rename a download to its final name; a folder moved in comes as one event for the
    /// folder, not one for each file under it.</summary>
    private void Watch(string folder, bool below, Action<string> found)
    {
        var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = below };
        FileSystemEventHandler handler = (_, e) =>
        {
            try { found(e.FullPath); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Info($"Couldn't read {e.FullPath}: {ex.Message}");   // gone or locked as it was read
            }
        };
        watcher.Created += handler;
        watcher.Renamed += (s, e) => handler(s, e);
        watcher.EnableRaisingEvents = true;
        _watchers.Add(watcher);
    }

    /// <summary>A file in the drop folder, or every file under a folder put there, which keeps its path
    /// under the drop folder; a loose file has none. What the queue moved into Filed or Not readable, at
    /// any depth, stays where it is.</summary>
    private void Drop(string drop, string path)
    {
        var relative = Relative(drop, path);
        if (relative.Split('/').Any(part => part is "Filed" or "Not readable")) return;

        if (Directory.Exists(path))
            foreach (var entry in Directory.EnumerateFileSystemEntries(path)) Drop(drop, entry);
        else if (File.Exists(path))
            _uploads.Enqueue(new PendingUpload(path, DocumentSources.Drop, relative.Contains('/') ? relative : null, MoveWhenDone: true));
    }

    private void Download(string path)
    {
        if (Documents.Contains(Path.GetExtension(path)) && File.Exists(path))
            _uploads.Enqueue(new PendingUpload(path, DocumentSources.Downloads, null, MoveWhenDone: false));
    }

    public void Dispose()
    {
        foreach (var watcher in _watchers) watcher.Dispose();
        _watchers.Clear();
    }
}

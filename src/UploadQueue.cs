using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace Astrid.Tray;

/// <summary>
/// A file waiting to be sent to the server, where it came from, and whether
/// it should be moved into a subfolder once it has been handled.
///
/// A background task works the list; nothing that finds a document waits on an
/// upload, and dropping a folder full of scans can't stall the watcher behind it.
/// </summary>
internal sealed record PendingUpload(
    string Path,
    string Source,
    string? RelativePath,
    bool MoveWhenDone);

internal sealed class UploadQueue : IDisposable
{
    /// <summary>How long to wait before trying a send again that couldn't be done yet.</summary>
    private static readonly TimeSpan Retry = TimeSpan.FromMinutes(1);

    private readonly ApiClient _api;
    private readonly Ledger _ledger = Ledger.Load();
    private readonly ConcurrentQueue<PendingUpload> _queue = new();
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();

    public event Action<string, UploadOutcome>? Uploaded;

    public UploadQueue(ApiClient api)
    {
        _api = api;
        _ = Task.Run(RunAsync);
    }

    /// <summary>What hasn't been sent or given up on yet.</summary>
    public int Waiting => _pending.Count;

    public void Enqueue(PendingUpload upload)
    {
        if (!_pending.TryAdd(upload.Path, 0)) return;   // already waiting
        _queue.Enqueue(upload);
        _signal.Release();
    }

    /// <summary>When a folder was last fully read, and which files it showed then.</summary>
    public DateTime? LastScan(string folder) => _ledger.LastScan(folder);
    public HashSet<string>? LastSeen(string folder) => _ledger.LastSeen(folder);

    public void MarkScanned(string folder, DateTime atUtc, IEnumerable<string>? seen = null)
        => _ledger.MarkScanned(folder, atUtc, seen);

    private async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try { await _signal.WaitAsync(_stop.Token); }
            catch (OperationCanceledException) { break; }

            if (!_queue.TryDequeue(out var upload)) continue;

            var done = true;
            try { done = await ProcessAsync(upload); }
            catch (Exception ex) { Log.Info($"Uploading {upload.Path} failed: {ex.Message}"); }

            if (done) _pending.TryRemove(upload.Path, out _);
            else _ = Task.Delay(Retry, _stop.Token).ContinueWith(
                _ => { _queue.Enqueue(upload); _signal.Release(); },
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }

    /// <returns>False to send it again later.</returns>
    private async Task<bool> ProcessAsync(PendingUpload upload)
    {
        if (!await WaitUntilCompleteAsync(upload.Path))
            return true;   // gone, or never finished being written

        var hash = await HashAsync(upload.Path);
        if (hash is null)
            return false;  // momentarily locked; it settles

        if (upload.Source != DocumentSources.Import && _ledger.IsSent(hash))
        {
            MoveAway(upload, "Filed");   // already sent once; only file it away
            return true;
        }

        UploadOutcome outcome;
        try { outcome = await _api.UploadDocumentAsync(upload.Path, upload.Source, upload.RelativePath); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Info($"Server unreachable for {upload.Path}: {ex.Message}");
            return false;  // keep it for when the server's back
        }

        if (outcome.TryLater)
            return false;

        _ledger.MarkSent(hash);
        MoveAway(upload, outcome.Accepted ? "Filed" : "Not readable");
        Log.Info($"Uploaded {upload.Path}: {(outcome.Accepted ? "received" : outcome.Error)}");
        Uploaded?.Invoke(Path.GetFileName(upload.Path), outcome);
        return true;
    }

    /// <summary>
    /// A file isn't always whole the moment it appears: a browser writes to
    /// name.crdownload and renames, then the file grows. Once its size holds for
    /// two reads and it can be opened, it's taken as complete.
    /// </summary>
    private static async Task<bool> WaitUntilCompleteAsync(string path)
    {
        var lastSize = -1L;
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (!File.Exists(path))
                return false;

            long size;
            try
            {
                size = new FileInfo(path).Length;
                if (size > 0 && size == lastSize)
                {
                    // Opening with read sharing fails while a writer still holds the file.
                    using var _ = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    return true;
                }
            }
            catch (IOException)
            {
                size = -1;
            }

            lastSize = size;
            await Task.Delay(TimeSpan.FromSeconds(1));
        }
        return false;
    }

    private static async Task<string?> HashAsync(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream));
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Moves a handled file into the given subfolder beside it, when the upload
    /// asks for that. A file that can't be moved stays where it is.
    /// </summary>
    private static void MoveAway(PendingUpload upload, string subfolder)
    {
        if (!upload.MoveWhenDone) return;

        try
        {
            var folder = Path.Combine(Path.GetDirectoryName(upload.Path)!, subfolder);
            Directory.CreateDirectory(folder);

            var name = Path.GetFileNameWithoutExtension(upload.Path);
            var ext = Path.GetExtension(upload.Path);
            var destination = Path.Combine(folder, name + ext);

            // The same filename downloaded twice, or two scans both "Scan 2026-05-14".
            for (var i = 2; File.Exists(destination); i++)
                destination = Path.Combine(folder, $"{name} ({i}){ext}");

            File.Move(upload.Path, destination);
        }
        catch (IOException ex)
        {
            Log.Info($"Couldn't move {upload.Path} to {subfolder}: {ex.Message}");
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _stop.Dispose();
    }

    /// <summary>
    /// Remembers which contents were sent, keyed by hash, so they aren't sent twice.
    ///
    /// <c>Scans</c> is when a folder was last read whole, and <c>Seen</c> what it
    /// showed then, so the next read announces only what's new.
    ///
    /// Everything is saved as JSON in the local application data folder.
    /// </summary>
    private sealed class Ledger
    {
        private const int MaxEntries = 20_000;

        private readonly Lock _gate = new();
        private Stored _data = new();

        // ~/Library/Application Support/Astrid on a Mac, %LOCALAPPDATA%\Astrid on Windows.
        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Astrid", "uploads.json");

        public static Ledger Load()
        {
            var ledger = new Ledger();
            try
            {
                if (File.Exists(FilePath))
                {
                    var parsed = JsonSerializer.Deserialize<Stored>(File.ReadAllText(FilePath));
                    if (parsed is not null) ledger._data = parsed;
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                Log.Info($"Couldn't read {FilePath}: {ex.Message}");
            }
            return ledger;
        }

        public bool IsSent(string hash)
        {
            lock (_gate) return _data.Sent.ContainsKey(hash);
        }

        public void MarkSent(string hash)
        {
            lock (_gate)
            {
                _data.Sent[hash] = DateTime.UtcNow;

                // Keep the newest; it's a cache of dedupe, not a record.
                if (_data.Sent.Count > MaxEntries)
                    _data.Sent = _data.Sent.OrderByDescending(e => e.Value)
                                           .Take(MaxEntries / 2)
                                           .ToDictionary(e => e.Key, e => e.Value);

                Save();
            }
        }

        public DateTime? LastScan(string folder)
        {
            lock (_gate)
                return _data.Scans.TryGetValue(folder.ToLowerInvariant(), out var at) ? at : null;
        }

        public void MarkScanned(string folder, DateTime atUtc, IEnumerable<string>? seen)
        {
            lock (_gate)
            {
                _data.Scans[folder.ToLowerInvariant()] = atUtc;
                if (seen is not null)
                    _data.Seen[folder.ToLowerInvariant()] = seen.ToList();
                Save();
            }
        }

        public HashSet<string>? LastSeen(string folder)
        {
            lock (_gate)
                return _data.Seen.TryGetValue(folder.ToLowerInvariant(), out var names)
                    ? names.ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : null;
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(_data));
            }
            catch (IOException ex)
            {
                Log.Info($"Couldn't save {FilePath}: {ex.Message}");
            }
        }

        /// <param name="Sent">Keyed by content hash.</param>
        /// <param name="Scans">Folder path to when it was last read in full, UTC.</param>
        /// <param name="Seen">Folder path to the names it showed at that reading.</param>
        private sealed class Stored
        {
            public Dictionary<string, DateTime> Sent { get; set; } = [];
            public Dictionary<string, DateTime> Scans { get; set; } = [];
            public Dictionary<string, List<string>> Seen { get; set; } = [];
        }
    }
}

/// <summary>What kind of thing handed a document over. Passed to the server as text with each upload.</summary>
internal static class DocumentSources
{
    public const string Drop = "drop";
    public const string Downloads = "downloads";
    public const string Import = "import";
}

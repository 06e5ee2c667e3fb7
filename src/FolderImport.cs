namespace Astrid.Tray;

/// <summary>
/// A folder of older papers gone through once: every document under it is queued with its path under the
/// folder's own name, so Astrid can file it by where it lay. The files stay where they are.
/// </summary>
internal static class FolderImport
{
    /// <returns>How many documents were queued, and how many other files were passed over.</returns>
    public static (int Files, int Skipped) Queue(UploadQueue uploads, string folder)
    {
        // A drive root has no parent and no name of its own: its paths start below it.
        var parent = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar)) ?? folder;
        var (files, skipped) = (0, 0);
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (!FolderWatcher.Documents.Contains(Path.GetExtension(file)))
            {
                skipped++;
                continue;
            }
            uploads.Enqueue(new PendingUpload(file, DocumentSources.Import, FolderWatcher.Relative(parent, file), MoveWhenDone: false));
            files++;
        }
        return (files, skipped);
    }
}

using static System.IO.Path;

namespace Astrid.Tray.Tests;

/// <summary>Each through a real UploadQueue and ApiClient to a FakeAstrid, the drop folder and Downloads through the
/// tray that starts them. Every file has content of its own, so the ledger of what was sent before doesn't hold it back.</summary>
public class FolderTests
{
    /// <summary>
    /// Each test gets a folder of its own under the run's root, so no test sees another's files.
    /// </summary>
    static string Folder() => Directory.CreateDirectory(Combine(Isolation.Root, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Returns the content so a test can pick out the upload body that carried it. The default is a
    /// fresh GUID, so no two files share content.
    /// </summary>
    static string Write(string path, string? content = null)
    {
        Directory.CreateDirectory(GetDirectoryName(path)!);
        File.WriteAllText(path, content ??= Guid.NewGuid().ToString("N"));
        return content;
    }

    /// <summary>A form field's value as it shows in an upload body.</summary>
    static string Part(string value) => $"\r\n\r\n{value}\r\n";

    /// <summary>The upload bodies that carry this text.</summary>
    static string[] Sent(FakeAstrid server, string text) =>
        [.. server.Requests.Where(r => r.Path == "api/documents" && r.Body.Contains(text)).Select(r => r.Body)];

    const string Received = """{"documents":[{"status":"received"}]}""";

    /// <summary>A queue whose uploads the server answers by their body; null is "received".</summary>
    static UploadQueue Queue(FakeAstrid server, Func<string, (int, string)?>? answer = null)
    {
        // FakeAstrid records a request before it asks Answer, so Last(path) here is the upload
        // being answered. A null from the test's handler means Received; any other path gets
        // FakeAstrid's 200 and "{}".
        server.Answer = (_, path) => path == "api/documents" ? answer?.Invoke(server.Last(path).Body) ?? (200, Received) : null;
        return new UploadQueue(new ApiClient(new TrayConfig(server.Url, "token")));
    }

    static FolderWatcher Watch(UploadQueue queue, string drop)
    {
        // Downloads is off, so only the given drop folder is watched.
        var watcher = new FolderWatcher(queue, new FolderSettings(drop, false));
        watcher.Start();
        return watcher;
    }

    /// <summary>The drop folder the tray watches: what is in it at the start and what comes later goes up and is filed
    /// away, a folder put in keeps its path, and a refused file is told in a toast.</summary>
    [Fact]
    public void TraySendsTheDropFolderAndFilesItAway()
    {
        var drop = Isolation.Inbox;
        var loose = Write(Combine(drop, "loose.pdf"));   // came while the tray wasn't running
        var filed = Write(Combine(drop, "Taxes", "Filed", "old.pdf"));
        var outside = Folder();
        var nested = Write(Combine(outside, "Taxes 2024", "Q1", "a.pdf"));
        // The tray sends loose.pdf from its constructor, so the answer may come before tray is set; note.txt comes after.
        Tray? tray = null;
        using var _ = tray = new Tray((_, path) => path != "api/documents" ? null
            : tray?.Astrid.Last(path).Body.Contains("note.txt") == true ? (200, """{"documents":[{"status":"rejected","error":"No"}]}""") : (200, Received));

        // Moved in whole after the start, so the folder arrives with its subfolders and the path
        // they give.
        Directory.Move(Combine(outside, "Taxes 2024"), Combine(drop, "Taxes 2024"));
        Write(Combine(drop, "note.txt"));

        // 40 seconds, as three files go up and a refusal comes back before all three are moved.
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "loose.pdf"))
            && File.Exists(Combine(drop, "Taxes 2024", "Q1", "Filed", "a.pdf"))
            && File.Exists(Combine(drop, "Not readable", "note.txt")), 40);
        var body = Sent(tray.Astrid, loose).Single();
        Assert.Contains(Part("drop"), body);
        Assert.DoesNotContain("name=path", body);   // a loose file has no path
        Assert.Contains(Part("Taxes 2024/Q1/a.pdf"), Sent(tray.Astrid, nested).Single());
        // A file already under a Filed folder is never sent.
        Assert.Empty(Sent(tray.Astrid, filed));
        Ui.Until(() => TrayTests.Toasts().Any(t => TrayTests.Text(t) == "Astrid couldn't take note.txt\nNo\n×"));
    }

    /// <summary>Watch Downloads, switched from the tray's menu and saved: its first read sends nothing, a document that
    /// comes then is sent and left there, and one copied in while it was off (an old file time) is sent when it's on.</summary>
    [Fact]
    public void TrayWatchesDownloadsWhileTheMenuSaysSo()
    {
        // This is the user's real Downloads, so the files get a unique prefix and are deleted in
        // the finally block.
        var downloads = Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var name = Combine(downloads, "astrid-test-" + Guid.NewGuid().ToString("N"));
        using var tray = new Tray((_, path) => path == "api/documents" ? (200, Received) : null);
        void Switch(bool on)
        {
            tray.Click("Watch Downloads for documents");
            Assert.Equal(on, FolderSettings.Load().WatchDownloads);
        }
        try
        {
            // Written before watching starts, so the first read finds it and must not send it.
            var old = Write(name + "-old.pdf");
            Switch(on: true);

            var text = Write(name + ".txt");
            // Written under a partial-download name and then renamed, as a browser finishes a
            // download. It is sent only once, as the .pdf.
            var fresh = Write(name + ".pdf.crdownload");
            File.Move(name + ".pdf.crdownload", name + ".pdf");
            Ui.Until(() => Sent(tray.Astrid, fresh).Length == 1);
            Assert.Contains(Part("downloads"), Sent(tray.Astrid, fresh)[0]);
            Assert.True(File.Exists(name + ".pdf"));
            Assert.Empty(Sent(tray.Astrid, old));   // queued before the fresh one, had the first read queued it
            Assert.Empty(Sent(tray.Astrid, text));

            Switch(on: false);
            var meanwhile = Write(name + "-meanwhile.jpg");
            // An old write time, as a copy keeps. It is still sent once watching is switched on
            // again.
            File.SetLastWriteTimeUtc(name + "-meanwhile.jpg", new DateTime(2020, 1, 1));
            // Gives the watcher time to act, if it wrongly did while switched off.
            Thread.Sleep(3000);
            Assert.Empty(Sent(tray.Astrid, meanwhile));
            Switch(on: true);
            Ui.Until(() => Sent(tray.Astrid, meanwhile).Length == 1);
        }
        finally
        {
            // The menu saved the setting to the shared settings file, so it is put back to what
            // Isolation set.
            new FolderSettings(Isolation.Inbox, WatchDownloads: false).Save();
            foreach (var file in Directory.GetFiles(downloads, GetFileName(name) + "*")) File.Delete(file);
        }
    }

    [Fact]
    public void ImportQueuesEveryDocumentBelowWithItsPath()
    {
        using var server = new FakeAstrid();
        using var queue = Queue(server);
        var folder = Combine(Folder(), "Taxes");
        var a = Write(Combine(folder, "a.pdf"));
        var b = Write(Combine(folder, "2024", "b.JPG"));
        var c = Write(Combine(folder, "2024", "May", "c.xlsx"));
        Write(Combine(folder, "2024", "notes.txt"));

        // Three documents are queued and notes.txt is not.
        Assert.Equal((3, 1), FolderImport.Queue(queue, folder));
        Ui.Until(() => Sent(server, c).Length == 1, 30);
        Assert.Contains(Part("import"), Sent(server, a).Single());
        // The path starts with the imported folder's own name, not with its parent.
        Assert.Contains(Part("Taxes/a.pdf"), Sent(server, a).Single());
        Assert.Contains(Part("Taxes/2024/b.JPG"), Sent(server, b).Single());
        Assert.Contains(Part("Taxes/2024/May/c.xlsx"), Sent(server, c).Single());
    }

    /// <summary>Waits out the queue's one-minute retry once. A proxy's refusal is a page, not JSON.</summary>
    [Fact]
    public void QueueSendsContentOnceRetriesLaterAndImportsAgain()
    {
        using var server = new FakeAstrid();
        var (later, large) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        // The first upload of later counts as 1, because it is recorded before it is answered. So
        // it gets a 503 once and succeeds on the retry. large always gets an HTML 413.
        using var queue = Queue(server, body => body.Contains(large) ? (413, "<html>Too large</html>")
            : body.Contains(later) && Sent(server, later).Length == 1 ? (503, "{}") : null);
        var drop = Folder();
        using var watcher = Watch(queue, drop);

        Write(Combine(drop, "later.pdf"), later);
        Write(Combine(drop, "large.pdf"), large);
        var once = Write(Combine(drop, "once.pdf"));
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "once.pdf")) && File.Exists(Combine(drop, "Not readable", "large.pdf")));
        // Same content as once.pdf: it is filed without a second upload, as the Single below
        // checks.
        Write(Combine(drop, "again.pdf"), once);
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "again.pdf")));
        Assert.Single(Sent(server, once));
        // Left in place while its retry waits.
        Assert.True(File.Exists(Combine(drop, "later.pdf")));

        var import = Folder();
        Write(Combine(import, "copy.pdf"), once);
        // An import sends the same content again, so once goes up a second time.
        FolderImport.Queue(queue, import);
        Ui.Until(() => Sent(server, once).Length == 2);

        // 80 seconds covers the one-minute retry with room to spare.
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "later.pdf")), 80);
        Assert.Equal(2, Sent(server, later).Length);
    }
}

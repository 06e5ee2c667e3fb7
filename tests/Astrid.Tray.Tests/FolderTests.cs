using static System.IO.Path;

namespace Astrid.Tray.Tests;

/// <summary>Each through a real UploadQueue and ApiClient to a FakeAstrid. Every file has content of its own,
/// so the ledger of what was sent before doesn't hold it back.</summary>
public class FolderTests
{
    static string Folder() => Directory.CreateDirectory(Combine(Isolation.Root, Guid.NewGuid().ToString("N"))).FullName;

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

    /// <summary>A queue whose uploads the server answers by their body; null is "received".</summary>
    static UploadQueue Queue(FakeAstrid server, Func<string, (int, string)?>? answer = null)
    {
        server.Answer = (_, path) => path == "api/documents"
            ? answer?.Invoke(server.Last(path).Body) ?? (200, """{"documents":[{"status":"received"}]}""")
            : null;
        return new UploadQueue(new ApiClient(new TrayConfig(server.Url, "token")));
    }

    static FolderWatcher Watch(UploadQueue queue, string drop, bool downloads = false)
    {
        var watcher = new FolderWatcher(queue, new FolderSettings(drop, downloads));
        watcher.Start();
        return watcher;
    }

    [Fact]
    public void Drop_folder_sends_what_is_put_in_and_files_it_away()
    {
        using var server = new FakeAstrid();
        using var queue = Queue(server, body => body.Contains("note.txt") ? (200, """{"documents":[{"status":"rejected","error":"No"}]}""") : null);
        var drop = Folder();
        var loose = Write(Combine(drop, "loose.pdf"));   // came while the tray wasn't running
        var filed = Write(Combine(drop, "Taxes", "Filed", "old.pdf"));
        var outside = Folder();
        var nested = Write(Combine(outside, "Taxes 2024", "Q1", "a.pdf"));

        using var watcher = Watch(queue, drop);
        Directory.Move(Combine(outside, "Taxes 2024"), Combine(drop, "Taxes 2024"));
        Write(Combine(drop, "note.txt"));

        Ui.Until(() => File.Exists(Combine(drop, "Filed", "loose.pdf"))
            && File.Exists(Combine(drop, "Taxes 2024", "Q1", "Filed", "a.pdf"))
            && File.Exists(Combine(drop, "Not readable", "note.txt")), 40);
        var body = Sent(server, loose).Single();
        Assert.Contains(Part("drop"), body);
        Assert.DoesNotContain("name=path", body);   // a loose file has no path
        Assert.Contains(Part("Taxes 2024/Q1/a.pdf"), Sent(server, nested).Single());
        Assert.Empty(Sent(server, filed));
    }

    [Fact]
    public void Downloads_sends_only_documents_that_arrive_after_a_first_read()
    {
        File.Delete(Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Astrid", "uploads.json"));
        var downloads = Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        var name = Combine(downloads, "astrid-test-" + Guid.NewGuid().ToString("N"));
        using var server = new FakeAstrid();
        using var queue = Queue(server);
        try
        {
            var old = Write(name + "-old.pdf");
            using var watcher = Watch(queue, Folder(), downloads: true);

            var text = Write(name + ".txt");
            var fresh = Write(name + ".pdf.crdownload");
            File.Move(name + ".pdf.crdownload", name + ".pdf");
            Ui.Until(() => Sent(server, fresh).Length == 1);
            Assert.Contains(Part("downloads"), Sent(server, fresh)[0]);
            Assert.True(File.Exists(name + ".pdf"));
            Assert.Empty(Sent(server, old));   // queued before the fresh one, had the first read queued it
            Assert.Empty(Sent(server, text));

            // Off, saved, and on again: what came meanwhile is read then.
            watcher.Apply(watcher.Settings with { WatchDownloads = false });
            Assert.Equal(watcher.Settings, FolderSettings.Load());
            var meanwhile = Write(name + "-meanwhile.jpg");
            Thread.Sleep(3000);
            Assert.Empty(Sent(server, meanwhile));
            watcher.Apply(watcher.Settings with { WatchDownloads = true });
            Ui.Until(() => Sent(server, meanwhile).Length == 1);
        }
        finally
        {
            foreach (var file in Directory.GetFiles(downloads, GetFileName(name) + "*")) File.Delete(file);
        }
    }

    [Fact]
    public void Import_queues_every_document_below_with_its_path()
    {
        using var server = new FakeAstrid();
        using var queue = Queue(server);
        var folder = Combine(Folder(), "Taxes");
        var a = Write(Combine(folder, "a.pdf"));
        var b = Write(Combine(folder, "2024", "b.JPG"));
        var c = Write(Combine(folder, "2024", "May", "c.xlsx"));
        Write(Combine(folder, "2024", "notes.txt"));

        Assert.Equal((3, 1), FolderImport.Queue(queue, folder));
        Ui.Until(() => Sent(server, c).Length == 1, 30);
        Assert.Contains(Part("import"), Sent(server, a).Single());
        Assert.Contains(Part("Taxes/a.pdf"), Sent(server, a).Single());
        Assert.Contains(Part("Taxes/2024/b.JPG"), Sent(server, b).Single());
        Assert.Contains(Part("Taxes/2024/May/c.xlsx"), Sent(server, c).Single());
    }

    /// <summary>Waits out the queue's one-minute retry once.</summary>
    [Fact]
    public void Queue_sends_content_once_retries_later_and_imports_again()
    {
        using var server = new FakeAstrid();
        var later = Guid.NewGuid().ToString("N");
        using var queue = Queue(server, body => body.Contains(later) && Sent(server, later).Length == 1 ? (503, "{}") : null);
        var drop = Folder();
        using var watcher = Watch(queue, drop);

        Write(Combine(drop, "later.pdf"), later);
        var once = Write(Combine(drop, "once.pdf"));
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "once.pdf")));
        Write(Combine(drop, "again.pdf"), once);
        Ui.Until(() => File.Exists(Combine(drop, "Filed", "again.pdf")));
        Assert.Single(Sent(server, once));
        Assert.True(File.Exists(Combine(drop, "later.pdf")));

        var import = Folder();
        Write(Combine(import, "copy.pdf"), once);
        FolderImport.Queue(queue, import);
        Ui.Until(() => Sent(server, once).Length == 2);

        Ui.Until(() => File.Exists(Combine(drop, "Filed", "later.pdf")), 80);
        Assert.Equal(2, Sent(server, later).Length);
    }
}

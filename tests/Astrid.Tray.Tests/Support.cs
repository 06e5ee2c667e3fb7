using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Astrid.Tray.Tests.StartFirst", "Astrid.Tray.Tests")]

namespace Astrid.Tray.Tests;

/// <summary>A tray leaves its named toggle event behind in this process (its wait is never unregistered), so
/// Program.Main would take itself for a second launch: the start runs before any other tray.</summary>
public sealed class StartFirst : ITestCollectionOrderer
{
    /// <summary>
    /// OrderBy is stable, so the other collections keep the order they came in.
    /// </summary>
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
        collections.OrderBy(c => c.DisplayName.Contains(nameof(StartTests)) ? 0 : 1);
}

/// <summary>Keeps the tests' tray.json, ledger and log out of the user's own (Mono's ApplicationData and
/// LocalApplicationData follow these variables), before any of the program's types reads them.</summary>
static class Isolation
{
    /// <summary>
    /// One root per test run, so runs never share settings or files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "astrid-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The drop folder of every tray the tests start.</summary>
    public static readonly string Inbox = Path.Combine(Root, "inbox");

    /// <summary>
    /// Runs when the test assembly loads, before any test, so the variables are set first.
    /// </summary>
    [ModuleInitializer]
    public static void Set()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        // The trays the tests start drop into a folder of their own and leave the user's Downloads alone.
        new FolderSettings(Inbox, WatchDownloads: false).Save();
    }
}

/// <summary>One UI thread with a message loop for every test, as the program has: the tray's BeginInvoke and
/// awaits come back to it.</summary>
static class Ui
{
    static readonly Control Marshal = Start();

    static Control Start()
    {
        Control? marshal = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            // Made on the UI thread, so its handle, and every Invoke through it, belong to that
            // thread.
            marshal = new Control();
            marshal.CreateControl();
            ready.Set();
            // Program.Main runs here too, and the end of its loop ends this one and takes the thread's
            // synchronization context with it: start both again.
            while (true)
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                Application.Run();
            }
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Marshal is only set once the thread has made it.
        ready.Wait();
        return marshal!;
    }

    /// <summary>Work on the UI thread; a thread that doesn't answer fails the test rather than hanging the run.</summary>
    public static T Run<T>(Func<T> work)
    {
        // Already on the UI thread: BeginInvoke and waiting would deadlock, so the work runs
        // directly.
        if (!Marshal.InvokeRequired) return work();
        var call = Marshal.BeginInvoke(work);
        Assert.True(call.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(30)), "the UI thread is stuck");
        return (T)Marshal.EndInvoke(call);
    }

    /// <summary>Program.Main on this thread, as a user starts it; the event is set when it returns.</summary>
    public static ManualResetEventSlim Launch(params string[] args)
    {
        var returned = new ManualResetEventSlim();
        // Main runs its own message loop and returns only when the program ends, so the caller
        // waits on the event, not on the call.
        Marshal.BeginInvoke(() =>
        {
            // Main is not public, so it is called by reflection.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [args]);
            returned.Set();
        });
        return returned;
    }
    public static void Run(Action work) => Run(() => { work(); return 0; });

    /// <summary>Waits, asking on the UI thread, until the condition holds.</summary>
    public static void Until(Func<bool> condition, int seconds = 15, [CallerLineNumber] int line = 0)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition runs on the UI thread, since it reads controls.
        while (!Run(condition))
        {
            Assert.True(DateTime.UtcNow < end, $"timed out waiting, line {line}");
            Thread.Sleep(25);
        }
    }

    public static T? Open<T>() where T : Form => Run(() => Application.OpenForms.OfType<T>().FirstOrDefault());

    /// <summary>The first visible control of that type under a form, with that text when one is given.</summary>
    public static T? Find<T>(Control parent, string? text = null) where T : Control =>
        Run(() => All(parent).OfType<T>().FirstOrDefault(c => c.Visible && (text is null || c.Text == text)));

    /// <summary>
    /// Depth first and including hidden controls. Find filters on Visible itself.
    /// </summary>
    public static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>What the WebView2 stand-in shows of the page: its address and each message posted to it.</summary>
    public static string Page(Form popup) => Run(() => All(popup).OfType<Label>().First().Text);

    /// <summary>A line typed into the stand-in's box, as the page would post it; Mono's SendKeys needs a window
    /// manager, so this is the box's own key handling.</summary>
    public static void PageSays(Form popup, string text) => Run(() =>
    {
        var box = All(popup).OfType<TextBox>().First();
        box.Text = text;
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(box, [new KeyEventArgs(Keys.Enter)]);
    });
}

/// <summary>A loopback HTTP server that stands for Astrid in a test: it records every request and answers
/// from the test's handler; api/events stays open for Send.</summary>
sealed class FakeAstrid : IDisposable
{
    readonly HttpListener _listener = new();
    readonly List<HttpListenerResponse> _streams = [];

    public FakeAstrid()
    {
        // Port 0 lets the system choose a free port. The probe is stopped so the listener can bind
        // it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        // HttpListener prefixes must end with "/".
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    readonly List<(string Method, string Path, string Body, string? Token)> _requests = [];

    /// <summary>Method and path with query, body as text; newest last. A copy, as the server adds on its own thread.</summary>
    public List<(string Method, string Path, string Body, string? Token)> Requests { get { lock (_requests) return [.. _requests]; } }

    /// <summary>Method and path to status and JSON; null falls back to 200 and "{}".</summary>
    public Func<string, string, (int Status, string Json)?> Answer { get; set; } = (_, _) => null;

    public int Streams { get { lock (_streams) return _streams.Count; } }

    /// <summary>
    /// Matched by prefix, so a path with a query string still counts.
    /// </summary>
    public bool Saw(string method, string path) => Requests.Any(r => r.Method == method && r.Path.StartsWith(path));

    public (string Method, string Path, string Body, string? Token) Last(string path) => Requests.Last(r => r.Path.StartsWith(path));

    /// <summary>An event to every open api/events stream.</summary>
    public void Send(string name, string json)
    {
        var bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {json}\n\n");
        lock (_streams)
            foreach (var stream in _streams)
            {
                stream.OutputStream.Write(bytes, 0, bytes.Length);
                stream.OutputStream.Flush();
            }
    }

    /// <summary>Drops every open stream, as a restarting server does.</summary>
    public void Drop()
    {
        lock (_streams)
        {
            // Closing a stream whose client has already gone can throw, and that is ignored.
            foreach (var stream in _streams) try { stream.Close(); } catch (Exception) { }
            _streams.Clear();
        }
    }

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose has closed the listener, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            var body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            var path = request.Url!.PathAndQuery.TrimStart('/');
            // Recorded before Answer is asked, so a handler's Last(path) sees this request.
            lock (_requests) _requests.Add((request.HttpMethod, path, body, request.Headers["Authorization"]?.Replace("Bearer ", "")));

            var answer = Answer(request.HttpMethod, path);
            // A handler's answer for api/events wins. The request is then answered and closed like
            // any other.
            if (answer is null && path.StartsWith("api/events"))
            {
                context.Response.ContentType = "text/event-stream";
                // ":" starts an event-stream comment, which readers ignore.
                context.Response.SendChunked = true;
                // Mono's listener sends the headers only with the first bytes.
                context.Response.OutputStream.Write([(byte)':', (byte)'\n', (byte)'\n'], 0, 3);
                lock (_streams) _streams.Add(context.Response);
                // Left open on purpose: Send writes to it and Drop closes it.
                continue;
            }
            var (status, json) = answer ?? (200, "{}");
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        // Open streams are closed before the listener stops.
        Drop();
        _listener.Close();
    }
}

/// <summary>A TrayContext on the UI thread, signed in to its own FakeAstrid, as Program.Main starts it.</summary>
sealed class Tray : IDisposable
{
    public const string Me = "{\"user\":{\"id\":7,\"isOwner\":false},\"language\":null}";

    public Tray(Func<string, string, (int Status, string Json)?>? answer = null)
    {
        // The test's handler comes first, then these defaults. A null from both ends at
        // FakeAstrid's 200 and "{}".
        Astrid.Answer = (method, path) => answer?.Invoke(method, path) ?? path switch
        {
            "api/me" => (200, Me),
            "api/today" => (200, "{\"waterMl\":1250,\"waterGoalMl\":2000}"),
            "api/nudges/unseen" => (200, "[]"),
            _ => null,
        };
        Context = Ui.Run(() => new TrayContext(new TrayConfig(Astrid.Url, "token"), false));
        // The constructor returns only after the tray's first fetch of today, so tests start from
        // a settled tray.
        Ui.Until(() => Astrid.Saw("GET", "api/today"));
    }

    /// <summary>
    /// The property initializer runs before the constructor body, so Astrid exists there.
    /// </summary>
    public FakeAstrid Astrid { get; } = new();

    public TrayContext Context { get; }

    /// <summary>
    /// Private fields are read by name, so renaming one in TrayContext breaks these helpers.
    /// </summary>
    public T Field<T>(string name) => (T)typeof(TrayContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Context)!;

    public string Tooltip => Ui.Run(() => Field<NotifyIcon>("_icon").Text);

    /// <summary>A tray menu item by its English text, clicked as a user does.</summary>
    public void Click(string english) => Ui.Run(() => Items(Field<NotifyIcon>("_icon").ContextMenuStrip.Items).First(i => i.Text == Strings.T(english)).PerformClick());

    public static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Items(i.DropDownItems)));

    public void Dispose()
    {
        // Once only, as Quit does it.
        if (!Field<HotkeyWindow>("_hotkey").IsDisposed) Ui.Run(Context.ExitThread);
        Astrid.Dispose();
        Forget();
    }

    /// <summary>The toolkit's activation event is static: a later tray must not be answered by an ended one.</summary>
    public static void Forget() =>
        typeof(Microsoft.Toolkit.Uwp.Notifications.ToastNotificationManagerCompat).GetField("OnActivated", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
}

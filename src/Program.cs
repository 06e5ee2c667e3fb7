/*
 * Starts a tray app once per user session and keeps it in the notification area. Main uses a named
 * auto-reset event both to detect a running instance and to let later launches ask that instance
 * to toggle the chat. When no configuration loads, Main runs setup first, then hands control to
 * TrayContext. TrayContext wires the API client, event stream, upload queue, folder watcher,
 * hotkey, timers and session events, and sends callbacks from other threads onto the UI thread
 * through a hidden control's BeginInvoke. Server events drive the unread dot, the tooltip and
 * toasts, and toast clicks come back through OnToastActivatedAsync. A settings change ends by
 * starting a fresh process with --restart and exiting this one.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Win32;
using Windows.UI.Notifications;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Astrid.Tray;

/// <summary>Starts the tray once per user: a second launch asks the running one to open the chat and ends.</summary>
static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        bool restart = args.Contains("--restart");
        // first is true only when this call created the event, which means no other process in the
        // session holds it; the Local\ prefix scopes the name to the current session.
        using var toggle = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Astrid.Tray.Toggle", out bool first);
        // OpenSettings starts the new process with --restart while the old one still holds the
        // event, so without this flag the new process would only signal the exiting instance and
        // stop.
        if (!first && !restart)
        {
            // This wakes the wait that TrayContext registered on the same event, and the running
            // instance toggles its popup with the chat focused; auto-reset means one Set gives one
            // toggle.
            toggle.Set();
            return;
        }

        // As ApplicationConfiguration.Initialize does; net48 has no SetHighDpiMode.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // OpenSettings passes --offer-lock after a sign-in with a code; on a first run the setup
        // result sets it instead.
        bool offerLock = args.Contains("--offer-lock");
        var config = TrayConfig.Load();
        // A null config sends the user through setup before any tray state exists; cancelling
        // setup ends the program without a tray icon.
        if (config is null)
        {
            using var setup = new SetupForm(null, Icon.ExtractAssociatedIcon(Environment.ProcessPath!)!);
            if (setup.ShowDialog() != DialogResult.OK) return;
            config = setup.Config!;
            offerLock = setup.SignedInWithCode;
        }
        // Blocks until the context calls ExitThread, from the Quit item or from a restart in
        // OpenSettings.
        Application.Run(new TrayContext(config, offerLock));
    }
}

/// <summary>Polyfill's Environment.ProcessPath is the host (mono-sgen) under Mono, where a restart must start this
/// program's own .exe; on Windows the two are the same file.</summary>
static class ProgramPath
{
    extension(Environment)
    {
        // Returns the on-disk location of the assembly holding Program; Main, OpenSettings and the
        // Run registry value all read Environment.ProcessPath.
        public static string? ProcessPath => typeof(Program).Assembly.Location;
    }
}

/// <summary>
/// Sits in the notification area, holds Astrid's event stream and shows nudges that need a
/// notification of their own.
/// </summary>
sealed class TrayContext : ApplicationContext
{
    /// <summary>
    /// Values under this HKCU key start with the user's sign-in; the value name "Astrid" is the
    /// only one read or written here.
    /// </summary>
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly TimeSpan PresenceInterval = TimeSpan.FromSeconds(60);

    readonly TrayConfig _config;
    readonly ApiClient _api;
    /// <summary>
    /// A hidden control whose handle is created in the constructor, giving BeginInvoke a target on
    /// the UI thread for callbacks that arrive from pool or event threads.
    /// </summary>
    readonly Control _ui = new();
    readonly NotifyIcon _icon;
    readonly Icon _plainIcon;
    readonly Icon _dotIcon;
    readonly Icon _appIcon;
    readonly HotkeyWindow _hotkey = new();
    /// <summary>
    /// Opens the same named event that Main checked, so a later launch's Set lands on this handle.
    /// </summary>
    readonly EventWaitHandle _toggleSignal = new(false, EventResetMode.AutoReset, @"Local\Astrid.Tray.Toggle");
    readonly System.Windows.Forms.Timer _presenceTimer = new() { Interval = (int)PresenceInterval.TotalMilliseconds };
    readonly System.Windows.Forms.Timer _tooltipTimer = new() { Interval = (int)TimeSpan.FromMinutes(5).TotalMilliseconds };
    readonly ToolStripMenuItem _startWithWindows;
    readonly ToolStripMenuItem _watchDownloads;
    /// <summary>
    /// Nudge toasts by message id: ShowNudgeToast adds each one and OnToastActivatedAsync removes
    /// it when the toast is clicked.
    /// </summary>
    readonly Dictionary<long, ToastNotification> _toasts = [];
    /// <summary>
    /// Each menu item paired with its English source text, so Retranslate can look the text up
    /// again when the language changes.
    /// </summary>
    readonly List<(ToolStripItem Item, string English)> _menuTexts = [];
    readonly EventStream _events;
    readonly UploadQueue _uploads;
    readonly FolderWatcher _folders;
    /// <summary>
    /// Keys such as "filed:42" or "sent:42"; since HashSet.Add returns false on a repeat, each
    /// document gets at most one toast of each kind while the process runs.
    /// </summary>
    readonly HashSet<string> _documentToasts = [];

    (long Id, bool IsOwner)? _me;
    PopupForm? _popup;
    /// <summary>
    /// Handed to the first PopupForm only, then cleared.
    /// </summary>
    bool _offerLock;
    bool _locked;
    /// <summary>
    /// Null while the server accepts this laptop; Locked or SignedOut once it refuses.
    /// </summary>
    Refusal? _refused;
    /// <summary>
    /// Guards OpenSettings against reentry, for example a sign-in toast clicked while the setup
    /// dialog is already open.
    /// </summary>
    bool _signingIn;
    string _summary = "";
    bool _unread;

    public TrayContext(TrayConfig config, bool offerLock)
    {
        _config = config;
        _offerLock = offerLock;
        _api = new ApiClient(config);
        // The handle must exist before any BeginInvoke below; the Refused handler also checks it,
        // because a refusal can arrive after shutdown has disposed the control.
        _ui.CreateControl();
        _api.Refused += refusal => { if (_ui.IsHandleCreated && !_ui.IsDisposed) _ui.BeginInvoke(() => OnRefused(refusal)); };

        // Both icons are drawn from this bitmap, and it is disposed once they exist.
        using var plain = LoadTrayImage();
        _plainIcon = MakeIcon(plain, false);
        _dotIcon = MakeIcon(plain, true);
        // Falls back to the plain tray icon when no associated icon can be read.
        _appIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!) ?? _plainIcon;

        _startWithWindows = Item("Start with Windows", (_, _) => ToggleStartWithWindows());
        _startWithWindows.Checked = IsStartWithWindows();

        // Dropped files go through a queue that uploads them.
        _uploads = new UploadQueue(_api);
        _uploads.Uploaded += (name, outcome) => _ui.BeginInvoke(() => OnUploaded(name, outcome));
        // The watcher feeds the same queue that manual imports use, starting from the saved folder
        // settings.
        _folders = new FolderWatcher(_uploads, FolderSettings.Load());

        _watchDownloads = Item("Watch Downloads for documents", (_, _) => ToggleWatchDownloads());
        _watchDownloads.Checked = _folders.Settings.WatchDownloads;

        var documents = Item("Documents", null);
        documents.DropDownItems.AddRange(
        [
            Item("Open drop folder", (_, _) => OpenFolder(_folders.Settings.DropFolder)),
            Item("Choose drop folder…", (_, _) => ChooseDropFolder()),
            _watchDownloads,
            new ToolStripSeparator(),
            Item("Import a folder…", (_, _) => ImportFolder()),
        ]);

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(
        [
            Item("Open chat", (_, _) => ShowPopup(focusChat: true), item =>
            {
                item.ShortcutKeyDisplayString = _hotkey.Name;
                item.Font = new Font(menu.Font, FontStyle.Bold);
            }),
            Item("Open in browser", (_, _) => OpenInBrowser()),
            new ToolStripSeparator(),
            documents,
            _startWithWindows,
            Item("Settings…", (_, _) => OpenSettings()),
            Item("Quit Astrid", (_, _) => ExitThread()),
        ]);

        _icon = new NotifyIcon
        {
            // The unread dot is a second icon rather than a runtime overlay.
            Icon = _plainIcon,
            Text = "Astrid",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // Only a left click toggles the popup; a right click opens the ContextMenuStrip on its
        // own.
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) TogglePopup();
        };

        // The hotkey and a second launch both toggle the popup with the chat focused; the wait
        // below never times out (-1) and re-arms after each signal (false), and it runs on a pool
        // thread, hence BeginInvoke.
        _hotkey.Pressed += () => TogglePopup(focusChat: true);

        // A second Astrid launch signals this event instead of exiting, and the chat opens.
        ThreadPool.RegisterWaitForSingleObject(_toggleSignal,
            (_, _) => _ui.BeginInvoke(() => TogglePopup(focusChat: true)), null, -1, false);

        Log.Info(_hotkey.Registered ? $"Hotkey {_hotkey.Name} registered"
                                    : "No hotkey: Ctrl+Alt+Space, Ctrl+Alt+A and Ctrl+Shift+Space are all taken");

        // Toast activations arrive off the UI thread; the argument string is parsed by
        // OnToastActivatedAsync.
        ToastNotificationManagerCompat.OnActivated += e => _ui.BeginInvoke(() => { _ = OnToastActivatedAsync(e.Argument); });
        Toasts.Register();

        // A lock or disconnect sets _locked, and any other reason (unlock, reconnect, logon)
        // clears it; presence is reported at once instead of waiting up to 60 seconds for the
        // timer.
        SystemEvents.SessionSwitch += (_, e) =>
        {
            _locked = e.Reason is SessionSwitchReason.ConsoleDisconnect
                               or SessionSwitchReason.RemoteDisconnect
                               or SessionSwitchReason.SessionLock;
            _ui.BeginInvoke(() => { _ = ReportPresenceAsync(); });
        };

        // WinForms timers tick on the UI thread, so these handlers may touch the icon directly.
        _presenceTimer.Tick += async (_, _) => await ReportPresenceAsync();
        _presenceTimer.Start();
        _tooltipTimer.Tick += async (_, _) => await RefreshTooltipAsync();
        _tooltipTimer.Start();

        _events = new EventStream(_api, _ui);
        _events.Received += OnEvent;
        // On each connect: clear any refusal, fetch identity and language, then presence, unread
        // state and tooltip. Safe keeps a network failure in one step from skipping the rest, and
        // the language is adopted before the tooltip is rebuilt.
        _events.ConnectionChanged += async connected =>
        {
            if (!connected) return;
            Welcomed();
            await Safe(async () => _me = await _api.WhoAmIAsync());
            await Safe(async () => Strings.Adopt(await _api.LanguageAsync()));
            await ReportPresenceAsync();
            await RefreshUnreadAsync();
            await RefreshTooltipAsync();
        };

        Strings.Changed += () => _ui.BeginInvoke(Retranslate);

        // The stream and watcher start only after every handler above is attached.
        Start();
        Log.Info($"Started, server {config.ServerUrl}");

        // Queued so that the popup opens once Application.Run is pumping messages.
        if (offerLock) _ui.BeginInvoke(() => ShowPopup(focusChat: false));
    }

    void Start()
    {
        _events.Start();
        _folders.Start();
    }

    /// <summary>
    /// A repeated refusal of the same kind is ignored. A Locked refusal reconnects the stream, and
    /// if the popup is open it switches to its lock view and no toast is shown; a SignedOut refusal
    /// does neither.
    /// </summary>
    void OnRefused(Refusal refusal)
    {
        if (_refused == refusal) return;
        _refused = refusal;
        Log.Info(refusal == Refusal.Locked ? "Locked: Windows Hello is needed" : "Signed out by the server");
        UpdateTooltip();

        // A sign-out does not reconnect the stream; Sign in restarts instead.
        if (refusal == Refusal.Locked)
        {
            _events.Reconnect();
            if (_popup?.Visible == true)
            {
                _popup.ShowLock();
                return;
            }
        }

        var (title, body, button, action) = refusal == Refusal.Locked
            ? (Strings.T("Astrid is locked"),
               Strings.T("Unlock it with Windows Hello to get your nudges here. Until then they go to your phone."),
               Strings.T("Unlock"), "unlock")
            : (Strings.T("Astrid is signed out on this laptop"),
               Strings.T("Sign in again with your email to get your nudges here."),
               Strings.T("Sign in"), "sign-in");

        // The body and the button both carry the action; OnToastActivatedAsync sends "sign-in" to
        // settings, while "unlock" has no messageId and so opens the popup, which shows its lock
        // view.
        Toasts.Show(new ToastContentBuilder()
            .AddArgument("action", action)
            .AddText(title)
            .AddText(body)
            .AddButton(new ToastButton().SetContent(button).AddArgument("action", action)),
            // Only one exists at a time, and it is removed on the way back in.
            t => { t.Tag = "sign-in"; t.Group = "sign-in"; t.ExpirationTime = DateTimeOffset.Now.AddHours(12); });
    }

    void Welcomed()
    {
        // Does nothing unless a refusal is pending, so a reconnect that follows a normal drop logs
        // nothing.
        if (_refused is null) return;
        _refused = null;
        Log.Info("Signed in and unlocked again");
        Toasts.Remove("sign-in", "sign-in");
        UpdateTooltip();
    }

    /// <summary>
    /// Messages raised by the popup's AppSaid event.
    /// </summary>
    void OnAppSaid(string message)
    {
        switch (message)
        {
            // "unlocked" counts only after a refusal; the stream is then reconnected and presence
            // reported straight away.
            case "unlocked" when _refused is not null:
                Welcomed(); _events.Reconnect(); _ = ReportPresenceAsync();
                break;
            case "signed-out":
                _refused = Refusal.SignedOut;
                UpdateTooltip();
                _popup?.Hide();
                // Queued rather than called directly, so the modal setup dialog opens after the
                // current handler returns.
                _ui.BeginInvoke(OpenSettings);
                break;
        }
    }

    /// <summary>
    /// Registers every item for Retranslate; setUp runs before registration so it can adjust the
    /// item.
    /// </summary>
    ToolStripMenuItem Item(string english, EventHandler? onClick = null, Action<ToolStripMenuItem>? setUp = null)
    {
        var item = new ToolStripMenuItem(Strings.T(english), null, onClick);
        setUp?.Invoke(item);
        _menuTexts.Add((item, english));
        return item;
    }

    /// <summary>Rather than removing and re-adding the items - which would mean
    /// re-subscribing their click handlers - only the text is rebuilt.</summary>
    void Retranslate()
    {
        foreach (var (item, english) in _menuTexts) item.Text = Strings.T(english);
        UpdateTooltip();
    }

    /// <summary>
    /// Errors are caught here because an exception escaping an async void handler would be rethrown
    /// on the UI thread; a missing JSON property (KeyNotFoundException) is logged the same way.
    /// </summary>
    async void OnEvent(string name, JsonElement data)
    {
        try
        {
            switch (name)
            {
                case "nudge":
                    SetUnread(true);
                    // Every nudge sets the dot, but a toast appears only when the server's "toast"
                    // flag is true.
                    if (data.GetProperty("toast").GetBoolean()) ShowNudgeToast(data);
                    break;
                case "seen":
                    // Ask again rather than trusting a count held from earlier.
                    await RefreshUnreadAsync();
                    break;
                case "document":
                    ShowDocumentToast(data);
                    break;
                case "message":
                    await RefreshTooltipAsync();
                    break;
            }
        }
        catch (Exception ex) { Log.Info($"Handling {name} failed: {ex.Message}"); }
    }

    /// <summary>Title and text in full and up to five buttons for the quick replies.</summary>
    void ShowNudgeToast(JsonElement nudge)
    {
        // A click on the body carries action=open and the message id; each button carries
        // action=reply and the reply's index, and is activated in the background.
        long messageId = nudge.GetProperty("messageId").GetInt64();

        var toast = new ToastContentBuilder()
            .AddArgument("action", "open")
            .AddArgument("messageId", messageId.ToString())
            .AddText(nudge.GetProperty("title").GetString())
            .AddText(nudge.GetProperty("text").GetString());

        // Windows allows five buttons.
        var replies = nudge.GetProperty("quickReplies");
        // Replies past the fifth are dropped.
        foreach (var reply in replies.EnumerateArray().Take(5))
        {
            toast.AddButton(new ToastButton()
                .SetContent(reply.GetProperty("label").GetString())
                .AddArgument("action", "reply")
                .AddArgument("messageId", messageId.ToString())
                .AddArgument("index", reply.GetProperty("index").GetInt32())
                .SetBackgroundActivation());
        }

        Toasts.Show(toast, t =>
        {
            // The tag ties the toast to one message, so a later toast for the same message
            // replaces it.
            t.Tag = $"m{messageId}";
            t.Group = "nudges";
            t.ExpirationTime = DateTimeOffset.Now.AddHours(12);
            t.Dismissed += (_, args) =>
            {
                // Only a swipe by the user marks the message seen; a timeout or a dismissal by the
                // app leaves it unread.
                if (args.Reason == ToastDismissalReason.UserCanceled) _ui.BeginInvoke(() => MarkSeenAsync(messageId));
            };
            _toasts[messageId] = t;
        });
        Log.Info($"Toast shown for message {messageId}");
    }

    /// <summary>Archived documents are passed over; otherwise the toast says where a document
    /// went or that it was sent to the accountant.</summary>
    void ShowDocumentToast(JsonElement doc)
    {
        if (doc.GetProperty("mode").GetString() == "archive") return;

        // Documents filed for another account are not shown. Documents without an importer
        // are shown to the owner.
        long? importedBy = doc.TryGetProperty("importedByUserId", out var by) && by.ValueKind == JsonValueKind.Number
            ? by.GetInt64() : null;
        if (_me is not { } self || (importedBy ?? (self.IsOwner ? self.Id : -1)) != self.Id) return;

        long id = doc.GetProperty("id").GetInt64();
        string status = doc.GetProperty("status").GetString()!;
        string source = doc.GetProperty("source").GetString()!;
        // Falls back to the original file name, then to a generic label.
        string name = doc.GetProperty("title").GetString() ?? doc.GetProperty("originalName").GetString() ?? Strings.T("A document");

        string? title = null, body = null;
        // Checked in order: sent to the accountant, then filed or needing review (not from chat or
        // phone), then ignored drops. When a branch's key was already used, Add returns false and
        // the next branch is tried, so a document already toasted as sent can still get one filed
        // toast.
        if (doc.GetProperty("accountantStatus").GetString() == "sent" && _documentToasts.Add($"sent:{id}"))
        {
            title = Strings.T("Sent to your accountant: {0}", name);
            body = doc.GetProperty("fileName").GetString();
        }
        else if ((status == "filed" || status == "needs_review") && source is not ("chat" or "phone") && _documentToasts.Add($"filed:{id}"))
        {
            string? folder = doc.GetProperty("folder").GetString();
            title = status == "filed" ? Strings.T("Filed in {0}", folder ?? "") : Strings.T("Filed, but Astrid wasn't sure where");
            body = name;
        }
        else if (status == "ignored" && source == "drop" && _documentToasts.Add($"ignored:{id}"))
        {
            title = Strings.T("Not filed: {0}", name);
            body = doc.GetProperty("error").GetString();
        }
        // No branch matched, or every key was already used, so no toast is shown.
        if (title is null) return;

        var toast = new ToastContentBuilder().AddText(title).AddText(body);

        // A mail copy opens in the web app.
        if (doc.GetProperty("isMailCopy").GetBoolean() || doc.GetProperty("fileName").GetString() is { } f && f.EndsWith(".eml", StringComparison.OrdinalIgnoreCase))
        {
            string url = _config.ServerUrl.TrimEnd('/') + $"/app/?mail={id}";
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                toast.SetProtocolActivation(uri);
                toast.AddButton(new ToastButton().SetContent(Strings.T("Open")).SetProtocolActivation(uri));
            }
        }
        else if (doc.GetProperty("webUrl").GetString() is { Length: > 0 } url
                 && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            toast.SetProtocolActivation(uri);
            toast.AddButton(new ToastButton().SetContent(Strings.T("Open")).SetProtocolActivation(uri));
        }

        // Shares the documents group with upload and import toasts.
        Toasts.Show(toast, t =>
        {
            // One per document: a later toast for the same document replaces the earlier one.
            t.Tag = $"d{id}";
            t.Group = "documents";
            t.ExpirationTime = DateTimeOffset.Now.AddHours(12);
        });
    }

    /// <summary>Shown only when the server refuses. Accepted files get nothing.</summary>
    void OnUploaded(string name, UploadOutcome outcome)
    {
        // An accepted upload ends here; only the server's error text is shown.
        if (outcome.Accepted) return;
        Toasts.Show(new ToastContentBuilder().AddText(Strings.T("Astrid couldn't take {0}", name)).AddText(outcome.Error),
            t => { t.Group = "documents"; t.ExpirationTime = DateTimeOffset.Now.AddHours(12); });
    }

    void ToggleWatchDownloads()
    {
        // The settings are a record: Apply gets a modified copy, and the checkbox is then read
        // back from what the watcher holds.
        _folders.Apply(_folders.Settings with { WatchDownloads = !_folders.Settings.WatchDownloads });
        _watchDownloads.Checked = _folders.Settings.WatchDownloads;
    }

    void ChooseDropFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Strings.T("Files you put in this folder go to Astrid, which files them in SharePoint."),
            SelectedPath = _folders.Settings.DropFolder,
            ShowNewFolderButton = true,
        };
        // An empty selection is ignored.
        if (dialog.ShowDialog() == DialogResult.OK && dialog.SelectedPath.Length > 0)
            _folders.Apply(_folders.Settings with { DropFolder = dialog.SelectedPath });
    }

    /// <summary>Everything under the chosen folder is queued for upload once. The files stay
    /// where they are.</summary>
    void ImportFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Strings.T("Astrid goes through this folder and its subfolders once and files the PDFs, photos, Word and Excel files in SharePoint. The files stay where they are."),
            ShowNewFolderButton = false,
        };
        if (dialog.ShowDialog() != DialogResult.OK || dialog.SelectedPath.Length == 0) return;

        // Queue returns how many files were queued and how many were skipped.
        var (files, skipped) = FolderImport.Queue(_uploads, dialog.SelectedPath);
        string detail = skipped > 0 ? Strings.T("{0} other files (Word, Excel…) are left out. Astrid says in the chat when it's done.", skipped) : Strings.T("Astrid says in the chat when it's done.");
        Toasts.Show(new ToastContentBuilder().AddText(Strings.T("Importing {0} files from {1}", files, Path.GetFileName(dialog.SelectedPath))).AddText(detail),
            t => { t.Group = "documents"; t.ExpirationTime = DateTimeOffset.Now.AddHours(1); });
    }

    static void OpenFolder(string folder)
    {
        // Creating the folder first lets Explorer open a drop folder that does not exist yet; this
        // has no effect if it already exists.
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>Handles a click on a toast or one of its buttons: a quick reply goes to the
    /// server, anything else marks the message seen and opens the chat.</summary>
    async Task OnToastActivatedAsync(string? argument)
    {
        // Sign-in goes to settings. Anything without a parsable messageId, such as "unlock" or an
        // import toast, just opens the popup.
        var args = ToastArguments.Parse(argument);
        if (args.TryGetValue("action", out var action) && action == "sign-in")
        {
            OpenSettings();
            return;
        }
        if (!args.TryGetValue("messageId", out var text) || !long.TryParse(text, out var messageId))
        {
            ShowPopup(focusChat: false);
            return;
        }

        _toasts.Remove(messageId);

        // Outcomes of a reply: "pvt" opens that view for the given minutes (3 when none is given);
        // an unhandled reply with text sends it through the chat; an ack shows a one-minute toast.
        // A null result only logs "failed".
        if (action == "reply"
            && args.TryGetValue("index", out var idx) && int.TryParse(idx, out var index))
        {
            var result = await _api.ReplyAsync(messageId, index);
            Log.Info($"Quick reply {index} on message {messageId}: {(result?.Handled == true ? "handled" : result?.Send ?? "failed")}");

            if (result?.Open == "pvt")
            {
                ShowPopup(focusChat: false);
                _popup!.OpenPvt(result.Minutes ?? 3);
            }
            else if (result is not null && !result.Handled && result.Send is not null)
            {
                ShowPopup(focusChat: false);
                _popup!.SendChat(result.Send);
            }
            else if (result?.Ack is { } ack)
            {
                Toasts.Show(new ToastContentBuilder().AddText(ack),
                    t => { t.Tag = "ack"; t.Group = "acks"; t.ExpirationTime = DateTimeOffset.Now.AddMinutes(1); });
            }

            await RefreshUnreadAsync();
            await RefreshTooltipAsync();
            return;
        }

        // A plain click on the body marks that message seen before the chat opens.
        await MarkSeenAsync(messageId);
        ShowPopup(focusChat: true);
    }

    void TogglePopup(bool focusChat = false)
    {
        // Hiding keeps the form, so the next show reuses it.
        if (_popup is { Visible: true }) _popup.Hide();
        else ShowPopup(focusChat);
    }

    void ShowPopup(bool focusChat)
    {
        // A signed-out user gets the setup dialog instead of the popup.
        if (_refused == Refusal.SignedOut)
        {
            // Nothing to show until there is an account again.
            OpenSettings();
            return;
        }

        // The popup is created once and reused; only this first instance receives the offer-lock
        // flag.
        if (_popup is null)
        {
            _popup = new PopupForm(_config, _appIcon, _offerLock);
            _popup.AppSaid += OnAppSaid;
            _offerLock = false;
        }
        _popup.ShowNearTray();
        if (_refused == Refusal.Locked) _popup.ShowLock();
        else if (focusChat) _popup.FocusChat();
        // Not awaited, so the popup appears without waiting for the server.
        _ = MarkAllSeenAsync();
    }

    async Task MarkSeenAsync(long messageId)
    {
        await Safe(() => _api.MarkSeenAsync(messageId, "toast"));
        await RefreshUnreadAsync();
    }

    /// <summary>The chat reads the whole backlog the moment it opens, so nothing there is waiting.</summary>
    async Task MarkAllSeenAsync()
    {
        await Safe(() => _api.MarkSeenAsync(long.MaxValue, "popup"));
        // Runs even when the call fails, because Safe swallows network errors.
        SetUnread(false);
    }

    async Task RefreshUnreadAsync()
    {
        // On a network failure or a timeout the dot keeps its current state.
        try { SetUnread(await _api.UnseenCountAsync() > 0); }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
    }

    void SetUnread(bool unread)
    {
        _unread = unread;
        _icon.Icon = unread ? _dotIcon : _plainIcon;
        UpdateTooltip();
    }

    async Task RefreshTooltipAsync()
    {
        // A null summary leaves the tooltip as just "Astrid".
        try { _summary = await _api.TodaySummaryAsync() ?? ""; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException)
        {
            // Deliberately specific: other errors are not reported as an unreachable server.
            _summary = Strings.T("can't reach the server");
        }
        UpdateTooltip();
    }

    void UpdateTooltip()
    {
        string detail = _refused switch
        {
            Refusal.Locked => Strings.T("locked: click to unlock"),
            Refusal.SignedOut => Strings.T("signed out: click to sign in"),
            _ => _summary,
        };

        // Example: "Astrid · 2 replies waiting" plus "\nNew message" when unread. A text of 70
        // characters is cut to its first 63.
        var text = "Astrid" + (detail.Length > 0 ? $" · {detail}" : "")
                 + (_unread ? "\n" + Strings.T("New message") : "");
        // .NET Framework's NotifyIcon refuses more than 63 characters (newer .NET takes 127).
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>
    /// Idle seconds are truncated to whole seconds; a failed GetLastInputInfo reports 0.
    /// </summary>
    Task ReportPresenceAsync() => Safe(() => _api.ReportPresenceAsync((int)Native.IdleSeconds(), _locked));

    void OpenInBrowser() =>
        Process.Start(new ProcessStartInfo(_config.ServerUrl.TrimEnd('/') + "/app/") { UseShellExecute = true });

    void OpenSettings()
    {
        if (_signingIn) return;
        _signingIn = true;
        try
        {
            using var setup = new SetupForm(_config, _appIcon);
            // Cancelling changes nothing, and the finally still clears the guard.
            if (setup.ShowDialog() != DialogResult.OK) return;

            // Start a fresh process from the new configuration instead of reconnecting in place.
            var restart = new ProcessStartInfo(Environment.ProcessPath!);
            // --restart gets past Main's instance check while this process still holds the event.
            restart.ArgumentList.Add("--restart");
            if (setup.SignedInWithCode) restart.ArgumentList.Add("--offer-lock");
            Process.Start(restart);
            // Triggers ExitThreadCore, which tears down this instance after the new one has been
            // started.
            ExitThread();
        }
        finally { _signingIn = false; }
    }

    static bool IsStartWithWindows()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only a string value counts as enabled.
        return key?.GetValue("Astrid") is string;
    }

    void ToggleStartWithWindows()
    {
        // CreateSubKey opens the key writable and creates it when absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // DeleteValue with false does not throw if the value is already gone; the path is quoted
        // so that spaces in it survive.
        if (IsStartWithWindows()) key.DeleteValue("Astrid", false);
        else key.SetValue("Astrid", $"\"{Environment.ProcessPath}\"");
        _startWithWindows.Checked = IsStartWithWindows();
    }

    static async Task Safe(Func<Task> call)
    {
        // HttpClient reports a timeout as TaskCanceledException, so timeouts are logged here too;
        // any other exception propagates to the caller.
        try { await call(); } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { Log.Info($"Server call failed: {ex.Message}"); }
    }

    /// <summary>A copy, since a bitmap read from a stream needs that stream open for as long as it is drawn.</summary>
    static Bitmap LoadTrayImage()
    {
        // The resource name must match the embedded file exactly; a null stream would fail on the
        // Bitmap constructor.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("tray.png")!;
        using var image = new Bitmap(stream);
        return new Bitmap(image);
    }

    /// <summary>Sized to the tray's small-icon size, which already accounts for display scaling.</summary>
    static Icon MakeIcon(Bitmap source, bool dot)
    {
        // Example at 16 px: the ring has diameter 8 at (8, 0), and the stroke of 1.28 puts the
        // coloured disc at (9.28, 1.28) with diameter 5.44, a white-edged dot in the top-right
        // quarter.
        int size = SystemInformation.SmallIconSize.Width;
        using var canvas = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(canvas))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.DrawImage(source, 0, 0, size, size);

            if (dot)
            {
                float d = size * 0.5f;
                float stroke = size * 0.08f;
                g.FillEllipse(Brushes.White, size - d, 0, d, d);
                using var ember = new SolidBrush(Color.FromArgb(0xF5, 0x9E, 0x0B));
                g.FillEllipse(ember, size - d + stroke, stroke, d - 2 * stroke, d - 2 * stroke);
            }
        }

        // GetHicon allocates an unmanaged icon; Icon.FromHandle does not own it, so a clone is
        // returned and the handle is destroyed either way.
        var handle = canvas.GetHicon();
        try { return (Icon)Icon.FromHandle(handle).Clone(); }
        finally { Native.DestroyIcon(handle); }
    }

    protected override void ExitThreadCore()
    {
        // Hiding first removes the icon from the tray at once. The stream is disposed before the
        // API client it uses, and the watcher before the queue it feeds.
        _icon.Visible = false;
        _events.Dispose();
        _hotkey.Dispose();
        _toggleSignal.Dispose();
        _presenceTimer.Dispose();
        _tooltipTimer.Dispose();
        _popup?.Dispose();
        _folders.Dispose();
        _uploads.Dispose();
        _api.Dispose();
        _icon.Dispose();
        Toasts.Clear();
        base.ExitThreadCore();
    }
}

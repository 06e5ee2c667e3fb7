/*
 * Checks the jobs of a running tray: each test builds a Tray, which starts a TrayContext on the
 * shared UI thread against its own FakeAstrid. The test pushes server events with Send or Drop and
 * clicks menu items, toasts and reflected private members. It then asserts on the open ToastWindow
 * forms, the popup page's text, the tooltip and the requests FakeAstrid recorded. Any handler a
 * test passes is tried first, and paths it leaves at null fall back to Tray's defaults for api/me,
 * api/today and unseen nudges. Because the UI thread and the Strings language are shared, state
 * that one test changes is put back before it ends.
 */
using System.Reflection;
using Windows.UI.Notifications;

namespace Astrid.Tray.Tests;

/// <summary>The jobs that run through TrayContext once it has started.</summary>
public class TrayTests
{
    /// <summary>
    /// Takes a snapshot on the UI thread, so later asserts see a fixed array in the order the forms
    /// were opened.
    /// </summary>
    internal static ToastWindow[] Toasts() => Ui.Run(() => Application.OpenForms.OfType<ToastWindow>().ToArray());

    /// <summary>
    /// Throws when no open toast starts with that title.
    /// </summary>
    static ToastWindow Toast(string title) => Toasts().First(t => Text(t).StartsWith(title));

    /// <summary>A toast's texts, then its buttons' (the close box last), one a line.</summary>
    internal static string Text(Form toast) => Ui.Run(() => string.Join("\n", Ui.All(toast).Select(c => c.Text)));

    static void Press(Form toast, string button) => Ui.Run(() => Ui.Find<Button>(toast, button)!.PerformClick());

    /// <summary>
    /// Raises the protected OnClick of the toast's first visible label, as a click on the toast
    /// body would.
    /// </summary>
    static void ClickBody(Form toast) => Ui.Run(() =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Ui.Find<Label>(toast), [EventArgs.Empty]));

    /// <summary>
    /// Builds six quick replies, R0 to R5 at indexes 0 to 5; a shown toast keeps only five of them,
    /// so R5 never appears.
    /// </summary>
    static string Nudge(int id, bool toast = true) =>
        $"{{\"messageId\":{id},\"title\":\"Nudge {id}\",\"text\":\"Water?\",\"toast\":{(toast ? "true" : "false")},\"quickReplies\":["
        + string.Join(",", Enumerable.Range(0, 6).Select(i => $"{{\"index\":{i},\"label\":\"R{i}\"}}")) + "]}";
    /// <summary>The global hotkey and Quit: WM_HOTKEY to the hotkey's window toggles the chat; Quit ends it all.</summary>
    [Fact]
    public void HotkeyTogglesTheChatAndQuitEndsTheTray()
    {
        using var tray = new Tray();
        var hotkey = tray.Field<HotkeyWindow>("_hotkey");
        // 0x0312 is WM_HOTKEY; the message goes straight to the window's WndProc with id 1, so no
        // keyboard or window manager is needed.
        void Press() => Ui.Run(() => typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(hotkey, [Message.Create(hotkey.Handle, 0x0312, (IntPtr)1, IntPtr.Zero)]));

        Press();
        Ui.Until(() => Ui.Open<PopupForm>() is { Visible: true } popup && Ui.Page(popup).EndsWith("{\"action\":\"focus-chat\"}\n"));
        Press();
        Ui.Until(() => Ui.Open<PopupForm>() is { Visible: false });

        // A toast is left open on purpose, so the test also checks that Quit closes toasts.
        tray.Astrid.Send("nudge", Nudge(1));
        Ui.Until(() => Toasts().Length == 1);
        tray.Click("Quit Astrid");
        Assert.True(Ui.Run(() => hotkey.IsDisposed && Ui.Open<PopupForm>() is null && !tray.Field<NotifyIcon>("_icon").Visible));
        Assert.Empty(Toasts());
    }

    /// <summary>Live events: after a drop it tries again after 2 s, then 4 s; Reconnect() goes at once.</summary>
    [Fact]
    public void EventsReconnectAfterAWaitThatGrowsAndAtOnceOnReconnect()
    {
        using var tray = new Tray();
        var refuse = tray.Astrid.Answer;
        // Wraps the current handler so that only api/events is refused, with 503, and every other
        // path is answered as before.
        tray.Astrid.Answer = (method, path) => path.StartsWith("api/events") ? (503, "{}") : refuse(method, path);
        var start = DateTime.UtcNow;
        tray.Astrid.Drop();
        int Tries() => tray.Astrid.Requests.Count(r => r.Path.StartsWith("api/events"));
        // Three tries are the first connection and two retries, 2 s and then 4 s apart, about 6 s
        // after the drop, which is why the range is 5.5 to 9 s.
        Ui.Until(() => Tries() == 3);
        Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 5.5, 9);

        tray.Astrid.Answer = refuse;
        start = DateTime.UtcNow;
        tray.Field<EventStream>("_events").Reconnect();
        // Drop emptied the stream list, so a count of 1 means a new stream opened after Reconnect.
        Ui.Until(() => tray.Astrid.Streams == 1);
        Assert.True((DateTime.UtcNow - start).TotalSeconds < 2);
    }

    /// <summary>Nudges, quick replies and the tooltip: a nudge sets the dot and the tooltip's line and shows a toast
    /// with five of its replies; each reply's outcome, a click on the body and a dismissal.</summary>
    [Fact]
    public void NudgesShowToastsWhoseRepliesAndClicksReachTheServer()
    {
        // Each reply exercises a different outcome: an ack (1), text to send in chat (2), a page
        // action (3) and a failure (4). A non-empty unseen list marks an unread message.
        using var tray = new Tray((method, path) => path switch
        {
            "api/messages/1/reply" => (200, "{\"handled\":true,\"ack\":\"Noted\"}"),
            "api/messages/2/reply" => (200, "{\"handled\":false,\"send\":\"Later\"}"),
            "api/messages/3/reply" => (200, "{\"handled\":true,\"open\":\"pvt\",\"minutes\":5}"),
            "api/messages/4/reply" => (404, "{}"),
            "api/nudges/unseen" => (200, "[{}]"),
            _ => null,
        });
        // A nudge with toast false only sets the dot icon and the tooltip's second line; api/today
        // falls through to Tray's default, 1250 of 2000 ml.
        tray.Astrid.Send("nudge", Nudge(9, toast: false));
        Ui.Until(() => tray.Tooltip == "Astrid · Water 1,250 / 2,000 ml\nNew message");
        Assert.Same(tray.Field<Icon>("_dotIcon"), Ui.Run(() => tray.Field<NotifyIcon>("_icon").Icon));
        Assert.Empty(Toasts());

        foreach (var id in new[] { 1, 2, 3, 4, 5, 6 }) tray.Astrid.Send("nudge", Nudge(id));
        Ui.Until(() => Toasts().Length == 6);
        // Holds the title and text, the five replies R0 to R4, and the close box last.
        Assert.Equal("Nudge 1\nWater?\nR0\nR1\nR2\nR3\nR4\n×", Text(Toast("Nudge 1")));

        Press(Toast("Nudge 1"), "R1");
        // An ack is shown as a toast of its own, and the body carries the index of the reply that
        // was pressed.
        Ui.Until(() => Toasts().Any(t => Text(t).StartsWith("Noted")));
        Assert.Contains("\"index\":1", tray.Astrid.Last("api/messages/1/reply").Body);
        Press(Toast("Nudge 2"), "R0");
        Ui.Until(() => Ui.Open<PopupForm>() is { } popup && Ui.Page(popup).EndsWith("{\"action\":\"send\",\"text\":\"Later\"}\n"));
        Press(Toast("Nudge 3"), "R0");
        Ui.Until(() => Ui.Page(Ui.Open<PopupForm>()!).EndsWith("{\"action\":\"pvt\",\"minutes\":5}\n"));
        // The 404 reply must close its toast without posting anything to the page, so the page
        // text is compared before and after.
        var pageBefore = Ui.Page(Ui.Open<PopupForm>()!);
        Press(Toast("Nudge 4"), "R0");
        Ui.Until(() => tray.Astrid.Saw("POST", "api/messages/4/reply") && !Toasts().Any(t => Text(t).StartsWith("Nudge 4")));
        Assert.Equal(pageBefore, Ui.Page(Ui.Open<PopupForm>()!));

        ClickBody(Toast("Nudge 5"));
        // A click on the body and the close box both post the same body, with how set to toast;
        // only the body is matched, not the path.
        Ui.Until(() => tray.Astrid.Requests.Any(r => r.Body == "{\"messageId\":5,\"how\":\"toast\"}"));
        Ui.Until(() => Ui.Page(Ui.Open<PopupForm>()!).EndsWith("{\"action\":\"focus-chat\"}\n"));
        Press(Toast("Nudge 6"), "×");
        Ui.Until(() => tray.Astrid.Requests.Any(r => r.Body == "{\"messageId\":6,\"how\":\"toast\"}"));
    }

    /// <summary>
    /// A filed drop by user 7, the id in Tray.Me, in the Taxes folder; each change replaces or adds
    /// a key, and the error text is present on every document.
    /// </summary>
    static string Doc(int id, params (string Key, object? Value)[] changes)
    {
        var doc = new Dictionary<string, object?>
        {
            ["id"] = id, ["mode"] = "file", ["importedByUserId"] = 7, ["status"] = "filed", ["source"] = "drop", ["title"] = $"Doc {id}",
            ["originalName"] = "d.pdf", ["fileName"] = "d.pdf", ["folder"] = "Taxes", ["accountantStatus"] = null, ["isMailCopy"] = false,
            ["webUrl"] = $"http://127.0.0.1:9/app/?doc={id}", ["error"] = "Seen before",
        };
        foreach (var (key, value) in changes) doc[key] = value;
        return System.Text.Json.JsonSerializer.Serialize(doc);
    }

    /// <summary>Document toasts: each kind once, with Open; archived, others' and chat documents passed over.</summary>
    [Fact]
    public void DocumentsShowEachToastOnce()
    {
        using var tray = new Tray();
        tray.Astrid.Send("document", Doc(1));
        Ui.Until(() => Toasts().Length == 1);
        Assert.Equal("Filed in Taxes\nDoc 1\nOpen\n×", Text(Toast("Filed in")));
        Press(Toast("Filed in"), "×");

        // The repeat of Doc 1 with nothing changed shows nothing again. Archive mode (4), another
        // user's import (5) and a chat source (6) show nothing either. That leaves four toasts:
        // review (2), ignored (3), Doc 1 again now that accountantStatus changed, and the mail
        // copy (7).
        tray.Astrid.Send("document", Doc(1));
        tray.Astrid.Send("document", Doc(2, ("status", "needs_review")));
        tray.Astrid.Send("document", Doc(3, ("status", "ignored")));
        tray.Astrid.Send("document", Doc(4, ("mode", "archive")));
        tray.Astrid.Send("document", Doc(5, ("importedByUserId", 8)));
        tray.Astrid.Send("document", Doc(6, ("source", "chat")));
        tray.Astrid.Send("document", Doc(1, ("accountantStatus", "sent")));
        tray.Astrid.Send("document", Doc(7, ("isMailCopy", true), ("folder", "Mail")));
        Ui.Until(() => Toasts().Length == 4);
        Assert.Equal(["Filed, but Astrid wasn't sure where\nDoc 2\nOpen\n×", "Not filed: Doc 3\nSeen before\nOpen\n×",
            "Sent to your accountant: Doc 1\nd.pdf\nOpen\n×", "Filed in Mail\nDoc 7\nOpen\n×"], Toasts().Select(Text));

        // A mail copy opens in the web app rather than at its webUrl.
        var content = (ToastNotification)typeof(ToastWindow).GetField("_toast", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Toast("Filed in Mail"))!;
        // The launch target is built from the server Url and the document id, not from the webUrl
        // on port 9.
        Assert.Contains($"launch=\"{tray.Astrid.Url}/app/?mail=7\"", content.Content.OuterXml);
    }

    /// <summary>Presence and the tooltip: presence in whole seconds on connect; the tooltip's water with and without
    /// a goal, cut to the 63 characters net48's NotifyIcon takes.</summary>
    [Fact]
    public void TooltipFollowsTheDayAndPresenceIsReported()
    {
        var today = "{\"waterMl\":500,\"waterGoalMl\":null}";
        // The handler reads the captured variable on each request, so changing today later changes
        // the next api/today answer.
        using var tray = new Tray((_, path) => path == "api/today" ? (200, today) : null);
        // Presence was posted on connect, before the constructor's wait for api/today ended.
        Assert.Matches("^\\{\"idleSeconds\":\\d+,\"locked\":false\\}$", tray.Astrid.Last("api/desktop/presence").Body);
        Ui.Until(() => tray.Tooltip == "Astrid · Water 500 ml");

        // 1e100 ml formatted with thousands separators runs far past the limit, so the tooltip is
        // cut to exactly 63 characters.
        today = "{\"waterMl\":1e100,\"waterGoalMl\":2000}";
        tray.Astrid.Send("message", "{}");
        Ui.Until(() => tray.Tooltip.StartsWith("Astrid · Water 10,000,"));
        Assert.Equal(63, tray.Tooltip.Length);
    }

    /// <summary>Refusals and the chat popup: a locked refusal and a signed-out one told apart; the page's "unlocked"
    /// and the toast's Sign in.</summary>
    [Fact]
    public void RefusalsAreToldApartAndCleared()
    {
        string? refusal = null;
        // While refusal is set, only api/today and api/events are refused, with 401 and that error
        // name.
        using var tray = new Tray((_, path) => refusal is not null && (path == "api/today" || path.StartsWith("api/events")) ? (401, $"{{\"error\":\"{refusal}\"}}") : null);
        refusal = "locked";
        tray.Astrid.Send("message", "{}");
        Ui.Until(() => tray.Tooltip == "Astrid · locked: click to unlock" && Toasts().Length == 1);
        Assert.Equal("Astrid is locked\nUnlock it with Windows Hello to get your nudges here. Until then they go to your phone.\nUnlock\n×", Text(Toasts()[0]));

        tray.Click("Open chat");
        var popup = Ui.Open<PopupForm>()!;
        // Opening the chat while locked asks the page to lock.
        Ui.Until(() => Ui.Page(popup).EndsWith("{\"action\":\"lock\"}\n"));
        refusal = null;
        Ui.PageSays(popup, "unlocked");
        // Clearing the refusal before the page says "unlocked" lets the refetch succeed, which
        // restores the water tooltip and removes the lock toast.
        Ui.Until(() => tray.Tooltip == "Astrid · Water 1,250 / 2,000 ml" && Toasts().Length == 0);

        refusal = "signed-out";
        tray.Astrid.Send("message", "{}");
        Ui.Until(() => tray.Tooltip == "Astrid · signed out: click to sign in" && Toasts().Length == 1);
        Press(Toasts()[0], "Sign in");
        Ui.Until(() => Ui.Open<SetupForm>() is { Visible: true });
        // Closes the settings form so that Ui.Open<SetupForm> in a later test finds no stale one.
        Ui.Run(Ui.Open<SetupForm>()!.Close);
    }

    /// <summary>Language and Start with Windows: the language api/me names retranslates the menu and tooltip; Start
    /// with Windows sets and removes the Run key's value.</summary>
    [Fact]
    public void MenuFollowsTheLanguageAndStartsWithWindows()
    {
        // Tray.Me's only "null" is its language, so the replacement sets the language to "da".
        using var tray = new Tray((_, path) => path == "api/me" ? (200, Tray.Me.Replace("null", "\"da\"")) : null);
        try
        {
            Ui.Until(() => tray.Tooltip == "Astrid · Vand 1,250 / 2,000 ml");
            Assert.Contains("Åbn chat", Ui.Run(() => Tray.Items(tray.Field<NotifyIcon>("_icon").ContextMenuStrip.Items).Select(i => i.Text).ToList()));
        }
        finally { Strings.Adopt("en"); }

        // Null when the Run key or its Astrid value is missing.
        object? Run() => Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")?.GetValue("Astrid");
        // Mono writes the registry out a moment later.
        tray.Click("Start with Windows");
        // The value written is the assembly path in quotes; clicking again removes it.
        Ui.Until(() => Run() as string == $"\"{typeof(Program).Assembly.Location}\"");
        tray.Click("Start with Windows");
        Ui.Until(() => Run() is null);
    }
}

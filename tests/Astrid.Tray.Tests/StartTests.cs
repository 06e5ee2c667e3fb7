/*
 * Drives a real first launch end to end: Program.Main runs on the shared UI thread against a
 * FakeAstrid and with no saved tray.json. The test goes through the code sign-in in SetupForm and
 * checks what reaches the server and what gets saved. It then makes the running tray answer a
 * second launch and a signed-out page, and ends with the token route in Settings. That route makes
 * the first Main return, and the test finds and kills the process it restarted.
 */
using System.Reflection;

namespace Astrid.Tray.Tests;

/// <summary>The start, the sign-in by code and by token, and Settings' restart.</summary>
public class StartTests
{
    /// <summary>
    /// Counts every TextBox under the form, hidden ones too, in depth-first order, so index 2 (the
    /// code box) and index 3 (the token box) exist before they are shown.
    /// </summary>
    static TextBox Box(Form form, int index) => Ui.Run(() => Ui.All(form).OfType<TextBox>().ElementAt(index));

    /// <summary>
    /// LinkLabel has no public way to click a link, so its protected OnLinkClicked is invoked with
    /// its first link; a control that is neither a Button nor a LinkLabel is left alone.
    /// </summary>
    static void Click(Form form, string text) => Ui.Run(() =>
    {
        var control = Ui.Find<Control>(form, text);
        if (control is Button button) button.PerformClick();
        else if (control is LinkLabel link) typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(link, [new LinkLabelLinkClickedEventArgs(link.Links[0])]);
    });

    [Fact]
    public void FirstStartSignsInWithACodeAndSettingsRestartsWithAToken()
    {
        using var astrid = new FakeAstrid();
        // FakeAstrid records a request before it asks this handler, so Last("api/me") here is the
        // request being answered; request-code and sign-out fall through to 200 and "{}".
        astrid.Answer = (method, path) => path switch
        {
            "api/auth/verify" => (200, "{\"token\":\"fresh\"}"),
            "api/me" when astrid.Last("api/me").Token == "refused" => (401, "{\"error\":\"signed-out\"}"),
            "api/me" => (200, Tray.Me),
            _ => null,
        };
        // Without tray.json, Main treats this as a first start and opens the sign-in window.
        File.Delete(Path.Combine(TrayConfig.Folder, "tray.json"));

        // No saved sign-in: the sign-in window comes first.
        var main = Ui.Launch();
        Ui.Until(() => Ui.Open<SetupForm>() is { IsHandleCreated: true, Visible: true });
        var setup = Ui.Open<SetupForm>()!;
        Ui.Run(() => { Box(setup, 0).Text = astrid.Url; Box(setup, 1).Text = "ann@example.dk"; });
        Click(setup, "Send me a code");
        Ui.Until(() => Box(setup, 2).Visible);
        Assert.Contains("ann@example.dk", astrid.Last("api/auth/request-code").Body);

        Ui.Run(() => Box(setup, 2).Text = "12345");
        Click(setup, "Sign in");
        // A five-digit code is refused in the form itself, with this label.
        Ui.Until(() => Ui.Find<Label>(setup, "Type the 6 digits from the mail.") is not null);
        Ui.Run(() => Box(setup, 2).Text = "123 456");
        Click(setup, "Sign in");

        // Checked, saved, and the tray starts on it.
        Ui.Until(() => astrid.Streams > 0);
        // The space typed in "123 456" has been dropped by the time the code reaches
        // api/auth/verify.
        Assert.Contains("\"code\":\"123456\"", astrid.Last("api/auth/verify").Body);
        Assert.Equal("fresh", astrid.Last("api/events").Token);
        Assert.Equal("fresh", TrayConfig.Load()!.AccessToken);

        // A first sign-in by code opens the chat offering to lock it.
        Ui.Until(() => Ui.Open<PopupForm>() is { } shown && Ui.Page(shown).EndsWith("{\"action\":\"offer-lock\"}\n"));
        var popup = Ui.Open<PopupForm>()!;
        Ui.Run(popup.Hide);

        // A second launch ends at once and the running one opens the chat.
        Assert.True(Ui.Launch().Wait(10_000));
        Ui.Until(() => popup.Visible && Ui.Page(popup).EndsWith("{\"action\":\"focus-chat\"}\n"));

        // The page says it is signed out: Settings, where a refused token is told and an accepted one restarts.
        Ui.PageSays(popup, "signed-out");
        Ui.Until(() => Ui.Open<SetupForm>() is { IsHandleCreated: true, Visible: true });
        setup = Ui.Open<SetupForm>()!;
        Click(setup, "Use an access token instead");
        Ui.Run(() => Box(setup, 3).Text = "refused");
        Click(setup, "Connect");
        Ui.Until(() => Ui.Find<Label>(setup, "The server didn't accept that token.") is not null);
        Ui.Run(() => Box(setup, 3).Text = "second");
        Click(setup, "Connect");

        // The accepted token ends this first Main, whose tray hands over to a restarted process.
        Assert.True(main.Wait(15_000));
        // Clears the toolkit's static activation event so that this ended tray cannot answer
        // toasts from later tests.
        Tray.Forget();
        Assert.Equal("fresh", astrid.Last("api/auth/sign-out").Token);
        Assert.Equal("second", TrayConfig.Load()!.AccessToken);
        // Each /proc/<pid>/cmdline holds NUL-separated arguments, so the assembly path followed by
        // NUL and "--restart" matches exactly one restarted process; an entry that can't be read
        // counts as empty.
        var restarted = Directory.GetDirectories("/proc").Select(d => (Pid: Path.GetFileName(d), Line: Try(() => File.ReadAllText(d + "/cmdline"))))
            .Single(p => p.Line.Contains(typeof(Program).Assembly.Location + "\0--restart"));
        Process(restarted.Pid).Kill();
        Assert.DoesNotContain("--offer-lock", restarted.Line);
    }

    static System.Diagnostics.Process Process(string pid) => System.Diagnostics.Process.GetProcessById(int.Parse(pid));

    static string Try(Func<string> read) { try { return read(); } catch (Exception) { return ""; } }
}

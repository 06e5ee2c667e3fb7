/*
 * A sign-in dialog that connects the tray to a server in one of two ways: a six-digit code sent by
 * mail, or a pasted access token. Step switches between three screens (email, code, token) by
 * showing only that screen's controls. SendCodeAsync asks the server for a code and moves to the
 * code screen, and SignInAsync trades the digits for a token. ConnectWithTokenAsync uses the
 * pasted token directly, and both paths end in FinishAsync. FinishAsync checks the credentials,
 * saves them, signs out the previous token and closes with OK, leaving Config and SignedInWithCode
 * for the caller.
 */
namespace Astrid.Tray;

/// <summary>Connect this laptop to Astrid. Astrid mails a six-digit code, so nobody has to paste a token; the pasted token stays for administrators and for Astrid when it has no mail to send.</summary>
internal sealed class SetupForm : Form
{
    public const string PublicServer = "https://astrid.example";

    public SetupForm(TrayConfig? current, Icon icon)
    {
        _current = current;
        Text = Strings.T("Astrid – sign in");
        Icon = icon;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(16);

        if (current is not null)
        {
            _url.Text = current.ServerUrl;
            _email.Text = current.Email ?? "";
            // A config that has an email came from a code sign-in, so its token stays out of the
            // token box; only a token-only config shows its token here.
            _token.Text = current.Email is null ? current.AccessToken : "";
        }

        // Sending from the link differs only in the grey confirmation shown after the code goes
        // out.
        _send.Click += async (_, _) => await SendCodeAsync(false);
        _newCode.LinkClicked += async (_, _) => await SendCodeAsync(true);
        _signIn.Click += async (_, _) => await SignInAsync();
        _connect.Click += async (_, _) => await ConnectWithTokenAsync();
        _otherAddress.LinkClicked += (_, _) => Step(_email);
        _useToken.LinkClicked += (_, _) => Step(_token);
        _useEmail.LinkClicked += (_, _) => Step(_email);

        var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        layout.Controls.AddRange([
            _urlLabel, _url,
            _emailLabel, _email,
            _codeLabel, _code,
            _tokenLabel, _token,
            _status,
            _send, _signIn, _connect, _newCode, _otherAddress, _useToken, _useEmail,
            ]);
        // Mono sizes a TopDown FlowLayoutPanel as if no Label wrapped, which cuts off the last link.
        if (Type.GetType("Mono.Runtime") is not null) layout.Padding = new Padding(0, 0, 0, 48);
        Controls.Add(layout);

        // The dialog always opens on the email screen, even when the previous sign-in used a
        // token.
        Step(_email);
    }

    /// <summary>The sign-in that completed. Null when the window was closed instead.</summary>
    public TrayConfig? Config { get; private set; }

    /// <summary>Whether the sign-in used a mailed code rather than a pasted access token.</summary>
    public bool SignedInWithCode { get; private set; }

    /// <summary>
    /// The sign-in being replaced; FinishAsync signs its token out once a new one is saved.
    /// </summary>
    private readonly TrayConfig? _current;
    private readonly Label _urlLabel = Caption("Server address (astrid.example, or this laptop while testing)", top: 3);
    private readonly TextBox _url = new() { Width = 320, Text = PublicServer };
    private readonly Label _emailLabel = Caption("Email (Astrid mails you a code to sign in with)");
    private readonly TextBox _email = new() { Width = 320 };
    private readonly Label _codeLabel = Caption("", top: 3);
    /// <summary>
    /// Seven characters leave room for one non-digit between the digits, for example "123 456",
    /// which SignInAsync strips.
    /// </summary>
    private readonly TextBox _code = new() { Width = 120, MaxLength = 7 };
    private readonly Label _tokenLabel = Caption("Access token (only if no code can be sent)");
    private readonly TextBox _token = new() { Width = 320, UseSystemPasswordChar = true };
    private readonly Label _status = new() { AutoSize = true, MaximumSize = new Size(320, 0) };
    private readonly Button _send = Action("Send me a code");
    private readonly Button _signIn = Action("Sign in");
    private readonly Button _connect = Action("Connect");
    private readonly LinkLabel _newCode = Link("Send a new code");
    private readonly LinkLabel _otherAddress = Link("Use another address");
    private readonly LinkLabel _useToken = Link("Use an access token instead");
    private readonly LinkLabel _useEmail = Link("Sign in with email instead");

    private string ServerUrl => _url.Text.Trim().TrimEnd('/');

    /// <summary>
    /// The address row is hidden only on the code screen, so the code is checked against the
    /// address it was requested from unless the user steps back. Focus is set after ResumeLayout so
    /// it lands on the now-visible text box.
    /// </summary>
    private void Step(TextBox step)
    {
        SuspendLayout();
        _urlLabel.Visible = _url.Visible = step != _code;
        _emailLabel.Visible = _email.Visible = _send.Visible = _useToken.Visible = step == _email;
        _codeLabel.Visible = _code.Visible = _signIn.Visible = _newCode.Visible = _otherAddress.Visible = step == _code;
        _tokenLabel.Visible = _token.Visible = _connect.Visible = _useEmail.Visible = step == _token;
        // Enter triggers the visible screen's button; any step other than email or code gets
        // Connect.
        AcceptButton = step == _email ? _send : step == _code ? _signIn : _connect;
        Say("");
        ResumeLayout();
        ActiveControl = step;
    }

    /// <summary>Ask the server to mail a sign-in code to the address typed in.</summary>
    private async Task SendCodeAsync(bool again)
    {
        var email = _email.Text.Trim();
        // The address is checked before the email, so with both wrong only the address message
        // shows.
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out _))
        {
            Say(Strings.T("That isn't a web address."));
            return;
        }
        if (email.Length == 0)
        {
            Say(Strings.T("Type your email address."));
            return;
        }

        Busy(Strings.T("Sending…"));
        // A null result means the mail was sent; otherwise the returned text is shown as is.
        var error = await ApiClient.RequestCodeAsync(ServerUrl, email);
        Done();
        if (error is not null)
        {
            Say(error);
            return;
        }

        _code.Text = "";
        _codeLabel.Text = Strings.T("We sent a 6-digit code to {0}. It works for a few minutes.", email);
        Step(_code);
        if (again)
            Say(Strings.T("A new code is on its way."), false);
    }

    /// <summary>Exchange the six digits for an access token and finish the sign-in with it.</summary>
    private async Task SignInAsync()
    {
        // Only digits count: "12-34 56" becomes "123456" and passes, while "12345" fails the
        // length check.
        var code = new string(_code.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6)
        {
            Say(Strings.T("Type the 6 digits from the mail."));
            return;
        }

        Busy(Strings.T("Checking…"));
        var email = _email.Text.Trim();
        var (token, error) = await ApiClient.VerifyCodeAsync(ServerUrl, email, code);
        // On success the busy state is kept through FinishAsync, which calls Done only when the
        // server check fails.
        if (token is null)
        {
            Done();
            Say(error ?? "");
            return;
        }

        // Passing the email marks this config as a code sign-in, which the constructor uses the
        // next time the dialog opens.
        await FinishAsync(new TrayConfig(ServerUrl, token, email), withCode: true);
    }

    /// <summary>The administrator's path: a pasted access token.</summary>
    private async Task ConnectWithTokenAsync()
    {
        if (!Uri.TryCreate(ServerUrl, UriKind.Absolute, out _))
        {
            Say(Strings.T("That isn't a web address."));
            return;
        }

        Busy(Strings.T("Checking…"));
        // The token is not checked locally, even when empty; the server check in FinishAsync
        // decides.
        await FinishAsync(new TrayConfig(ServerUrl, _token.Text.Trim()), withCode: false);
    }

    /// <summary>Both paths end the same way: check the address and credentials, save, sign a previous sign-in out, close.</summary>
    private async Task FinishAsync(TrayConfig config, bool withCode)
    {
        using var api = new ApiClient(config);
        var error = await api.CheckAsync();
        if (error is not null)
        {
            Done();
            Say(error);
            return;
        }

        // Saving happens before the old token is signed out, so a failed sign-out never loses the
        // new sign-in.
        config.Save();
        // Best effort, so the previous token is no longer valid after the new sign-in.
        if (_current is not null && _current.AccessToken != config.AccessToken && Uri.TryCreate(_current.ServerUrl, UriKind.Absolute, out _))
        {
            using var previous = new ApiClient(_current);
            try { await previous.SignOutAsync(); }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                Log.Info("Couldn't sign the previous sign-in out: " + ex.Message);
            }
        }

        // These are set before Close so the caller can read them once the dialog returns OK.
        Config = config;
        SignedInWithCode = withCode;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Busy(string message)
    {
        UseWaitCursor = true;
        // Only buttons and links are disabled; the text boxes stay editable while a request runs.
        foreach (var control in (Control[])[_send, _signIn, _connect, _newCode, _otherAddress, _useToken, _useEmail])
            control.Enabled = false;
        Say(message, false);
    }

    private void Done()
    {
        UseWaitCursor = false;
        foreach (var control in (Control[])[_send, _signIn, _connect, _newCode, _otherAddress, _useToken, _useEmail])
            control.Enabled = true;
        Say("");
    }

    /// <summary>Problems in red, waiting messages grey.</summary>
    private void Say(string message, bool problem = true)
    {
        _status.ForeColor = problem ? Color.Firebrick : SystemColors.GrayText;
        _status.Text = message;
        // An empty message hides the label, so it leaves no gap in the flow layout.
        _status.Visible = message.Length > 0;
    }

    /// <summary>
    /// An empty caption skips translation; the code label uses this and gets its text in
    /// SendCodeAsync. A height of 0 in MaximumSize lets the text wrap at 320 pixels with no height
    /// limit.
    /// </summary>
    private static Label Caption(string english, int top = 12) => new()
    {
        Text = english.Length > 0 ? Strings.T(english) : "",
        AutoSize = true,
        MaximumSize = new Size(320, 0),
        Margin = new Padding(3, top, 3, 3),
    };

    private static Button Action(string english) => new()
    {
        Text = Strings.T(english), AutoSize = true, Margin = new Padding(3, 12, 3, 3),
    };

    private static LinkLabel Link(string english) => new()
    {
        Text = Strings.T(english), AutoSize = true, Margin = new Padding(3, 6, 3, 0),
    };
}

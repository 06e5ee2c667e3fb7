// A stand-in for WebView2 (Microsoft.Web.WebView2, the Edge renderer behind the chat popup), which can't run under
// Mono: just what PopupForm calls. Instead of the page it shows, as plain text, the address it was sent to and each
// message posted to the page; what is typed in the one-line box below (Enter) arrives as the page's own message.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Like the real control it loads its Source only once it has a window, a turn of the message loop later.</summary>
    public class WebView2 : Control
    {
        readonly Label _page = new() { Dock = DockStyle.Fill };
        readonly TextBox _post = new() { Dock = DockStyle.Bottom };
        Uri? _source;

        public WebView2()
        {
            _post.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter || CoreWebView2 is null) return;
                e.SuppressKeyPress = true;
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(_post.Text));
                _post.Clear();
            };
            Controls.Add(_page);
            Controls.Add(_post);
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public Uri? Source
        {
            get => _source;
            set
            {
                _source = value;
                if (IsHandleCreated) BeginInvoke(Navigate);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_source is not null) BeginInvoke(Navigate);
        }

        void Navigate()
        {
            CoreWebView2 ??= new CoreWebView2(_page);
            _page.Text = _source + Environment.NewLine;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2(Label page)
    {
        public void PostWebMessageAsJson(string webMessageAsJson) => page.Text += webMessageAsJson + Environment.NewLine;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs;

    public class CoreWebView2WebMessageReceivedEventArgs(string message) : EventArgs
    {
        public string TryGetWebMessageAsString() => message;
    }
}

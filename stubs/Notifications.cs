// A stand-in for Windows' toast notifications (Windows.UI.Notifications) and the notifications toolkit
// (Microsoft.Toolkit.Uwp.Notifications), which net48 can't get here: just what Astrid.Tray calls.
// A shown toast is a small window of its own at the bottom right of the screen.
using System.Diagnostics;
using System.Xml;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    /// <summary>The key=value pairs a toast or button hands back when clicked, escaped so any text survives the ';' and '=' between them.</summary>
    public sealed class ToastArguments : Dictionary<string, string>
    {
        public static ToastArguments Parse(string? arguments)
        {
            var parsed = new ToastArguments();
            foreach (var pair in (arguments ?? "").Split([';'], StringSplitOptions.RemoveEmptyEntries))
            {
                var keyValue = pair.Split('=');
                parsed[Unescape(keyValue[0])] = keyValue.Length > 1 ? Unescape(keyValue[1]) : "";
            }
            return parsed;
        }

        internal static string Add(string arguments, string key, string value) =>
            (arguments.Length > 0 ? arguments + ";" : "") + Escape(key) + "=" + Escape(value);

        static string Escape(string text) => text.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");

        static string Unescape(string text) => text.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%");
    }

    /// <summary>Builds the toast XML that Windows would render, and the stand-in's window is made from.</summary>
    public sealed class ToastContentBuilder
    {
        readonly XmlDocument _xml = new();
        readonly XmlElement _toast, _binding, _actions;

        public ToastContentBuilder()
        {
            _toast = (XmlElement)_xml.AppendChild(_xml.CreateElement("toast"));
            _binding = Child(Child(_toast, "visual"), "binding");
            _binding.SetAttribute("template", "ToastGeneric");
            _actions = Child(_toast, "actions");
        }

        public ToastContentBuilder AddArgument(string key, string value) { _toast.SetAttribute("launch", ToastArguments.Add(_toast.GetAttribute("launch"), key, value)); return this; }

        public ToastContentBuilder AddText(string? text)
        {
            if (text is not null)
                Child(_binding, "text").InnerText = text;
            return this;
        }

        public ToastContentBuilder AddButton(ToastButton button)
        {
            var action = Child(_actions, "action");
            action.SetAttribute("content", button.Content);
            action.SetAttribute("arguments", button.Arguments);
            action.SetAttribute("activationType", button.ActivationType);
            return this;
        }

        public ToastContentBuilder SetProtocolActivation(Uri uri) { _toast.SetAttribute("launch", uri.AbsoluteUri); _toast.SetAttribute("activationType", "protocol"); return this; }

        public ToastContent GetToastContent() => new(_xml);

        XmlElement Child(XmlElement parent, string name) => (XmlElement)parent.AppendChild(_xml.CreateElement(name));
    }

    public sealed class ToastContent
    {
        readonly XmlDocument _xml;

        internal ToastContent(XmlDocument xml) => _xml = xml;

        public XmlDocument GetXml() => _xml;
    }

    public sealed class ToastButton
    {
        internal string Content { get; private set; } = "";
        internal string Arguments { get; private set; } = "";
        internal string ActivationType { get; private set; } = "foreground";

        public ToastButton SetContent(string? content) { Content = content ?? ""; return this; }

        public ToastButton AddArgument(string key, string value) { Arguments = ToastArguments.Add(Arguments, key, value); return this; }

        public ToastButton AddArgument(string key, int value) => AddArgument(key, value.ToString());

        public ToastButton SetBackgroundActivation() { ActivationType = "background"; return this; }

        public ToastButton SetProtocolActivation(Uri uri) { Arguments = uri.AbsoluteUri; ActivationType = "protocol"; return this; }
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; } = "";
    }

    public static class ToastNotificationManagerCompat
    {
        /// <summary>The COM class Windows starts to hand toast clicks to the app; Toasts reads it by reflection.</summary>
#pragma warning disable CS0414 // read only by reflection
        private static string _clsid = "b6e03051-aad0-4f7e-8f93-6b561ef69e98";
#pragma warning restore CS0414

        public static event Action<ToastNotificationActivatedEventArgsCompat>? OnActivated;

        /// <summary>
        /// In this stub OnActivated runs on the UI thread, straight from the click handler, whereas
        /// the toolkit raises it on a background thread.
        /// </summary>
        internal static void Activate(string argument) => OnActivated?.Invoke(new() { Argument = argument });
    }
}

namespace Windows.UI.Notifications
{
    public enum ToastDismissalReason { UserCanceled, ApplicationHidden, TimedOut }

    public sealed class ToastDismissedEventArgs
    {
        public ToastDismissalReason Reason { get; internal set; }
    }

    public sealed class ToastNotification(XmlDocument content)
    {
        internal XmlDocument Content => content;

        public string Tag { get; set; } = "";
        public string Group { get; set; } = "";
        public DateTimeOffset? ExpirationTime { get; set; }

        public event Action<ToastNotification, ToastDismissedEventArgs>? Dismissed;

        internal void OnDismissed(ToastDismissalReason reason) => Dismissed?.Invoke(this, new() { Reason = reason });
    }

    public sealed class ToastNotifier
    {
        public void Show(ToastNotification toast) => ToastWindow.Present(toast);
    }

    public sealed class ToastNotificationHistory
    {
        /// <summary>
        /// The appId is ignored: every open toast window closes, each reporting ApplicationHidden
        /// to its Dismissed handlers, whereas Windows clears only that app's toasts from the
        /// notification center.
        /// </summary>
        public void Clear(string appId) => ToastWindow.CloseWhere(_ => true);

        /// <summary>
        /// The appId is ignored, and only toasts still on screen can be matched; the matching
        /// window closes and reports ApplicationHidden.
        /// </summary>
        public void Remove(string tag, string group, string appId) => ToastWindow.CloseWhere(t => t.Tag == tag && t.Group == group);
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new();

        /// <summary>
        /// The appId is ignored; every notifier shows its toasts in the same stack of windows.
        /// </summary>
        public static ToastNotifier CreateToastNotifier(string appId) => new();
    }

    /// <summary>A shown toast. Windows draws these itself; here each is a borderless topmost window, stacked
    /// upwards from the bottom right, that never takes the focus from what the user is doing.</summary>
    sealed class ToastWindow : Form
    {
        const int ToastWidth = 360, Gap = 12;
        static readonly List<ToastWindow> _open = [];
        readonly ToastNotification _toast;
        readonly System.Windows.Forms.Timer? _expiry;

        ToastWindow(ToastNotification toast)
        {
            _toast = toast;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(43, 43, 43);
            ForeColor = Color.White;

            var xml = toast.Content.DocumentElement!;
            EventHandler body = (_, _) => Launch(xml.GetAttribute("launch"), xml.GetAttribute("activationType"));
            Click += body;
            int y = Gap;
            foreach (XmlElement text in xml.SelectNodes("visual/binding/text")!)
            {
                // The first text is the title.
                var font = Controls.Count == 0 ? new Font(Font, FontStyle.Bold) : Font;
                int height = TextRenderer.MeasureText(text.InnerText, font, new Size(ToastWidth - 3 * Gap - 24, 0), TextFormatFlags.WordBreak).Height;
                var label = new Label { Text = text.InnerText, Font = font, Bounds = new(Gap, y, ToastWidth - 3 * Gap - 24, height) };
                label.Click += body;
                Controls.Add(label);
                y += height + 4;
            }

            var actions = xml.SelectNodes("actions/action")!;
            int width = (ToastWidth - 2 * Gap + Gap / 2) / Math.Max(1, actions.Count) - Gap / 2;
            for (int i = 0; i < actions.Count; i++)
            {
                var action = (XmlElement)actions[i]!;
                var button = new Button
                {
                    Text = action.GetAttribute("content"),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(70, 70, 70),
                    Bounds = new(Gap + i * (width + Gap / 2), y + Gap / 2, width, 30),
                };
                button.Click += (_, _) => Launch(action.GetAttribute("arguments"), action.GetAttribute("activationType"));
                Controls.Add(button);
            }
            if (actions.Count > 0)
                y += Gap / 2 + 30;

            var close = new Button { Text = "×", FlatStyle = FlatStyle.Flat, Bounds = new(ToastWidth - Gap - 24, Gap / 2, 24, 24) };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (_, _) => Dismiss(ToastDismissalReason.UserCanceled);
            Controls.Add(close);
            ClientSize = new(ToastWidth, y + Gap);

            // Without an ExpirationTime this window stays until it is clicked or closed, unlike
            // Windows, which hides a toast's popup after a few seconds; with one, the window
            // closes at that time and reports TimedOut.
            if (toast.ExpirationTime is { } end)
            {
                _expiry = new() { Interval = (int)Math.Min(int.MaxValue, Math.Max(1, (end - DateTimeOffset.Now).TotalMilliseconds)), Enabled = true };
                _expiry.Tick += (_, _) => Dismiss(ToastDismissalReason.TimedOut);
            }
        }

        protected override bool ShowWithoutActivation => true;

        /// <summary>A later toast with the same tag and group takes the earlier one's place, as on Windows.</summary>
        internal static void Present(ToastNotification toast)
        {
            if (toast.Tag.Length > 0)
                CloseWhere(t => t.Tag == toast.Tag && t.Group == toast.Group);
            var window = new ToastWindow(toast);
            _open.Add(window);
            Stack();
            window.Show();
        }

        internal static void CloseWhere(Func<ToastNotification, bool> match)
        {
            foreach (var window in _open.Where(w => match(w._toast)).ToList())
                window.Dismiss(ToastDismissalReason.ApplicationHidden);
        }

        static void Stack()
        {
            var area = Screen.PrimaryScreen.WorkingArea;
            int bottom = area.Bottom;
            foreach (var window in _open)
            {
                bottom -= window.Height + Gap;
                window.Location = new(area.Right - window.Width - Gap, bottom);
            }
        }

        /// <summary>Clicked: the app gets the arguments, or a web address opens in the browser.</summary>
        void Launch(string arguments, string activationType)
        {
            Dismiss(null);
            if (activationType == "protocol")
            {
                // Windows opens the address itself, so the app never hears of a host with nothing to open it.
                try { Process.Start(new ProcessStartInfo(arguments) { UseShellExecute = true }); }
                catch (System.ComponentModel.Win32Exception) { }
            }
            else
                ToastNotificationManagerCompat.Activate(arguments);
        }

        /// <summary>Closes the window; a click that activated the toast is not a dismissal, so it passes no reason.</summary>
        void Dismiss(ToastDismissalReason? reason)
        {
            if (!_open.Remove(this))
                return;
            _expiry?.Dispose();
            Close();
            Stack();
            if (reason is { } why)
                _toast.OnDismissed(why);
        }
    }
}

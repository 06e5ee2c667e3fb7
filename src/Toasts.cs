using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;

namespace Astrid.Tray;

/// <summary>Toast notifications for unpacked desktop apps, which Windows only delivers to an app it knows by id.</summary>
internal static class Toasts
{
    public const string AppId = "SylaRio.Astrid";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SetCurrentProcessExplicitAppUserModelID")]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>Register once at start-up: a Start menu shortcut (the anchor Windows requires for toast delivery from an unpacked app) carrying the ids Astrid presents notifications under, and the same ids on the app.</summary>
    public static void Register()
    {
        var activator = Activator();
        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{AppId}"))
        {
            key.SetValue("DisplayName", "Astrid");
            key.SetValue("IconBackgroundColor", "FF1D4ED8");
            var icon = WriteIcon();
            if (icon is not null)
                key.SetValue("IconUri", icon);
            if (activator is { } clsid)
                key.SetValue("CustomActivator", clsid.ToString("B"));
        }

        try
        {
            StartMenuShortcut.Ensure(AppId, activator);
        }
        catch (Exception ex) when (ex is COMException or IOException or UnauthorizedAccessException)
        {
            Log.Info("Couldn't write the Start menu shortcut, so notifications may not show: " + ex.Message);
        }

        SetCurrentProcessExplicitAppUserModelID(AppId);
    }

    /// <summary>The id the notification library sends toast activations to.</summary>
    private static Guid? Activator()
    {
        // ToastNotificationManagerCompat keeps its class id in a private static field.
        var field = typeof(ToastNotificationManagerCompat).GetField("_clsid", BindingFlags.NonPublic | BindingFlags.Static);
        if (field?.GetValue(null) is string clsid && Guid.TryParse(clsid, out var guid))
            return guid;
        Log.Info("Notification activator not found; buttons on notifications won't work");
        return null;
    }

    /// <summary>Show a toast, letting the caller set it up (tag, group and the like) first.</summary>
    public static void Show(ToastContentBuilder builder, Action<ToastNotification> setUp)
    {
        var toast = new ToastNotification(builder.GetToastContent().GetXml());
        setUp(toast);
        ToastNotificationManager.CreateToastNotifier(AppId).Show(toast);
    }

    public static void Clear() => ToastNotificationManager.History.Clear(AppId);

    public static void Remove(string tag, string group)
    {
        try { ToastNotificationManager.History.Remove(tag, group, AppId); }
        catch (Exception ex) when (ex is COMException or ArgumentException)
        {
            // Nothing on screen under that tag any more, which is what matters.
        }
    }

    /// <summary>A file path for the toast circle icon: the tray's own icon, copied out of the executable for this one purpose.</summary>
    private static string? WriteIcon()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Astrid", "notification-icon.png");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("tray.png");
            if (stream is null)
                return null;
            using var file = File.Create(path);
            stream.CopyTo(file);
            return path;
        }
        catch (IOException)
        {
            // A missing picture just leaves the toast without one.
            return null;
        }
    }
}

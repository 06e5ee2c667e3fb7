using System.Reflection;

namespace Astrid.Tray.Tests;

/// <summary>The jobs that run through TrayContext once it has started.</summary>
public class TrayTests
{
    /// <summary>Job 20 and 21: WM_HOTKEY to the hotkey's window toggles the chat; Quit ends it all.</summary>
    [Fact]
    public void HotkeyTogglesTheChatAndQuitEndsTheTray()
    {
        using var tray = new Tray();
        var hotkey = tray.Field<HotkeyWindow>("_hotkey");
        void Press() => Ui.Run(() => typeof(HotkeyWindow).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(hotkey, [Message.Create(hotkey.Handle, 0x0312, (IntPtr)1, IntPtr.Zero)]));

        Press();
        Ui.Until(() => Ui.Open<PopupForm>() is { Visible: true } popup && Ui.Page(popup).EndsWith("{\"action\":\"focus-chat\"}\n"));
        Press();
        Ui.Until(() => Ui.Open<PopupForm>() is { Visible: false });

        tray.Click("Quit Astrid");
        Assert.True(Ui.Run(() => hotkey.IsDisposed && Ui.Open<PopupForm>() is null && !tray.Field<NotifyIcon>("_icon").Visible));
    }
}

using System.Runtime.InteropServices;

namespace Astrid.Tray;

/// <summary>A window of its own for the global hotkey that opens the chat, since Windows sends WM_HOTKEY to the window
/// that registered the key. Takes the first of three keys that no other program holds. A Control rather than a bare
/// NativeWindow: Mono can't destroy a NativeWindow that isn't a control's.</summary>
internal sealed class HotkeyWindow : Control
{
    private const int WmHotkey = 0x0312;
    private const int Id = 1;
    private const uint Alt = 0x1, Ctrl = 0x2, Shift = 0x4, NoRepeat = 0x4000;

    private static readonly (uint Modifiers, Keys Key, string Name)[] Choices =
    [
        (Ctrl | Alt, Keys.Space, "Ctrl+Alt+Space"),
        (Ctrl | Alt, Keys.A, "Ctrl+Alt+A"),
        (Ctrl | Shift, Keys.Space, "Ctrl+Shift+Space"),
    ];

    public HotkeyWindow()
    {
        CreateControl();
        foreach (var (modifiers, key, name) in Choices)
        {
            if (!RegisterHotKey(Handle, Id, modifiers | NoRepeat, (uint)key)) continue;
            Registered = true;
            Name = name;
            break;
        }
    }

    public event Action? Pressed;

    public bool Registered { get; }

    /// <summary>The key as the menu shows it; empty when none could be had.</summary>
    public new string Name { get; } = "";

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WmHotkey) Pressed?.Invoke();
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (Registered) UnregisterHotKey(Handle, Id);
        base.Dispose(disposing);
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool UnregisterHotKey(nint window, int id);
}

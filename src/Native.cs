using System.Runtime.InteropServices;

namespace Astrid.Tray;

static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    struct LASTINPUTINFO
    {
        public uint StructSize;
        public uint Time;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>
    /// How long the laptop has had no keyboard or mouse input.
    /// </summary>
    public static double IdleSeconds()
    {
        // GetLastInputInfo fails unless StructSize holds the struct's own size. A failed call
        // reports zero idle seconds rather than throwing.
        var info = new LASTINPUTINFO { StructSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };

        if (!GetLastInputInfo(ref info))
            return 0;

        // GetTickCount wraps every 49 days, so the subtraction is done as an unchecked uint.
        return unchecked((uint)Environment.TickCount - info.Time) / 1000.0;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DestroyIcon(nint handle);
}

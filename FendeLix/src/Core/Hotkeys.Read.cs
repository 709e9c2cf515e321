using System.Diagnostics;
using System.Runtime.InteropServices;

namespace FendeLix.Core;

public sealed partial class Hotkeys
{
    private const ushort VK_MENU = 0x12, VK_RMENU = 0xA5, VK_ESCAPE = 0x1B, VK_F11 = 0x7A, VK_F12 = 0x7B;

    /// <summary>
    /// One WM_INPUT: Right Alt is tracked, and F12 or F11 pressed while it is held reports
    /// the chord or the recording. A key held down repeats its make, so only the first one fires.
    /// </summary>
    internal void Read(nint lParam)
    {
        uint headerSize = (uint)Marshal.SizeOf<Native.RAWINPUTHEADER>();
        uint size = 0;
        Native.GetRawInputData(lParam, Native.RID_INPUT, IntPtr.Zero, ref size, headerSize);
        if (size < headerSize + Marshal.SizeOf<Native.RAWKEYBOARD>()) return;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (Native.GetRawInputData(lParam, Native.RID_INPUT, buffer, ref size, headerSize) != size) return;
            var header = Marshal.PtrToStructure<Native.RAWINPUTHEADER>(buffer);
            if (header.dwType != Native.RIM_TYPEKEYBOARD) return;
            // Synthesized keystrokes come from no device.
            if (header.hDevice == IntPtr.Zero && !_acceptInjected) return;
            var key = Marshal.PtrToStructure<Native.RAWKEYBOARD>(buffer + (int)headerSize);
            bool down = (key.Flags & Native.RI_KEY_BREAK) == 0;
            switch (key.VKey)
            {
                case VK_RMENU:
                case VK_MENU when (key.Flags & Native.RI_KEY_E0) != 0:
                    _rightAlt = down;
                    break;
                case VK_F12:
                    if (down && !_f12Down && _rightAlt) Fire(Key.Chord);
                    _f12Down = down;
                    break;
                case VK_F11:
                    if (down && !_f11Down && _rightAlt) Fire(Key.Record);
                    _f11Down = down;
                    break;
                case VK_ESCAPE:
                    if (down && _escapeWanted) Fire(Key.Escape);
                    break;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private void Fire(Key key) => Pressed?.Invoke(key, Stopwatch.GetTimestamp(), Native.GetForegroundWindow());
}

using System.Runtime.InteropServices;

namespace FendeLix.Core;

/// <summary>
/// Global hotkeys from raw keyboard input, read on a thread of their own through a hidden window.
/// Escape rides along while a dictation wants it.
/// </summary>
public sealed partial class Hotkeys : IDisposable
{
    /// <summary>
    /// Chord, Escape and Record are the keys Pressed reports; which physical keys map to them is
    /// decided in Read.
    /// </summary>
    public enum Key { Chord, Escape, Record }

    public event Action<Key, long, nint>? Pressed;   // key, tick, focused window

    /// <summary>
    /// acceptInjected decides whether synthesized keystrokes count as presses; the window and
    /// message loop live on the new thread, so the constructor returns before registration has
    /// finished.
    /// </summary>
    public Hotkeys(bool acceptInjected)
    {
        _acceptInjected = acceptInjected;
        _thread = new Thread(Run) { IsBackground = true, Name = "hotkeys" };
        _thread.Start();
    }

    private readonly bool _acceptInjected;

    private readonly Thread _thread;
    /// <summary>
    /// Zero until Run has created the window; Dispose skips the close message while it is still
    /// zero.
    /// </summary>
    private nint _hwnd;
    private Native.WndProc _proc = null!;   // keep the callback alive or the GC collects it under the native call

    private bool _rightAlt, _f12Down, _f11Down;
    /// <summary>
    /// Volatile because it is set from other threads and read on the hotkey thread.
    /// </summary>
    private volatile bool _escapeWanted;
    public bool EscapeWanted { set => _escapeWanted = value; }

    private void Run()
    {
        // Assigned on the hotkey thread before the function pointer is taken, so the field holds
        // the delegate for as long as the window can call it.
        _proc = WindowProc;
        var wc = new Native.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<Native.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = Native.GetModuleHandle(null),
            lpszClassName = "FendeLix.Hotkeys",
        };
        Native.RegisterClassEx(ref wc);

        _hwnd = Native.CreateWindowEx(0, wc.lpszClassName, "", 0, 0, 0, 0, 0,
            IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);

        var rid = new Native.RAWINPUTDEVICE
        {
            usUsagePage = Native.HID_USAGE_PAGE_GENERIC,
            usUsage = Native.HID_USAGE_GENERIC_KEYBOARD,
            dwFlags = Native.RIDEV_INPUTSINK,           // receive while another app has focus
            hwndTarget = _hwnd,
        };
        // A failed registration is only logged: the loop still runs, but no WM_INPUT arrives and
        // no hotkey ever fires.
        if (!Native.RegisterRawInputDevices([rid], 1, (uint)Marshal.SizeOf<Native.RAWINPUTDEVICE>()))
        {
            Journal.Log($"[ERR] raw input not registered: {Marshal.GetLastWin32Error()}");
        }

        // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop and the thread.
        while (Native.GetMessage(out var msg, 0, 0, 0) > 0)
        {
            Native.TranslateMessage(ref msg);
            Native.DispatchMessage(ref msg);
        }
    }

    private nint WindowProc(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == Native.WM_INPUT)
        {
            Read(lParam);
        }
        else if (msg == Native.WM_CLOSE)
        {
            // The window goes and the message loop ends with it.
            Native.DestroyWindow(hWnd);
            // WM_QUIT is posted to the thread queue (null window), which makes GetMessage return
            // 0.
            Native.PostMessage(IntPtr.Zero, Native.WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            return IntPtr.Zero;
        }
        return Native.DefWindowProc(hWnd, msg, wParam, lParam);
    }

    public void Dispose()
    {
        if (_hwnd != IntPtr.Zero)
        {
            // The hotkey thread must be the one to destroy: User32 locks a window and its
            // class to the thread that created them.
            Native.PostMessage(_hwnd, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }
}

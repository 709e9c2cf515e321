/*
 * Declares the Win32 calls the program makes: registering a window class and creating a window,
 * running its message loop, reading raw keyboard input, finding and setting the foreground window,
 * sending synthetic keys, changing window styles and regions, and reading titles. Each struct
 * lists the native fields in their native order, because the marshaller lays them out in sequence.
 * The constants are the standard Win32 values these calls take. Paste builds INPUT arrays from the
 * keyboard constants and passes their marshalled size to SendInput.
 */
using System.Runtime.InteropServices;

namespace FendeLix.Core;

/// <summary>
/// The user32, gdi32 and kernel32 calls the hotkeys, the capsule and the paste make.
/// Entry points are named with their W suffix, since the runtime adds none off Windows.
/// </summary>
public static class Native
{
    /// <summary>
    /// A delegate of this type must be turned into a function pointer for lpfnWndProc and kept
    /// referenced while the window lives, or the collector may free code that native calls still
    /// reach.
    /// </summary>
    public delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    public const uint WM_CLOSE = 0x0010;
    public const uint WM_QUIT = 0x0012;
    public const uint WM_INPUT = 0x00FF;
    public const ushort HID_USAGE_PAGE_GENERIC = 0x01;
    public const ushort HID_USAGE_GENERIC_KEYBOARD = 0x06;
    /// <summary>
    /// Delivers keyboard input to hwndTarget even while another window has focus, so the target
    /// must be a real window.
    /// </summary>
    public const uint RIDEV_INPUTSINK = 0x00000100;
    public const uint RID_INPUT = 0x10000003;
    public const uint RIM_TYPEKEYBOARD = 1;
    /// <summary>
    /// Bits of RAWKEYBOARD.Flags: BREAK marks a key release, and E0 marks an extended key such as
    /// right Ctrl.
    /// </summary>
    public const ushort RI_KEY_BREAK = 1;
    public const ushort RI_KEY_E0 = 2;
    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// cbSize must hold this struct's marshalled size before RegisterClassEx, or the class is
    /// rejected.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WNDCLASSEX
    {
        public uint cbSize;
        public uint style;
        public nint lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public nint hInstance;
        public nint hIcon;
        public nint hCursor;
        public nint hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTDEVICE
    {
        /// <summary>
        /// Usage page 1 with usage 6 selects keyboards.
        /// </summary>
        public ushort usUsagePage;
        public ushort usUsage;
        public uint dwFlags;
        public nint hwndTarget;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWINPUTHEADER
    {
        public uint dwType;
        public uint dwSize;
        public nint hDevice;
        public nint wParam;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int x, y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>INPUT with its union cut to the keyboard member, padded to the mouse member's size.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public KEYBDINPUT ki;
        /// <summary>
        /// On 64-bit, ki takes 24 bytes and this long adds 8, making the 32 of the mouse member and
        /// 40 in all.
        /// </summary>
        public long pad;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? name);

    [DllImport("user32.dll", EntryPoint = "RegisterClassExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

    /// <summary>
    /// Call it once with data 0 to get the packet size in size, then again with a buffer of that
    /// size; headerSize is the marshalled RAWINPUTHEADER size.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetRawInputData(nint rawInput, uint command, nint data, ref uint size, uint headerSize);

    /// <summary>
    /// Returns int rather than bool: 0 means WM_QUIT arrived and -1 means an error, so a loop stops
    /// on anything below 1.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    public static extern int GetMessage(out MSG msg, nint hWnd, uint min, uint max);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll", EntryPoint = "DispatchMessageW")]
    public static extern nint DispatchMessage(ref MSG msg);

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    public static extern nint DefWindowProc(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    public static extern bool PostMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hWnd, char[] text, int max);

    /// <summary>
    /// Returns how many inputs went in; if size differs from the native INPUT size, none go in.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern long GetWindowLongPtr(nint hWnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    [DllImport("user32.dll")]
    public static extern int SetWindowRgn(nint hWnd, nint region, bool redraw);

    [DllImport("gdi32.dll")]
    public static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    /// <summary>The title of a window, or "" when it has none.</summary>
    public static string TitleOf(nint window)
    {
        var text = new char[256];
        // The call copies at most 255 characters plus a terminator and returns the count, or 0 for
        // no title; a 12-character title gives 12 and a string of those 12.
        int length = GetWindowText(window, text, text.Length);
        return new string(text, 0, Math.Max(0, length));
    }
}

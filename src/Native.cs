/*
 * Declares the user32 entry points and Win32 constants the rest of the program calls, with no
 * logic beyond choosing an entry point. RECT and POINT mirror the Win32 structs field for field,
 * so they can be filled or passed directly. GetWL and SetWL route to the pointer-sized or the
 * 32-bit window-long functions according to process bitness.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TiantianMoyu
{
    // user32 声明：窗口、输入、热键。只放各处真正用到的。
    static class Native
    {
        public const int WM_HOTKEY = 0x0312;
        public const int WM_NCHITTEST = 0x0084;
        public const int WM_SYSCOMMAND = 0x0112;
        public const int SC_DRAGMOVE = 0xF012;
        /// <summary>
        /// Values a WM_NCHITTEST handler returns to mark the client area or a resize edge or
        /// corner.
        /// </summary>
        public const int HTCLIENT = 1, HTLEFT = 10, HTRIGHT = 11, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14,
            HTBOTTOM = 15, HTBOTTOMLEFT = 16, HTBOTTOMRIGHT = 17;
        /// <summary>
        /// MOD_NOREPEAT stops a held hotkey from sending repeated WM_HOTKEY messages.
        /// </summary>
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002, MOD_SHIFT = 0x0004, MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// With GetAsyncKeyState this reads the left mouse button; the high bit of the returned
        /// short is set while it is down.
        /// </summary>
        public const int VK_LBUTTON = 0x01;
        public const int GWL_EXSTYLE = -20;

        // 再次启动时发给已在运行的窗口：叫出来
        public static readonly uint WM_SHOW_TTMY = RegisterWindowMessage("WM_SHOW_TTMY");

        /// <summary>
        /// Four ints in order match Win32 RECT, so GetWindowRect fills it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; }

        /// <summary>
        /// Called once per top-level window; returning false ends the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr hWnd);
        /// <summary>
        /// Unicode binds the W entry points; max is the buffer size in characters, and the result
        /// is the number of characters copied.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr hWnd, StringBuilder name, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int max);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] public static extern IntPtr GetAncestor(IntPtr hWnd, uint flags);
        [DllImport("user32.dll")] public static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hWnd, int cmd);
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, uint data, IntPtr extra);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        /// <summary>
        /// Returns zero on timeout or failure; the reply arrives through result.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        /// <summary>
        /// Returns the previous parent, or zero on failure, which DesktopHost.Attach checks.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        /// <summary>
        /// Private: callers go through GetWL and SetWL.
        /// </summary>
        [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll")] static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int index);
        [DllImport("user32.dll")] static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value);

        // 32 位进程里没有 *Ptr 版本
        public static IntPtr GetWL(IntPtr hWnd, int index)
        {
            // IntPtr.Size is 8 only in a 64-bit process; the 32-bit result is widened into an
            // IntPtr.
            return IntPtr.Size == 8 ? GetWindowLongPtr(hWnd, index) : (IntPtr)GetWindowLong(hWnd, index);
        }
        public static IntPtr SetWL(IntPtr hWnd, int index, int value)
        {
            return IntPtr.Size == 8 ? SetWindowLongPtr(hWnd, index, (IntPtr)value) : (IntPtr)SetWindowLong(hWnd, index, value);
        }
    }
}

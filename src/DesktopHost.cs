/*
 * Reparents a given window into the shell's WorkerW layer and keeps that layer in Host until
 * Detach gives the window back to the desktop as a top-level window. When no layer can be found,
 * BottomMost only pushes the window to the bottom of the z-order. DesktopIsForeground reports
 * whether the desktop itself holds focus.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace TiantianMoyu
{
    // 桌面模式：底图贴到桌面（WorkerW 嵌入 + 输入桥接）
    static class DesktopHost
    {
        static readonly IntPtr HWND_BOTTOM = (IntPtr)1;
        const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_FRAMECHANGED = 0x0020;

        // 挂上去的桌面层窗口（WorkerW），没挂上为 0
        public static IntPtr Host = IntPtr.Zero;

        // Progman 收到 0x052C 会在图标层后面生出一个 WorkerW；把窗口塞进它，就在图标后面、壁纸前面
        public static bool Attach(IntPtr hwnd)
        {
            // Cleared first, so any failed attempt leaves Host zero instead of naming an earlier
            // layer.
            Host = IntPtr.Zero;
            IntPtr progman = Native.FindWindow("Progman", null);
            if (progman == IntPtr.Zero) return false;
            IntPtr res;
            // The 1000 ms timeout keeps a hung shell from blocking here; the reply is not needed.
            Native.SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out res);
            IntPtr workerW = IntPtr.Zero;
            // The WorkerW we want is the sibling after the top-level window that holds SHELLDLL_DefView.
            Native.EnumWindows((h, l) =>
            {
                if (Native.FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                    workerW = Native.FindWindowEx(IntPtr.Zero, h, "WorkerW", null);
                // Returning false stops EnumWindows at the first match.
                return workerW == IntPtr.Zero;
            }, IntPtr.Zero);
            // 新版系统里图标层直接在 Progman 下，WorkerW 成了 Progman 的子窗口
            if (workerW == IntPtr.Zero) workerW = Native.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            if (workerW == IntPtr.Zero) return false;
            if (Native.SetParent(hwnd, workerW) == IntPtr.Zero) return false;
            var s = Screen.PrimaryScreen.Bounds;
            // Once it is a child, the window is stretched over the primary screen from the host's
            // 0,0; SWP_FRAMECHANGED makes the system redo its frame after the parent change.
            Native.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, s.Width, s.Height, SWP_NOACTIVATE | SWP_FRAMECHANGED);
            Host = workerW;
            return true;
        }

        public static void Detach(IntPtr hwnd)
        {
            // Only an attached window is given back; Host is cleared either way.
            if (Host != IntPtr.Zero) Native.SetParent(hwnd, IntPtr.Zero);
            Host = IntPtr.Zero;
        }

        // 降级：没有桌面层，就把窗口压到最底下
        public static void BottomMost(IntPtr hwnd)
        {
            Native.SetWindowPos(hwnd, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }

        public static bool DesktopIsForeground()
        {
            var cls = new StringBuilder(64);
            Native.GetClassName(Native.GetForegroundWindow(), cls, cls.Capacity);
            string c = cls.ToString();
            return c == "Progman" || c == "WorkerW";
        }
    }
}

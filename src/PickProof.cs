using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TiantianMoyu
{
    /// <summary>
    /// Test hook: the picker fires 7s after launch; we then probe the real
    /// picker window on the REAL desktop and write the result to a file.
    /// Everything self-closes so the test is unattended and bounded.
    /// </summary>
    internal static class PickProof
    {
        static readonly StringBuilder _out = new StringBuilder();

        public static void Run()
        {
            try { File.Delete(License.PathOf("pickproof-result.txt")); } catch { }
            Application.EnableVisualStyles();
            var form = new ShellForm();
            _t = new System.Windows.Forms.Timer { Interval = 7000 };
            _t.Tick += (s, e) => { _t.Stop(); Start(form); };
            _t.Start();
            Application.Run(form);
        }

        static System.Windows.Forms.Timer _t;

        static void Start(ShellForm f)
        {
            // The picker call below blocks the UI thread until the picker closes, so the probe
            // must run on its own thread. It is a background thread so it never keeps the process
            // alive.
            var worker = new Thread(delegate() { Probe(f); }) { IsBackground = true };
            worker.Start();
            f.BeginInvoke((Action)(delegate()
            {
                try
                {
                    // PickMusic is private and is found by name, so renaming it makes this report
                    // "missing" instead of failing to compile.
                    var mi = typeof(ShellForm).GetMethod("PickMusic",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (mi == null) { _out.Append("PickMusic method missing\n"); return; }
                    // The picker closes only when the probe posts WM_CLOSE to it.
                    mi.Invoke(f, null);   // returns after the picker WM_CLOSE
                    lock (_out) _out.Append("picker closed after WM_CLOSE\n");
                }
                catch (Exception ex) { lock (_out) _out.Append("picker ERROR " + ex.Message + "\n"); }
            }));
        }

        static void Probe(ShellForm f)
        {
            // If the picker takes longer than this to open, the probe reports NOT FOUND.
            Thread.Sleep(8000);   // give the picker a moment to create its window
            IntPtr found = IntPtr.Zero;
            Native.EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                var sb = new StringBuilder(256);
                Native.GetWindowText(h, sb, sb.Capacity);
                // The search stops at the first top-level window whose title contains this text.
                if (sb.ToString().IndexOf("选一首本地音乐") >= 0) { found = h; return false; }
                return true;
            }, IntPtr.Zero);

            bool visible = false, foreground = false, isTop = false, shot = false, onPrimary = false;
            if (found == IntPtr.Zero) { _out.Append("picker NOT FOUND\n"); }
            else
            {
                visible = Native.IsWindowVisible(found);
                foreground = Native.GetForegroundWindow() == found;

                // GUARD: the picker must be ON the primary display, not stuck on a
                // secondary monitor the user can't reach.
                Native.RECT wr;
                if (Native.GetWindowRect(found, out wr))
                {
                    Rectangle primary = Screen.PrimaryScreen.WorkingArea;
                    // The 40px slack lets the frame or shadow spill past the work area. With a
                    // 0..1920 work area, Left = -8 still counts as on primary.
                    onPrimary = wr.Left >= primary.Left - 40 && wr.Right <= primary.Right + 40
                            && wr.Top >= primary.Top - 40 && wr.Bottom <= primary.Bottom + 40;
                    _out.Append("primary workarea=" + primary.Left + "," + primary.Top + "," + primary.Width + "x" + primary.Height + " onPrimary=" + onPrimary + "\n");
                    _out.Append("picker rect=" + wr.Left + "," + wr.Top + "," + wr.Right + "," + wr.Bottom + "\n");
                    var center = new Native.POINT { X = (wr.Left + wr.Right) / 2, Y = (wr.Top + wr.Bottom) / 2 };
                    IntPtr hit = Native.WindowFromPoint(center);
                    // Flag 2 is GA_ROOT. The hit may be a child control, so its top-level window
                    // is what gets compared.
                    IntPtr root = Native.GetAncestor(hit, 2);
                    isTop = root == found;   // picker is top-level at its visible center
                    _out.Append("center=" + center.X + "," + center.Y + " hit=" + hit + " root=" + root + "\n");
                }
                _out.Append("picker hwnd=" + found + " visible=" + visible + " isForeground=" + foreground + " topAtCenter=" + isTop + "\n");
                try
                {
                    Rectangle b = Screen.PrimaryScreen.Bounds;
                    using (var bmp = new Bitmap(b.Width, b.Height))
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(b.Left, b.Top, 0, 0, bmp.Size);
                        var dir = License.PathOf("art");
                        Directory.CreateDirectory(dir);
                        bmp.Save(Path.Combine(dir, "music-picker.png"), ImageFormat.Png);
                    }
                    shot = true;
                    _out.Append("shot art/music-picker.png\n");
                }
                catch (Exception ex) { _out.Append("shot FAILED " + ex.Message + "\n"); }

                Native.PostMessage(found, 0x10 /*WM_CLOSE*/, IntPtr.Zero, IntPtr.Zero);
            }
            // The UI thread appends once the picker has closed, so the report is finished under a lock.
            lock (_out)
            {
                _out.Append("visible=" + visible + " foreground=" + foreground + " top=" + isTop + " onPrimary=" + onPrimary + " shot=" + shot + "\n");
                // Foreground is only reported and does not decide pass or fail.
                _out.Append((visible && isTop && shot && onPrimary) ? "ALL CHECKS PASS" : "CHECKS FAILED");
                try { File.WriteAllText(License.PathOf("pickproof-result.txt"), _out.ToString(), new UTF8Encoding(false)); }
                catch { }
            }
            Thread.Sleep(300);
            // The exit code is always 0, so only the file tells pass from fail. The process ends on the UI
            // thread: ended from here, Mono stops the UI thread wherever it is, maybe inside its X lock, and
            // the forms' finalizers, which take that lock, kept the exit waiting 40 s or more.
            f.BeginInvoke((Action)(() => Environment.Exit(0)));
        }
    }
}

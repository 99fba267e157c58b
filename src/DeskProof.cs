/*
 * Runs a timed self-test of the desktop shell. Run starts a WinForms timer and the shell form, and
 * each tick moves Step one stage through a fixed sequence. The stages share static state: the step
 * counter, one flag per check, the frame count taken before hiding, a probe form and an output
 * buffer. Early stages wait for the page's host object and then send a real OS click plus
 * synthetic input messages. Later stages check hiding, clicks on the desktop while another window
 * is active, and clicks inside that window, then write the results file and exit.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TiantianMoyu
{
    // Self-test of the desktop-level shell: a real click becomes a WebView2 input event,
    // and a full-screen browser on the desktop no longer eats clicks aimed at other apps.
    static class DeskProof
    {
        /// <summary>
        /// mouse_event flags for left press and release; each simulated click sends both with a
        /// short delay between them.
        /// </summary>
        const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
        const uint MOUSEEVENTF_LEFTUP = 0x0004;

        /// <summary>
        /// One timer drives every stage; Next re-arms it, and stages 2, 5 and 6 stop it before
        /// their awaited delays so a tick cannot start the next stage while they are still running.
        /// </summary>
        static Timer _t;
        static Form _probe;
        static readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Incremented at the start of each Step; stage 1 sets it back to 0 to retry.
        /// </summary>
        static int _step;
        /// <summary>
        /// Frame counter read just before the hide message, compared in stage 4.
        /// </summary>
        static int _framesAtHide;
        /// <summary>
        /// One flag per check; the final verdict also requires the probe form to be visible.
        /// </summary>
        static bool _inputOk, _hideOk, _foregroundOk, _noPassThrough;

        public static void Run()
        {
            // Removes the previous result file so an earlier run's verdict is not left behind if
            // this run ends without writing one.
            try { File.Delete(License.PathOf("deskproof-result.txt")); } catch { }
            // The first tick comes 6 seconds after start, giving the shell and its page time to
            // load.
            _t = new Timer { Interval = 6000 };
            _t.Tick += (s, e) => Step();
            _t.Start();
            Application.EnableVisualStyles();
            // Blocks on the message loop; Step runs on the UI thread through timer ticks, and the
            // process ends through Environment.Exit.
            Application.Run(new ShellForm());
        }

        /// <summary>
        /// Returns ProofWeb of the first open ShellForm, or null when none is open.
        /// </summary>
        static CoreWebView2 Web()
        {
            foreach (Form f in Application.OpenForms)
            {
                var sf = f as ShellForm;
                if (sf != null) return sf.ProofWeb;
            }
            return null;
        }

        /// <summary>
        /// Stop followed by Start restarts the countdown, so the next tick comes ms after this
        /// call.
        /// </summary>
        static void Next(int ms)
        {
            _t.Interval = ms;
            _t.Stop();
            _t.Start();
        }

        /// <summary>
        /// Saves a PNG of the primary screen into the "art" folder; a failure is logged rather than
        /// thrown, so the test carries on.
        /// </summary>
        static void Shot(string name)
        {
            try
            {
                var b = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(b.Width, b.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Left, b.Top, 0, 0, bmp.Size);
                    string dir = License.PathOf("art");
                    Directory.CreateDirectory(dir);
                    bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
                }
                _out.Append("shot " + name + "\n");
            }
            catch (Exception e) { _out.Append("shot FAILED " + e.Message + "\n"); }
        }

        /// <summary>
        /// ExecuteScriptAsync returns JSON, so a String() result arrives quoted: "\"3\"" becomes 3.
        /// A null or non-numeric result becomes -1, which fails every &gt;= 1 check.
        /// </summary>
        static int Num(string s)
        {
            int n;
            return int.TryParse((s ?? "").Trim('"'), out n) ? n : -1;
        }

        /// <summary>
        /// async void because it is a timer handler; exceptions are caught inside and recorded in
        /// the results file.
        /// </summary>
        static async void Step()
        {
            _step++;
            var web = Web();
            try
            {
                if (_step == 1)
                {
                    // Without a web view this reads "null"; with one it holds the JSON-quoted
                    // typeof of the host object.
                    string ready = web != null ? await web.ExecuteScriptAsync("typeof window.TTMY_HOST") : "null";
                    _out.Append("step1 ready=" + ready + "\n");
                    // Retry: the counter goes back to 0, so the tick 1.2 s later increments it to
                    // 1 again.
                    if (ready.IndexOf("object") < 0) { _step = 0; Next(1200); return; }
                    Shot("desktop-01-background.png");
                    Next(300);
                }
                else if (_step == 2)
                {
                    // Real OS click through the desktop level.
                    _t.Stop();
                    var b = Screen.PrimaryScreen.Bounds;
                    // On a 1920x1080 screen at the origin this gives (660, 780): 300 px left of
                    // centre and 300 px above the bottom.
                    int x = b.Left + b.Width / 2 - 300, y = b.Top + b.Height - 300;
                    Native.SetCursorPos(x, y);
                    Native.mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(120);
                    Native.mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(400);
                    var cls = new StringBuilder(64);
                    // Records which window class took foreground after the real click.
                    Native.GetClassName(Native.GetForegroundWindow(), cls, cls.Capacity);
                    _out.Append("real click at " + x + "," + y + " foreground=" + cls
                        + " desktopFg=" + DesktopHost.DesktopIsForeground() + "\n");

                    if (web != null)
                    {
                        // Empties the page's DRIFT item list before the synthetic press.
                        await web.ExecuteScriptAsync("if(window.TTMY_HOST) TTMY_HOST.DRIFT.items.length=0");
                        // Screen centre relative to the bounds, e.g. 960,540 for 1920x1080.
                        int pcx = b.Width / 2, pcy = b.Height / 2;
                        // A down then an up message; stage 3 reads the resulting counters.
                        web.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"down\",\"x\":" + pcx + ",\"y\":" + pcy + "}");
                        web.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"up\",\"x\":" + pcx + ",\"y\":" + pcy + "}");
                    }
                    Next(900);
                }
                else if (_step == 3)
                {
                    // Each query falls back to -1 when its object is absent, so Num yields -1 and
                    // the check fails.
                    string d = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().down:-1)");
                    string c = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().click:-1)");
                    string f = await web.ExecuteScriptAsync("String(window.TTMY_HOST?window.TTMY_HOST.FOOD.list.length:-1)");
                    // Gives the #err element's display, 'none' if it is unset, or 'noerr' if there
                    // is no element; any value containing "block" fails the input check.
                    string err = await web.ExecuteScriptAsync("String((document.getElementById('err')||{}).style ? (document.getElementById('err').style.display||'none') : 'noerr')");
                    int down = Num(d), click = Num(c), food = Num(f);
                    // Passes only with at least one down, one click and one food item, and no
                    // error display containing "block".
                    _inputOk = down >= 1 && click >= 1 && food >= 1 && err.IndexOf("block") < 0;
                    _out.Append("bridge down=" + down + " click=" + click + " food=" + food + " err=" + err + " ok=" + _inputOk + "\n");

                    string frames = await web.ExecuteScriptAsync("String(window.__ttmyFrames||0)");
                    // Taken before the hide message so stage 4 counts only the frames drawn while
                    // hidden.
                    _framesAtHide = Num(frames);
                    web.PostWebMessageAsJson("{\"type\":\"ttmy.hide\",\"hidden\":true}");
                    Next(700);
                }
                else if (_step == 4)
                {
                    string frames = await web.ExecuteScriptAsync("String(window.__ttmyFrames||0)");
                    int n = Num(frames), delta = n - _framesAtHide;
                    // Allows at most one frame during the 700 ms wait: 120 to 121 passes, 120 to
                    // 130 fails.
                    _hideOk = delta <= 1;
                    _out.Append("hide frames " + _framesAtHide + " -> " + n + " delta=" + delta + " ok=" + _hideOk + "\n");
                    // Unhides the page before the window checks.
                    web.PostWebMessageAsJson("{\"type\":\"ttmy.hide\",\"hidden\":false}");

                    var b = Screen.PrimaryScreen.Bounds;
                    // Topmost orange form, 420x260 at offset (360, 250), acting as another
                    // application's window for stages 5 to 7.
                    _probe = new Form();
                    _probe.Text = "OTHER WINDOW TEST";
                    _probe.Width = 420; _probe.Height = 260;
                    _probe.StartPosition = FormStartPosition.Manual;
                    _probe.Location = new Point(b.Left + 360, b.Top + 250);
                    _probe.BackColor = Color.Orange;
                    _probe.ShowInTaskbar = false;
                    _probe.TopMost = true;
                    _probe.Show();
                    _probe.BringToFront();
                    Next(1400);
                }
                else if (_step == 5)
                {
                    _t.Stop();
                    string d = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().down:-1)");
                    int before = Num(d);
                    var b = Screen.PrimaryScreen.Bounds;
                    // Look along the bottom of the screen for a point that hit-tests as the desktop itself.
                    int hitX = b.Left + b.Width - 500, hitY = b.Top + b.Height - 300;
                    string hit = "";
                    // Samples nine points 170 px apart along one row, at x offsets 300, 470 …
                    // 1660; the first whose window class is a desktop class is chosen.
                    for (int i = 0; i < 9; i++)
                    {
                        int x = b.Left + 300 + i * 170, y = b.Top + b.Height - 300;
                        var p = new Native.POINT { X = x, Y = y };
                        var probeCls = new StringBuilder(64);
                        Native.GetClassName(Native.WindowFromPoint(p), probeCls, probeCls.Capacity);
                        var name = probeCls.ToString();
                        if (name == "SysListView32" || name == "Progman" || name == "WorkerW" || name == "SHELLDLL_DefView")
                        {
                            hitX = x; hitY = y; hit = name; break;
                        }
                    }
                    _out.Append("outside point " + hitX + "," + hitY + " hit=" + hit + "\n");
                    _out.Append("hitdiag " + hitX + "," + hitY + " " + ShellForm.HitDiag(hitX, hitY) + "\n");
                    // Makes the probe the foreground window, so the desktop click happens while
                    // another window is active.
                    if (_probe != null) { _probe.BringToFront(); Native.SetForegroundWindow(_probe.Handle); }
                    Native.SetCursorPos(hitX, hitY);
                    Native.mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(140);
                    Native.mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(450);
                    var cls = new StringBuilder(64);
                    Native.GetClassName(Native.GetForegroundWindow(), cls, cls.Capacity);
                    string d2 = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().down:-1)");
                    int after = Num(d2);
                    // Passes when the page's down counter rose, meaning the desktop click reached
                    // it even with the probe in the foreground.
                    _foregroundOk = after > before;
                    _out.Append("click with OTHER window fg=" + cls + " desktopFg=" + DesktopHost.DesktopIsForeground()
                        + " down " + before + " -> " + after + " ok=" + _foregroundOk + "\n");
                    Next(300);
                }
                else if (_step == 6)
                {
                    _t.Stop();
                    string d = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().down:-1)");
                    int before = Num(d);
                    var b = Screen.PrimaryScreen.Bounds;
                    // Offset (560, 380) falls inside the probe, which spans x 360–780 and y
                    // 250–510 relative to the screen.
                    int x = b.Left + 560, y = b.Top + 380;
                    if (_probe != null) { _probe.BringToFront(); Native.SetForegroundWindow(_probe.Handle); }
                    Native.SetCursorPos(x, y);
                    Native.mouse_event(MOUSEEVENTF_LEFTDOWN, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(140);
                    Native.mouse_event(MOUSEEVENTF_LEFTUP, 0, 0, 0, System.IntPtr.Zero);
                    await Task.Delay(400);
                    string d2 = await web.ExecuteScriptAsync("String(window.__shellInputStats?window.__shellInputStats().down:-1)");
                    int after = Num(d2);
                    // Passes only if the page saw no new down event from a click inside the probe.
                    _noPassThrough = after == before;
                    _out.Append("click INSIDE other window " + ShellForm.HitDiag(x, y) + " down " + before + " -> " + after
                        + " noPassThrough=" + _noPassThrough + "\n");
                    Next(300);
                }
                else if (_step >= 7)
                {
                    Shot("desktop-02-with-window.png");
                    // The probe must still report visible after both clicks.
                    bool probeShown = _probe != null && _probe.Visible;
                    _out.Append("probe visible=" + probeShown + " otherWindowClick=" + _foregroundOk + " noPassThrough=" + _noPassThrough + "\n");
                    // The verdict is the final line of the output.
                    _out.Append(_inputOk && _hideOk && probeShown && _foregroundOk && _noPassThrough ? "ALL CHECKS PASS" : "CHECKS FAILED");
                    try { File.WriteAllText(License.PathOf("deskproof-result.txt"), _out.ToString(), new UTF8Encoding(false)); } catch { }
                    // Ends the process directly; otherwise Application.Run would keep the shell
                    // running.
                    Environment.Exit(0);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as web being null in stages 3 to 6, records the message and
                // CHECKS FAILED, then writes the file and exits like the final stage.
                _out.Append("STEP ERROR " + e.Message + "\nCHECKS FAILED");
                try { File.WriteAllText(License.PathOf("deskproof-result.txt"), _out.ToString(), new UTF8Encoding(false)); } catch { }
                Environment.Exit(0);
            }
        }
    }
}

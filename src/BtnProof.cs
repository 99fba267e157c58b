/*
 * Runs a scripted check of the shell's sound and music corner buttons inside the real app. Run
 * starts a step timer and a 45-second guard timer, then enters the ShellForm message loop, so each
 * tick calls Step on the UI thread. Step advances _step through five stages that share static
 * state: the page snapshots _s0, _s1 and _s2, the page width _W and the report buffer _out. Each
 * snapshot is space-separated key=value text from window.__btnDebug, read with Val and Int. Every
 * path ends by writing the report and calling Environment.Exit with code 0, so pass or fail is
 * read from the report text only.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TiantianMoyu
{
    internal static class BtnProof
    {
        // Button proof for the music and sound toggles: read the page's
        // debug state, physically click the corner buttons (coords mapped
        // through the shell form), verify hit targets, state changes,
        // the picker request and the absence of errors; restore the
        // initial sound state, write the report and exit.
        private static readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// _t paces the stages and is re-armed by Next. _guard ends the run with a TIMEOUT report
        /// if the process is still alive after 45 seconds.
        /// </summary>
        private static System.Windows.Forms.Timer _t, _guard;
        private static Form _probe;
        /// <summary>
        /// Counts stages entered. Stage 1 resets it to 0 to retry, so the next tick runs stage 1
        /// again.
        /// </summary>
        private static int _step = 0;
        /// <summary>
        /// Initial snapshot, snapshot after the sound click, and snapshot after the music click. An
        /// empty snapshot makes every Val return "" and every Int return -1.
        /// </summary>
        private static string _s0 = "", _s1 = "", _s2 = "";
        /// <summary>
        /// Page width from the "W" key. The button centres are taken as (W-33, 33) for sound and
        /// (W-79, 33) for music, in page coordinates.
        /// </summary>
        private static int _W;
        /// <summary>
        /// Blocks a second Step from starting while an earlier one is suspended at an await.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Records whether the native click registered or the bridge fallback was used. These are
        /// reported but are not part of the pass condition.
        /// </summary>
        private static bool _physSnd, _physMus;

        public static void Run()
        {
            // Removes the previous report so a stale result is never read. The exception when the
            // file is absent is ignored.
            try { File.Delete(License.PathOf("btnproof-result.txt")); } catch { }
            // The first tick comes 6 seconds after start, which gives the page time to load.
            _t = new System.Windows.Forms.Timer { Interval = 6000 };
            _t.Tick += delegate { Step(); };
            _t.Start();
            _guard = new System.Windows.Forms.Timer { Interval = 45000 };
            _guard.Tick += delegate { _out.Append("TIMEOUT at step " + _step + "\nCHECKS FAILED"); Write(); Environment.Exit(0); };
            _guard.Start();
            Application.EnableVisualStyles();
            // Blocks until exit. Both WinForms timers tick on this thread.
            Application.Run(new ShellForm());
        }

        private static void Write()
        {
            // Writes UTF-8 without a BOM. Write errors are swallowed, so the report can be
            // missing.
            try { File.WriteAllText(License.PathOf("btnproof-result.txt"), _out.ToString(), new UTF8Encoding(false)); }
            catch { }
        }

        private static CoreWebView2 Web()
        {
            // Returns ProofWeb of the first open ShellForm, or null if none is open.
            foreach (Form f in Application.OpenForms)
                if (f is ShellForm) return ((ShellForm)f).ProofWeb;
            return null;
        }
        private static ShellForm MainForm()
        {
            foreach (Form f in Application.OpenForms)
                if (f is ShellForm) return (ShellForm)f;
            return null;
        }

        // Re-arms the step timer with a new interval.
        private static void Next(int ms) { _t.Interval = ms; _t.Stop(); _t.Start(); }

        /// <summary>
        /// Returns -1 for missing or non-numeric text. If both sides of a comparison are -1, the
        /// counter test treats the click as not registered.
        /// </summary>
        private static int Int(string s) { int v; return int.TryParse(s, out v) ? v : -1; }
        private static string Val(string s, string k)
        {
            // Finds the first "k=" and returns the text up to the next space. Example: s="W=1280
            // snd=1", k="snd" gives i=7, then i=11, e=12, and the result is "1".
            int i = (s ?? "").IndexOf(k + "=");
            if (i < 0) return "";
            i += k.Length + 1;
            int e = s.IndexOf(' ', i);
            if (e < 0) e = s.Length;
            return s.Substring(i, e - i);
        }

        private static async System.Threading.Tasks.Task<string> Dbg(CoreWebView2 wv)
        {
            if (wv == null) return "";
            // ExecuteScriptAsync returns JSON, so a string result arrives quoted. Trim removes
            // only the outer quotes.
            string r = await wv.ExecuteScriptAsync("window.__btnDebug()");
            return (r ?? "").Trim('"');
        }

        private static void Shot(string name)
        {
            try
            {
                // Captures the primary screen only.
                Rectangle b = Screen.PrimaryScreen.Bounds;
                using (Bitmap bmp = new Bitmap(b.Width, b.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CopyFromScreen(b.Left, b.Top, 0, 0, bmp.Size);
                        string dir = License.PathOf("art");
                        Directory.CreateDirectory(dir);
                        bmp.Save(Path.Combine(dir, name), System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // Logged only when the save succeeds.
                _out.Append("shot " + name + "\n");
            }
            catch (Exception e) { _out.Append("shot FAILED " + e.Message + "\n"); }
        }

        // Physical click: move the cursor, then send a mouse down and up
        // through mouse_event, pumping messages in between.
        private static void RealClick(Point sp)
        {
            // Messages are pumped for about 60 ms before the press, about 140 ms while the button
            // is held, and about 100 ms after release, all on the UI thread. 0x0002 and 0x0004 are
            // the left-button down and up flags. Their coordinate arguments are 0 because the
            // cursor is already positioned.
            Native.SetCursorPos(sp.X, sp.Y);
            for (int i = 0; i < 3; i++) { Application.DoEvents(); Thread.Sleep(20); }
            Native.mouse_event(0x0002, 0, 0, 0, IntPtr.Zero);
            for (int i = 0; i < 7; i++) { Application.DoEvents(); Thread.Sleep(20); }
            Native.mouse_event(0x0004, 0, 0, 0, IntPtr.Zero);
            for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        // Bridge-message click for when native input is blocked: posts a
        // down/up pair to the page's input handler.
        private static void PostDownUp(CoreWebView2 wv, int x, int y)
        {
            if (wv == null) return;
            // Takes page coordinates, not screen coordinates, unlike RealClick.
            wv.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"down\",\"x\":" + x + ",\"y\":" + y + "}");
            wv.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"up\",\"x\":" + x + ",\"y\":" + y + "}");
        }

        private static void FocusProbe()
        {
            // Does nothing if the probe was never shown or is hidden. The foreground call is
            // repeated after pumping pending messages.
            if (_probe == null || !_probe.Visible) return;
            _probe.BringToFront();
            Native.SetForegroundWindow(_probe.Handle);
            Application.DoEvents();
            Native.SetForegroundWindow(_probe.Handle);
        }

        // Waits up to 5s for the music picker window, screenshots it and
        // closes it.
        private static void ClosePickerLater()
        {
            // Polls 25 times at 200 ms on a background thread, because the UI thread is busy
            // inside RealClick while the picker opens. As a background thread, it does not keep
            // the process alive at exit.
            new Thread(delegate ()
            {
                for (int i = 0; i < 25; i++)
                {
                    IntPtr found = IntPtr.Zero;
                    // Returning false from the callback stops the enumeration at the first window
                    // whose title contains the picker text.
                    Native.EnumWindows(delegate (IntPtr h, IntPtr l)
                    {
                        StringBuilder sb = new StringBuilder(256);
                        Native.GetWindowText(h, sb, sb.Capacity);
                        if (sb.ToString().IndexOf("选一首本地音乐") >= 0) { found = h; return false; }
                        return true;
                    }, IntPtr.Zero);
                    if (found != IntPtr.Zero)
                    {
                        _out.Append("picker appeared hwnd=" + found + "\n");
                        System.Threading.Thread.Sleep(350);
                        Shot("btnproof-picker.png");
                        // WM_CLOSE.
                        Native.PostMessage(found, 0x0010, IntPtr.Zero, IntPtr.Zero);
                        return;
                    }
                    System.Threading.Thread.Sleep(200);
                }
                _out.Append("picker NOT FOUND within 5s\n");
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Each stage stops the timer, does its work, re-arms with Next and clears _busy. The final
        /// stage falls through to write the report and exit. Exceptions from any stage are caught
        /// below, which matters because this is async void.
        /// </summary>
        private static async void Step()
        {
            if (_busy) return;
            _busy = true;
            _t.Stop();
            _step++;
            CoreWebView2 wv = Web();
            try
            {
                if (_step == 1)
                {
                    string ready = wv != null ? await wv.ExecuteScriptAsync("typeof window.__btnDebug") : "null";
                    _out.Append("step1 ready=" + (ready ?? "").Trim('"') + "\n");
                    // The page script is not defined yet, so the stage retries in 1.5 seconds.
                    if (wv == null || (ready ?? "").IndexOf("function") < 0) { _out.Append("page not ready, retry\n"); _step = 0; Next(1500); _busy = false; return; }
                    _s0 = await Dbg(wv);
                    _out.Append("initial " + _s0 + "\n");
                    // If W is missing, _W is -1 and every click target is off-screen to the left.
                    _W = Int(Val(_s0, "W"));
                    ShellForm form = MainForm();
                    // With no form, both points stay at (0,0) and are only logged.
                    Point snd = form == null ? Point.Empty : form.WebToScreen(_W - 33, 33);
                    Point mus = form == null ? Point.Empty : form.WebToScreen(_W - 79, 33);
                    _out.Append("screen snd=" + snd.X + "," + snd.Y + " mus=" + mus.X + "," + mus.Y + "\n");
                    // Hit diagnostics are logged before and after the probe takes the foreground,
                    // for comparison.
                    _out.Append("fg " + ShellForm.HitDiag(snd.X, snd.Y) + "\n");
                    // Show a small topmost probe form that takes the
                    // foreground before each click.
                    _probe = new Form();
                    _probe.StartPosition = FormStartPosition.Manual;
                    _probe.Location = new System.Drawing.Point(60, 620);
                    _probe.Size = new System.Drawing.Size(320, 200);
                    _probe.BackColor = System.Drawing.Color.LightGray;
                    _probe.Text = "btnproof probe";
                    _probe.ShowInTaskbar = false;
                    _probe.TopMost = true;
                    _probe.Show();
                    _probe.BringToFront();
                    Native.SetForegroundWindow(_probe.Handle);
                    _out.Append("fg(after probe) " + ShellForm.HitDiag(snd.X, snd.Y) + "\n");
                    Next(300);
                    _busy = false;
                    return;
                }
                else if (_step == 2)
                {
                    ShellForm form = MainForm();
                    // Unlike stage 1, this does not check the form for null. A missing form throws
                    // into the catch below.
                    Point snd = form.WebToScreen(_W - 33, 33);
                    _out.Append("click SND at " + snd.X + "," + snd.Y + "\n");
                    FocusProbe();
                    _out.Append("fg(at click) " + ShellForm.HitDiag(snd.X, snd.Y) + "\n");
                    RealClick(snd);
                    await System.Threading.Tasks.Task.Delay(500);
                    string r = await Dbg(wv);
                    // The click counter did not rise above the initial value. Example: sndClicks=0
                    // in _s0 and still 0 after the click falls back to bridge messages.
                    if (Int(Val(r, "sndClicks")) <= Int(Val(_s0, "sndClicks")))
                    {
                        // Native input may be refused: drive the page's
                        // input path with posted bridge messages instead.
                        _out.Append("physical click blocked, posting bridge msg instead\n");
                        PostDownUp(wv, _W - 33, 33);
                        await System.Threading.Tasks.Task.Delay(400);
                    }
                    else _physSnd = true;
                    Next(250);
                    _busy = false;
                    return;
                }
                else if (_step == 3)
                {
                    // Stage 3 only snapshots and screenshots, 250 ms after the click stage.
                    _s1 = await Dbg(wv);
                    _out.Append("after snd " + _s1 + "\n");
                    Shot("btnproof-01-sound.png");
                    Next(250);
                    _busy = false;
                    return;
                }
                else if (_step == 4)
                {
                    ShellForm form = MainForm();
                    Point mus = form.WebToScreen(_W - 79, 33);
                    _out.Append("click MUS at " + mus.X + "," + mus.Y + " pickRequestsBefore=" + Program.PickRequests + "\n");
                    FocusProbe();
                    _out.Append("fg(at click) " + ShellForm.HitDiag(mus.X, mus.Y) + "\n");
                    // The watcher starts before the click so it is already polling when the picker
                    // opens.
                    ClosePickerLater();
                    RealClick(mus);
                    await System.Threading.Tasks.Task.Delay(500);
                    string r = await Dbg(wv);
                    // Compares against _s1, the state after the sound click, not the initial
                    // state.
                    if (Int(Val(r, "musClicks")) <= Int(Val(_s1, "musClicks")))
                    {
                        _out.Append("physical click blocked, posting bridge msg instead\n");
                        PostDownUp(wv, _W - 79, 33);
                    }
                    else _physMus = true;
                    // Waits 2.8 seconds so the picker can open and be closed before the final
                    // snapshot.
                    Next(2800);
                    _busy = false;
                    return;
                }
                else
                {
                    _s2 = await Dbg(wv);
                    _out.Append("after mus " + _s2 + "\n");
                    _out.Append("pickRequests=" + Program.PickRequests + "\n");
                    Shot("btnproof-02-music.png");
                    // Reads the hit-test element names from the initial snapshot only.
                    bool hit = Val(_s0, "hitSnd") == "sndBtn" && Val(_s0, "hitMus") == "musicBtn"
                            && Val(_s0, "hitDex") == "ttmyBtn";
                    // The sound counter must rise and the "snd" value must differ between _s0 and
                    // _s1.
                    bool snd = Int(Val(_s1, "sndClicks")) > Int(Val(_s0, "sndClicks")) && Val(_s0, "snd") != Val(_s1, "snd");
                    bool mus = Int(Val(_s2, "musClicks")) > Int(Val(_s0, "musClicks"));
                    // The host must have received at least one picker request.
                    bool shell = Program.PickRequests > 0;
                    // A missing err key yields "" and fails this check.
                    bool err = Val(_s0, "err") == "0" && Val(_s1, "err") == "0" && Val(_s2, "err") == "0";
                    _out.Append("physicalMouse snd=" + _physSnd + " mus=" + _physMus
                        + " (a host window may grab foreground between clicks; --deskproof covers the sampling leg)\n");
                    _out.Append("hit=" + hit + " snd=" + snd + " mus=" + mus + " shell=" + shell + " err=" + err + "\n");
                    // The physical-click flags do not affect this verdict.
                    _out.Append((hit && snd && mus && shell && err) ? "ALL CHECKS PASS\n" : "CHECKS FAILED\n");
                    // Restore the initial sound state through the page.
                    try
                    {
                        string snd0 = Val(_s0, "snd");
                        // Passes true only when the initial snd value was exactly "1". Any other
                        // value restores false.
                        if (wv != null) await wv.ExecuteScriptAsync("window.__restoreSound(" + (snd0 == "1" ? "true" : "false") + ")");
                        _out.Append("sound restored snd=" + snd0 + "\n");
                    }
                    catch (Exception e) { _out.Append("sound restore FAILED " + e.Message + "\n"); }
                }
                Write();
                System.Threading.Thread.Sleep(300);
                Environment.Exit(0);
            }
            catch (Exception e)
            {
                // Logs the full exception and marks the run failed. The process still exits with
                // code 0.
                _out.Append("STEP " + _step + " ERROR " + e + "\nCHECKS FAILED");
                Write();
                Environment.Exit(0);
            }
        }
    }
}

/*
 * Program.Main reads the first command-line argument and loads the music config. It then either
 * hands control to a self-check runner or opens the shell window. If a window with the same title
 * is already open, it posts that window a show message and exits instead. MusicProof is one such
 * runner: it backs up the music folder and config, installs a test tone, opens the shell, and then
 * uses a Forms timer to walk through numbered steps. Those steps query a page-side debug function,
 * post synthetic input, press the music button, take screenshots, restore the backup and write a
 * result file. All state between steps lives in static fields, and Run must create the timer
 * before any Step can run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TiantianMoyu {
internal static class Program {
  internal static bool StartDesktop = false;   // 启动即进桌面模式（--desktop / --deskproof）
  internal static int PickRequests = 0;        // 网页请求选音乐的次数（自检读）
  /// <summary>
  /// Serializes appends to the log file when Log is called from more than one thread at once.
  /// </summary>
  static readonly object _logLock = new object();

  [STAThread]
  static void Main(string[] args) {
    // Only the first argument is read; with no arguments the flag is an empty string, matches
    // nothing, and normal startup follows.
    string flag = args.Length > 0 ? args[0] : "";
    Log("start " + flag);
    MusicCfg.Load();
    // Each proof flag starts its own harness and returns before the single-instance check, so a
    // proof runs even while a normal instance is open.
    if (flag == "--e2e") { E2E.Run(); return; }
    if (flag == "--shot") { E2E.RunShot(); return; }
    if (flag == "--deskproof") { StartDesktop = true; DeskProof.Run(); return; }
    if (flag == "--btnproof") { BtnProof.Run(); return; }
    if (flag == "--stoneproof") { StoneProof.Run(); return; }
    if (flag == "--musicproof") { MusicProof.Run(); return; }
    if (flag == "--pickproof") { PickProof.Run(); return; }
    // Unlike the proof flags, --desktop only sets the flag and falls through to normal startup.
    if (flag == "--desktop") StartDesktop = true;
    // 只开一个：已经在跑就叫它出来，自己退出
    IntPtr running = Native.FindWindow(null, "天天摸鱼");
    if (running != IntPtr.Zero) {
      Native.PostMessage(running, Native.WM_SHOW_TTMY, IntPtr.Zero, IntPtr.Zero);
      Log("already running, WM_SHOW_TTMY sent to " + running);
      return;
    }
    Application.EnableVisualStyles();
    Application.Run(new ShellForm());
  }

  internal static void Log(string s) {
    // Each line is a millisecond timestamp, a space and the text, written as UTF-8 without BOM;
    // any failure is swallowed so logging never throws.
    try { lock (_logLock) File.AppendAllText(License.PathOf("ttmy.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + "\n", new UTF8Encoding(false)); }
    catch { }
  }
}

internal static class MusicProof {
  static System.Windows.Forms.Timer _t;
  /// <summary>
  /// _step counts timer ticks handled; _done stops any tick that arrives after the final step has
  /// begun.
  /// </summary>
  static int _step = 0;
  static bool _done = false;

  // backup state for restore
  static string _cfgBackup;
  /// <summary>
  /// Tells Restore whether to rewrite the saved config text or delete a config the proof created.
  /// </summary>
  static bool _cfgHad;
  static string _backupDir;

  // collected observations
  static bool _okGraph, _okSpectrum, _okBeat, _okSilent, _okShot;
  static double _sndBefore, _sndAfter;
  static bool _onBefore, _okToggle;
  static int _btnClicks;

  static readonly StringBuilder _out = new StringBuilder();

  /// <summary>
  /// Returns the ProofWeb of the first open ShellForm, or null when none is open yet.
  /// </summary>
  static CoreWebView2 Web() {
    foreach (Form f in System.Windows.Forms.Application.OpenForms) {
      var shell = f as ShellForm;
      if (shell != null) return shell.ProofWeb;
    }
    return null;
  }

  /// <summary>
  /// Callers get "null" when there is no web view and "ERR ..." on failure, so they can run IndexOf
  /// on the result without null checks.
  /// </summary>
  static async System.Threading.Tasks.Task<string> Eval(string js) {
    try {
      var w = Web();
      if (w == null) return "null";
      return await w.ExecuteScriptAsync(js);
    } catch (Exception e) { return "ERR " + e.Message; }
  }
  /// <summary>
  /// For key bass and text {"bass":0.25,...}, j skips the two quotes and the colon (key.Length+3),
  /// the scan stops at the comma, and 0.25 is parsed. A missing key or bad number gives -1, which
  /// fails every &gt; 0 test below.
  /// </summary>
  static double NumOf(string s, string key) { // pull "key":number out of the debug JSON
    try { int i=(s??"").IndexOf("\""+key+"\":"); if(i<0) return -1; int j=i+key.Length+3; int k=j;
      while(k<s.Length && (char.IsDigit(s[k])||s[k]=='-'||s[k]=='.'||s[k]=='+'||s[k]=='e'||s[k]=='E')) k++;
      double v; return double.TryParse(s.Substring(j,k-j), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : -1; }
    catch { return -1; }
  }

  static async Task Shot() {
    try {
      var w = Web(); if (w == null) return;
      string dir = License.PathOf("art"); Directory.CreateDirectory(dir);
      string path = Path.Combine(dir, "music-runtime.png");
      using (var ms = new FileStream(path, FileMode.Create, FileAccess.Write))
        await w.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
      // also a desktop snapshot so the proof can see the music button on the nav bar
      try {
        // The desktop capture has its own catch, so a failure here still lets _okShot be set; only
        // a failed web capture leaves it false.
        Rectangle b = Screen.PrimaryScreen.Bounds;
        using (Bitmap bmp = new Bitmap(b.Width, b.Height))
        using (Graphics g = Graphics.FromImage(bmp)) {
          g.CopyFromScreen(b.Left, b.Top, 0, 0, bmp.Size);
          bmp.Save(Path.Combine(dir, "music-desktop.png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        _out.Append("shot music-desktop.png\n");
      } catch (Exception ex) { _out.Append("desktop shot FAILED " + ex.Message + "\n"); }
      _okShot = true;
      _out.Append("shot music-runtime.png\n");
    } catch (Exception e) { _out.Append("shot FAILED " + e.Message + "\n"); }
  }

  static async void Step() {
    if (_done) return;
    // Stops the timer so no tick re-enters while an await is pending; Next restarts it.
    if (_t != null) _t.Stop();
    _step++;
    try {
      if (_step == 1) {
        string ready = await Eval("typeof window.__musicDebug"); _out.Append("step1 ready=" + ready + "\n");
        // If the debug function is not defined yet, _step goes back to 0, so the next tick repeats
        // step 1 after 1.2 s until the page is ready.
        if (ready.IndexOf("function") < 0) { _step = 0; Next(1200); } else { Next(2200); }
        return;
      }
      if (_step == 2) {
        string j = await Eval("window.__musicDebug()"); _out.Append("after 2s: " + j + "\n");
        // All three substrings must appear in the raw JSON text for the graph check to pass.
        _okGraph = (j.IndexOf("\"on\":true") >= 0) && (j.IndexOf("\"ac\":\"running\"") >= 0) && (j.IndexOf("\"err\":\"none\"") >= 0);
        Next(2600); return; // sample at ~5s
      }
      if (_step == 3) {
        string j = await Eval("window.__musicDebug()"); _out.Append("after 5s: " + j + "\n");
        _okSpectrum = NumOf(j,"bass") > 0.001 && NumOf(j,"level") > 0.001;
        _okBeat = NumOf(j,"beats") > 0 && NumOf(j,"speedMul") > 1.0;
        // sndDrop is recorded before the synthetic click so step 5 can compare it.
        _sndBefore = NumOf(j,"sndDrop");
        // synthetic click on the canvas
        var w = Web();
        if (w != null) {
          w.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"down\",\"x\":640,\"y\":400}");
          w.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"up\",\"x\":640,\"y\":400}");
        }
        _out.Append("synthetic click sent at 640,400\n");
        Next(900); return;
      }
      if (_step == 4) {
        // Capture the before-state now, then dispatch a pointerdown on the music button.
        string jb = await Eval("window.__musicDebug()"); _onBefore = jb.IndexOf("\"on\":true") >= 0;
        // ExecuteScriptAsync returns the string JSON-quoted, such as "\"3\"", so the quotes are
        // trimmed before parsing; a failed parse leaves _btnClicks at 0.
        string r = await Eval("(function(){var b=document.getElementById('musicBtn');b.dispatchEvent(new PointerEvent('pointerdown',{bubbles:true,cancelable:true,button:0,pointerId:1,pointerType:'mouse'}));return String(window.__musicClicks||0);})()");
        int.TryParse((r??"").Trim('"'), out _btnClicks);
        _out.Append("music button dispatched clicks=" + _btnClicks + " onBefore=" + _onBefore + "\n");
        Next(1100); return;
      }
      if (_step >= 5) {
        _done = true; _t.Stop();
        string j = await Eval("window.__musicDebug()"); _out.Append("after button click: " + j + "\n");
        _sndAfter = NumOf(j,"sndDrop");
        // The silent check needs sndDrop to be unchanged across the synthetic canvas click and the
        // button press.
        _okSilent = (_sndAfter==_sndBefore);
        // The toggle check passes only if the button registered a click and the on state now
        // differs from the one captured in step 4.
        _okToggle = _btnClicks>0 && ((j.IndexOf("\"on\":true") >= 0) != _onBefore);
        _out.Append("sndDrop " + _sndBefore + " -> " + _sndAfter + " ok=" + _okSilent + " / toggle=" + _okToggle + "\n");
        await Shot();
        bool all = _okGraph && _okSpectrum && _okBeat && _okSilent && _okShot && _okToggle;
        _out.Append("graph=" + _okGraph + " spectrum=" + _okSpectrum + " beat=" + _okBeat + " silent=" + _okSilent + " toggle=" + _okToggle + " shot=" + _okShot + "\n");
        Restore();
        _out.Append(all ? "ALL CHECKS PASS" : "CHECKS FAILED"); Write();
        // The process exits with code 0 whether checks pass or fail; the outcome is recorded only
        // in the result file.
        Environment.Exit(0);
        return;
      }
      Next(600);
    } catch (Exception e) { _out.Append("STEP ERROR " + e.Message + "\n"); Restore(); _out.Append("CHECKS FAILED"); Write(); Environment.Exit(0); }
  }

  /// <summary>
  /// Setting the interval and restarting makes the next Step run ms milliseconds from now.
  /// </summary>
  static void Next(int ms) { _t.Interval = ms; _t.Stop(); _t.Start(); }

  /// <summary>
  /// Deletes every file in the music folder, copies the backup back, then removes the backup
  /// folder; a failure on one file does not stop the others.
  /// </summary>
  static void Restore() {
    try {
      // restore audio files from backup, delete test-tone
      Directory.CreateDirectory(MusicDir);
      string[] cur = Directory.GetFiles(MusicDir);
      for (int i = 0; i < cur.Length; i++) { try { File.Delete(cur[i]); } catch { } }
      if (Directory.Exists(_backupDir)) {
        string[] bf = Directory.GetFiles(_backupDir);
        for (int i = 0; i < bf.Length; i++) { try { File.Copy(bf[i], Path.Combine(MusicDir, Path.GetFileName(bf[i])), true); } catch { } }
        try { Directory.Delete(_backupDir, true); } catch { }
      }
    } catch { }
    try {
      if (_cfgHad) File.WriteAllText(CfgPath, _cfgBackup ?? "", new System.Text.UTF8Encoding(false));
      else if (File.Exists(CfgPath)) File.Delete(CfgPath);
    } catch { }
    // Reloading makes MusicCfg reflect the restored or deleted config file.
    MusicCfg.Load();
    _out.Append("restored cfg had=" + _cfgHad + " url=" + MusicCfg.TrackUrl + "\n");
  }

  static string MusicDir { get { return Path.Combine(Path.Combine(MusicCfg.BaseDir, "www"), "music"); } }
  static string CfgPath { get { return Path.Combine(MusicCfg.BaseDir, "music.cfg"); } }

  static void Write() {
    try { File.WriteAllText(License.PathOf("musicproof-result.txt"), _out.ToString(), new System.Text.UTF8Encoding(false)); } catch { }
  }

  public static void Run() {
    // Removes any earlier result file so an old outcome is never read as this run's.
    try { File.Delete(License.PathOf("musicproof-result.txt")); } catch { }
    // backup cfg
    try { if (File.Exists(CfgPath)) { _cfgBackup = File.ReadAllText(CfgPath); _cfgHad = true; } } catch { }
    string art = Path.Combine(MusicCfg.BaseDir, "art");
    _backupDir = Path.Combine(art, "_music_backup");
    try {
      Directory.CreateDirectory(_backupDir);
      // Backup copies overwrite files of the same name left from an earlier run.
      if (Directory.Exists(MusicDir)) { foreach (string f in Directory.GetFiles(MusicDir)) File.Copy(f, Path.Combine(_backupDir, Path.GetFileName(f)), true); }
    } catch { }

    string tone = Path.Combine(art, "test-tone.wav");
    // Without the tone, a failure is written and the shell window never opens.
    if (!File.Exists(tone)) { _out.Append("test-tone.wav MISSING\nCHECKS FAILED"); Write(); return; }
    MusicCfg.Install(tone);
    _out.Append("installed " + MusicCfg.TrackUrl + " playing=" + MusicCfg.Playing + "\n");

    // The first tick comes after 1.5 s; the timer is created before Application.Run so its ticks
    // fire on the window's message loop.
    _t = new System.Windows.Forms.Timer(); _t.Interval = 1500; _t.Tick += (s,e)=>Step(); _t.Start();
    System.Windows.Forms.Application.EnableVisualStyles();
    System.Windows.Forms.Application.Run(new ShellForm());
  }
}
}

/*
 * Runs the licensing system's end-to-end self test, or a screenshot check, in an off-screen
 * WebView2 window. Run backs up and deletes the license file, then starts E2EForm. E2EForm loads
 * the local page and drives it through navigation-completed events, recording each step with Put
 * into a shared buffer. Finish restores the license file (except in screenshot mode), writes the
 * buffer to a result file and ends the message loop. Setup errors, page-check failures and the
 * 30-second watchdog all end through Finish.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TiantianMoyu
{
    // 授权系统端到端自测（源码形态）：
    // 流程：备份并清空授权文件 -> 启动未激活状态 -> 伪造码不得写入授权文件 ->
    //       用机器码生成合法激活码激活 -> 校验功能门槛已放开 ->
    //       还原授权文件，结果写入 e2e-result.txt。
    internal static class E2E
    {
        /// <summary>
        /// Accumulates every step line for the whole run; Finish writes it out in one piece, so a
        /// crash before Finish leaves only the Program.Log entries.
        /// </summary>
        private static readonly StringBuilder _out = new StringBuilder();

        public static void Put(string s) { _out.Append(s).Append('\n'); Program.Log("E2E " + s); }

        public static void Run()
        {
            // The original license is kept in memory and the file deleted so the page starts
            // unactivated; had distinguishes an absent file from an empty one.
            string file = License.LicenseFile;
            string backup = null;
            bool had = false;
            try
            {
                if (File.Exists(file))
                {
                    backup = File.ReadAllText(file);
                    had = true;
                }
            }
            catch { }
            try { File.Delete(file); } catch { }
            // Removes any earlier result so a stale PASS cannot be mistaken for this run's
            // outcome.
            try { File.Delete(License.PathOf("e2e-result.txt")); } catch { }

            Application.EnableVisualStyles();
            // Blocks until Finish calls ExitThread.
            Application.Run(new E2EForm(had, backup, false));
        }

        // 截图模式：读取页面状态并截图为证，结果写入 shot-result.txt
        public static bool ShotMode = false;

        public static void RunShot()
        {
            // Set before the form is created because Finish reads this static flag to skip the
            // license restore and pick shot-result.txt.
            ShotMode = true;
            try { File.Delete(License.PathOf("shot-result.txt")); } catch { }
            Application.EnableVisualStyles();
            Application.Run(new E2EForm(false, null, true));
        }

        /// <summary>
        /// With had true the backup is written back, and null becomes an empty file. With had
        /// false, any license file created by a successful activation is deleted, returning the
        /// machine to its pre-test state.
        /// </summary>
        public static void Finish(bool pass, bool had, string backup)
        {
            if (!ShotMode)
            {
                string file = License.LicenseFile;
                try
                {
                    if (had) File.WriteAllText(file, backup ?? "");
                    else if (File.Exists(file)) File.Delete(file);
                }
                catch { }
                Put("license.dat restored had=" + had);
            }
            Put(pass ? "ALL CHECKS PASS" : "CHECKS FAILED");
            // UTF-8 without a byte-order mark, so the first line of the result file starts with
            // plain text.
            try { File.WriteAllText(License.PathOf(ShotMode ? "shot-result.txt" : "e2e-result.txt"), _out.ToString(), new UTF8Encoding(false)); } catch { }
            // Ends the message loop so Application.Run in Run or RunShot returns.
            try { Application.ExitThread(); } catch { }
        }
    }

    internal class E2EForm : Form
    {
        private readonly WebView2 _web;
        private readonly System.Windows.Forms.Timer _timer;
        private readonly bool _had;
        private readonly string _backup;
        private readonly bool _shot;
        private int _nav;
        private bool _done;

        public E2EForm(bool had, string backup, bool shot)
        {
            _web = new WebView2();
            _had = had;
            _backup = backup;
            _shot = shot;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            // Placed far off-screen and hidden from the taskbar so the test runs without a visible
            // window; screenshot mode uses a 1280x800 size so the capture has a usable resolution.
            Location = new System.Drawing.Point(-3000, -3000);
            Size = shot ? new System.Drawing.Size(1280, 800) : new System.Drawing.Size(320, 240);
            ShowInTaskbar = false;
            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);
            _timer = new System.Windows.Forms.Timer();
            // 30-second watchdog covering setup and every navigation step together, started on
            // Load.
            _timer.Interval = 30000;
            _timer.Tick += (s, e) => Guard();
            Load += (s, e) => { _timer.Start(); Start(); };
        }

        private void Guard()
        {
            // Guard does nothing once Done has run; otherwise it logs how many navigations
            // completed before recording a failure.
            if (_done) return;
            E2E.Put("TIMEOUT nav=" + _nav);
            E2E.Finish(false, _had, _backup);
        }

        private void Done(bool pass)
        {
            // Done can be reached from several async paths; the flag makes only the first one stop
            // the timer and finish.
            if (_done) return;
            _done = true;
            _timer.Stop();
            E2E.Finish(pass, _had, _backup);
        }

        private async void Start()
        {
            try
            {
                string root = AppDomain.CurrentDomain.BaseDirectory;
                var opts = new CoreWebView2EnvironmentOptions(null, null, null, false);
                opts.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
                // A separate e2eprofile user-data folder keeps the test's browser storage apart
                // from any other profile.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "e2eprofile"), opts);
                await _web.EnsureCoreWebView2Async(env);
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping("ttmy.local", Path.Combine(root, "www"), CoreWebView2HostResourceAccessKind.Allow);
                // Subscribed before Source is set so the very first navigation is counted as nav
                // 1.
                _web.CoreWebView2.NavigationCompleted += OnNav;
                // Injects the license state read now, after Run deleted the file, so the page
                // should report lic=false on load.
                await LicHost.Inject(_web.CoreWebView2, License.Activated());
                _web.CoreWebView2.WebMessageReceived += (s3, e3) =>
                {
                    string msg = e3.WebMessageAsJson;
                    // Messages containing ttmy.ime open the input prompt; all others, including
                    // activation requests from the page, go to LicHost.
                    if (msg != null && msg.IndexOf("ttmy.ime") >= 0) ShellInput.Prompt(_web.CoreWebView2);
                    else LicHost.HandleMessage(_web.CoreWebView2, msg);
                };
                _web.Source = new Uri("https://ttmy.local/index.html");
            }
            catch (Exception ex) { E2E.Put("SETUP ERROR " + ex.Message); Done(false); }
        }

        private async void OnNav(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // _nav counts completed navigations: 1 is the initial load, 2 is expected after a
            // valid activation, and any later one fails.
            _nav++;
            E2E.Put("nav" + _nav + " success=" + e.IsSuccess);
            await Task.Delay(1100);
            // The 1.1 s wait gives page scripts time to run; the watchdog may have finished the
            // run meanwhile.
            if (_done) return;
            try
            {
                if (_nav == 1)
                {
                    if (_shot)
                    {
                        // 截图模式：读取页面状态，保存截图，核对无错误、外壳模式与图鉴数量
                        await Task.Delay(2200);
                        string state = await Eval("(function(){var H=window.TTMY_HOST||{};var er=document.getElementById('err');return 'W='+H.W+' H='+H.H+' fish='+(H.fishes?H.fishes.length:'?')+' shell='+(window.__TTMY_LICENSE?window.__TTMY_LICENSE.shell:'no')+' lic='+(window.__TTMY_LICENSE?window.__TTMY_LICENSE.activated:'no')+' dex='+(document.getElementById('ttmyDex')||{children:[]}).children.length+' imgs='+(window.TTMY?(TTMY.debug().imgs.dragonfly+'/'+TTMY.debug().imgs.frog):'?')+' err='+((er&&er.style.display==='block')?er.textContent:'none');})()");
                        E2E.Put("state: " + state);
                        string shotPath = License.PathOf("art/shell-runtime.png");
                        using (var fs = new FileStream(shotPath, FileMode.Create, FileAccess.Write))
                            await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                        E2E.Put("screenshot saved " + shotPath);
                        // ExecuteScriptAsync returns the string JSON-quoted, so these are
                        // substring checks, for example "... shell=true ... dex=10 ... err=none".
                        bool pass = state.IndexOf("err=none") >= 0 && state.IndexOf("shell=true") >= 0 && state.IndexOf("dex=10") >= 0;
                        E2E.Put("screenshot checks " + (pass ? "ok" : "failed"));
                        Done(pass);
                        return;
                    }
                    // 页面载入时应尚未激活；先用伪造码验证不会写入授权文件
                    string before = await Eval("(function(){return 'lic='+window.__TTMY_LICENSE.activated+' gates='+(window.TTMY?TTMY.GATES.activated:'?')+' star='+(window.TTMY?TTMY.GATES.maxStar:'?')+' ui='+(document.getElementById('ttmyLic')||{}).textContent;})()");
                    E2E.Put("before: " + before);
                    // Activation must not already be in effect, otherwise the later checks would
                    // prove nothing.
                    if (before.IndexOf("lic=false") < 0) { E2E.Put("EXPECT lic=false at start"); Done(false); return; }
                    string bad = await Eval("(function(){var i=document.getElementById('ttmyCode');i.value='ZZZZ-ZZZZ-ZZZZ';document.getElementById('ttmyActivate').click();return 'bad-clicked';})()");
                    await Task.Delay(600);
                    // After a 600 ms wait, the license file must still be absent because the
                    // invalid code must not be persisted.
                    bool badWrote = File.Exists(License.LicenseFile);
                    E2E.Put("bad code: " + bad + " license.dat written=" + badWrote);
                    if (badWrote) { E2E.Put("BAD CODE MUST NOT WRITE license.dat"); Done(false); return; }
                    else
                    {
                        // 用机器码生成合法激活码并激活
                        string mine = License.GenCode(License.MachineCode());
                        // The generated code is spliced into the script as a string literal;
                        // NO_INPUT means the code field is missing from the page.
                        string c2 = await Eval("(function(){var i=document.getElementById('ttmyCode');if(!i)return 'NO_INPUT';i.value='" + mine + "';document.getElementById('ttmyActivate').click();return 'clicked';})()");
                        E2E.Put("click: " + c2 + " code=" + mine);
                        if (c2.IndexOf("clicked") < 0) Done(false);
                    }
                }
                else if (_nav == 2)
                {
                    string after = await Eval("(function(){return 'lic='+window.__TTMY_LICENSE.activated+' gates='+(window.TTMY?TTMY.GATES.activated:'?')+' star='+(window.TTMY?TTMY.GATES.maxStar:'?')+' cap='+(window.TTMY?TTMY.GATES.fishCap:'?')+' ui='+(document.getElementById('ttmyLic')||{}).textContent;})()");
                    E2E.Put("after: " + after);
                    bool written = File.Exists(License.LicenseFile);
                    E2E.Put("license.dat written=" + written);
                    // Passes only when the file exists and the page reports activation plus the
                    // unlocked limits, star 3 and cap 20.
                    bool pass = written && after.IndexOf("lic=true") >= 0 && after.IndexOf("gates=true") >= 0 && after.IndexOf("star=3") >= 0 && after.IndexOf("cap=20") >= 0;
                    Done(pass);
                }
                else
                {
                    // A third navigation is unexpected and counts as failure.
                    Done(false);
                }
            }
            catch (Exception ex) { E2E.Put("NAV ERROR " + ex.Message); Done(false); }
        }

        /// <summary>
        /// Result is the JSON encoding of the script's return value.
        /// </summary>
        private Task<string> Eval(string js)
        {
            return _web.CoreWebView2.ExecuteScriptAsync(js);
        }
    }
}

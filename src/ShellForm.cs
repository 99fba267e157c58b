/*
 * Hosts a local web page in a borderless WebView2 window, with a tray icon and a system-wide boss
 * key. Tray items, the hotkey, window messages and keys all lead to a few toggles: ToggleBoss,
 * ToggleFullscreen and SetDesktopMode. Those toggles share flags such as _bossHidden,
 * _desktopMode, _fullscreen and _topPref. Native state goes to the page as JSON web messages:
 * music commands, click-sound setting, hide state, and in desktop mode the cursor input polled by
 * a timer. Messages from the page open the input box, drive the music controls or go to LicHost.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TiantianMoyu
{
    // 主窗口：置顶的无边框窗口，里面铺一个 WebView2，加载本地的小鱼。
    // 托盘常驻 + 老板键 + 窗口缩放/拖动。
    class ShellForm : Form
    {
        /// <summary>
        /// Stays null until InitWeb runs, and its CoreWebView2 stays null until
        /// EnsureCoreWebView2Async finishes, so every sender here checks both before posting.
        /// </summary>
        WebView2 _web;
        NotifyIcon _tray;
        /// <summary>
        /// Only the tray "退出" item sets this; otherwise OnFormClosing turns a user close into
        /// hiding the window.
        /// </summary>
        bool _reallyExit;
        bool _fullscreen;
        FormWindowState _prevState;
        Rectangle _prevBounds;     // 全屏前的窗口几何
        int _hotkeyId;
        string _hotkeyDesc = "";
        readonly string _wwwDir;

        bool _bossHidden;          // 老板键：藏起窗口
        bool _desktopMode;         // 图标模式：贴到桌面（WorkerW 嵌入 + 输入桥接）
        bool _degraded;            // 桌面层没拿到 → 降级成置底窗口
        Rectangle _windowBounds;   // 桌面模式切走前记下窗口几何
        Timer _bridge;             // 桌面模式输入桥接定时器
        Timer _reattach;           // 资源管理器重启后的重挂靠 timer（防抖）
        bool _lastDown;
        /// <summary>
        /// Out-of-range start values, so the first tick over the page always differs from them and
        /// reports a "move".
        /// </summary>
        int _lastX = -9999, _lastY = -9999;
        /// <summary>
        /// BridgeTick tests covering against this value from the previous tick, not the current
        /// foreground; zero means no snapshot yet.
        /// </summary>
        IntPtr _fgSnapshot = IntPtr.Zero; // 上一拍的前台窗口句柄
        /// <summary>
        /// Message id for the broadcast shell sends when the taskbar is recreated; zero if
        /// registration failed, and WndProc skips the check then.
        /// </summary>
        readonly uint _taskbarCreated;

        ToolStripMenuItem _menuDesktop;
        ToolStripMenuItem _menuTop;
        ToolStripMenuItem _menuMusic;
        ToolStripMenuItem _menuClickSound;
        ToolStripMenuItem[] _volItems;
        bool _topPref = true;              // 窗口模式下记住用户最后一次顶层偏好（桌面模式要拿掉，退出再还原）
        internal static bool ClickSound = false; // 点水面是否出声。默认关，托盘开关

        // 自检用：内嵌 WebView2 的 CoreWebView2
        public CoreWebView2 ProofWeb => _web == null ? null : _web.CoreWebView2;

        // 网页坐标 → 屏幕坐标
        public Point WebToScreen(int x, int y)
        {
            // Uses the WebView control's own origin, so (0,0) maps to the page's top-left corner
            // on screen, not the form's.
            return _web == null ? Point.Empty : _web.PointToScreen(new Point(x, y));
        }

        // 命中诊断：某屏幕点处"最上层窗口"是谁。自检证明"覆盖层挡输入"用的。
        internal static string HitDiag(int sx, int sy)
        {
            // Lists the foreground window's class and rectangle, the class of the window under the
            // point, and both covering checks, as one "key=value" string.
            IntPtr fg = Native.GetForegroundWindow();
            var fgCls = new System.Text.StringBuilder(64); Native.GetClassName(fg, fgCls, 64);
            Native.RECT fr; bool hasFr = Native.GetWindowRect(fg, out fr);
            var pt = new Native.POINT { X = sx, Y = sy };
            IntPtr hit = Native.WindowFromPoint(pt);
            var hCls = new System.Text.StringBuilder(64); Native.GetClassName(hit, hCls, 64);
            return "fg=" + fgCls + " rect=" + (hasFr ? (fr.Left + "," + fr.Top + "," + fr.Right + "," + fr.Bottom) : "none")
                + " hitWindowClass=" + hCls + " covered=" + ForegroundCovers(sx, sy)
                + " desktopFg=" + DesktopHost.DesktopIsForeground();
        }

        public ShellForm()
        {
            Text = "天天摸鱼";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            var wa = Screen.PrimaryScreen.WorkingArea;
            // Takes 72% of the primary work area and centers it; for a 1920x1040 work area at
            // (0,0) the casts give 1382x748 at (269,146).
            Width = (int)(wa.Width * 0.72);
            Height = (int)(wa.Height * 0.72);
            Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
            MinimumSize = new Size(420, 260);
            TopMost = true;

            ShowInTaskbar = true;            // 常驻托盘/任务栏，老板键藏起时自己切走
            BackColor = Color.FromArgb(16, 40, 48); // 深青底色：WebView 还没出画面前别白一闪

            _wwwDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www");
            _taskbarCreated = Native.RegisterWindowMessage("TaskbarCreated");
            Program.Log("ShellForm ctor, www=" + _wwwDir + " exists=" + Directory.Exists(_wwwDir));
            Shown += (s, e) =>
            {
                Program.Log("form Shown, visible=" + Visible + " bounds=" + Bounds + " startDesktop=" + Program.StartDesktop);
                // Desktop mode is entered here and not in the constructor because SetDesktopMode
                // returns early until the handle exists.
                if (Program.StartDesktop)
                {
                    SetDesktopMode(true);
                }
                else
                {
                    try
                    {
                        Native.ShowWindow(Handle, 9); // SW_RESTORE，强制弹出前台
                        WindowState = FormWindowState.Normal;
                        Activate();
                        BringToFront();
                        TopMost = true;
                        Native.SetForegroundWindow(Handle);
                        Program.Log("foreground requested, bounds=" + Bounds);
                    }
                    catch (Exception ex) { Program.Log("foreground failed: " + ex.Message); }
                }
            };
            FormClosed += (s, e) => Program.Log("form Closed, reason=" + e.CloseReason);

            // InitWeb is async void and returns at its first await, so the tray, hotkey and
            // shortcut are set up while WebView2 is still loading.
            InitWeb();
            InitTray();
            RegisterBossKey();
            EnsureDesktopShortcut();
        }

        async void InitWeb()
        {
            // Docked to fill the form, so the page covers the whole client area and the form's own
            // hit test and resize edges wrap around it.
            _web = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(_web);
            try
            {
                // 锁屏/上锁/开机启动时 LOCALAPPDATA 还没认证好 → E_ACCESSDENIED 0x80070005。
                // 把 UserDataFolder 定位到程序自己目录（exe 旁边），根本不碰 LOCALAPPDATA。
                string userData = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "userdata");
                Directory.CreateDirectory(userData);
                Program.Log("CreateAsync...");
                var opts = new CoreWebView2EnvironmentOptions();
                // 音乐自动播放：小窗口里允许不带手势直接出声
                opts.AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required";
                // Passing null as the browser folder lets WebView2 find the installed runtime; a
                // missing runtime throws here and goes to the catch below.
                var env = await CoreWebView2Environment.CreateAsync(null, userData, opts);
                Program.Log("EnsureCoreWebView2Async...");
                await _web.EnsureCoreWebView2Async(env);
                Program.Log("WebView2 ready, version=" + env.BrowserVersionString);

                // 虚拟域名映射：前端一律走 https://ttmy.local/xxx，不碰 file:// 协议
                _web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    "ttmy.local", _wwwDir, CoreWebView2HostResourceAccessKind.Allow);

                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                _web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Runs after every successful navigation, reloads included, so the page gets the
                // current music state and click-sound setting again each time.
                _web.CoreWebView2.NavigationCompleted += (s2, e2) => {
                    Program.Log("NavigationCompleted success=" + e2.IsSuccess + " status=" + e2.WebErrorStatus);
                    if (e2.IsSuccess) { MusicSend("init"); SendClickSound(); }
                };

                // Awaited before the message handler is attached and before navigation starts.
                await LicHost.Inject(_web.CoreWebView2, License.Activated());

                _web.CoreWebView2.WebMessageReceived += (s3, e3) => {
                    // Dispatch matches substrings of the raw JSON in this order, so
                    // "ttmy.music.pick" is tested before toggle, and anything unmatched, null
                    // included, goes to LicHost.
                    var je = e3.WebMessageAsJson;
                    // 前端请求弹出输入框：拉起输入框读取结果回灌
                    if (je != null && je.IndexOf("ttmy.ime") >= 0) { ShellInput.Prompt(_web.CoreWebView2); return; }
                    // 音乐：选文件 / 播放暂停
                    if (je != null && je.IndexOf("ttmy.music.pick") >= 0) {
                        Program.PickRequests++; Program.Log("webmsg ttmy.music.pick #" + Program.PickRequests); PickMusic(); return;
                    }
                    if (je != null && je.IndexOf("ttmy.music.toggle") >= 0) { MusicTogglePlay(); return; }
                    LicHost.HandleMessage(_web.CoreWebView2, je);
                };
                // Resolved through the virtual host mapping above to index.html in the www folder.
                _web.Source = new Uri("https://ttmy.local/index.html");
                Program.Log("navigate to index.html");
            }
            catch (Exception ex)
            {
                Program.Log("WebView2 FAILED: " + ex);
                MessageBox.Show("启动 WebView2 失败：\n" + ex.Message + "\n\n去微软官网搜「WebView2 运行时」装一次（免费）再开。",
                    "天天摸鱼", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                // Exits with code 2 after the message box closes, since the window is useless
                // without the page.
                Environment.Exit(2);
            }
        }

        void InitTray()
        {
            var menu = new ContextMenuStrip();
            _menuDesktop = new ToolStripMenuItem("贴到桌面（背景）");
            // The same item switches both ways, because its Checked state and text are updated by
            // SetDesktopMode.
            _menuDesktop.Click += (s, e) => SetDesktopMode(!_desktopMode);
            menu.Items.Add(_menuDesktop);
            menu.Items.Add("变回普通窗口", null, (s, e) => SetDesktopMode(false));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("收起来 / 叫出来", null, (s, e) => ToggleBoss());
            menu.Items.Add("全屏 (F11)", null, (s, e) => ToggleFullscreen());
            _menuTop = new ToolStripMenuItem("窗口置顶") { Checked = true, CheckOnClick = true };
            // Changing the check only remembers the choice in desktop mode; SetDesktopMode and
            // fullscreen exit apply _topPref later.
            _menuTop.CheckedChanged += (s, e) => {
                _topPref = _menuTop.Checked;
                if (!_desktopMode) TopMost = _topPref;
            };
            menu.Items.Add(_menuTop);
            menu.Items.Add("输入注册码…", null, (s, e) => { if (_web != null && _web.CoreWebView2 != null) ShellInput.Prompt(_web.CoreWebView2); });
            _menuClickSound = new ToolStripMenuItem("点水面出声（默认关）") { Checked = ClickSound, CheckOnClick = true };
            _menuClickSound.CheckedChanged += (s, e) => { ClickSound = _menuClickSound.Checked; SendClickSound(); };
            menu.Items.Add(_menuClickSound);
            menu.Items.Add("重新载入页面", null, (s, e) => ReloadPage());
            menu.Items.Add("打开页面文件夹", null, (s, e) => System.Diagnostics.Process.Start("explorer.exe", _wwwDir));
            menu.Items.Add(new ToolStripSeparator());
            _menuMusic = new ToolStripMenuItem("音乐");
            menu.Items.Add(_menuMusic);
            BuildMusicMenu();
            menu.Items.Add(new ToolStripSeparator());
            // Sets the flag first so OnFormClosing lets this close through instead of hiding to
            // the tray.
            menu.Items.Add("退出", null, (s, e) => { _reallyExit = true; Close(); });

            _tray = new NotifyIcon
            {
                Text = "天天摸鱼",
                Icon = SystemIcons.Application,
                Visible = true,
                ContextMenuStrip = menu,
            };
            _tray.DoubleClick += (s, e) => ToggleBoss();
            // OnFormClosing hides the icon. Without this, an Environment.Exit (the self-tests end
            // with one) finalizes the icon, and under Mono that waits for X events that only the
            // UI thread reads, so the exit took 40 s or failed.
            GC.SuppressFinalize(_tray);
        }

        // 音乐菜单：按当前状态重建
        void BuildMusicMenu()
        {
            if (_menuMusic == null) return;
            // Rebuilt from scratch after each music change, so labels, the play/pause text and
            // volume checks always match MusicCfg.
            _menuMusic.DropDownItems.Clear();
            string cur = MusicCfg.Title.Length > 0 ? MusicCfg.Title : "（未载入）";
            _menuMusic.DropDownItems.Add(new ToolStripMenuItem("当前：" + cur) { Enabled = false });
            _menuMusic.DropDownItems.Add("载入音乐文件…", null, (s, e) => PickMusic());
            _menuMusic.DropDownItems.Add(MusicCfg.Playing ? "暂停" : "播放", null, (s, e) => MusicTogglePlay());
            _menuMusic.DropDownItems.Add(new ToolStripSeparator());
            int[] vols = { 25, 50, 75, 100 };
            _volItems = new ToolStripMenuItem[vols.Length];
            for (int i = 0; i < vols.Length; i++)
            {
                // A fresh variable per iteration, so each click handler captures its own level; a
                // volume outside 25/50/75/100 leaves every item unchecked.
                int v = vols[i];
                var it = new ToolStripMenuItem("音量 " + v + "%") { Checked = MusicCfg.Volume == v };
                it.Click += (s, e) => SetMusicVolume(v);
                _volItems[i] = it;
                _menuMusic.DropDownItems.Add(it);
            }
            _menuMusic.DropDownItems.Add(new ToolStripSeparator());
            // Removing sends "stop" with the cleared track so the page drops it, then refreshes
            // the menu and tray text.
            _menuMusic.DropDownItems.Add("移除音乐", null, (s, e) => { MusicCfg.Remove(); MusicSend("stop"); BuildMusicMenu(); UpdateTrayText(); });
        }

        void PickMusic()
        {
            // A 1x1, nearly transparent, topmost form serves as the dialog owner, placed a quarter
            // across and a fifth down the work area, e.g. (480,208) for 1920x1040.
            using (var owner = new System.Windows.Forms.Form())
            {
                owner.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                owner.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                var wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                owner.Location = new System.Drawing.Point(wa.Left + wa.Width / 4, wa.Top + wa.Height / 5);
                owner.Size = new System.Drawing.Size(1, 1);
                owner.ShowInTaskbar = false;
                owner.TopMost = true;
                owner.Opacity = 0.01;
                owner.Show();
                owner.BringToFront();
                // Lets the owner be shown and raised before the modal dialog opens on top of it.
                System.Windows.Forms.Application.DoEvents();

                using (var dlg = new OpenFileDialog())
                {
                
                    dlg.Title = "选一首本地音乐";
                    dlg.Filter = "音频文件|*.mp3;*.wav;*.ogg;*.m4a;*.flac;*.aac|所有文件|*.*";
                    // Cancel or a failed install returns early, so the menu, page and tray text
                    // stay unchanged.
                    if (dlg.ShowDialog(owner) != DialogResult.OK) { owner.Hide(); return; }
                    if (!MusicCfg.Install(dlg.FileName)) { owner.Hide(); return; }
                }
                owner.Hide();
            }
            // Reached only after MusicCfg.Install succeeded; "load" sends the new track URL to the
            // page.
            BuildMusicMenu();
            MusicSend("load");
            UpdateTrayText();
        }

        void MusicTogglePlay()
        {
            // With no track loaded, play/pause opens the file picker instead of toggling.
            if (MusicCfg.TrackUrl.Length == 0) { PickMusic(); return; }
            // Saved before sending, so the stored state and the page agree even if the post fails.
            MusicCfg.Playing = !MusicCfg.Playing; MusicCfg.Save();
            MusicSend(MusicCfg.Playing ? "play" : "pause");
            BuildMusicMenu();
        }

        void SetMusicVolume(int v)
        {
            MusicCfg.Volume = v; MusicCfg.Save();
            MusicSend("vol");
            BuildMusicMenu();
        }

        void SendClickSound()
        {
            try
            {
                if (_web == null || _web.CoreWebView2 == null) return;
                // The page learns the current ClickSound value; this is sent after each navigation
                // and on each tray toggle.
                _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"ttmy.sndclick\",\"on\":" + (ClickSound ? "true" : "false") + "}");
            }
            catch (Exception ex) { Program.Log("sndclick send failed: " + ex.Message); }
        }

        // 音乐指令发网页
        void MusicSend(string action)
        {
            try
            {
                if (_web == null || _web.CoreWebView2 == null) return;
                // Every command carries the full state (action, track URL, volume, playing), so
                // the page can act on any single message by itself.
                string json = "{\"type\":\"ttmy.music\",\"a\":\"" + action + "\",\"url\":\"" + MusicCfg.TrackUrl
                    + "\",\"vol\":" + MusicCfg.Volume + ",\"playing\":" + (MusicCfg.Playing ? "true" : "false") + "}";
                _web.CoreWebView2.PostWebMessageAsJson(json);
                Program.Log("music send " + action + " url=" + MusicCfg.TrackUrl + " vol=" + MusicCfg.Volume);
            }
            catch (Exception ex) { Program.Log("music send failed: " + ex.Message); }
        }

        void UpdateTrayText()
        {
            if (_tray == null) return;
            // Desktop mode reads "置底窗口" when attaching failed and _degraded is set.
            string modeTxt = _desktopMode ? (_degraded ? "置底窗口" : "桌面背景") : "窗口模式";
            _tray.Text = "天天摸鱼 · " + modeTxt + " · 老板键 " + _hotkeyDesc;
        }

        void ReloadPage()
        {
            if (_web != null && _web.CoreWebView2 != null) _web.CoreWebView2.Reload();
        }

        // 系统级热键：不依赖窗口焦点，窗口藏起时照样管用
        void RegisterBossKey()
        {
            // Masked to 15 bits, so the id stays in the range RegisterHotKey allows for
            // application hotkeys.
            _hotkeyId = GetHashCode() & 0x7FFF;
            // 首选 Alt+` ；被占就退 Ctrl+Shift+B
            if (Native.RegisterHotKey(Handle, _hotkeyId, Native.MOD_ALT | Native.MOD_NOREPEAT, (uint)Keys.Oemtilde))
                _hotkeyDesc = "Alt + `";
            else if (Native.RegisterHotKey(Handle, _hotkeyId, Native.MOD_CONTROL | Native.MOD_SHIFT | Native.MOD_NOREPEAT, (uint)Keys.B))
                _hotkeyDesc = "Ctrl + Shift + B";
            else
                _hotkeyDesc = "（老板键注册失败，被占用）";
            UpdateTrayText();
        }

        // A recreated handle (ShowInTaskbar does that) loses its hotkey: register it again.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // _hotkeyId is zero until RegisterBossKey has run, so no hotkey is registered here
            // before the first call in the constructor.
            if (_hotkeyId != 0) RegisterBossKey();
        }
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Unregistered while the old handle is still valid; OnHandleCreated registers it again
            // on any new handle.
            Native.UnregisterHotKey(Handle, _hotkeyId);
            base.OnHandleDestroyed(e);
        }

        // 老板键：窗口藏起来 / 叫出来
        void ToggleBoss()
        {
            // Flips the flag first; every caller (hotkey, tray, close button, second launch)
            // toggles through here.
            _bossHidden = !_bossHidden;
            if (_bossHidden)
            {
                // The taskbar button is only added or removed in window mode, and in desktop mode
                // only visibility changes.
                if (!_desktopMode) ShowInTaskbar = false;
                Visible = false;
            }
            else
            {
                Visible = true;
                if (!_desktopMode) { ShowInTaskbar = true; WindowState = FormWindowState.Normal; Activate(); }
            }
            // 藏起或露出窗口都得通知网页
            NotifyHide(_bossHidden);
        }

        // 全屏：无边框窗口铺满当前屏幕
        void ToggleFullscreen()
        {
            // Leaves desktop mode first, which restores the saved window bounds before they are
            // recorded as _prevBounds.
            if (_desktopMode) SetDesktopMode(false); // 全屏和桌面模式互斥
            _fullscreen = !_fullscreen;
            if (_fullscreen)
            {
                _prevState = WindowState;
                _prevBounds = Bounds;
                // Takes the bounds of the monitor that holds most of the window, not always the
                // primary screen.
                var screen = Screen.FromHandle(Handle).Bounds;
                TopMost = true;
                Bounds = screen;
                BringToFront();
            }
            else
            {
                // Bounds go back first and WindowState after, so a maximized window is maximized
                // again from its old normal size.
                Bounds = _prevBounds;
                TopMost = _topPref;            // 全屏时强制置顶，退出后还原用户的置顶偏好
                WindowState = _prevState == FormWindowState.Maximized
                    ? FormWindowState.Maximized : FormWindowState.Normal;
            }
        }

        protected override void WndProc(ref Message m)
        {
            // Handles the message a second launch sends: a hidden window is shown, and in window
            // mode it is activated.
            if (m.Msg == (int)Native.WM_SHOW_TTMY)
            {
                // 再次启动 → 叫出来
                if (_bossHidden) ToggleBoss();
                if (!_desktopMode) Activate();
            }
            else if (_taskbarCreated != 0 && m.Msg == (int)_taskbarCreated)
            {
                // 资源管理器重启：桌面层会被重建，得重挂靠
                if (_desktopMode) ScheduleReattach();
            }
            else if (m.Msg == Native.WM_HOTKEY && m.WParam.ToInt32() == _hotkeyId)
            {
                ToggleBoss();
            }
            else if (m.Msg == Native.WM_NCHITTEST)
            {
                // Runs the default hit test first and changes only results on the client area, so
                // other areas keep their default handling.
                base.WndProc(ref m);
                if ((int)m.Result == Native.HTCLIENT && !_fullscreen)
                {
                    // 边缘命中测试：无边框窗口自己管缩放（左键按住拖边）
                    int lp = m.LParam.ToInt32();
                    // Screen coordinates are packed as signed 16-bit words, cast to short so
                    // negative positions on monitors left of or above the primary stay correct.
                    var p = PointToClient(new Point((short)(lp & 0xFFFF), (short)(lp >> 16)));
                    // An 8-pixel band on each edge resizes; with Width 800, x=795 gives r, and
                    // with y=3 too the corner case HTTOPRIGHT wins.
                    bool l = p.X < 8, r = p.X > Width - 8, t = p.Y < 8, b = p.Y > Height - 8;
                    if (l && t) m.Result = (IntPtr)Native.HTTOPLEFT;
                    else if (r && t) m.Result = (IntPtr)Native.HTTOPRIGHT;
                    else if (l && b) m.Result = (IntPtr)Native.HTBOTTOMLEFT;
                    else if (r && b) m.Result = (IntPtr)Native.HTBOTTOMRIGHT;
                    else if (l) m.Result = (IntPtr)Native.HTLEFT;
                    else if (r) m.Result = (IntPtr)Native.HTRIGHT;
                    else if (t) m.Result = (IntPtr)Native.HTTOP;
                    else if (b) m.Result = (IntPtr)Native.HTBOTTOM;
                }
                return;
            }
            base.WndProc(ref m);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F11 toggles at any time, while Escape is only taken in fullscreen, so otherwise it
            // still reaches the page.
            if (keyData == Keys.F11) { ToggleFullscreen(); return true; }
            if (keyData == Keys.Escape && _fullscreen) { ToggleFullscreen(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Ctrl+左键（任意位置）拖窗口：兜底，保证任何版式下都能挪窗口
            if (e.Button == MouseButtons.Left && ModifierKeys == Keys.Control && !_fullscreen)
            {
                // Releasing capture and sending the system move command hands the drag to Windows'
                // own move loop while the button is held.
                Native.ReleaseCapture();
                Native.SendMessage(Handle, Native.WM_SYSCOMMAND, (IntPtr)Native.SC_DRAGMOVE, IntPtr.Zero);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close (X button, Alt+F4) without _reallyExit is cancelled, and other
            // reasons such as shutdown close normally.
            if (!_reallyExit && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;                  // 点 X = 收进托盘，不退出
                if (!_bossHidden) ToggleBoss();
                return;
            }
            // Hides the tray icon before exit so it does not stay in the notification area.
            _tray.Visible = false;
            Native.UnregisterHotKey(Handle, _hotkeyId);
            base.OnFormClosing(e);
        }

        // ——— 桌面模式：底图贴到桌面（WorkerW 嵌入 + 输入桥接）———
        void SetDesktopMode(bool on)
        {
            // Repeat calls with the same state do nothing, and before the handle exists the call
            // is ignored with no state change.
            if (on == _desktopMode) return;
            if (!IsHandleCreated) return;
            if (on)
            {
                _windowBounds = Bounds;        // 记住窗口几何，变回来原样还原
                TopMost = false;
                // If attaching fails the window is kept at the bottom of the z-order instead, and
                // _degraded records it for the menu and tray text.
                bool ok = DesktopHost.Attach(Handle);
                _degraded = !ok;
                if (!ok) DesktopHost.BottomMost(Handle);
                _desktopMode = true;
                StartBridge();
                Program.Log("desktop mode ON workerW=" + (ok ? "yes" : "NO-degraded") + " bounds=" + Bounds + " host=" + DesktopHost.Host);
            }
            else
            {
                DesktopHost.Detach(Handle);
                _desktopMode = false;
                _degraded = false;
                StopBridge();
                // Restores the geometry saved when desktop mode was entered.
                Bounds = _windowBounds;
                TopMost = _topPref;            // 变回普通窗口 → 还原用户的置顶偏好
                // 补上 WS_EX_APPWINDOW
                int ex = (int)Native.GetWL(Handle, Native.GWL_EXSTYLE);
                ex |= 0x40000;
                Native.SetWL(Handle, Native.GWL_EXSTYLE, ex);
                Activate();
                NotifyHide(false);             // 变回来时让页面把时钟追平
                Program.Log("desktop mode OFF bounds=" + Bounds + " topMost=" + TopMost);
            }
            if (_menuDesktop != null)
            {
                _menuDesktop.Checked = on;
                _menuDesktop.Text = on ? (_degraded ? "桌面背景（降级：置底窗口）" : "桌面背景 ✓（点此变回窗口）") : "贴到桌面（背景）";
            }
            if (_menuTop != null) _menuTop.Enabled = !on; // 桌面模式下不置顶，菜单那项暂禁
            UpdateTrayText();
            // The balloon only shows when entering desktop mode with the window not boss-hidden;
            // any exception from it is ignored.
            if (on && !_bossHidden && _tray != null)
            {
                try { _tray.ShowBalloonTip(3500, "天天摸鱼", _degraded ? "没找到桌面层，已退化为置底窗口。右键托盘可变回普通窗口。" : "已贴到桌面，图标和其它窗口都在它上面。右键托盘可变回普通窗口。", ToolTipIcon.Info); } catch { }
            }
        }

        void StartBridge()
        {
            if (_bridge == null)
            {
                // Polls every 15 ms, because the page gets no mouse events directly in desktop
                // mode; this file only sends it these JSON messages.
                _bridge = new Timer { Interval = 15 };
                _bridge.Tick += BridgeTick;
            }
            // Resets tracking on each start so a button held from earlier is not reported as a
            // fresh press and no old foreground is used.
            _lastDown = false; _lastX = -9999; _lastY = -9999; _fgSnapshot = IntPtr.Zero;
            _bridge.Start();
        }
        void StopBridge() { if (_bridge != null) _bridge.Stop(); }

        internal static bool ForegroundCovers(int x, int y) { return ForegroundCovers(x, y, Native.GetForegroundWindow()); }
        // 某屏幕点是否被前台窗口盖住；前台是桌面壳时，只要命中的不是壳窗口就算盖住。
        internal static bool ForegroundCovers(int x, int y, IntPtr fg)
        {
            try
            {
                // No foreground window or no window under the point counts as not covered, and so
                // do exceptions.
                if (fg == IntPtr.Zero) return false;
                var pt = new Native.POINT { X = x, Y = y };
                IntPtr hitRaw = Native.WindowFromPoint(pt);
                if (hitRaw == IntPtr.Zero) return false;
                var hBuilder = new System.Text.StringBuilder(64);
                Native.GetClassName(hitRaw, hBuilder, 64);
                string hitClass = hBuilder.ToString();
                // Class names counted as part of the shell: desktop list view, its parent view,
                // Progman, WorkerW and the taskbar.
                bool hitShell = hitClass == "SysListView32" || hitClass == "SHELLDLL_DefView"
                             || hitClass == "Progman" || hitClass == "WorkerW" || hitClass == "Shell_TrayWnd";
                var fgBuilder = new System.Text.StringBuilder(64);
                Native.GetClassName(fg, fgBuilder, 64);
                string fgClass = fgBuilder.ToString();
                bool fgShell = fgClass == "Progman" || fgClass == "WorkerW" || fgClass == "SHELLDLL_DefView"
                              || fgClass == "SysListView32" || fgClass == "Shell_TrayWnd";
                // With the shell in front, any non-shell window under the point covers it; with an
                // app in front, only a hit on that app's window or its child does.
                if (fgShell) return !hitShell;
                if (hitShell) return false;
                // Hits on child controls are resolved to their top-level window before being
                // compared with the foreground handle.
                IntPtr hitRoot = Native.GetAncestor(hitRaw, 2); // GA_ROOT
                return hitRoot == fg || hitRaw == fg;
            }
            catch { return false; }
        }

        void BridgeTick(object s, EventArgs e)
        {
            if (_bossHidden || _web == null || _web.CoreWebView2 == null) return;
            // Nothing is sent while hidden, before WebView2 is ready, or if the cursor position
            // can't be read.
            if (!Native.GetCursorPos(out Native.POINT sp)) return;
            IntPtr fgReal = Native.GetForegroundWindow();
            // The first tick after StartBridge has no snapshot and uses the current foreground;
            // later ticks use the previous tick's value.
            IntPtr fg = _fgSnapshot != IntPtr.Zero ? _fgSnapshot : fgReal;
            if (fgReal != IntPtr.Zero) _fgSnapshot = fgReal;
            if (ForegroundCovers(sp.X, sp.Y, fg)) return; // 被前台窗口挡住：事件让给它
            Point wp = _web.PointToClient(new Point(sp.X, sp.Y));
            int wx = wp.X, wy = wp.Y;
            // Leaving the page with the button held sends one "up" at the outside position, e.g.
            // (-3,120), so the page doesn't keep a stuck press.
            if (wx < 0 || wy < 0 || wx >= _web.Width || wy >= _web.Height)
            {
                if (_lastDown) { _lastDown = false; PostInput("up", wx, wy); }
                return;
            }
            // The high bit of GetAsyncKeyState means the left button is down right now, whichever
            // window has focus.
            bool down = (Native.GetAsyncKeyState(Native.VK_LBUTTON) & 0x8000) != 0;
            string t = null;
            // One event per tick at most: a press or release edge comes before a move, and an
            // unchanged position with no edge sends nothing.
            if (down && !_lastDown) t = "down";
            else if (!down && _lastDown) t = "up";
            else if (wx != _lastX || wy != _lastY) t = "move";
            _lastDown = down; _lastX = wx; _lastY = wy;
            if (t != null) PostInput(t, wx, wy);
        }

        void PostInput(string t, int x, int y)
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            try { _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"" + t + "\",\"x\":" + x + ",\"y\":" + y + "}"); }
            catch { }
        }

        // 窗口藏起/露出时通知网页
        void NotifyHide(bool hidden)
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            try { _web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"ttmy.hide\",\"hidden\":" + (hidden ? "true" : "false") + "}"); }
            catch { }
        }

        // 资源管理器重启后防抖地重挂靠桌面层
        void ScheduleReattach()
        {
            Program.Log("TaskbarCreated, schedule reattach");
            if (_reattach == null)
            {
                // Debounce: each TaskbarCreated restarts the 1.2-second wait, so a burst of
                // restarts leads to one reattach after the last.
                _reattach = new Timer { Interval = 1200 };
                _reattach.Tick += (s2, e2) =>
                {
                    _reattach.Stop();
                    if (!_desktopMode) return;
                    bool ok = DesktopHost.Attach(Handle);
                    _degraded = !ok;
                    if (!ok) DesktopHost.BottomMost(Handle);
                    Program.Log("reattach workerW=" + ok);
                };
            }
            // Stop then Start resets the interval if a reattach was already waiting.
            _reattach.Stop();
            _reattach.Start();
        }

        // 放一个桌面快捷方式让用户一键回来
        static void EnsureDesktopShortcut()
        {
            try
            {
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "天天摸鱼.lnk");
                // An existing shortcut is kept as it is, even if it points elsewhere.
                if (File.Exists(lnk)) return; // 已有就别动，不覆盖用户自己改过的
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return;
                // Late-bound COM through the WScript.Shell ProgID; any failure here is swallowed
                // and no shortcut is made.
                object shell = Activator.CreateInstance(t);
                var sc = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                var scT = sc.GetType();
                scT.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { Application.ExecutablePath });
                scT.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { AppDomain.CurrentDomain.BaseDirectory });
                scT.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, sc, new object[] { "天天摸鱼" });
                scT.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, sc, null);
            }
            catch { }
        }
    }
}

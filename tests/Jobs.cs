/*
 * End-to-end tests that drive the whole program the way its users do. Each test starts it with
 * App.StartMain and disposes it at the end. Input comes through X tools: xdotool clicks and keys
 * at screen coordinates, tray menu items picked by index, and text typed into native dialogs.
 * Results are read from the page through Eval, from the program's log and output, from window
 * geometry and from the files beside the program. Those files (license.dat, music.cfg, www/music)
 * outlive a run, so tests that touch them clear them before and after. The window is expected at
 * 1382x777, centred on a 1920x1080 screen.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TiantianMoyu;
using Xunit;

// One test for each use of the program, each starting it as its users do and reading what it shows and writes.
[Collection("app")]
public class Jobs
{
    const int W = 1382; // page width after a normal start (72% of 1920)
    static string Lic { get { return App.FilePath("license.dat"); } }
    /// <summary>
    /// Reads the digits after the first "key=" in a debug string. For example, "air=1 clicks=0"
    /// with key "air" gives 1. A key that is absent makes int.Parse fail, so the test fails.
    /// </summary>
    static int Num(string debug, string key) { return int.Parse(Regex.Match(debug, key + "=(\\d+)").Groups[1].Value); }
    /// <summary>
    /// Every page load logs one successful NavigationCompleted. A fresh start therefore counts 1,
    /// and 2 means exactly one reload since start.
    /// </summary>
    static int Navs(App a) { return Regex.Matches(a.Log, "NavigationCompleted success=True").Count; }
    /// <summary>
    /// Keeps only the visibility flag that App.Window reports and drops the geometry.
    /// </summary>
    static bool Shown() { bool v; App.Window(out v); return v; }
    static string Tree() { return App.Sh("xwininfo -root -tree"); }
    // the tray icon's text, shown as a tooltip window while the pointer rests on it
    static string TrayText() { return App.Sh("xdotool mousemove 1907 13; sleep 1.5; xwininfo -root -tree | grep '天天摸鱼 ·'"); }

    [Fact]
    public void StartShowsThePondWindowWithATrayIcon()
    {
        using (var a = App.StartMain())
        {
            bool shown;
            // 1382 is 72% of 1920 (1382.4, rounded down), and 777 is 1382 scaled to 16:9. Centring
            // gives x = (1920 - 1382) / 2 = 269 and y = (1080 - 777) / 2 = 151.5, which truncates
            // to 151.
            Assert.Equal(new[] { 269, 151, 1382, 777 }, App.Window(out shown));
            Assert.True(shown);
            Assert.Contains("foreground requested", a.Log);
            Assert.Equal("3", a.Eval("TTMY_HOST.fishes.length"));
            Assert.Contains("24x24+0+0", App.Sh("xwininfo -tree -name panel")); // the icon docked in the tray
            Assert.Contains("\"天天摸鱼 · 窗口模式 · 老板键 Alt + `\"", TrayText());
        }
    }

    [Fact]
    public void ClickOnTheWaterDropsFoodThatFishEat()
    {
        using (var a = App.StartMain())
        {
            a.Eval("TTMY_HOST.DRIFT.items.length=0"); // a click on a leaf only nudges it
            // Five clicks along y = 450 at x = 300, 450, 600, 750 and 900. The water is cleared of
            // drifting items first, so every click lands on open water and drops a pellet.
            for (int i = 0; i < 5; i++) App.Click(300 + i * 150, 450);
            Assert.NotEqual("0", a.Eval("TTMY_HOST.FOOD.list.length"));
            // The start shows 3 fish. A fourth fish appearing is taken as proof that the pellets
            // were eaten, and the food list must then be empty.
            Assert.True(App.Until(() => a.Eval("TTMY_HOST.fishes.length") == "4", 40), "no new fish after 5 pellets");
            Assert.Equal("0", a.Eval("TTMY_HOST.FOOD.list.length"));
        }
    }

    [Fact]
    public void StoneFliesSplashesAndSettles()
    {
        using (var a = App.StartMain())
        {
            // The page's top-bar buttons sit at fixed offsets from the page's right edge, 46 px
            // apart: W-171, W-125, W-79 and W-33.
            App.Click(W - 171, 33);
            // Right after the click, the stone must be counted in the air. The remaining counters
            // are read only after 4 s, once it has landed.
            Assert.Equal(1, Num(a.Eval("__stoneDebug()"), "air"));
            Thread.Sleep(4000);
            string d = a.Eval("__stoneDebug()");
            foreach (var k in new[] { "clicks", "drops", "snd", "audio", "settled" }) Assert.Equal(1, Num(d, k));
            Assert.True(Num(d, "startles") >= 3 && Num(d, "rings") >= 3 && Num(d, "peak") > 2, d);
            Assert.Equal(4, Num(d, "left"));
            Assert.Equal(0, Num(d, "food"));
        }
    }

    [Fact]
    public void PanelShowsTheDexAndTheMachineCode()
    {
        using (var a = App.StartMain())
        {
            App.Click(W - 125, 33);
            Assert.Equal("true", a.Eval("document.getElementById('ttmyLic').offsetParent!==null"));
            Assert.Equal("10", a.Eval("document.getElementById('ttmyDex').children.length"));
            string lic = a.Eval("document.getElementById('ttmyLic').textContent");
            Assert.Contains("未激活", lic);
            Assert.Contains(License.MachineCode(), lic);
        }
    }

    [Fact]
    public void ActivateInThePage()
    {
        // The licence file is removed so the program starts unactivated. It is removed again at
        // the end so later tests also start unactivated.
        File.Delete(Lic);
        using (var a = App.StartMain())
        {
            App.Click(W - 125, 33);
            a.Click("ttmyActivate"); // empty: a hint, nothing sent
            a.Eval("document.getElementById('ttmyCode').value='ZZZZ-ZZZZ-ZZZZ'");
            a.Click("ttmyActivate");
            // A wrong code must be refused by the page's path, show the invalid-code text in the
            // panel and write no licence file.
            Assert.True(a.WaitLog("page activate ok=False", 10));
            Assert.DoesNotContain("page activate ok=True", a.Log);
            Assert.Contains("注册码无效", a.Eval("document.getElementById('ttmyLic').textContent"));
            Assert.False(File.Exists(Lic));
            // The right code is entered in lower case. Activation must accept any letter case, as
            // RuleTests also requires.
            a.Eval("document.getElementById('ttmyCode').value='" + License.GenCode(License.MachineCode()).ToLower() + "'");
            a.Click("ttmyActivate");
            // A successful activation reloads the page, which makes the count of completed
            // navigations reach 2. The extra second gives the reloaded page time before the file
            // and the gates are checked.
            Assert.True(App.Until(() => Navs(a) == 2, 15), "no reload after activation");
            Thread.Sleep(1000);
            Assert.True(File.Exists(Lic));
            // After the reload the page's gates must reflect the activated licence.
            Assert.Equal("[true,3,20]", a.Eval("[TTMY.GATES.activated,TTMY.GATES.maxStar,TTMY.GATES.fishCap]"));
            Assert.Contains("pro=1", a.Eval("__stoneDebug()"));
        }
        File.Delete(Lic);
    }

    [Fact]
    public void ActivateInTheNativeDialog()
    {
        File.Delete(Lic);
        using (var a = App.StartMain())
        {
            // Tray menu items are picked by their position in the menu. The trailing comments give
            // each item's label.
            App.Tray(6); // 输入注册码…
            App.Type("天天摸鱼 · 激活", "ZZZZ-ZZZZ-ZZZZ");
            // The wrong code goes through the native dialog path, which logs "native activate"
            // instead of "page activate".
            Assert.True(a.WaitLog("native activate ok=False", 10));
            Assert.False(File.Exists(Lic));
            App.Click(W - 125, 33);
            a.Click("ttmyCode"); // the page's code field asks for the host's dialog (ttmy.ime)
            App.Type("天天摸鱼 · 激活", License.GenCode(License.MachineCode()));
            Assert.True(a.WaitLog("native activate ok=True", 10));
            Assert.True(File.Exists(Lic));
            Assert.True(App.Until(() => Navs(a) == 2, 15), "no reload after activation");
            Thread.Sleep(1000);
            Assert.Equal("true", a.Eval("__TTMY_LICENSE.activated"));
        }
        File.Delete(Lic);
    }

    [Fact]
    public void MusicLoadsPlaysAndItsSettingsPersist()
    {
        // Removing music.cfg and the copied tracks makes the first load start from the default
        // settings (volume 75).
        string cfg = App.FilePath("music.cfg"), dir = App.FilePath("www/music");
        File.Delete(cfg);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        using (var a = App.StartMain())
        {
            App.MusicMenu(2); // 载入音乐文件…
            App.Type("选一首本地音乐", Path.Combine(App.Root, "src", "art", "test-tone.wav"));
            Assert.True(App.Until(() => File.Exists(cfg), 10));
            // music.cfg holds three newline-ended lines in a fixed order. Loading a track records
            // its file name, starts playback and keeps the default volume.
            Assert.Equal("file=test-tone.wav\nplaying=1\nvolume=75\n", File.ReadAllText(cfg));
            // The loaded track is copied into www/music beside the program, where the page can
            // reach it.
            Assert.True(File.Exists(Path.Combine(dir, "test-tone.wav")));
            Assert.True(App.Until(() => a.Eval("__musicDebug().on") == "true", 10));
            App.MusicMenu(3); // 暂停
            Assert.Contains("playing=0", File.ReadAllText(cfg));
            Assert.Equal("false", a.Eval("__musicDebug().on"));
            App.MusicMenu(4); // 音量 25%
            Assert.Contains("volume=25", File.ReadAllText(cfg));
            App.Click(W - 79, 33); // the page's music button plays again
            Assert.True(App.Until(() => File.ReadAllText(cfg).Contains("playing=1"), 5));
            Assert.True(App.Until(() => a.Eval("__musicDebug().on") == "true", 10));
            App.MusicMenu(8); // 移除音乐
            // Removing the track clears the file name and stops playback but keeps the volume
            // chosen earlier. The copied file must also be deleted.
            Assert.Equal("file=\nplaying=0\nvolume=25\n", File.ReadAllText(cfg));
            Assert.Empty(Directory.GetFiles(dir));
            Assert.Equal("false", a.Eval("__musicDebug().on"));
        }
        File.Delete(cfg);
    }

    [Fact]
    public void SoundSwitchesInThePageAndTheTray()
    {
        using (var a = App.StartMain())
        {
            // The page's sound button toggles snd, first off and then back on.
            App.Click(W - 33, 33);
            Assert.Contains("snd=0", a.Eval("__btnDebug()"));
            App.Click(W - 33, 33);
            Assert.Contains("snd=1", a.Eval("__btnDebug()"));
            a.Eval("TTMY_HOST.DRIFT.items.length=0"); // a click on a leaf only nudges it
            App.Click(500, 500);
            Assert.Equal("0", a.Eval("__musicDebug().sndDrop")); // the click sound is off by default
            App.Tray(7); // 点水面出声
            App.Click(700, 500);
            Assert.Equal("1", a.Eval("__musicDebug().sndDrop"));
        }
    }

    [Fact]
    public void DesktopModeFeedsThePageAndGoesBack()
    {
        using (var a = App.StartMain())
        {
            App.Tray(1); // 贴到桌面（背景）
            // On this display the program finds no desktop layer. It is expected to fall back to a
            // bottom-most window and to say so in a balloon and in the tray text.
            Assert.True(a.WaitLog("desktop mode ON workerW=NO-degraded", 5));
            Assert.Contains("\"没找到桌面层，已退化为置底窗口。右键托盘可变回普通窗口。\"", Tree()); // the balloon
            // The bridge's count of mouse-down events is read first, so the check below can see
            // the held click raise it.
            string down = a.Eval("__shellInputStats().down");
            // another window in front, a click held as a person does: the input bridge passes it on
            App.Sh("xdotool windowfocus $(xwininfo -name panel | awk '/Window id/{print $4}') sleep 0.5 mousemove 869 551 mousedown 1 sleep 0.15 mouseup 1");
            Assert.True(App.Until(() => a.Eval("__shellInputStats().down") != down, 3));
            Assert.Contains("天天摸鱼 · 置底窗口", TrayText());
            App.Tray(2); // 变回普通窗口
            // Leaving desktop mode must restore the window's original bounds and its topmost
            // state.
            Assert.True(a.WaitLog("desktop mode OFF bounds={X=269,Y=151,Width=1382,Height=777} topMost=True", 5));
            Assert.Contains("天天摸鱼 · 窗口模式", TrayText());
        }
        // Starting with --desktop must enter desktop mode at once, through the same fallback.
        using (var b = App.StartMain("--desktop"))
            Assert.Contains("desktop mode ON workerW=NO-degraded", b.Log);
    }

    [Fact]
    public void BossKeyTrayAndCloseHideAndShow()
    {
        using (var a = App.StartMain())
        {
            // Alt+grave is the boss key (Alt + ` in the tray text). Each press toggles the window.
            App.Sh("xdotool key alt+grave");
            Assert.True(App.Until(() => !Shown(), 3));
            string f = a.Eval("__ttmyFrames");
            Thread.Sleep(1000);
            // While hidden, the page may draw at most one more frame in a second, so hiding must
            // also stop its drawing.
            Assert.True(int.Parse(a.Eval("__ttmyFrames")) - int.Parse(f) <= 1, "the page still draws while hidden");
            App.Sh("xdotool key alt+grave");
            Assert.True(App.Until(Shown, 3));
            App.Tray(3); // 收起来 / 叫出来
            Assert.True(App.Until(() => !Shown(), 3));
            // A double-click on the tray icon brings the window back.
            App.Sh("xdotool mousemove 1907 13 click --repeat 2 --delay 80 1");
            Assert.True(App.Until(Shown, 3));
            // closing the window (WM_DELETE_WINDOW, as a window manager sends it) only hides it
            App.Sh("python3 -c \"import ctypes as c;u=c.CDLL('" + App.FilePath("libuser32.so") + "');u.FindWindowW.restype=c.c_void_p;"
                + "u.PostMessage(c.c_void_p(u.FindWindowW(None,'天天摸鱼'.encode('utf-16-le')+bytes(2))),16,None,None)\"");
            Assert.True(App.Until(() => !Shown(), 3));
            Assert.False(a.Proc.HasExited);
        }
    }

    [Fact]
    public void FullscreenCoversTheScreenAndBack()
    {
        using (var a = App.StartMain())
        {
            bool v;
            // The pointer is moved over the window first so that the F11 key reaches it. A width
            // of 1920 means the window covers the full screen width.
            App.Sh("xdotool mousemove 900 500 key F11");
            Assert.True(App.Until(() => App.Window(out v)[2] == 1920, 3));
            App.Sh("xdotool key Escape");
            Assert.True(App.Until(() => App.Window(out v).SequenceEqual(new[] { 269, 151, 1382, 777 }), 3));
            App.Tray(4); // 全屏 (F11)
            // Escape brought the window back to its normal bounds. The tray item must then cover
            // the whole 1920x1080 screen again.
            Assert.Equal(new[] { 0, 0, 1920, 1080 }, App.Window(out v));
        }
    }

    [Fact]
    public void AlwaysOnTopFollowsTheCheckAfterDesktopMode()
    {
        using (var a = App.StartMain())
        {
            // Item 5 unchecks always-on-top before desktop mode is entered and left. Leaving
            // desktop mode must then follow the check and log topMost=False instead of the default
            // True.
            App.Tray(5); // 窗口置顶 off
            App.Tray(1);
            App.Tray(2);
            Assert.True(a.WaitLog("topMost=False", 5));
        }
    }

    [Fact]
    public void ReloadResendsStateAndFolderOpens()
    {
        using (var a = App.StartMain())
        {
            App.Tray(8); // 重新载入页面
            Assert.True(App.Until(() => Navs(a) == 2, 10));
            // The music state is sent once per page load, so one reload makes two sends.
            Assert.Equal(2, Regex.Matches(a.Log, "music send init").Count);
            App.Tray(9); // 打开页面文件夹
            // Opening the folder is checked through the command line that the program writes to
            // its output, naming the www folder beside it.
            Assert.True(App.Until(() => a.Out.ToString().Contains("explorer.exe " + App.FilePath("www")), 5), a.Out.ToString());
        }
    }

    [Fact]
    public void SecondStartShowsTheFirstWindowAndExits()
    {
        using (var a = App.StartMain())
        {
            App.Sh("xdotool key alt+grave");
            Assert.True(App.Until(() => !Shown(), 3));
            // A plain second start, not made through StartMain, must exit within its limit and
            // bring the hidden first window back into view.
            using (var b = new App())
                Assert.True(b.Exited(20));
            Assert.True(App.Until(Shown, 3));
            Assert.Contains("already running, WM_SHOW_TTMY sent", a.Log);
        }
    }

    [Fact]
    public void ExitFromTheTrayEndsTheProgram()
    {
        using (var a = App.StartMain())
        {
            App.Tray(11); // 退出
            Assert.True(a.Exited(10));
            // After exit the tray icon's 24x24 window must be gone from the panel.
            Assert.DoesNotContain("24x24", App.Sh("xwininfo -tree -name panel"));
            Assert.Contains("form Closed", a.Log);
        }
    }

    /// <summary>
    /// RunProof starts the program with a self-test flag and returns the result file it writes.
    /// Each self-test must report that every check passed.
    /// </summary>
    [Fact]
    public void SelfTestLicence() { Assert.Contains("ALL CHECKS PASS", App.RunProof("--e2e", "e2e-result.txt", 150)); }

    [Fact]
    public void SelfTestScreenshot()
    {
        Assert.Contains("ALL CHECKS PASS", App.RunProof("--shot", "shot-result.txt", 150));
        // Besides passing, the screenshot self-test must write a PNG larger than 10000 bytes.
        Assert.True(new FileInfo(App.FilePath("art/shell-runtime.png")).Length > 10000);
    }

    [Fact]
    public void SelfTestDesktopBridge() { Assert.Contains("ALL CHECKS PASS", App.RunProof("--deskproof", "deskproof-result.txt", 150)); }

    [Fact]
    public void SelfTestButtons() { Assert.Contains("ALL CHECKS PASS", App.RunProof("--btnproof", "btnproof-result.txt", 150)); }

    [Fact]
    public void SelfTestStone() { Assert.Contains("ALL CHECKS PASS", App.RunProof("--stoneproof", "stoneproof-result.txt", 150)); }

    [Fact]
    public void SelfTestMusicRestoresTheSettings()
    {
        // A known music.cfg is written first. The music self-test must leave it exactly as it was
        // and leave no tracks behind.
        File.WriteAllText(App.FilePath("music.cfg"), "file=\nplaying=0\nvolume=50\n");
        Assert.Contains("ALL CHECKS PASS", App.RunProof("--musicproof", "musicproof-result.txt", 150));
        Assert.Equal("file=\nplaying=0\nvolume=50\n", File.ReadAllText(App.FilePath("music.cfg")));
        Assert.Empty(Directory.GetFiles(App.FilePath("www/music")));
        File.Delete(App.FilePath("music.cfg"));
    }

    [Fact]
    public void SelfTestPicker() { Assert.Contains("ALL CHECKS PASS", App.RunProof("--pickproof", "pickproof-result.txt", 150)); }
}

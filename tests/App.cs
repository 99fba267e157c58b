using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One X screen (Xvfb 1920x1080, trayer as the system tray) for all tests; they share it and the pointer.
public sealed class Screen : IDisposable
{
    public const string Display = ":93";
    readonly Process _x, _tray;

    public Screen()
    {
        _x = App.Spawn("Xvfb", Display + " -screen 0 1920x1080x24 -nolisten tcp");
        for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X93"); i++) Thread.Sleep(100);
        _tray = App.Spawn("trayer", "--edge top --align right --widthtype request --height 32");
        Thread.Sleep(1000);
    }

    public void Dispose()
    {
        foreach (var p in new[] { _tray, _x }) try { p.Kill(); p.WaitForExit(); } catch { }
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<Screen> { }

// The program started as a user starts it (start.sh), with helpers to read what it shows and writes.
public sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string Dir = Path.Combine(Root, "bin", "Debug", "net48");
    public readonly Process Proc;
    public readonly StringBuilder Out = new StringBuilder();
    readonly long _logStart;

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "Program.csproj"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
        return d;
    }

    public static Process Spawn(string file, string args, StringBuilder output = null)
    {
        var si = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        si.EnvironmentVariables["DISPLAY"] = Screen.Display;
        var p = new Process { StartInfo = si };
        DataReceivedEventHandler h = (s, e) => { if (e.Data != null && output != null) lock (output) output.AppendLine(e.Data); };
        p.OutputDataReceived += h; p.ErrorDataReceived += h;
        p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
        return p;
    }

    // Runs a shell command on the test screen (xdotool, xwininfo) and returns what it printed.
    public static string Sh(string cmd)
    {
        var o = new StringBuilder();
        var p = Spawn("bash", "-c \"" + cmd.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"", o);
        p.WaitForExit(20000); p.WaitForExit();
        lock (o) return o.ToString();
    }

    public static string FilePath(string name) { return Path.Combine(Dir, name); }
    static string LogFile { get { return FilePath("ttmy.log"); } }

    public App(params string[] args)
    {
        _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        Proc = Spawn("bash", Path.Combine(Root, "start.sh") + " " + string.Join(" ", args), Out);
    }

    // A normal start: waits for the page, then for the window to be up.
    public static App StartMain(params string[] args)
    {
        // a fresh browser profile: the page starts as a new user sees it (3 fish, sound on, 5 stones)
        Assert.True(Until(() => { try { if (Directory.Exists(FilePath("userdata"))) Directory.Delete(FilePath("userdata"), true); return true; } catch (IOException) { return false; } }, 10));
        var a = new App(args);
        Assert.True(a.WaitLog("NavigationCompleted success=True", 40), a.Log);
        Thread.Sleep(1500);
        return a;
    }

    public string Log
    {
        get
        {
            using (var fs = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(_logStart, SeekOrigin.Begin);
                return new StreamReader(fs, Encoding.UTF8).ReadToEnd();
            }
        }
    }

    public bool WaitLog(string text, int seconds)
    {
        return Until(() => File.Exists(LogFile) && Log.Contains(text), seconds);
    }

    public static bool Until(Func<bool> ok, int seconds)
    {
        for (var t = DateTime.Now.AddSeconds(seconds); DateTime.Now < t; Thread.Sleep(200)) if (ok()) return true;
        return ok();
    }

    public bool Exited(int seconds) { return Proc.WaitForExit(seconds * 1000); }

    // A self-test's result file, once the program has ended.
    public static string RunProof(string flag, string resultFile, int seconds)
    {
        File.Delete(FilePath(resultFile));
        using (var a = new App(flag))
        {
            Assert.True(a.Exited(seconds), flag + " did not end");
            return File.ReadAllText(FilePath(resultFile));
        }
    }

    // The main window's geometry from xwininfo: x, y, width, height, and whether it is mapped.
    public static int[] Window(out bool viewable)
    {
        string info = Sh("xwininfo -name 天天摸鱼");
        viewable = info.Contains("IsViewable");
        Func<string, int> v = k => int.Parse(info.Split('\n').First(l => l.Trim().StartsWith(k)).Split(':')[1].Trim());
        return new[] { v("Absolute upper-left X"), v("Absolute upper-left Y"), v("Width"), v("Height") };
    }

    // Tray menu: right click on the icon (trayer's top-right corner), then a click on the n-th item (1 = first,
    // separators not counted). The menu opens below the icon, at y = 13; its item height depends on the font and
    // is read off the menu's window: 2 px of border and padding above and below, 7 px a separator.
    static readonly int[] TraySeps = { 2, 9, 10 }; // the items that a separator follows
    static int ItemY(int top, int h, int n, int[] seps) { return top + 2 + (n - 1) * h + 7 * seps.Count(s => s < n) + h / 2; }
    static int OpenTray()
    {
        Sh("xdotool mousemove 1907 13 click 3; sleep 1.2");
        int height = int.Parse(Regex.Match(Sh("xwininfo -root -tree"), @"x(\d+)\+\d+\+13\s").Groups[1].Value);
        return (height - 4 - 7 * TraySeps.Length) / 11;
    }
    public static void Tray(int n)
    {
        Sh("xdotool mousemove 1800 " + ItemY(13, OpenTray(), n, TraySeps) + " click 1");
        Thread.Sleep(800);
    }

    // The music submenu (tray item 10), opening level with it: 1 current title, 2 load, 3 play/pause,
    // 4-7 volume 25..100, 8 remove.
    public static void MusicMenu(int n)
    {
        int h = OpenTray(), y = ItemY(13, h, 10, TraySeps);
        Sh("xdotool mousemove 1800 " + y + "; sleep 1; xdotool mousemove 1780 " + ItemY(y - h / 2, h, n, new[] { 3, 7 }) + " click 1");
        Thread.Sleep(800);
    }

    // Types into a dialog. With no window manager here, focus is moved as one would: away, then onto the dialog.
    public static void Type(string title, string text)
    {
        Assert.True(Until(() => Sh("xwininfo -root -tree").Contains("\"" + title + "\""), 10), title + " not shown");
        string win = Sh("xwininfo -root -tree | grep '\"" + title + "\"' | head -1 | awk '{print $1}'").Trim();
        Sh("xdotool windowfocus $(xwininfo -name panel | awk '/Window id/{print $4}'); sleep 0.2; xdotool windowfocus " + win
            + "; sleep 0.3; xdotool type --delay 30 '" + text + "'; xdotool key Return");
        Thread.Sleep(800);
    }

    // Clicks a point of the page (the window is at 269,151 after a normal start) or an element's centre.
    public static void Click(int x, int y) { Sh("xdotool mousemove " + (269 + x) + " " + (151 + y) + " click 1"); Thread.Sleep(300); }
    public void Click(string id)
    {
        string[] c = Eval("(function(r){return [Math.round(r.left+r.width/2),Math.round(r.top+r.height/2)]})(document.getElementById('" + id + "').getBoundingClientRect())").Trim('[', ']').Split(',');
        Click(int.Parse(c[0]), int.Parse(c[1]));
    }

    // Evaluates a script in the page over chromium's DevTools port and returns JSON.stringify of its value.
    public string Eval(string js)
    {
        string port = File.ReadAllLines(Path.Combine(Dir, "userdata", "DevToolsActivePort"))[0];
        var json = new JavaScriptSerializer();
        string list = new WebClient().DownloadString("http://localhost:" + port + "/json/list");
        var page = ((object[])json.DeserializeObject(list)).Cast<System.Collections.Generic.Dictionary<string, object>>()
            .First(t => (string)t["type"] == "page" && ((string)t["url"]).Contains("ttmy.local"));
        using (var ws = new ClientWebSocket())
        {
            ws.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
            string req = json.Serialize(new { id = 1, method = "Runtime.evaluate",
                @params = new { expression = "JSON.stringify(" + js + ")", returnByValue = true } });
            ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(req)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buf = new byte[1 << 20];
            while (true)
            {
                int n = 0; WebSocketReceiveResult r;
                do { r = ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), CancellationToken.None).Result; n += r.Count; } while (!r.EndOfMessage);
                var msg = (System.Collections.Generic.Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(buf, 0, n));
                if (!msg.ContainsKey("id")) continue;
                var res = (System.Collections.Generic.Dictionary<string, object>)((System.Collections.Generic.Dictionary<string, object>)msg["result"])["result"];
                return res.ContainsKey("value") ? res["value"] as string : null;
            }
        }
    }

    public void Dispose()
    {
        // chromium ends with the program (its launcher waits on a pipe that closes when the program dies)
        try { if (!Proc.HasExited) Proc.Kill(); Proc.WaitForExit(); } catch { }
        Thread.Sleep(500);
    }
}

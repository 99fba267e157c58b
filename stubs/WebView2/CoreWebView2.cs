// Stand-in for the Microsoft.Web.WebView2 package, for running the program off Windows (Mono + X).
// It drives Debian's headless chromium over the DevTools protocol (CDP) and has only the members
// the program calls. The Windows build uses the real package instead.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Dict = System.Collections.Generic.Dictionary<string, object>;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    /// <summary>
    /// Only two of the real enum's many error values exist; every failed navigation here reports
    /// UnexpectedError.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, UnexpectedError }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Only the browser arguments are kept; language, target version and single-sign-on are
        /// dropped, whereas the real options keep them as properties.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    // Kept only: headless chromium has no context menu, status bar or devtools window to show.
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = ok; WebErrorStatus = status;
        }

        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; }
    }

    // One chromium process per environment, one DevTools connection to it.
    public class CoreWebView2Environment
    {
        static readonly List<CoreWebView2Environment> _all = new List<CoreWebView2Environment>();
        readonly HashSet<string> _claimed = new HashSet<string>();
        Process _wrapper;
        internal Cdp Cdp;

        /// <summary>
        /// Here this is the text after the first slash of chromium's product string, not the
        /// WebView2 runtime version the real property gives.
        /// </summary>
        public string BrowserVersionString { get; private set; }

        /// <summary>
        /// browserExecutableFolder is ignored, since /usr/bin/chromium is always started, and a
        /// null userDataFolder throws in Path.GetFullPath. The real method uses the given runtime
        /// folder and a default data folder for null.
        /// </summary>
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            var env = new CoreWebView2Environment();
            await Task.Run(() => env.Start(userDataFolder, options)).ConfigureAwait(false);
            return env;
        }

        void Start(string dir, CoreWebView2EnvironmentOptions o)
        {
            dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(dir);
            // A stale port file or profile lock from an earlier run would mislead or stop the start.
            string portFile = Path.Combine(dir, "DevToolsActivePort"), log = Path.Combine(dir, "chromium.log");
            foreach (string f in new[] { portFile, "SingletonLock", "SingletonSocket", "SingletonCookie" })
                try { File.Delete(Path.Combine(dir, f)); } catch { }
            var args = new List<string> { "/usr/bin/chromium", "--headless", "--no-sandbox", "--disable-gpu", "--no-first-run",
                "--disable-background-networking", "--disable-component-update", "--disable-sync",
                "--remote-debugging-port=0", "--user-data-dir=" + dir, "--disable-quic", "--no-default-browser-check",
                "--disable-dev-shm-usage", "--disable-background-timer-throttling", "--disable-renderer-backgrounding",
                "--disable-backgrounding-occluded-windows" };
            if (o != null) args.AddRange(SplitArgs(o.AdditionalBrowserArguments));
            args.Add("about:blank");

            // A small sh wrapper starts chromium and kills it once its stdin, a pipe from this
            // process, closes: the browser ends with the program however the program ends.
            var sh = new StringBuilder("#!/bin/sh\n");
            foreach (string a in args) sh.Append('\'').Append(a.Replace("'", "'\\''")).Append("' ");
            sh.Append("</dev/null >'").Append(log.Replace("'", "'\\''")).Append("' 2>&1 &\nc=$!\ncat >/dev/null\nkill $c 2>/dev/null\nwait $c\n");
            string script = Path.Combine(dir, "launch.sh");
            File.WriteAllText(script, sh.ToString());
            lock (_all)
            {
                if (_all.Count == 0) AppDomain.CurrentDomain.ProcessExit += (s, e) => { lock (_all) _all.ForEach(x => x.Shutdown()); };
                _all.Add(this);
            }
            _wrapper = Process.Start(new ProcessStartInfo("/bin/sh", "\"" + script + "\"") { UseShellExecute = false, RedirectStandardInput = true });

            string[] lines = new string[0];
            for (var sw = Stopwatch.StartNew(); lines.Length < 2 || lines[1].Trim() == ""; Thread.Sleep(50))
            {
                if (_wrapper.HasExited || sw.ElapsedMilliseconds > 30000) throw new InvalidOperationException("chromium did not start; see " + log);
                try { if (File.Exists(portFile)) lines = File.ReadAllLines(portFile); } catch (IOException) { }
            }
            Cdp = new Cdp();
            Cdp.Connect("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim());
            string product = Json.S(Cdp.Call("Browser.getVersion").Result, "product") ?? "";
            BrowserVersionString = product.Substring(product.IndexOf('/') + 1);
        }

        // An unused about:blank page (chromium opens one at start), or null.
        internal string ClaimPage(Dict targets)
        {
            lock (_claimed)
                foreach (object o in (targets["targetInfos"] as object[]) ?? new object[0])
                {
                    var t = (Dict)o;
                    if (Json.S(t, "type") == "page" && Json.S(t, "url") == "about:blank" && !true.Equals(t["attached"]) && _claimed.Add(Json.S(t, "targetId")))
                        return Json.S(t, "targetId");
                }
            return null;
        }

        void Shutdown()
        {
            try { Cdp?.Call("Browser.close").Wait(1000); } catch { }
            try { _wrapper.StandardInput.Close(); } catch { }
            try { if (!_wrapper.WaitForExit(3000)) _wrapper.Kill(); } catch { }
            // At exit Mono stops every other thread; one still handling the closed connection could hang the exit.
            try { Cdp?.Join(1000); } catch { }
        }

        // Splits a command line at blanks; double quotes group and are dropped.
        static List<string> SplitArgs(string s)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in (s ?? "") + " ")
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted) { if (any) list.Add(cur.ToString()); cur.Clear(); any = false; }
                else { cur.Append(c); any = true; }
            }
            return list;
        }
    }

    // JSON helpers over JavaScriptSerializer's dictionaries.
    internal static class Json
    {
        internal static readonly JavaScriptSerializer Ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };

        internal static Dict P(params object[] kv)
        {
            var d = new Dict();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        internal static Dict D(Dict d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as Dict : null; }

        internal static string S(Dict d, string k)
        {
            object v;
            return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
        }

        // A string as JSON.stringify writes it.
        internal static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                int k = "\"\\\b\f\n\r\t".IndexOf(c);
                if (k >= 0) sb.Append('\\').Append("\"\\bfnrt"[k]);
                else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }

    // The DevTools connection: a reader thread completes calls by id and routes events by session;
    // a writer thread sends in order, so no caller ever blocks on the socket.
    internal sealed class Cdp
    {
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dict>> _calls = new ConcurrentDictionary<int, TaskCompletionSource<Dict>>();
        readonly BlockingCollection<string> _out = new BlockingCollection<string>();
        internal readonly ConcurrentDictionary<string, Action<string, Dict>> Sessions = new ConcurrentDictionary<string, Action<string, Dict>>();
        Thread[] _threads;
        int _id;

        internal void Connect(string url)
        {
            _ws.ConnectAsync(new Uri(url), CancellationToken.None).Wait();
            _threads = new[] { new Thread(Read) { IsBackground = true, Name = "cdp-read" }, new Thread(Write) { IsBackground = true, Name = "cdp-write" } };
            foreach (Thread t in _threads) t.Start();
        }

        // Waits for the reader and writer to end once the browser has gone.
        internal void Join(int ms)
        {
            foreach (Thread t in _threads) t.Join(ms);
        }

        internal Task<Dict> Call(string method, Dict prm = null, string session = null)
        {
            int id = Interlocked.Increment(ref _id);
            var tcs = new TaskCompletionSource<Dict>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = tcs;
            var msg = Json.P("id", id, "method", method, "params", prm ?? Json.P());
            if (session != null) msg["sessionId"] = session;
            try { _out.Add(Json.Ser.Serialize(msg)); }
            catch (Exception ex) { _calls.TryRemove(id, out tcs); tcs.TrySetException(ex); }
            return tcs.Task;
        }

        // A call whose answer nobody waits for; a failure is dropped.
        internal void Send(string method, Dict prm = null, string session = null)
        {
            Call(method, prm, session).ContinueWith(t => { var x = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }

        void Write()
        {
            try
            {
                foreach (string s in _out.GetConsumingEnumerable())
                    _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(s)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            }
            catch { }
        }

        void Read()
        {
            var buf = new byte[1 << 16];
            var ms = new MemoryStream();
            try
            {
                while (_ws.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).Result;
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                    ms.SetLength(0);
                    try { Dispatch(text); }
                    catch (Exception ex) { Console.Error.WriteLine("WebView2 stand-in: " + ex.Message); }
                }
            }
            catch { }
            _out.CompleteAdding();
            foreach (int id in _calls.Keys)
            {
                TaskCompletionSource<Dict> tcs;
                if (_calls.TryRemove(id, out tcs)) tcs.TrySetException(new InvalidOperationException("browser connection closed"));
            }
        }

        void Dispatch(string text)
        {
            var msg = Json.Ser.DeserializeObject(text) as Dict;
            object id;
            Action<string, Dict> h;
            TaskCompletionSource<Dict> tcs;
            if (msg == null) return;
            if (!msg.TryGetValue("id", out id))
            {
                if (Sessions.TryGetValue(Json.S(msg, "sessionId") ?? "", out h)) h(Json.S(msg, "method"), Json.D(msg, "params") ?? Json.P());
            }
            else if (_calls.TryRemove(Convert.ToInt32(id), out tcs))
            {
                var err = Json.D(msg, "error");
                if (err != null) tcs.TrySetException(new InvalidOperationException(Json.S(err, "message")));
                else tcs.TrySetResult(Json.D(msg, "result") ?? Json.P());
            }
        }
    }

    // One page (a CDP target) shown by one WebView2 control.
    public class CoreWebView2
    {
        /// <summary>
        /// Bridge builds window.chrome.webview from this binding with only postMessage and message
        /// events, none of the real object's other members such as hostObjects.
        /// </summary>
        const string Binding = "__wv2post";
        // Document-start script: window.chrome.webview over the CDP binding, plus a dispatcher.
        const string Bridge = @"(function(){
  if (window.chrome && window.chrome.webview) return;
  var wv = new EventTarget();
  wv.postMessage = function(m){ window." + Binding + @"(JSON.stringify(m === undefined ? null : m)); };
  Object.defineProperty(window, '__wv2dispatch', { value: function(d){ wv.dispatchEvent(new MessageEvent('message', { data: d })); } });
  if (!window.chrome) window.chrome = {};
  window.chrome.webview = wv;
})();";

        readonly WinForms.WebView2 _view;
        readonly Cdp _cdp;
        readonly CoreWebView2Environment _env;
        readonly SynchronizationContext _ctx;
        readonly Dictionary<string, string> _maps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string _session, _target;
        volatile bool _navigating, _errorPage;
        volatile int _docStatus = 200;

        internal CoreWebView2(WinForms.WebView2 view, CoreWebView2Environment env, SynchronizationContext ctx)
        {
            _view = view; _env = env; _cdp = env.Cdp; _ctx = ctx;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// Raised only after Navigate or Reload has been called, and only for main-frame loads; the
        /// real event also fires for navigations the page starts before that.
        /// </summary>
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        Task<Dict> Call(string method, Dict prm = null) { return _cdp.Call(method, prm, _session); }

        void Send(string method, Dict prm = null) { _cdp.Send(method, prm, _session); }

        internal async Task Attach(int w, int h)
        {
            _target = _env.ClaimPage(await _cdp.Call("Target.getTargets").ConfigureAwait(false))
                ?? Json.S(await _cdp.Call("Target.createTarget", Json.P("url", "about:blank")).ConfigureAwait(false), "targetId");
            _session = Json.S(await _cdp.Call("Target.attachToTarget", Json.P("targetId", _target, "flatten", true)).ConfigureAwait(false), "sessionId");
            _cdp.Sessions[_session] = OnEvent;
            SetViewport(w, h);
            // The bridge is registered before any script of the program, so it runs first.
            await Task.WhenAll(Call("Page.enable"), Call("Runtime.enable"), Call("Runtime.addBinding", Json.P("name", Binding)),
                Call("Page.addScriptToEvaluateOnNewDocument", Json.P("source", Bridge)),
                Call("Emulation.setFocusEmulationEnabled", Json.P("enabled", true)),
                Call("Page.startScreencast", Json.P("format", "jpeg", "quality", 85, "everyNthFrame", 2))).ConfigureAwait(false);
        }

        internal void Close()
        {
            Action<string, Dict> h;
            if (_session != null) _cdp.Sessions.TryRemove(_session, out h);
            if (_target != null) _cdp.Send("Target.closeTarget", Json.P("targetId", _target));
        }

        // The page's viewport is the control's client size, so page x/y = control x/y.
        internal void SetViewport(int w, int h)
        {
            if (w > 0 && h > 0) Send("Emulation.setDeviceMetricsOverride", Json.P("width", w, "height", h, "deviceScaleFactor", 1, "mobile", false));
        }

        internal void Mouse(string type, int x, int y, string button, int buttons, int clicks)
        {
            Send("Input.dispatchMouseEvent", Json.P("type", type, "x", x, "y", y, "button", button, "buttons", buttons, "clickCount", clicks));
        }

        internal void Navigate(string url)
        {
            _navigating = true;
            Send("Page.navigate", Json.P("url", url));
        }

        public void Reload()
        {
            _navigating = true;
            Send("Page.reload");
        }

        /// <summary>
        /// accessKind is ignored: every answer carries Access-Control-Allow-Origin *, as with
        /// Allow, while the real Deny and DenyCors restrict other origins.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            var patterns = new List<object>();
            lock (_maps)
            {
                _maps[hostName] = Path.GetFullPath(folderPath);
                foreach (string host in _maps.Keys) patterns.Add(Json.P("urlPattern", "https://" + host + "/*", "requestStage", "Request"));
            }
            Send("Fetch.enable", Json.P("patterns", patterns));
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Send("Runtime.evaluate", Json.P("expression", "window.__wv2dispatch && window.__wv2dispatch((" + webMessageAsJson + "))"));
        }

        // The result is JSON.stringify of the script's value: "null" for undefined, functions or errors.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            try
            {
                var r = await Call("Runtime.evaluate", Json.P("expression", javaScript, "objectGroup", "wv2exec")).ConfigureAwait(false);
                var v = Json.D(r, "result");
                string type = r.ContainsKey("exceptionDetails") ? "error" : Json.S(v, "type"), d = Json.S(v, "description");
                if (type == "string") return Json.Str(Json.S(v, "value"));
                if (type == "boolean") return true.Equals(v["value"]) ? "true" : "false";
                if (type == "number") return d == "-0" ? "0" : d == "NaN" || d.EndsWith("Infinity") ? "null" : d;
                if (type != "object" || !v.ContainsKey("objectId")) return "null";
                var s = await Call("Runtime.callFunctionOn", Json.P("objectId", Json.S(v, "objectId"), "returnByValue", true,
                    "functionDeclaration", "function(){ var s = JSON.stringify(this); return s === undefined ? 'null' : s; }")).ConfigureAwait(false);
                Send("Runtime.releaseObjectGroup", Json.P("objectGroup", "wv2exec"));
                return Json.S(Json.D(s, "result"), "value") ?? "null";
            }
            catch (InvalidOperationException) { return "null"; }
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            string fmt = imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? "jpeg" : "png";
            byte[] data = Convert.FromBase64String(Json.S(await Call("Page.captureScreenshot", Json.P("format", fmt)).ConfigureAwait(false), "data"));
            await imageStream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Json.S(await Call("Page.addScriptToEvaluateOnNewDocument", Json.P("source", javaScript)).ConfigureAwait(false), "identifier");
        }

        public void RemoveScriptToExecuteOnDocumentCreated(string id)
        {
            Send("Page.removeScriptToEvaluateOnNewDocument", Json.P("identifier", id));
        }

        // Runs an event handler on the UI thread.
        void Post(Action a)
        {
            Action safe = () =>
            {
                try { a(); }
                catch (Exception ex) { Console.Error.WriteLine("WebView2 stand-in: event handler failed: " + ex); }
            };
            try
            {
                if (_view.IsHandleCreated && !_view.IsDisposed) { _view.BeginInvoke(safe); return; }
            }
            catch (InvalidOperationException) { }
            if (_ctx != null) _ctx.Post(_ => safe(), null);
            else safe();
        }

        // CDP events of this page, on the reader thread.
        void OnEvent(string method, Dict p)
        {
            switch (method)
            {
                case "Page.frameNavigated":
                    var frame = Json.D(p, "frame");
                    if (Json.S(frame, "parentId") != null) break;
                    string url = Json.S(frame, "url") ?? "";
                    _errorPage = url.StartsWith("chrome-error:");
                    _view.SetSource(url);
                    break;
                case "Page.loadEventFired":
                    // One load event per main-frame navigation, page-initiated reloads included.
                    if (!_navigating) break;
                    bool ok = !_errorPage && _docStatus < 400;
                    var args = new CoreWebView2NavigationCompletedEventArgs(ok, ok ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.UnexpectedError);
                    _docStatus = 200;
                    Post(() => NavigationCompleted?.Invoke(this, args));
                    break;
                case "Runtime.bindingCalled":
                    if (Json.S(p, "name") != Binding) break;
                    var msg = new CoreWebView2WebMessageReceivedEventArgs(Json.S(p, "payload"));
                    Post(() => WebMessageReceived?.Invoke(this, msg));
                    break;
                case "Page.screencastFrame":
                    // Acked once painted, so chromium sends frames no faster than the UI draws them.
                    _view.OnFrame(Convert.FromBase64String(Json.S(p, "data")), () => Send("Page.screencastFrameAck", Json.P("sessionId", p["sessionId"])));
                    break;
                case "Runtime.exceptionThrown":
                    var ex = Json.D(p, "exceptionDetails");
                    Console.Error.WriteLine("page error: " + (Json.S(Json.D(ex, "exception"), "description") ?? Json.S(ex, "text")));
                    break;
                case "Fetch.requestPaused":
                    ThreadPool.QueueUserWorkItem(_ => Serve(p));
                    break;
            }
        }

        // The page, its images and the music formats the picker offers.
        const string Types = " .html text/html .png image/png .wav audio/wav .mp3 audio/mpeg .ogg audio/ogg"
            + " .m4a audio/mp4 .flac audio/flac .aac audio/aac ";

        /// <summary>
        /// Extensions outside Types are served as application/octet-stream, unlike the real
        /// mapping, which also types common files such as .js and .css.
        /// </summary>
        static string ContentType(string file)
        {
            string ext = " " + Path.GetExtension(file).ToLowerInvariant() + " ";
            int i = ext.Length > 3 ? Types.IndexOf(ext) : -1;
            if (i < 0) return "application/octet-stream";
            i += ext.Length;
            string t = Types.Substring(i, Types.IndexOf(' ', i) - i);
            return t == "text/html" ? t + "; charset=utf-8" : t;
        }

        // Answers a request to a mapped host from its folder: 404 when missing.
        void Serve(Dict p)
        {
            string id = Json.S(p, "requestId");
            try
            {
                var req = Json.D(p, "request");
                var uri = new Uri(Json.S(req, "url"));
                string root;
                lock (_maps) _maps.TryGetValue(uri.Host, out root);
                string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                var headers = new List<object> { Json.P("name", "Access-Control-Allow-Origin", "value", "*"),
                    Json.P("name", "Cache-Control", "value", "no-cache") };
                int code = 200;
                byte[] body;
                if (!file.StartsWith(root.TrimEnd('/') + "/") || !File.Exists(file))
                {
                    code = 404;
                    body = Encoding.UTF8.GetBytes("404 Not Found");
                    headers.Add(Json.P("name", "Content-Type", "value", "text/plain; charset=utf-8"));
                }
                else
                {
                    body = File.ReadAllBytes(file);
                    headers.Add(Json.P("name", "Content-Type", "value", ContentType(file)));
                }
                if (Json.S(p, "resourceType") == "Document" && Json.S(p, "frameId") == _target) _docStatus = code;
                Send("Fetch.fulfillRequest", Json.P("requestId", id, "responseCode", code, "responseHeaders", headers, "body", Convert.ToBase64String(body)));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("WebView2 stand-in: serving failed: " + ex.Message);
                Send("Fetch.failRequest", Json.P("requestId", id, "errorReason", "Failed"));
            }
        }
    }
}

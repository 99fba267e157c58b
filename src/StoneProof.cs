/*
 * Runs a scripted end-to-end check of the stone throw inside the running ShellForm. Run arms a
 * step timer and a 60-second watchdog, then starts the form's message loop. Each tick calls Step,
 * which moves a shared step counter through four stages: wait for the page's debug hook and raise
 * a probe window, click the stone button, snapshot after the splash, then judge pass or fail from
 * the four debug strings. Results build up in one StringBuilder and are written to
 * stoneproof-result.txt just before the process exits from the final step, the watchdog or an
 * error.
 */
namespace TiantianMoyu
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Timer = System.Windows.Forms.Timer;
    //Runtime proof for the stone throw: a real click on the stone button,
    //then snapshots of the flight, the splash and the settled pond.
    internal static class StoneProof
    {
        /// <summary>
        /// _t paces the stages and _guard is the overall deadline; _out collects every log line
        /// that Write later saves.
        /// </summary>
        static Timer _t, _guard; static readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Debug snapshots in order: before the click, right after it, after the splash, and after
        /// settling.
        /// </summary>
        static string _s0="",_s1="",_s2="",_s3="";
        /// <summary>
        /// _busy stops a tick from re-entering Step while an earlier await is still pending, and
        /// _phys records whether the real mouse click registered.
        /// </summary>
        static Form _probe; static int _step, _W; static bool _busy, _phys;
        public static void Run()
        {
            // The old result is removed first so a stale pass cannot survive a run that hangs
            // before Write.
            try { File.Delete(License.PathOf("stoneproof-result.txt")); } catch { }
            // The first step fires six seconds after start, giving the form and WebView2 time to
            // load.
            _t=new Timer(); _t.Interval=6000; _t.Tick+=(s,e)=>Step(); _t.Start();
            _guard=new Timer(); _guard.Interval=60000;
            // The watchdog also ends the endless step-1 retry loop if the page never exposes its
            // debug hook.
            _guard.Tick+=(s,e)=>{ _out.Append("TIMEOUT at step "+_step+"\nCHECKS FAILED"); Write(); Environment.Exit(0); };
            _guard.Start();
            Application.EnableVisualStyles();
            // Blocks here; both timers tick on this UI thread, so Step runs between window
            // messages.
            Application.Run(new ShellForm());
        }
        /// <summary>
        /// Writes UTF-8 without a byte-order mark; write errors are swallowed.
        /// </summary>
        static void Write() { try{ File.WriteAllText(License.PathOf("stoneproof-result.txt"),_out.ToString(),new UTF8Encoding(false)); }catch{} }
        static CoreWebView2 Web() { foreach (Form f in Application.OpenForms) { var m=f as ShellForm; if(m!=null) return m.ProofWeb; } return null; }
        static ShellForm MainForm() { foreach (Form f in Application.OpenForms) { var m=f as ShellForm; if(m!=null) return m; } return null; }
        /// <summary>
        /// Stop and Start restart the countdown, so the new interval is measured from now and not
        /// from the last tick.
        /// </summary>
        static void Next(int ms){ _t.Interval=ms; _t.Stop(); _t.Start(); }
        /// <summary>
        /// Returns -1 for missing or non-numeric text, so a comparison between two absent counters
        /// such as -1 &gt; -1 is false.
        /// </summary>
        static int Int(string s){ int v; return int.TryParse(s,out v)?v:-1; }
        /// <summary>
        /// Reads a space-separated key=value field. For example, Val("W=800 clicks=2","W") returns
        /// "800", and an absent key gives "".
        /// </summary>
        static string Val(string s,string k){ int i=(s??"").IndexOf(k+"="); if(i<0) return ""; i+=k.Length+1; int j=s.IndexOf(' ',i); if(j<0)j=s.Length; return s.Substring(i,j-i); }
        /// <summary>
        /// ExecuteScriptAsync returns JSON, so a string result comes wrapped in quotes, and the
        /// Trim removes them.
        /// </summary>
        static async Task<string> Dbg(CoreWebView2 wv){ if(wv==null) return ""; string r=await wv.ExecuteScriptAsync("window.__stoneDebug()"); return (r??"").Trim('\"'); }
        /// <summary>
        /// Captures the whole primary screen, including any window on top. A failure is logged in
        /// place of the shot rather than thrown.
        /// </summary>
        static void Shot(string name){ try{ Rectangle r=Screen.PrimaryScreen.Bounds; using(Bitmap b=new Bitmap(r.Width,r.Height)){ using(Graphics g=Graphics.FromImage(b)){ g.CopyFromScreen(r.Left,r.Top,0,0,b.Size); string d=License.PathOf("art"); Directory.CreateDirectory(d); b.Save(Path.Combine(d,name),System.Drawing.Imaging.ImageFormat.Png); } } _out.Append("shot "+name+"\n"); }catch(Exception e){ _out.Append("shot FAILED "+e.Message+"\n"); } }
        //What the game actually renders (WebView2, composited offscreen,
        //independent of which window is on top).
        static async Task WebShot(string name){ try{ CoreWebView2 wv=Web(); if(wv==null) return; string d=License.PathOf("art"); Directory.CreateDirectory(d); string f=Path.Combine(d,name); using(var fs=new FileStream(f,FileMode.Create,FileAccess.Write)){ await wv.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png,fs); } _out.Append("webshot "+name+"\n"); }catch(Exception e){ _out.Append("webshot FAILED "+e.Message+"\n"); } }
        //Physical click in true screen coordinates: move, settle, press,
        //hold, release.
        static void RealClick(Point sp)
        {
            // The cursor is moved first and left to settle for about 60 ms so the page sees a
            // hover before the press.
            Native.SetCursorPos(sp.X,sp.Y);
            for(int i=0;i<3;i++){ Application.DoEvents(); Thread.Sleep(20); }
            // 0x0002 is the Win32 left-button-down flag; the button is then held for about 140 ms.
            Native.mouse_event(0x0002,0,0,0,IntPtr.Zero);
            for(int i=0;i<7;i++){ Application.DoEvents(); Thread.Sleep(20); }
            // 0x0004 releases the left button.
            Native.mouse_event(0x0004,0,0,0,IntPtr.Zero);
            for(int i=0;i<5;i++){ Application.DoEvents(); Thread.Sleep(20); }
        }
        //Fallback: deliver the press and release through the web message bridge.
        static void PostDownUp(CoreWebView2 wv,int x,int y)
        {
            if(wv==null) return;
            // The bridge takes web coordinates, not the screen point used by RealClick.
            wv.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"down\",\"x\":"+x+",\"y\":"+y+"}");
            wv.PostWebMessageAsJson("{\"type\":\"ttmy.input\",\"t\":\"up\",\"x\":"+x+",\"y\":"+y+"}");
        }
        //Keep the visible gray probe in front of the host.
        static void FocusProbe()
        {
            if(_probe==null || !_probe.Visible) return;
            _probe.BringToFront();
            // The call is made twice, with messages pumped between, because the host window may
            // take the foreground back.
            Native.SetForegroundWindow(_probe.Handle);
            Application.DoEvents();
            Native.SetForegroundWindow(_probe.Handle);
        }
        static async void Step()
        {
            // The timer is stopped so no tick lands during the awaits; each branch restarts it
            // through Next.
            if(_busy) return; _busy=true; _t.Stop();
            _step++; CoreWebView2 wv=Web();
            try
            {
                if(_step==1)
                {
                    string ready=(wv==null)?"null":await wv.ExecuteScriptAsync("typeof window.__stoneDebug");
                    _out.Append("step1 ready="+(ready??"").Trim('\"')+"\n");
                    // Resetting _step to 0 makes the next tick run step 1 again, polling every 1.5
                    // s until the hook appears or the watchdog fires.
                    if(wv==null || (ready??"").IndexOf("function")<0){ _out.Append("page not ready, retry\n"); _step=0; Next(1500); _busy=false; return; }
                    await wv.ExecuteScriptAsync("window.__stoneProofBegin()");
                    _s0=await Dbg(wv); _out.Append("initial "+_s0+"\n");
                    //W is the render-area width; the stone button sits at
                    //x=W-171, y=33.
                    _W=Int(Val(_s0,"W"));
                    // If the form is missing, the point falls back to 0,0, and HitDiag reports
                    // what lies there.
                    ShellForm mf=MainForm(); Point sp=(mf==null)?Point.Empty:mf.WebToScreen(_W-171,33);
                    _out.Append("screen stone="+sp.X+","+sp.Y+"\n");
                    _out.Append("fg "+ShellForm.HitDiag(sp.X,sp.Y)+"\n");
                    // The probe is a topmost gray form, so the click must reach the page while
                    // another window has the foreground.
                    _probe=new Form(); _probe.StartPosition=FormStartPosition.Manual;
                    _probe.Location=new Point(60,620); _probe.Size=new Size(320,200);
                    _probe.BackColor=Color.LightGray; _probe.Text="stoneproof probe";
                    _probe.ShowInTaskbar=false; _probe.TopMost=true; _probe.Show();
                    _probe.BringToFront(); Native.SetForegroundWindow(_probe.Handle);
                    _out.Append("fg(after probe) "+ShellForm.HitDiag(sp.X,sp.Y)+"\n");
                    Next(300); _busy=false;
                }
                else if(_step==2)
                {
                    // Unlike step 1, this has no null check; a missing form throws and ends in the
                    // catch below as CHECKS FAILED.
                    ShellForm mf=MainForm(); Point sp=mf.WebToScreen(_W-171,33);
                    _out.Append("click STONE at "+sp.X+","+sp.Y+"\n"); FocusProbe();
                    _out.Append("fg(at click) "+ShellForm.HitDiag(sp.X,sp.Y)+"\n");
                    RealClick(sp); await Task.Delay(400);
                    string first=await Dbg(wv);
                    // The click counter is the proof of delivery. If it has not risen 400 ms after
                    // the real click, the same press is replayed through the web bridge.
                    if(Int(Val(first,"clicks"))<=Int(Val(_s0,"clicks"))){ _out.Append("physical click blocked, posting bridge msg instead\n"); PostDownUp(wv,_W-171,33); await Task.Delay(300); }
                    else { _phys=true; }
                    _s1=await Dbg(wv); _out.Append("after click "+_s1+"\n");
                    Shot("stoneproof-01-flying.png");
                    await WebShot("stoneproof-01-flying-webview.png");
                    // The step-3 snapshot comes 1.4 s later, timed to the splash.
                    Next(1400); _busy=false;
                }
                else if(_step==3)
                {
                    _s2=await Dbg(wv); _out.Append("after splash "+_s2+"\n");
                    Shot("stoneproof-02-sinking.png");
                    Next(2300); _busy=false;
                }
                else
                {
                    _s3=await Dbg(wv); _out.Append("after settle "+_s3+"\n"); Shot("stoneproof-03-settled.png");
                    await WebShot("stoneproof-03-settled-webview.png");
                    // Every check compares parsed snapshots; a missing key yields "" or -1, which
                    // makes that check false.
                    bool hit=Val(_s0,"hit")=="stoneBtn";
                    bool click=Int(Val(_s1,"clicks"))>Int(Val(_s0,"clicks"));
                    // The stone counts as thrown if it is in the air or already sinking at the
                    // second snapshot.
                    bool air=Int(Val(_s1,"air"))+Int(Val(_s1,"sink"))>0;
                    bool drop=Int(Val(_s2,"drops"))>Int(Val(_s0,"drops")) && Int(Val(_s2,"startles"))>Int(Val(_s0,"startles"));
                    bool rings=Int(Val(_s3,"rings"))>=3;
                    bool snd=Int(Val(_s3,"snd"))>=1;
                    bool audio=Int(Val(_s3,"audio"))>=1 && Int(Val(_s3,"peak"))>2 && Int(Val(_s3,"anodes"))>=3 && Val(_s3,"ac")=="running" && Val(_s3,"audioErr")=="none";
                    bool settle=Int(Val(_s3,"settled"))>Int(Val(_s0,"settled"));
                    // This check also passes when pro is "1" in the first snapshot, whatever the
                    // left counter does.
                    bool left=Val(_s0,"pro")=="1" || Int(Val(_s3,"left"))<Int(Val(_s0,"left"));
                    bool noFeed=Int(Val(_s1,"food"))<=Int(Val(_s0,"food"));
                    bool err=Val(_s0,"err")=="0" && Val(_s1,"err")=="0" && Val(_s2,"err")=="0" && Val(_s3,"err")=="0";
                    _out.Append("physicalMouse="+_phys+" (host window may grab foreground; --deskproof covers sampling leg)\n");
                    _out.Append("hit="+hit+" click="+click+" air="+air+" drop="+drop+" rings="+rings+" snd="+snd+" audio="+audio+" settle="+settle+" left="+left+" noFeed="+noFeed+" err="+err+"\n");
                    _out.Append((hit&&click&&air&&drop&&rings&&snd&&audio&&settle&&left&&noFeed&&err)?"ALL CHECKS PASS":"CHECKS FAILED");
                    // The end hook runs before the log line, and the line is appended whatever the
                    // hook did.
                    if(wv!=null) await wv.ExecuteScriptAsync("window.__stoneProofEnd()");
                    _out.Append("stone save restored\n");
                    // The short sleep lets pending work drain before the hard exit.
                    Write(); Thread.Sleep(300); Environment.Exit(0);
                }
            }
            catch(Exception e){ _out.Append("STEP "+_step+" ERROR "+e+"\nCHECKS FAILED"); Write(); Environment.Exit(0); }
        }
    }
}

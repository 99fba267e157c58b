// Stand-in for the Microsoft.Web.WebView2 package, for running the program off Windows: the
// WinForms control. It paints the headless chromium page from screencast frames and passes its
// mouse to the page; only the members the program calls.
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Unlike the WebView2 package, where setting Source before CoreWebView2 exists starts
    /// initialization by itself, this stub only stores the address. It navigates there only after
    /// EnsureCoreWebView2Async has been called and has finished.
    /// </summary>
    public class WebView2 : Control
    {
        CoreWebView2 _core;
        Task _init;
        Uri _source;
        byte[] _jpeg;          // latest frame, not yet decoded
        Action _ack;           // acks of the frames received since the last paint
        int _paintQueued;
        Bitmap _frame;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.Selectable, true);
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 => _core;

        // Setting it navigates (at once when ready, else once EnsureCoreWebView2Async is done).
        public Uri Source
        {
            get { return _source; }
            set
            {
                _source = value;
                if (_core != null && value != null) _core.Navigate(value.AbsoluteUri);
            }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (_init == null) _init = Init(environment);
            return _init;
        }

        async Task Init(CoreWebView2Environment env)
        {
            // Events reach the program through this control (or this context) on the UI thread.
            SynchronizationContext ctx = SynchronizationContext.Current;
            if (env == null) env = await CoreWebView2Environment.CreateAsync().ConfigureAwait(false);
            var core = new CoreWebView2(this, env, ctx);
            Size sz = ClientSize;
            await core.Attach(sz.Width, sz.Height).ConfigureAwait(false);
            _core = core;
            // The size may have changed while attaching.
            if (ClientSize != sz) core.SetViewport(ClientSize.Width, ClientSize.Height);
            if (_source != null) core.Navigate(_source.AbsoluteUri);
        }

        internal void SetSource(string url)
        {
            Uri u;
            if (Uri.TryCreate(url, UriKind.Absolute, out u)) _source = u;
        }

        // A screencast frame (reader thread): keep the newest, paint once the UI gets to it.
        internal void OnFrame(byte[] jpeg, Action ack)
        {
            lock (this) { _jpeg = jpeg; _ack += ack; }
            if (Interlocked.Exchange(ref _paintQueued, 1) != 0) return;
            try
            {
                if (IsHandleCreated && !IsDisposed) { BeginInvoke((MethodInvoker)Invalidate); return; }
            }
            catch (InvalidOperationException) { }
            _paintQueued = 0;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (_frame == null && _jpeg == null) base.OnPaintBackground(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Interlocked.Exchange(ref _paintQueued, 0);
            byte[] j;
            Action ack;
            lock (this) { j = _jpeg; _jpeg = null; ack = _ack; _ack = null; }
            if (j != null)
            {
                try
                {
                    using (var ms = new MemoryStream(j))
                    using (var img = Image.FromStream(ms))
                    {
                        var b = new Bitmap(img);
                        if (_frame != null) _frame.Dispose();
                        _frame = b;
                    }
                }
                catch (ArgumentException) { }
            }
            if (_frame != null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
            if (ack != null) ack();
            base.OnPaint(e);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (_core != null) _core.SetViewport(ClientSize.Width, ClientSize.Height);
        }

        static string Button(MouseButtons b)
        {
            return b.HasFlag(MouseButtons.Left) ? "left" : b.HasFlag(MouseButtons.Right) ? "right"
                : b.HasFlag(MouseButtons.Middle) ? "middle" : "none";
        }

        static int Buttons(MouseButtons b)
        {
            return (b.HasFlag(MouseButtons.Left) ? 1 : 0) | (b.HasFlag(MouseButtons.Right) ? 2 : 0)
                | (b.HasFlag(MouseButtons.Middle) ? 4 : 0);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (CanFocus && !Focused) Focus();
            if (_core != null) _core.Mouse("mousePressed", e.X, e.Y, Button(e.Button), Buttons(Control.MouseButtons | e.Button), 1);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_core != null) _core.Mouse("mouseMoved", e.X, e.Y, Button(e.Button), Buttons(e.Button), 0);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_core != null) _core.Mouse("mouseReleased", e.X, e.Y, Button(e.Button), Buttons(Control.MouseButtons & ~e.Button), 1);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_core != null) _core.Close();
                if (_frame != null) _frame.Dispose();
                _frame = null;
            }
            base.Dispose(disposing);
        }
    }
}

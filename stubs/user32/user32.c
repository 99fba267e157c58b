/* user32.c - a stand-in for Windows' user32.dll, for running the program under Mono on X11.
 * It implements only the functions src/Native.cs declares, through Xlib and XTest.
 * Built on non-Windows as libuser32.so beside the exe, where Mono finds it for DllImport("user32.dll"):
 *   gcc -shared -fPIC -O2 -o libuser32.so user32.c -lX11 -lXtst -lpthread
 *
 * An HWND is an X window id. A Mono Form's Handle is its client window, whose parent (a child of the
 * root, the "frame") carries the title; so a top-level HWND is that client window, and title, rect,
 * show/hide, raise/lower and focus act on its frame. Messages are posted as Mono posts them itself:
 * a ClientMessage of type _SWF_PostMessageAtom with data {hwnd, msg, wParam, lParam}. */
#define _DEFAULT_SOURCE /* strdup, usleep, recursive mutexes */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <X11/keysym.h>
#include <X11/XKBlib.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int BOOL;
typedef void *HWND;
typedef uint32_t UINT;
typedef unsigned short WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(HWND, intptr_t);

#define API __attribute__((visibility("default")))
#define XW(h) ((Window)(uintptr_t)(h))
#define HW(w) ((HWND)(uintptr_t)(w))
#define WM_CLOSE 0x10
#define WM_HOTKEY 0x312
#define WM_SYSCOMMAND 0x112
#define MOD_NOREPEAT 0x4000
#define MODMASK (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

/* ---- the shared display: opened lazily from $DISPLAY, used under a recursive mutex ---- */
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t mu, hkmu = PTHREAD_MUTEX_INITIALIZER, lmu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy, *hkd; /* hkd: the hotkey listener's own connection, used under hkmu */
static Window root;
static volatile int err, hkerr; /* last X error seen on each of our connections */
static XErrorHandler prev_handler;

/* Record and ignore errors on our connections; hand the others (Mono's) to the previous handler. */
static int on_error(Display *d, XErrorEvent *e) {
  if (d == dpy) err = e->error_code;
  else if (d == hkd) hkerr = e->error_code;
  else return prev_handler ? prev_handler(d, e) : 0;
  return 0;
}
static void guard(void) { /* (re)install ours: Mono sets its own handler when it starts */
  XErrorHandler p = XSetErrorHandler(on_error);
  if (p != on_error) prev_handler = p;
}
static void init(void) {
  pthread_mutexattr_t a;
  pthread_mutexattr_init(&a);
  pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
  pthread_mutex_init(&mu, &a);
  XInitThreads();
}
static Display *lock(void) { /* on success the caller holds mu and must unlock() */
  pthread_once(&once, init);
  pthread_mutex_lock(&mu);
  guard();
  if (!dpy && (dpy = XOpenDisplay(NULL))) root = DefaultRootWindow(dpy);
  if (!dpy) pthread_mutex_unlock(&mu);
  err = 0;
  return dpy;
}
static void unlock(void) { pthread_mutex_unlock(&mu); }
static Atom A(const char *n) { return XInternAtom(dpy, n, False); }

/* ---- window tree (the caller holds the lock) ---- */
static int attrs(Window w, XWindowAttributes *a) { err = 0; return w && XGetWindowAttributes(dpy, w, a) && !err; }
static int viewable(Window w) { XWindowAttributes a; return attrs(w, &a) && a.map_state == IsViewable; }
static Window *tree(Window w, Window *par, unsigned *n) { /* children, bottom to top; NULL if none */
  Window r, p = 0, *k = NULL;
  *n = 0; err = 0;
  if (!w || !XQueryTree(dpy, w, &r, &p, &k, n) || err) { *n = 0; p = 0; }
  if (par) *par = p;
  return k;
}
static Window parent(Window w) { Window p; unsigned n; Window *k = tree(w, &p, &n); if (k) XFree(k); return p; }
static unsigned char *prop(Window w, Atom a, Atom type) {
  Atom t = None; int f; unsigned long n, after; unsigned char *p = NULL;
  err = 0;
  if (XGetWindowProperty(dpy, w, a, 0, 1 << 16, False, type, &t, &f, &n, &after, &p) != Success || err
      || t == None || (type != AnyPropertyType && t != type)) { if (p) XFree(p); p = NULL; }
  return p;
}
/* A root child is a Mono frame when it has WM_PROTOCOLS and exactly one child: the client window,
 * the HWND the program knows. Any other root child stands for itself. */
static Window client_of(Window f) {
  unsigned n; Window *k = tree(f, NULL, &n), c = f; unsigned char *p;
  if (n == 1 && (p = prop(f, A("WM_PROTOCOLS"), XA_ATOM))) { c = k[0]; XFree(p); }
  if (k) XFree(k);
  return c;
}
static Window frame_of(Window h) { /* the window that stands for h on screen */
  Window p = parent(h);
  if (!p || p == root || h == root) return h;
  return parent(p) == root && client_of(p) == h ? p : h;
}
static Window toplevel_of(Window w) { /* GA_ROOT */
  Window p;
  if (w == root) return root;
  while ((p = parent(w)) && p != root) w = p;
  return p ? client_of(w) : 0;
}
/* HWNDs under w (top-levels for the root), top of the stacking order first, as Windows lists them. */
static Window *hwnds(Window w, unsigned *n) {
  Window *k = tree(w, NULL, n);
  for (unsigned i = 0; i < *n / 2; i++) { Window t = k[i]; k[i] = k[*n - 1 - i]; k[*n - 1 - i] = t; }
  for (unsigned i = 0; i < *n; i++) k[i] = client_of(k[i]);
  return k;
}

/* ---- text: titles are UTF-8 (_NET_WM_NAME, else the WM_NAME bytes); the program speaks UTF-16 ---- */
static char *utf8(const WCHAR *s) {
  size_t n = 0;
  while (s[n]) n++;
  char *o = malloc(n * 3 + 1), *q = o;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80) *q++ = c;
    else {
      int len = c < 0x800 ? 2 : c < 0x10000 ? 3 : 4;
      *q++ = (0xF00 >> len) | c >> 6 * (len - 1);
      for (int j = len - 2; j >= 0; j--) *q++ = 0x80 | (c >> 6 * j & 63);
    }
  }
  *q = 0;
  return o;
}
static int utf16(const unsigned char *s, WCHAR *buf, int max) { /* bytes that are not UTF-8 are Latin-1 */
  int n = 0;
  if (!buf || max <= 0) return 0;
  while (s && *s && n < max - 1) {
    uint32_t c = *s; int len = 1;
    if (c >= 0xC0) {
      len = c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : 2;
      c &= 0x3F >> (len - 1);
      for (int i = 1; i < len; i++) { if ((s[i] & 0xC0) != 0x80) { c = *s; len = 1; break; } c = c << 6 | (s[i] & 63); }
    }
    s += len;
    if (c < 0x10000) buf[n++] = c;
    else if (n + 2 < max) { c -= 0x10000; buf[n++] = 0xD800 + (c >> 10); buf[n++] = 0xDC00 + (c & 0x3FF); }
    else break;
  }
  buf[n] = 0;
  return n;
}
static char *name_of(Window w) { /* malloc'd title of the frame (of a control: its own or its parent's) */
  Window f = frame_of(w);
  for (int i = 0; i < 2 && f && f != root; i++, f = parent(f)) {
    unsigned char *p = prop(f, A("_NET_WM_NAME"), A("UTF8_STRING"));
    if (!p) p = prop(f, XA_WM_NAME, AnyPropertyType);
    if (p) { char *s = strdup((char *)p); XFree(p); return s; }
  }
  return NULL;
}
static int class_of(Window w, XClassHint *ch) { /* WM_CLASS of w, else of its frame */
  err = 0;
  if (XGetClassHint(dpy, w, ch) && !err) return 1;
  Window f = frame_of(w);
  return f != w && XGetClassHint(dpy, f, ch) && !err;
}
static int matches(Window w, const char *cls, const char *title) {
  int ok = 1;
  if (cls) {
    XClassHint ch = {0};
    ok = class_of(w, &ch) && ((ch.res_class && !strcasecmp(ch.res_class, cls)) || (ch.res_name && !strcasecmp(ch.res_name, cls)));
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
  }
  if (ok && title) { char *t = name_of(w); ok = t ? !strcmp(t, title) : !*title; free(t); }
  return ok;
}

/* ---- messages ---- */
static void post(Display *d, Window w, UINT msg, intptr_t wp, intptr_t lp) {
  XEvent e = {ClientMessage};
  e.xclient.format = 32;
  if (msg == WM_CLOSE && d == dpy) { /* close as a window manager does: WM_DELETE_WINDOW to the frame */
    e.xclient.window = frame_of(w);
    e.xclient.message_type = A("WM_PROTOCOLS");
    e.xclient.data.l[0] = A("WM_DELETE_WINDOW");
    e.xclient.data.l[1] = CurrentTime;
  } else {
    e.xclient.window = w;
    e.xclient.message_type = XInternAtom(d, "_SWF_PostMessageAtom", False);
    e.xclient.data.l[0] = w; e.xclient.data.l[1] = msg; e.xclient.data.l[2] = wp; e.xclient.data.l[3] = lp;
  }
  XSendEvent(d, e.xclient.window, False, NoEventMask, &e);
}
API BOOL PostMessage(HWND h, UINT msg, intptr_t wp, intptr_t lp) {
  XWindowAttributes a; BOOL ok = 0;
  if (!lock()) return 0;
  if ((uintptr_t)h == 0xFFFF) { /* HWND_BROADCAST: every top-level */
    unsigned n; Window *k = hwnds(root, &n);
    for (unsigned i = 0; i < n; i++) post(dpy, k[i], msg, wp, lp);
    if (k) XFree(k);
    ok = 1;
  } else if ((ok = attrs(XW(h), &a))) post(dpy, XW(h), msg, wp, lp);
  XSync(dpy, False);
  ok = ok && !err;
  unlock();
  return ok;
}
API uint32_t RegisterWindowMessageW(const WCHAR *name) { /* the same number in every process */
  if (!name || !*name || !lock()) return 0;
  char *s = utf8(name);
  uint32_t m = 0xC000 | (A(s) & 0x3FFF);
  free(s);
  unlock();
  return m;
}
static void move_loop(Window h) { /* the frame follows the pointer until button 1 is up */
  Window f, r, c; int x0, y0, x, y, wx, wy; unsigned m; XWindowAttributes a;
  if (!lock()) return;
  f = frame_of(h);
  int ok = attrs(f, &a) && XQueryPointer(dpy, root, &r, &c, &x0, &y0, &wx, &wy, &m);
  unlock();
  for (int lx = x0, ly = y0; ok; usleep(10000)) {
    if (!lock()) return;
    ok = XQueryPointer(dpy, root, &r, &c, &x, &y, &wx, &wy, &m) && (m & Button1Mask);
    if (ok && (x != lx || y != ly)) { XMoveWindow(dpy, f, a.x + x - x0, a.y + y - y0); XFlush(dpy); lx = x; ly = y; }
    unlock();
  }
}
API intptr_t SendMessage(HWND h, int msg, intptr_t wp, intptr_t lp) {
  if (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF010) { move_loop(XW(h)); return 0; } /* SC_MOVE, SC_DRAGMOVE */
  if (msg == WM_SYSCOMMAND && (wp & 0xFFF0) == 0xF060) msg = WM_CLOSE; /* SC_CLOSE */
  PostMessage(h, msg, wp, lp); /* X has no synchronous send to another client: deliver it, result 0 */
  return 0;
}
API intptr_t SendMessageTimeout(HWND h, UINT msg, intptr_t wp, intptr_t lp, UINT flags, UINT timeout, intptr_t *res) {
  (void)flags; (void)timeout;
  if (res) *res = 0;
  return h && PostMessage(h, msg, wp, lp); /* no such window (no desktop shell here): 0, as Windows */
}

/* ---- hotkeys: passive key grabs on the root by a second connection, read by a listener thread ---- */
typedef struct { Window w; int id; UINT mods, vk; KeyCode kc; unsigned xm; int down; } Hotkey;
static Hotkey hk[32];
static int nhk;
static const unsigned locks[4] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask}; /* CapsLock, NumLock */
static const struct { UINT vk; KeySym ks; } vks[] = {{0xC0, XK_grave}, {0x20, XK_space}, {0x0D, XK_Return},
  {0x1B, XK_Escape}, {0x09, XK_Tab}, {0x2E, XK_Delete}, {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L}};
static KeySym vk2ks(UINT vk) {
  if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
  if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
  if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
  for (unsigned i = 0; i < sizeof vks / sizeof *vks; i++) if (vks[i].vk == vk) return vks[i].ks;
  return NoSymbol;
}
static void grab(Hotkey *k, int on) {
  for (int i = 0; i < 4; i++)
    if (on) XGrabKey(hkd, k->kc, k->xm | locks[i], DefaultRootWindow(hkd), False, GrabModeAsync, GrabModeAsync);
    else XUngrabKey(hkd, k->kc, k->xm | locks[i], DefaultRootWindow(hkd));
}
static void *listener(void *arg) {
  (void)arg;
  for (;;) {
    pthread_mutex_lock(&hkmu);
    guard();
    while (XPending(hkd)) {
      XEvent e;
      XNextEvent(hkd, &e);
      for (int i = 0; i < nhk; i++) {
        if (hk[i].kc != e.xkey.keycode || (e.type != KeyPress && e.type != KeyRelease)) continue;
        if (e.type == KeyRelease) { hk[i].down = 0; continue; }
        if ((e.xkey.state & MODMASK) != hk[i].xm) continue;
        int repeat = hk[i].down;
        hk[i].down = 1;
        if (repeat && (hk[i].mods & MOD_NOREPEAT)) continue;
        hkerr = 0;
        post(hkd, hk[i].w, WM_HOTKEY, hk[i].id, (intptr_t)(hk[i].vk << 16 | (hk[i].mods & 15)));
        XSync(hkd, False);
        if (hkerr) { grab(&hk[i], 0); hk[i--] = hk[--nhk]; } /* its window is gone: freed, as Windows does */
      }
    }
    struct pollfd p = {ConnectionNumber(hkd), POLLIN, 0};
    pthread_mutex_unlock(&hkmu);
    poll(&p, 1, 200);
  }
  return NULL;
}
static int find_hotkey(Window w, int id) {
  for (int i = 0; i < nhk; i++) if (hk[i].w == w && hk[i].id == id) return i;
  return -1;
}
API BOOL UnregisterHotKey(HWND h, int id) {
  pthread_mutex_lock(&hkmu);
  int i = hkd ? find_hotkey(XW(h), id) : -1;
  if (i >= 0) { grab(&hk[i], 0); XSync(hkd, False); hk[i] = hk[--nhk]; }
  pthread_mutex_unlock(&hkmu);
  return i >= 0;
}
API BOOL RegisterHotKey(HWND h, int id, UINT mods, UINT vk) {
  BOOL ok = 0; pthread_t t;
  pthread_once(&once, init);
  UnregisterHotKey(h, id);
  pthread_mutex_lock(&hkmu);
  guard();
  if (!hkd && (hkd = XOpenDisplay(NULL))) {
    XkbSetDetectableAutoRepeat(hkd, True, NULL); /* a held key repeats presses without releases */
    if (!pthread_create(&t, NULL, listener, NULL)) pthread_detach(t);
  }
  Hotkey k = {XW(h), id, mods, vk, 0, 0, 0}; /* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8 */
  k.xm = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
  if (hkd && nhk < 32 && (k.kc = XKeysymToKeycode(hkd, vk2ks(vk)))) {
    ok = 1;
    for (int i = 0; i < nhk; i++) {
      XWindowAttributes a;
      if (hk[i].kc != k.kc || hk[i].xm != k.xm) continue;
      hkerr = 0;
      if (XGetWindowAttributes(hkd, hk[i].w, &a) && !hkerr) ok = 0; /* already registered */
      else { grab(&hk[i], 0); hk[i--] = hk[--nhk]; }                /* its window is gone */
    }
    if (ok) {
      hkerr = 0;
      grab(&k, 1);
      XSync(hkd, False);
      if (hkerr) { grab(&k, 0); XSync(hkd, False); ok = 0; } /* BadAccess: another client has it */
      else hk[nhk++] = k;
    }
  }
  pthread_mutex_unlock(&hkmu);
  return ok;
}

/* ---- windows ---- */
API HWND GetForegroundWindow(void) {
  Window f; int rev;
  if (!lock()) return 0;
  XGetInputFocus(dpy, &f, &rev);
  Window t = f == None || f == PointerRoot || f == root ? 0 : toplevel_of(f); /* nobody has the focus: 0 */
  unlock();
  return HW(t);
}
API BOOL SetForegroundWindow(HWND h) {
  unsigned char *wm;
  if (!lock()) return 0;
  Window f = frame_of(XW(h));
  BOOL ok = viewable(f);
  if (ok) {
    XRaiseWindow(dpy, f);
    XSetInputFocus(dpy, f, RevertToPointerRoot, CurrentTime);
    if ((wm = prop(root, A("_NET_SUPPORTING_WM_CHECK"), XA_WINDOW))) { /* a window manager runs: ask it too */
      XEvent e = {ClientMessage};
      e.xclient.window = f; e.xclient.format = 32;
      e.xclient.message_type = A("_NET_ACTIVE_WINDOW"); e.xclient.data.l[0] = 1;
      XSendEvent(dpy, root, False, SubstructureRedirectMask | SubstructureNotifyMask, &e);
      XFree(wm);
    }
    XSync(dpy, False);
    ok = !err;
  }
  unlock();
  return ok;
}
API BOOL ShowWindow(HWND h, int cmd) { /* returns whether it was visible */
  if (!lock()) return 0;
  Window f = frame_of(XW(h));
  BOOL was = viewable(XW(h));
  /* SW_HIDE 0; minimize 2, 6, 7, 11; the others show, and raise but for SHOWNOACTIVATE 4, SHOWNA 8 */
  if (cmd == 0) XUnmapWindow(dpy, f);
  else if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) XIconifyWindow(dpy, f, DefaultScreen(dpy));
  else { XMapWindow(dpy, f); if (cmd != 4 && cmd != 8) XRaiseWindow(dpy, f); }
  XSync(dpy, False);
  unlock();
  return was;
}
API BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, UINT flags) {
  XWindowChanges c; unsigned m = 0; intptr_t af = (intptr_t)after;
  if (!lock()) return 0;
  Window f = frame_of(XW(h));
  XWindowAttributes a;
  BOOL ok = attrs(f, &a);
  if (ok) {
    /* flags: SWP_NOSIZE 1, NOMOVE 2, NOZORDER 4;
     * after: HWND_TOP 0, BOTTOM 1, TOPMOST -1, NOTOPMOST -2, else go right below that window */
    if (!(flags & 2)) { c.x = x; c.y = y; m |= CWX | CWY; }
    if (!(flags & 1)) { c.width = cx > 0 ? cx : 1; c.height = cy > 0 ? cy : 1; m |= CWWidth | CWHeight; }
    if (!(flags & 4) && af != -2) {
      m |= CWStackMode;
      c.stack_mode = af == 0 || af == -1 ? Above : Below;
      if (af > 1 || af < -2) { c.sibling = frame_of(XW(after)); m |= CWSibling; }
    }
    if (m) XConfigureWindow(dpy, f, m, &c);
    XSync(dpy, False);
    ok = !err;
  }
  unlock();
  return ok;
}
API HWND SetParent(HWND child, HWND np) { /* returns the previous parent; the root is the desktop */
  XWindowAttributes a; Window c; int x, y;
  if (!lock()) return 0;
  Window f = frame_of(XW(child)), old = attrs(f, &a) ? parent(f) : 0, to = np ? XW(np) : root;
  if (old && to != old) {
    XTranslateCoordinates(dpy, f, root, 0, 0, &x, &y, &c); /* back on the root it keeps its place */
    XReparentWindow(dpy, f, to, to == root ? x - a.border_width : 0, to == root ? y - a.border_width : 0);
    XSync(dpy, False);
    if (err) old = 0;
  }
  unlock();
  return HW(old);
}
API BOOL IsWindowVisible(HWND h) { /* viewable: it and all its ancestors are mapped */
  if (!lock()) return 0;
  BOOL v = viewable(XW(h));
  unlock();
  return v;
}
API BOOL GetWindowRect(HWND h, RECT *r) {
  XWindowAttributes a; Window c; int x, y;
  if (!lock()) return 0;
  Window f = frame_of(XW(h));
  BOOL ok = attrs(f, &a) && XTranslateCoordinates(dpy, f, root, 0, 0, &x, &y, &c) && !err;
  if (ok && r) {
    r->left = x - a.border_width; r->top = y - a.border_width;
    r->right = r->left + a.width + 2 * a.border_width; r->bottom = r->top + a.height + 2 * a.border_width;
  }
  unlock();
  return ok;
}
API int GetWindowTextW(HWND h, WCHAR *buf, int max) {
  if (buf && max > 0) buf[0] = 0;
  if (!h || !lock()) return 0;
  char *s = name_of(XW(h));
  int n = utf16((unsigned char *)s, buf, max);
  free(s);
  unlock();
  return n;
}
API int GetClassNameW(HWND h, WCHAR *buf, int max) { /* WM_CLASS res_class; Mono's windows have none: "" */
  XClassHint ch = {0}; int n = 0;
  if (buf && max > 0) buf[0] = 0;
  if (!h || !lock()) return 0;
  if (class_of(XW(h), &ch)) n = utf16((unsigned char *)ch.res_class, buf, max);
  if (ch.res_name) XFree(ch.res_name);
  if (ch.res_class) XFree(ch.res_class);
  unlock();
  return n;
}
API HWND WindowFromPoint(POINT pt) { /* the deepest viewable window at the point, in stacking order */
  Window w, c; int x, y;
  if (!lock()) return 0;
  for (w = root; XTranslateCoordinates(dpy, root, w, pt.x, pt.y, &x, &y, &c) && c && !err; w = c) {}
  unlock();
  return HW(w);
}
API HWND GetAncestor(HWND h, UINT flags) {
  Window w = XW(h), r = 0, p;
  if (!h || !lock()) return 0;
  if (flags == 1) r = (p = parent(w)) && frame_of(w) == p ? root : p; /* GA_PARENT */
  else if (flags == 2 || flags == 3) r = toplevel_of(w);             /* GA_ROOT, GA_ROOTOWNER */
  unlock();
  return HW(r);
}
API BOOL EnumWindows(WNDENUMPROC proc, intptr_t lp) {
  unsigned n; BOOL ok = 1;
  if (!proc || !lock()) return 0;
  Window *k = hwnds(root, &n);
  unlock(); /* the callback calls back into this library */
  for (unsigned i = 0; i < n && ok; i++) ok = proc(HW(k[i]), lp);
  if (k) XFree(k);
  return ok;
}
API HWND FindWindowExW(HWND par, HWND after, const WCHAR *cls, const WCHAR *title) {
  unsigned n, i = 0; Window r = 0;
  if ((intptr_t)par == -3 || !lock()) return 0; /* HWND_MESSAGE: there are none here */
  char *c = cls ? utf8(cls) : NULL, *t = title ? utf8(title) : NULL;
  Window *k = hwnds(par ? XW(par) : root, &n);
  if (after) { while (i < n && k[i] != XW(after)) i++; i++; }
  for (; i < n && !r; i++) if (matches(k[i], c, t)) r = k[i];
  if (k) XFree(k);
  free(c); free(t);
  unlock();
  return HW(r);
}
API HWND FindWindowW(const WCHAR *cls, const WCHAR *title) { return FindWindowExW(0, 0, cls, title); }

/* ---- mouse and keyboard ---- */
API BOOL GetCursorPos(POINT *pt) {
  Window r, c; int wx, wy; unsigned m; POINT p = {0, 0};
  if (!lock()) return 0;
  BOOL ok = XQueryPointer(dpy, root, &r, &c, &p.x, &p.y, &wx, &wy, &m);
  unlock();
  if (pt) *pt = p;
  return ok;
}
API BOOL SetCursorPos(int x, int y) {
  if (!lock()) return 0;
  XWarpPointer(dpy, None, root, 0, 0, 0, 0, x, y);
  XSync(dpy, False);
  unlock();
  return 1;
}
API short GetAsyncKeyState(int vk) { /* 0x8000 while button 1 is down; the program asks for VK_LBUTTON only */
  Window r, c; int x, y, wx, wy; unsigned m = 0;
  if (vk != 1 || !lock()) return 0;
  XQueryPointer(dpy, root, &r, &c, &x, &y, &wx, &wy, &m);
  unlock();
  return m & Button1Mask ? (short)0x8000 : 0;
}
API void mouse_event(UINT f, int dx, int dy, UINT data, uintptr_t info) { /* left down (2) and up (4) at the pointer */
  (void)dx; (void)dy; (void)data; (void)info;
  if (!lock()) return;
  if (f & 2) XTestFakeButtonEvent(dpy, 1, True, CurrentTime);
  if (f & 4) XTestFakeButtonEvent(dpy, 1, False, CurrentTime);
  XSync(dpy, False);
  unlock();
}
API BOOL ReleaseCapture(void) {
  if (!lock()) return 0;
  XUngrabPointer(dpy, CurrentTime);
  XFlush(dpy);
  unlock();
  return 1;
}

/* ---- window longs: a small table keyed by (hwnd, index) ---- */
static struct { Window w; int i; intptr_t v; } longs[256];
static int nlongs;
static intptr_t window_long(HWND h, int i, int set, intptr_t v) { /* returns the previous value */
  intptr_t old = 0; int k;
  pthread_mutex_lock(&lmu);
  for (k = 0; k < nlongs && !(longs[k].w == XW(h) && longs[k].i == i); k++) {}
  if (k < nlongs) old = longs[k].v;
  if (set && k == nlongs && nlongs < 256) { longs[k].w = XW(h); longs[k].i = i; nlongs++; }
  if (set && k < nlongs) longs[k].v = v;
  pthread_mutex_unlock(&lmu);
  return old;
}
API int GetWindowLong(HWND h, int i) { return (int)window_long(h, i, 0, 0); }
API int SetWindowLong(HWND h, int i, int v) { return (int)window_long(h, i, 1, v); }
API intptr_t GetWindowLongPtr(HWND h, int i) { return window_long(h, i, 0, 0); }
API intptr_t SetWindowLongPtr(HWND h, int i, intptr_t v) { return window_long(h, i, 1, v); }

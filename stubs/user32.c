/*
 * Stand-in for Windows' user32.dll under Mono on X11: the five calls QuickSnip makes, done for real
 * through Xlib. Mono finds it as libuser32.dll.so on the loader path.
 *
 * RegisterHotKey grabs the key on the root window; when it is pressed, the registering window gets
 * WM_HOTKEY through the ClientMessage that Mono's Windows Forms turns into a window message.
 * RegisterWindowMessage maps a name to its server-wide X atom, PostMessage sends that same
 * ClientMessage (to every top-level window and its children for HWND_BROADCAST), and
 * SetForegroundWindow raises and focuses a window's top-level window.
 *
 * A thread reads this library's own X connection for the grabbed keys; a mutex keeps it and the
 * callers from using the connection at once.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define WM_HOTKEY 0x0312
#define HWND_BROADCAST 0xFFFF
#define MOD_ALT 0x1
#define MOD_CONTROL 0x2
#define MOD_SHIFT 0x4
#define MOD_WIN 0x8
#define MAX_HOTKEYS 64

typedef struct { long hwnd; int id; unsigned vk, mods, xmods; KeyCode code; } Hotkey;

static Display *dpy;
static Atom post_atom;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Hotkey hotkeys[MAX_HOTKEYS];
static int hotkey_count;
static int last_error;
static XErrorHandler previous_handler;
static Window pending_focus;
static int pending_tries;

/* Xlib's error handler is process-wide and Mono sets its own, so this one is put in place only
 * while the lock is held; errors on Mono's own connection meanwhile go on to its handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { last_error = e->error_code; return 0; }
    return previous_handler ? previous_handler(d, e) : 0;
}

/* Caps Lock and Num Lock must not stop a shortcut, so each grab is made with and without them. */
static const unsigned lock_variants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static void post(Window target, long hwnd, long msg, long wparam, long lparam)
{
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = target;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(dpy, target, False, 0, &ev);
}

static int viewable(Window w)
{
    XWindowAttributes attrs;
    return XGetWindowAttributes(dpy, w, &attrs) && attrs.map_state == IsViewable;
}

static void lock_display(void)
{
    pthread_mutex_lock(&lock);
    previous_handler = XSetErrorHandler(on_error);
    last_error = 0;
}

/* Waits for the server's answer to everything sent, so the result tells whether it refused. */
static int unlock_display(void)
{
    XSync(dpy, False);
    int ok = last_error == 0;
    XSetErrorHandler(previous_handler);
    pthread_mutex_unlock(&lock);
    return ok;
}

static void *listen_keys(void *unused)
{
    struct pollfd pfd = { ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&pfd, 1, 100);
        lock_display();
        /* A window shown just before SetForegroundWindow is mapped only once Mono flushes its own
         * connection, so its focus waits here for up to a second. */
        if (pending_focus && (viewable(pending_focus) || --pending_tries == 0)) {
            if (pending_tries) XSetInputFocus(dpy, pending_focus, RevertToParent, CurrentTime);
            pending_focus = 0;
        }
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress) continue;
            unsigned state = ev.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
            for (int i = 0; i < hotkey_count; i++)
                if (hotkeys[i].code == ev.xkey.keycode && hotkeys[i].xmods == state)
                    post(hotkeys[i].hwnd, hotkeys[i].hwnd, WM_HOTKEY, hotkeys[i].id,
                         (long)(hotkeys[i].vk << 16 | hotkeys[i].mods));
        }
        unlock_display();
    }
    return unused;
}

static void open_display(void)
{
    dpy = XOpenDisplay(NULL);
    if (!dpy) return;
    post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    pthread_t thread;
    pthread_create(&thread, NULL, listen_keys, NULL);
    pthread_detach(thread);
}

/* Opens the connection on first use and takes the lock; every call ends with unlock_display(). */
static int begin(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, open_display);
    if (!dpy) return 0;
    lock_display();
    return 1;
}

static KeySym keysym_of(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    if (vk == 0x2C) return XK_Print;
    return NoSymbol;
}

static void grab(const Hotkey *h, int on)
{
    Window root = DefaultRootWindow(dpy);
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(dpy, h->code, h->xmods | lock_variants[i], root, True, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, h->code, h->xmods | lock_variants[i], root);
    }
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    KeySym sym = keysym_of(vk);
    if (sym == NoSymbol || !begin()) return 0;
    Hotkey h = { (long)(intptr_t)hwnd, id, vk, mods, 0, XKeysymToKeycode(dpy, sym) };
    if (mods & MOD_ALT) h.xmods |= Mod1Mask;
    if (mods & MOD_CONTROL) h.xmods |= ControlMask;
    if (mods & MOD_SHIFT) h.xmods |= ShiftMask;
    if (mods & MOD_WIN) h.xmods |= Mod4Mask;
    if (h.code == 0 || hotkey_count == MAX_HOTKEYS) { unlock_display(); return 0; }
    grab(&h, 1);
    XSync(dpy, False);
    if (last_error) {
        /* Another client holds the combination: release whatever variants were granted. */
        grab(&h, 0);
        unlock_display();
        return 0;
    }
    hotkeys[hotkey_count++] = h;
    return unlock_display();
}

int UnregisterHotKey(void *hwnd, int id)
{
    if (!begin()) return 0;
    int found = 0;
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd != (long)(intptr_t)hwnd || hotkeys[i].id != id) continue;
        grab(&hotkeys[i], 0);
        hotkeys[i--] = hotkeys[--hotkey_count];
        found = 1;
    }
    return unlock_display() && found;
}

/* Message numbers from 0xC000 up, as on Windows; atoms are server-wide, so every process agrees. */
unsigned RegisterWindowMessageW(const uint16_t *name)
{
    char ascii[256];
    int n = 0;
    for (; name[n] && n < 255; n++) ascii[n] = name[n] < 128 ? (char)name[n] : '?';
    ascii[n] = 0;
    if (!begin()) return 0;
    Atom atom = XInternAtom(dpy, ascii, False);
    return unlock_display() ? 0xC000 + (unsigned)(atom % 0x4000) : 0;
}

int PostMessage(void *hwnd, unsigned msg, void *wparam, void *lparam)
{
    if (!begin()) return 0;
    long w = (long)(intptr_t)wparam, l = (long)(intptr_t)lparam;
    if ((intptr_t)hwnd != HWND_BROADCAST) {
        post((Window)(intptr_t)hwnd, (long)(intptr_t)hwnd, msg, w, l);
        return unlock_display();
    }
    Window root_ret, parent, *tops, *kids;
    unsigned ntops, nkids;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root_ret, &parent, &tops, &ntops)) {
        for (unsigned i = 0; i < ntops; i++) {
            post(tops[i], tops[i], msg, w, l);
            if (!XQueryTree(dpy, tops[i], &root_ret, &parent, &kids, &nkids)) continue;
            for (unsigned j = 0; j < nkids; j++) post(kids[j], kids[j], msg, w, l);
            if (kids) XFree(kids);
        }
        if (tops) XFree(tops);
    }
    /* A window that went away meanwhile is no failure of the broadcast. */
    unlock_display();
    return 1;
}

int SetForegroundWindow(void *hwnd)
{
    if (!begin()) return 0;
    Window w = (Window)(intptr_t)hwnd, root = DefaultRootWindow(dpy), root_ret, parent, *kids;
    unsigned nkids;
    while (XQueryTree(dpy, w, &root_ret, &parent, &kids, &nkids)) {
        if (kids) XFree(kids);
        if (parent == root || parent == 0) break;
        w = parent;
    }
    XRaiseWindow(dpy, w);
    if (viewable(w)) XSetInputFocus(dpy, w, RevertToParent, CurrentTime);
    else { pending_focus = w; pending_tries = 10; }
    return unlock_display();
}

/* Stand-in for user32.dll and dwmapi.dll on Linux: Mono's DllImport("user32.dll") and ("dwmapi.dll")
 * reach this library (libuser32.so, also copied as libdwmapi.so), which answers from the X server
 * through Xlib and XRes. One X connection of its own serves every call, used only under a mutex; a
 * thread reads the key presses that RegisterHotKey grabs and posts WM_HOTKEY to the registering window. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>

typedef intptr_t HWND;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static int x_failed;
static XErrorHandler chained;

/* Xlib's default handler ends the process. Errors on this library's connection (a window that has
 * gone, a key combination another client holds) are recorded instead; others go to the previous handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != dpy)
        return chained(d, e);
    x_failed = e->error_code;
    return 0;
}

/* Takes the lock and returns the connection; without an X server it returns NULL, lock released. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    x_failed = 0;
    /* Mono's X driver sets its handler when it starts, possibly after this library did, so the
     * handler is put back on every call, passing other connections' errors on to Mono's. */
    XErrorHandler previous = XSetErrorHandler(on_error);
    if (previous != on_error)
        chained = previous;
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        root = DefaultRootWindow(dpy);
    if (!dpy)
        pthread_mutex_unlock(&lock);
    return dpy;
}

static void leave(void) { pthread_mutex_unlock(&lock); }

int GetSystemMetrics(int index)
{
    XWindowAttributes a;
    int value = 0;
    Display *d = enter();
    if (!d)
        return 0;
    /* The root window spans every monitor and starts at 0,0, so it is the virtual screen (76..79). */
    if (XGetWindowAttributes(d, root, &a))
        value = index == 78 ? a.width : index == 79 ? a.height : 0;
    leave();
    return value;
}

int GetCursorPos(int *point)
{
    Window r, c;
    int wx, wy, ok;
    unsigned mask;
    Display *d = enter();
    if (!d)
        return 0;
    ok = XQueryPointer(d, root, &r, &c, &point[0], &point[1], &wx, &wy, &mask);
    leave();
    return ok;
}

/* XQueryTree lists children bottom to top, so Windows' top-down order walks that list backwards. */
HWND GetTopWindow(HWND h)
{
    Window r, p, *c = NULL;
    unsigned n = 0;
    HWND top = 0;
    Display *d = enter();
    if (!d)
        return 0;
    if (XQueryTree(d, h ? (Window)h : root, &r, &p, &c, &n) && n)
        top = c[n - 1];
    if (c)
        XFree(c);
    leave();
    return top;
}

/* Only GW_HWNDNEXT is asked for: the sibling just below h. */
HWND GetWindow(HWND h, unsigned command)
{
    Window r, p, *c = NULL;
    unsigned n = 0, i;
    HWND next = 0;
    Display *d = enter();
    if (!d)
        return 0;
    if (XQueryTree(d, h, &r, &p, &c, &n)) {
        if (c)
            XFree(c);
        c = NULL;
        if (XQueryTree(d, p, &r, &p, &c, &n))
            for (i = 1; i < n; i++)
                if (c[i] == (Window)h)
                    next = c[i - 1];
    }
    if (c)
        XFree(c);
    leave();
    return next;
}

static int map_state(HWND h)
{
    XWindowAttributes a;
    int state = -1;
    Display *d = enter();
    if (!d)
        return -1;
    if (XGetWindowAttributes(d, h, &a))
        state = a.map_state;
    leave();
    return state;
}

int IsWindow(HWND h) { return map_state(h) >= 0; }

int IsWindowVisible(HWND h) { return map_state(h) == IsViewable; }

/* Property a of w, or of its nearest ancestor below the root that has it: a Mono form's handle is
 * its inner window while the title and class sit on that window's parent. Free the result with XFree. */
static unsigned char *property(Display *d, Window w, Atom a, Atom *type, unsigned long *length)
{
    Window r, p, *c;
    unsigned n;
    int format;
    unsigned long after;
    unsigned char *value = NULL;
    while (w && w != root) {
        if (XGetWindowProperty(d, w, a, 0, 4096, False, AnyPropertyType, type, &format, length, &after, &value) == Success
            && *type != None)
            return value;
        if (value)
            XFree(value);
        value = NULL;
        if (!XQueryTree(d, w, &r, &p, &c, &n))
            break;
        if (c)
            XFree(c);
        w = p;
    }
    return NULL;
}

int IsIconic(HWND h)
{
    Atom type;
    unsigned long length;
    unsigned char *v;
    int iconic = 0;
    Display *d = enter();
    if (!d)
        return 0;
    if ((v = property(d, h, XInternAtom(d, "WM_STATE", False), &type, &length))) {
        iconic = length > 0 && ((long *)v)[0] == IconicState;
        XFree(v);
    }
    leave();
    return iconic;
}

/* Writes s (UTF-8, or Latin-1 when !utf8) as UTF-16 into out, at most max - 1 units and a NUL, and
 * returns the units written; with out NULL it returns the whole length. */
static int utf16(const unsigned char *s, unsigned long length, int utf8, uint16_t *out, int max)
{
    unsigned long i = 0;
    int n = 0, k, j;
    while (i < length && s[i]) {
        unsigned c = s[i++];
        uint16_t u[2];
        if (utf8 && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- && i < length)
                c = c << 6 | (s[i++] & 0x3F);
        }
        k = 0;
        if (c > 0xFFFF) {
            c -= 0x10000;
            u[k++] = 0xD800 | c >> 10;
            u[k++] = 0xDC00 | (c & 0x3FF);
        } else {
            u[k++] = c;
        }
        for (j = 0; j < k; j++, n++) {
            if (out && n >= max - 1)
                goto done;
            if (out)
                out[n] = u[j];
        }
    }
done:
    if (out && max > 0)
        out[n] = 0;
    return n;
}

/* The title (_NET_WM_NAME, else WM_NAME) or the class (second string of WM_CLASS) as UTF-16. */
static int text(HWND h, int class, uint16_t *out, int max)
{
    XTextProperty p = { NULL, None, 8, 0 };
    unsigned long skip = 0;
    char **list = NULL;
    int n = 0, count = 0;
    Display *d = enter();
    if (!d)
        return 0;
    if (class) {
        if ((p.value = property(d, h, XA_WM_CLASS, &p.encoding, &p.nitems)))
            skip = strnlen((char *)p.value, p.nitems) + 1;
    } else if (!(p.value = property(d, h, XInternAtom(d, "_NET_WM_NAME", False), &p.encoding, &p.nitems))) {
        p.value = property(d, h, XA_WM_NAME, &p.encoding, &p.nitems);
    }
    if (out && max > 0)
        out[0] = 0;
    /* xterm gives a non-Latin-1 title as COMPOUND_TEXT, which Xlib decodes as far as the locale allows. */
    if (p.value && p.encoding == XInternAtom(d, "COMPOUND_TEXT", False)) {
        if (Xutf8TextPropertyToTextList(d, &p, &list, &count) >= Success && count)
            n = utf16((unsigned char *)list[0], strlen(list[0]), 1, out, max);
    } else if (p.value && skip <= p.nitems) {
        n = utf16(p.value + skip, p.nitems - skip, p.encoding == XInternAtom(d, "UTF8_STRING", False), out, max);
    }
    if (list)
        XFreeStringList(list);
    if (p.value)
        XFree(p.value);
    leave();
    return n;
}

int GetWindowTextLength(HWND h) { return text(h, 0, NULL, 0); }

int GetWindowText(HWND h, uint16_t *out, int max) { return text(h, 0, out, max); }

int GetClassName(HWND h, uint16_t *out, int max) { return text(h, 1, out, max); }

int GetWindowRect(HWND h, int *rect)
{
    XWindowAttributes a;
    Window c;
    int ok;
    Display *d = enter();
    if (!d)
        return 0;
    /* As on Windows, the rectangle includes the border, which X draws outside the window's size. */
    ok = XGetWindowAttributes(d, h, &a) && XTranslateCoordinates(d, h, root, -a.border_width, -a.border_width, &rect[0], &rect[1], &c);
    if (ok) {
        rect[2] = rect[0] + a.width + 2 * a.border_width;
        rect[3] = rect[1] + a.height + 2 * a.border_width;
    }
    leave();
    return ok;
}

/* Mono sets no _NET_WM_PID, so the X server is asked which process owns the window. Windows returns
 * the creating thread's id; the main thread's id is the pid on Linux. */
unsigned GetWindowThreadProcessId(HWND h, unsigned *process_id)
{
    XResClientIdSpec spec = { (XID)h, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *v = NULL;
    long n = 0, i;
    unsigned pid = 0;
    Display *d = enter();
    if (d) {
        if (XResQueryClientIds(d, 1, &spec, &n, &v) == Success) {
            for (i = 0; i < n; i++)
                if (XResGetClientIdType(&v[i]) == XRES_CLIENT_ID_PID)
                    pid = XResGetClientPid(&v[i]);
            XResClientIdsDestroy(n, v);
        }
        leave();
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

/* X has no compositor attributes to give (cloaking, extended frame bounds): E_FAIL makes the callers
 * fall back to "not cloaked" and GetWindowRect. */
int DwmGetWindowAttribute(HWND h, int attribute, void *value, int size) { return (int)0x80004005; }

/* The X key symbols of a Windows virtual-key code; the generic Shift, Ctrl and Alt codes have two. */
static int keysyms(unsigned vk, KeySym *k)
{
    static const unsigned short table[][3] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L, XK_Shift_R },
        { 0x11, XK_Control_L, XK_Control_R }, { 0x12, XK_Alt_L, XK_Alt_R }, { 0x13, XK_Pause },
        { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End },
        { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down },
        { 0x2C, XK_Print }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x5B, XK_Super_L }, { 0x5C, XK_Super_R },
    };
    unsigned i;
    k[1] = NoSymbol;
    if (vk >= 'A' && vk <= 'Z')
        k[0] = XK_a + vk - 'A';
    else if (vk >= '0' && vk <= '9')
        k[0] = XK_0 + vk - '0';
    else if (vk >= 0x70 && vk <= 0x87)
        k[0] = XK_F1 + vk - 0x70;
    else
        for (i = 0, k[0] = NoSymbol; i < sizeof table / sizeof table[0]; i++)
            if (table[i][0] == vk) {
                k[0] = table[i][1];
                k[1] = table[i][2];
            }
    return (k[0] != NoSymbol) + (k[1] != NoSymbol);
}

short GetAsyncKeyState(int vk)
{
    KeySym k[2];
    char keys[32];
    int n = keysyms(vk, k), i, down = 0;
    Display *d = n ? enter() : NULL;
    if (!d)
        return 0;
    XQueryKeymap(d, keys);
    for (i = 0; i < n; i++) {
        KeyCode c = XKeysymToKeycode(d, k[i]);
        if (c && keys[c / 8] & 1 << c % 8)
            down = 1;
    }
    leave();
    return down ? (short)0x8000 : 0;
}

#define MAX_HOTKEYS 64
#define MOD_NOREPEAT 0x4000
static struct hotkey { HWND h; int id; KeyCode code; unsigned mods, vk, modifiers; int down; } hotkeys[MAX_HOTKEYS];
static int hotkey_count, pump_started;
static unsigned numlock;

/* CapsLock and NumLock count as modifiers in X, so each combination is grabbed with them too. */
static void grab(Display *d, struct hotkey *k, int on)
{
    unsigned locks[] = { 0, LockMask, numlock, LockMask | numlock }, i;
    for (i = 0; i < 4; i++)
        if (on)
            XGrabKey(d, k->code, k->mods | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(d, k->code, k->mods | locks[i], root);
}

static unsigned numlock_mask(Display *d)
{
    XModifierKeymap *m = XGetModifierMapping(d);
    KeyCode key = XKeysymToKeycode(d, XK_Num_Lock);
    unsigned mask = 0;
    int i;
    for (i = 0; key && i < 8 * m->max_keypermod; i++)
        if (m->modifiermap[i] == key)
            mask = 1u << i / m->max_keypermod;
    XFreeModifiermap(m);
    return mask;
}

/* A grabbed press becomes WM_HOTKEY, posted the way Mono's X driver posts messages (a ClientMessage
 * of type _SWF_PostMessageAtom carrying hwnd, message, wParam, lParam) so it reaches the WndProc. */
static void *pump(void *unused)
{
    struct pollfd p = { ConnectionNumber(dpy), POLLIN, 0 };
    Atom post;
    XEvent e;
    int i;
    pthread_mutex_lock(&lock);
    post = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    pthread_mutex_unlock(&lock);
    for (;;) {
        pthread_mutex_lock(&lock);
        while (XPending(dpy)) {
            XNextEvent(dpy, &e);
            for (i = 0; i < hotkey_count && (e.type == KeyPress || e.type == KeyRelease); i++) {
                struct hotkey *k = &hotkeys[i];
                if (k->code != e.xkey.keycode)
                    continue;
                if (e.type == KeyRelease) {
                    k->down = 0;
                    continue;
                }
                /* Detectable auto-repeat makes a held key repeat presses without releases. */
                if (k->mods != (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) || (k->down && k->modifiers & MOD_NOREPEAT))
                    continue;
                k->down = 1;
                XEvent m = { .xclient = { .type = ClientMessage, .window = k->h, .message_type = post, .format = 32 } };
                m.xclient.data.l[0] = k->h;
                m.xclient.data.l[1] = 0x0312;
                m.xclient.data.l[2] = k->id;
                m.xclient.data.l[3] = (long)(k->vk << 16 | (k->modifiers & 0xF));
                XSendEvent(dpy, k->h, False, NoEventMask, &m);
            }
            XFlush(dpy);
        }
        pthread_mutex_unlock(&lock);
        /* Another thread's round trip can read an event into the queue without waking poll, hence the timeout. */
        poll(&p, 1, 100);
    }
    return NULL;
}

int RegisterHotKey(HWND h, int id, unsigned modifiers, unsigned vk)
{
    KeySym k[2];
    pthread_t thread;
    Display *d;
    int ok, i;
    if (!keysyms(vk, k) || !(d = enter()))
        return 0;
    unsigned mods = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0)
        | (modifiers & 8 ? Mod4Mask : 0);
    KeyCode code = XKeysymToKeycode(d, k[0]);
    ok = code && hotkey_count < MAX_HOTKEYS;
    /* As on Windows, a combination this process has registered cannot be registered again. */
    for (i = 0; i < hotkey_count; i++)
        if (hotkeys[i].code == code && hotkeys[i].mods == mods)
            ok = 0;
    if (ok) {
        if (!pump_started) {
            numlock = numlock_mask(d);
            XkbSetDetectableAutoRepeat(d, True, NULL);
            pump_started = !pthread_create(&thread, NULL, pump, NULL);
        }
        hotkeys[hotkey_count] = (struct hotkey){ h, id, code, mods, vk, modifiers, 0 };
        grab(d, &hotkeys[hotkey_count], 1);
        XSync(d, False);
        /* BadAccess: another client holds the combination, so it fails as on Windows. */
        if (x_failed) {
            grab(d, &hotkeys[hotkey_count], 0);
            XSync(d, False);
            ok = 0;
        } else {
            hotkey_count++;
        }
    }
    leave();
    return ok;
}

int UnregisterHotKey(HWND h, int id)
{
    int found = 0, i;
    Display *d = enter();
    if (!d)
        return 0;
    for (i = 0; i < hotkey_count; i++)
        if (hotkeys[i].h == h && hotkeys[i].id == id) {
            grab(d, &hotkeys[i], 0);
            hotkeys[i--] = hotkeys[--hotkey_count];
            found = 1;
        }
    XFlush(d);
    leave();
    return found;
}

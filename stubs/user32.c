/* Stand-in for Windows' user32.dll, for running the program under Linux with X11: the layered
   window's picture is copied into the program's X window (Mono's Control.Handle is the X window id),
   the keyboard is read from the X server, the global hotkey is taken from the X server (a key grab on
   the root window, whose presses are posted to the window as WM_HOTKEY), and the window calls with no
   X meaning simply succeed. Only the functions the program calls. */
#include <stdint.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/XKBlib.h>
#include "win.h"

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t cx, cy; } SIZE;

static Display *dpy;
static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static Dc screen;   /* the screen's DC: GetDC(NULL) */
void *GetDC(void *hwnd) { return &screen; }
int ReleaseDC(void *hwnd, void *hdc) { return 1; }

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }

/* GetWindowLong / SetWindowLong: a value kept per window and index. */
typedef struct Long { void *hwnd; int index, value; struct Long *next; } Long;
static Long *longs;
static Long *find_long(void *hwnd, int index, int add)
{
    for (Long *l = longs; l; l = l->next) if (l->hwnd == hwnd && l->index == index) return l;
    if (!add) return NULL;
    Long *l = calloc(1, sizeof(Long));
    l->hwnd = hwnd; l->index = index; l->next = longs; longs = l;
    return l;
}
int GetWindowLong(void *hwnd, int index) { Long *l = find_long(hwnd, index, 0); return l ? l->value : 0; }
int SetWindowLong(void *hwnd, int index, int value)
{
    Long *l = find_long(hwnd, index, 1);
    int old = l->value;
    l->value = value;
    return old;
}

/* Copies the source DC's bitmap into the X window, shown opaque. */
int UpdateLayeredWindow(void *hwnd, void *hdcDst, POINT *dst, SIZE *size, void *hdcSrc, POINT *src,
                        int key, void *blend, int flags)
{
    Display *d = display();
    Bitmap *b = hdcSrc ? ((Dc *)hdcSrc)->sel : NULL;
    if (!d || !b || !b->bits) return 0;
    int w = size->cx < b->w ? size->cx : b->w, h = size->cy < b->h ? size->cy : b->h;
    Window win = (Window)(uintptr_t)hwnd;
    XWindowAttributes wa;
    if (!XGetWindowAttributes(d, win, &wa)) return 0;
    XImage *img = XCreateImage(d, wa.visual, wa.depth, ZPixmap, 0, (char *)b->bits, b->w, b->h, 32, b->w * 4);
    if (!img) return 0;
    GC gc = XCreateGC(d, win, 0, NULL);
    XPutImage(d, win, gc, img, src->x, src->y, 0, 0, w, h);
    XFreeGC(d, gc);
    img->data = NULL;   /* the bits belong to the DIB */
    XDestroyImage(img);
    XFlush(d);
    return 1;
}

/* The X key a Windows virtual-key code stands for. */
static KeySym vk_keysym(int vk)
{
    if ((vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9')) return vk + (vk >= 'A' ? 'a' - 'A' : 0);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x7B) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;  case 0x09: return XK_Tab;   case 0x0D: return XK_Return;
    case 0x10: case 0xA0: return XK_Shift_L;  case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L; case 0xA3: return XK_Control_R;
    case 0x12: return XK_Alt_L;      case 0x1B: return XK_Escape; case 0x20: return XK_space;
    case 0x25: return XK_Left;       case 0x26: return XK_Up;     case 0x27: return XK_Right; case 0x28: return XK_Down;
    case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

/* Hotkeys: a second X connection of their own, used under hk_lock only, since Xlib is not shared
   across threads here. Its thread waits for the grabbed keys and posts WM_HOTKEY (0x0312, wParam = id)
   to the window, through the ClientMessage that Mono's X11 driver turns into a posted message. */
typedef struct Hot { void *hwnd; int id; KeyCode kc; struct Hot *next; } Hot;
static Hot *hots;
static Display *hk;
static pthread_mutex_t hk_lock = PTHREAD_MUTEX_INITIALIZER;

/* The grab, with no modifier (the program passes only MOD_NOREPEAT); Caps Lock and Num Lock (Mod2) are not modifiers to Windows. */
static void grab(KeyCode kc, int on)
{
    unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    for (int i = 0; i < 4; i++) {
        if (on) XGrabKey(hk, kc, locks[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, kc, locks[i], DefaultRootWindow(hk));
    }
    XSync(hk, False);
}

static void *hotkey_thread(void *arg)
{
    KeyCode held = 0;   /* a held key's auto-repeat is not a new press (MOD_NOREPEAT) */
    struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 100);   /* also sees what an XSync of RegisterHotKey left queued */
        pthread_mutex_lock(&hk_lock);
        while (XPending(hk)) {
            XEvent e;
            XNextEvent(hk, &e);
            if (e.type == KeyRelease && e.xkey.keycode == held) held = 0;
            if (e.type != KeyPress || e.xkey.keycode == held) continue;
            held = e.xkey.keycode;
            for (Hot *h = hots; h; h = h->next) {
                if (h->kc != held) continue;
                XEvent m = { 0 };
                m.xclient.type = ClientMessage;
                m.xclient.window = (Window)(uintptr_t)h->hwnd;
                m.xclient.message_type = XInternAtom(hk, "_SWF_PostMessageAtom", False);
                m.xclient.format = 32;
                m.xclient.data.l[0] = (long)(uintptr_t)h->hwnd;
                m.xclient.data.l[1] = 0x0312;
                m.xclient.data.l[2] = h->id;
                XSendEvent(hk, m.xclient.window, False, NoEventMask, &m);
                XFlush(hk);
                break;   /* the latest registration of the key has it (a disposed window's may linger) */
            }
        }
        pthread_mutex_unlock(&hk_lock);
    }
    return arg;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    pthread_mutex_lock(&hk_lock);
    int ok = 0;
    if (!hk && (hk = XOpenDisplay(NULL))) {
        Bool repeat;
        XkbSetDetectableAutoRepeat(hk, True, &repeat);   /* a held key repeats presses, not releases */
        pthread_t t;
        pthread_create(&t, NULL, hotkey_thread, NULL);
        pthread_detach(t);
    }
    KeySym ks = vk_keysym(vk);
    KeyCode kc = hk && ks != NoSymbol ? XKeysymToKeycode(hk, ks) : 0;
    if (kc) {
        Hot *h = calloc(1, sizeof(Hot));
        h->hwnd = hwnd; h->id = id; h->kc = kc; h->next = hots; hots = h;
        grab(kc, 1);
        ok = 1;
    }
    pthread_mutex_unlock(&hk_lock);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    pthread_mutex_lock(&hk_lock);
    int ok = 0;
    for (Hot **p = &hots; *p; p = &(*p)->next) {
        Hot *h = *p;
        if (h->hwnd != hwnd || h->id != id) continue;
        *p = h->next;
        int other = 0;
        for (Hot *o = hots; o; o = o->next) other |= o->kc == h->kc;
        if (!other) grab(h->kc, 0);
        free(h);
        ok = 1;
        break;
    }
    pthread_mutex_unlock(&hk_lock);
    return ok;
}

static int key_down(Display *d, char keys[32], KeySym ks)
{
    KeyCode kc = ks == NoSymbol ? 0 : XKeysymToKeycode(d, ks);
    return kc && (keys[kc / 8] & (1 << (kc % 8)));
}

/* The high bit (the short is negative) while the key is held, read from the X server. */
short GetAsyncKeyState(int vk)
{
    Display *d = display();
    char keys[32];
    if (!d) return 0;
    XQueryKeymap(d, keys);
    int down = key_down(d, keys, vk_keysym(vk));
    if (vk == 0x10) down = down || key_down(d, keys, XK_Shift_R);
    if (vk == 0x11) down = down || key_down(d, keys, XK_Control_R);
    return down ? (short)0x8000 : 0;
}

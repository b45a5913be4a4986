/* Stand-in for Windows' user32.dll, for running the program under Linux with X11: the layered
   window's picture is copied into the program's X window (Mono's Control.Handle is the X window id),
   the keyboard is read from the X server, and the window calls with no X meaning simply succeed.
   Only the functions the program calls. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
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

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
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

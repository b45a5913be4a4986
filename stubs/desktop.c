/* Stands in for Windows: the desktop of user32 (the explorer's icon list and the
   windows above it), read from the text file named by $PORTAIL_DESKTOP.
   A line "x y width height" is an icon, a line "window x y width height" a window
   over the desktop, the topmost first. No file: an empty desktop. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;

/* Handles above every X window id (29 bits), so none is taken for the game's own window. */
#define BASE 0x60000000
#define PROGMAN (BASE + 1)
#define DEFVIEW (BASE + 2)
#define LISTVIEW (BASE + 3)
#define WIN0 (BASE + 16)
#define MAXN 256

static RECT icon[MAXN], win[MAXN];
static int nicon, nwin;

static void load(void)
{
    nicon = nwin = 0;
    const char *path = getenv("PORTAIL_DESKTOP");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return;
    char line[256];
    int x, y, w, h;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "window %d %d %d %d", &x, &y, &w, &h) == 4) {
            if (nwin < MAXN) win[nwin++] = (RECT){ x, y, x + w, y + h };
        } else if (sscanf(line, "%d %d %d %d", &x, &y, &w, &h) == 4) {
            if (nicon < MAXN) icon[nicon++] = (RECT){ x, y, x + w, y + h };
        }
    }
    fclose(f);
}

/* Class names come as UTF-16 (CharSet.Unicode). */
static int is(const uint16_t *s, const char *a)
{
    if (!s) return 0;
    while (*a && *s == (uint16_t)*a) { s++; a++; }
    return *s == 0 && *a == 0;
}

static int known(intptr_t h) { return (h >= PROGMAN && h <= LISTVIEW) || (h >= WIN0 && h < WIN0 + nwin); }

intptr_t FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    (void)title;
    if (!is(cls, "Progman")) return 0;
    load();
    return PROGMAN;
}

intptr_t FindWindowExW(intptr_t parent, intptr_t after, const uint16_t *cls, const uint16_t *title)
{
    (void)title;
    if (after) return 0;
    if (parent == PROGMAN && is(cls, "SHELLDLL_DefView")) return DEFVIEW;
    if (parent == DEFVIEW && is(cls, "SysListView32")) return LISTVIEW;
    return 0;
}

#define LVM_GETITEMCOUNT 0x1004
#define LVM_GETITEMRECT 0x100E
#define LVIR_ICON 1

/* The rect is written at the address given, as the list view does in its own process
   (the stand-in's VirtualAllocEx hands out memory of this process). */
intptr_t SendMessageW(intptr_t h, uint32_t msg, uintptr_t w, intptr_t l)
{
    if (h != LISTVIEW) return 0;
    if (msg == LVM_GETITEMCOUNT) return nicon;
    if (msg == LVM_GETITEMRECT) {
        RECT *r = (RECT *)l;
        if (w >= (uintptr_t)nicon || r->left != LVIR_ICON) return 0;
        *r = icon[w];
        return 1;
    }
    return 0;
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    if (!known(h)) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return 1;
}

/* The list view covers the screen from its origin: client and screen coordinates agree. */
int ClientToScreen(intptr_t h, POINT *p) { (void)p; return known(h); }

/* Z-order from the top: the file's windows, then the desktop (Progman). */
intptr_t GetTopWindow(intptr_t h) { return h ? 0 : nwin ? WIN0 : PROGMAN; }

intptr_t GetWindow(intptr_t h, uint32_t cmd)
{
    if (cmd != 2 || h < WIN0 || h >= WIN0 + nwin) return 0;   /* GW_HWNDNEXT */
    return h + 1 < WIN0 + nwin ? h + 1 : PROGMAN;
}

int IsWindowVisible(intptr_t h) { return known(h); }
int IsIconic(intptr_t h) { (void)h; return 0; }

int GetWindowRect(intptr_t h, RECT *r)
{
    if (h < WIN0 || h >= WIN0 + nwin) return 0;
    *r = win[h - WIN0];
    return 1;
}

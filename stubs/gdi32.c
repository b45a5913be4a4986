/* Stand-in for Windows' gdi32.dll (memory device contexts and DIB sections), for running the
   program under Linux: the overlay draws into the DIB's memory and user32's UpdateLayeredWindow
   shows it. Only the functions the program calls. */
#include <stdlib.h>
#include <stdint.h>
#include "win.h"

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* The bitmap a new DC holds, as on Windows: selecting it back is how a DIB is freed. */
static Bitmap stock = { 1, 1, 0 };

void *CreateCompatibleDC(void *hdc)
{
    Dc *dc = calloc(1, sizeof(Dc));
    dc->sel = &stock;
    return dc;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bi, unsigned usage, void **bits, void *section, unsigned offset)
{
    Bitmap *b = calloc(1, sizeof(Bitmap));
    b->w = bi->biWidth;
    b->h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    b->bits = calloc((size_t)b->w * b->h, 4);
    *bits = b->bits;
    return b;
}

void *SelectObject(void *hdc, void *h)
{
    Dc *dc = hdc;
    Bitmap *old = dc->sel;
    dc->sel = h;
    return old;
}

int DeleteObject(void *h)
{
    Bitmap *b = h;
    if (b == &stock) return 1;
    free(b->bits);
    free(b);
    return 1;
}

int DeleteDC(void *hdc) { free(hdc); return 1; }

/* Stand-in for Windows: the GDI objects shared by the user32 and gdi32 stand-ins (stubs/). */
#ifndef PB_WIN_H
#define PB_WIN_H
#include <stdint.h>

typedef struct Bitmap { int w, h; uint8_t *bits; } Bitmap;   /* 32 bits a pixel, top-down rows */
typedef struct Dc { Bitmap *sel; } Dc;

#endif

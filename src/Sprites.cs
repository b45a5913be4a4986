/*
 * Generates the small pixel-art bitmaps at run time: a grass-and-dirt block, a TNT block with an
 * all-white silhouette of it, eight puff frames, and two guns that differ only in tip colour.
 * Build must run before the public bitmap fields are read, because until then they are null. The
 * block and puff generators seed Random with fixed values, so every Build produces the same
 * pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace PortailBureau
{
    static class Sprites
    {
        public static Bitmap Block, Tnt, TntWhite, GunB, GunO;
        public static Bitmap[] Puff = new Bitmap[8];
        public static Color[] BlockColors = { Color.FromArgb(95, 159, 53), Color.FromArgb(76, 135, 40), Color.FromArgb(134, 96, 67), Color.FromArgb(121, 85, 58), Color.FromArgb(150, 108, 74) };
        public static Color[] TntColors = { Color.FromArgb(235, 90, 75), Color.FromArgb(205, 45, 38), Color.FromArgb(70, 55, 45), Color.FromArgb(240, 215, 170) };

        static Color C(int r, int g, int b) { return Color.FromArgb(r, g, b); }
        /// <summary>
        /// Clamps to 0..255 and truncates, so a 240 channel times 1.12 gives 255 rather than 268.8.
        /// </summary>
        static int Cl(double v) { return v < 0 ? 0 : (v > 255 ? 255 : (int)v); }
        /// <summary>
        /// Scales R, G and B by f and keeps alpha. For example, (100,150,50) with f = 0.75 becomes
        /// (75,112,37) after truncation.
        /// </summary>
        public static Color Shade(Color c, double f)
        {
            return Color.FromArgb(c.A, Cl(c.R * f), Cl(c.G * f), Cl(c.B * f));
        }

        static Bitmap NewBmp(int w, int h) { return new Bitmap(w, h, PixelFormat.Format32bppArgb); }
        /// <summary>
        /// Pixels outside the bitmap are skipped, so a rectangle may overhang the edges.
        /// </summary>
        static void Fill(Bitmap b, int x, int y, int w, int h, Color c)
        {
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                    if (i >= 0 && j >= 0 && i < b.Width && j < b.Height) b.SetPixel(i, j, c);
        }
        /// <summary>
        /// Only pixels with some alpha are copied, as white with the same alpha; transparent ones
        /// keep the new bitmap's initial value.
        /// </summary>
        static Bitmap White(Bitmap src)
        {
            Bitmap w = NewBmp(src.Width, src.Height);
            for (int j = 0; j < src.Height; j++)
                for (int i = 0; i < src.Width; i++)
                {
                    Color c = src.GetPixel(i, j);
                    if (c.A > 0) w.SetPixel(i, j, Color.FromArgb(c.A, 255, 255, 255));
                }
            return w;
        }

        public static void Build()
        {
            Block = MakeBlock();
            Tnt = MakeTnt();
            TntWhite = White(Tnt);
            for (int i = 0; i < 8; i++) Puff[i] = MakePuff(i);
            GunB = MakeGun(Color.FromArgb(60, 160, 255));
            GunO = MakeGun(Color.FromArgb(255, 150, 30));
        }

        static Bitmap MakeBlock()
        {
            Random r = new Random(11);
            Bitmap b = NewBmp(16, 16);
            Color[] tops = { C(95, 159, 53), C(76, 135, 40), C(112, 180, 62), C(86, 150, 48) };
            Color[] dirts = { C(134, 96, 67), C(121, 85, 58), C(150, 108, 74), C(108, 76, 52) };
            int[] depth = new int[16];
            // Each column's green top is 3 to 5 pixels deep, which makes an uneven grass line.
            // Below it, about one pixel in 16 is grey among the dirt shades.
            for (int i = 0; i < 16; i++) depth[i] = 3 + r.Next(3);
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    Color c = y < depth[x] ? tops[r.Next(4)] : (r.Next(16) == 0 ? C(128, 128, 128) : dirts[r.Next(4)]);
                    // Darkening is tested first, so the corners (15,0) and (0,15) come out dark;
                    // the rest of the top and left edges are lightened.
                    if (x == 15 || y == 15) c = Shade(c, 0.75);
                    else if (x == 0 || y == 0) c = Shade(c, 1.12);
                    b.SetPixel(x, y, c);
                }
            return b;
        }

        static Bitmap MakeTnt()
        {
            Bitmap b = NewBmp(16, 16);
            Color[] band = { C(240, 95, 80), C(205, 45, 38), C(160, 28, 26) };
            // Four bands of three columns start at x = 2 + 3*bx and so span x 2 to 13. In each
            // band, row 4 is pale and row 15 is darkened.
            for (int bx = 0; bx < 4; bx++)
                for (int p = 0; p < 3; p++)
                {
                    int x = 2 + (bx * 3) + p;
                    for (int y = 4; y < 16; y++)
                    {
                        Color c = (y == 4) ? C(240, 215, 170) : band[p];
                        if (y == 15) c = Shade(c, 0.72);
                        b.SetPixel(x, y, c);
                    }
                }
            for (int x = 1; x < 15; x++)
                for (int y = 8; y < 11; y++)
                    b.SetPixel(x, y, (y == 9) ? C(245, 235, 210) : C(70, 55, 45));
            int[] dash = { 3, 4, 5, 7, 9, 10, 11 };
            foreach (int dx in dash) b.SetPixel(dx, 9, C(40, 32, 28));
            b.SetPixel(8, 3, C(55, 55, 55)); b.SetPixel(8, 2, C(70, 70, 70));
            b.SetPixel(9, 1, C(85, 85, 85)); b.SetPixel(10, 0, C(100, 100, 100));
            return b;
        }

        static Bitmap MakePuff(int f)
        {
            Random r = new Random(100 + f);
            Bitmap b = NewBmp(16, 16);
            // prog runs from 0 at frame 0 to 1 at frame 7. The radius shrinks from 7.8 to 5.4, and
            // each edge is pulled in by a random amount up to 1.5 + 4*prog, so later frames are
            // smaller and more ragged.
            double prog = f / 7.0;
            double rad = 7.8 - prog * 2.4;
            for (int y = 0; y < 16; y++)
                for (int x = 0; x < 16; x++)
                {
                    double dx = x - 7.5, dy = y - 7.5;
                    double d = Math.Sqrt(dx * dx + dy * dy);
                    double jit = r.NextDouble();
                    double asym = dx + dy;
                    if (d >= rad - jit * (1.5 + prog * 4)) continue;
                    // From frame 3 on (prog above 0.35), pixels are also dropped at random, up to
                    // 45.5% at frame 7.
                    if (prog > 0.35 && r.NextDouble() < (prog - 0.35) * 0.7) continue;
                    // Grey falls with prog, with asym (lower-right pixels darker) and with jitter,
                    // and is floored at 70. For example, frame 0 pixel (7,7) with jit 0 gives 255
                    // + 3.5 = 258.5, clamped to 255.
                    int g = Cl(255 - prog * 135 - asym * 3.5 - jit * 25);
                    if (g < 70) g = 70;
                    b.SetPixel(x, y, C(g, g, g));
                }
            return b;
        }

        static Bitmap MakeGun(Color tip)
        {
            // Later Fills overwrite earlier ones, so the order matters: the body at x 5..17 is
            // laid before its highlight rows, the dark divider and the tip-coloured stripe.
            Bitmap b = NewBmp(22, 12);
            Fill(b, 0, 3, 5, 5, C(55, 58, 64));          // barrel coude haut-gauche
            Fill(b, 0, 4, 3, 3, tip);                     // lueur de la pointe
            b.SetPixel(0, 5, Color.White);
            Fill(b, 3, 2, 3, 1, C(200, 204, 210));
            Fill(b, 3, 8, 3, 1, C(200, 204, 210));
            Fill(b, 5, 1, 13, 8, C(228, 230, 234));       // arme blanche/silver
            Fill(b, 5, 1, 13, 1, C(250, 250, 252));
            Fill(b, 5, 8, 13, 1, C(170, 175, 182));
            Fill(b, 10, 1, 1, 8, C(40, 42, 46));          // séparation pistolet
            Fill(b, 11, 4, 6, 2, tip);                    // diode selon mode
            Fill(b, 18, 2, 3, 6, C(45, 47, 52));          // barrel arrière gauche
            Fill(b, 12, 9, 4, 3, C(60, 62, 68));          // poignée
            return b;
        }
    }
}

/*
 * Draws the build mode: the placed blocks from grid, a bar of the ten block choices above the
 * floor with the current one outlined, and a half-transparent preview of the current block in the
 * cell under the mouse. All three read tileBmp by block number, and the bar uses entries 1 through
 * 10. curTile indexes both tileBmp and TileNames. While grid is null no blocks are drawn, but the
 * bar and cursor do not check it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace PortailBureau
{
    partial class Overlay
    {
        // ===================================================================== BUILD (dessin) =====

        // Les dix blocs, par index de case (0 = vide) : ce que TileResolveX/Y, FanForces et PressButton en font.
        static readonly string[] TileNames = { "", "Pierre", "Bois", "Verre", "Glace", "Slime rebondissant", "Trampoline",
            "Tapis roulant -> droite", "Tapis roulant <- gauche", "Ventilateur", "Bouton rouge" };

        void DrawTiles()
        {
            // Cell value 0 means empty and is skipped; any other value picks its bitmap and fills
            // a TS-by-TS square at gx*TS, gy*TS.
            if (grid == null) return;
            for (int gy = 0; gy < GH; gy++)
                for (int gx = 0; gx < GW; gx++)
                    if (grid[gx, gy] != 0) g.DrawImage(tileBmp[grid[gx, gy]], new Rectangle(gx * TS, gy * TS, TS, TS));
        }

        void DrawTileBar()
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            // Ten 36 px squares with 8 px gaps give total = 10*36 + 9*8 = 432, centred on W/2 and
            // sitting 54 px above floorY.
            float sz = 36, gap = 8f, total = 10 * sz + 9 * gap;
            float x0 = W / 2f - total / 2f, y = floorY - 54;
            br.Color = Color.FromArgb(175, 14, 16, 22);
            g.FillRectangle(br, x0 - 12, y - 28, total + 24, sz + 38);
            br.Color = Rgb(255, 210, 90);
            g.DrawString("Construction : " + TileNames[curTile] + "     1-9 / 0 / molette : bloc", fontS, br, x0 - 4, y - 25);
            for (int t = 1; t <= 10; t++)
            {
                float x = x0 + (t - 1) * (sz + gap);
                g.DrawImage(tileBmp[t], new RectangleF(x, y, sz, sz));
                using (Pen p = new Pen(t == curTile ? Color.White : Color.FromArgb(200, 60, 60, 70), t == curTile ? 3 : 1.5f))
                    g.DrawRectangle(p, x, y, sz, sz);
                br.Color = Color.White;
                // t % 10 labels the tenth square 0, which matches the 0 key named in the caption.
                g.DrawString((t % 10).ToString(), fontS, br, x + 1, y + sz - 17);
            }
        }

        void DrawBuildCursor()
        {
            // The cell comes from integer division of the mouse position by TS. The preview
            // appears only when that cell lies inside GW by GH, while the white dot is drawn at
            // the mouse regardless.
            int gx = (int)(mouse.X / TS), gy = (int)(mouse.Y / TS);
            if (gx >= 0 && gy >= 0 && gx < GW && gy < GH)
            {
                // le bloc courant, a moitie transparent, dans la case visee
                using (ImageAttributes ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = 0.5f });
                    g.DrawImage(tileBmp[curTile], new Rectangle(gx * TS, gy * TS, TS, TS), 0, 0, tileBmp[curTile].Width, tileBmp[curTile].Height, GraphicsUnit.Pixel, ia);
                }
                using (Pen p = new Pen(Color.FromArgb(220, 255, 255, 255), 2))
                    g.DrawRectangle(p, gx * TS, gy * TS, TS, TS);
            }
            br.Color = Color.White;
            g.FillRectangle(br, mouse.X - 1.5f, mouse.Y - 1.5f, 3, 3);
        }
    }
}

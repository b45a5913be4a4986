/*
 * Shows a fixed-size picker window with a grid of map cards and stores the key of the card the
 * user clicks in Choice before closing. The constructor reads the screen DPI into S first, because
 * every size goes through Px, and then lays out one rectangle per card. The mouse handlers
 * hit-test against those rectangles to update hover and Choice, and each hover change triggers a
 * repaint. OnPaint draws each card and calls DrawPreview, clipped to the card's rounded outline,
 * to sketch a small scene chosen by the card's key.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PortailBureau
{
    internal class ChoixForm : Form
    {
        /// <summary>
        /// Set only by a click on a card, to that card's key. If the window closes through Escape
        /// or the title bar, it stays null.
        /// </summary>
        public string Choice;

        /// <summary>
        /// Each row holds the key, the shown title and the description. A row's index sets its grid
        /// cell and its entry in rects, and row 0's title is drawn in gold.
        /// </summary>
        static readonly string[][] Cards = new string[][] {
            new string[]{"bureau","Mon bureau","Tes vraies icônes Windows deviennent des plateformes"},
            new string[]{"ville","Ville","Immeubles, rues et métro"},
            new string[]{"prairie","Prairie","Ferme, grange, foin et fleurs"},
            new string[]{"plage","Plage","Mer, sable, palmiers et ponton"},
            new string[]{"chateau","Château","Tours, donjon et douves"},
            new string[]{"lune","Lune","Cratères et gravité faible"},
            new string[]{"plat","Plat","Tout plat, pour construire"},
            new string[]{"dessin","Mon dessin","Ta feuille de papier devient la map"},
            new string[]{"continuer","Continuer","Reprendre ton grand monde"}
        };

        /// <summary>
        /// Parallel to Cards and computed once in the constructor. HitTest and OnPaint both rely on
        /// index i meaning the same card.
        /// </summary>
        Rectangle[] rects;
        /// <summary>
        /// -1 means no card is under the mouse.
        /// </summary>
        int hover = -1;
        float S = 1f;   // facteur DPI (1 = 96dpi)

        public ChoixForm()
        {
            Text = "PortailScreen - Choisis ta map";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(15, 21, 32);
            DoubleBuffered = true;
            KeyPreview = true;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch{}

            // Must run before the size calculations below, since Px multiplies by S. For example,
            // 144 dpi gives S = 1.5.
            using (Graphics g = this.CreateGraphics())
                S = g.DpiX / 96f;

            // Tailles en points de l'époque 96dpi (comme le reste de l'UI), mises à l'échelle.
            int cw = Px(184), ch = Px(178), gap = Px(12), pad = Px(22), top = Px(86);
            // At S = 1 the width is 44 + 920 + 48 = 1012 and the height is 86 + 356 + 12 + 22 =
            // 476. Only two rows of five fit, so the nine cards fill row 0 and four cells of row
            // 1.
            ClientSize = new Size(pad * 2 + cw * 5 + gap * 4, top + ch * 2 + gap + pad);
            rects = new Rectangle[Cards.Length];
            for (int i = 0; i < Cards.Length; i++)
            {
                // Example: i = 7 gives col 2, row 1, so the card sits at x = 22 + 2*196 = 414 and
                // y = 86 + 190 = 276 at S = 1.
                int col = i % 5, row = i / 5;
                rects[i] = new Rectangle(pad + col * (cw + gap), top + row * (ch + gap), cw, ch);
            }

            // Repaints and switches the cursor only when the hovered card actually changes, so
            // plain movement inside one card does not trigger redraws.
            MouseMove += delegate(object s, MouseEventArgs e){ int h = HitTest(e.Location); if(h!=hover){hover=h;Cursor=h>=0?Cursors.Hand:Cursors.Default;Invalidate();} };
            // Clears the highlight when the pointer leaves the window, because MouseMove does not
            // fire then.
            MouseLeave += delegate(object s, EventArgs e){ if(hover>=0){hover=-1;Invalidate();} };
            // Clicks in the gaps between cards return -1 and are ignored.
            MouseClick += delegate(object s, MouseEventArgs e){ int h = HitTest(e.Location); if(h>=0){ Choice = Cards[h][0]; Close(); } };
            // KeyPreview lets the form see Escape even if a child control has focus. Escape closes
            // without touching Choice.
            KeyDown += delegate(object s, KeyEventArgs e){ if(e.KeyCode==Keys.Escape) Close(); };
        }

        /// <summary>
        /// Rounds to the nearest pixel. For example, Px(12) at S = 1.25 gives 15.
        /// </summary>
        int Px(float v) { return (int)Math.Round(v * S); }

        /// <summary>
        /// Returns the index of the first card containing p, or -1. The cards are separated by gap,
        /// so at most one can match.
        /// </summary>
        int HitTest(Point p)
        {
            for (int i = 0; i < rects.Length; i++) if (rects[i].Contains(p)) return i;
            return -1;
        }

        /// <summary>
        /// Builds a rounded rectangle from four 90-degree arcs going clockwise from the top-left,
        /// and CloseFigure joins them with the straight edges. Each corner uses a square of side
        /// rad*2, so rad should stay within half of the shorter side.
        /// </summary>
        static GraphicsPath Round(RectangleF r, float rad)
        {
            GraphicsPath gp = new GraphicsPath();
            gp.AddArc(r.X, r.Y, rad*2, rad*2, 180, 90);
            gp.AddArc(r.Right-rad*2, r.Y, rad*2, rad*2, 270, 90);
            gp.AddArc(r.Right-rad*2, r.Bottom-rad*2, rad*2, rad*2, 0, 90);
            gp.AddArc(r.X, r.Bottom-rad*2, rad*2, rad*2, 90, 90);
            gp.CloseFigure();
            return gp;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            using (Font title = new Font("Segoe UI", 22, FontStyle.Bold))
            using (StringFormat sf = new StringFormat{Alignment=StringAlignment.Center})
                g.DrawString("Choisis ta map", title, Brushes.White, new RectangleF(0, Px(20), ClientSize.Width, Px(50)), sf);

            using (Font name = new Font("Segoe UI", 12, FontStyle.Bold))
            using (Font desc = new Font("Segoe UI", 8.5f))
            using (SolidBrush db = new SolidBrush(Color.FromArgb(159, 176, 195)), gold = new SolidBrush(Color.FromArgb(255,210,90)))
            {
                for (int i = 0; i < Cards.Length; i++)
                {
                    Rectangle r = rects[i];
                    // The Rectangle converts implicitly to the RectangleF parameter.
                    using (GraphicsPath gp = Round(r, Px(12)))
                    {
                        using (SolidBrush bg = new SolidBrush(Color.FromArgb(18,26,38))) g.FillPath(bg, gp);
                        // The region read from g.Clip is saved so it can be restored after
                        // DrawPreview narrows the clip further. Without the restore, the border
                        // and text would be cut to the preview area. The saved Region is disposed
                        // once it has been put back.
                        Region old = g.Clip;
                        g.SetClip(gp);
                        // The preview takes the top 52% of the card, for example 92 of 178 pixels
                        // at S = 1.
                        DrawPreview(g, Cards[i][0], new Rectangle(r.X, r.Y, r.Width, (int)(r.Height*0.52f)));
                        g.Clip = old;
                        old.Dispose();
                        // Drawn after the clip is restored so the whole stroke shows. The hovered
                        // card gets a thicker gold border.
                        using (Pen p = new Pen(i==hover ? Color.FromArgb(255,210,90) : Color.FromArgb(43,58,79), i==hover?Px(3):Px(2))) g.DrawPath(p, gp);
                    }
                    // Text starts 6 scaled pixels below the preview.
                    float ty = r.Y + r.Height*0.52f + Px(6);
                    g.DrawString(Cards[i][1], name, i==0?gold:Brushes.White, r.X+Px(10), ty);
                    // The description wraps inside a 44-pixel-high box, with 18 pixels taken off
                    // the width as margin.
                    g.DrawString(Cards[i][2], desc, db, new RectangleF(r.X+Px(10), ty+Px(24), r.Width-Px(18), Px(44)));
                }
            }
        }

        /// <summary>
        /// Intersects the clip with r, so shapes placed partly outside the preview are cut at its
        /// edges. The gradient sky is the backdrop, and the later branches overdraw it. P maps
        /// fractions of the preview to pixels: with W = 184 and H = 92, P(0.5, 0.5) is (X0 + 92, Y0
        /// + 46).
        /// </summary>
        void DrawPreview(Graphics g, string k, Rectangle r)
        {
            g.SetClip(r, CombineMode.Intersect);
            using (LinearGradientBrush sky = new LinearGradientBrush(r, Color.FromArgb(63,134,232), Color.FromArgb(185,225,250), 90f))
                g.FillRectangle(sky, r);
            float X0 = r.X, Y0 = r.Y, W = r.Width, H = r.Height;
            Func<float,float,PointF> P = delegate(float fx, float fy){ return new PointF(X0 + fx*W, Y0 + fy*H); };

            // This scene covers the whole sky with a flat fill before drawing the icons, taskbar
            // and rings.
            if (k == "bureau") {
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(24,70,140))) g.FillRectangle(dark, r);
                for (int i = 0; i < 2; i++) for (int j = 0; j < 3; j++)
                    using (SolidBrush b = new SolidBrush(new Color[]{Color.FromArgb(255,210,90),Color.FromArgb(120,200,255),Color.FromArgb(125,255,160)}[(i+j)%3]))
                        g.FillRectangle(b, X0+W*(0.08f+i*0.14f), Y0+H*(0.1f+j*0.28f), W*0.09f, H*0.18f);
                using (SolidBrush taskbar = new SolidBrush(Color.FromArgb(20,24,32))) g.FillRectangle(taskbar, X0, Y0+H*0.86f, W, H*0.14f);
                using (Pen p1 = new Pen(Color.FromArgb(45,145,255),Px(4))) g.DrawEllipse(p1, X0+W*0.55f, Y0+H*0.25f, W*0.06f, H*0.4f);
                using (Pen p2 = new Pen(Color.FromArgb(255,140,20),Px(4))) g.DrawEllipse(p2, X0+W*0.8f, Y0+H*0.25f, W*0.06f, H*0.4f);
                return;
            }
            if (k == "dessin") {
                g.FillRectangle(Brushes.White, r);
                using (Pen ink = new Pen(Color.FromArgb(35,37,46),Px(4)){StartCap=LineCap.Round,EndCap=LineCap.Round})
                {
                    g.DrawLines(ink, new PointF[]{P(0.1f,0.4f),P(0.45f,0.4f),P(0.7f,0.7f)});
                    g.DrawLine(ink, P(0.72f,0.3f), P(0.92f,0.3f));
                }
                using (Pen red = new Pen(Color.FromArgb(225,50,50),Px(4)){StartCap=LineCap.Round,EndCap=LineCap.Round}) g.DrawLine(red, P(0.15f,0.78f), P(0.42f,0.78f));
                using (Pen blue = new Pen(Color.FromArgb(60,140,230),Px(4)){StartCap=LineCap.Round,EndCap=LineCap.Round}) g.DrawLine(blue, P(0.75f,0.85f), P(0.95f,0.85f));
                return;
            }
            if (k == "continuer") {
                using (SolidBrush gold = new SolidBrush(Color.FromArgb(255,210,90))) g.FillRectangle(gold, r);
                using (SolidBrush dark = new SolidBrush(Color.FromArgb(29,22,0))) g.FillPolygon(dark, new PointF[]{P(0.42f,0.25f),P(0.62f,0.5f),P(0.42f,0.75f)});
                return;
            }
            if (k == "ville") {
                // The value i*37%5 varies each building's top, while the height shrinks by the
                // same step, so every base lands at 0.82. For example, i = 1 gives 2, which puts
                // the top at 0.42 with height 0.40. Width W/10 on a W/9 step leaves thin gaps
                // between buildings.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(125,147,173))) for (int i = 0; i < 9; i++) g.FillRectangle(b, X0+W*i/9f, Y0+H*(0.3f+(i*37%5)*0.06f), W/10f, H*(0.52f-(i*37%5)*0.06f));
                float[] xs = new float[]{0.04f,0.36f,0.68f}; float[] hh = new float[]{0.55f,0.75f,0.45f};
                for (int i = 0; i < 3; i++)
                {
                    using (SolidBrush b = new SolidBrush(i==1?Color.FromArgb(176,176,170):Color.FromArgb(178,74,52))) g.FillRectangle(b, X0+W*xs[i], Y0+H*(0.82f-hh[i]), W*0.26f, H*hh[i]);
                    // Window rows start 0.06 below the roof and step by 0.14 while above 0.74.
                    // With hh = 0.75 the rows fall at 0.13, 0.27, 0.41, 0.55 and 0.69.
                    using (SolidBrush w = new SolidBrush(Color.FromArgb(250,214,120))) for (float yy = 0.82f-hh[i]+0.06f; yy < 0.74f; yy += 0.14f) for (int j = 0; j < 3; j++) g.FillRectangle(w, X0+W*(xs[i]+0.03f+j*0.075f), Y0+H*yy, W*0.04f, H*0.07f);
                }
                using (SolidBrush road = new SolidBrush(Color.FromArgb(58,60,66))) g.FillRectangle(road, X0, Y0+H*0.82f, W, H*0.18f);
                using (SolidBrush paint = new SolidBrush(Color.FromArgb(240,210,60))) for (int i = 0; i < 6; i++) g.FillRectangle(paint, X0+W*(0.05f+i*0.17f), Y0+H*0.9f, W*0.08f, H*0.025f);
                return;
            }
            if (k == "lune") {
                using (SolidBrush sky = new SolidBrush(Color.FromArgb(4,6,16))) g.FillRectangle(sky, r);
                // A fixed seed places the stars identically on every repaint, so hover redraws do
                // not make them jump.
                Random rng = new Random(3);
                for (int i = 0; i < 30; i++) g.FillRectangle(Brushes.White, X0+(float)rng.NextDouble()*W, Y0+(float)rng.NextDouble()*H*0.6f, 1.5f, 1.5f);
                using (SolidBrush earth = new SolidBrush(Color.FromArgb(45,111,214))) g.FillEllipse(earth, X0+W*0.72f, Y0+H*0.1f, H*0.26f, H*0.26f);
                using (SolidBrush gray = new SolidBrush(Color.FromArgb(168,168,172))) g.FillRectangle(gray, X0, Y0+H*0.66f, W, H*0.34f);
                using (SolidBrush d = new SolidBrush(Color.FromArgb(110,110,118))) { g.FillEllipse(d, X0+W*0.12f,Y0+H*0.72f,W*0.24f,H*0.12f); g.FillEllipse(d, X0+W*0.58f,Y0+H*0.8f,W*0.18f,H*0.09f); }
                return;
            }
            if (k == "chateau") {
                using (SolidBrush gr = new SolidBrush(Color.FromArgb(95,159,53))) g.FillRectangle(gr, X0, Y0+H*0.82f, W, H*0.18f);
                using (SolidBrush st = new SolidBrush(Color.FromArgb(150,146,138))) { g.FillRectangle(st, X0+W*0.12f,Y0+H*0.45f,W*0.76f,H*0.37f); g.FillRectangle(st, X0+W*0.1f,Y0+H*0.3f,W*0.14f,H*0.52f); g.FillRectangle(st, X0+W*0.76f,Y0+H*0.3f,W*0.14f,H*0.52f); g.FillRectangle(st, X0+W*0.42f,Y0+H*0.22f,W*0.16f,H*0.6f); }
                // Tower width and top are chosen by comparing hx with 0.42f. That comparison is
                // exact because it uses the same float literal as the array. Each roof overhangs
                // its tower by 0.02 on each side.
                using (SolidBrush roof = new SolidBrush(Color.FromArgb(176,60,44))) foreach (float hx in new float[]{0.1f,0.76f,0.42f}){ float wtow=hx==0.42f?0.16f:0.14f; float topY=hx==0.42f?0.22f:0.3f; g.FillPolygon(roof, new PointF[]{P(hx-0.02f,topY),P(hx+wtow/2,topY-0.18f),P(hx+wtow+0.02f,topY)}); }
                using (SolidBrush door = new SolidBrush(Color.FromArgb(60,40,28))) g.FillRectangle(door, X0+W*0.46f,Y0+H*0.66f,W*0.08f,H*0.16f);
                using (SolidBrush mt = new SolidBrush(Color.FromArgb(60,140,230))) { g.FillRectangle(mt, X0,Y0+H*0.82f,W*0.08f,H*0.1f); g.FillRectangle(mt, X0+W*0.92f,Y0+H*0.82f,W*0.08f,H*0.1f); }
                return;
            }
            if (k == "prairie") {
                // The hill's ellipse starts left of the preview and is cut by the clip set above.
                using (SolidBrush gr = new SolidBrush(Color.FromArgb(134,180,154))) g.FillEllipse(gr, X0-W*0.2f, Y0+H*0.5f, W*0.9f, H*0.7f);
                using (SolidBrush gr = new SolidBrush(Color.FromArgb(95,159,53))) g.FillRectangle(gr, X0, Y0+H*0.8f, W, H*0.2f);
                using (SolidBrush barn = new SolidBrush(Color.FromArgb(176,128,74))) g.FillRectangle(barn, X0+W*0.55f, Y0+H*0.52f,W*0.3f,H*0.28f);
                using (SolidBrush roof = new SolidBrush(Color.FromArgb(176,60,44))) g.FillPolygon(roof, new PointF[]{P(0.52f,0.53f),P(0.7f,0.3f),P(0.88f,0.53f)});
                using (SolidBrush hay = new SolidBrush(Color.FromArgb(220,190,90))) { g.FillRectangle(hay, X0+W*0.2f,Y0+H*0.7f,W*0.08f,H*0.1f); g.FillRectangle(hay, X0+W*0.29f,Y0+H*0.7f,W*0.08f,H*0.1f); }
                return;
            }
            if (k == "plage") {
                using (SolidBrush sea = new SolidBrush(Color.FromArgb(62,158,230))) g.FillRectangle(sea, X0, Y0+H*0.55f, W*0.5f, H*0.45f);
                using (SolidBrush sand = new SolidBrush(Color.FromArgb(220,200,140))) g.FillPolygon(sand, new PointF[]{P(0.4f,1f),P(0.5f,0.66f),P(1f,0.6f),P(1f,1f)});
                using (SolidBrush trunk = new SolidBrush(Color.FromArgb(110,74,44))) g.FillRectangle(trunk, X0+W*0.75f,Y0+H*0.3f,W*0.03f,H*0.32f);
                using (SolidBrush leaf = new SolidBrush(Color.FromArgb(63,143,47))) g.FillEllipse(leaf, X0+W*0.66f,Y0+H*0.2f,W*0.22f,H*0.14f);
                using (SolidBrush deck = new SolidBrush(Color.FromArgb(176,128,74))) g.FillRectangle(deck, X0+W*0.1f,Y0+H*0.5f,W*0.38f,H*0.04f);
                using (SolidBrush sun = new SolidBrush(Color.FromArgb(255,243,176))) g.FillEllipse(sun, X0+W*0.12f,Y0+H*0.1f,H*0.2f,H*0.2f);
                return;
            }
            {
                // Formes du relief : iles = océan + îles ; desert = dunes ;
                // montagnes = crêtes pointues ; plat = sans relief ;
                // sinon = ondulé.
                float[] ys = new float[25];
                // Keys not handled above land here. Of the Cards keys, only plat does. The surface
                // is sampled at 25 points, fx = i/24, running from 0 to 1.
                for (int i = 0; i < ys.Length; i++) {
                    float fx = i / 24f;
                    // Smaller y means higher ground. For montagnes at i = 5, fx is about 0.208 and
                    // sin(1.5625) is about 1, giving a peak near y = 0.20.
                    ys[i] = k == "montagnes" ? 0.55f - 0.35f*(float)Math.Abs(Math.Sin(fx*7.5)) :
                            k == "plat" ? 0.55f :
                            k == "iles" ? 0.62f - 0.25f*(float)Math.Max(0, Math.Sin(fx*9f-1f)) :
                            k == "desert" ? 0.55f - 0.08f*(float)Math.Sin(fx*12f) : 0.55f - 0.12f*(float)Math.Sin(fx*6f+1f);
                }
                // Sea is drawn before the ground so that islands, which rise above 0.5, cover it.
                if (k == "iles") using (SolidBrush sea = new SolidBrush(Color.FromArgb(60,140,230))) g.FillRectangle(sea, X0, Y0+H*0.5f, W, H*0.5f);
                // Two extra points at the bottom corners close the surface into a fillable
                // polygon.
                PointF[] pts = new PointF[ys.Length+2];
                for (int i = 0; i < ys.Length; i++) pts[i] = P(i/24f, ys[i]);
                pts[ys.Length] = P(1f,1f); pts[ys.Length+1] = P(0f,1f);
                Color top = k=="desert" ? Color.FromArgb(220,200,140) : (k=="iles" ? Color.FromArgb(220,200,140) : Color.FromArgb(95,159,53));
                using (SolidBrush ground = new SolidBrush(Color.FromArgb(130,130,138))) g.FillPolygon(ground, pts);
                // Only the 25 surface points are copied, so the coloured edge does not trace the
                // bottom closure.
                using (Pen edge = new Pen(top, Px(5))) { PointF[] lines = new PointF[ys.Length]; Array.Copy(pts, lines, ys.Length); g.DrawLines(edge, lines); }
                // Snow caps mark only samples higher than 0.28, which means near the crests.
                if (k == "montagnes") using (SolidBrush snow = new SolidBrush(Color.FromArgb(235,248,255))) for (int i = 0; i < ys.Length; i++) if (ys[i] < 0.28f) g.FillEllipse(snow, pts[i].X-Px(6), pts[i].Y-Px(4), Px(12), Px(8));
                // On iles, trees go only on samples above the 0.5 sea line, at i = 3, 9, 15 and
                // 21.
                if (k == "prairie" || k == "iles") using (SolidBrush tree = new SolidBrush(Color.FromArgb(63,143,47))) for (int i = 3; i < ys.Length; i += 6) if (k == "prairie" || ys[i] < 0.5f) g.FillEllipse(tree, pts[i].X-Px(6), pts[i].Y-Px(16), Px(12), Px(12));
                // Cacti stand at samples 4, 11 and 18.
                if (k == "desert") using (SolidBrush cact = new SolidBrush(Color.FromArgb(63,143,47))) for (int i = 4; i < ys.Length; i += 7) g.FillRectangle(cact, pts[i].X-Px(2), pts[i].Y-Px(14), Px(5), Px(14));
            }
        }
    }
}

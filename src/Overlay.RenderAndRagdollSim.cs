/*
 * Builds each frame of a full-screen layered overlay and runs the ragdoll physics that some of
 * those frames show. Render draws into the shared Graphics g in a fixed back-to-front order,
 * reusing the one brush br by setting its colour before each fill. Present then pushes memDC to
 * the window with per-pixel alpha. SimRagdolls splits each frame into substeps, and StepRag moves
 * each body's 11 joints as point masses held together by distance constraints. The mouse, the
 * grabRag/grabIdx pair, and the rags and parts lists are shared by the drawing, input and
 * simulation methods.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        void Present()
        {
            // A screen DC is taken and released on every call and only serves as the destination
            // DC for UpdateLayeredWindow.
            IntPtr screenDC = NativeMethods.GetDC(IntPtr.Zero);
            NativeMethods.POINT dst = new NativeMethods.POINT(scr.X, scr.Y);
            NativeMethods.POINT src = new NativeMethods.POINT(0, 0);
            NativeMethods.SIZE size = new NativeMethods.SIZE(W, H);
            // BlendOp 0 is AC_SRC_OVER, AlphaFormat 1 is AC_SRC_ALPHA and the final flag 2 is
            // ULW_ALPHA, so each pixel's own alpha decides its transparency; SourceConstantAlpha
            // 255 adds no overall fade.
            NativeMethods.BLENDFUNCTION blend = new NativeMethods.BLENDFUNCTION();
            blend.BlendOp = 0;
            blend.SourceConstantAlpha = 255;
            blend.AlphaFormat = 1;
            // Copies a W by H area from the memDC origin and places the window at scr.X, scr.Y.
            NativeMethods.UpdateLayeredWindow(Handle, screenDC, ref dst, ref size, memDC, ref src, 0, ref blend, 2);
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDC);
        }

        static System.Drawing.Color Light(System.Drawing.Color c)
        {
            // Moves each channel halfway to white and keeps alpha, using integer division: (200,
            // 100, 0) becomes (227, 177, 127).
            return System.Drawing.Color.FromArgb(c.A, (c.R + 255) / 2, (c.G + 255) / 2, (c.B + 255) / 2);
        }

        void Render()
        {
            g.ResetTransform();
            g.ResetClip();
            // SourceCopy makes the clear write fully transparent pixels instead of blending onto
            // the previous frame.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.Clear(Color.FromArgb(0, 0, 0, 0));

            if (play)
            {
                // A layered window lets clicks through on fully transparent pixels, so in play
                // mode an alpha-1 fill above floorY keeps the area clickable while it still looks
                // empty.
                br.Color = Color.FromArgb(1, 0, 0, 0);
                g.FillRectangle(br, 0, 0, W, floorY);   // noir quasi-invisible
            }
            g.CompositingMode = CompositingMode.SourceOver;

            DrawWeatherBack();

            // Shake offsets each axis by a random amount in the range -shake to +shake; the
            // translation lasts until ResetTransform below, so the HUD drawn after that stays
            // still.
            float sx = 0, sy = 0;
            if (shake > 0)
            {
                sx = (float)((rnd.NextDouble() * 2 - 1) * shake);
                sy = (float)((rnd.NextDouble() * 2 - 1) * shake);
            }
            g.TranslateTransform(sx, sy);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Slot 0 and slot 1 are drawn separately, and the index picks the colour and spin
            // direction in DrawPortal.
            for (int i = 0; i < 2; i++)
                if (portals[i] != null) DrawPortal(portals[i], i);

            // No smoothing, nearest-neighbour scaling and a half-pixel offset keep the scaled
            // sprites and tiles crisp.
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            if (challenge) DrawTarget();
            DrawTiles();
            DrawDuoField();
            // Restated so the objects are always drawn with these pixel-art settings.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            foreach (var o in objs) DrawObj(o);
            DrawRagdolls();
            DrawParts();
            DrawWeather();
            g.ResetTransform();
            DrawWeatherFront();
            DrawLoopLabels();
            DrawRagLabels();
            DrawDuoHud();

            if (challenge)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                string sc = "CIBLES : " + score + "   (D pour arreter)";
                SizeF ts = g.MeasureString(sc, fontB);
                br.Color = Color.FromArgb(190, 14, 16, 22);
                // The score box is right-aligned, sized to the measured text plus padding, and the
                // text sits 12 px inside its left edge.
                g.FillRectangle(br, W - ts.Width - 40, 60, ts.Width + 24, ts.Height + 12);
                br.Color = Color.FromArgb(255, 255, 210, 80);
                g.DrawString(sc, fontB, br, W - ts.Width - 28, 66);
            }
            if (play && duo == 0) { if (tool == 2) DrawTileBar(); else DrawMatBar(); }
            // The tool cursor is hidden while a panel or reveal is open; in that case DrawPointer
            // further down draws the plain pointer instead.
            if (play && panelOpen == 0 && !revealOn)
            {
                if (tool == 1) DrawSword();
                else if (tool == 2) DrawBuildCursor();
                else DrawGun();
            }
            if (play && help) DrawHelp();
            else if (play) DrawHelpHint();
            DrawNukeOverlay();
            DrawProgressUI(realDt);
            if (toastT > 0) DrawToast();
            if (play && (panelOpen != 0 || revealOn)) DrawPointer();
            // A synchronous flush makes all queued drawing finish before the method returns.
            g.Flush(FlushIntention.Sync);
        }

        void DrawPortal(Portal p, int i)
        {
            Color c = PCol(i);
            Color dark = prof.PortalSet == "classic" ? (i == 0 ? BLUE_D : ORANGE_D) : Color.FromArgb(11, 15, 26);
            // Cubic ease-out of the opening amount: Open 0.5 gives 1 - 0.5^3 = 0.875, so the
            // portal gets tall quickly and then slows.
            double o = 1 - Math.Pow(1 - p.Open, 3);
            float halfH = (float)(p.Half * 2 * o);
            // Width reaches its full 28 once Open is 2/3 or more; very small portals are skipped
            // so no degenerate ellipses are drawn.
            float halfW = (float)(28 * Math.Min(1, p.Open * 1.5));
            if (halfH < 3 || halfW < 2) return;

            GraphicsState st = g.Save();
            g.TranslateTransform((float)p.X, (float)p.Y);
            // Rotating by the normal's angle lines local x up with the normal, and the extra shift
            // pushes the shape 0.3 * halfW out from the surface.
            g.RotateTransform((float)(Math.Atan2(p.NY, p.NX) * 180 / Math.PI));
            g.TranslateTransform(halfW * 0.3f, 0);

            // Only the outer glow pulses, by up to plus or minus 6%; the phase offset i keeps the
            // two portals out of step.
            float pulse = 1f + 0.06f * (float)Math.Sin(time * 6 + i);
            br.Color = Color.FromArgb(60, c);
            g.FillEllipse(br, -halfW, -halfH * 0.62f * pulse, halfW * 2, halfH * 1.24f * pulse);
            br.Color = Color.FromArgb(110, c);
            g.FillEllipse(br, -halfW * 0.7f, -halfH * 0.56f, halfW * 1.4f, halfH * 1.12f);
            br.Color = dark;
            g.FillEllipse(br, -halfW * 0.45f, -halfH / 2, halfW * 0.9f, halfH);
            using (Pen pc = new Pen(c, 5)) g.DrawEllipse(pc, -halfW * 0.45f, -halfH / 2, halfW * 0.9f, halfH);
            using (Pen pc = new Pen(Light(c), 2)) g.DrawEllipse(pc, -halfW * 0.28f, -halfH / 2 + 5, halfW * 0.56f, halfH - 10);

            br.Color = Light(c);
            // Seven dots orbit at 3 rad/s, and the two portals turn in opposite directions.
            for (int d = 0; d < 7; d++)
            {
                double a = time * (i == 0 ? 3 : -3) + d * Math.PI * 2 / 7;
                float px = (float)(Math.Cos(a) * halfW * 0.22);
                float py = (float)(Math.Sin(a) * halfH * 0.36);
                g.FillRectangle(br, px - 2, py - 2, 4, 4);
            }
            g.Restore(st);
        }

        void DrawObj(Obj o)
        {
            // Each of these kinds has its own drawing routine and returns early; only Block and
            // TNT reach the bitmap code below.
            if (o.K == Kind.Mega || o.K == Kind.Mini || o.K == Kind.Rocket || o.K == Kind.Cluster || o.K == Kind.Hole)
            {
                DrawSpecial(o);
                return;
            }
            if (o.K == Kind.Player) { DrawPlayer(o); return; }
            if (o.K == Kind.Ball) { DrawBall(o); return; }
            if (o.K == Kind.Meteor) { DrawMeteor(o); return; }
            // The interpolation and pixel offset settings are put back after DrawNuke so later
            // objects stay crisp.
            if (o.K == Kind.Nuke) { DrawNuke(o); g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half; return; }

            Bitmap bm; float w, h;
            if (o.K == Kind.Block) { bm = Sprites.Block; w = 48; h = 48; }
            else
            {
                // A lit fuse flashes white, with the state switching every 0.2 of fuse time and
                // every 0.1 once Fuse is below 0.8: Fuse 0.55 gives 5.5, truncated to 5, which is
                // odd, so the normal sprite shows.
                bool whiteF = o.Lit && ((int)(o.Fuse * (o.Fuse < 0.8 ? 10 : 5)) % 2 == 0);
                bm = whiteF ? Sprites.TntWhite : Sprites.Tnt;
                // A lit TNT swells by up to 8% as Fuse runs from 1 down to 0; at Fuse 1 or above
                // the scale stays 1.
                float s = o.Lit ? 1f + 0.08f * (float)Math.Max(0, 1 - o.Fuse) : 1f;
                w = 48 * s; h = 48 * s;
            }
            float x = (float)Math.Round(o.X - w / 2);
            // Blocks are bottom-aligned to the object's base at Y + H/2; TNT is centred on Y
            // instead. Rounding keeps sprites on whole pixels.
            float y = (float)Math.Round(o.Y + o.H / 2 - h);
            if (o.K != Kind.Block) y = (float)Math.Round(o.Y - h / 2);
            g.DrawImage(bm, new RectangleF(x, y, w, h));
        }

        void DrawLoopLabels()
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            foreach (var o in objs)
            {
                // Labels appear only for objects that have looped at least twice and went through
                // a portal within the last 1.2 s.
                if (o.Loops < 2) continue;
                if (time - o.LastTp > 1.2) continue;
                double sp = Math.Sqrt(o.VX * o.VX + o.VY * o.VY);
                // Speed in pixels per second divided by 10 is shown as km/h, and a warning is
                // added above 97% of MAXV.
                string t = "x" + o.Loops + "   " + (int)(sp / 10) + " km/h" + (sp > MAXV * 0.97 ? "   VITESSE MAX !" : "");
                SizeF ts = g.MeasureString(t, fontB);
                // The label is kept 4 px inside the screen sides and no lower than floorY - 30.
                float x = (float)Math.Max(4, Math.Min(W - ts.Width - 4, o.X - ts.Width / 2));
                float y = (float)Math.Max(4, Math.Min(floorY - 30, o.Y - o.H / 2 - 30));
                br.Color = Color.FromArgb(170, 0, 0, 0);
                g.FillRectangle(br, x - 5, y - 2, ts.Width + 10, ts.Height + 4);
                br.Color = sp > MAXV * 0.97 ? Color.FromArgb(255, 255, 120, 60) : Color.FromArgb(255, 255, 230, 120);
                g.DrawString(t, fontB, br, x, y);
            }
        }

        void DrawParts()
        {
            foreach (var p in parts)
            {
                // Particles with a pending delay are not drawn yet.
                if (p.Delay > 0) continue;
                // life is the remaining fraction, from 1 down to 0, clamped at 0.
                float life = (float)Math.Max(0, p.Life / p.Max);
                switch (p.Type)
                {
                    case 0:
                        // Squares shrink from full size to 35% of it. Alpha stays full until life
                        // drops below 0.4: at life 0.2 it is half of C.A.
                        float sz = (float)Math.Round(p.Size * (0.35 + 0.65 * life));
                        if (sz < 1) continue;
                        int a0 = (int)(p.C.A * Math.Min(1, life * 2.5));
                        br.Color = Color.FromArgb(a0, p.C.R, p.C.G, p.C.B);
                        g.FillRectangle(br, (float)Math.Round(p.X - sz / 2), (float)Math.Round(p.Y - sz / 2), sz, sz);
                        break;
                    case 1:
                        // The puff sprite frame goes 0 to 7 with elapsed time; life 0 would give
                        // 8, so it is clamped to 7.
                        int k = Math.Min(7, (int)((1 - life) * 8));
                        float ds = (float)(16 * p.Size);
                        g.DrawImage(Sprites.Puff[k], new RectangleF((float)Math.Round(p.X - ds / 2), (float)Math.Round(p.Y - ds / 2), ds, ds));
                        break;
                    case 2:
                        // A flash circle whose radius grows from 0.6 to 1.1 times Size as it fades
                        // from alpha 230.
                        float cs = (float)(p.Size * (1.1 - 0.5 * life));
                        br.Color = Color.FromArgb((int)(230 * life), 255, 250, 225);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.FillEllipse(br, (float)p.X - cs, (float)p.Y - cs, cs * 2, cs * 2);
                        g.SmoothingMode = SmoothingMode.None;
                        break;
                    case 4:
                        float t1 = 1 - life;                     // 0..1
                        float t2 = Math.Max(0, t1 - 0.45f);      // traine
                        // The head moves from (X, Y) to (X2, Y2), and the tail trails 0.45 behind
                        // it, so the streak shows at most 45% of the path.
                        float hx = (float)(p.X + (p.X2 - p.X) * t1), hy = (float)(p.Y + (p.Y2 - p.Y) * t1);
                        float lx = (float)(p.X + (p.X2 - p.X) * t2), ly = (float)(p.Y + (p.Y2 - p.Y) * t2);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (Pen pen = new Pen(Color.FromArgb(150, p.C), 10)) g.DrawLine(pen, lx, ly, hx, hy);
                        using (Pen pen = new Pen(Color.White, 3)) g.DrawLine(pen, lx, ly, hx, hy);
                        br.Color = Light(p.C); g.FillEllipse(br, hx - 8, hy - 8, 16, 16);
                        g.SmoothingMode = SmoothingMode.None;
                        break;
                    case 5:
                        // A ring grows from radius 6 to Size + 6 while fading from alpha 220;
                        // types without a case draw nothing.
                        float er = (float)(p.Size * (1 - life) + 6);
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (Pen pen = new Pen(Color.FromArgb((int)(220 * life), p.C), 4))
                            g.DrawEllipse(pen, (float)p.X - er, (float)p.Y - er, er * 2, er * 2);
                        g.SmoothingMode = SmoothingMode.None;
                        break;
                }
            }
        }

        void DrawGun()
        {
            float mx = mouse.X, my = mouse.Y;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen p1b = new Pen(PCol(0), 3)) using (Pen p2b = new Pen(PCol(1), 3))
            {
                // Two 140 degree arcs in the two portal colours, one on each side of the cursor.
                g.DrawArc(p1b, mx - 15, my - 15, 30, 30, 110, 140);
                g.DrawArc(p2b, mx - 15, my - 15, 30, 30, -70, 140);
            }
            // Each side dot drops to alpha 90 while that portal does not exist.
            br.Color = portals[0] != null ? PCol(0) : Color.FromArgb(90, PCol(0));
            g.FillEllipse(br, mx - 27, my - 4, 8, 8);
            br.Color = portals[1] != null ? PCol(1) : Color.FromArgb(90, PCol(1));
            g.FillEllipse(br, mx + 19, my - 4, 8, 8);
            br.Color = Color.White; g.FillRectangle(br, mx - 1.5f, my - 1.5f, 3, 3);
            // A tether line goes to the held object, or else to the held ragdoll joint.
            if (grabbed != null)
            {
                using (Pen pen = new Pen(Color.FromArgb(160, 255, 220, 120), 2))
                    g.DrawLine(pen, mx, my, (float)grabbed.X, (float)grabbed.Y);
            }
            else if (grabRag != null)
            {
                using (Pen pen = new Pen(Color.FromArgb(160, 255, 220, 120), 2))
                    g.DrawLine(pen, mx, my, (float)grabRag.X[grabIdx], (float)grabRag.Y[grabIdx]);
            }
            g.SmoothingMode = SmoothingMode.None;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            GraphicsState stg = g.Save();
            g.TranslateTransform(mx, my);
            // The gun sprite is drawn at a fixed angle, 18 px from the cursor, and shifted a
            // further recoil * 10 along its own axis.
            g.RotateTransform(90 - 48.6f);
            float rk = (float)recoil * 10;
            g.DrawImage(lastShot == 0 ? Sprites.GunB : Sprites.GunO, new RectangleF(18 + rk, -18, 66, 36));
            g.Restore(stg);
        }

        void DrawHelp()
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            float maxW = 0;
            // The panel width fits the widest line; lines starting with '#' are headers, measured
            // and drawn in the bold font without the '#'.
            foreach (var s in FullHelp) maxW = Math.Max(maxW, g.MeasureString(s.TrimStart('#'), s.StartsWith("#") ? fontB : fontS).Width);
            float pw = maxW + 40, rh = 23, ph = 24 + FullHelp.Length * rh;
            // The panel is centred horizontally and on floorY / 2 vertically, but never starts
            // above y = 10.
            float px = W / 2f - pw / 2, py = Math.Max(10, floorY / 2f - ph / 2);
            br.Color = Color.FromArgb(225, 12, 14, 20); g.FillRectangle(br, px, py, pw, ph);
            // The top stripe is split half blue and half orange.
            br.Color = Color.FromArgb(255, 45, 145, 255); g.FillRectangle(br, px, py, pw / 2, 4);
            br.Color = Color.FromArgb(255, 255, 140, 20); g.FillRectangle(br, px + pw / 2, py, pw / 2, 4);
            for (int i = 0; i < FullHelp.Length; i++)
            {
                bool hdr = FullHelp[i].StartsWith("#");
                br.Color = hdr ? Color.FromArgb(255, 255, 200, 90) : Color.FromArgb(245, 235, 238, 245);
                g.DrawString(FullHelp[i].TrimStart('#'), hdr ? fontB : fontS, br, px + (hdr ? 18 : 30), py + 14 + i * rh);
            }
        }

        void DrawHelpHint()
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            string t = "H : aide";
            SizeF tsz = g.MeasureString(t, fontB);
            br.Color = Color.FromArgb(170, 14, 16, 22);
            // The hint box sits in the bottom-right corner, just above the floor line.
            g.FillRectangle(br, W - tsz.Width - 34, floorY - tsz.Height - 22, tsz.Width + 20, tsz.Height + 10);
            br.Color = Color.FromArgb(255, 255, 210, 90);
            g.DrawString(t, fontB, br, W - tsz.Width - 24, floorY - tsz.Height - 17);
        }

        void DrawToast()
        {
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            // The toast fades only over its last half second: toastT 0.25 gives alpha 127, and the
            // background scales to at most 200.
            int a = (int)(255 * Math.Min(1, toastT * 2));
            SizeF ts = g.MeasureString(toast, fontB);
            float x = W / 2f - ts.Width / 2 - 14, y = floorY - 140;
            br.Color = Color.FromArgb(a * 200 / 255, 14, 16, 22);
            g.FillRectangle(br, x, y, ts.Width + 28, ts.Height + 14);
            br.Color = Color.FromArgb(a, 255, 255, 255);
            g.DrawString(toast, fontB, br, x + 14, y + 7);
        }
        static Color Rgb(int r, int g, int b) { return Color.FromArgb(r, g, b); }
        /// <summary>
        /// Takes alpha as the last argument, unlike Color.FromArgb, which takes it first.
        /// </summary>
        static Color Rgba(int r, int g, int b, int a) { return Color.FromArgb(a, r, g, b); }

        // =====================================================================
        // === RAGDOLLS ===
        // =====================================================================
        static void EnsureSL()
        {
            // Rest lengths are computed once, from the rest pose RX/RY for each stick SA[i] to
            // SB[i], and stored in the static SL shared by all ragdolls.
            if (SL != null) return;
            SL = new double[SA.Length];
            for (int i = 0; i < SA.Length; i++)
            {
                double dx = RX[SB[i]] - RX[SA[i]], dy = RY[SB[i]] - RY[SA[i]];
                SL[i] = Math.Sqrt(dx * dx + dy * dy);
            }
        }
        void SelectMat(int i)
        {
            // Selection wraps at both ends: -1 goes to the last material and Mats.Length goes to
            // 0.
            if (i < 0) i = Mats.Length - 1;
            if (i >= Mats.Length) i = 0;
            curMat = i;
            ShowToast("Matiere : " + Mats[i].Name + "   -   N pour faire apparaitre le bonhomme");
        }
        void SpawnRagdoll()
        {
            // The count includes ragdolls marked Dead that have not yet been removed by
            // SimRagdolls.
            if (rags.Count >= 30) { ShowToast("Trop de bonhommes ! (R pour effacer)"); return; }
            EnsureSL();
            Ragdoll r = new Ragdoll();
            r.M = curMat;
            // The spawn centre is clamped inside the screen and above the floor, so the rest pose
            // offsets are added onto a visible point.
            double cx = Math.Max(30, Math.Min(W - 30, mouse.X));
            double cy = Math.Max(75, Math.Min(floorY - 30, mouse.Y));
            for (int i = 0; i < 11; i++)
            {
                r.X[i] = cx + RX[i]; r.Y[i] = cy + RY[i];
                // The previous position starts equal to the current one.
                r.PX[i] = r.X[i]; r.PY[i] = r.Y[i];
            }
            r.Surprise = 0.8;
            rags.Add(r);
            Stat("ragspawn"); sfx.Play("pop");
            Poof(cx, cy - 20, 6);
        }
        bool GrabRagdoll()
        {
            // Starting best at 45 squared means only joints within 45 px can be picked, and the
            // nearest joint of any living ragdoll wins.
            double best = 45 * 45; grabRag = null;
            foreach (var r in rags)
            {
                if (r.Dead) continue;
                for (int i = 0; i < 11; i++)
                {
                    double dx = r.X[i] - mouse.X, dy = r.Y[i] - mouse.Y, d2 = dx * dx + dy * dy;
                    if (d2 < best) { best = d2; grabRag = r; grabIdx = i; }
                }
            }
            if (grabRag == null) return false;
            grabRag.Surprise = 1.0;
            sfx.Play("pop");
            return true;
        }
        bool RemoveRagAt()
        {
            foreach (var r in rags)
            {
                for (int i = 0; i < 11; i++)
                {
                    double dx = r.X[i] - mouse.X, dy = r.Y[i] - mouse.Y;
                    // The first joint found within 35 px marks its ragdoll dead; it is taken out
                    // of the list later by RemoveAll in SimRagdolls.
                    if (dx * dx + dy * dy < 35 * 35)
                    {
                        r.Dead = true;
                        Poof(r.X[2], r.Y[2], 8);
                        return true;
                    }
                }
            }
            return false;
        }
        void ReactPortal(Portal p)
        {
            foreach (var r in rags)
            {
                // Joint 2 serves as the body position for the distance check; a nearby portal
                // gives a stronger surprise (1.2) than a spawn does.
                double dx = r.X[2] - p.X, dy = r.Y[2] - p.Y;
                if (dx * dx + dy * dy < 260 * 260) r.Surprise = 1.2;
            }
        }
        void ReactSpawn(Obj o)
        {
            if (o == null) return;
            foreach (var r in rags)
            {
                double dx = r.X[2] - o.X, dy = r.Y[2] - o.Y;
                if (dx * dx + dy * dy < 220 * 220) r.Surprise = 1.0;
            }
        }
        double RagMaxSpeed()
        {
            double mv = 0;
            // Uses |VX| + |VY| per joint rather than the true length, and returns 0 when there are
            // no ragdolls.
            foreach (var r in rags) for (int i = 0; i < 11; i++) mv = Math.Max(mv, Math.Abs(r.VX[i]) + Math.Abs(r.VY[i]));
            return mv;
        }
        void PlayImpact(string name)
        {
            // Impact sounds are throttled to one per 0.07 s; sndT counts down in SimRagdolls.
            if (sndT > 0) return;
            sfx.Play(name);
            sndT = 0.07;
        }
        void SimRagdolls(double dt, int sub)
        {
            // sndT counts down even when there are no ragdolls.
            sndT -= dt;
            if (rags.Count == 0) return;
            EnsureSL();
            // Each substep steps every living ragdoll with h = dt / sub and then resolves
            // collisions between ragdolls.
            double h = dt / sub;
            for (int s = 0; s < sub; s++)
            {
                for (int r = 0; r < rags.Count; r++) if (!rags[r].Dead) StepRag(rags[r], h);
                RagRagCollide();
            }
            foreach (var r in rags)
            {
                if (r.Dead) continue;
                Mat m = Mats[r.M];
                r.Dizzy -= dt;
                r.Surprise -= dt;
                r.ImpactT -= dt;
                // Calm builds only while the body is grounded, not dizzy, slower than 320 and not
                // through a portal in the last 0.5 s; otherwise it decays at 1 per second on the
                // ground and 2 in the air, and holding the body resets it.
                if (r == grabRag) r.Calm = 0;
                else if (r.Ground && r.Dizzy <= 0 && r.Speed() < 320 && time - r.LastTp > 0.5) r.Calm += dt;
                else r.Calm = Math.Max(0, r.Calm - dt * (r.Ground ? 1 : 2));
                if (r.Ground && time - r.LastTp > 0.8) r.Loops = 0;
                double sp = r.Speed();
                // The chance is per frame: at dt 1/60, dt * 50 gives about an 83% chance of a
                // trail puff while speed is above 1300.
                if (sp > 1300 && rnd.NextDouble() < dt * 50)
                {
                    Part pt = new Part();
                    pt.Type = 0; pt.X = r.X[2] + (rnd.NextDouble() * 2 - 1) * 15; pt.Y = r.Y[2] + (rnd.NextDouble() * 2 - 1) * 25;
                    pt.Life = pt.Max = 0.25; pt.Size = 8 + rnd.Next(6);
                    pt.C = Color.FromArgb(170, m.Torso.R, m.Torso.G, m.Torso.B);
                    parts.Add(pt);
                }
                // One random joint per frame is the source of any material effect particles.
                int joint = rnd.Next(11);
                if (m.Fx == 4 && rnd.NextDouble() < dt * 5) AddBit(r.X[joint], r.Y[joint], 0, 40, Rgba(90, 170, 255, 220), 4, 1, 0.8);
                if (m.Fx == 6 && rnd.NextDouble() < dt * 12) AddBit(r.X[joint], r.Y[joint], (rnd.NextDouble() * 2 - 1) * 40, -60 - rnd.NextDouble() * 80, rnd.Next(2) == 0 ? Rgb(255, 200, 60) : Rgb(255, 120, 20), 3 + rnd.Next(3), -0.05, 0.6);
                if (m.Fx == 2 && sp > 500 && rnd.NextDouble() < dt * 20) AddBit(r.X[joint], r.Y[joint], 0, 0, m.Dark, 3, 1, 0.7);
                if (challenge) HitTarget(r.X[2], r.Y[2]);
                // Ragdolls far below the screen or far above it are discarded.
                if (r.Y[2] > H + 400 || r.Y[2] < -3000) r.Dead = true;
            }
            rags.RemoveAll(r => r.Dead);
            // Clears the grab if the held ragdoll was just removed.
            if (grabRag != null && grabRag.Dead) grabRag = null;
        }

        void AddBit(double x, double y, double vx, double vy, Color c, int size, double grav, double life)
        {
            Part p = new Part();
            p.Type = 0; p.X = x; p.Y = y; p.VX = vx; p.VY = vy; p.C = c; p.Size = size; p.Grav = grav;
            // Lifetime varies randomly between 70% and 130% of the given value.
            p.Life = p.Max = life * (0.7 + rnd.NextDouble() * 0.6);
            parts.Add(p);
        }

        // Articulation tenue a la souris (mouse.X, mouse.Y)
        bool Pinned(Ragdoll r, int i) { return r == grabRag && i == grabIdx; }

        void StepRag(Ragdoll r, double h)
        {
            Mat m = Mats[r.M];
            r.Ground = false;
            for (int i = 0; i < 11; i++)
            {
                // Contact accumulators are cleared for this substep, and the pre-move positions
                // are saved so the velocity can be rebuilt from the displacement afterwards.
                r.CX[i] = 0; r.CY[i] = 0; r.CT[i] = 0;
                r.PX[i] = r.X[i]; r.PY[i] = r.Y[i];          // PRE-MOUVEMENT
                if (Pinned(r, i)) { r.X[i] = mouse.X; r.Y[i] = mouse.Y; }
                else { r.VY[i] += G * h; r.X[i] += r.VX[i] * h; r.Y[i] += r.VY[i] * h; }
            }
            // A ragdoll that went through a portal skips the constraint pass for this substep.
            if (TryPortalRag(r, h)) return;
            StandUp(r);
            // Four relaxation passes: sticks, minimum distance between joints 7 and 9 and between
            // 8 and 10, then surface collisions; a collision can kill the ragdoll.
            for (int it = 0; it < 4; it++)
            {
                for (int e = 0; e < SA.Length; e++) Stick(r, SA[e], SB[e], SL[e]);
                MinDist(r, 7, 9, 9);
                MinDist(r, 8, 10, 9);
                for (int i = 0; i < 11; i++) CollidePoint(r, i);
                if (r.Dead) return;
            }
            bool boing = false;
            for (int i = 0; i < 11; i++)
            {
                // Velocity is rebuilt from the displacement, so constraint and collision
                // corrections turn into motion.
                double nx = (r.X[i] - r.PX[i]) / h, ny = (r.Y[i] - r.PY[i]) / h;
                if (r.CX[i] != 0 || r.CY[i] != 0)
                {
                    int tile = r.CT[i];
                    // The tangent is the contact normal turned 90 degrees; vn uses the stored
                    // pre-step velocity, so the impact reflects the incoming speed.
                    double nnx = r.CX[i], nny = r.CY[i], tnx = -nny, tny = nnx;
                    double vn = r.VX[i] * nnx + r.VY[i] * nny;
                    double nvn = nx * nnx + ny * nny, nvt = nx * tnx + ny * tny;
                    // Tile 4 gives no friction. Otherwise each contact keeps 1 - Friction*0.25
                    // of the tangential speed, e.g. friction 1 keeps 75%, and the result never
                    // drops below 0.
                    nvt *= Math.Max(0, 1 - (tile == 4 ? 0 : m.Friction) * 0.25);
                    // Tile 3 breaks only under a hard hit (inward speed over 1800). The tile
                    // is looked up 10 px back along the normal, inside the surface that was hit.
                    if (tile == 3 && vn < -1800) BreakTile((int)(r.X[i] - nnx * 10) / TS, (int)(r.Y[i] - nny * 10) / TS, false);
                    // Below 250 inward speed there is no bounce, so the body rests instead of
                    // jittering. Tile 5 forces a bounce factor of 0.9 whatever the ragdoll is
                    // made of.
                    if (vn < -250)
                    {
                        nvn = -vn * (tile == 5 ? 0.9 : m.Bounce);
                        RagImpact(r, i, -vn);
                        if (r.Dead) return;
                    }
                    // The adjusted normal and tangent components are put back into x and y.
                    nx = nnx * nvn + tnx * nvt; ny = nny * nvn + tny * nvt;
                    // Tiles 7 and 8 are conveyors on top faces only (nny < 0). They ease
                    // horizontal speed 25% of the way toward +320 or -320 per substep.
                    if (nny < 0 && (tile == 7 || tile == 8)) nx += ((tile == 7 ? 320 : -320) - nx) * 0.25;
                    // A contact on the top face of tile 6 marks a bounce for the whole body.
                    if (nny < 0 && tile == 6) boing = true;
                }
                double sp = Math.Sqrt(nx * nx + ny * ny);
                // Speed is capped at MAXV and the direction is kept.
                if (sp > MAXV) { nx *= MAXV / sp; ny *= MAXV / sp; }
                // A 0.05% speed loss on every substep.
                r.VX[i] = nx * 0.9995; r.VY[i] = ny * 0.9995;
            }
            if (boing)
            {
                // Every joint gets an upward speed of at least 1500; joints already moving up
                // faster keep their speed.
                for (int i = 0; i < 11; i++) r.VY[i] = Math.Min(r.VY[i], -1500);
                PlayImpact("boing"); r.Surprise = 1.0;
            }
        }

        // Revient debout a l'arret
        void StandUp(Ragdoll r)
        {
            // k ramps from 0 to 1 as Calm goes from 0.5 to 1.2: Calm 0.85 gives k = 0.5.
            if (r.Calm < 0.5) return;
            double k = Math.Min(1, (r.Calm - 0.5) / 0.7);
            double footY = -1e9;
            // footY is the lowest extent of the body, each joint's Y plus its radius PR.
            for (int i = 0; i < 11; i++) footY = Math.Max(footY, r.Y[i] + PR[i]);
            double tx = r.X[2];
            for (int i = 0; i < 11; i++)
            {
                if (Pinned(r, i)) continue;
                // At full k, 35% of this substep's movement is removed, which steadies the body.
                double damp = 1 - 0.35 * k;
                r.X[i] = r.PX[i] + (r.X[i] - r.PX[i]) * damp;
                r.Y[i] = r.PY[i] + (r.Y[i] - r.PY[i]) * damp;
                // The target pose is the rest pose, placed horizontally at joint 2 and vertically
                // on footY - 26.
                double wx = tx + RX[i], wy = footY - 26 + RY[i];
                // Joints 8 and 10 are pulled only sideways, at 3% * k, while the others move 6% *
                // k toward the target on both axes.
                if (i == 8 || i == 10) r.X[i] += (wx - r.X[i]) * 0.03 * k;   // pieds calés
                else { double a = 0.06 * k; r.X[i] += (wx - r.X[i]) * a; r.Y[i] += (wy - r.Y[i]) * a; }
            }
        }

        void Stick(Ragdoll r, int a, int b, double L)
        {
            double dx = r.X[b] - r.X[a], dy = r.Y[b] - r.Y[a];
            double d = Math.Sqrt(dx * dx + dy * dy);
            // Coincident points are skipped to avoid dividing by zero.
            if (d < 0.000001) return;
            // Free ends share the correction equally; if one end is pinned the other takes all of
            // it, and if both are pinned nothing moves.
            double wa = Pinned(r, a) ? 0 : 0.5, wb = Pinned(r, b) ? 0 : 0.5;
            if (wa == 0 && wb == 0) return;
            if (wa == 0) wb = 1; else if (wb == 0) wa = 1;
            // With L 20 and d 24, diff is 4/24, so each end moves 2 px toward the other and the
            // distance returns to 20.
            double diff = (d - L) / d;
            r.X[a] += dx * diff * wa; r.Y[a] += dy * diff * wa;
            r.X[b] -= dx * diff * wb; r.Y[b] -= dy * diff * wb;
        }
    }
}

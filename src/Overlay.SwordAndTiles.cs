/*
 * Draws HUD labels over ragdolls and a material picker, runs a cardboard sword that follows the
 * mouse, and handles a block-building sandbox grid that objects and ragdoll points collide with.
 * Every draw method shares the `g` graphics and the one `br` brush, setting its colour before each
 * fill. UpdateSword samples the blade each frame and compares it with the previous frame's samples
 * in `lastBlade`, so SwordHits sees a per-point blade velocity. The grid is created lazily by
 * EnsureGrid. Collision is split by axis: TileResolveX and TileResolveY each get the movement
 * along one axis only, and they press buttons, break tiles and apply tile effects as contacts
 * happen.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PortailBureau
{
    partial class Overlay : Form
    {
    /// <summary>
    /// A label appears only for a live ragdoll with at least 2 loops whose LastTp is within 1.2 s
    /// of `time`. Speed is divided by 10 for the km/h figure, so v = 1250 reads "125 km/h". The max
    /// tag and the orange colour appear above 97% of MAXV.
    /// </summary>
    void DrawRagLabels()
    {
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        foreach (Ragdoll r in rags)
        {
            if (r.Dead || r.Loops < 2 || time - r.LastTp > 1.2) continue;
            double v = r.Speed();
            string s = "x" + r.Loops + "   " + ((int)(v / 10)) + " km/h" + (v > MAXV * 0.97 ? "   VITESSE MAX !" : "");
            SizeF ts = g.MeasureString(s, fontB);
            // Centred over point 0 but kept 4 px inside both screen edges. If the label is wider
            // than W - 8, the outer Max wins and it sits at x = 4.
            float x = (float)Math.Max(4, Math.Min(W - ts.Width - 4, r.X[0] - ts.Width / 2));
            // Placed 45 px above point 0, but no lower than floorY - 30 and no higher than 4.
            float y = (float)Math.Max(4, Math.Min(floorY - 30, r.Y[0] - 45));
            br.Color = Color.FromArgb(170, 0, 0, 0);
            g.FillRectangle(br, x - 5, y - 2, ts.Width + 10, ts.Height + 4);
            br.Color = v > MAXV * 0.97 ? Rgb(255, 120, 60) : Rgb(255, 230, 120);
            g.DrawString(s, fontB, br, x, y);
        }
    }

    /// <summary>
    /// Swatches are 36 px squares with 8 px gaps, centred on the screen. For 8 materials, total =
    /// 8*36 + 7*8 = 344, so x0 = W/2 - 172. The panel behind adds 12 px on each side and 28 px
    /// above for the header line.
    /// </summary>
    void DrawMatBar()
    {
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = SmoothingMode.None;
        int n = Mats.Length;
        float sz = 36, gap = 8f;
        float total = n * sz + (n - 1) * gap;
        float x0 = W / 2f - total / 2f;
        float y = floorY - 54;
        br.Color = Color.FromArgb(175, 14, 16, 22);
        g.FillRectangle(br, x0 - 12, y - 28, total + 24, sz + 38);
        br.Color = Rgb(255, 210, 90);
        g.DrawString("Bonhomme (N) : " + Mats[curMat].Name + "     1-8 / molette : matiere", fontS, br, x0 - 4, y - 25);
        for (int i = 0; i < n; i++)
        {
            Mat m = Mats[i];
            float x = x0 + i * (sz + gap);
            br.Color = Color.FromArgb(255, m.Torso.R, m.Torso.G, m.Torso.B);
            g.FillRectangle(br, x, y, sz, sz);
            br.Color = Color.FromArgb(255, m.Head.R, m.Head.G, m.Head.B);
            g.FillRectangle(br, x + 9, y + 5, sz - 18, sz - 18);
            // The selected material gets a 3 px white border; the others get a 1.5 px border in
            // their own dark colour.
            using (Pen p = new Pen(i == curMat ? Color.White : Color.FromArgb(200, m.Dark), i == curMat ? 3 : 1.5f))
                g.DrawRectangle(p, x, y, sz, sz);
            br.Color = Color.White;
            g.DrawString((i + 1).ToString(), fontS, br, x + 1, y + sz - 17);
        }
    }

    // ===================================================================== SWORD =============

    void ToggleTool()
    {
        // Cycles 0 → 1 → 2 → 0 (portal gun, sword, construction, per the toasts). Clearing the
        // build flags keeps a held button from painting tiles after the switch. The grid is
        // allocated on entry to build mode.
        tool = (tool + 1) % 3;
        buildL = buildR = false;
        if (tool == 2) EnsureGrid();
        ShowToast(tool == 1 ? "Epee en carton !  Clic gauche / droit : coup tournant   -   A : outil suivant"
          : tool == 2 ? "CONSTRUCTION (bac a sable) : clic gauche poser, clic droit casser, 1-9 / 0 / molette : type de bloc" : "Portal gun   -   A : outil suivant");
    }
    /// <summary>
    /// A new slash is refused while more than 0.12 s of the current one remains. At the fixed 20
    /// rad/s spin, 0.32 s gives about 6.4 rad, roughly one full turn.
    /// </summary>
    void Slash(int dir) { if (slashT > 0.12) return; slashT = 0.32; slashDir = dir; sfx.Play("whoosh"); }
    /// <summary>
    /// u = 0 is the blade base at BLADE0 from the hand and u = 1 is 134 px further out. The point
    /// is taken along angle swAng around the mouse.
    /// </summary>
    PointF BladePoint(float u)
    {
        float rr = BLADE0 + 134f * u;
        return new PointF((float)(mouse.X + Math.Cos(swAng) * rr), (float)(mouse.Y + Math.Sin(swAng) * rr));
    }
    /// <summary>
    /// Shifts the angle by whole turns into [-π, π]; for example, 4 becomes 4 - 2π ≈ -2.28.
    /// </summary>
    static double WrapAng(double a)
    {
        while (a > Math.PI) a -= 2 * Math.PI;
        while (a < -Math.PI) a += 2 * Math.PI;
        return a;
    }
    /// <summary>
    /// Mouse velocity is smoothed every frame, whatever the tool, so it is current when the sword
    /// comes out. blf = min(1, dt*18) is about 0.3 at dt = 1/60. On the first call lastMouse equals
    /// mouse, so the raw velocity starts at 0 instead of a jump.
    /// </summary>
    void UpdateSword(double dt)
    {
        if (!haveLastMouse) { lastMouse = mouse; haveLastMouse = true; }
        double rawVX = (mouse.X - lastMouse.X) / dt, rawVY = (mouse.Y - lastMouse.Y) / dt;
        lastMouse = mouse;
        double blf = Math.Min(1, dt * 18);
        mvx += (rawVX - mvx) * blf; mvy += (rawVY - mvy) * blf;

        // Forgetting the last blade and the trail means the next active frame neither computes
        // hits against stale positions nor draws a smear across the screen.
        if (tool != 1 || !play) { haveLastBlade = false; swTrail.Clear(); return; }

        // angular spring : rest-follow movement direction, or a full spin-slash
        if (slashT > 0)
        {
            slashT -= dt;
            // During a slash, a fixed angular velocity replaces the spring entirely.
            swAngVel = slashDir * 20.0;
            swAng += swAngVel * dt;
        }
        else
        {
            double sp = Math.Sqrt(mvx * mvx + mvy * mvy);
            // Above 350 px/s the blade trails behind the motion (the angle of the reversed
            // velocity); otherwise it rests at -1 rad.
            double target = sp > 350 ? Math.Atan2(-mvy, -mvx) : -1.0;
            // Wrapping the error makes the spring take the short way round: target 3.0 with swAng
            // -3.0 gives 6.0, which wraps to ≈ -0.28.
            double err = WrapAng(target - swAng);
            double k = sp > 350 ? 140 : 60;
            // Damped spring: stiffness 140 while moving fast or 60 at rest, with damping 13 on the
            // angular velocity.
            swAngVel += (err * k - swAngVel * 13) * dt;
            swAng += swAngVel * dt;
        }
        swAng = WrapAng(swAng);

        PointF[] now = new PointF[lastBlade.Length];
        // Samples the blade evenly from base to tip. `lastBlade` needs at least 2 entries for the
        // divisor.
        for (int i = 0; i < now.Length; i++) now[i] = BladePoint((float)i / (now.Length - 1));
        // The trail holds the last 9 tip positions.
        swTrail.Add(now[now.Length - 1]); if (swTrail.Count > 9) swTrail.RemoveAt(0);
        // Hits are tested before `lastBlade` is overwritten, because SwordHits reads the old
        // positions to get velocity.
        if (haveLastBlade) SwordHits(now, dt);
        Array.Copy(now, lastBlade, now.Length);
        haveLastBlade = true;
    }

    // point on segment a(base)->b(tip), returns parameter 0..1 along the blade
    double BladeHit(double px, double py, double rad, PointF a, PointF b)
    {
        // Projects the point onto the segment, allowing a 5% overshoot past either end before
        // clamping t. The reach is 3 px at the base, growing to 14 px at the tip, plus `rad`. A
        // blade under 1 px long always misses. Example: a=(0,0), b=(100,0), point (50,10): t =
        // 0.5, d = 10, thick = 8.5, so rad 0 misses but rad 5 returns 0.5.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double l2 = dx * dx + dy * dy; if (l2 < 1) return -1;
        double t = ((px - a.X) * dx + (py - a.Y) * dy) / l2;
        if (t < -0.05 || t > 1.05) return -1;
        t = Math.Max(0, Math.Min(1, t));
        double cx = a.X + dx * t, cy = a.Y + dy * t;
        double d = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
        double thick = 3 + 11 * t;
        if (d < thick + rad) return t;
        return -1;
    }

    /// <summary>
    /// For each body, the hit parameter t is mapped to the nearest blade sample. That sample's
    /// movement since last frame gives the swing velocity, and hits under 220 px/s are ignored. The
    /// HitT/ImpactT cooldown of 0.18 s stops one swing from hitting the same body on consecutive
    /// frames. Grabbed bodies are skipped.
    /// </summary>
    void SwordHits(PointF[] now, double dt)
    {
        PointF a = now[0], b = now[now.Length - 1];
        int n = now.Length - 1; bool spin = slashT > 0;
        foreach (Obj o in objs)
        {
            if (o.Dead || o.HitT > 0 || o == grabbed) continue;
            double t = BladeHit(o.X, o.Y, o.W * 0.5, a, b); if (t < 0) continue;
            // With n = 10 and t = 0.46, idx rounds 4.6 to 5.
            int idx = (int)Math.Round(t * n);
            double vx = (now[idx].X - lastBlade[idx].X) / dt, vy = (now[idx].Y - lastBlade[idx].Y) / dt;
            double sp = Math.Sqrt(vx * vx + vy * vy);
            if (sp < 220) continue;
            double k = spin ? 1.1 : 0.8;
            // The push is 0.8 of the blade velocity (1.1 while spinning) plus an upward 150.
            o.VX += vx * k; o.VY += vy * k - 150; o.Ground = false; o.HitT = 0.18;
            CardboardHit(o.X, o.Y, sp); Stat("sword");
            if (sp > 600) Earn(1, o.X, o.Y - o.H);
        }
        foreach (Ragdoll r in rags)
        {
            if (r.Dead || r.ImpactT > 0 || r == grabRag) continue;
            int hitI = -1; double tt = 0;
            // Points are tested in index order with their own radius PR[i]; the first one touched
            // counts as the hit point.
            for (int i = 0; i < 11; i++)
            {
                double t = BladeHit(r.X[i], r.Y[i], PR[i], a, b);
                if (t >= 0) { hitI = i; tt = t; break; }
            }
            if (hitI < 0) continue;
            int idx = (int)Math.Round(tt * n);
            double vx = (now[idx].X - lastBlade[idx].X) / dt, vy = (now[idx].Y - lastBlade[idx].Y) / dt;
            double sp = Math.Sqrt(vx * vx + vy * vy);
            if (sp < 220) continue;
            Mat m = Mats[r.M];
            // Materials with Fx 1 break on any spinning hit. A BreakAt threshold breaks the
            // ragdoll with a 10% margin, so BreakAt 500 breaks above 550 px/s.
            if (spin && m.Fx == 1) { BreakRag(r); CardboardHit(r.X[hitI], r.Y[hitI], sp); continue; }
            if (m.BreakAt > 0 && sp > m.BreakAt * 1.1) { BreakRag(r); continue; }
            // The impulse is divided by Mass. The struck point takes it in full and every other
            // point takes 45%, so the whole body moves but the hit limb moves most.
            double k = (spin ? 1.0 : 0.7) / m.Mass;
            for (int i = 0; i < 11; i++)
            {
                double w = i == hitI ? 1.0 : 0.45;
                r.VX[i] += vx * k * w; r.VY[i] += (vy * k - 200 / m.Mass) * w;
            }
            r.ImpactT = 0.18; r.Calm = 0;
            // Hits above 800 px/s make the ragdoll dizzy for 1.5; slower ones only surprise it.
            if (sp > 800) r.Dizzy = 1.5; else r.Surprise = 1.0;
            if (m.Fx == 5) PlayImpact("clang"); if (m.Fx == 7) PlayImpact("boing");
            CardboardHit(r.X[hitI], r.Y[hitI], sp); Stat("sword");
            if (sp > 600) Earn(1, r.X[0], r.Y[0] - 20);
        }
    }

    void CardboardHit(double x, double y, double speed)
    {
        PlayImpact("thwack");
        // 7 bits above 900 px/s, otherwise 4, in alternating sword colours, thrown ±260 sideways
        // and 100–360 upward.
        int nb = speed > 900 ? 7 : 4;
        for (int i = 0; i < nb; i++)
            AddBit(x, y, (rnd.NextDouble() * 2 - 1) * 260, -100 - rnd.NextDouble() * 260, i % 2 == 0 ? SWORD : SWORD_DARK,
                3 + rnd.Next(3), 1.0, 0.6);
        parts.Add(new Part { Type = 5, X = x, Y = y, Life = 0.18, Max = 0.18, Size = 40, C = Color.White });
        // Shake is only raised here, never lowered.
        shake = Math.Max(shake, speed > 900 ? 5 : 2);
    }

    /// <summary>
    /// The trail is drawn in screen space first. The sword is then drawn in a local frame with its
    /// origin at the hand and x along the blade, rotated by swAng.
    /// </summary>
    void DrawSword()
    {
        float px = mouse.X, py = mouse.Y;
        g.SmoothingMode = SmoothingMode.AntiAlias; g.PixelOffsetMode = PixelOffsetMode.Default;
        // motion smear trail
        for (int i = 1; i < swTrail.Count; i++)
        {
            float dx = swTrail[i].X - swTrail[i - 1].X, dy = swTrail[i].Y - swTrail[i - 1].Y;
            // Trail segments shorter than the square root of 30 are skipped, which avoids
            // blobs from the round caps when the tip barely moves.
            if (dx * dx + dy * dy < 30) continue;
            // Newer segments are brighter and wider. With 9 points and i = 8, alpha = 25 + 1200/9
            // = 158 and width = 3 + 8 = 11.
            int al = 25 + (150 * i / swTrail.Count);
            using (Pen tp = new Pen(Color.FromArgb(al, 255, 255, 255), 3 + 9 * i / (float)swTrail.Count))
            { tp.StartCap = tp.EndCap = LineCap.Round; g.DrawLine(tp, swTrail[i - 1], swTrail[i]); }
        }
        // The graphics state is saved so that the rotation is undone by Restore before the hand
        // and drag line are drawn.
        GraphicsState s0 = g.Save();
        g.TranslateTransform(px, py); g.RotateTransform((float)(swAng * 180 / Math.PI));
        // blade
        PointF[] pts = new PointF[] {
            new PointF(BLADE0, -HW0), new PointF(156, -HW1),
            new PointF(BLADE1, -9), new PointF(BLADE1, 9),
            new PointF(156, HW1), new PointF(BLADE0, HW0) };
        // The "laser" setting adds a wide translucent outline behind the fill as a glow.
        if (prof.Sword == "laser") using (Pen sh = new Pen(Color.FromArgb(90, SWORD), HW1)) { sh.LineJoin = LineJoin.Round; g.DrawPolygon(sh, pts); }
        br.Color = SWORD; g.FillPolygon(br, pts);
        using (Pen hl = new Pen(SWORD_LIGHT, 1.5f))
        { for (int d = -1; d <= 1; d += 2) g.DrawLine(hl, 33, d * HW0 * 0.45f, 158, d * HW1 * 0.45f); g.DrawLine(hl, 33, 0, 160, 0); }
        br.Color = Color.FromArgb(70, SWORD_DARK);
        g.FillPolygon(br, new PointF[] { new PointF(BLADE0, HW0), new PointF(156, HW1), new PointF(156, 10), new PointF(BLADE0, 1.5f) });
        using (Pen outp = new Pen(SWORD_DARK, 2)) { outp.LineJoin = LineJoin.Round; g.DrawPolygon(outp, pts); }
        // guard
        br.Color = SWORD_LIGHT; g.FillRectangle(br, 22, -15, 8, 30);
        using (Pen gp = new Pen(SWORD_DARK, 2)) g.DrawRectangle(gp, 22, -15, 8, 30);
        // handle + tape
        br.Color = HANDLE; g.FillRectangle(br, -12, -4.5f, 34, 9);
        br.Color = TAPE;
        for (int i = 0; i < 3; i++) g.FillRectangle(br, -8 + i * 10, -5, 4, 10);
        using (Pen hp = new Pen(Color.FromArgb(70, 48, 28), 1.5f)) g.DrawRectangle(hp, -12, -4.5f, 34, 9);
        br.Color = SWORD_DARK; g.FillEllipse(br, -17, -5.5f, 9, 11); // pommel
        g.Restore(s0);
        // player's hand holding the rest (plain skin, circle)
        br.Color = Color.FromArgb(235, 195, 155); g.FillEllipse(br, px - 6, py - 6, 12, 12);
        using (Pen hp = new Pen(Color.FromArgb(120, 80, 60), 1.5f)) g.DrawEllipse(hp, px - 6, py - 6, 12, 12);
        // drag line while carrying
        if (grabbed != null || grabRag != null)
        {
            // The line runs to the held object's centre, or to the held ragdoll point grabIdx.
            float kx = grabbed != null ? (float)grabbed.X : (float)grabRag.X[grabIdx];
            float ky = grabbed != null ? (float)grabbed.Y : (float)grabRag.Y[grabIdx];
            using (Pen p = new Pen(Color.FromArgb(160, 255, 220, 120), 2)) g.DrawLine(p, px, py, kx, ky);
        }
        // Sets PixelOffsetMode to Half on the way out, after the anti-aliased drawing above used
        // Default.
        g.PixelOffsetMode = PixelOffsetMode.Half;
    }

    // ===================================================================== BUILD ==============

    void EnsureGrid()
    {
        // The size is fixed on the first call from W and floorY and is never recomputed. GW rounds
        // up so that a partial column at the right edge still has cells. GH rounds down, with a
        // minimum of 1, so rows stop above the floor.
        if (grid != null) return;
        GW = (W + TS - 1) / TS; GH = Math.Max(1, floorY / TS);
        grid = new byte[GW, GH]; BuildTileSprites();
    }
    /// <summary>
    /// Off-grid coordinates, or no grid yet, read as 0 (empty), so callers can probe neighbouring
    /// cells without bounds checks.
    /// </summary>
    byte TileAt(int gx, int gy) { if (grid == null || gx < 0 || gy < 0 || gx >= GW || gy >= GH) return 0; return grid[gx, gy]; }
    void SelectTile(int t)
    {
        // Wraps the selection within 1..10: 0 becomes 10 and 11 becomes 1.
        if (t < 1) t = 10; if (t > 10) t = 1; curTile = t;
        ShowToast("Bloc : " + TileNames[t] + "   -   clic gauche : poser   clic droit : casser");
    }

    void BuildTileSprites()
    {
        // Index 0 stays null because 0 means an empty cell. The fixed seed 21 gives the same noisy
        // pixels on every run.
        tileBmp = new Bitmap[11];
        Random r = new Random(21);
        for (int t = 1; t <= 10; t++)
        {
            Bitmap bmp = new Bitmap(10, 10, PixelFormat.Format32bppArgb);
            for (int y = 0; y < 10; y++) for (int x = 0; x < 10; x++)
                {
                    Color c = Color.Transparent; bool edge = x == 0 || y == 0 || x == 9 || y == 9;
                    switch (t)
                    {
                        case 1: { int v = 118 + r.Next(30); c = Rgb(v, v, v + 4); if (r.Next(9) == 0) c = Rgb(88, 88, 92); if (edge) c = Sprites.Shade(c, 0.8); }
                            break;
                        case 2: c = y % 3 == 2 ? Rgb(120, 84, 46) : Rgb(176 + r.Next(14), 128 + r.Next(10), 72);
                            if ((x == 1 || x == 8) && y % 3 == 1) c = Rgb(90, 90, 90);
                            break;
                        case 3: c = edge ? Color.FromArgb(230, 235, 250, 255) : Color.FromArgb(70, 190, 230, 255);
                            if (x == y + 2 || x == y + 3) c = Color.FromArgb(170, 255, 255, 255);
                            break;
                        case 4: c = Color.FromArgb(225, 165 + r.Next(25), 210 + r.Next(20), 255); if (r.Next(7) == 0) c = Color.FromArgb(240, 235, 248, 255);
                            if (edge) c = Color.FromArgb(235, 120, 170, 230);
                            break;
                        case 5: c = Color.FromArgb(200, 110, 220, 90);
                            if (x >= 3 && x <= 6 && y >= 3 && y <= 6) c = Color.FromArgb(220, 70, 170, 55);
                            if (x == 2 && y == 2) c = Color.FromArgb(230, 220, 255, 210);
                            if (edge) c = Color.FromArgb(230, 60, 150, 45);
                            break;
                        case 6: c = y <= 2 ? (x / 2 % 2 == 0 ? Rgb(225, 50, 50) : Rgb(245, 245, 245)) : (y >= 8 ? Rgb(50, 50, 55) : (x == 2 || x == 7 ? Rgb(170, 170, 180) : Color.Transparent));
                            if (y > 2 && y < 8 && (x == 2 || x == 7) && y % 2 == 0) c = Rgb(110, 110, 120);
                            break;
                        case 7: case 8:
                            c = (y <= 1 || y >= 8) ? Rgb(55, 55, 60) : Rgb(80, 80, 88);
                            if (y == 0 || y == 9) c = Rgb(150, 150, 160);
                            {
                                // Type 7 mirrors x so its chevron points the other way from type
                                // 8, matching the opposite Conv signs set in TileResolveY.
                                int dir = t == 7 ? (9 - x) : x;
                                if (y >= 2 && y <= 7 && (dir - Math.Abs(y - 4.5)) > 3 && (dir - Math.Abs(y - 4.5)) < 5.2) c = Rgb(250, 200, 40);
                            }
                            break;
                        case 9:
                            c = edge ? Rgb(90, 95, 105) : Rgb(150, 155, 165);
                            {
                                double dd = Math.Sqrt((x - 4.5) * (x - 4.5) + (y - 4.5) * (y - 4.5));
                                if (dd < 3.6 && !edge) c = Rgb(45, 48, 55);
                            }
                            break;
                        case 10:
                            c = y >= 6 ? Rgb(130 + r.Next(20), 130, 134) : Color.Transparent;
                            if (x >= 2 && x <= 7 && y >= 3 && y <= 5) c = y == 3 ? Rgb(255, 90, 80) : Rgb(210, 35, 35);
                            if (y == 9) c = Rgb(95, 95, 100);
                            break;
                    }
                    bmp.SetPixel(x, y, c);
                }
            tileBmp[t] = bmp;
        }
    }
    /// <summary>
    /// Gives a single flat colour per type for debris. The default branch covers type 10 and any
    /// other value.
    /// </summary>
    Color TileColor(int t)
    {
        switch (t)
        {
            case 1: return Rgb(130, 130, 135);
            case 2: return Rgb(176, 128, 72);
            case 3: return Rgb(200, 235, 255);
            case 4: return Rgb(170, 215, 255);
            case 5: return Rgb(110, 220, 90);
            case 6: return Rgb(225, 50, 50);
            case 7: case 8: return Rgb(80, 80, 88);
            case 9: return Rgb(150, 155, 165);
            default: return Rgb(210, 35, 35);
        }
    }

    void BuildUpdate()
    {
        // Releasing both buttons resets lastBuildCell, so the next press acts on the current cell
        // again.
        if (tool != 2 || !play || (!buildL && !buildR)) { lastBuildCell = -1; return; }
        EnsureGrid();
        int gx = (int)(mouse.X / TS), gy = (int)(mouse.Y / TS);
        if (gx < 0 || gy < 0 || gx >= GW || gy >= GH) return;
        // The key gy*1000 + gx is unique while GW stays under 1000. Repeating the same cell is
        // ignored until the cursor moves, so holding a button paints each cell once.
        int cell = gy * 1000 + gx;
        if (cell == lastBuildCell) return;
        lastBuildCell = cell;
        // Left places only when the cell differs. If the cell already has curTile and right is
        // also held, the else branch breaks it.
        if (buildL && grid[gx, gy] != curTile)
        {
            grid[gx, gy] = (byte)curTile; Stat("tiles"); PlayImpact("click");
            AddBit(gx * TS + 20, gy * TS + 20, 0, -60, Color.FromArgb(200, 255, 255, 255), 6, 0, 0.25);
        }
        else if (buildR && grid[gx, gy] != 0)
            BreakTile(gx, gy, true);
    }

    void BreakTile(int gx, int gy, bool quiet)
    {
        // Empty or off-grid cells do nothing. Every third debris bit uses a darker shade.
        int t = TileAt(gx, gy); if (t == 0) return;
        grid[gx, gy] = 0;
        Color c = TileColor(t);
        for (int i = 0; i < 6; i++)
            AddBit(gx * TS + rnd.Next(TS), gy * TS + rnd.Next(TS), (rnd.NextDouble() * 2 - 1) * 220, -80 - rnd.NextDouble() * 260,
                i % 3 == 0 ? Sprites.Shade(c, 0.7) : c, 5 + rnd.Next(5), 1.0, 0.7);
        // Type 3 always plays its own sound; for the rest, `quiet` chooses between click and thud.
        if (t == 3) PlayImpact("glass");
        else if (quiet) PlayImpact("click");
        else PlayImpact("thud");
    }

    void ExplodeTiles(double cx, double cy, double R, bool nuke)
    {
        if (grid == null) return;
        // Only cells inside the square of half-size R are scanned, clamped to the grid.
        int gx0 = Math.Max(0, (int)((cx - R) / TS)), gx1 = Math.Min(GW - 1, (int)((cx + R) / TS));
        int gy0 = Math.Max(0, (int)((cy - R) / TS)), gy1 = Math.Min(GH - 1, (int)((cy + R) / TS));
        for (int gy = gy0; gy <= gy1; gy++) for (int gx = gx0; gx <= gx1; gx++)
            {
                int t = grid[gx, gy]; if (t == 0) continue;
                double d = Math.Sqrt((gx * TS + 20 - cx) * (gx * TS + 20 - cx) + (gy * TS + 20 - cy) * (gy * TS + 20 - cy));
                // Stone (1) resists more: it breaks only within 20% of R (55% for a nuke), while
                // other tiles break within 45% (75% for a nuke).
                double dist = t == 1 ? R * (nuke ? 0.55 : 0.2) : R * (nuke ? 0.75 : 0.45);
                // With R = 200 and no nuke, stone breaks within 40 px and other tiles within 90 px
                // of the centre.
                if (d < dist) BreakTile(gx, gy, true);
            }
    }

    void PressButton(int gx, int gy)   // red button: ignites nearby bombs, clacks
    {
        // Each button cell has a 1 s cooldown, stored in btnT under the same gy*1000 + gx key as
        // BuildUpdate. Bombs within 520 px are ignited with a random delay of 0.3 to 0.9 s.
        int k = gy * 1000 + gx;
        double lt; if (btnT.TryGetValue(k, out lt) && time - lt < 1.0) return; btnT[k] = time;
        sfx.Play("click"); sfx.Play("beep");
        double cx = gx * TS + 20, cy = gy * TS + 20;
        parts.Add(new Part { Type = 5, X = cx, Y = cy, Life = 0.5, Max = 0.5, Size = 500, C = Color.FromArgb(255, 80, 60) });
        foreach (Obj o in objs)
        {
            if (!IsBoom(o)) continue;
            double dx = o.X - cx, dy = o.Y - cy;
            if (dx * dx + dy * dy < 520 * 520) Ignite(o, 0.3 + rnd.NextDouble() * 0.6);
        }
    }

    // ===================================================================== PHYSICS ============

    void TileResolveX(Obj o, double dx)
    {
        // Called after moving by dx on x. The cells under the box are found with a 0.01 inset, so
        // merely touching an edge does not count. On the first overlapping tile, the body is
        // pushed out on the side opposite to dx (the step, not VX) and the call returns, so one
        // call resolves at most one tile.
        if (grid == null || dx == 0) return;
        double hw = o.W / 2;
        int gy0 = (int)Math.Floor((o.Y - o.H / 2) / TS), gy1 = (int)Math.Floor((o.Y + o.H / 2 - 0.01) / TS);
        int gx0 = (int)Math.Floor((o.X - hw) / TS), gx1 = (int)Math.Floor((o.X + hw - 0.01) / TS);
        for (int gy = gy0; gy <= gy1; gy++) for (int gx = gx0; gx <= gx1; gx++)
            {
                int t = TileAt(gx, gy); if (t == 0) continue;
                if (!Overlap(o, gx * TS, gy * TS, gx * TS + TS, gy * TS + TS)) continue;
                // Speed is read before VX is reflected, so both the type-3 break check (over 1500)
                // and Impact see the incoming speed.
                double speed = Math.Abs(o.VX);
                o.X = dx > 0 ? gx * TS - hw : gx * TS + TS + hw;
                if (t == 3 && speed > 1500) BreakTile(gx, gy, false);
                if (t == 10) PressButton(gx, gy);
                Impact(o, speed);
                // Bounce keeps 85% on type 5, 75% for balls and 20% otherwise.
                o.VX = -o.VX * (t == 5 ? 0.85 : (o.K == Kind.Ball ? 0.75 : 0.2));
                return;
            }
    }
    void TileResolveY(Obj o, double dy)
    {
        if (grid == null || dy == 0) return;
        double hh = o.H / 2;
        int gy0 = (int)Math.Floor((o.Y - hh) / TS), gy1 = (int)Math.Floor((o.Y + hh - 0.01) / TS);
        int gx0 = (int)Math.Floor((o.X - o.W / 2) / TS), gx1 = (int)Math.Floor((o.X + o.W / 2 - 0.01) / TS);
        for (int gy = gy0; gy <= gy1; gy++) for (int gx = gx0; gx <= gx1; gx++)
            {
                int t = TileAt(gx, gy); if (t == 0) continue;
                if (!Overlap(o, gx * TS, gy * TS, gx * TS + TS, gy * TS + TS)) continue;
                if (dy > 0)
                {
                    // Falling speed is saved before Land so that the tile effects below use the
                    // landing speed. Type 5 returns 85% of falls over 150, type 6 launches at
                    // -1550, and 7/8 set the conveyor speed to ±320.
                    double fall = o.VY; o.Y = gy * TS - hh; Land(o);
                    switch (t) { case 3: if (fall > 1500) BreakTile(gx, gy, false); break;
                        case 4: o.OnIce = true; break; case 5: if (fall > 150) { o.VY = -fall * 0.85; } break;
                        case 6: o.VY = -1550; o.Ground = false; PlayImpact("boing"); break;
                        case 7: o.Conv = 320; break; case 8: o.Conv = -320; break;
                        case 10: PressButton(gx, gy); break; case 9: break; }
                }
                else { o.Y = gy * TS + TS + hh; if (o.VY < 0) { Impact(o, -o.VY); o.VY = t == 5 ? -o.VY * 0.8 : 0; } }
                return;
            }
    }
    /// <summary>
    /// Each type-9 tile lifts things in a column 240 px tall above it and 6 px wider on each side.
    /// Objects get 3700 px/s² capped at 750 px/s upward; ragdoll points get 3500 capped at 700. The
    /// whole grid is scanned on every call.
    /// </summary>
    void FanForces(double dt)
    {
        if (grid == null) return;
        for (int gy = 0; gy < GH; gy++) for (int gx = 0; gx < GW; gx++)
            {
                if (grid[gx, gy] != 9) continue;
                double x0 = gx * TS, x1 = x0 + TS, yBot = gy * TS, yTop = yBot - 240;
                foreach (Obj o in objs)
                    if (o.X > x0 - 6 && o.X < x1 + 6 && o.Y < yBot && o.Y > yTop)
                    { o.VY -= 3700 * dt; if (o.VY < -750) o.VY = -750; o.Ground = false; }
                foreach (Ragdoll rg in rags)
                    for (int i = 0; i < 11; i++)
                        if (rg.X[i] > x0 - 6 && rg.X[i] < x1 + 6 && rg.Y[i] < yBot && rg.Y[i] > yTop)
                        { rg.VY[i] -= 3500 * dt; if (rg.VY[i] < -700) rg.VY[i] = -700; }
                // This averages about 10 puffs per second per fan.
                if (rnd.NextDouble() < dt * 10)
                    AddBit(x0 + rnd.Next(TS), yBot - 4, 0, -420 - rnd.NextDouble() * 200, Color.FromArgb(130, 255, 255, 255), 3, 0, 0.6);
            }
    }
    /// <summary>
    /// Treats point i as a square of half-size PR[i]. Unlike the object resolvers, it keeps going
    /// over every overlapping tile.
    /// </summary>
    void RagTiles(Ragdoll r, int i)
    {
        if (grid == null) return;
        double b = PR[i];
        int gx0 = (int)Math.Floor((r.X[i] - b) / TS), gx1 = (int)Math.Floor((r.X[i] + b) / TS);
        int gy0 = (int)Math.Floor((r.Y[i] - b) / TS), gy1 = (int)Math.Floor((r.Y[i] + b) / TS);
        for (int gy = gy0; gy <= gy1; gy++)
            for (int gx = gx0; gx <= gx1; gx++)
            {
                int t = TileAt(gx, gy); if (t == 0) continue;
                double X = r.X[i], Y = r.Y[i], x0 = gx * TS, y0 = gy * TS, x1 = x0 + TS, y1 = y0 + TS;
                if (X + b <= x0 || X - b >= x1 || Y + b <= y0 || Y - b >= y1) continue;
                double O0 = X + b - x0, O1 = x1 - (X - b), O2 = Y + b - y0, O3 = y1 - (Y - b);
                // Pushes out along the shallowest penetration; on ties, up wins, then down, left,
                // right. A point 3 px into the top of a tile and deep sideways has O2 = 3 as the
                // minimum, so it is lifted 3 px.
                double mn = Math.Min(Math.Min(O0, O1), Math.Min(O2, O3));
                int px = 0, py = 0;
                if (mn == O2) py = -1; else if (mn == O3) py = 1; else if (mn == O0) px = -1; else px = 1;
                double wall = py == -1 ? y0 : (py == 1 ? y1 : (px == -1 ? x0 : x1));
                if (PortalOpen(X, Y, px, py, wall)) continue;      // body passes through the mouth
                r.X[i] += px * mn; r.Y[i] += py * mn;
                // CT keeps the type of the last tile this point touched.
                Contact(r, i, px, py); r.CT[i] = t;
                if (t == 10) PressButton(gx, gy);
            }
    }
}
}

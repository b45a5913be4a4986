/*
 * Runs the overlay's per-frame physics and effects. Frame measures a clamped time step, refreshes
 * desktop icon rectangles as solids, keeps the window topmost, then calls Simulate. Simulate moves
 * every object in substeps through Step, which moves and resolves one axis at a time against
 * screen edges, solids, tiles, other objects and the portal pair, and then ages particles and
 * portals. Shoot places a portal on the best-facing surface near the cursor, and Explode pushes
 * nearby objects and spawns particle bursts. All of these share the mouse, objs, parts, solids,
 * portals, grabbed and floorY fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        /// <summary>
        /// Returns a point 16 px from the cursor at a fixed angle in degrees. Screen y grows
        /// downward, so the offset of about (12, 10.6) lies down and to the right.
        /// </summary>
        PointF GunTip()
        {
            double a = 41.4 * Math.PI / 180.0;
            return new PointF((float)(mouse.X + Math.Cos(a) * 16), (float)(mouse.Y + Math.Sin(a) * 16));
        }

        void Shoot(int i)
        {
            // Recoil starts at 1 and Simulate lowers it by 8 per second, so it is gone after 0.125
            // s.
            lastShot = i;
            recoil = 1.0;
            double ax = mouse.X, ay = mouse.Y;
            // Rayon : la surface la plus proche, mais seulement celle dont la normale
            // est face au curseur. Un mur au-dessus de la tête ne passe pas devant.
            List<Face> f = new List<Face>();
            // Face arguments are the two end points, the normal, and whether the face is a world
            // edge. The four world edges have inward normals, and the floor sits at floorY rather
            // than at the window bottom.
            f.Add(new Face(0, 0, 0, floorY, 1, 0, true));
            f.Add(new Face(W, 0, W, floorY, -1, 0, true));
            f.Add(new Face(0, 0, W, 0, 0, 1, true));
            f.Add(new Face(0, floorY, W, floorY, 0, -1, true));
            foreach (Rectangle r in solids)
            {
                // Each solid rectangle adds four faces with outward normals: the top face points
                // up (0, -1) and the left face points left.
                f.Add(new Face(r.Left, r.Top, r.Right, r.Top, 0, -1, false));
                f.Add(new Face(r.Left, r.Bottom, r.Right, r.Bottom, 0, 1, false));
                f.Add(new Face(r.Left, r.Top, r.Left, r.Bottom, -1, 0, false));
                f.Add(new Face(r.Right, r.Top, r.Right, r.Bottom, 1, 0, false));
            }
            // At least the four world edges are always added, and they are never skipped, so best
            // is always set after the loop.
            Face best = null; double bd = 1e18, bt = 0;
            foreach (Face p in f)
            {
                // Signed distance of the cursor from the face's line along its normal. A negative
                // value means the cursor is behind the face.
                double side = (ax - p.X1) * p.NX + (ay - p.Y1) * p.NY;
                // The 4 px tolerance keeps a face usable when the cursor sits just inside it.
                // World edges are never rejected by this test.
                if (!p.Edge && side < -4) continue;
                double vx = p.X2 - p.X1, vy = p.Y2 - p.Y1;
                double l2 = vx * vx + vy * vy;
                // t is the cursor's projection onto the segment, where 0 is the first end and 1 is
                // the second. A zero-length face from a degenerate rectangle gives t = 0 and
                // avoids a division by zero.
                double t = l2 > 0 ? ((ax - p.X1) * vx + (ay - p.Y1) * vy) / l2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double qx = p.X1 + t * vx, qy = p.Y1 + t * vy;
                // This is the squared distance to the nearest point of the segment, so the weight
                // below scales the real distance by about 0.77. Example: a world edge 100 px away
                // gives 10000, and a solid face 120 px away gives 14400 × 0.6 = 8640, so the solid
                // face wins.
                double d = (ax - qx) * (ax - qx) + (ay - qy) * (ay - qy);
                // Un bord du monde est virtuel : un mur visible derrière lui gagne.
                if (!p.Edge) d *= 0.6;
                if (d < bd) { bd = d; best = p; bt = t; }
            }
            // The new portal takes the face's normal. Its other fields, such as Half, keep the
            // values Portal starts with.
            var np = new Portal { NX = best.NX, NY = best.NY };
            double len = Math.Sqrt((best.X2 - best.X1) * (best.X2 - best.X1) + (best.Y2 - best.Y1) * (best.Y2 - best.Y1));
            if (best.Edge)
            {
                // off is the distance along the face from its first end, clamped to stay Half + 4
                // from both ends. Max is applied last, so on a face shorter than 2·Half + 8 the
                // lower bound wins. Example: bt = 0.5 on a face 1000 px long gives off = 500.
                double off = Math.Max(np.Half + 4, Math.Min(len - np.Half - 4, bt * len));
                // Chaque orifice se pose loin du frère sur le même bord : sinon le
                // trou s'ouvre sous le pied de l'autre et un projectile revient en entier.
                var o = portals[1 - i];
                // The spacing check runs only when the other portal exists and has the same
                // normal. The perpendicular test below then confirms that it lies on this same
                // line.
                if (o != null && o.NX == np.NX && o.NY == np.NY)
                {
                    // oa is the other portal's position along this face, measured from X1 in the
                    // same units as off.
                    double oa = (o.X - best.X1) * (best.X2 - best.X1) / len + (o.Y - best.Y1) * (best.Y2 - best.Y1) / len;
                    double odist = Math.Abs((o.X - best.X1) * np.NX + (o.Y - best.Y1) * np.NY);
                    // If both portals lie on the same line within 2 px and their centres are
                    // closer than two half-widths plus 4, the new one is moved.
                    if (odist < 2 && Math.Abs(oa - off) < np.Half * 2 + 4)
                    {
                        // The new portal is pushed past the other by 2·Half + 6, on the side where
                        // the cursor already was. If that lands outside the allowed range, it goes
                        // to the other side instead.
                        int dir = off >= oa ? 1 : -1;
                        off = oa + dir * (np.Half * 2 + 6);
                        if (off < np.Half + 4 || off > len - np.Half - 4) off = oa - dir * (np.Half * 2 + 6);
                    }
                }
                // Turns the distance off into a point by walking along the face's unit direction
                // from its first end.
                np.X = best.X1 + (best.X2 - best.X1) / len * off;
                np.Y = best.Y1 + (best.Y2 - best.Y1) / len * off;
            }
            else
            {
                // On a desktop-icon face, the portal always sits at the face's midpoint, wherever
                // the cursor projected.
                np.X = (best.X1 + best.X2) / 2;
                np.Y = (best.Y1 + best.Y2) / 2;
            }
            // Hands the placed portal and the gun tip to FinishPortal, together with the portal's
            // index.
            FinishPortal(i, np, GunTip());
        }

        void Explode(double cx, double cy, double R, Obj src)
        {
            // The source is marked dead first, so the counting and push loops below never treat it
            // as a victim.
            if (src != null) src.Dead = true;
            if (src == grabbed) grabbed = null;
            int caught = 0;
            // For the reward count, hits are tested against a square of half-side R. The push loop
            // below uses the true circle of radius R.
            foreach (Obj o in objs) if (!o.Dead && o != src && Math.Abs(o.X - cx) < R && Math.Abs(o.Y - cy) < R) caught++;
            // Ragdolls are tested only by their point at index 2 of X and Y.
            foreach (Ragdoll r in rags) if (Math.Abs(r.X[2] - cx) < R && Math.Abs(r.Y[2] - cy) < R) caught++;
            if (src != null && IsBoom(src)) Stat("tnt");
            BoomReward(cx, cy, caught);
            sfx.Play("boom");
            // Shake is only raised, never lowered here. Simulate lowers it by 45 per second, so 18
            // fades in 0.4 s.
            shake = Math.Max(shake, 18);
            parts.Add(new Part { Type = 2, X = cx, Y = cy, Life = .2, Max = .2, Size = R * .85 });
            for (int i = 0; i < 24; i++)
            {
                // Taking the square root of a uniform random value spreads the points evenly over
                // the disc's area instead of crowding them at the centre.
                double a = rnd.NextDouble() * Math.PI * 2, d = Math.Sqrt(rnd.NextDouble()) * R * .55;
                double life = .45 + rnd.NextDouble() * .3;
                parts.Add(new Part
                {
                    Type = 1,
                    X = cx + Math.Cos(a) * d, Y = cy + Math.Sin(a) * d,
                    VX = Math.Cos(a) * 40, VY = Math.Sin(a) * 40 - 30,
                    Delay = rnd.NextDouble() * 0.3,
                    Life = life, Max = life,
                    Size = 3 + rnd.NextDouble() * 3.5
                });
            }
            for (int i = 0; i < 28; i++)
            {
                int v = 80 + rnd.Next(100);
                double life = 1.0 + rnd.NextDouble() * 1.3;
                parts.Add(new Part
                {
                    Type = 0,
                    X = cx + (rnd.NextDouble() * 2 - 1) * R * .4, Y = cy + (rnd.NextDouble() * 2 - 1) * R * .3,
                    VX = (rnd.NextDouble() * 2 - 1) * 90, VY = -40 - rnd.NextDouble() * 170,
                    Drag = 1.2, Grav = -0.02,
                    Life = life, Max = life,
                    Delay = 0.1 + rnd.NextDouble() * .35,
                    Size = 6 + rnd.Next(11),
                    C = Color.FromArgb(220, v, v, v)
                });
            }
            Color[] hot = { Color.FromArgb(255, 240, 150), Color.FromArgb(255, 180, 50), Color.FromArgb(255, 110, 30), Color.White };
            for (int i = 0; i < 26; i++)
            {
                double a = rnd.NextDouble() * Math.PI * 2, sp = 300 + rnd.NextDouble() * 700;
                double life = .25 + rnd.NextDouble() * .4;
                parts.Add(new Part
                {
                    Type = 0, X = cx, Y = cy,
                    VX = Math.Cos(a) * sp, VY = Math.Sin(a) * sp - 200,
                    Grav = 0.45, Drag = 1.5,
                    Life = life, Max = life,
                    Size = 4 + rnd.Next(5), C = hot[rnd.Next(hot.Length)]
                });
            }
            parts.Add(new Part
            {
                Type = 5, X = cx, Y = cy, Life = .3, Max = .3, Size = R * 1.6,
                C = Color.FromArgb(255, 245, 220)
            });
            foreach (Obj o in objs)
            {
                if (o.Dead || o == src) continue;
                double dx = o.X - cx, dy = o.Y - cy, dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > R) continue;
                // The push falls off linearly, from k = 1 at the centre to 0 at the rim. Example:
                // with R = 200 and dist = 50, k = 0.75, so a non-player gains 1500 px/s away from
                // the centre plus 412 px/s upward.
                double k = 1.0 - dist / R;
                // A block in the inner 45% of the radius is destroyed and turned into debris
                // instead of being pushed.
                if (o.K == Kind.Block && dist < R * .45)
                {
                    o.Dead = true;
                    Debris(o.X, o.Y, Sprites.BlockColors);
                    continue;
                }
                // An explosive object is ignited with a random fuse of 0.35–0.95 s and is still
                // pushed. A meteor is only flagged to burst on its next Simulate pass.
                if (IsBoom(o)) Ignite(o, 0.35 + rnd.NextDouble() * 0.6);
                if (o.K == Kind.Meteor) { o.Boom = true; continue; }
                if (o.K == Kind.Player) o.Stun = Math.Max(o.Stun, 0.3 + k);
                double force = o.K == Kind.Player ? 1300 : 2000;
                // When the object sits within 1 px of the centre, there is no usable direction, so
                // it gets a random horizontal push and a straight upward one.
                double nx = dist > 1 ? dx / dist : rnd.NextDouble() * 2 - 1, ny = dist > 1 ? dy / dist : -1;
                o.VX += nx * force * k;
                o.VY += ny * force * k - 550 * k;
                // The object loses ground contact and is released from the grab, so the impulse is
                // not cancelled at once.
                o.Ground = false;
                if (o == grabbed) grabbed = null;
            }
            ExplodeRagdolls(cx, cy, R, 1900.0);
            ExplodeTiles(cx, cy, R, false);
        }

        void Debris(double x, double y, Color[] pal)
        {
            // Spawns 16 fragments coloured from the palette, thrown up and out under full gravity.
            for (int i = 0; i < 16; i++)
            {
                double life = .8 + rnd.NextDouble() * .9;
                parts.Add(new Part
                {
                    Type = 0, X = x + (rnd.NextDouble() * 2 - 1) * 20, Y = y + (rnd.NextDouble() * 2 - 1) * 20,
                    VX = (rnd.NextDouble() * 2 - 1) * 450, VY = -200 - rnd.NextDouble() * 550,
                    Grav = 1, Life = life, Max = life,
                    Size = 6 + rnd.Next(7), C = pal[rnd.Next(pal.Length)]
                });
            }
        }

        void Poof(double x, double y, int n)
        {
            // Spawns n small puffs drifting upward, each with a start delay of up to 0.08 s.
            for (int i = 0; i < n; i++)
            {
                double life = .35 + rnd.NextDouble() * .2;
                parts.Add(new Part
                {
                    Type = 1, X = x + (rnd.NextDouble() * 2 - 1) * 22, Y = y + (rnd.NextDouble() * 2 - 1) * 22,
                    VY = -30 - rnd.NextDouble() * 40, VX = (rnd.NextDouble() * 2 - 1) * 30,
                    Life = life, Max = life,
                    Size = 1.5 + rnd.NextDouble() * 1.5, Delay = rnd.NextDouble() * .08
                });
            }
        }

        void RefreshIcons()
        {
            // Before the window handle exists, icons cannot be read, so solids hold only the duel
            // goal bars.
            if (!IsHandleCreated)
            {
                // Les barres des buts du duel sont des solides, que les icônes soient relevées ou pas.
                solids = new List<Rectangle>();
                AddDuoSolids(solids);
                return;
            }
            // If the icon query throws, found keeps its previous rectangles and the rebuild below
            // uses them.
            try { icons.Refresh(); found = icons.Visible(Handle); } catch { }
            solids = new List<Rectangle>();
            foreach (Rectangle r in found)
            {
                var rr = r;
                // Icon rectangles arrive in screen coordinates and are shifted into the overlay's
                // space by the screen origin.
                rr.Offset(-scr.X, -scr.Y);
                // Only rectangles that overlap the area above the floor are kept. This filter uses
                // the floorY from before the update that follows.
                if (rr.Right > 0 && rr.Bottom > 0 && rr.Left < W && rr.Top < floorY) solids.Add(rr);
            }
            // The floor is the bottom of the primary screen's working area, expressed in overlay
            // coordinates.
            floorY = Screen.PrimaryScreen.WorkingArea.Bottom - scr.Top;
            // Les icônes sont ce qu'on voit sur le bureau : on n'y entre pas comme
            // dans le vide. Les barres des buts du duel, c'est du solide au sens vrai.
            AddDuoSolids(solids);
        }

        void Frame()
        {
            double now = sw.Elapsed.TotalSeconds;
            double dt = now - lastT; lastT = now;
            // A non-positive step does nothing. Steps above 50 ms are cut, so a stall never feeds
            // one huge step to the physics.
            if (dt <= 0) return;
            if (dt > 0.05) dt = 0.05;
            // realDt stays unscaled, for code that must ignore slow motion.
            realDt = dt;
            UpdateUi(dt);

            Point cp = Cursor.Position;
            mouse = new PointF(cp.X - scr.X, cp.Y - scr.Y);

            iconT -= dt;
            // The icon layout is re-read every 0.7 s, not every frame.
            if (iconT <= 0) { iconT = 0.7; RefreshIcons(); }
            topT -= dt;
            // NOSIZE | NOMOVE | NOACTIVATE
            if (topT <= 0) { topT = 2; NativeMethods.SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }

            saveT -= dt;
            // The game is saved every 30 s.
            if (saveT <= 0) { saveT = 30; SaveGame(false); }
            slowAuto -= dt; flashT -= dt * .9;
            // While the nuke timer runs, shake is held at least at 6 + 30·t/2.6. That is 36 when t
            // = 2.6, falling to 6 as t reaches 0.
            if (nukeShakeT > 0) { nukeShakeT -= dt; shake = Math.Max(shake, 6 + 30 * nukeShakeT / 2.6); }
            if (demo) { Demo(dt); if (IsDisposed) return; }   // la demo se ferme apres 10 s

            // sdt is the step after TimeScale is applied. Only the simulated time and Simulate see
            // it.
            double sdt = dt * TimeScale();
            time += sdt;
            Simulate(sdt);

            bool idle = !play && objs.Count == 0 && rags.Count == 0 && parts.Count == 0
                && drops.Count == 0 && ftexts.Count == 0 && bigT <= 0 && toastT <= 0 && shake <= 0 && flashT <= 0
                && iconSnow.Count == 0;
            // When nothing is moving or showing, only every fourth idle frame is drawn. frameSkip
            // advances only on idle frames.
            if (idle && (++frameSkip % 4) != 0) return;
            Render();
            Present();
        }

        /// <summary>
        /// Runs a scripted scene on a timer. Each step is guarded by demoStep so that it fires
        /// once.
        /// </summary>
        void Demo(double dt)
        {
            demoT += dt;
            if (demoStep == 0 && demoT > .5)
            {
                demoStep++;
                // One portal lies on the floor facing up, and the other on the left edge facing
                // right, so blocks dropped above the floor portal come out sideways.
                portals[0] = new Portal { X = W * .42, Y = floorY, NX = 0, NY = -1 };
                portals[1] = new Portal { X = 0, Y = H * .3, NX = 1, NY = 0 };
                Spawn(Kind.Block, W * .42, 150);
                Spawn(Kind.Block, W * .42 + 8, 60);
                for (int i = 0; i < 4; i++) Spawn(Kind.Tnt, W * .62 + i * 52, floorY - TS);
                Spawn(Kind.Tnt, W * .62 + 70, floorY - TS - TS - 20);
                // The extra spawns depend on how many icon solids exist: the first needs at least
                // one, the second at least six.
                if (solids.Count > 0) Spawn(Kind.Block, solids[0].X + solids[0].Width / 2.0, solids[0].Y - 80);
                if (solids.Count > 5) Spawn(Kind.Tnt, solids[5].X + solids[5].Width / 2.0, solids[5].Y - 80);
            }
            if (demoStep == 1 && demoT > 2.2)
            {
                demoStep++;
                // Only the first TNT found within five tiles of the floor is lit, with a 1.2 s
                // fuse.
                foreach (Obj o in objs) if (o.K == Kind.Tnt && o.Y > floorY - TS * 5) { Ignite(o, 1.2); break; }
            }
            if (demoT > 10) Close();
        }

        void Simulate(double dt)
        {
            // Sous-pas : à grande vitesse, un pas trop grand traverse les murs.
            double maxSpd = RagMaxSpeed();
            foreach (Obj o in objs)
            {
                // |VX| + |VY| is never below the real speed, so it is a safe upper bound for
                // choosing the substep count.
                maxSpd = Math.Max(maxSpd, Math.Abs(o.VX) + Math.Abs(o.VY));
                // Ice and conveyor flags are cleared before stepping and read by the friction code
                // after the steps.
                o.OnIce = false; o.Conv = 0;
            }
            // The substep count is chosen so that one substep moves at most about 14 px, bounded
            // to 3–16. Example: a bound of 3000 px/s over 0.016 s gives 48/14, rounded up to 4
            // substeps of 12 px each.
            int sub = Math.Max(3, Math.Min(16, (int)Math.Ceiling(maxSpd * dt / 14.0)));
            double h = dt / sub;
            DuoControl(dt);
            FanForces(dt);
            for (int s = 0; s < sub; s++)
            {
                // The loop runs by index and reads Count on each pass.
                for (int j = 0; j < objs.Count; j++)
                    if (!objs[j].Dead) Step(objs[j], h);
            }
            SimRagdolls(dt, sub);
            UpdateSword(realDt);

            for (int j = 0; j < objs.Count; j++)
            {
                Obj o = objs[j];
                if (o.Dead) continue;
                o.Anim += dt;
                o.HitT -= dt;
                if (o.Ground && o != grabbed && o.K != Kind.Player)
                {
                    // On a conveyor, VX closes in on the belt speed at a rate of 8 per second.
                    // Otherwise it is damped: 0.4 on ice, 1.2 for balls and 7 for everything else.
                    // Example: 7 × 0.016 gives VX × 0.888 per frame.
                    if (o.Conv != 0) o.VX += (o.Conv - o.VX) * Math.Min(1, dt * 8);
                    else o.VX *= Math.Max(0, 1 - (o.OnIce ? 0.4 : o.K == Kind.Ball ? 1.2 : 7.0) * dt);
                }
                if (o.Boom)
                {
                    // A flagged object bursts here and skips the rest of its update for this
                    // frame.
                    if (o.K == Kind.Meteor) MeteorBoom(o); else Detonate(o);
                    continue;
                }
                if (o.K == Kind.Hole) { HoleTick(o, dt); continue; }
                // The loop counter resets once the object has been on the ground for more than 0.8
                // s since its last teleport.
                if (o.Ground && time - o.LastTp > .8) o.Loops = 0;
                double spd = Math.Sqrt(o.VX * o.VX + o.VY * o.VY);
                // Maxed makes this speed reward fire once per object.
                if (!o.Maxed && spd > 8730) { o.Maxed = true; Stat("maxspeed"); Earn(10, o.X, o.Y - o.H); }
                // The trail chance is dt·60, which is about one puff per 1/60 s while the object
                // moves faster than 1300 px/s.
                if (spd > 1300 && rnd.NextDouble() < dt * 60.0)
                    parts.Add(new Part
                    {
                        Type = 0,
                        X = o.X + (rnd.NextDouble() * 2 - 1) * o.W * .4, Y = o.Y + (rnd.NextDouble() * 2 - 1) * o.H * .4,
                        Life = .25, Max = .25, Size = 8 + rnd.Next(8),
                        C = o.K == Kind.Tnt ? Color.FromArgb(200, 255, 170, 120) : Color.FromArgb(200, 210, 240, 255)
                    });
                CheckTarget(o);

                if (IsBoom(o) && o.Lit)
                {
                    o.Fuse -= dt;
                    if (o.K == Kind.Nuke) NukeTick(o, dt);
                    if (o.K == Kind.Rocket)
                    {
                        // Ignition : la fusée accélère vers le haut
                        o.VY -= 3700 * dt; o.Ground = false;
                        for (int i = 0; i < 2; i++)
                            AddBit(o.X + (rnd.NextDouble()*2-1)*4, o.Y + o.H/2,
                                (rnd.NextDouble()*2-1)*60, 200 + rnd.NextDouble()*220,
                                rnd.Next(2) == 0 ? Color.FromArgb(255, 210, 90) : Color.FromArgb(255, 110, 30),
                                6 + rnd.Next(6), 0, .3);
                    }
                    if (rnd.NextDouble() < dt * 30.0)
                    {
                        double life = .25 + rnd.NextDouble() * .25;
                        parts.Add(new Part
                        {
                            Type = 0, X = o.X + 6, Y = o.Y - o.H / 2 - 4,
                            VX = (rnd.NextDouble() * 2 - 1) * 120, VY = -80 - rnd.NextDouble() * 160,
                            Grav = .3, Life = life, Max = life,
                            Size = 3 + rnd.Next(3),
                            C = rnd.Next(2) == 0 ? Color.FromArgb(255, 230, 120) : Color.FromArgb(255, 150, 40)
                        });
                    }
                    if (o.Fuse <= 0) Detonate(o);
                }

                if (o.Y > H + 300 || o.Y < -2000)
                {
                    // Players and balls that leave the vertical bounds respawn at the top centre,
                    // standing still. Any other object is removed.
                    if (o.K == Kind.Player || o.K == Kind.Ball) { o.X = W / 2.0; o.Y = 100; o.VX = 0; o.VY = 0; }
                    else o.Dead = true;
                }
            }
            objs.RemoveAll(o => o.Dead);
            // grabbed is cleared when its object has just been removed, so it never points to a
            // removed object.
            if (grabbed != null && grabbed.Dead) grabbed = null;

            DuoUpdate(dt);
            UpdateWeather(dt);
            BuildUpdate();

            foreach (Part p in parts)
            {
                // Delayed particles neither age nor move until their delay runs out, and the
                // removal below keeps them.
                if (p.Delay > 0) { p.Delay -= dt; continue; }
                p.Life -= dt;
                p.VY += G * p.Grav * dt;
                // The drag factor is clamped at zero, so a large step stops the particle instead
                // of reversing it.
                if (p.Drag > 0) { double k = Math.Max(0, 1.0 - p.Drag * dt); p.VX *= k; p.VY *= k; }
                p.X += p.VX * dt; p.Y += p.VY * dt;
            }
            parts.RemoveAll(p => p.Delay <= 0 && p.Life <= 0);
            // Particles are appended, so removing from the front of the list drops the oldest ones
            // first.
            if (parts.Count > 3000) parts.RemoveRange(0, parts.Count - 3000);

            for (int i = 0; i < 2; i++)
            {
                Portal p = portals[i];
                if (p == null) continue;
                // Open rises by 6 per second, up to 1. TryPortal needs both portals at 0.5 or
                // more.
                p.Open = Math.Min(1.0, p.Open + dt * 6);
                if (rnd.NextDouble() < dt * 14.0)
                {
                    // Sparks are spread along the portal's tangent (-NY, NX), within 80% of its
                    // half-width, and fly out along the normal.
                    double a = (rnd.NextDouble() * 2 - 1) * p.Half * .8;
                    double life = .4 + rnd.NextDouble() * .4;
                    parts.Add(new Part
                    {
                        Type = 0,
                        X = p.X - p.NY * a, Y = p.Y + p.NX * a,
                        VX = p.NX * (30 + rnd.NextDouble() * 60), VY = p.NY * (30 + rnd.NextDouble() * 60),
                        Life = life, Max = life, Size = 3 + rnd.Next(3),
                        C = Light(PCol(i))
                    });
                }
            }

            if (challenge) targetT += dt;
            shake = Math.Max(0, shake - dt * 45);
            recoil = Math.Max(0, recoil - dt * 8);
            toastT -= dt;
            whooshT -= dt; hissT -= dt;
        }

        void Impact(Obj o, double speed)
        {
            // Explosive crates blow when hit faster than 2400 px/s, and meteors when faster than
            // 40 px/s. A held object never blows from an impact.
            if ((o.K == Kind.Tnt || o.K == Kind.Mega || o.K == Kind.Mini) && speed > 2400 && o != grabbed)
                o.Boom = true;
            if (o.K == Kind.Meteor && speed > 40 && o != grabbed) o.Boom = true;
        }

        /// <summary>
        /// This bounce factor is used only at the left and right screen edges.
        /// </summary>
        static double Bnc(Obj o) { return o.K == Kind.Ball ? 0.8 : 0.25; }

        void Step(Obj o, double h)
        {
            if (o == grabbed)
            {
                // A held object is pulled toward the cursor at 16 times its offset per second,
                // with no gravity. Example: 50 px away gives 800 px/s.
                o.VX = (mouse.X - o.X) * 16;
                o.VY = (mouse.Y - o.Y) * 16;
            }
            else
            {
                if (o.K == Kind.Hole) { o.VX = 0; o.VY = 0; return; }
                // Meteor gravity scales with the wave: 0.18 at wave 0, rising by 0.02 per wave and
                // capping at 0.34 from wave 8.
                o.VY += G * h * (o.K == Kind.Meteor ? (0.18 + 0.02 * Math.Min(8, wave)) : 1.0);
            }
            double sp = Math.Sqrt(o.VX * o.VX + o.VY * o.VY);
            // Speed is capped at MAXV without changing direction.
            if (sp > MAXV) { o.VX *= MAXV / sp; o.VY *= MAXV / sp; }

            o.Ground = false;
            // X is moved and resolved before Y, so the sign of each axis's own step tells which
            // side was hit. A teleport after either axis ends the substep.
            double dx = o.VX * h;
            o.X += dx;
            if (TryPortal(o)) return;
            ResolveX(o, dx);
            double dy = o.VY * h;
            o.Y += dy;
            if (TryPortal(o)) return;
            ResolveY(o, dy);
        }

        bool Overlap(Obj o, double l, double t, double r, double b)
        {
            // The 0.01 margin makes boxes that only touch, such as an object resting on a floor,
            // count as not overlapping.
            return o.X + o.W / 2 > l + .01 && o.X - o.W / 2 < r - .01
                && o.Y + o.H / 2 > t + .01 && o.Y - o.H / 2 < b - .01;
        }

        void ResolveX(Obj o, double dx)
        {
            double hw = o.W / 2;
            // At the side screen edges, the object bounces only if it is moving into the edge.
            if (o.X - hw < 0) { o.X = hw; if (o.VX < 0) { Impact(o, -o.VX); o.VX = -o.VX * Bnc(o); } }
            if (o.X + hw > W) { o.X = W - hw; if (o.VX > 0) { Impact(o, o.VX); o.VX = -o.VX * Bnc(o); } }
            // With no horizontal motion, there is no side to push out toward, so solids and
            // objects are skipped.
            if (dx == 0) return;
            foreach (Rectangle r in solids)
            {
                if (!Overlap(o, r.Left, r.Top, r.Right, r.Bottom)) continue;
                // The object is pushed out on the side it came from, so overlaps are resolved
                // against the direction of motion.
                o.X = dx > 0 ? r.Left - hw : r.Right + hw;
                Impact(o, Math.Abs(o.VX));
                o.VX = -o.VX * (o.K == Kind.Ball ? .75 : .2);
            }
            TileResolveX(o, dx);
            foreach (Obj q in objs)
            {
                if (q == o || q.Dead) continue;
                if (!Overlap(o, q.X - q.W / 2, q.Y - q.H / 2, q.X + q.W / 2, q.Y + q.H / 2)) continue;
                if (o.K == Kind.Hole || q.K == Kind.Hole) continue;
                if (o.K == Kind.Meteor || q.K == Kind.Meteor) MeteorContact(o, q);
                o.X = dx > 0 ? q.X - q.W / 2 - hw : q.X + q.W / 2 + hw;
                // Colliding objects share their mean VX, a fully inelastic exchange. A held object
                // keeps its own velocity.
                double m = (o.VX + q.VX) * .5;
                if (q != grabbed) q.VX = m;
                o.VX = m;
            }
        }

        void ResolveY(Obj o, double dy)
        {
            double hh = o.H / 2;
            // The floor is checked on every step, even when dy is zero, so resting objects keep
            // landing.
            if (o.Y + hh > floorY) { o.Y = floorY - hh; Land(o); }
            if (o.Y - hh < 0) { o.Y = hh; if (o.VY < 0) { Impact(o, -o.VY); o.VY = o.K == Kind.Ball ? -o.VY * .7 : 0; } }
            if (dy == 0) return;
            foreach (Rectangle r in solids)
            {
                if (!Overlap(o, r.Left, r.Top, r.Right, r.Bottom)) continue;
                if (dy > 0) { o.Y = r.Top - hh; Land(o); }
                else { o.Y = r.Bottom + hh; if (o.VY < 0) { Impact(o, -o.VY); o.VY = o.K == Kind.Ball ? -o.VY * .7 : 0; } }
            }
            TileResolveY(o, dy);
            foreach (Obj q in objs)
            {
                if (q == o || q.Dead) continue;
                if (o.K == Kind.Hole || q.K == Kind.Hole) continue;
                if (!Overlap(o, q.X - q.W / 2, q.Y - q.H / 2, q.X + q.W / 2, q.Y + q.H / 2)) continue;
                if (o.K == Kind.Meteor || q.K == Kind.Meteor) MeteorContact(o, q);
                // Landing on another object counts as ground. Hitting one from below only stops
                // upward motion and calls no Impact.
                if (dy > 0) { o.Y = q.Y - q.H / 2 - hh; Land(o); }
                else { o.Y = q.Y + q.H / 2 + hh; if (o.VY < 0) o.VY = 0; }
            }
        }

        void Land(Obj o)
        {
            // Impact gets the signed VY, so an upward-moving body caught by the floor check can
            // never explode from it.
            Impact(o, o.VY);
            if (o.K == Kind.Ball)
            {
                // A ball bounces back at 72% above 140 px/s. Other bodies bounce at 18% above 500
                // px/s, so 1000 px/s becomes -180. Slower falls stop.
                if (o.VY > 140) o.VY = -o.VY * .72; else if (o.VY > 0) o.VY = 0;
            }
            else if (o.VY > 500) o.VY = -o.VY * .18;
            else if (o.VY > 0) o.VY = 0;
            o.Ground = true;
        }

        bool TryPortal(Obj o)
        {
            Portal a = portals[0], b = portals[1];
            // Teleporting needs both portals to exist and be at least half open.
            if (a == null || b == null || a.Open < .5 || b.Open < .5) return false;
            for (int i = 0; i < 2; i++)
            {
                Portal p = portals[i], exit = portals[1 - i];
                // Each portal has a local frame: the normal points out of the surface, and the
                // tangent is the normal turned 90 degrees.
                double nx = p.NX, ny = p.NY, tx = -ny, ty = nx;
                double rx = o.X - p.X, ry = o.Y - p.Y;
                double along = rx * nx + ry * ny, across = rx * tx + ry * ty;
                // hw is the object's half-size along the portal normal, and hh its half-size
                // across it. Width and height swap for floor and ceiling portals.
                double hw = (nx != 0 ? o.W : o.H) / 2, hh = (nx != 0 ? o.H : o.W) / 2;
                double into = o.VX * nx + o.VY * ny;
                // Only motion into the surface, faster than 1 px/s, can enter.
                if (into >= -1) continue;
                // The centre must lie within the opening, which is narrowed by 35% of the object's
                // half-size and widened by 6 px.
                if (Math.Abs(across) >= p.Half - hh * .35 + 6) continue;
                // The object's front must have reached the portal plane, and the centre may be up
                // to 40 px past it.
                if (along >= hw || along <= -hw - 40) continue;

                // The exit speed is 5% above the entry speed and never below 150. Example:
                // entering at 1000 exits at 1050, and entering at 50 exits at 150.
                double speed = Math.Max(-into * 1.05, 150);
                double slip = o.VX * tx + o.VY * ty;
                double ex = exit.NX, ey = exit.NY, etx = -ey, ety = ex;
                double ehw = (ex != 0 ? o.W : o.H) / 2, ehh = (ex != 0 ? o.H : o.W) / 2;
                double maxA = Math.Max(0, exit.Half - ehh);
                // The sideways offset is mirrored and clamped so the whole object fits inside the
                // exit opening.
                double arr = Math.Max(-maxA, Math.Min(maxA, -across));
                // The object is placed 3 px clear of the exit plane, so the next step does not
                // take it straight back in.
                o.X = exit.X + ex * (ehw + 3) + etx * arr;
                o.Y = exit.Y + ey * (ehw + 3) + ety * arr;
                o.VX = ex * speed - etx * slip;
                o.VY = ey * speed - ety * slip;
                if (o == grabbed) grabbed = null;
                o.Loops++; o.LastTp = time;
                Stat("loops");
                // A coin is paid on every fifth loop, up to loop 60, which is at most 12 payouts
                // until Loops resets.
                if (o.Loops % 5 == 0 && o.Loops <= 60) Earn(1, o.X, o.Y);
                PortalBurst(p, i); PortalBurst(exit, 1 - i);
                // The whoosh sound plays at most once every 0.12 s.
                if (whooshT <= 0) { sfx.Play("whoosh"); whooshT = .12; }
                // Returning true tells Step to skip the remaining axis for this substep.
                return true;
            }
            return false;
        }

        void PortalBurst(Portal p, int i)
        {
            // Sprays six sparks spread along 70% of the opening, shooting out along the normal at
            // 80–280 px/s in the portal's colour.
            for (int j = 0; j < 6; j++)
            {
                double a = (rnd.NextDouble() * 2 - 1) * p.Half * .7;
                double life = .3 + rnd.NextDouble() * .3;
                parts.Add(new Part
                {
                    Type = 0, X = p.X - p.NY * a, Y = p.Y + p.NX * a,
                    VX = p.NX * (80 + rnd.NextDouble() * 200), VY = p.NY * (80 + rnd.NextDouble() * 200),
                    Life = life, Max = life, Size = 4 + rnd.Next(4),
                    C = PCol(i)
                });
            }
        }
    }
}

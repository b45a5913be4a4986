/*
 * Simulates and draws the weather: rain and snow particles fall until they hit the floor, a solid
 * rectangle or a nonzero grid tile, snow piles up and melts, and in storms lightning strikes that
 * can ignite explosives or throw players and ragdolls. It also holds the reward bookkeeping: coins
 * and XP with level-ups that grant items, achievements checked against profile stats, a daily
 * bonus with a streak, and three daily quests drawn from a date-seeded generator. UpdateWeather
 * and Lightning write the shared weather state (drops, floorSnow, iconSnow, bolt, boltT,
 * boltFlash), and the three draw methods only read it. Stat, Earn, AddXP, LevelUp and CheckAch
 * chain together, so any stat or coin gain can cascade into level or achievement payouts. SelfTest
 * points the save paths at temp files before it touches anything, then changes the shared world
 * section by section, so each section starts from whatever the earlier ones left behind.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace PortailBureau
{
    partial class Overlay : Form
    {
        // ---------------- FX MÉTÉO ----------------
        // la pluie tombe à plat jusqu'au sol, la neige s'accumule sur le sol et sur les
        // petites icônes, et l'orage lance des éclairs qui peuvent allumer les bombes
        void UpdateWeather(double dt)
        {
            // floorSnow keeps one column per 8 px of width plus one (W=1920 gives 241). It is
            // reallocated, losing its snow, whenever W changes, so the X/8 indexes below stay in
            // range.
            if (floorSnow.Length != W / 8 + 1)
                floorSnow = new float[W / 8 + 1];
            // Both timers only count down here. Lightning resets them, and the draw methods show
            // the bolt and the flash while they are positive.
            boltT -= dt;
            boltFlash -= dt;

            if (weather == 1 || weather == 3)
            {
                // Spawn count is rate times dt plus a random fraction, truncated, so fractional
                // rates average out. In a storm at dt=1/64 this gives 8.125+r, which is 8 drops
                // most frames and 9 one frame in eight.
                int n = (int)(dt * (weather == 3 ? 520 : 300) + rnd.NextDouble());
                // 1600 is a shared cap on rain and snow together. Once it is reached, no new drops
                // spawn until some die.
                for (int i = 0; i < n && drops.Count < 1600; i++)
                {
                    Drop d = new Drop();
                    d.Type = 0;
                    // Rain spawns across W+200 because its VX is negative. Drops starting right of
                    // the screen drift into view, and the kill bounds below allow up to W+250.
                    d.X = rnd.NextDouble() * (W + 200);
                    d.Y = -10;
                    d.VX = weather == 3 ? -220 : -70;
                    d.VY = 1100 + rnd.NextDouble() * 350;
                    drops.Add(d);
                }
            }
            else if (weather == 2)
            {
                // Snow spawns at about 150 flakes per second across the visible width only,
                // because flakes have no steady drift.
                int n = (int)(dt * 150 + rnd.NextDouble());
                for (int i = 0; i < n && drops.Count < 1600; i++)
                {
                    Drop d = new Drop();
                    d.Type = 1;
                    d.X = rnd.NextDouble() * W;
                    d.Y = -8;
                    d.VX = 0;
                    d.VY = 120 + rnd.NextDouble() * 110;
                    // Size is 2 to 5 px. It is also a phase term in the sway formula, so flakes of
                    // different sizes do not sway in step.
                    d.Size = 2 + rnd.Next(4);
                    drops.Add(d);
                }
            }

            foreach (Drop d in drops)
            {
                // prevY is the position before this step. The rectangle test below uses it to
                // detect a drop crossing a surface.
                double prevY = d.Y;
                if (d.Type == 1)
                    d.VX = Math.Sin(time * 1.3 + d.Size * 7 + d.X * 0.01) * 40;
                d.X += d.VX * dt;
                d.Y += d.VY * dt;

                bool hit = false;
                // The floor is checked first. A drop at or below floorY dies without testing
                // rectangles or tiles.
                if (d.Y >= floorY)
                {
                    hit = true;
                    if (d.Type == 1)
                    {
                        // A landing flake adds 1.2 to its own 8 px column and 0.5 to each
                        // neighbour, each capped at 16. Landing at X=100 raises columns 11, 12 and
                        // 13 by 0.5, 1.2 and 0.5. The bounds check drops neighbours past either
                        // end.
                        int col = (int)(d.X / 8);
                        for (int c = col - 1; c <= col + 1; c++)
                        {
                            if (c >= 0 && c < floorSnow.Length)
                                floorSnow[c] = Math.Min(16f, floorSnow[c] + (c == col ? 1.2f : 0.5f));
                        }
                    }
                }
                else
                {
                    // The effective top of each rectangle is raised by its snow, so flakes settle
                    // on the pile. A hit needs the drop inside the rectangle's X span, now at or
                    // below that top, and previously above top+4. The last condition catches a
                    // fast raindrop that moves about 22 px per step and crosses the surface in one
                    // step.
                    foreach (Rectangle r in solids)
                    {
                        float top = r.Top;
                        float snow;
                        if (iconSnow.TryGetValue(r, out snow))
                            top -= snow;
                        if (d.X >= r.Left && d.X <= r.Right && d.Y >= top && prevY < top + 4f)
                        {
                            hit = true;
                            if (d.Type == 1)
                                iconSnow[r] = Math.Min(14f, snow + 1f);
                            break;
                        }
                    }
                    // Only drops that hit no rectangle test the tile grid, converting pixels to
                    // tile coordinates through TS. Any nonzero tile stops them.
                    if (!hit && TileAt((int)(d.X / TS), (int)(d.Y / TS)) != 0)
                        hit = true;
                }

                if (hit)
                {
                    d.Dead = true;
                    // About a quarter of landing raindrops throw up a splash bit, with horizontal
                    // speed ±80 and upward speed 80 to 160. Snowflakes never splash.
                    if (d.Type == 0 && rnd.NextDouble() < 0.25)
                        AddBit(d.X, d.Y - 2, (rnd.NextDouble() * 2 - 1) * 80, -80 - rnd.NextDouble() * 80,
                               Color.FromArgb(170, 190, 215, 255), 2, 0.6, 0.25);
                }
                // Drops die only on the sides. They always reach floorY eventually, so no bottom
                // bound is needed.
                if (d.X < -50 || d.X > W + 250)
                    d.Dead = true;
            }
            // Dead drops are removed after the loop, because removing them inside the foreach
            // would break enumeration.
            drops.RemoveAll(x => x.Dead);

            // la neige fond quand il ne neige plus
            if (weather != 2)
            {
                // Melting takes 3 units per second, so a full 16 px column is gone in about 5.3 s.
                for (int c = 0; c < floorSnow.Length; c++)
                    floorSnow[c] = Math.Max(0f, floorSnow[c] - (float)dt * 3f);
                // The keys are copied first, because iconSnow is changed while it is being walked.
                List<Rectangle> keys = new List<Rectangle>(iconSnow.Keys);
                foreach (Rectangle r in keys)
                {
                    float left = iconSnow[r] - (float)dt * 3f;
                    if (left <= 0f) iconSnow.Remove(r);
                    else iconSnow[r] = left;
                }
            }

            // Strikes happen only in storms, 2.5 to 7.5 s apart. lightningT keeps its leftover
            // value while the weather is something else.
            if (weather == 3)
            {
                lightningT -= dt;
                if (lightningT <= 0)
                {
                    Lightning();
                    lightningT = 2.5 + rnd.NextDouble() * 5;
                }
            }
        }

        /// <summary>
        /// Picks a strike point, builds the jagged bolt polyline, starts the display timers, sound,
        /// shake and sparks, then applies effects to whatever was hit. With no target chosen, the
        /// bolt hits the floor at a random X.
        /// </summary>
        void Lightning()
        {
            double tx = rnd.NextDouble() * W;
            double ty = floorY;
            Obj target = null;
            Ragdoll rag = null;

            List<Obj> bombs = new List<Obj>();
            foreach (Obj o in objs)
                if (IsBoom(o) && !o.Lit) bombs.Add(o);

            // One random number is checked against rising thresholds. When every group exists,
            // that gives bombs 55%, ragdolls 25%, players 10%, rectangles 5% and open floor 5%. An
            // empty group passes its share down: with no bombs, ragdolls take 80%.
            double pick = rnd.NextDouble();
            if (bombs.Count > 0 && pick < 0.55)
            {
                target = bombs[rnd.Next(bombs.Count)];
                tx = target.X;
                // Aims H/2 above the object's Y, not at Y itself.
                ty = target.Y - target.H / 2d;
            }
            else if (rags.Count > 0 && pick < 0.8)
            {
                rag = rags[rnd.Next(rags.Count)];
                tx = rag.X[0];
                ty = rag.Y[0];
            }
            else if (duo != 0 && pick < 0.9)
            {
                // pl holds two players, and a null entry leaves target null with the random floor
                // point still in place.
                target = pl[rnd.Next(2)];
                if (target != null)
                {
                    tx = target.X;
                    ty = target.Y - target.H / 2d;
                }
            }
            else if (solids.Count > 0 && pick < 0.95)
            {
                Rectangle r = solids[rnd.Next(solids.Count)];
                tx = r.Left + r.Width / 2d;
                ty = r.Top;
            }

            bolt.Clear();
            // The bolt starts at the top of the screen, up to 200 px to either side of the target.
            double sx = tx + (rnd.NextDouble() * 2 - 1) * 200;
            double sy = 0;
            bolt.Add(new PointF((float)sx, 0f));
            int segs = 12;
            for (int i = 1; i <= segs; i++)
            {
                double t = (double)i / segs;
                // The 12 segments are interpolated straight toward the target, with ±45 px of
                // jitter on every point except the last. The bolt therefore ends exactly at the
                // impact point.
                double px = sx + (tx - sx) * t + (i < segs ? (rnd.NextDouble() * 2 - 1) * 45 : 0);
                double py = sy + (ty - sy) * t;
                bolt.Add(new PointF((float)px, (float)py));
            }
            // 0.28 and 0.12 also act as divisors in the alpha fades of DrawWeather and
            // DrawWeatherFront, so these values must change together with those.
            boltT = 0.28;
            boltFlash = 0.12;
            sfx.Play("thunder");
            // Shake is only raised here, never lowered, so a stronger shake already running is
            // kept.
            shake = Math.Max(shake, 6);

            Color[] sparks = { Color.White, Color.FromArgb(190, 220, 255), Color.FromArgb(255, 240, 150) };
            for (int i = 0; i < 18; i++)
            {
                double ang = rnd.NextDouble() * Math.PI * 2;
                double sp = 200 + rnd.NextDouble() * 500;
                // 18 sparks fly out at 200 to 700 px/s in random directions, with an extra 200
                // upward.
                AddBit(tx, ty, Math.Cos(ang) * sp, Math.Sin(ang) * sp - 200, sparks[rnd.Next(3)], 3 + rnd.Next(3), 0.5, 0.4);
            }

            if (target != null)
            {
                if (IsBoom(target))
                    Ignite(target, target.K == Kind.Nuke ? 3 : 0.25);
                if (target.K == Kind.Player)
                {
                    // Negative VY is upward, as falling drops show, so a struck player is stunned
                    // and thrown up.
                    target.Stun = 1.2;
                    target.VY = -700;
                }
            }
            if (rag != null)
            {
                rag.Dizzy = 2.5;
                rag.Calm = 0;
                // All 11 points get an upward kick of 700 to 1000 and a sideways kick of ±400,
                // added to their current velocities.
                for (int i = 0; i < 11; i++)
                {
                    rag.VY[i] -= 700 + rnd.NextDouble() * 300;
                    rag.VX[i] += (rnd.NextDouble() * 2 - 1) * 400;
                }
            }
        }

        // ---------------- AUTO-TEST ----------------
        void Run(double secs)
        {
            // Fixed steps of 1/64 s, with the count truncated: Run(1.5) is 96 steps and
            // Run(1/64.0) is exactly one. time and realDt advance together with each Simulate
            // call.
            double step = 1 / 64.0;
            for (int i = 0; i < (int)(secs * 64); i++)
            {
                time += step;
                realDt = step;
                Simulate(step);
            }
        }

        /// <summary>
        /// Runs scripted scenarios and returns a multi-line report of measured values. Nothing is
        /// asserted; the numbers are only printed.
        /// </summary>
        public string SelfTest()
        {
            StringBuilder sb = new StringBuilder();
            // Saving goes to temp files so the test does not overwrite the real save or profile.
            savePath = Path.Combine(Path.GetTempPath(), "portail_test_save.txt");
            profPath = Path.Combine(Path.GetTempPath(), "portail_test_profil.txt");
            // Sound is muted and the tray icon hidden for the whole test, and nothing here
            // restores them.
            sfx.Muted = true;
            tray.Visible = false;
            tool = 0;
            objs.Clear();
            rags.Clear();
            parts.Clear();
            portals[0] = null;
            portals[1] = null;
            duo = 0;
            solids.Clear();
            EnsureGrid();
            EnsureSL();
            // row is the bottom grid row. Tile ids written at row * TS sit on the grid's lowest
            // row.
            int row = GH - 1;

            // trampoline
            grid[5, row] = 6;
            // The block is dropped from 300 px above the floor. After a 0.5 s settle, the highest
            // point reached (smallest Y) is sampled over one second, one step at a time.
            Obj bouncer = NewObj(Kind.Block, 220, floorY - 300);
            double top = 1e9;
            Run(0.5);
            for (int i = 0; i < 64; i++)
            {
                Run(1 / 64.0);
                top = Math.Min(top, bouncer.Y);
            }
            sb.AppendLine("trampoline: hauteur du rebond=" + (int)(row * TS - top) + " px");

            // tapis roulant
            for (int x = 12; x <= 22; x++)
                grid[x, row] = 7;
            // The crate starts on the conveyor columns 12 to 22. The report gives its X shift over
            // 1.5 s.
            Obj crate = NewObj(Kind.Block, 504, row * TS - 30);
            double startX = crate.X;
            Run(1.5);
            sb.AppendLine("tapis roulant: deplacement=" + (int)(crate.X - startX) + " px");

            // explosion sur les matériaux
            grid[30, 10] = 3;
            grid[31, 10] = 2;
            grid[32, 10] = 1;
            // Glass, wood and stone sit side by side at row 10. The report prints each cell
            // afterwards, and 0 means the tile broke.
            Explode(1260, 420, 190, null);
            sb.AppendLine("explosion: verre=" + grid[30, 10] + " bois=" + grid[31, 10] + " pierre=" + grid[32, 10] + " (0 = casse)");

            // bonhomme sur trampoline
            grid[40, row] = 6;
            curMat = 0;
            mouse = new PointF(1620f, floorY - 250);
            // curMat and mouse are set first, as in RenderShot. rags was cleared at the start, so
            // rags[0] is this new ragdoll.
            SpawnRagdoll();
            Ragdoll rag = rags[0];
            double pelvis = 1e9;
            Run(0.4);
            for (int i = 0; i < 80; i++)
            {
                Run(1 / 64.0);
                // Y[2] is reported as the pelvis, and points 8 and 10 as the feet.
                pelvis = Math.Min(pelvis, rag.Y[2]);
            }
            sb.AppendLine("bonhomme trampoline: hauteur bassin=" + (int)(row * TS - pelvis) + " px  (pieds x=" + (int)rag.X[8] + "," + (int)rag.X[10]
                + " y=" + (int)rag.Y[8] + " tuile x=" + 40 * TS + " floorY=" + floorY + " GH=" + GH + ")");

            // ventilateur
            grid[45, row] = 9;
            // The block starts on top of the fan tile. The lift is measured from that starting Y.
            Obj lifted = NewObj(Kind.Block, 1820, row * TS - 30);
            Run(0.8);
            sb.AppendLine("ventilateur: bloc souleve de " + (int)(row * TS - 30 - lifted.Y) + " px");

            // sauvegarde puis rechargement
            int blocksBefore = 0;
            // Counts nonzero cells, objects and ragdolls before saving, wipes them all, loads, and
            // counts again to check the save round trip.
            foreach (byte cell in grid)
                if (cell != 0) blocksBefore++;
            int objsBefore = objs.Count;
            int ragsBefore = rags.Count;
            SaveGame(false);
            objs.Clear();
            rags.Clear();
            Array.Clear(grid, 0, grid.Length);
            LoadGame();
            int blocksAfter = 0;
            foreach (byte cell in grid)
                if (cell != 0) blocksAfter++;
            sb.AppendLine("sauvegarde: blocs " + blocksBefore + "->" + blocksAfter + "  objets " + objsBefore + "->" + objs.Count
                + "  bonhommes " + ragsBefore + "->" + rags.Count);

            // duel
            Array.Clear(grid, 0, grid.Length);
            objs.Clear();
            rags.Clear();
            duo = 1;
            StartDuo();
            // The ball is sent left at 1600 px/s from x=260. One second later the goal score is
            // read.
            ball.X = 260;
            ball.Y = floorY - 60;
            ball.VX = -1600;
            ball.VY = 0;
            Run(1);
            sb.AppendLine("duel: score apres tir vers le but gauche = " + goals[0] + "-" + goals[1]);
            Run(2);
            Obj p1 = pl[0];
            // The ball sits 40 px in front of player 1 facing right, with HitT and Stun zeroed, so
            // the reported speed comes from this single Attack(0).
            ball.X = p1.X + 40;
            ball.Y = p1.Y;
            ball.VX = 0;
            ball.VY = 0;
            p1.Facing = 1;
            p1.HitT = 0;
            p1.Stun = 0;
            Attack(0);
            sb.AppendLine("duel: vitesse balle apres coup d'epee=" + (int)Math.Sqrt(ball.VX * ball.VX + ball.VY * ball.VY));
            // Player 2 is moved into the same spot and hit the same way. The report says whether
            // it ended up stunned.
            pl[1].X = p1.X + 40;
            pl[1].Y = p1.Y;
            p1.HitT = 0;
            Attack(0);
            sb.AppendLine("duel: J2 assomme=" + (pl[1].Stun > 0));
            // The portal's normal is printed only when PlayerPortal placed one.
            PlayerPortal(0);
            sb.AppendLine("duel: portail J1 pose=" + (portals[0] != null)
                + (portals[0] != null ? " normale=" + portals[0].NX + "," + portals[0].NY : ""));

            // coop
            duo = 2;
            StartDuo();
            Run(4);
            // After 4 s of coop, the flying meteors are counted, and the last one found is moved
            // in front of player 1 to be hit.
            int meteors = 0;
            Obj meteor = null;
            foreach (Obj o in objs)
            {
                if (o.K == Kind.Meteor)
                {
                    meteors++;
                    meteor = o;
                }
            }
            sb.AppendLine("coop: vague=" + wave + " meteores en vol=" + meteors);
            if (meteor != null)
            {
                Obj hitter = pl[0];
                meteor.X = hitter.X + 40;
                meteor.Y = hitter.Y;
                meteor.VX = 0;
                meteor.VY = 0;
                hitter.HitT = 0;
                hitter.Stun = 0;
                hitter.Facing = 1;
                Attack(0);
                sb.AppendLine("coop: meteore renvoye=" + !meteor.Danger + " score=" + coopScore);
            }
            // 25 more seconds of coop, after which the wave, base health out of 10 and score are
            // reported.
            Run(25);
            sb.AppendLine("coop apres 25 s: vague=" + wave + " coeur=" + baseHP + "/10 score=" + coopScore);

            // nuke
            duo = 0;
            StartDuo();
            objs.Clear();
            Obj nuke = NewObj(Kind.Nuke, W / 2d, floorY - TS);
            // Six blocks are spaced 120 px apart, from W/2-300 to W/2+300. A TNT at x=100 shows
            // whether the blast reaches that far. Sampling at 2.8 s and 3.3 s brackets the
            // detonation.
            for (int i = 0; i < 6; i++)
                NewObj(Kind.Block, W / 2d - 300 + i * 120, floorY - 30);
            Obj farTnt = NewObj(Kind.Tnt, 100, floorY - 30);
            Ignite(nuke, 0);
            Run(2.8);
            bool stillThere = !nuke.Dead;
            Run(0.5);
            sb.AppendLine("nuke: encore la a 2.8s=" + stillThere + "  explosee=" + nuke.Dead + "  flash=" + (flashT > 0)
                + "  ralenti auto=" + (slowAuto > 0) + "  blocs restants=" + objs.FindAll(o => o.K == Kind.Block).Count
                + "  TNT lointaine allumee=" + farTnt.Lit);

            // neige
            weather = 2;
            Run(8);
            float maxSnow = 0f;
            // Reports the deepest floor column after 8 s of snowfall.
            foreach (float s in floorSnow)
                maxSnow = Math.Max(maxSnow, s);
            sb.AppendLine("neige: epaisseur max au sol=" + maxSnow.ToString("0.0") + " flocons=" + drops.Count);

            // orage
            weather = 3;
            Obj tnt = NewObj(Kind.Tnt, 600, floorY - 30);
            // Lightning is called directly, but its target is random, so whether this TNT gets lit
            // can differ from run to run.
            Lightning();
            sb.AppendLine("orage: eclair=" + (bolt.Count > 1) + " TNT allumee par la foudre=" + tnt.Lit);

            // pluie
            weather = 1;
            Run(1.5);
            // The count can include flakes still falling from the snow section.
            sb.AppendLine("pluie: gouttes=" + drops.Count);

            // RenderShot clears the world, so after SelfTest the state is the last rendered scene,
            // not the test scene.
            RenderShot("portail_render_duel.png", 1, false);
            RenderShot("portail_render_bac.png", 0, true);
            return sb.ToString();
        }

        /// <summary>
        /// Resets effects and world state, builds a fixed duel or sandbox scene, renders it
        /// offscreen, draws it over a sky colour and dark floor band, and saves it under name in
        /// the temp folder.
        /// </summary>
        void RenderShot(string name, int duoMode, bool sandbox)
        {
            objs.Clear();
            rags.Clear();
            parts.Clear();
            drops.Clear();
            flashT = 0;
            nukeShakeT = 0;
            shake = 0;
            slowAuto = 0;
            slowKey = false;
            Array.Clear(grid, 0, grid.Length);
            duo = duoMode;
            StartDuo();
            duoMsgT = 0;
            duoTime = 0;
            play = true;
            toastT = 0;

            if (sandbox)
            {
                int row = GH - 1;
                // Tile ids 1 to 10 go in every second column, from 10 to 28, so each appears once.
                for (int m = 1; m <= 10; m++)
                    grid[8 + m * 2, row] = (byte)m;
                for (int x = 6; x < 16; x++)
                    grid[x, 15] = 1;
                grid[10, 14] = 2;
                grid[11, 14] = 3;
                grid[12, 14] = 4;
                NewObj(Kind.Nuke, 700, 560);
                NewObj(Kind.Tnt, 800, 570);
                // This nuke is already lit with Fuse 2.4, so the frame shows its burning state.
                Obj lit = NewObj(Kind.Nuke, 1500, floorY - TS);
                lit.Lit = true;
                lit.Fuse = 2.4;
                curMat = 4;
                mouse = new PointF(1100f, 500f);
                SpawnRagdoll();
                tool = 2;
                curTile = 6;
                mouse = new PointF(1000f, 300f);
                weather = 2;
                // No simulation runs before the shot, so snow depth follows a sine from 3 to 9,
                // above the 0.6 draw threshold. 120 flakes are scattered over the sky by hand.
                for (int c = 0; c < floorSnow.Length; c++)
                    floorSnow[c] = 6f + (float)Math.Sin(c * 0.3) * 3f;
                for (int i = 0; i < 120; i++)
                {
                    Drop d = new Drop();
                    d.Type = 1;
                    d.X = rnd.NextDouble() * W;
                    d.Y = rnd.NextDouble() * floorY;
                    d.Size = 2 + rnd.Next(4);
                    drops.Add(d);
                }
            }
            else
            {
                tool = 0;
                weather = 0;
                // Clears any snow left from the test or the sandbox shot.
                floorSnow = new float[W / 8 + 1];
                ball.X = W / 2d;
                ball.Y = floorY - 200;
                ball.Fire = true;
                ball.Fuse = 1;
                pl[0].SwingT = 0.1;
                pl[1].Stun = 1;
                pl[0].Power = 3;
                // One open portal lies on the floor facing up (normal 0,-1), and the other sits on
                // the right edge facing left.
                Portal a = new Portal();
                a.X = 500;
                a.Y = floorY;
                a.NX = 0;
                a.NY = -1;
                a.Open = 1;
                portals[0] = a;
                Portal b = new Portal();
                b.X = W;
                b.Y = 400;
                b.NX = -1;
                b.NY = 0;
                b.Open = 1;
                portals[1] = b;
                Obj meteor = NewObj(Kind.Meteor, 900, 300);
                meteor.Danger = true;
                duoMsg = "BUT !!!   J1   1 - 0";
                duoMsgT = 1;
            }

            Bitmap frame = new Bitmap(W, H, PixelFormat.Format32bppPArgb);
            // Render draws through the field g, so g is swapped to the bitmap's Graphics and
            // restored afterwards. The temporary Graphics is disposed before the swap back.
            var keep = g;
            g = Graphics.FromImage(frame);
            Render();
            g.Dispose(); g = keep;
            Bitmap shot = new Bitmap(W, H);
            using (Graphics sg = Graphics.FromImage(shot))
            {
                sg.Clear(Color.FromArgb(70, 130, 160));
                using (SolidBrush floor = new SolidBrush(Color.FromArgb(30, 30, 35)))
                    sg.FillRectangle(floor, 0, floorY, W, H - floorY);
                sg.DrawImage(frame, 0, 0);
            }
            shot.Save(Path.Combine(Path.GetTempPath(), name));
            shot.Dispose(); frame.Dispose();
        }

        /// <summary>
        /// Storms darken the sky above the floor with alpha 70 and return, rain uses a lighter
        /// alpha 30, and other weather draws nothing.
        /// </summary>
        void DrawWeatherBack()
        {
            if (weather == 3)
            {
                br.Color = Color.FromArgb(70, 10, 14, 35);
                g.FillRectangle(br, 0, 0, W, floorY);
                return;
            }
            if (weather == 1)
            {
                br.Color = Color.FromArgb(30, 20, 30, 50);
                g.FillRectangle(br, 0, 0, W, floorY);
            }
        }

        void DrawWeather()
        {
            // Smoothing is off so flakes and snow columns stay pixel-sharp. It is switched on only
            // for the bolt.
            g.SmoothingMode = SmoothingMode.None;
            if (drops.Count > 0)
            {
                using (Pen rain = new Pen(Color.FromArgb(150, 175, 205, 255), 1.5f))
                {
                    br.Color = Color.FromArgb(235, 255, 255, 255);
                    foreach (Drop d in drops)
                    {
                        if (d.Type == 0)
                            g.DrawLine(rain, (float)d.X, (float)d.Y, (float)(d.X - d.VX * 0.018), (float)(d.Y - d.VY * 0.018));
                        else
                            g.FillRectangle(br, (float)d.X, (float)d.Y, (float)d.Size, (float)d.Size);
                    }
                }
            }

            br.Color = Color.FromArgb(245, 250, 252, 255);
            for (int c = 0; c < floorSnow.Length; c++)
            {
                // Columns at or below 0.6 are skipped. Each one is drawn as an 8 px wide bar
                // rising from floorY.
                if (floorSnow[c] > 0.6f)
                    g.FillRectangle(br, c * 8f, floorY - floorSnow[c], 8f, floorSnow[c]);
            }
            foreach (KeyValuePair<Rectangle, float> kv in iconSnow)
            {
                if (kv.Value < 0.6f) continue;
                br.Color = Color.FromArgb(245, 250, 252, 255);
                // The icon cap extends 3 px past each side and 2 px below the top edge, then gets
                // a darker 2 px band along the rectangle's top.
                g.FillRectangle(br, kv.Key.Left - 3f, kv.Key.Top - kv.Value, kv.Key.Width + 6f, kv.Value + 2f);
                br.Color = Color.FromArgb(200, 200, 225, 245);
                g.FillRectangle(br, kv.Key.Left - 3, kv.Key.Top, kv.Key.Width + 6, 2);
            }

            if (boltT > 0 && bolt.Count > 1)
            {
                PointF[] pts = bolt.ToArray();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Alpha fades linearly with boltT/0.28. Lightning sets boltT to 0.28, so alpha
                // starts at 140 and 255; at boltT=0.14 they are 70 and 127.
                using (Pen glow = new Pen(Color.FromArgb((int)(140 * boltT / 0.28), 150, 190, 255), 12f))
                    g.DrawLines(glow, pts);
                using (Pen core = new Pen(Color.FromArgb((int)(255 * boltT / 0.28), 255, 255, 255), 3.5f))
                    g.DrawLines(core, pts);
                g.SmoothingMode = SmoothingMode.None;
            }
        }

        void DrawWeatherFront()
        {
            if (boltFlash > 0)
            {
                // The flash over the sky fades from alpha 130 as boltFlash runs down from 0.12.
                br.Color = Color.FromArgb((int)(130 * boltFlash / 0.12), 230, 235, 255);
                g.FillRectangle(br, 0, 0, W, floorY);
            }
            // The slow-motion frame appears whenever the time scale drops below 0.99. The (L) key
            // hint shows only when the slowdown isn't automatic.
            if (TimeScale() < 0.99)
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                using (Pen frame = new Pen(Color.FromArgb(70, 120, 180, 255), 30f))
                    g.DrawRectangle(frame, 0, 0, W, floorY);
                br.Color = Color.FromArgb(220, 170, 210, 255);
                g.DrawString(slowAuto > 0 ? "RALENTI" : "RALENTI  (L)", fontMid, br, 24f, 20f);
            }
        }

        // ---------------- GAIN DE RÉCOMPENSES ----------------
        static string DayKey(DateTime d)
        {
            // Fields are not zero-padded. This string is compared for equality in LastDaily and
            // Day, and it seeds the quest draw, so changing its format would reroll quests and
            // break streak checks.
            return d.Year + "-" + d.Month + "-" + d.Day;
        }

        int StatValue(string n)
        {
            int v;
            // An unknown stat counts as 0.
            return prof.Stats.TryGetValue(n, out v) ? v : 0;
        }

        void Stat(string n)
        {
            Stat(n, 1);
        }

        void Stat(string n, int v)
        {
            // Every stat change runs CheckAch, so any increment can pay out achievements at once.
            prof.Stats[n] = StatValue(n) + v;
            CheckAch();
        }

        static int NeedXP(int l)
        {
            // Rounded 80·l^1.35: level 1 needs 80 XP, level 2 needs 204, and level 10 needs 1791.
            return (int)Math.Round(80 * Math.Pow(l, 1.35));
        }

        bool Owns(string type, string id)
        {
            return prof.Owned[type].Contains(id);
        }

        bool HasItem(Kind k)
        {
            return prof.Owned["item"].Contains(k.ToString());
        }

        void SyncUnlocks()
        {
            // Catches up on every item whose unlock level is at or below the current level.
            // LevelUp grants only items whose level matches exactly. UnlockKind, UnlockLvl,
            // UnlockName and UnlockKeyName are parallel arrays indexed by i.
            for (int i = 0; i < UnlockKind.Length; i++)
            {
                if (prof.Level >= UnlockLvl[i] && !HasItem(UnlockKind[i]))
                    prof.Owned["item"].Add(UnlockKind[i].ToString());
            }
        }

        void AddXP(int n)
        {
            prof.Xp += n;
            // The loop allows several level-ups from one gain, with leftover XP carried over. At
            // level 1 with 70 XP, gaining 150 makes 220, minus 80 leaves 140 at level 2, which is
            // below 204, so it stops.
            while (prof.Xp >= NeedXP(prof.Level))
            {
                prof.Xp -= NeedXP(prof.Level);
                prof.Level++;
                LevelUp();
            }
        }

        void LevelUp()
        {
            // The coin bonus grows with the new level, and LevelUp adds coins directly without XP,
            // so it cannot re-enter AddXP.
            int bonus = 40 * prof.Level;
            prof.Coins += bonus;
            string msg = "NIVEAU " + prof.Level + " !  +" + bonus + " pieces";
            for (int i = 0; i < UnlockKind.Length; i++)
            {
                if (UnlockLvl[i] == prof.Level && !HasItem(UnlockKind[i]))
                {
                    prof.Owned["item"].Add(UnlockKind[i].ToString());
                    msg += "   Nouvel objet : " + UnlockName[i] + " (" + UnlockKeyName[i] + ") !";
                }
            }
            BigText(msg, Color.FromArgb(125, 255, 160));
            sfx.Play("levelup");
            Confetti(W / 2d, floorY * 0.4, 70);
            // The level stat is written directly, bypassing Stat, so CheckAch is called
            // explicitly. The profile is saved on each level gained.
            prof.Stats["level"] = prof.Level;
            CheckAch();
            SaveProf();
        }

        void Earn(int n, double x, double y)
        {
            // Zero or negative amounts are ignored. Each coin is worth 2 XP, and a NaN x, as used
            // by Earn(n), means no floating text.
            if (n <= 0) return;
            prof.Coins += n;
            AddXP(n * 2);
            if (!double.IsNaN(x))
                AddFText("+" + n, x, y, Color.FromArgb(255, 210, 90));
            sfx.Play("coin");
        }

        void Earn(int n)
        {
            Earn(n, double.NaN, 0);
        }

        void BoomReward(double x, double y, int hits)
        {
            double now = uiClock.Elapsed.TotalSeconds;
            // Explosions less than 1.4 s apart on uiClock extend the combo, and any longer gap
            // resets it to 1. The payout is max(1,hits) times a combo capped at 6: a third chained
            // blast hitting 4 gives 12 coins and 24 XP.
            combo = now - comboT < 1.4 ? combo + 1 : 1;
            comboT = now;
            if (combo >= 2)
                comboShow = 1.3;
            Earn(Math.Max(1, hits) * Math.Min(6, combo), x, y - 30);
        }

        void AddFText(string s, double x, double y, Color c)
        {
            // The oldest text is dropped once the count passes 40, so the list holds at most 41.
            if (ftexts.Count > 40)
                ftexts.RemoveAt(0);
            FText t = new FText();
            t.S = s;
            t.X = x;
            t.Y = y;
            t.C = c;
            t.Life = 1.1;
            ftexts.Add(t);
        }

        void BigText(string s, Color c)
        {
            // Only one big message exists. A new one replaces the current text and restarts its
            // 2.8 s timer.
            bigMsg = s;
            bigCol = c;
            bigT = 2.8;
        }

        // ---------------- SUCCÈS ----------------
        // objectifs fixes, chacun donne une prime unique
        void CheckAch()
        {
            // AchId, AchStat, AchN, AchReward and AchName are parallel arrays. Each achievement is
            // granted once, tracked in prof.Ach, and its coins skip Earn, so no XP is given. If
            // several unlock in one call, only the last BigText stays visible.
            for (int i = 0; i < AchId.Length; i++)
            {
                if (!prof.Ach.Contains(AchId[i]) && StatValue(AchStat[i]) >= AchN[i])
                {
                    prof.Ach.Add(AchId[i]);
                    prof.Coins += AchReward[i];
                    BigText("SUCCES : " + AchName[i] + "   +" + AchReward[i] + " pieces", Color.FromArgb(255, 210, 90));
                    sfx.Play("levelup");
                }
            }
        }

        // ---------------- QUÊTES QUOTIDIENNES ----------------
        // chaque objectif rapporte une récompense + 40 xp en y arrivant
        void EnsureDay()
        {
            string today = DayKey(DateTime.Now);
            // Quests are rebuilt only for a new day or an empty list.
            if (prof.Day == today && prof.Quests.Count > 0) return;
            prof.Day = today;

            int seed = 7;
            // The same day string always gives the same seed, so a rebuilt quest list for that day
            // draws the same quests, as long as the pool is unchanged.
            foreach (char ch in today)
                seed = (seed * 31 + ch) % int.MaxValue;
            Random dayRnd = new Random(seed);

            List<int> pool = new List<int>();
            for (int i = 0; i < QStat.Length; i++)
            {
                // Quests on the swallow stat are offered only once the Hole item is owned.
                if (QStat[i] != "swallow" || HasItem(Kind.Hole))
                    pool.Add(i);
            }

            prof.Quests.Clear();
            prof.QBase.Clear();
            // Up to three quests are drawn without repetition. Fewer are drawn if the pool is
            // smaller.
            while (prof.Quests.Count < 3 && pool.Count > 0)
            {
                int slot = dayRnd.Next(pool.Count);
                int idx = pool[slot];
                pool.RemoveAt(slot);
                Quest q = new Quest();
                q.S = QStat[idx];
                q.N = QN[idx];
                q.T = QText[idx];
                prof.Quests.Add(q);
                // The stat's current value is stored as a baseline, so only progress made after
                // the draw counts.
                prof.QBase[q.S] = StatValue(q.S);
            }
            SaveProf();
        }

        int QProg(Quest q)
        {
            int start;
            prof.QBase.TryGetValue(q.S, out start);
            // Progress is the stat minus its baseline, clamped to 0..N. A missing baseline reads
            // as 0, so the whole stat counts. With baseline 12, stat 20 and N 5, progress is 5.
            return Math.Max(0, Math.Min(q.N, StatValue(q.S) - start));
        }

        bool DailyReady()
        {
            // Any day key other than the last claimed one counts as ready.
            return prof.LastDaily != DayKey(DateTime.Now);
        }

        bool SomethingToClaim()
        {
            if (DailyReady()) return true;
            foreach (Quest q in prof.Quests)
            {
                if (!q.Done && QProg(q) >= q.N)
                    return true;
            }
            return false;
        }

        void ClaimDaily()
        {
            if (!DailyReady()) return;
            // The streak continues only if the last claim was exactly yesterday; otherwise it
            // restarts at 1. The bonus is 50 per day, capped at 350 from day 7.
            prof.Streak = prof.LastDaily == DayKey(DateTime.Now.AddDays(-1)) ? prof.Streak + 1 : 1;
            // LastDaily is set before Earn, so a level-up save inside Earn already records this
            // claim.
            prof.LastDaily = DayKey(DateTime.Now);
            int bonus = 50 * Math.Min(7, prof.Streak);
            Earn(bonus);
            BigText("Jour " + prof.Streak + " de suite : +" + bonus + " pieces", Color.FromArgb(255, 210, 90));
            Confetti(W / 2d, floorY * 0.4, 50);
            SaveProf();
        }

        void ClaimQuest(int i)
        {
            Quest q = prof.Quests[i];
            // The Done flag blocks a second claim, and unfinished quests pay nothing.
            if (q.Done || QProg(q) < q.N) return;
            q.Done = true;
            // Coins depend on the slot: 80, 120 or 160. The slot-1 quest gives 120 coins, 240 XP
            // through Earn and 40 more here.
            Earn(80 + 40 * i);
            AddXP(40);
            sfx.Play("levelup");
            Confetti(W / 2d, floorY * 0.4, 40);
            SaveProf();
        }

        static string JoinList(IEnumerable<string> l)
        {
            // Items are joined with a plain comma and no spaces. An empty sequence gives an empty
            // string.
            return string.Join(",", l);
        }
    }
}

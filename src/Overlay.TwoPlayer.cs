using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        // ----- mode 2 joueurs : J passe de 0 (aucun) a 1 (duel de foot) a 2 (coop : defendre le coeur) -----
        const int DUEL_GOALS = 5;      // buts pour gagner un match

        void CycleDuo()
        {
            duo = (duo + 1) % 3;
            StartDuo();
            ShowToast(duo == 1 ? "2 joueurs : DUEL de foot   (J : mode suivant)"
                : duo == 2 ? "2 joueurs : COOP, defendez le coeur contre les meteores   (J : mode suivant)"
                : "Mode 2 joueurs termine");
        }

        void StartDuo()
        {
            // Les joueurs, la balle et les meteores n'appartiennent qu'au mode en cours.
            objs.RemoveAll(o => o.K == Kind.Player || o.K == Kind.Ball || o.K == Kind.Meteor);
            ball = null;
            pl[0] = pl[1] = null;
            duoTime = 0; duoMsgT = 0; goalResetT = 0; matchOverT = 0; overT = 0;
            RefreshIcons();            // les barres transversales du duel entrent ou sortent des solides
            if (duo == 0) return;
            double off = duo == 1 ? W * 0.2 : 180;
            pl[0] = NewObj(Kind.Player, W / 2.0 - off, floorY);
            pl[1] = NewObj(Kind.Player, W / 2.0 + off, floorY);
            pl[1].Pid = 1;
            pl[1].Facing = -1;
            if (duo == 1)
            {
                goals[0] = goals[1] = 0;
                ball = NewObj(Kind.Ball, W / 2.0, 100);
            }
            else
            {
                // Le coeur (80 x 80) pose au sol au milieu ; DrawDuoField et MeteorBoom prennent X + 40, Y + 40 pour centre.
                baseRect = new Rectangle(W / 2 - 40, floorY - 80, 80, 80);
                baseHP = 10; baseHitT = 0;
                wave = 0; waveLeft = 0; spawnT = 0; coopScore = 0;
                wavePause = 2;         // le temps de se placer avant la premiere vague
            }
        }

        void AddDuoSolids(List<Rectangle> s)
        {
            // Les barres transversales, la ou DrawDuoField les dessine ; les poteaux laissent passer la balle.
            if (duo != 1) return;
            s.Add(new Rectangle(0, floorY - GOALH - 10, 60, 8));
            s.Add(new Rectangle(W - GOALW - 26, floorY - GOALH - 10, 60, 8));
        }

        /// <summary>
        /// The presses: jump (twice in the air), sword, portal. Moving is read each frame by
        /// DuoControl, so its keys are only swallowed here. Both shifts arrive as Keys.ShiftKey.
        /// </summary>
        bool DuoKey(Keys k)
        {
            if (duo == 0) return false;
            switch (k)
            {
                case Keys.Z:
                case Keys.Up:
                    {
                        Obj o = pl[k == Keys.Z ? 0 : 1];
                        if (o == null || o.Stun > 0 || o.Jumps >= 2) return true;
                        o.VY = o.Jumps == 0 ? -950 : -820;
                        o.Jumps++;
                        o.Ground = false;
                        return true;
                    }
                case Keys.F: Attack(0); return true;
                case Keys.Return: Attack(1); return true;
                case Keys.G: PlayerPortal(0); return true;
                case Keys.D0:
                case Keys.NumPad0: PlayerPortal(1); return true;
                case Keys.ShiftKey:
                    if ((GetAsyncKeyState((int)Keys.RShiftKey) & 0x8000) == 0) return false;
                    PlayerPortal(1);
                    return true;
                case Keys.Q:
                case Keys.S:
                case Keys.D:
                case Keys.Left:
                case Keys.Right:
                case Keys.Down: return true;
            }
            return false;
        }

        void DuoControl(double dt)
        {
            if (duo == 0) return;
            Func<Keys, bool> down = k => (GetAsyncKeyState((int)k) & 0x8000) != 0;
            for (int p = 0; p < 2; p++)
            {
                Obj o = pl[p];
                if (o == null || o.Dead) continue;
                o.Stun -= dt;
                o.SwingT -= dt;
                if (o.Ground) o.Jumps = 0;
                int dir = 0;
                // Hors du mode jeu, les touches vont aux autres fenetres : les joueurs ne bougent pas.
                if (play && o.Stun <= 0)
                {
                    if (down(p == 0 ? Keys.Q : Keys.Left)) dir--;
                    if (down(p == 0 ? Keys.D : Keys.Right)) dir++;
                    if (!o.Ground && down(p == 0 ? Keys.S : Keys.Down)) o.VY += 2600 * dt;   // descente rapide
                }
                if (dir != 0) o.Facing = dir;
                // Players get no friction in Simulate: the speed eases toward the wanted one, faster
                // on the ground, so a stunned player slides to a stop.
                o.VX += (dir * 430 - o.VX) * Math.Min(1, dt * (o.Ground ? 14 : 6));
            }
        }

        /// <summary>
        /// A katana swing: everything within 60 px in front of the player, head to feet, is hit at
        /// once. The ball is kicked and charges Power (the 4th touch is a fire shot), the other
        /// player is stunned, a threatening meteor is sent back.
        /// </summary>
        void Attack(int p)
        {
            Obj a = pl[p];
            if (a == null || a.Dead || a.Stun > 0 || a.HitT > 0) return;
            int f = a.Facing < 0 ? -1 : 1;
            a.SwingT = 0.22;
            a.HitT = 0.3;
            sfx.Play("whoosh");
            foreach (Obj o in objs)
            {
                if (o == a || o.Dead) continue;
                double dx = (o.X - a.X) * f;
                if (dx < -4 || dx - o.W / 2 > 60 || Math.Abs(o.Y - a.Y) > o.H / 2 + 40) continue;
                if (o.K == Kind.Ball)
                {
                    a.Power++;
                    bool fire = a.Power >= 4;
                    o.VX = f * (fire ? 2600 : 1150);
                    o.VY = fire ? -300 : -520;
                    o.Ground = false;
                    if (fire)
                    {
                        a.Power = 0;
                        o.Fire = true;
                        o.Fuse = 1.2;               // duree des flammes
                        shake = Math.Max(shake, 8);
                        sfx.Play("boom");
                    }
                    else sfx.Play("thwack");
                }
                else if (o.K == Kind.Player)
                {
                    o.Stun = 1.2;
                    o.VX = f * 600;
                    o.VY = -380;
                    o.Ground = false;
                    sfx.Play("thud");
                }
                else if (o.K == Kind.Meteor && o.Danger)
                {
                    o.Danger = false;
                    o.VX = f * 800;
                    o.VY = -1200;
                    coopScore++;
                    sfx.Play("clang");
                }
            }
        }

        /// <summary>
        /// The player's portal (J1 blue, J2 orange) on the surface it faces: like Shoot, an icon
        /// face takes it in its middle and a screen edge at the player's height, away from the
        /// other portal if that one sits on the same edge.
        /// </summary>
        void PlayerPortal(int p)
        {
            Obj a = pl[p];
            if (a == null || a.Dead || a.Stun > 0) return;
            int f = a.Facing < 0 ? -1 : 1;
            var np = new Portal { NX = -f, NY = 0, X = f > 0 ? W : 0 };
            double lo = np.Half + 4, hi = floorY - np.Half - 4;
            double y = Math.Max(lo, Math.Min(hi, a.Y)), bd = Math.Abs(np.X - a.X);
            bool edge = true;
            foreach (Rectangle r in solids)
            {
                double fx = f > 0 ? r.Left : r.Right, d = (fx - a.X) * f;
                if (d < -4 || d >= bd || a.Y < r.Top || a.Y > r.Bottom) continue;
                bd = d; np.X = fx; y = (r.Top + r.Bottom) / 2.0; edge = false;
            }
            var other = portals[1 - p];
            if (edge && other != null && other.NX == np.NX && Math.Abs(other.X - np.X) < 2 && Math.Abs(other.Y - y) < np.Half * 2 + 4)
            {
                int dir = y >= other.Y ? 1 : -1;
                y = other.Y + dir * (np.Half * 2 + 6);
                if (y < lo || y > hi) y = other.Y - dir * (np.Half * 2 + 6);
            }
            np.Y = y;
            FinishPortal(p, np, new PointF((float)(a.X + f * 12), (float)(a.Y - 4)));
        }

        void DuoUpdate(double dt)
        {
            if (duo == 0) return;
            duoTime += dt;
            duoMsgT -= dt;
            baseHitT -= dt;
            if (duo == 2)
            {
                if (overT > 0)
                {
                    overT -= dt;
                    if (overT <= 0) StartDuo();           // nouvelle partie
                }
                else if (baseHP <= 0)
                {
                    bestWave = Math.Max(bestWave, wave);
                    bestCoopScore = Math.Max(bestCoopScore, coopScore);
                    duoMsg = "LE COEUR EST DETRUIT   vague " + wave + "   score " + coopScore;
                    duoMsgT = 3;
                    overT = 4;
                }
                else if (waveLeft > 0)
                {
                    spawnT -= dt;
                    if (spawnT > 0) return;
                    SpawnMeteor();
                    waveLeft--;
                    spawnT = Math.Max(0.45, 1.7 - wave * 0.12);
                }
                else
                {
                    // The pause between waves starts once the last meteor of a wave is launched.
                    wavePause -= dt;
                    if (wavePause > 0) return;
                    wave++;
                    waveLeft = 2 + wave * 2;
                    spawnT = 0;
                    wavePause = 5;
                    duoMsg = "VAGUE " + wave;
                    duoMsgT = 1.2;
                }
                return;
            }
            if (ball == null) return;
            if (ball.Fire)
            {
                ball.Fuse -= dt;
                AddBit(ball.X, ball.Y, -ball.VX * .1, -ball.VY * .1,
                    rnd.Next(2) == 0 ? Color.FromArgb(255, 210, 90) : Color.FromArgb(255, 110, 30), 5 + rnd.Next(5), -0.1, .35);
                if (ball.Fuse <= 0) ball.Fire = false;
            }
            if (matchOverT > 0)
            {
                matchOverT -= dt;
                if (matchOverT <= 0) StartDuo();          // nouveau match
                return;
            }
            if (goalResetT > 0)
            {
                goalResetT -= dt;
                if (goalResetT <= 0) { ball.X = W / 2.0; ball.Y = 100; ball.VX = 0; ball.VY = 0; ball.Fire = false; }
                return;
            }
            // Under the crossbar with the ball's edge past the post line. The left goal (blue) is
            // J1's: a ball in it scores for J2.
            if (ball.Y < floorY - GOALH) return;
            int scorer = ball.X - ball.W / 2 < GOALW ? 1 : ball.X + ball.W / 2 > W - GOALW ? 0 : -1;
            if (scorer < 0) return;
            goals[scorer]++;
            sfx.Play("goal");
            Confetti(ball.X, ball.Y, 40);
            duoMsg = "BUT !!!   J" + (scorer + 1) + "   " + goals[0] + " - " + goals[1];
            duoMsgT = 2;
            goalResetT = 1.5;
            if (goals[scorer] >= DUEL_GOALS)
            {
                duelWins[scorer]++;
                duoMsg = "J" + (scorer + 1) + " GAGNE LE MATCH !   " + goals[0] + " - " + goals[1];
                duoMsgT = 3;
                matchOverT = 3.5;
            }
        }
    }
}

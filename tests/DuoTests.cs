/*
 * Drives the two-player modes: J steps duo from 0 to duel (1), to coop (2) and back to 0. Duel
 * tests check the ball, goals, crossbar and match wins, and coop tests check meteor waves, base
 * life and records. Players come from the pl array. Single presses go through Key, while held
 * movement and side-specific Shift go through xdotool on the X display for the length of an
 * action. Fields such as goals, ball and baseHP are read or written directly between Run calls.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    public class DuoTests
    {
        // J autant de fois qu'il faut pour le mode voulu (1 duel, 2 coop).
        static TestOverlay Duo(int mode)
        {
            var o = new TestOverlay();
            for (int i = 0; i < mode; i++) o.Key(Keys.J);
            // The assert makes the J count and the resulting mode agree before any test uses it.
            Assert.Equal(mode, o.Get<int>("duo"));
            return o;
        }

        static Obj P(TestOverlay o, int i) { return o.Get<Obj[]>("pl")[i]; }
        static List<Obj> Objs(TestOverlay o) { return o.Get<List<Obj>>("objs"); }

        // Une touche tenue sur le vrai clavier du display X, le temps de l'action.
        static void Hold(string key, System.Action a)
        {
            // The key is pressed before the action and released in finally, so it is released even
            // when the action throws and is not left held for later tests.
            Process.Start("xdotool", "keydown " + key).WaitForExit();
            try { a(); }
            finally { Process.Start("xdotool", "keyup " + key).WaitForExit(); }
        }

        [Fact]
        public void JPasseDuDuelALaCoopPuisAuJeuSeul()
        {
            using (var o = new TestOverlay())
            {
                int floor = o.Get<int>("floorY");
                // The crossbar is a 60 × 8 px solid at the left edge, 240 px above the floor, and
                // it is only present in duel.
                var bar = new Rectangle(0, floor - 240, 60, 8);
                o.Key(Keys.J);
                Assert.Equal(1, o.Get<int>("duo"));
                Assert.Equal(0, P(o, 0).Pid);
                Assert.Equal(1, P(o, 1).Pid);
                Assert.NotNull(o.Get<Obj>("ball"));
                Assert.Contains(bar, o.Get<List<Rectangle>>("solids"));
                // les touches des joueurs ne vont plus au jeu seul (D : defi)
                o.Key(Keys.D);
                Assert.False(o.Get<bool>("challenge"));

                o.Key(Keys.J);
                Assert.Equal(2, o.Get<int>("duo"));
                Assert.Null(o.Get<Obj>("ball"));
                Assert.DoesNotContain(Objs(o), x => x.K == Kind.Ball);
                Assert.Equal(2, Objs(o).Count(x => x.K == Kind.Player));
                // Coop starts the base at 10 HP, and leaving duel removes the ball and the
                // crossbar.
                Assert.Equal(10, o.Get<int>("baseHP"));
                Assert.DoesNotContain(bar, o.Get<List<Rectangle>>("solids"));

                o.Key(Keys.J);
                Assert.Equal(0, o.Get<int>("duo"));
                Assert.DoesNotContain(Objs(o), x => x.K == Kind.Player);
                o.Key(Keys.D);
                Assert.True(o.Get<bool>("challenge"));
            }
        }

        /// <summary>
        /// Places the ball 60 px above the floor with horizontal speed vx and runs one second,
        /// which at 1600 px/s covers the 260 px to the goal.
        /// </summary>
        static void Shoot(TestOverlay o, double x, double vx)
        {
            Obj b = o.Get<Obj>("ball");
            b.X = x; b.Y = o.Get<int>("floorY") - 60; b.VX = vx; b.VY = 0;
            o.Run(1);
        }

        [Fact]
        public void UnBallonDansUnButMarquePourLAdversaireEtCinqButsGagnentLeMatch()
        {
            using (var o = Duo(1))
            {
                int w = o.Get<int>("W");
                int[] goals = o.Get<int[]>("goals");
                Shoot(o, 260, -1600);                  // but bleu, celui de J1
                // The test reads the score through this same array after each Shoot. A ball in the
                // left goal scores for index 1.
                Assert.Equal(new[] { 0, 1 }, goals);
                Assert.StartsWith("BUT", o.Get<string>("duoMsg"));
                o.Run(2);
                Obj b = o.Get<Obj>("ball");
                // 2 s after a goal the ball is back at the centre, W / 2.
                Assert.Equal(w / 2.0, b.X, 0);
                Shoot(o, w - 260, 1600);               // but orange
                Assert.Equal(new[] { 1, 1 }, goals);
                o.Run(2);

                // sur la barre transversale, pas de but
                b.X = 30; b.Y = o.Get<int>("floorY") - 400; b.VX = 0; b.VY = 0;
                o.Run(2);
                Assert.True(b.Y < o.Get<int>("floorY") - 240);
                Assert.Equal(new[] { 1, 1 }, goals);

                // Writing into the shared array sets index 1 to 4, so the next goal makes 5 and
                // wins the match for that side.
                goals[1] = 4;
                Shoot(o, 260, -1600);
                Assert.Equal(new[] { 0, 1 }, o.Get<int[]>("duelWins"));
                o.Run(4);                              // nouveau match
                Assert.Equal(new[] { 0, 0 }, o.Get<int[]>("goals"));
                Assert.Equal(new[] { 0, 1 }, o.Get<int[]>("duelWins"));
            }
        }

        /// <summary>
        /// Puts t dx px from a along x, at the same height and at rest. A negative dx places it
        /// behind a player facing +x.
        /// </summary>
        static void InFront(Obj a, Obj t, double dx)
        {
            t.X = a.X + dx; t.Y = a.Y; t.VX = 0; t.VY = 0;
        }

        [Fact]
        public void LEpeeFrappeLaBalleCeQuiChargeLeTirDeFeuEtAssommeLAutre()
        {
            using (var o = Duo(1))
            {
                Obj j1 = P(o, 0), j2 = P(o, 1), b = o.Get<Obj>("ball");
                InFront(j1, b, 40);
                // F is J1's sword: a hit sends the ball forward faster than 500 px/s, starts a
                // 0.22 s swing and adds one point of power.
                o.Key(Keys.F);
                Assert.True(b.VX > 500);
                Assert.Equal(0.22, j1.SwingT, 3);
                Assert.Equal(1, j1.Power);
                Assert.False(b.Fire);

                // derriere le joueur, rien
                o.Run(0.5);
                InFront(j1, b, -40);
                o.Key(Keys.F);
                Assert.Equal(0, b.VX);

                o.Run(0.5);
                // At power 3 the hit becomes a fire shot and spends the power back to 0.
                j1.Power = 3;
                InFront(j1, b, 40);
                o.Key(Keys.F);
                Assert.True(b.Fire);
                Assert.Equal(0, j1.Power);

                o.Run(0.5);
                InFront(j1, j2, 40);
                o.Key(Keys.F);
                // Hitting the other player stuns it and pushes it along +x.
                Assert.True(j2.Stun > 0);
                Assert.True(j2.VX > 0);
                // assomme : ni epee ni saut
                double vy = j2.VY;
                // Return and Up are J2's sword and jump keys. While J2 is stunned, neither starts
                // a swing nor changes VY.
                o.Key(Keys.Return);
                o.Key(Keys.Up);
                Assert.True(j2.SwingT <= 0);
                Assert.Equal(vy, j2.VY);
            }
        }

        [Fact]
        public void LesTouchesTenuesFontCourirEtSauterDeuxFois()
        {
            using (var o = Duo(1))
            {
                Obj j1 = P(o, 0);
                // 0.3 s lets J1 settle before its X is taken.
                o.Run(0.3);
                double x0 = j1.X;
                // Holding q for 0.5 s moves J1 more than 100 px left and turns it to face -1.
                Hold("q", () => o.Run(0.5));
                Assert.True(j1.X < x0 - 100);
                Assert.Equal(-1, j1.Facing);

                // Z is J1's jump. After 0.1 s in the air, a second Z raises the upward speed by
                // more than 50, and a third changes nothing.
                o.Key(Keys.Z);
                o.Run(0.1);
                double vy = j1.VY;
                o.Key(Keys.Z);                         // double saut en l'air
                Assert.True(j1.VY < vy - 50);
                o.Run(0.1);
                vy = j1.VY;
                o.Key(Keys.Z);                         // pas de troisieme
                Assert.Equal(vy, j1.VY);

                o.Run(2);
                // A 2 s stun outlasts the 0.5 s hold of d, so J1 must not move.
                j1.Stun = 2;
                x0 = j1.X;
                Hold("d", () => o.Run(0.5));
                Assert.Equal(x0, j1.X, 0);
            }
        }

        [Fact]
        public void LePortailDUnJoueurSePoseSurLaSurfaceQuIlRegarde()
        {
            using (var o = Duo(1))
            {
                int w = o.Get<int>("W");
                Portal[] ps = o.Get<Portal[]>("portals");
                Obj j1 = P(o, 0), j2 = P(o, 1);
                // G is J1's portal key. The portal lands on the surface J1 faces, here the right
                // edge x = W with normal -1.
                o.Key(Keys.G);
                Assert.Equal(w, ps[0].X);
                Assert.Equal(-1, ps[0].NX);

                // J2 tourne vers le meme bord : son portail ne couvre pas celui de J1
                j2.Facing = 1;
                o.Key(Keys.D0);
                Assert.Equal(w, ps[1].X);
                // Two portals on the same edge keep their centres at least two half-heights apart.
                Assert.True(System.Math.Abs(ps[1].Y - ps[0].Y) >= 2 * ps[0].Half);

                // Maj droite (pas la gauche) : portail orange, ici vers la gauche
                j2.Facing = -1;
                // Keys.ShiftKey does not tell the sides apart, so the Shift held on the X display
                // decides. Left Shift leaves J2's portals unchanged, while right Shift shoots the
                // orange one toward J2's facing: the left edge, x 0, normal +1.
                Hold("Shift_L", () => o.Key(Keys.ShiftKey));
                Assert.Equal(w, ps[1].X);
                Hold("Shift_R", () => o.Key(Keys.ShiftKey));
                Assert.Equal(0, ps[1].X);
                Assert.Equal(1, ps[1].NX);

                // une icone devant J1 : sa face prend le portail en son milieu
                var icon = new Rectangle((int)j1.X + 200, (int)j1.Y - 60, 60, 100);
                o.Get<List<Rectangle>>("solids").Add(icon);
                o.Key(Keys.G);
                Assert.Equal(icon.Left, ps[0].X);
                Assert.Equal(icon.Top + 50, ps[0].Y);
                Assert.Equal(-1, ps[0].NX);
            }
        }

        /// <summary>
        /// Creates a meteor through NewObj and marks it dangerous, like the wave meteors checked
        /// below.
        /// </summary>
        static Obj Meteor(TestOverlay o, double x, double y)
        {
            var m = (Obj)o.Call("NewObj", Kind.Meteor, x, y);
            m.Danger = true;
            return m;
        }

        [Fact]
        public void UnMeteoreFrappeALEpeeEstRenvoyeEtRapporte()
        {
            using (var o = Duo(2))
            {
                Obj j1 = P(o, 0);
                // Both meteors start at the origin and InFront then moves them, one ahead of J1
                // and one behind.
                Obj m = Meteor(o, 0, 0), back = Meteor(o, 0, 0);
                InFront(j1, m, 40);
                InFront(j1, back, -40);
                o.Key(Keys.F);
                // The struck meteor turns harmless, flies forward and upward faster than 500 px/s,
                // and scores 1 coop point. The one behind stays dangerous.
                Assert.False(m.Danger);
                Assert.True(m.VX > 0 && m.VY < -500);
                Assert.True(back.Danger);
                Assert.Equal(1, o.Get<int>("coopScore"));
            }
        }

        [Fact]
        public void LesVaguesAvancentEtUnMeteoreSurLeCoeurCouteUnPoint()
        {
            using (var o = Duo(2))
            {
                // Three seconds bring wave 1 with a dangerous meteor, and twelve more bring wave
                // 2.
                o.Run(3);
                Assert.Equal(1, o.Get<int>("wave"));
                Assert.Contains(Objs(o), x => x.K == Kind.Meteor && x.Danger);
                o.Run(12);
                Assert.Equal(2, o.Get<int>("wave"));

                // Wave meteors are cleared so only the test meteor can reach the base, and
                // baseHitT is zeroed before it falls.
                Objs(o).RemoveAll(x => x.K == Kind.Meteor);
                o.Set("baseHitT", 0.0);
                int hp = o.Get<int>("baseHP");
                Rectangle core = o.Get<Rectangle>("baseRect");
                // Dropped from 150 px above the base core at 600 px/s, the meteor reaches it
                // within 0.5 s and costs exactly one HP.
                Meteor(o, core.X + 40, core.Y - 150).VY = 600;
                o.Run(0.5);
                Assert.Equal(hp - 1, o.Get<int>("baseHP"));
            }
        }

        [Fact]
        public void ACoeurAZeroLaPartieRecommenceEtGardeLeRecord()
        {
            using (var o = Duo(2))
            {
                // HP 0 ends the game within 0.1 s: overT starts, and wave 3 and score 7 become the
                // records.
                o.Set("wave", 3);
                o.Set("coopScore", 7);
                o.Set("baseHP", 0);
                o.Run(0.1);
                Assert.True(o.Get<double>("overT") > 0);
                Assert.Equal(3, o.Get<int>("bestWave"));
                Assert.Equal(7, o.Get<int>("bestCoopScore"));
                // 4.5 s later a new game starts with 10 HP and a score of 0.
                o.Run(4.5);
                Assert.Equal(10, o.Get<int>("baseHP"));
                Assert.Equal(0, o.Get<int>("coopScore"));

                // une partie moins bonne ne baisse pas le record
                o.Set("wave", 1);
                o.Set("baseHP", 0);
                o.Run(0.1);
                Assert.Equal(3, o.Get<int>("bestWave"));
                Assert.Equal(7, o.Get<int>("bestCoopScore"));
            }
        }
    }
}

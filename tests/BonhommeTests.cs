/*
 * xUnit tests for the ragdoll figures, driven through TestOverlay. Each test spawns figures with a
 * material key, a mouse position and N, advances time with Run, and then reads fields such as
 * rags, floorY, parts and canvas by name through Get and Set. They cover material choice, landing
 * and getting up, resting on icons, objects and tiles, breaking and dizziness, explosion
 * knock-back, portal travel, grabbing and deleting, separation, leg uncrossing and drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    public class BonhommeTests
    {
        // Matiere au clavier (1 = carton, 3 = verre, 5 = metal), puis N a la souris.
        internal static Ragdoll Spawn(TestOverlay o, Keys mat, double x, double y)
        {
            o.Key(mat);
            o.MouseTo(x, y);
            o.Key(Keys.N);
            var rags = Rags(o);
            return rags[rags.Count - 1];
        }

        static List<Ragdoll> Rags(TestOverlay o) { return o.Get<List<Ragdoll>>("rags"); }
        static int Floor(TestOverlay o) { return o.Get<int>("floorY"); }

        /// <summary>
        /// Steps secs*64 frames of 1/64 s each (0.5 s is 32 steps) and keeps the highest Speed
        /// seen.
        /// </summary>
        static double MaxSpeed(TestOverlay o, Ragdoll r, double secs)
        {
            double m = 0;
            for (int i = 0; i < (int)(secs * 64); i++) { o.Run(1 / 64.0); m = Math.Max(m, r.Speed()); }
            return m;
        }

        [Fact]
        public void NFaitApparaitreUnBonhommeDeLaMatiereChoisie()
        {
            using (var o = new TestOverlay())
            {
                Ragdoll r = Spawn(o, Keys.D5, 700, 400);
                // Key D5 gives material index 4, and point 2 lands exactly on the mouse position.
                Assert.Equal(4, r.M);
                Assert.Equal(700, r.X[2]);
                Assert.Equal(400, r.Y[2]);
                // huit matieres : 8 est la derniere, 9 n'existe pas, la molette boucle
                o.Key(Keys.D8);
                // D9 changes nothing and leaves the last material, 7; one wheel notch of -120 then
                // wraps 7 to 0.
                o.Key(Keys.D9);
                Assert.Equal(7, o.Get<int>("curMat"));
                o.Wheel(-120);
                Assert.Equal(0, o.Get<int>("curMat"));
            }
        }

        [Fact]
        public void IlTombeSePoseSurLeSolPuisSeReleve()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                Ragdoll r = Spawn(o, Keys.D1, 900, 600);
                // After 1 s the head is still within 40 px of the floor. After 4 s more the figure
                // is nearly still, foot point 8 rests at floor - 4, and point 2 at floor - 26.
                o.Run(1);
                Assert.True(r.Ground);
                Assert.True(r.Y[0] > floor - 40, "couche apres la chute : tete " + r.Y[0]);
                o.Run(4);
                Assert.True(r.Speed() < 30, "vitesse " + r.Speed());
                Assert.Equal(floor - 4, r.Y[8], 0);
                Assert.Equal(floor - 26, r.Y[2], 0);
                Assert.True(r.Y[0] < r.Y[2] - 40, "debout : tete " + r.Y[0] + " bassin " + r.Y[2]);
            }
        }

        [Fact]
        public void IlTientSurLesIconesLesObjetsLesTuilesEtDansLEcran()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o), W = o.Get<int>("W");
                // Replaces solids with one 120 by 80 rectangle whose top is y 700, so the figure
                // dropped at x 360 must land on it.
                o.Set("solids", new List<Rectangle> { new Rectangle(300, 700, 120, 80) });
                Ragdoll onIcon = Spawn(o, Keys.D1, 360, 500);
                o.MouseTo(900, floor - 24);
                o.Key(Keys.B);
                Ragdoll onBlock = Spawn(o, Keys.D1, 900, floor - 80);
                // une pierre posee avec l'outil construction (A deux fois), puis retour aux portails
                o.Key(Keys.A); o.Key(Keys.A); o.Key(Keys.D1);
                // Tile positions assume 40 px cells: 40*40+20 is the centre of column 40, so the
                // stone's top is y 800.
                o.Press(MouseButtons.Left, 40 * 40 + 20, 20 * 40 + 20);
                o.Run(1 / 64.0);
                o.Release(MouseButtons.Left);
                o.Key(Keys.A);
                Ragdoll onTile = Spawn(o, Keys.D1, 40 * 40 + 20, 20 * 40 - 30);
                Ragdoll thrown = Spawn(o, Keys.D5, W - 200, 300);
                // All 11 points are flung up and right at 6000 px/s. Over 3 s, the top and right
                // extents (each point widened by 4) must stay on screen within 0.5 px.
                for (int i = 0; i < 11; i++) { thrown.VX[i] = 6000; thrown.VY[i] = -6000; }
                double top = 1e9, right = 0;
                for (int s = 0; s < 64 * 3; s++)
                {
                    o.Run(1 / 64.0);
                    for (int i = 0; i < 11; i++) { top = Math.Min(top, thrown.Y[i] - 4); right = Math.Max(right, thrown.X[i] + 4); }
                }
                // Feet are points 8 and 10, and the lower one sits 4 px above its surface: 696 on
                // the icon, floor - 52 on the object, and 796 on the tile.
                Assert.Equal(700 - 4, Math.Max(onIcon.Y[8], onIcon.Y[10]), 0);
                Assert.Equal(floor - 48 - 4, Math.Max(onBlock.Y[8], onBlock.Y[10]), 0);
                Assert.Equal(20 * 40 - 4, Math.Max(onTile.Y[8], onTile.Y[10]), 0);
                Assert.True(onIcon.Ground && onBlock.Ground && onTile.Ground);
                Assert.True(top >= -0.5 && right <= W + 0.5, "haut " + top + " droite " + right);
            }
        }

        [Fact]
        public void LeVerreCasseSurUnChocDurLeMetalNon()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                // Glass dropped from y 80 must break within 1 s and leave parts in its torso
                // colour (Mats[2], key D3). Metal from the same height survives but is dizzy.
                // Glass dropped only 200 px above the floor neither breaks nor gets dizzy.
                Ragdoll glass = Spawn(o, Keys.D3, 400, 80);
                Ragdoll metal = Spawn(o, Keys.D5, 800, 80);
                Ragdoll lowGlass = Spawn(o, Keys.D3, 1200, floor - 200);
                Color glassTorso = o.Get<Mat[]>("Mats")[2].Torso;
                o.Run(1);
                Assert.DoesNotContain(glass, Rags(o));
                Assert.Contains(o.Get<List<Part>>("parts"), p => p.C == glassTorso);
                Assert.Contains(metal, Rags(o));
                Assert.True(metal.Dizzy > 0, "le metal tombe de haut : etourdi");
                Assert.Contains(lowGlass, Rags(o));
                Assert.False(lowGlass.Dizzy > 0);
            }
        }

        [Fact]
        public void UnCoupTournantCasseLeCartonPasLeMetal()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                Ragdoll carton = Spawn(o, Keys.D1, 1000, floor - 40);
                Ragdoll metal = Spawn(o, Keys.D5, 800, floor - 40);
                // Both figures get 3 s to settle; then A changes the tool, and a left click at x
                // 900, between them, must break the carton at 1000 but not the metal at 800.
                o.Run(3);
                o.Key(Keys.A);
                o.MouseTo(900, floor - 40);
                o.Run(0.1);
                o.Click(MouseButtons.Left, 900, floor - 40);
                o.Run(0.4);
                Assert.DoesNotContain(carton, Rags(o));
                Assert.Contains(metal, Rags(o));
            }
        }

        [Fact]
        public void UneExplosionLeProjetteSelonSaMasse()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                Ragdoll carton = Spawn(o, Keys.D1, 890, floor - 30);
                Ragdoll metal = Spawn(o, Keys.D5, 1030, floor - 30);
                Ragdoll far = Spawn(o, Keys.D1, 1700, floor - 30);
                o.Run(3);
                o.MouseTo(960, floor - 24);
                // With the mouse at x 960, T then F are pressed. Carton and metal are both 70 px
                // away: within 4.5 s the carton's peak speed must pass 600 and twice the metal's,
                // while the figure at 1700 stays under 50.
                o.Key(Keys.T);
                o.Key(Keys.F);
                o.Run(2.5);
                double c = 0, m = 0, f = 0;
                for (int i = 0; i < 64 * 2; i++)
                {
                    o.Run(1 / 64.0);
                    c = Math.Max(c, carton.Speed()); m = Math.Max(m, metal.Speed()); f = Math.Max(f, far.Speed());
                }
                Assert.True(c > 600 && c > 2 * m, "carton " + c + " metal " + m);
                Assert.True(f < 50, "hors du souffle " + f);
            }
        }

        [Fact]
        public void IlRessortEntierParLAutrePortail()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                // A left click on the floor at x 900 and a right click on the left edge at y 400
                // make a portal pair. A figure falling from 600 must come out once, within 130 px
                // of the edge and 56 px of y 400, moving right.
                o.Click(MouseButtons.Left, 900, floor - 3);
                o.Click(MouseButtons.Right, 3, 400);
                o.Run(0.1);
                Ragdoll r = Spawn(o, Keys.D1, 900, 600);
                double fall = 0;
                // fall keeps the speed from the step just before Loops becomes 1. The loop stops
                // after at most 128 steps (2 s), and the exit speed must be no lower than fall.
                for (int s = 0; s < 128 && r.Loops == 0; s++) { fall = r.Speed(); o.Run(1 / 64.0); }
                Assert.Equal(1, r.Loops);
                for (int i = 0; i < 11; i++)
                {
                    Assert.InRange(r.X[i], 0, 130);
                    Assert.InRange(r.Y[i], 400 - 56, 400 + 56);
                    Assert.True(r.VX[i] > 0);
                }
                Assert.True(r.Speed() >= fall, "sortie " + r.Speed() + " entree " + fall);
            }
        }

        [Fact]
        public void UnPortailSansSonFrereNeLaissePasPasser()
        {
            using (var o = new TestOverlay())
            {
                int floor = Floor(o);
                o.Click(MouseButtons.Left, 900, floor - 3);
                Ragdoll r = Spawn(o, Keys.D1, 900, 600);
                o.Run(3);
                Assert.Equal(0, r.Loops);
                double low = 0;
                // The lowest extent is each point's Y plus its PR value. With a single portal the
                // figure must rest within 2 px of the floor instead of passing through.
                for (int i = 0; i < 11; i++) low = Math.Max(low, r.Y[i] + o.Get<double[]>("PR")[i]);
                Assert.InRange(low, floor - 2, floor + 0.01);
            }
        }

        [Fact]
        public void EOuLeClicMilieuLAttrapeEtSupprLEnleve()
        {
            using (var o = new TestOverlay())
            {
                Ragdoll r = Spawn(o, Keys.D1, 900, 600);
                o.Run(2);
                o.MouseTo(r.X[0], r.Y[0]);
                // Holding E with the mouse on the head drags that point, so after 0.5 s its Y is
                // 300; releasing E clears grabRag.
                o.Down(Keys.E);
                o.MouseTo(900, 300);
                o.Run(0.5);
                Assert.Equal(300, r.Y[0], 0);
                o.Up(Keys.E);
                Assert.Null(o.Get<Ragdoll>("grabRag"));
                o.Run(2);
                // A middle press on point 2 grabs the same figure. After release, Delete with the
                // mouse over it empties rags within one frame.
                o.Press(MouseButtons.Middle, r.X[2], r.Y[2]);
                Assert.Same(r, o.Get<Ragdoll>("grabRag"));
                o.Release(MouseButtons.Middle);
                o.MouseTo(r.X[2], r.Y[2]);
                o.Key(Keys.Delete);
                o.Run(1 / 64.0);
                Assert.Empty(Rags(o));
            }
        }

        [Fact]
        public void DeuxBonhommesAuMemeEndroitSEcartent()
        {
            using (var o = new TestOverlay())
            {
                // Two figures spawned on the same spot must end with their point 2 more than 10 px
                // apart.
                Ragdoll a = Spawn(o, Keys.D1, 900, 700), b = Spawn(o, Keys.D1, 900, 700);
                o.Run(2);
                Assert.True(Math.Abs(a.X[2] - b.X[2]) > 10, "bassins " + a.X[2] + " / " + b.X[2]);
            }
        }

        [Fact]
        public void DesJambesCroiseesSeDecroisentEtLeCorpsNeGlissePas()
        {
            using (var o = new TestOverlay())
            {
                Ragdoll r = Spawn(o, Keys.D1, 900, 700);
                o.Run(4);
                double x = r.X[2];
                // genou et pied gauches passes un peu a droite, et inversement
                r.X[7] = x + 3; r.X[9] = x - 3; r.X[8] = x + 4; r.X[10] = x - 4;
                o.Run(4);
                Assert.True(r.X[9] > r.X[7] && r.X[10] > r.X[8], "jambes encore croisees");
                Assert.True(Math.Abs(r.X[2] - x) < 8, "glisse de " + (r.X[2] - x));
            }
        }

        /// <summary>
        /// Box starts are truncated and the loops stop at the box edges, so the box must lie inside
        /// the bitmap or GetPixel throws.
        /// </summary>
        static int Count(Bitmap c, RectangleF box, Func<Color, bool> ok)
        {
            int n = 0;
            for (int y = (int)box.Top; y < box.Bottom; y++)
                for (int x = (int)box.Left; x < box.Right; x++) if (ok(c.GetPixel(x, y))) n++;
            return n;
        }

        [Fact]
        public void IlEstDessineDansSaMatiereAvecSonVisageEtLeChapeau()
        {
            using (var o = new TestOverlay())
            {
                Ragdoll r = Spawn(o, Keys.D5, 300, 700);
                o.Run(4);
                Color torso = o.Get<Mat[]>("Mats")[4].Torso;
                var c = o.Get<Bitmap>("canvas");
                // A 40 by 42 box around the head point. Star pixels are exactly (255,230,90), and
                // white means exactly (255,255,255).
                var head = new RectangleF((float)r.X[0] - 20, (float)r.Y[0] - 30, 40, 42);
                Func<Color, bool> star = p => p.R == 255 && p.G == 230 && p.B == 90;
                Func<Color, bool> white = p => p.R == 255 && p.G == 255 && p.B == 255;
                o.Draw();
                // The pixel 15 px above point 2 must be exactly the torso colour of material 4.
                Assert.Equal(torso.ToArgb(), c.GetPixel((int)r.X[2], (int)r.Y[2] - 15).ToArgb());
                int none = Count(c, head, white);
                // There are no star pixels until Dizzy is set, and Surprise must raise the white
                // count above the baseline none.
                Assert.Equal(0, Count(c, head, star));
                r.Dizzy = 1;
                o.Draw();
                Assert.True(Count(c, head, star) > 0, "etoiles");
                r.Dizzy = 0; r.Surprise = 1;
                o.Draw();
                Assert.True(Count(c, head, white) > none, "yeux ronds");
                // le chapeau vient de DrawHat
                r.Surprise = 0;
                o.Draw();
                // Records the column through the head point without a hat, then sets the profile's
                // Hat to "cap" and expects at least one pixel in that column to change.
                var bare = new List<int>();
                for (int y = (int)head.Top; y < head.Bottom; y++) bare.Add(c.GetPixel((int)r.X[0], y).ToArgb());
                o.Get<Profile>("prof").Hat = "cap";
                o.Draw();
                bool changed = false;
                for (int y = (int)head.Top; y < head.Bottom; y++) changed |= c.GetPixel((int)r.X[0], y).ToArgb() != bare[y - (int)head.Top];
                Assert.True(changed, "chapeau");
            }
        }
    }
}

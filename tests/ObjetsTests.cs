/*
 * Drives the single-player overlay through keys and clicks, placing the mouse first, and checks
 * what appears and how it behaves over simulated time. It covers blocks and bombs with their fuses
 * and blasts, owned items, portals, weather, help, grabbing, deleting, clearing, slow motion, the
 * challenge, the sword, sound and quitting. The spawn helpers return the newest object, and Own
 * grants items in the profile because unowned ones are refused. Sounds uses an environment
 * variable log file, and F8 sends the key through xdotool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    public class ObjetsTests
    {
        static List<Obj> Objs(TestOverlay o) { return o.Get<List<Obj>>("objs"); }
        static int Floor(TestOverlay o) { return o.Get<int>("floorY"); }

        // Une touche pressee avec la souris en (x, y) ; rend le dernier objet apparu.
        static Obj At(TestOverlay o, Keys k, double x, double y)
        {
            o.MouseTo(x, y);
            o.Key(k);
            // LastOrDefault gives null on an empty list, which is how a refused spawn shows on a
            // fresh overlay. Otherwise it returns the previous last object.
            return Objs(o).LastOrDefault();
        }

        static Obj OnFloor(TestOverlay o, Keys k, double x) { return At(o, k, x, Floor(o)); }

        /// <summary>
        /// Adds each kind's name to the profile's owned items, which the item keys need before they
        /// spawn anything.
        /// </summary>
        static void Own(TestOverlay o, params Kind[] ks) { foreach (Kind k in ks) o.Get<Profile>("prof").Owned["item"].Add(k.ToString()); }

        // Le son remis, chaque son joue s'ajoute au fichier rendu.
        static string Sounds(TestOverlay o)
        {
            string f = Path.Combine(o.Dir, "sons.txt");
            // Played sound names go to the file named by PORTAIL_SOUND_LOG, and sfx's public Muted
            // field is cleared by reflection so that sounds play.
            Environment.SetEnvironmentVariable("PORTAIL_SOUND_LOG", f);
            object sfx = o.Get<object>("sfx");
            sfx.GetType().GetField("Muted").SetValue(sfx, false);
            return f;
        }
        /// <summary>
        /// An absent file reads as "", meaning no sound was logged.
        /// </summary>
        static string Read(string f) { return File.Exists(f) ? File.ReadAllText(f) : ""; }

        // F8 tel que le serveur X le voit, puis la boucle de messages jusqu'a ce que le mode change (2 s au plus).
        static bool F8(TestOverlay o)
        {
            bool before = o.Get<bool>("play");
            System.Diagnostics.Process.Start("xdotool", "key F8").WaitForExit();
            // Polls every 10 ms, pumping messages so the key event reaches the form. It stops at
            // the first change of play or after 2 s, and the return value shows whether F8
            // switched it.
            for (DateTime end = DateTime.Now.AddSeconds(2); o.Get<bool>("play") == before && DateTime.Now < end; System.Threading.Thread.Sleep(10))
                Application.DoEvents();
            return o.Get<bool>("play");
        }

        [Fact]
        public void BTKApparaissentSousLaSourisEtPFaitPleuvoirDixBlocs()
        {
            using (var o = new TestOverlay())
            {
                Assert.Equal(Kind.Block, At(o, Keys.B, 600, 300).K);
                Obj t = At(o, Keys.T, 800, 300), n = At(o, Keys.K, 1000, 300);
                Assert.Equal(new[] { Kind.Tnt, Kind.Nuke }, new[] { t.K, n.K });
                Assert.Equal(new[] { 800.0, 300 }, new[] { t.X, t.Y });
                o.Key(Keys.P);
                // P adds ten blocks to the one from B, making 11.
                Assert.Equal(11, Objs(o).Count(b => b.K == Kind.Block));
            }
        }

        [Fact]
        public void FAllumeLaTntLaPlusProcheQuiSauteAuBoutDeSaMecheEtXAllumeLeReste()
        {
            using (var o = new TestOverlay())
            {
                Obj near = OnFloor(o, Keys.T, 500), far = OnFloor(o, Keys.T, 1000), nuke = OnFloor(o, Keys.K, 1500);
                // The mouse at 540 is 40 px from the TNT at 500 and 460 px from the one at 1000,
                // so F lights only the near one.
                o.MouseTo(540, Floor(o) - 100);
                o.Key(Keys.F);
                Assert.True(near.Lit && !far.Lit && !nuke.Lit);
                // Its fuse ends between 2.5 s and 2.7 s.
                o.Run(2.5);
                Assert.False(near.Dead);
                o.Run(0.2);
                Assert.True(near.Dead);
                o.Key(Keys.X);
                Assert.True(far.Lit && nuke.Lit);
                // la nuke attend au moins 3 s
                o.Run(2.9);
                Assert.False(nuke.Dead);
                // By 3.1 s after X the nuke has exploded and started the flash.
                o.Run(0.2);
                Assert.True(nuke.Dead && o.Get<double>("flashT") > 0);
            }
        }

        [Fact]
        public void UnSouffleCasseLesBlocsDansLes45CentiemesDeSonRayonQuiEstPlusGrandPourLaMega()
        {
            using (var o = new TestOverlay())
            {
                Own(o, Kind.Mega);
                // The expected deaths bound the blast ranges. The TNT at 400 breaks the block 80
                // px away but not the one 100 px away, and the W object at 1300 breaks one 130 px
                // away.
                OnFloor(o, Keys.T, 400);
                Obj inside = OnFloor(o, Keys.B, 320), outside = OnFloor(o, Keys.B, 500);
                OnFloor(o, Keys.W, 1300);
                Obj megaBlock = OnFloor(o, Keys.B, 1430);
                o.Key(Keys.X);
                o.Run(2);
                Assert.Equal(new[] { true, false, true }, new[] { inside.Dead, outside.Dead, megaBlock.Dead });
            }
        }

        [Fact]
        public void UneExplosionAllumeLesBombesProchesEtPasLesAutres()
        {
            using (var o = new TestOverlay())
            {
                Obj far = OnFloor(o, Keys.T, 800), near = OnFloor(o, Keys.T, 550), first = OnFloor(o, Keys.T, 400);
                // The mouse is still at (400, floor) from the last OnFloor, so F lights the TNT at
                // 400. By 2.7 s its blast lights the one 150 px away but not the one 400 px away.
                o.Key(Keys.F);
                o.Run(2.7);
                Assert.True(first.Dead && near.Lit && !far.Lit);
            }
        }

        [Fact]
        public void WCVYFontApparaitreLesObjetsPossedesEtLaFuseeMonteAvantDeSauter()
        {
            using (var o = new TestOverlay())
            {
                Own(o, Kind.Mega, Kind.Cluster, Kind.Rocket, Kind.Hole);
                Keys[] keys = { Keys.W, Keys.C, Keys.V, Keys.Y };
                Kind[] kinds = { Kind.Mega, Kind.Cluster, Kind.Rocket, Kind.Hole };
                // Spawned on the floor at 200, 600, 1000 and 1400 px, so the third object, index
                // 2, is the rocket.
                for (int i = 0; i < 4; i++) Assert.Equal(kinds[i], OnFloor(o, keys[i], 200 + 400 * i).K);
                Obj rocket = Objs(o)[2];
                o.MouseTo(rocket.X, rocket.Y);
                o.Key(Keys.F);
                // Lit by F with the mouse on it, the rocket rises more than 600 px within 1.5 s
                // and is gone by 2 s.
                o.Run(1.5);
                Assert.True(rocket.Y < Floor(o) - 600, "fusee a " + rocket.Y);
                o.Run(0.5);
                Assert.True(rocket.Dead);
            }
        }

        [Fact]
        public void LaBombeGrappeLanceSixMinisQuiSautentToutes()
        {
            using (var o = new TestOverlay())
            {
                Own(o, Kind.Cluster);
                Obj c = OnFloor(o, Keys.C, 900);
                o.Key(Keys.F);
                // The cluster explodes by 2.65 s leaving six lit minis, and 2.5 s later every
                // object is gone.
                o.Run(2.65);
                Assert.True(c.Dead);
                Assert.Equal(6, Objs(o).Count(m => m.K == Kind.Mini && m.Lit));
                o.Run(2.5);
                Assert.Empty(Objs(o));
            }
        }

        [Fact]
        public void LeTrouNoirAvaleObjetsEtBonhommesLesCompteEtSeReferme()
        {
            using (var o = new TestOverlay())
            {
                Own(o, Kind.Hole);
                // The hole floats 160 px above the floor. The block under it, the TNT 120 px right
                // and the figure 120 px left are swallowed within 4 s, but the block at 1500 is
                // not.
                Obj hole = At(o, Keys.Y, 900, Floor(o) - 160);
                OnFloor(o, Keys.B, 900);
                OnFloor(o, Keys.T, 1020);
                At(o, Keys.N, 780, Floor(o) - 100);
                Obj far = OnFloor(o, Keys.B, 1500);
                o.Run(4);
                Assert.Empty(o.Get<List<Ragdoll>>("rags"));
                Assert.Equal(new[] { hole, far }, Objs(o));
                // The profile's swallow stat counts all three: block, TNT and figure.
                Assert.Equal(3, o.Get<Profile>("prof").Stats["swallow"]);
                // After 2.1 s more the hole itself is gone.
                o.Run(2.1);
                Assert.Equal(new[] { far }, Objs(o));
            }
        }

        [Fact]
        public void UnObjetNonPossedeEstRefuseAvecLeNiveauEtLaBoutique()
        {
            using (var o = new TestOverlay())
            {
                // With nothing owned, Y spawns nothing, and the toast names the level from
                // UnlockLvl[3] and the shop key.
                Assert.Null(At(o, Keys.Y, 900, 500));
                string toast = o.Get<string>("toast");
                Assert.Contains("niveau " + o.Get<int[]>("UnlockLvl")[3], toast);
                Assert.Contains("boutique (U)", toast);
            }
        }

        [Fact]
        public void LesClicsPosentLesPortailsAvecTraineeSonEtSurpriseEtLesObjetsLesTraversent()
        {
            using (var o = new TestOverlay())
            {
                int fl = Floor(o);
                At(o, Keys.N, 450, fl - 100);
                Ragdoll r = o.Get<List<Ragdoll>>("rags")[0];
                // One second lets the figure land before the shots.
                o.Run(1);
                string log = Sounds(o);
                // A left click near the floor puts the first portal on the floor at x 400 with
                // normal up. A right click at x 60 puts the second on the left edge with normal
                // +1.
                o.Click(MouseButtons.Left, 400, fl - 50);
                o.Click(MouseButtons.Right, 60, 300);
                Portal[] p = o.Get<Portal[]>("portals");
                Assert.Equal(new[] { 400.0, fl, 0, -1 }, new[] { p[0].X, p[0].Y, p[0].NX, p[0].NY });
                Assert.Equal(new[] { 0.0, 1, 0 }, new[] { p[1].X, p[1].NX, p[1].NY });
                // The figure near the floor portal gets Surprise 1.2, and a type 4 particle ends
                // at the portal's point.
                Assert.Equal(1.2, r.Surprise);
                Assert.Contains(o.Get<List<Part>>("parts"), t => t.Type == 4 && t.X2 == 400 && t.Y2 == fl);
                Assert.Contains("shotb.wav", Read(log));
                Assert.Contains("shoto.wav", Read(log));
                // A block dropped over the floor portal passes through it within 0.6 s, which
                // Loops counts.
                Obj b = At(o, Keys.B, 400, fl - 300);
                o.Run(0.6);
                Assert.True(b.Loops > 0);
                // Space removes both portals.
                o.Key(Keys.Space);
                Assert.True(p[0] == null && p[1] == null);
            }
        }

        [Fact]
        public void UnPortalSEloigneDeSonFrereSurLeMemeBord()
        {
            using (var o = new TestOverlay())
            {
                int fl = Floor(o), w = o.Get<int>("W");
                Portal[] p = o.Get<Portal[]>("portals");
                o.Click(MouseButtons.Left, 400, fl - 50);
                o.Click(MouseButtons.Right, 420, fl - 50);
                // A second portal shot 20 px from the first on the same edge ends 118 px from it:
                // 400 + 118 = 518.
                Assert.Equal(518, p[1].X, 3);
                // au bout du bord il passe de l'autre cote
                o.Click(MouseButtons.Left, w - 10, fl - 5);
                o.Click(MouseButtons.Right, w - 5, fl - 3);
                // The expected value is W - 60 - 118, 118 px to the left of W - 60, since there is
                // no room on the right.
                Assert.Equal(w - 60 - 118, p[1].X, 3);
            }
        }

        [Fact]
        public void OFaitTournerLesQuatreMeteos()
        {
            using (var o = new TestOverlay())
            {
                // Four O presses cycle rain, snow, storm and fair weather, each named in the
                // toast. A fifth returns to rain, whose drops appear within 0.5 s.
                foreach (string name in new[] { "pluie", "neige", "orage", "beau temps" })
                {
                    o.Key(Keys.O);
                    Assert.Contains(name, o.Get<string>("toast"));
                }
                o.Key(Keys.O);
                o.Run(0.5);
                Assert.NotEmpty(o.Get<List<Drop>>("drops"));
            }
        }

        [Fact]
        public void HMontreLAideQuiCiteLesTouchesEchapLaCacheAvantDeQuitterLeJeuEtF8LeRamene()
        {
            using (var o = new TestOverlay())
            {
                string text = string.Join("\n", o.Get<string[]>("FullHelp"));
                // Each key letter must appear as a whole word in FullHelp.
                foreach (char k in "BTKLUIWCVYOJPNADFXERHM") Assert.Matches(@"\b" + k + @"\b", text);
                // Help starts shown, so the first H hides it and the second shows it again. Draw
                // then runs once with help on screen.
                o.Key(Keys.H);
                Assert.False(o.Get<bool>("help"));
                o.Key(Keys.H);
                o.Draw();
                // The first Escape only closes help, and the second leaves play.
                o.Key(Keys.Escape);
                Assert.False(o.Get<bool>("help"));
                Assert.True(o.Get<bool>("play"));
                o.Key(Keys.Escape);
                Assert.False(o.Get<bool>("play"));
                // F8 ramene le jeu, puis le bureau
                Assert.True(F8(o));
                Assert.False(F8(o));
            }
        }

        [Fact]
        public void LeCadeauDuJourLanceDesConfettis()
        {
            using (var o = new TestOverlay())
            {
                o.Key(Keys.I);
                // Draw lays out the panel, so panelRect holds its bounds before the click.
                o.Draw();
                var r = o.Get<System.Drawing.RectangleF>("panelRect");
                int before = o.Get<List<Part>>("parts").Count;
                // The click point is 92 px left of the panel's right edge and 104 px below its
                // top, and it must add at least 50 particles.
                o.Click(MouseButtons.Left, r.Right - 20 - 72, r.Y + 72 + 32);
                Assert.True(o.Get<List<Part>>("parts").Count - before >= 50);
            }
        }

        [Fact]
        public void EOuLeClicMilieuAttrapeEtTraineUnObjet()
        {
            using (var o = new TestOverlay())
            {
                Obj b = OnFloor(o, Keys.B, 600);
                // Holding E grabs the block under the mouse at 600 and drags it to within 20 px of
                // the mouse in 0.5 s. Releasing E lets go.
                o.Down(Keys.E);
                o.MouseTo(900, 400);
                o.Run(0.5);
                Assert.True(Math.Abs(b.X - 900) < 20 && Math.Abs(b.Y - 400) < 20, b.X + "," + b.Y);
                o.Up(Keys.E);
                Assert.Null(o.Get<Obj>("grabbed"));
                // Pressing the middle button on the block grabs it the same way until release.
                o.Press(MouseButtons.Middle, b.X, b.Y);
                Assert.Same(b, o.Get<Obj>("grabbed"));
                o.Release(MouseButtons.Middle);
                Assert.Null(o.Get<Obj>("grabbed"));
            }
        }

        [Fact]
        public void SupprEnleveLObjetOuLeBonhommeSousLaSouris()
        {
            using (var o = new TestOverlay())
            {
                Obj b = OnFloor(o, Keys.B, 600);
                // Delete removes the object under the mouse, which OnFloor left on the block, then
                // the figure spawned at (1200, 500).
                o.Key(Keys.Delete);
                Assert.True(b.Dead);
                At(o, Keys.N, 1200, 500);
                o.Key(Keys.Delete);
                Assert.True(o.Get<List<Ragdoll>>("rags")[0].Dead);
            }
        }

        [Fact]
        public void REffaceToutEtMajRAussiLesConstructions()
        {
            using (var o = new TestOverlay())
            {
                OnFloor(o, Keys.B, 600);
                o.Click(MouseButtons.Left, 400, 500);
                // EnsureGrid makes the grid exist, so a cell can be set before R.
                o.Call("EnsureGrid");
                byte[,] grid = o.Get<byte[,]>("grid");
                grid[3, 3] = 1;
                // R clears objects and portals but keeps built cells. Shift+R clears the grid too.
                o.Key(Keys.R);
                Assert.Empty(Objs(o));
                Assert.Null(o.Get<Portal[]>("portals")[0]);
                Assert.Equal(1, grid[3, 3]);
                o.Key(Keys.R | Keys.Shift);
                Assert.Equal(0, grid[3, 3]);
            }
        }

        [Fact]
        public void LRalentitLeTemps()
        {
            using (var o = new TestOverlay())
            {
                o.Key(Keys.L);
                // L toggles the time scale between 0.25 and 1.
                Assert.Equal(0.25, o.Call("TimeScale"));
                o.Key(Keys.L);
                Assert.Equal(1.0, o.Call("TimeScale"));
            }
        }

        [Fact]
        public void DLanceLeDefiEtUnBlocQuiTombeSurLaCibleMarque()
        {
            using (var o = new TestOverlay())
            {
                o.Key(Keys.D);
                // D starts the challenge, and 0.5 s lets the target appear before it is read.
                o.Run(0.5);
                var t = o.Get<System.Drawing.PointF>("target");
                // A block spawned 100 px above the target lands on it within 0.5 s, scores 1 and
                // moves the target.
                At(o, Keys.B, t.X, t.Y - 100);
                o.Run(0.5);
                Assert.Equal(1, o.Get<int>("score"));
                Assert.NotEqual(t, o.Get<System.Drawing.PointF>("target"));
            }
        }

        [Fact]
        public void ALEpeeEtUnClicFrappentEtLancentCeQuiEstAPortee()
        {
            using (var o = new TestOverlay())
            {
                Obj b = OnFloor(o, Keys.B, 600);
                // un bonhomme en bois debout depuis plusieurs secondes
                Ragdoll r = BonhommeTests.Spawn(o, Keys.D2, 1200, Floor(o) - 40);
                // Six seconds let the figure stand before the sword is used.
                o.Run(6);
                // One A selects the sword; two select construction.
                o.Key(Keys.A);
                // la lame tourne dans le sens des aiguilles d'une montre : a gauche, elle monte
                o.Click(MouseButtons.Left, 700, b.Y);
                // The click is 100 px to the right of the block, so the upward sweep lifts it more
                // than 100 px within 0.3 s.
                o.Run(0.3);
                Assert.True(b.Y < Floor(o) - 100, "bloc a " + b.Y);
                // le coup tournant du clic droit le lance aussi
                double x = r.X[2], y = r.Y[2], d = 0;
                // The mouse moves 80 px left of the figure's point 2 and waits 0.1 s before the
                // right click. The loop then keeps the largest Manhattan distance point 2 moves
                // over 40 steps of 1/64 s.
                o.MouseTo(x - 80, y);
                o.Run(0.1);
                o.Click(MouseButtons.Right, x - 80, y);
                for (int i = 0; i < 40; i++) { o.Run(1 / 64.0); d = Math.Max(d, Math.Abs(r.X[2] - x) + Math.Abs(r.Y[2] - y)); }
                Assert.True(d > 100, "bonhomme deplace de " + d);
            }
        }

        [Fact]
        public void MCoupeLeSonEtRienNeJoueAlors()
        {
            using (var o = new TestOverlay())
            {
                string log = Sounds(o);
                // While muted, a spawn writes nothing to the log. Once unmuted, the same spawn
                // logs pop.wav.
                o.Key(Keys.M);
                At(o, Keys.B, 600, 300);
                Assert.Equal("", Read(log));
                o.Key(Keys.M);
                At(o, Keys.B, 900, 300);
                Assert.Contains("pop.wav", Read(log));
            }
        }

        [Fact]
        public void CtrlQFermeLeJeu()
        {
            var o = new TestOverlay();
            // Ctrl+Q disposes the overlay, which is why this test has no using block.
            o.Key(Keys.Q | Keys.Control);
            Assert.True(o.IsDisposed);
        }
    }
}

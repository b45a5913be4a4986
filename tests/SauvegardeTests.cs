/*
 * Saves and reloads the world file sauvegarde.txt and the profile file profil.txt. One overlay
 * builds state and saves with Ctrl+S or by closing, then a second overlay on the same folder is
 * compared with it field by field. Other tests cover missing and damaged files, the self-test
 * leaving profil.txt unchanged, and a demo Overlay run under a temporary XDG_CONFIG_HOME that must
 * leave existing files byte for byte as written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    /// <summary>
    /// The world (sauvegarde.txt) and the profile (profil.txt) written and read back.
    /// A second overlay on the same folder reads both in its OnShown, as the program does at start.
    /// </summary>
    public class SauvegardeTests
    {
        /// <summary>
        /// A new Guid per call keeps each test's folder apart from the folders of other tests and
        /// earlier runs.
        /// </summary>
        static string NewDir() { return Path.Combine(Path.GetTempPath(), "pb_save_" + Guid.NewGuid().ToString("N")); }

        /// <summary>
        /// Ctrl+S arrives as a single Keys value combining S with the Control modifier.
        /// </summary>
        static void CtrlS(TestOverlay o) { o.Key(Keys.S | Keys.Control); }

        [Fact]
        public void CtrlSSauveLesTuilesLesObjetsEtLesBonhommesQuUnNouvelOverlayRelitEgaux()
        {
            string dir = NewDir();
            // une culture a virgule decimale ne doit rien changer au fichier
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // fr-FR writes decimals with a comma, yet the second overlay must read back equal
            // doubles, so the file cannot depend on the current culture. The finally block
            // restores the culture.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                List<Obj> objs;
                List<Ragdoll> rags;
                byte[,] grid;
                using (TestOverlay a = new TestOverlay(dir))
                {
                    // outil construction (A deux fois), bloc 6 (trampoline), un clic gauche
                    a.Key(Keys.A); a.Key(Keys.A); a.Key(Keys.D6);
                    // Press, run one 1/64 s step, then release, so the held button is handled by a
                    // world step before it is let go.
                    a.Press(MouseButtons.Left, 300, 300); a.Run(1 / 64.0); a.Release(MouseButtons.Left);
                    a.Key(Keys.A);
                    a.MouseTo(500, 200); a.Key(Keys.B);
                    // Gives the first object a horizontal speed, so a nonzero VX has to survive
                    // the round trip.
                    a.Get<List<Obj>>("objs")[0].VX = 250;
                    a.MouseTo(700, 200); a.Key(Keys.T); a.Key(Keys.F);
                    a.MouseTo(900, 200); a.Key(Keys.D3); a.Key(Keys.N);
                    // 0.2 s of simulation, after which the TNT is lit with a fuse still running
                    // and the ragdoll has moved.
                    a.Run(0.2);
                    // le dossier manquant est recree
                    Directory.Delete(dir, true);
                    CtrlS(a);
                    // The toast confirms a manual save.
                    Assert.Equal("Partie sauvegardee", a.Get<string>("toast"));
                    objs = a.Get<List<Obj>>("objs");
                    rags = a.Get<List<Ragdoll>>("rags");
                    grid = a.Get<byte[,]>("grid");
                }
                // Cells are 40 px, so the click at (300, 300) landed in cell [7, 7], which holds
                // block 6.
                Assert.Equal(6, grid[300 / 40, 300 / 40]);
                Assert.Contains(objs, o => o.K == Kind.Tnt && o.Lit && o.Fuse > 0);
                Assert.Single(rags);
                Assert.Equal(2, rags[0].M);

                using (TestOverlay b = new TestOverlay(dir))
                {
                    List<Obj> objs2 = b.Get<List<Obj>>("objs");
                    // Objects are compared in order on kind, position, speed, lit state and fuse.
                    Assert.Equal(objs.Select(o => new object[] { o.K, o.X, o.Y, o.VX, o.VY, o.Lit, o.Fuse }),
                        objs2.Select(o => new object[] { o.K, o.X, o.Y, o.VX, o.VY, o.Lit, o.Fuse }));
                    List<Ragdoll> rags2 = b.Get<List<Ragdoll>>("rags");
                    Assert.Single(rags2);
                    Assert.Equal(rags[0].M, rags2[0].M);
                    Assert.Equal(rags[0].X, rags2[0].X);
                    Assert.Equal(rags[0].Y, rags2[0].Y);
                    // a l'arret : positions precedentes = positions
                    Assert.Equal(rags2[0].X, rags2[0].PX);
                    Assert.Equal(rags2[0].Y, rags2[0].PY);
                    // Cast flattens each 2D grid row by row for an element-wise comparison.
                    Assert.Equal(grid.Cast<byte>(), b.Get<byte[,]>("grid").Cast<byte>());
                }
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Closing writes the world without changing the toast, and the next overlay loads exactly
        /// one Block.
        /// </summary>
        [Fact]
        public void LaFermetureSauveLeMondeSansMessage()
        {
            string dir = NewDir();
            try
            {
                using (TestOverlay a = new TestOverlay(dir))
                {
                    a.MouseTo(500, 200); a.Key(Keys.B);
                    string toast = a.Get<string>("toast");
                    a.Close();
                    Assert.Equal(toast, a.Get<string>("toast"));
                }
                using (TestOverlay b = new TestOverlay(dir))
                    Assert.Equal(Kind.Block, b.Get<List<Obj>>("objs").Single().K);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void LeProfilRevientEgalMemeAvecDesSeparateursDansLesTextesDesQuetes()
        {
            string dir = NewDir();
            try
            {
                Profile p;
                using (TestOverlay a = new TestOverlay(dir))
                {
                    p = a.Get<Profile>("prof");
                    p.Xp = 37; p.Streak = 4; p.Coins = 1234; p.Level = 9;
                    p.Hat = "cap"; p.Sword = "laser"; p.PortalSet = "vert";
                    // Day strings are stored as given, without zero padding, and must come back
                    // identical.
                    p.Day = "2025-1-2"; p.LastDaily = "2025-1-1";
                    p.Owned["sword"].Add("laser"); p.Owned["portal"].Add("vert");
                    // au niveau 9, les objets speciaux sont tous gagnes (SyncUnlocks les donnerait au chargement)
                    p.Owned["item"].AddRange(a.Get<Kind[]>("UnlockKind").Select(k => k.ToString()));
                    p.Stats["tnt"] = 12; p.Stats["chests"] = 3;
                    p.Ach.Add("boum"); p.Ach.Add("coffres");
                    // The quest texts contain spaces, a colon, commas and trailing spaces, and all
                    // of them must be read back unchanged.
                    p.Quests.Add(new Quest { S = "tnt", N = 5, T = "Fais sauter 5 TNT, vite : c'est l'heure", Done = true });
                    p.Quests.Add(new Quest { S = "chests", N = 2, T = "Ouvre 2 coffres,,  ", Done = false });
                    p.QBase["tnt"] = 7; p.QBase["chests"] = 1;
                    CtrlS(a);
                }
                using (TestOverlay b = new TestOverlay(dir))
                {
                    Profile q = b.Get<Profile>("prof");
                    Assert.Equal(new object[] { p.Xp, p.Streak, p.Coins, p.Level, p.Hat, p.Sword, p.PortalSet, p.Day, p.LastDaily },
                        new object[] { q.Xp, q.Streak, q.Coins, q.Level, q.Hat, q.Sword, q.PortalSet, q.Day, q.LastDaily });
                    Assert.Equal(p.Owned, q.Owned);
                    Assert.Equal(p.Stats, q.Stats);
                    Assert.Equal(p.Ach, q.Ach);
                    Assert.Equal(p.QBase, q.QBase);
                    Assert.Equal(p.Quests.Select(x => new object[] { x.S, x.N, x.T, x.Done }),
                        q.Quests.Select(x => new object[] { x.S, x.N, x.T, x.Done }));
                }
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// With no files, a new overlay has level 1, 60 coins and no objects. Damaged files keep
        /// those defaults instead of failing.
        /// </summary>
        [Fact]
        public void SansFichierOuAvecUnFichierIllisibleLesValeursParDefautRestent()
        {
            using (TestOverlay o = new TestOverlay())
            {
                Assert.Equal(1, o.Get<Profile>("prof").Level);
                Assert.Equal(60, o.Get<Profile>("prof").Coins);
                Assert.Empty(o.Get<List<Obj>>("objs"));

                // un fichier abime ne bloque pas le demarrage ; le profil lu a moitie n'est pas pris
                File.WriteAllText(Path.Combine(o.Dir, "profil.txt"), "Coins 500\nLevel deux\n");
                // Neither line yields an object or a ragdoll in the overlay that reads it.
                File.WriteAllText(Path.Combine(o.Dir, "sauvegarde.txt"), "o Caillou 1 2 0 0 False 0\nr 0 1,2\n");
                using (TestOverlay b = new TestOverlay(o.Dir))
                {
                    Assert.Equal(60, b.Get<Profile>("prof").Coins);
                    Assert.Empty(b.Get<List<Obj>>("objs"));
                    Assert.Empty(b.Get<List<Ragdoll>>("rags"));
                }
            }
        }

        [Fact]
        public void LAutoTestLaisseLeFichierDuProfilTelQuIlEtait()
        {
            using (TestOverlay o = new TestOverlay())
            {
                // Saves first so that profil.txt exists to compare against after SelfTest.
                CtrlS(o);
                string path = Path.Combine(o.Dir, "profil.txt");
                string before = File.ReadAllText(path);
                o.SelfTest();
                Assert.Equal(before, File.ReadAllText(path));
            }
        }

        [Fact]
        public void LaDemoJoueSansToucherALaSauvegardeNiAuProfilDuJoueur()
        {
            // The player files sit in home/PortailBureau, which the demo overlay uses once
            // XDG_CONFIG_HOME points at home. The finally block restores the variable.
            string home = NewDir(), dir = Path.Combine(home, "PortailBureau");
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "sauvegarde.txt"), "o Block 900 300 0 0 False 0\n");
            File.WriteAllText(Path.Combine(dir, "profil.txt"), "Xp 4\nCoins 62\n");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                // A plain Overlay in demo mode, without TestOverlay's temporary paths, so it
                // reaches the folder above.
                using (Overlay d = new Overlay(true))
                {
                    d.Show();
                    // la demo pose ses portails, blocs et TNT a 0,5 s
                    for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(15)) Application.DoEvents();
                    // objs is read by reflection because Overlay has no Get helper.
                    var objs = (List<Obj>)typeof(Overlay).GetField("objs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(d);
                    Assert.Contains(objs, o => o.K == Kind.Tnt);
                    // The saved block at X 900 does not appear in the demo's world.
                    Assert.DoesNotContain(objs, o => o.K == Kind.Block && o.X == 900);
                    d.Close();
                }
                // Both files must match byte for byte, so neither the demo nor its Close wrote to
                // them.
                Assert.Equal("o Block 900 300 0 0 False 0\n", File.ReadAllText(Path.Combine(dir, "sauvegarde.txt")));
                Assert.Equal("Xp 4\nCoins 62\n", File.ReadAllText(Path.Combine(dir, "profil.txt")));
            }
            finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config); Directory.Delete(home, true); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    /// <summary>
    /// The icons of the desktop as solids. The stand-in for Windows reads the desktop from the
    /// file named by PORTAIL_DESKTOP each time the overlay looks at it (on show, then every 0.7 s).
    /// </summary>
    public class BureauTests : IDisposable
    {
        readonly string file = Path.GetTempFileName();

        public BureauTests() { Environment.SetEnvironmentVariable("PORTAIL_DESKTOP", file); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PORTAIL_DESKTOP", null);
            File.Delete(file);
        }

        // The overlay shown over a desktop of these lines (icons "x y w h", windows "window x y w h").
        TestOverlay Over(params string[] lines)
        {
            File.WriteAllLines(file, lines);
            return new TestOverlay();
        }

        // The solids in screen coordinates.
        static List<Rectangle> Solids(TestOverlay o)
        {
            Rectangle scr = o.Get<Rectangle>("scr");
            return o.Get<List<Rectangle>>("solids").Select(r => new Rectangle(r.X + scr.X, r.Y + scr.Y, r.Width, r.Height)).ToList();
        }

        [Fact]
        public void LesIconesDuBureauSontDesSolides()
        {
            using (var o = Over("100 300 64 64", "300 300 48 72", "500 420 64 64"))
            {
                Assert.Equal(new[] { new Rectangle(100, 300, 64, 64), new Rectangle(300, 300, 48, 72), new Rectangle(500, 420, 64, 64) },
                    Solids(o));
                // Le bureau se vide (plus de fichier) : les solides suivent au releve suivant.
                File.Delete(file);
                o.Call("RefreshIcons");
                Assert.Empty(Solids(o));
            }
        }

        [Fact]
        public void UnBlocLacheAuDessusDUneIconeSePoseSurSonDessus()
        {
            using (var o = Over("600 500 64 64"))
            {
                o.MouseTo(632, 380);
                o.Key(Keys.B);
                o.Run(2);
                Obj b = o.Get<List<Obj>>("objs").Single(x => x.K == Kind.Block);
                Assert.True(b.Ground);
                Assert.Equal(500, b.Y + b.H / 2, 1);
                Assert.InRange(b.X, 600, 664);
            }
        }

        [Fact]
        public void UnPortailTireSurUneIconeSePoseSurSaFace()
        {
            using (var o = Over("800 400 64 64"))
            {
                o.Click(MouseButtons.Left, 840, 380);
                Portal p = o.Get<Portal[]>("portals")[0];
                Assert.Equal(new double[] { 832, 400, 0, -1 }, new double[] { p.X, p.Y, p.NX, p.NY });
                // Du cote droit, sur la face droite.
                o.Click(MouseButtons.Right, 884, 440);
                p = o.Get<Portal[]>("portals")[1];
                Assert.Equal(new double[] { 864, 432, 1, 0 }, new double[] { p.X, p.Y, p.NX, p.NY });
            }
        }

        [Fact]
        public void UneIconeSousUneFenetreNEstPasUnSolide()
        {
            string[] desk = { "100 300 64 64", "400 300 64 64", "700 300 64 64" };
            // La premiere fenetre couvre le centre de la premiere icone ; la seconde ne couvre qu'un
            // coin de la deuxieme, dont le centre (432, 332) reste visible.
            using (var o = Over(desk.Concat(new[] { "window 50 250 200 200", "window 300 200 120 120" }).ToArray()))
            {
                Assert.Equal(new[] { new Rectangle(400, 300, 64, 64), new Rectangle(700, 300, 64, 64) }, Solids(o));
                // La fenetre se ferme : l'icone redevient un solide.
                File.WriteAllLines(file, desk);
                o.Call("RefreshIcons");
                Assert.Equal(3, Solids(o).Count);
            }
        }
    }
}

/*
 * Checks the map chooser, which turns a click on a card into a key in Choice and hides itself on
 * Escape. It also checks the overlay's self-test report, whose numbers are read out with regular
 * expressions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    /// <summary>
    /// Exposes the form's protected mouse and key handlers, so tests can feed events without real
    /// input.
    /// </summary>
    internal class TestChoix : ChoixForm
    {
        public void ClickAt(int x, int y) { OnMouseClick(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
        public void Press(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
    }

    public class DemarrageTests
    {
        [Fact]
        public void LeChoixDeMapDonneLaCleDeLaCarteCliquee()
        {
            using (var f = new TestChoix())
            {
                f.Show();
                // deuxieme rangee, premiere carte : « Lune » (cartes de 184 x 178 a partir de (22, 86), 12 d'ecart)
                f.ClickAt(22 + 10, 86 + 178 + 12 + 10);
                Assert.Equal("lune", f.Choice);
            }
        }

        [Fact]
        public void EchapOuUnClicHorsDesCartesLaisseLeChoixVide()
        {
            using (var f = new TestChoix())
            {
                f.Show();
                f.ClickAt(5, 5);
                Assert.True(f.Visible);
                f.Press(Keys.Escape);
                Assert.Null(f.Choice);
                Assert.False(f.Visible);
            }
        }

        /// <summary>
        /// Returns the first capture group of pattern as an integer, and fails with the whole
        /// report when the pattern is absent.
        /// </summary>
        static int Num(string report, string pattern)
        {
            Match m = Regex.Match(report, pattern);
            Assert.True(m.Success, "absent du rapport : " + pattern + "\n" + report);
            return int.Parse(m.Groups[1].Value);
        }

        [Fact]
        public void LAutoTestMesureCeQuIlAnnonce()
        {
            string r;
            using (var o = new TestOverlay(show: false)) r = o.SelfTest();
            Assert.True(Num(r, @"hauteur du rebond=(-?\d+)") > 0);
            Assert.Contains("verre=0 bois=0 pierre=1", r);
            Match s = Regex.Match(r, @"blocs (\d+)->(\d+)  objets (\d+)->(\d+)  bonhommes (\d+)->(\d+)");
            Assert.True(s.Success, r);
            // i takes 1, 3 and 5, comparing each before count with its after count for blocks,
            // objects and figures.
            for (int i = 1; i <= 5; i += 2) Assert.Equal(s.Groups[i].Value, s.Groups[i + 1].Value);
            Assert.Equal(1, Num(r, @"score apres tir vers le but gauche = \d+-(\d+)"));
            Assert.Contains("nuke: encore la a 2.8s=True  explosee=True", r);
            Assert.True(Num(r, @"flocons=(\d+)") > 0);
            Assert.True(Num(r, @"pluie: gouttes=(\d+)") > 0);
        }
    }
}

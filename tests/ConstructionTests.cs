/*
 * Builds a tile grid with the overlay's construction tool and checks how tiles react to use. It
 * covers placing and breaking tiles, choosing a tile by key and by wheel, tiles that move dropped
 * blocks, and tiles that break or hold under impact and explosions. Each test starts from
 * Construction, which switches the tool and picks a tile. Place then clicks cells of 40 px, and
 * DropBlock spawns blocks that the simulation moves while Run advances time.
 */
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    public class ConstructionTests
    {
        // Outil construction (A deux fois), puis un bloc choisi au clavier.
        static TestOverlay Construction(Keys tile)
        {
            var o = new TestOverlay();
            o.Key(Keys.A);
            o.Key(Keys.A);
            Assert.Equal(2, o.Get<int>("tool"));
            o.Key(tile);
            return o;
        }

        /// <summary>
        /// Clicks the centre of grid cell (gx, gy), with cells 40 px square: cell (10, 15) is
        /// pressed at (420, 620). The button stays held for 1/64 s of simulated time before
        /// release.
        /// </summary>
        static void Place(TestOverlay o, MouseButtons b, int gx, int gy)
        {
            o.Press(b, gx * 40 + 20, gy * 40 + 20);
            o.Run(1 / 64.0);
            o.Release(b);
        }

        static byte Cell(TestOverlay o, int gx, int gy) { return o.Get<byte[,]>("grid")[gx, gy]; }

        [Fact]
        public void UnClicGauchePoseLeBlocChoisiEtUnClicDroitLeCasse()
        {
            using (var o = Construction(Keys.D2))
            {
                Place(o, MouseButtons.Left, 10, 15);
                Assert.Equal(2, Cell(o, 10, 15));
                Place(o, MouseButtons.Right, 10, 15);
                Assert.Equal(0, Cell(o, 10, 15));
                // 0 choisit le dixieme bloc, la molette revient au premier
                o.Key(Keys.D0);
                Assert.Equal(10, o.Get<int>("curTile"));
                // D0 selects tile 10, and one wheel notch down (-120) wraps from 10 back to 1.
                o.Wheel(-120);
                Assert.Equal(1, o.Get<int>("curTile"));
            }
        }

        /// <summary>
        /// Spawns a block at the mouse with B and returns it as the newest entry of the objects
        /// list.
        /// </summary>
        static Obj DropBlock(TestOverlay o, double x, double y)
        {
            o.MouseTo(x, y);
            o.Key(Keys.B);
            var objs = o.Get<System.Collections.Generic.List<Obj>>("objs");
            return objs[objs.Count - 1];
        }

        [Fact]
        public void TrampolineTapisEtVentilateurAgissentSurUnBloc()
        {
            using (var o = Construction(Keys.D6))
            {
                // Row GH - 1 is the bottom row of the grid, and its top edge is at row * 40.
                int row = o.Get<int>("GH") - 1, top = row * 40;
                Place(o, MouseButtons.Left, 5, row);
                o.Key(Keys.D7);
                for (int x = 15; x <= 22; x++) Place(o, MouseButtons.Left, x, row);
                o.Key(Keys.D9);
                Place(o, MouseButtons.Left, 35, row);

                // Each block falls onto its own tile: x 220 is the centre of column 5, 630 lies in
                // column 15 (the first of the row of tile 7), and 1420 is the centre of column 35.
                Obj bounced = DropBlock(o, 220, top - 200);
                Obj carried = DropBlock(o, 15 * 40 + 30, top - 30);
                Obj lifted = DropBlock(o, 35 * 40 + 20, top - 30);
                double startX = carried.X, highest = 1e9, liftedTop = 1e9;
                // 0.4 s lets the blocks land. The loop then steps 64 × 1/64 s, one second, keeping
                // the smallest Y reached, since screen Y grows downward.
                o.Run(0.4);
                for (int i = 0; i < 64; i++)
                {
                    o.Run(1 / 64.0);
                    highest = System.Math.Min(highest, bounced.Y);
                    liftedTop = System.Math.Min(liftedTop, lifted.Y);
                }

                Assert.True(top - highest > 300, "rebond " + (top - highest));
                Assert.True(carried.X - startX > 200, "tapis " + (carried.X - startX));
                Assert.True(top - liftedTop > 150, "ventilateur " + (top - liftedTop));
            }
        }

        [Fact]
        public void LeVerreCasseSousUnChocFortEtLaPierreResisteAUnePetiteExplosion()
        {
            using (var o = Construction(Keys.D3))
            {
                int row = o.Get<int>("GH") - 1;
                // un bloc lache de haut casse le verre, un bloc pose doucement non
                Place(o, MouseButtons.Left, 10, 20);
                Place(o, MouseButtons.Left, 20, 20);
                // Column 10 gets a block dropped from y 100, 700 px above the glass top at 800.
                // Column 20 gets one released only 40 px above it.
                DropBlock(o, 420, 100);
                DropBlock(o, 820, 760);
                o.Run(1);
                Assert.Equal(0, Cell(o, 10, 20));
                Assert.Equal(3, Cell(o, 20, 20));

                // une TNT entre une case de verre et une case de pierre, a deux cases de chacune
                Place(o, MouseButtons.Left, 30, row);
                o.Key(Keys.D1);
                Place(o, MouseButtons.Left, 34, row);
                // The TNT sits at x 1300, 80 px from the centre of column 30 (1220) and of column
                // 34 (1380), so both tiles take the same blast.
                o.MouseTo(32 * 40 + 20, row * 40);
                o.Key(Keys.T);
                // F lights the TNT, and 4 s covers its fuse and explosion.
                o.Key(Keys.F);
                o.Run(4);
                Assert.Equal(0, Cell(o, 30, row));
                Assert.Equal(1, Cell(o, 34, row));
            }
        }
    }
}

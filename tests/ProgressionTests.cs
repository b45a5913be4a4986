using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PortailBureau.Tests
{
    /// <summary>
    /// Coins, shop, chests, quests, achievements: through the U and I keys, Draw() and clicks on
    /// the buttons as DrawShop, DrawQuests and DrawReveal lay them out.
    /// </summary>
    public class ProgressionTests
    {
        /// <summary>
        /// Returns the Profile the overlay holds, so values the test sets through it, such as Coins
        /// or Level, are the ones the overlay's handlers then use.
        /// </summary>
        static Profile Prof(TestOverlay o) { return o.Get<Profile>("prof"); }
        /// <summary>
        /// Renders a frame before reading panelRect, because the panel rectangle is laid out while
        /// drawing.
        /// </summary>
        static RectangleF Panel(TestOverlay o) { o.Draw(); return o.Get<RectangleF>("panelRect"); }
        /// <summary>
        /// Redraws before clicking so the hit areas match the panel and tab now shown, then moves
        /// the mouse to p and sends a left button down and up.
        /// </summary>
        static void At(TestOverlay o, PointF p) { o.Draw(); o.Click(MouseButtons.Left, p.X, p.Y); }

        // DrawShop: tabs of 120 px every 128 px; cards of 152 px every 164 px, 222 px a row, button at +144.
        static PointF Tab(TestOverlay o, int t) { var P = Panel(o); return new PointF(P.X + 80 + t * 128, P.Y + 87); }
        /// <summary>
        /// Centre of card i's buy button, in a grid whose column count depends on the panel width.
        /// For a 700 px wide panel, (700-28)/164 gives 4 columns, so card 5 sits in column 1 of row
        /// 1, at X+260 and Y+503.
        /// </summary>
        static PointF Card(TestOverlay o, int i)
        {
            var P = Panel(o);
            // Math.Max keeps at least one column when the panel is narrower than 192 px, so i %
            // cols never divides by zero.
            int cols = Math.Max(1, (int)((P.Width - 28) / 164));
            return new PointF(P.X + 96 + (i % cols) * 164, P.Y + 281 + (i / cols) * 222);
        }
        // DrawQuests: the daily gift (row -1), then the quests, buttons on the right.
        static PointF QuestBtn(TestOverlay o, int i)
        {
            var P = Panel(o);
            // Row -1 is the daily gift at Y+104. Quest i is 106 px lower, plus 74 px per quest, so
            // quest 1 is at Y+284.
            return new PointF(P.Right - 92, P.Y + 104 + (i < 0 ? 0 : 106 + 74 * i));
        }
        // DrawReveal: the closing button of either layout (prize or coins) covers this point.
        static PointF RevealClose(TestOverlay o)
        {
            // The reveal box's top is floorY/2 - 220 but never above 70. The click point is 402 px
            // below that top and 40 px right of the screen centre.
            return new PointF(o.Get<int>("W") / 2f + 40, Math.Max(70, o.Get<int>("floorY") / 2f - 220) + 402);
        }
        /// <summary>
        /// Sums the rewards of achievements that are in the profile now but were not in before, so
        /// coin checks can allow for anything the same click unlocked. AchId and AchReward are read
        /// as parallel arrays by index.
        /// </summary>
        static int AchPaid(TestOverlay o, HashSet<string> before)
        {
            var ids = o.Get<string[]>("AchId");
            return ids.Select((id, i) => Prof(o).Ach.Contains(id) && !before.Contains(id) ? o.Get<int[]>("AchReward")[i] : 0).Sum();
        }

        /// <summary>
        /// With only the default 60 coins, neither the first chest card nor a direct OpenChest(2)
        /// spends coins, starts a reveal, counts a chest or adds to the single owned sword.
        /// </summary>
        [Fact]
        public void UnCoffreSansAssezDePiecesNeChangeRien()
        {
            using (var o = new TestOverlay())
            {
                o.Key(Keys.U);
                At(o, Card(o, 0));
                // Also calls OpenChest directly, so the coin check is exercised without the shop
                // button.
                o.Call("OpenChest", 2);
                Assert.Equal(60, Prof(o).Coins);
                Assert.False(o.Get<bool>("revealOn"));
                Assert.False(Prof(o).Stats.ContainsKey("chests"));
                Assert.Single(Prof(o).Owned["sword"]);
            }
        }

        /// <summary>
        /// Sixty paid openings, cycling over the first three chests, must each yield either an
        /// unowned cosmetic of the drawn rarity or that rarity's consolation coins, and both
        /// outcomes must occur.
        /// </summary>
        [Fact]
        public void UnCoffreDonneUnCosmetiqueNonPossedeDeSaRareteOuPaieSesPieces()
        {
            using (var o = new TestOverlay())
            {
                var odds = o.Get<int[][]>("ChestOdds");
                // Each chest's odds row is a set of percentages that must total 100.
                Assert.All(odds, row => Assert.Equal(100, row.Sum()));
                int[] price = o.Get<int[]>("ChestPrice"), consolation = { 30, 90, 220, 550, 1400 };
                // Enough coins that sixty openings never run short.
                Prof(o).Coins = 200000;
                o.Key(Keys.U);
                bool prize = false, coins = false;
                for (int n = 0; n < 60; n++)
                {
                    // ci cycles through chests 0, 1 and 2, and before is the balance just ahead of
                    // this opening.
                    int ci = n % 3, before = Prof(o).Coins;
                    // Copies every owned list, because the click adds the prize to the profile's
                    // lists and the check needs the state from before it.
                    var owned = Prof(o).Owned.ToDictionary(kv => kv.Key, kv => new List<string>(kv.Value));
                    var ach = new HashSet<string>(Prof(o).Ach);
                    At(o, Card(o, ci));
                    Assert.True(o.Get<bool>("revealOn"));
                    int rar = o.Get<int>("revealRar");
                    // The drawn rarity must have a nonzero chance for this chest.
                    Assert.True(odds[ci][rar] > 0);
                    var c = o.Get<Cosm>("revealPrize");
                    int paid = AchPaid(o, ach);
                    // A null prize means the coins outcome, paying by rarity from consolation;
                    // rarity 2, for example, pays 220.
                    if (c != null)
                    {
                        prize = true;
                        Assert.Equal(rar, c.Rar);
                        Assert.NotEqual("none", c.Id);
                        Assert.DoesNotContain(c.Id, owned[c.Type]);
                        Assert.Contains(c.Id, Prof(o).Owned[c.Type]);
                        // The price is taken once, and any achievement reward earned by this
                        // opening is added back.
                        Assert.Equal(before - price[ci] + paid, Prof(o).Coins);
                    }
                    else
                    {
                        coins = true;
                        Assert.Equal(consolation[rar], o.Get<int>("revealCoins"));
                        Assert.Equal(before - price[ci] + consolation[rar] + paid, Prof(o).Coins);
                    }
                    // once the reveal answers, the shop's button under it does not open a second chest
                    int after = Prof(o).Coins;
                    // Advances the interface 1.4 s, past the 1.3 s after which the reveal's button
                    // responds, before clicking where the card lies.
                    o.Ui(1.4);
                    At(o, Card(o, ci));
                    Assert.Equal(after, Prof(o).Coins);
                    // Escape closes the reveal so the next iteration starts from the plain shop.
                    o.Key(Keys.Escape);
                    Assert.False(o.Get<bool>("revealOn"));
                }
                Assert.True(prize && coins);
            }
        }

        /// <summary>
        /// The reveal's close button ignores a click after 1.2 s and accepts one after a further
        /// 0.2 s. The shop stays open as panelOpen 1 afterwards.
        /// </summary>
        [Fact]
        public void LeCoffreOuvertNeSeFermeParSonBoutonQuApres1Virgule3s()
        {
            using (var o = new TestOverlay())
            {
                Prof(o).Coins = 1000;
                o.Key(Keys.U);
                At(o, Card(o, 0));
                o.Ui(1.2);
                At(o, RevealClose(o));
                Assert.True(o.Get<bool>("revealOn"));
                o.Ui(0.2);
                At(o, RevealClose(o));
                Assert.False(o.Get<bool>("revealOn"));
                Assert.Equal(1, o.Get<int>("panelOpen"));
            }
        }

        [Fact]
        public void EquiperChangeLesCouleursDesPortailsEtDeLEpee()
        {
            using (var o = new TestOverlay())
            {
                // Grants the cosmetics directly, so equipping them needs no chest.
                Prof(o).Owned["portal"].Add("vert");
                Prof(o).Owned["sword"].Add("laser");
                // Blade colour before the laser is equipped, for the comparison below.
                Color blade = o.Get<Color>("SWORD");
                o.Key(Keys.U);
                At(o, Tab(o, 4));
                At(o, Card(o, 2));          // rouge : pas possede
                Assert.Equal("classic", Prof(o).PortalSet);
                At(o, Card(o, 1));          // vert
                Assert.Equal("vert", Prof(o).PortalSet);
                // PCol 0 and 1 give the two portal colours of the equipped set, now those of vert.
                Assert.Equal(Color.FromArgb(63, 224, 122), o.Call("PCol", 0));
                Assert.Equal(Color.FromArgb(162, 89, 255), o.Call("PCol", 1));
                At(o, Tab(o, 3));
                At(o, Card(o, 5));          // laser
                Assert.Equal("laser", Prof(o).Sword);
                Assert.NotEqual(blade, o.Get<Color>("SWORD"));
                // SWORD_DARK must equal the second colour that SwordCols returns for laser.
                Assert.Equal(((Color[])o.Call("SwordCols", "laser"))[1], o.Get<Color>("SWORD_DARK"));
            }
        }

        /// <summary>
        /// Special item 0 cannot be bought with 60 coins, through either the tab 1 card or
        /// BuyUnlock. With its price plus 5 it is bought before its level, leaving exactly 5 coins.
        /// </summary>
        [Fact]
        public void UnSpecialSAcheteAvantSonNiveauEtPasSansLesPieces()
        {
            using (var o = new TestOverlay())
            {
                int price = o.Get<int[]>("UnlockPrice")[0];
                o.Key(Keys.U);
                At(o, Tab(o, 1));
                At(o, Card(o, 0));
                Assert.Empty(Prof(o).Owned["item"]);
                // A direct call as well, so the refusal does not rest on the button alone.
                o.Call("BuyUnlock", 0);
                Assert.Empty(Prof(o).Owned["item"]);
                Prof(o).Coins = price + 5;
                At(o, Card(o, 0));
                Assert.Equal(new[] { "Mega" }, Prof(o).Owned["item"]);
                Assert.Equal(5, Prof(o).Coins);
            }
        }

        [Fact]
        public void LeCadeauDuJourSePrendUneFoisEtSuitLaSerie()
        {
            using (var o = new TestOverlay())
            {
                var p = Prof(o);
                p.Level = 40;           // pas de niveau gagne (et de prime) pendant le test
                o.Key(Keys.I);
                At(o, QuestBtn(o, -1));
                // The first claim pays 50 and starts a streak of 1. The second claim on the same
                // day pays nothing.
                Assert.Equal(60 + 50, p.Coins);
                Assert.Equal(1, p.Streak);
                At(o, QuestBtn(o, -1));
                Assert.Equal(60 + 50, p.Coins);
                // DayKey formats a date the way LastDaily is stored, so day(-1) marks yesterday's
                // claim.
                Func<int, string> day = d => (string)o.Call("DayKey", DateTime.Now.AddDays(d));
                // With yesterday claimed and a streak of 6, today makes 7 and pays 350, bringing
                // the balance from 110 to 460.
                p.LastDaily = day(-1); p.Streak = 6;
                At(o, QuestBtn(o, -1));
                Assert.Equal(7, p.Streak);
                Assert.Equal(60 + 50 + 350, p.Coins);
                // A streak of 8 still pays 350, so the gift does not drop back after day 7.
                p.LastDaily = day(-1);
                At(o, QuestBtn(o, -1));
                Assert.Equal(60 + 50 + 350 + 350, p.Coins);
                // A two-day gap resets the streak to 1 and the gift to 50.
                p.LastDaily = day(-2);
                At(o, QuestBtn(o, -1));
                Assert.Equal(1, p.Streak);
                Assert.Equal(60 + 50 + 350 + 350 + 50, p.Coins);
            }
        }

        [Fact]
        public void UneQueteNeSePrendQueFaiteEtUneSeuleFois()
        {
            using (var o = new TestOverlay())
            {
                var p = Prof(o);
                p.Level = 40;
                o.Key(Keys.I);
                Assert.Equal(3, p.Quests.Count);
                var q = p.Quests[1];
                Assert.Contains(q.S, o.Get<string[]>("QStat"));
                // Claiming before the stat reaches N neither completes the quest nor pays.
                At(o, QuestBtn(o, 1));
                Assert.False(q.Done);
                Assert.Equal(60, p.Coins);
                // Stat is called with the quest's own stat and its target N, after which the quest
                // can be claimed.
                o.Call("Stat", q.S, q.N);
                int coins = p.Coins;
                At(o, QuestBtn(o, 1));
                Assert.True(q.Done);
                // The claim pays 120 and sets Done, and a repeated click pays nothing more.
                Assert.Equal(coins + 120, p.Coins);
                At(o, QuestBtn(o, 1));
                Assert.Equal(coins + 120, p.Coins);
            }
        }

        [Fact]
        public void UnSuccesNePaieQuUneFois()
        {
            using (var o = new TestOverlay())
            {
                // Finds the achievement counting the ragspawn stat; n is its threshold and reward
                // its payment.
                int i = Array.IndexOf(o.Get<string[]>("AchStat"), "ragspawn");
                int n = o.Get<int[]>("AchN")[i], reward = o.Get<int[]>("AchReward")[i];
                string id = o.Get<string[]>("AchId")[i];
                o.MouseTo(400, 300);
                // Goes 5 steps past n, so the reward is seen to be paid exactly at n and not again
                // afterwards.
                for (int k = 1; k <= n + 5; k++)
                {
                    if (k % 20 == 0) o.Key(Keys.R);
                    o.Key(Keys.N);
                    Assert.Equal(k >= n, Prof(o).Ach.Contains(id));
                    Assert.Equal(60 + (k >= n ? reward : 0), Prof(o).Coins);
                }
            }
        }

        [Fact]
        public void UnNiveauGagneDonneSonSpecial()
        {
            using (var o = new TestOverlay())
            {
                int lvl = o.Get<int[]>("UnlockLvl")[0];
                var p = Prof(o);
                p.Level = lvl - 1;
                // Xp one short of NeedXP for the current level, so the gift's xp crosses into lvl.
                p.Xp = (int)o.Call("NeedXP", lvl - 1) - 1;
                o.Key(Keys.I);
                At(o, QuestBtn(o, -1));         // le cadeau : +50 pieces, +100 xp
                Assert.Equal(lvl, p.Level);
                Assert.Equal(new[] { "Mega" }, p.Owned["item"]);
                // 60 starting coins, 50 from the gift and 40 per level of the level reached; if
                // lvl were 5, that would be 60 + 50 + 200 = 310.
                Assert.Equal(60 + 50 + 40 * lvl, p.Coins);
            }
        }

        [Fact]
        public void UneExplosionPaieAvecUnTexteQuiMonteEtDisparait()
        {
            using (var o = new TestOverlay())
            {
                o.MouseTo(600, 400);
                o.Key(Keys.T);
                o.Key(Keys.F);
                o.Run(3.5);
                // After 3.5 s of world time the explosion has paid one coin and left a single
                // floating text reading +1.
                Assert.Equal(61, Prof(o).Coins);
                var t = Assert.Single(o.Get<List<FText>>("ftexts"));
                Assert.Equal("+1", t.S);
                double y = t.Y;
                o.Ui(0.5);
                // Y decreases over 0.5 s of interface time, so the text moves up the screen, and
                // after 1.2 s in all it is gone.
                Assert.True(t.Y < y);
                o.Ui(0.7);
                Assert.Empty(o.Get<List<FText>>("ftexts"));
            }
        }

        [Fact]
        public void UnPanneauOuvertDessineLeCurseur()
        {
            using (var o = new TestOverlay())
            {
                o.Key(Keys.I);
                o.MouseTo(300, 900);
                o.Draw();
                var bmp = o.Get<Bitmap>("canvas");
                // With a panel open, the cursor is drawn at the mouse, so this pixel just below
                // and right of (300, 900) is white. Once Escape closes the panel, it is not.
                Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(303, 910).ToArgb());
                o.Key(Keys.Escape);
                o.Draw();
                Assert.NotEqual(Color.White.ToArgb(), bmp.GetPixel(303, 910).ToArgb());
            }
        }
    }
}

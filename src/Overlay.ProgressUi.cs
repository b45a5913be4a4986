/*
 * Draws the progression layer of the overlay each frame (floating texts, combo and banner
 * messages, the level/XP/coin bar, and the shop and quest panels) and handles the chest purchase
 * and equip actions those panels trigger. Every Btn call that is enabled and has an action
 * re-registers a clickable rectangle in uiBtns, which DrawProgressUI clears at the start of each
 * frame. UiClick therefore hit-tests against the buttons of the last drawn frame. panelOpen is
 * shared state (0 closed, 1 shop, 2 quests) that the toggles, the close button and outside clicks
 * change. OpenChest fills the reveal fields and sets revealOn, which makes DrawProgressUI draw the
 * reveal and makes UiClick swallow clicks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
namespace PortailBureau {
    partial class Overlay {
        /// <summary>
        /// Rarity is chosen by walking the chest's cumulative odds. With odds {50,30,15,5,0} and a
        /// roll of 72, cum reaches 50 (not above 72), then 80, so rr = 1. A roll past the total of
        /// the odds leaves rr at 0.
        /// </summary>
        void OpenChest(int ci) {
            if (prof.Coins < ChestPrice[ci]) { ShowToast("Pas assez de pieces"); return; }
            prof.Coins -= ChestPrice[ci];
            Stat("chests");
            double roll = rnd.NextDouble() * 100, cum = 0; int rr = 0;
            for (int r = 0; r < 5; r++) { cum += ChestOdds[ci][r]; if (roll < cum) { rr = r; break; } }
            var pool = new List<Cosm>();
            // The pool holds only cosmetics of the rolled rarity that are not yet owned, and skips
            // the "none" entries, so a chest never hands out a duplicate.
            foreach (var c in Cosms) if (c.Rar == rr && c.Id != "none" && !Owns(c.Type, c.Id)) pool.Add(c);
            revealPrize = null; revealCoins = 0;
            // A new cosmetic is granted 80% of the time when one exists. Otherwise coins are given
            // by rarity, for example rr = 2 gives 220. An empty pool always pays coins.
            if (pool.Count > 0 && rnd.NextDouble() < 0.80) {
                revealPrize = pool[rnd.Next(pool.Count)];
                prof.Owned[revealPrize.Type].Add(revealPrize.Id);
            } else {
                revealCoins = new[] { 30, 90, 220, 550, 1400 }[rr];
                prof.Coins += revealCoins;
            }
            // revealT restarts at 0 so UiClick keeps the reveal's buttons inert until it passes
            // 1.3.
            revealRar = rr; revealChest = ci; revealOn = true; revealT = 0;
            // Saving after either branch persists both the price deduction and the prize together.
            sfx.Play("chest"); SaveProf();
        }
        /// <summary>
        /// Returns true when the click was consumed by the UI, so it does not reach the game. While
        /// a reveal is showing, every click is consumed, even one that hits no button.
        /// </summary>
        bool UiClick() {
            var mp = mouse;
            if (revealOn) {
                if (revealT > 1.3) foreach (var b in uiBtns) if (b.R.Contains(mp)) { b.A(); sfx.Play("click"); break; }
                return true;
            }
            // uiBtns is in draw order, so the first rectangle containing the mouse wins and only
            // one action runs per click.
            foreach (var b in uiBtns) if (b.R.Contains(mp)) { b.A(); sfx.Play("click"); return true; }
            // A click outside the open panel closes it. A click inside is swallowed even when it
            // misses every button.
            if (panelOpen != 0) { if (!panelRect.Contains(mp)) panelOpen = 0; return true; }
            return false;
        }
        void ToggleShop() { panelOpen = panelOpen == 1 ? 0 : 1; }
        /// <summary>
        /// EnsureDay runs before the quest panel opens, so the day's quest list is current when
        /// first drawn.
        /// </summary>
        void ToggleQuests() { if (panelOpen == 2) { panelOpen = 0; return; } EnsureDay(); panelOpen = 2; }
        /// <summary>
        /// Draws a button and registers it for clicks. Hot buttons get a gold border and text.
        /// Disabled ones get a translucent fill and grey text and are never added to uiBtns, so
        /// they show but cannot be clicked.
        /// </summary>
        void Btn(RectangleF r, string label, bool enabled, bool hot, Action a) {
            br.Color = hot ? Color.FromArgb(42, 36, 16) : Color.FromArgb(enabled ? 255 : 160, 18, 26, 38);
            g.FillRectangle(br, r);
            using (var p = new Pen(hot ? Color.FromArgb(255, 210, 90) : Color.FromArgb(43, 58, 79), 2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            br.Color = !enabled ? Color.FromArgb(110, 140, 155, 170) : hot ? Color.FromArgb(255, 210, 90) : Color.FromArgb(238, 243, 248);
            g.DrawString(label, fontB, br, r, sfC);
            if (enabled && a != null) uiBtns.Add(new UiBtn { R = r, A = a });
        }
        // ---------- barre de progression + boutiques ----------
        void DrawProgressUI(double realDtUi) {
            // Clearing first means only buttons drawn this frame stay clickable. Resetting the
            // transform puts all of this UI in screen coordinates.
            uiBtns.Clear();
            g.ResetTransform();
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var tf = new Font("Segoe UI", 15f, FontStyle.Bold))
                foreach (var ft in ftexts) {
                    // Alpha is Life×2 capped at 1, so text stays opaque until Life drops under 0.5
                    // and then fades linearly. Life 0.25 gives 127. The shadow uses 140/255 of
                    // that alpha, offset by 2 px.
                    int al = (int)(255 * Math.Min(1, ft.Life * 2));
                    br.Color = Color.FromArgb(al * 140 / 255, 0, 0, 0); g.DrawString(ft.S, tf, br, (float)ft.X + 2, (float)ft.Y + 2, sfC);
                    br.Color = Color.FromArgb(al, ft.C); g.DrawString(ft.S, tf, br, (float)ft.X, (float)ft.Y, sfC);
                }
            if (comboShow > 0 && combo >= 2) {
                // comboShow above 1 enlarges the text: 1.4 gives scale 1.1. The shown multiplier
                // is capped at 6, and colours switch to the rarity palette at combo 3 and 5.
                float sc = 1f + 0.25f * (float)Math.Max(0, comboShow - 1);
                using (var tf = new Font("Segoe UI", 34f * sc, FontStyle.Bold)) {
                    int al = (int)(255 * Math.Min(1, comboShow * 2));
                    string s = "COMBO x" + Math.Min(6, combo);
                    br.Color = Color.FromArgb(al * 150 / 255, 0, 0, 0); g.DrawString(s, tf, br, W / 2f + 3, floorY * 0.26f + 3, sfC);
                    br.Color = Color.FromArgb(al, combo >= 5 ? RarCol[4] : combo >= 3 ? RarCol[3] : Color.FromArgb(255, 210, 90));
                    g.DrawString(s, tf, br, W / 2f, floorY * 0.26f, sfC);
                }
            }
            if (bigT > 0) {
                int al = (int)(255 * Math.Min(1, bigT * 2));
                var size = g.MeasureString(bigMsg, fontMid);
                // The banner box is the measured text width plus 20 px padding on each side, 52 px
                // tall and centred on 40% of floorY.
                var r = new RectangleF(W / 2f - size.Width / 2 - 20, floorY * 0.40f - 26, size.Width + 40, 52);
                br.Color = Color.FromArgb(al * 220 / 255, 10, 14, 22); g.FillRectangle(br, r);
                using (var p = new Pen(Color.FromArgb(al, bigCol), 2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                br.Color = Color.FromArgb(al, bigCol);
                g.DrawString(bigMsg, fontMid, br, r, sfC);
            }
            // Everything below this line, including panels and the reveal, is drawn only while
            // play is set.
            if (!play) return;
            float px = W / 2f + 250, py = 10;

            br.Color = Color.FromArgb(230, 13, 18, 27); g.FillRectangle(br, px, py, 210, 46);
            using (var p = new Pen(Color.FromArgb(43, 58, 79), 2f)) g.DrawRectangle(p, px, py, 210, 46);
            using (var b = new LinearGradientBrush(new RectangleF(px + 6, py + 6, 34, 34), Color.FromArgb(111, 211, 255), BLUE, 90f))
                g.FillRectangle(b, px + 6, py + 6, 34, 34);
            br.Color = Color.FromArgb(8, 32, 63);
            g.DrawString(prof.Level.ToString(), fontMid, br, new RectangleF(px + 6, py + 6, 34, 34), sfC);
            br.Color = Color.FromArgb(34, 48, 68); g.FillRectangle(br, px + 48, py + 10, 150, 7);
            br.Color = Color.FromArgb(125, 255, 140);
            // The fill fraction is Xp / NeedXP(Level) as float division, capped at 1. Xp 30 of 120
            // fills 37.5 of the 150 px.
            g.FillRectangle(br, px + 48, py + 10, 150 * Math.Min(1f, (float)prof.Xp / NeedXP(prof.Level)), 7);
            br.Color = Color.FromArgb(255, 194, 26); g.FillEllipse(br, px + 48, py + 24, 13, 13);
            br.Color = Color.FromArgb(255, 210, 90);
            // The fr-FR culture groups thousands the French way, unlike the panel header, which
            // prints the raw number.
            g.DrawString(prof.Coins.ToString("N0", CultureInfo.GetCultureInfo("fr-FR")) + " pieces", fontB, br, px + 64, py + 21);

            // Each button's hot state mirrors which panel is open, so the active toggle is
            // highlighted.
            Btn(new RectangleF(px + 218, py + 6, 120, 34), "Boutique (U)", true, panelOpen == 1, () => ToggleShop());
            Btn(new RectangleF(px + 344, py + 6, 110, 34), "Quetes (I)", true, panelOpen == 2, () => ToggleQuests());
            // A red dot on the quests button signals that SomethingToClaim found something ready.
            if (SomethingToClaim()) { br.Color = Color.FromArgb(255, 75, 58); g.FillEllipse(br, px + 444, py + 1, 13, 13); }

            // Panels are drawn after the bar, so their buttons come later in uiBtns, and the
            // reveal is drawn last, on top.
            if (panelOpen == 1) DrawShop();
            else if (panelOpen == 2) DrawQuests();

            if (revealOn) DrawReveal(realDtUi);
        }
        /// <summary>
        /// The panel is capped at 860×780 with 80 px margins and is never placed above y = 70. With
        /// W 1920 and floorY 1000: w 860, h 780, x 530, y = max(70, 130) = 130. It also stores
        /// panelRect for UiClick's outside-click test and dims the whole area above floorY.
        /// </summary>
        RectangleF PanelFrame(string title) {
            float w = Math.Min(860, W - 80), h = Math.Min(floorY - 80, 780);
            float x = W / 2f - w / 2, y = Math.Max(70, floorY / 2f - h / 2 + 20);
            panelRect = new RectangleF(x, y, w, h);
            br.Color = Color.FromArgb(140, 0, 0, 0); g.FillRectangle(br, 0, 0, W, floorY);
            br.Color = Color.FromArgb(250, 18, 26, 38); g.FillRectangle(br, panelRect);
            using (var p = new Pen(Color.FromArgb(43, 58, 79), 2f)) g.DrawRectangle(p, x, y, w, h);
            br.Color = PCol(0); g.FillRectangle(br, x, y, w / 2, 4);
            br.Color = PCol(1); g.FillRectangle(br, x + w / 2, y, w / 2, 4);
            br.Color = Color.FromArgb(238, 243, 248);
            g.DrawString(title, fontBig, br, x + 20, y + 14);
            br.Color = Color.FromArgb(255, 210, 90);
            g.DrawString(prof.Coins + " pieces", fontMid, br, x + w - 330, y + 24);
            // The close button is registered with the panel's buttons, so it works like any other
            // panel button.
            Btn(new RectangleF(x + w - 150, y + 16, 132, 36), "Fermer (Echap)", true, false, () => panelOpen = 0);
            return panelRect;
        }
        void Card(RectangleF r, bool gold) {
            br.Color = Color.FromArgb(13, 20, 30);
            g.FillRectangle(br, r);
            using (var p = new Pen(gold ? Color.FromArgb(255, 210, 90) : Color.FromArgb(43, 58, 79), 2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }
        /// <summary>
        /// Draws in a local space centred on the rectangle, scaled against a 40-unit design width.
        /// The saved graphics state is restored before the item icon, which takes absolute
        /// coordinates instead.
        /// </summary>
        void DrawPreview(RectangleF r, string type, string id) {
            var st = g.Save();
            g.TranslateTransform(r.X + r.Width / 2, r.Y + r.Height / 2);
            float sc = r.Width / 40f;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (type == "hat") {
                g.ScaleTransform(sc * 1.3f, sc * 1.3f); g.TranslateTransform(0, 4);
                br.Color = Color.FromArgb(235, 195, 155); g.FillEllipse(br, -11, -11, 22, 22);
                using (var p = new Pen(Color.FromArgb(45, 35, 35), 2f)) g.DrawEllipse(p, -11, -11, 22, 22);
                br.Color = Color.FromArgb(25, 22, 22); g.FillRectangle(br, -5, -4, 2.5f, 3); g.FillRectangle(br, 3, -4, 2.5f, 3);
                DrawHat(g, id);
            } else if (type == "sword") {
                var B = SwordCols(id);
                // The sword is tilted 45° to lie diagonally, scaled to 0.27 and shifted by -85 so
                // blade and handle sit centred.
                g.RotateTransform(-45); g.ScaleTransform(sc * 0.27f, sc * 0.27f); g.TranslateTransform(-85, 0);
                var blade = new PointF[] { new PointF(BLADE0, -HW0), new PointF(156, -HW1), new PointF(BLADE1, -9), new PointF(BLADE1, 9), new PointF(156, HW1), new PointF(BLADE0, HW0) };
                // The laser blade gets a wide translucent outline drawn before the fill, as a
                // glow.
                if (id == "laser") { br.Color = Color.FromArgb(90, B[0]);
                    using (var p = new Pen(br.Color, 14f)) g.DrawPolygon(p, blade); }
                br.Color = B[0]; g.FillPolygon(br, blade);
                using (var p = new Pen(B[1], 3f)) g.DrawPolygon(p, blade);
                br.Color = B[2]; g.FillRectangle(br, 22, -15, 8, 30);
                br.Color = HANDLE; g.FillRectangle(br, -12, -4.5f, 34, 9);
            } else if (type == "portal") {
                for (int i = 0; i < 2; i++) {
                    // Rainbow portals cycle hue at 90° per second from uiClock, with the second
                    // portal 180° out of phase.
                    var c = id == "rainbow" ? Hsv(uiClock.Elapsed.TotalSeconds * 90 + i * 180) : PColOf(id, i);
                    float x = (i == 0 ? -0.45f : 0.45f) * r.Width / 2;
                    br.Color = Color.FromArgb(11, 15, 26); g.FillEllipse(br, x - 7 * sc, -20 * sc * 0.9f, 14 * sc, 40 * sc * 0.9f);
                    using (var p = new Pen(c, 3.5f * sc / 2)) g.DrawEllipse(p, x - 7 * sc, -20 * sc * 0.9f, 14 * sc, 40 * sc * 0.9f);
                }
            } else if (type == "coins") {
                for (int i = 0; i < 5; i++) {
                    // Five coins stack diagonally. The darker ellipse sits 2 units lower than the
                    // gold one to show each coin's edge.
                    br.Color = Color.FromArgb(201, 138, 0); g.FillEllipse(br, (-12 + i * 5) * sc - 12 * sc, (12 - i * 5) * sc - 4 * sc, 24 * sc, 9 * sc);
                    br.Color = Color.FromArgb(255, 194, 26); g.FillEllipse(br, (-12 + i * 5) * sc - 12 * sc, (10 - i * 5) * sc - 4 * sc, 24 * sc, 9 * sc);
                }
            } else if (type == "chest") {
                // A chest id is its index as text, matching the c.ToString() used by DrawShop.
                int ci = int.Parse(id);
                br.Color = ChestCol[ci]; g.FillRectangle(br, -16 * sc, -11 * sc, 32 * sc, 24 * sc);
                br.Color = Color.FromArgb(59, 36, 16); g.FillRectangle(br, -16 * sc, -2 * sc, 32 * sc, 3 * sc); g.FillRectangle(br, -3 * sc, -4 * sc, 6 * sc, 7 * sc);
                using (var p = new Pen(Color.FromArgb(59, 36, 16), 2.5f)) g.DrawRectangle(p, -16 * sc, -11 * sc, 32 * sc, 24 * sc);
            }
            g.Restore(st);
            // An item id is a Kind enum name, produced by UnlockKind[u].ToString() in DrawShop.
            if (type == "item") DrawItemIcon(g, (Kind)Enum.Parse(typeof(Kind), id), r.X + r.Width / 2, r.Y + r.Height / 2, r.Width * 0.55f);
        }
        /// <summary>
        /// Each portal set has two colours, and i picks the first or second portal. Unrecognised
        /// ids fall back to BLUE and ORANGE.
        /// </summary>
        static Color PColOf(string id, int i) {
            switch (id) {
                case "vert": return i == 0 ? Color.FromArgb(63, 224, 122) : Color.FromArgb(162, 89, 255);
                case "rouge": return i == 0 ? Color.FromArgb(255, 59, 59) : Color.FromArgb(39, 225, 255);
                case "or": return i == 0 ? Color.FromArgb(255, 204, 51) : Color.FromArgb(207, 216, 227);
                default: return i == 0 ? BLUE : ORANGE;
            }
        }
        void DrawShop() {
            var P = PanelFrame("Boutique");
            // tabs and names are parallel arrays. Any tab other than chests and items is passed to
            // CosmOf as a cosmetic type.
            string[] tabs = { "chests", "items", "hat", "sword", "portal" };
            string[] names = { "Coffres", "Objets", "Chapeaux", "Epees", "Portails" };
            float tx = P.X + 20;
            for (int t = 0; t < tabs.Length; t++) {
                string tn = tabs[t];
                // tn is a fresh local per iteration, so each lambda captures its own tab key.
                Btn(new RectangleF(tx, P.Y + 70, 120, 34), names[t], true, shopTab == tn, () => shopTab = tn);
                tx += 128;
            }
            // grille d'articles
            float cw = 152, chh = 222, gap = 12, x0 = P.X + 20, y0 = P.Y + 120;
            // Counts the cards of width 152 plus a 12 px gap that fit in the panel width minus 40.
            // A width of 860 gives 832/164 ≈ 5.07, so 5 columns. Max(1, …) keeps i % cols from
            // dividing by zero.
            int cols = Math.Max(1, (int)((P.Width - 40 + gap) / (cw + gap)));
            int nAll = 0;
            // Each call takes the next slot from nAll and lays cards out row by row. The card's
            // button is hot exactly when it is enabled.
            Action<string, string, string, string, Color, bool, string, bool, Action> card = (type, id, name, tag, tcol, owned, btnLabel, enabled, act) => {
                int i = nAll++;
                float x = x0 + (i % cols) * (cw + gap), y = y0 + (i / cols) * chh;
                Card(new RectangleF(x, y, cw, chh - 12), false);
                DrawPreview(new RectangleF(x + cw / 2 - 25, y + 10, 50, 55), type, id);
                br.Color = Color.FromArgb(238, 243, 248);
                g.DrawString(name, fontS, br, new RectangleF(x + 5, y + 70, cw - 10, 38), sfC);
                br.Color = tcol;
                g.DrawString(tag, fontS, br, new RectangleF(x + 5, y + 108, cw - 10, 30), sfC);
                Btn(new RectangleF(x + cw / 2 - 60, y + 144, 120, 34), btnLabel, enabled, enabled, act);
            };
            if (shopTab == "chests") {
                for (int ci = 0; ci < 3; ci++) {
                    // c is copied so the OpenChest closure keeps this chest's index.
                    int c = ci;
                    var odds = new List<string>();
                    // The tag lists only nonzero odds, each as the first letter of the rarity name
                    // and its percentage.
                    for (int r = 0; r < 5; r++) if (ChestOdds[c][r] > 0) odds.Add(RarName[r].Substring(0, 1) + " " + ChestOdds[c][r] + "%");
                    card("chest", c.ToString(), ChestName[c], string.Join("  ", odds), Color.FromArgb(159, 177, 198), false,
                        "Ouvrir  " + ChestPrice[c], prof.Coins >= ChestPrice[c], () => OpenChest(c));
                }
            } else if (shopTab == "items") {
                for (int u = 0; u < UnlockKind.Length; u++) {
                    int un = u;
                    // The buy button is enabled only when the item is not owned and the coins
                    // cover UnlockPrice.
                    bool owned = HasItem(UnlockKind[u]);
                    card("item", UnlockKind[u].ToString(), UnlockName[u] + "  (" + UnlockKeyName[u] + ")",
                        owned ? "Debloque" : "Gratuit au niveau " + UnlockLvl[u],
                        owned ? Color.FromArgb(125, 255, 160) : Color.FromArgb(159, 177, 198),
                        owned, owned ? "Touche " + UnlockKeyName[u] : "Acheter  " + UnlockPrice[un],
                        !owned && prof.Coins >= UnlockPrice[un], () => BuyUnlock(un));
                }
            } else {
                foreach (var cc in CosmOf(shopTab)) {
                    bool ow = Owns(cc.Type, cc.Id);
                    // sel is the equipped id for the card's type. Any type other than hat or sword
                    // is treated as a portal set.
                    string sel = cc.Type == "hat" ? prof.Hat : cc.Type == "sword" ? prof.Sword : prof.PortalSet;
                    bool worn = sel == cc.Id;
                    // A worn cosmetic shows "Equipe" and an unowned one points to chests, both
                    // disabled. Only owned, not-worn cosmetics can be clicked.
                    card(cc.Type, cc.Id, cc.Name, RarName[cc.Rar], RarCol[cc.Rar], worn,
                        worn ? "Equipe" : ow ? "Equiper" : "Dans les coffres", ow && !worn, () => Equip(cc));
                }
            }
        }
        /// <summary>
        /// Writes the id into the slot for its type and saves at once.
        /// </summary>
        void Equip(Cosm c) {
            if (c.Type == "hat") prof.Hat = c.Id; else if (c.Type == "sword") prof.Sword = c.Id; else prof.PortalSet = c.Id;
            SaveProf();
        }
        void DrawQuests() {
            EnsureDay();
            var P = PanelFrame("Quetes");
            float x = P.X + 20, y = P.Y + 72, w = P.Width - 40;
            // cadeau quotidien
            Card(new RectangleF(x, y, w, 64), DailyReady());
            br.Color = Color.FromArgb(238, 243, 248); g.DrawString("Cadeau du jour", fontMid, br, x + 14, y + 8);
            // The streak continues (+1) only if the last claim was yesterday, otherwise it
            // restarts at 1. The reward is 50 per day capped at 7 days, so at most 350.
            int stk = prof.LastDaily == DayKey(DateTime.Now.AddDays(-1)) ? prof.Streak + 1 : 1;
            br.Color = Color.FromArgb(159, 177, 198);
            g.DrawString(DailyReady() ? "Serie : jour " + stk + "  ->  " + (50 * Math.Min(7, stk)) + " pieces. Reviens chaque jour (jusqu'a 350)."
                : "Deja pris aujourd'hui. Reviens demain !  (serie : " + prof.Streak + " jours)", fontS, br, x + 14, y + 36);
            Btn(new RectangleF(x + w - 130, y + 14, 116, 36), DailyReady() ? "Prendre" : "Pris", DailyReady(), DailyReady(), () => ClaimDaily());
            y += 80;
            br.Color = Color.FromArgb(255, 210, 90); g.DrawString("QUETES DU JOUR", fontB, br, x, y);
            y += 26;
            for (int i = 0; i < prof.Quests.Count; i++) {
                var q = prof.Quests[i];
                int pr = QProg(q);
                int qi = i;
                // A quest can be claimed when it is not done and its progress has reached its
                // target N.
                bool ready = !q.Done && pr >= q.N;
                Card(new RectangleF(x, y, w, 64), ready);
                br.Color = Color.FromArgb(238, 243, 248); g.DrawString(q.T, fontB, br, x + 14, y + 8);
                br.Color = Color.FromArgb(159, 177, 198);
                // The shown reward grows with the quest's position: 80, 120, 160.
                g.DrawString(pr + " / " + q.N + "   -   recompense " + (80 + 40 * i) + " pieces", fontS, br, x + 14, y + 30);
                br.Color = Color.FromArgb(34, 48, 68); g.FillRectangle(br, x + 14, y + 50, w - 170, 6);
                // The fill is (w − 170) × pr / N, so the bar is full when pr equals N.
                br.Color = Color.FromArgb(255, 160, 40); g.FillRectangle(br, x + 14, y + 50, (w - 170) * pr / q.N, 6);
                // qi is copied so each claim closure refers to its own quest index.
                Btn(new RectangleF(x + w - 130, y + 14, 116, 36), q.Done ? "Fait" : ready ? "Prendre" : "...", ready, ready, () => ClaimQuest(qi));
                y += 74;
            }
            // succes
            y += 6;
            br.Color = Color.FromArgb(255, 210, 90);
            g.DrawString("SUCCES  (" + prof.Ach.Count + " / " + AchId.Length + ")", fontB, br, x, y);
            y += 26;
            // Achievements sit three per row in 58 px rows. The loop stops at the first tile that
            // would cross the panel bottom, so later achievements are not drawn.
            float acw = (w - 16) / 3;
            for (int i = 0; i < AchId.Length; i++) {
                float ax = x + (i % 3) * (acw + 8), ay = y + (i / 3) * 58;
                if (ay + 52 > P.Bottom - 6) break;
                bool done = prof.Ach.Contains(AchId[i]);
                br.Color = Color.FromArgb(13, 20, 30); g.FillRectangle(br, ax, ay, acw, 52);
                using (var p = new Pen(done ? Color.FromArgb(58, 166, 90) : Color.FromArgb(43, 58, 79), 2f)) g.DrawRectangle(p, ax, ay, acw, 52);
                br.Color = done ? Color.FromArgb(125, 255, 160) : Color.FromArgb(238, 243, 248);
                g.DrawString(AchName[i], fontB, br, ax + 8, ay + 5);
                br.Color = Color.FromArgb(159, 177, 198);
                // Progress is shown capped at the target, so a stat beyond it still reads N/N.
                g.DrawString(AchDesc[i] + "  " + Math.Min(StatValue(AchStat[i]), AchN[i]) + "/" + AchN[i] + "  (+" + AchReward[i] + ")", fontS, br, ax + 8, ay + 28);
            }
        }
    }
}

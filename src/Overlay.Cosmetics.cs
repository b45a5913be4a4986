using System;
using System.Drawing;
using System.Drawing.Drawing2D;
namespace PortailBureau {
    partial class Overlay {
        // ---------- cosmetiques ----------
        // Rar 0 commun ... 4 mythique. Chaque rarete des coffres (1-4) a un objet de chaque sorte,
        // les communs restants ("none" n'est jamais gagne) vont aux petits coffres.
        static readonly Cosm[] Cosms = {
            new Cosm("hat", "none", "Aucun", 0), new Cosm("hat", "cap", "Casquette", 0), new Cosm("hat", "bonnet", "Bonnet", 0),
            new Cosm("hat", "fete", "Chapeau de fete", 1), new Cosm("hat", "haut", "Haut-de-forme", 2),
            new Cosm("hat", "viking", "Casque viking", 3), new Cosm("hat", "couronne", "Couronne", 4),
            new Cosm("sword", "carton", "Carton", 0), new Cosm("sword", "bois", "Bois", 0), new Cosm("sword", "acier", "Acier", 1),
            new Cosm("sword", "rubis", "Rubis", 2), new Cosm("sword", "glace", "Glace", 3), new Cosm("sword", "laser", "Laser", 4),
            new Cosm("portal", "classic", "Classique", 0), new Cosm("portal", "vert", "Vert et violet", 1),
            new Cosm("portal", "rouge", "Rouge et cyan", 2), new Cosm("portal", "or", "Or et argent", 3),
            new Cosm("portal", "rainbow", "Arc-en-ciel", 4) };
        static Cosm[] CosmOf(string type) { return Array.FindAll(Cosms, c => c.Type == type); }
        static readonly string[] RarName = { "Commun", "Rare", "Epique", "Legendaire", "Mythique" };
        static readonly Color[] RarCol = { Color.FromArgb(176, 190, 205), Color.FromArgb(80, 170, 255), Color.FromArgb(190, 110, 255),
            Color.FromArgb(255, 170, 40), Color.FromArgb(255, 70, 110) };
        // ---------- coffres ----------
        static readonly string[] ChestName = { "Coffre en bois", "Coffre d'argent", "Coffre en or" };
        static readonly int[] ChestPrice = { 150, 450, 1200 };
        static readonly Color[] ChestCol = { Color.FromArgb(160, 100, 50), Color.FromArgb(185, 195, 210), Color.FromArgb(255, 194, 26) };
        // pour cent par rarete, chaque ligne fait 100
        static readonly int[][] ChestOdds = { new[] { 70, 25, 5, 0, 0 }, new[] { 25, 45, 22, 8, 0 }, new[] { 0, 30, 40, 22, 8 } };
        // ---------- objets speciaux (touches W, C, V, Y) ----------
        static readonly Kind[] UnlockKind = { Kind.Mega, Kind.Cluster, Kind.Rocket, Kind.Hole };
        static readonly int[] UnlockLvl = { 3, 5, 8, 12 };
        static readonly string[] UnlockName = { "Mega TNT", "Bombe grappe", "Fusee", "Trou noir" };
        static readonly string[] UnlockKeyName = { "W", "C", "V", "Y" };
        static readonly int[] UnlockPrice = { 250, 500, 800, 1200 };
        // ---------- succes ----------
        static readonly string[] AchId = { "tnt10", "tnt100", "nuke1", "loops50", "loops500", "sword100",
            "tiles200", "rag25", "chest5", "speed1", "level10", "swallow30" };
        static readonly string[] AchStat = { "tnt", "tnt", "nukes", "loops", "loops", "sword",
            "tiles", "ragspawn", "chests", "maxspeed", "level", "swallow" };
        static readonly int[] AchN = { 10, 100, 1, 50, 500, 100, 200, 25, 5, 1, 10, 30 };
        static readonly int[] AchReward = { 100, 400, 150, 150, 500, 150, 200, 100, 300, 200, 500, 300 };
        static readonly string[] AchName = { "Artificier", "Demolisseur", "Apocalypse", "Tourbillon", "Boucle infinie", "Samourai",
            "Architecte", "Foule", "Collectionneur", "Mur du son", "Veteran", "Trou sans fond" };
        static readonly string[] AchDesc = { "Explosions", "Explosions", "Nukes lancees", "Passages de portail", "Passages de portail",
            "Coups d'epee", "Blocs poses", "Bonshommes", "Coffres ouverts", "Vitesse max", "Niveau", "Objets avales" };
        // ---------- quetes du jour (stats comptees par Stat) ----------
        static readonly string[] QStat = { "tnt", "nukes", "loops", "sword", "tiles", "ragspawn", "maxspeed", "chests", "level", "swallow" };
        static readonly int[] QN = { 15, 2, 40, 60, 50, 10, 1, 1, 1, 20 };
        static readonly string[] QText = { "Faire exploser 15 bombes", "Lancer 2 nukes", "40 passages de portail", "60 coups d'epee",
            "Poser 50 blocs", "Faire apparaitre 10 bonshommes", "Atteindre la vitesse max", "Ouvrir un coffre", "Gagner un niveau",
            "Faire avaler 20 objets au trou noir" };
        // ---------- couleurs ----------
        static readonly Color BLUE = Color.FromArgb(45, 145, 255), ORANGE = Color.FromArgb(255, 140, 20);
        static readonly Color BLUE_D = Color.FromArgb(10, 40, 92), ORANGE_D = Color.FromArgb(96, 44, 6);
        static readonly Color HANDLE = Color.FromArgb(96, 62, 36), TAPE = Color.FromArgb(178, 182, 190);
        // l'epee equipee : lame, bord sombre, garde claire
        Color SWORD { get { return SwordCols(prof.Sword)[0]; } }
        Color SWORD_DARK { get { return SwordCols(prof.Sword)[1]; } }
        Color SWORD_LIGHT { get { return SwordCols(prof.Sword)[2]; } }
        Color[] SwordCols(string id) {
            switch (id) {
                case "bois": return new[] { Color.FromArgb(165, 112, 62), Color.FromArgb(96, 60, 30), Color.FromArgb(205, 155, 100) };
                case "acier": return new[] { Color.FromArgb(200, 208, 218), Color.FromArgb(104, 112, 125), Color.FromArgb(240, 244, 250) };
                case "rubis": return new[] { Color.FromArgb(220, 40, 70), Color.FromArgb(118, 10, 34), Color.FromArgb(255, 150, 170) };
                case "glace": return new[] { Color.FromArgb(170, 225, 255), Color.FromArgb(60, 135, 200), Color.FromArgb(232, 248, 255) };
                case "laser": return new[] { Color.FromArgb(80, 255, 140), Color.FromArgb(20, 160, 80), Color.FromArgb(225, 255, 235) };
                default: return new[] { Color.FromArgb(200, 152, 98), Color.FromArgb(120, 82, 46), Color.FromArgb(228, 192, 140) };
            }
        }
        Color PCol(int i) { return prof.PortalSet == "rainbow" ? Hsv(uiClock.Elapsed.TotalSeconds * 90 + i * 180) : PColOf(prof.PortalSet, i); }
        /// <summary>
        /// Full-saturation, full-value colour of a hue in degrees (any value, wrapped to 0-360).
        /// </summary>
        static Color Hsv(double degrees) {
            double h = ((degrees % 360) + 360) % 360 / 60;
            int i = (int)h, up = (int)(255 * (h - i)), down = 255 - up;
            switch (i) {
                case 0: return Color.FromArgb(255, up, 0);
                case 1: return Color.FromArgb(down, 255, 0);
                case 2: return Color.FromArgb(0, 255, up);
                case 3: return Color.FromArgb(0, down, 255);
                case 4: return Color.FromArgb(up, 0, 255);
                default: return Color.FromArgb(255, 0, down);
            }
        }
        // ---------- interface ----------
        /// <summary>
        /// Ages what only the interface shows, in real time: the "+n" texts rise and fade, the big
        /// message and the combo count down, and the reveal counts up (UiClick waits for 1.3 s).
        /// The toast is aged by Simulate.
        /// </summary>
        void UpdateUi(double dt) {
            foreach (var t in ftexts) { t.Life -= dt; t.Y -= 70 * dt; }
            ftexts.RemoveAll(t => t.Life <= 0);
            bigT -= dt; comboShow -= dt;
            if (revealOn) revealT += dt;
        }
        void BuyUnlock(int u) {
            if (HasItem(UnlockKind[u])) return;
            if (prof.Coins < UnlockPrice[u]) { ShowToast("Pas assez de pieces"); return; }
            prof.Coins -= UnlockPrice[u];
            prof.Owned["item"].Add(UnlockKind[u].ToString());
            BigText("Nouvel objet : " + UnlockName[u] + " (" + UnlockKeyName[u] + ") !", Color.FromArgb(125, 255, 160));
            sfx.Play("levelup"); SaveProf();
        }
        /// <summary>
        /// The chest knocks while its sound does (1.25 s), then opens on the prize or the coins in
        /// the rarity's colour. It sits above every panel, so only its own buttons are kept.
        /// </summary>
        void DrawReveal(double dt) {
            uiBtns.Clear();
            bool open = revealT >= 1.25, ready = revealT > 1.3;
            if (open && revealT - dt < 1.25 && revealRar >= 3) sfx.Play("rare");
            Color rc = RarCol[revealRar];
            br.Color = Color.FromArgb(170, 0, 0, 0); g.FillRectangle(br, 0, 0, W, floorY);
            float w = 420, h = 440, x = W / 2f - w / 2, y = Math.Max(70, floorY / 2f - h / 2), cx = W / 2f, cy = y + 165;
            br.Color = Color.FromArgb(250, 18, 26, 38); g.FillRectangle(br, x, y, w, h);
            using (var p = new Pen(open ? rc : Color.FromArgb(43, 58, 79), 3f)) g.DrawRectangle(p, x, y, w, h);
            br.Color = Color.FromArgb(238, 243, 248);
            g.DrawString(ChestName[revealChest], fontMid, br, new RectangleF(x, y + 12, w, 34), sfC);
            if (!open) {
                // the shaking grows until the lid opens
                float sx = (float)(Math.Sin(revealT * 60) * 7 * revealT / 1.25);
                DrawPreview(new RectangleF(cx - 70 + sx, cy - 70, 140, 140), "chest", revealChest.ToString());
            } else {
                var st = g.Save();
                g.TranslateTransform(cx, cy); g.RotateTransform((float)(revealT * 30));
                br.Color = Color.FromArgb(70, rc);
                var ray = new[] { new PointF(0, 0), new PointF(-16, -120), new PointF(16, -120) };
                for (int i = 0; i < 12; i++) { g.FillPolygon(br, ray); g.RotateTransform(30); }
                g.Restore(st);
                var pr = new RectangleF(cx - 55, cy - 60, 110, 120);
                if (revealPrize != null) DrawPreview(pr, revealPrize.Type, revealPrize.Id); else DrawPreview(pr, "coins", "");
                br.Color = rc;
                g.DrawString(RarName[revealRar], fontBig, br, new RectangleF(x, y + 290, w, 44), sfC);
                g.DrawString(revealPrize != null ? revealPrize.Name : "+" + revealCoins + " pieces", fontMid, br, new RectangleF(x, y + 332, w, 30), sfC);
                float by = y + h - 58;
                if (revealPrize != null) {
                    var c = revealPrize;
                    Btn(new RectangleF(cx - 130, by, 120, 40), "Equiper", ready, ready, () => { Equip(c); revealOn = false; });
                    Btn(new RectangleF(cx + 10, by, 120, 40), "Fermer", ready, false, () => revealOn = false);
                } else Btn(new RectangleF(cx - 60, by, 120, 40), "Fermer", ready, ready, () => revealOn = false);
            }
        }
        /// <summary>
        /// Play mode hides the system cursor, so an arrow is drawn over the panels and the reveal.
        /// </summary>
        void DrawPointer() {
            float x = mouse.X, y = mouse.Y;
            var pts = new[] { new PointF(x, y), new PointF(x, y + 19), new PointF(x + 4.5f, y + 14.5f), new PointF(x + 8, y + 22),
                new PointF(x + 11.5f, y + 20.5f), new PointF(x + 8, y + 13.5f), new PointF(x + 14, y + 13.5f) };
            g.SmoothingMode = SmoothingMode.AntiAlias;
            br.Color = Color.White; g.FillPolygon(br, pts);
            using (var p = new Pen(Color.Black, 1.5f)) g.DrawPolygon(p, pts);
        }
        /// <summary>
        /// A special drawn by DrawSpecial, its own box (NewObj's size, taken out of the world at
        /// once) scaled so its larger side is size, centred on (x, y).
        /// </summary>
        void DrawItemIcon(Graphics gr, Kind k, float x, float y, float size) {
            var o = NewObj(k, 0, 0); objs.Remove(o);
            o.X = 0; o.Y = 0;
            float sc = size / (float)Math.Max(o.W, o.H);
            var keep = g; g = gr;
            var st = gr.Save();
            gr.TranslateTransform(x, y); gr.ScaleTransform(sc, sc);
            DrawSpecial(o);
            gr.Restore(st); g = keep;
        }
        /// <summary>
        /// Draws hat id on a head of radius 11 centred on gr's origin; the hats stay within 25
        /// units above the centre so they fit the shop cards.
        /// </summary>
        void DrawHat(Graphics gr, string id) {
            var st = gr.Save();
            gr.SmoothingMode = SmoothingMode.AntiAlias;
            using (var p = new Pen(Color.FromArgb(45, 35, 35), 1.5f)) {
                switch (id) {
                    case "cap":
                        br.Color = Color.FromArgb(220, 50, 50); gr.FillPie(br, -11, -17, 22, 20, 180, 180); gr.DrawPie(p, -11, -17, 22, 20, 180, 180);
                        br.Color = Color.FromArgb(165, 30, 30); gr.FillEllipse(br, 2, -9.5f, 17, 5); gr.DrawEllipse(p, 2, -9.5f, 17, 5);
                        br.Color = Color.White; gr.FillEllipse(br, -2, -19, 4, 4);
                        break;
                    case "bonnet":
                        br.Color = Color.FromArgb(60, 120, 205); gr.FillPie(br, -11.5f, -19, 23, 22, 180, 180); gr.DrawPie(p, -11.5f, -19, 23, 22, 180, 180);
                        br.Color = Color.FromArgb(40, 88, 160); gr.FillRectangle(br, -12, -10, 24, 5); gr.DrawRectangle(p, -12, -10, 24, 5);
                        br.Color = Color.White; gr.FillEllipse(br, -4, -23, 8, 8); gr.DrawEllipse(p, -4, -23, 8, 8);
                        break;
                    case "fete":
                        var cone = new[] { new PointF(-8, -8), new PointF(8, -8), new PointF(0, -24) };
                        br.Color = Color.FromArgb(255, 95, 170); gr.FillPolygon(br, cone);
                        br.Color = Color.FromArgb(255, 220, 60); gr.FillPolygon(br, new[] { new PointF(-6, -12), new PointF(6, -12), new PointF(4.5f, -15), new PointF(-4.5f, -15) });
                        gr.DrawPolygon(p, cone);
                        gr.FillEllipse(br, -2.5f, -27, 5, 5);
                        break;
                    case "haut":
                        br.Color = Color.FromArgb(30, 30, 36); gr.FillRectangle(br, -8, -24, 16, 14); gr.FillRectangle(br, -14, -11, 28, 3.5f);
                        br.Color = Color.FromArgb(200, 40, 50); gr.FillRectangle(br, -8, -15, 16, 3.5f);
                        gr.DrawRectangle(p, -8, -24, 16, 13); gr.DrawRectangle(p, -14, -11, 28, 3.5f);
                        break;
                    case "viking":
                        br.Color = Color.FromArgb(240, 228, 200);
                        for (int s = -1; s <= 1; s += 2) {
                            var horn = new[] { new PointF(s * 9, -10), new PointF(s * 19, -16), new PointF(s * 17, -24), new PointF(s * 13, -14), new PointF(s * 7, -14) };
                            gr.FillPolygon(br, horn); gr.DrawPolygon(p, horn);
                        }
                        br.Color = Color.FromArgb(150, 156, 168); gr.FillPie(br, -12, -21, 24, 24, 180, 180); gr.DrawPie(p, -12, -21, 24, 24, 180, 180);
                        br.Color = Color.FromArgb(105, 110, 122); gr.FillRectangle(br, -12, -11, 24, 3); gr.FillRectangle(br, -1.5f, -21, 3, 10);
                        break;
                    case "couronne":
                        var crown = new[] { new PointF(-10, -9), new PointF(-11, -21), new PointF(-5, -14), new PointF(0, -24), new PointF(5, -14),
                            new PointF(11, -21), new PointF(10, -9) };
                        br.Color = Color.FromArgb(255, 200, 40); gr.FillPolygon(br, crown);
                        using (var gp = new Pen(Color.FromArgb(170, 120, 10), 1.5f)) gr.DrawPolygon(gp, crown);
                        br.Color = Color.FromArgb(220, 30, 60); gr.FillEllipse(br, -2, -14, 4, 4);
                        br.Color = Color.FromArgb(40, 160, 255); gr.FillEllipse(br, -8, -13, 3, 3); gr.FillEllipse(br, 5, -13, 3, 3);
                        break;
                }
            }
            gr.Restore(st);
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        // ----- bombes speciales, trou noir, tirs de portail, aide -----

        // Le trou noir vit 6 s ; il attire dans un rayon de 300 px.
        const double HOLE_LIFE = 6.0, HOLE_PULL = 300.0;

        static readonly string[] WeatherNames = { "beau temps", "pluie", "neige", "orage" };

        static readonly string[] FullHelp =
        {
            "#Portail Bureau  -  aide  (H pour la cacher)",
            "Clic gauche / droit : portail bleu / orange     Espace : enlever les portails",
            "Clic milieu ou E maintenu : attraper, lacher pour lancer",
            "#Objets",
            "B : bloc     T : TNT     K : nuke     P : pluie de blocs",
            "W : Mega TNT   C : bombe grappe   V : fusee   Y : trou noir  (niveaux ou boutique)",
            "F : allumer la bombe la plus proche     X : tout allumer",
            "N : bonhomme     1-8 ou molette : sa matiere",
            "Suppr : effacer ce qui est sous la souris",
            "R : tout effacer     Maj+R : les constructions aussi",
            "#Outils  (A : outil suivant)",
            "Epee : clic gauche / droit, coup tournant",
            "Construction : clic gauche poser, clic droit casser, 1-9 / 0 / molette : type de bloc",
            "#Jeux",
            "D : defi cible     J : mode 2 joueurs (duel, defense)",
            "L : ralenti     O : meteo",
            "U : boutique     I : quetes     (ou clic gauche sur leurs boutons)",
            "#General",
            "M : son     Ctrl+S : sauvegarder     Ctrl+Q : quitter",
            "Echap : cacher l'aide, puis revenir au bureau ; ferme aussi un menu",
            "Echap / Entree / Espace : refermer un coffre",
        };

        // Ce qui s'allume : la TNT, la nuke et les quatre bombes (pas le trou noir).
        bool IsBoom(Obj o)
        {
            return o.K == Kind.Tnt || o.K == Kind.Nuke || o.K == Kind.Mega || o.K == Kind.Mini
                || o.K == Kind.Rocket || o.K == Kind.Cluster;
        }

        void Detonate(Obj o)
        {
            if (o.K == Kind.Nuke) { NukeExplode(o); return; }
            // Rayon du souffle : 190 pour la TNT, presque le double pour la Mega, la moitie pour une mini.
            double R = o.K == Kind.Mega ? 340 : o.K == Kind.Mini ? 100 : o.K == Kind.Rocket ? 220 : o.K == Kind.Cluster ? 150 : 190;
            Explode(o.X, o.Y, R, o);
            if (o.K != Kind.Cluster) return;
            // La bombe grappe lance six minis en eventail vers le haut ; leurs meches
            // sont decalees pour qu'elles sautent l'une apres l'autre.
            for (int i = 0; i < 6; i++)
            {
                Obj m = NewObj(Kind.Mini, o.X, o.Y);
                double a = -Math.PI * (0.15 + 0.14 * i), sp = 700 + rnd.NextDouble() * 500;
                m.VX = Math.Cos(a) * sp;
                m.VY = Math.Sin(a) * sp;
                Ignite(m, 0.5 + 0.15 * i + rnd.NextDouble() * 0.2);
            }
        }

        void SpawnSpecial(int i)
        {
            if (!HasItem(UnlockKind[i]))
            {
                ShowToast(UnlockName[i] + " (" + UnlockKeyName[i] + ") : gratuit au niveau " + UnlockLvl[i]
                    + ", ou dans la boutique (U) pour " + UnlockPrice[i] + " pieces");
                return;
            }
            Spawn(UnlockKind[i], mouse.X, mouse.Y);
        }

        void HoleTick(Obj o, double dt)
        {
            // Avale ce dont le centre arrive au bord du disque noir.
            double eat = o.W / 2 + 6;
            foreach (Obj q in objs)
            {
                // Comme R, le trou laisse les joueurs et le ballon du mode 2 joueurs.
                if (q == o || q.Dead || q.K == Kind.Hole || q.K == Kind.Player || q.K == Kind.Ball) continue;
                double dx = o.X - q.X, dy = o.Y - q.Y, d = Math.Sqrt(dx * dx + dy * dy);
                if (d < eat) { q.Dead = true; Swallowed(q.X, q.Y); }
                else if (d < HOLE_PULL) { Pull(ref q.VX, ref q.VY, dx, dy, d, dt); q.Ground = false; }
            }
            foreach (Ragdoll r in rags)
            {
                // Un bonhomme part en entier des qu'une articulation touche le centre.
                for (int i = 0; i < 11 && !r.Dead; i++)
                {
                    double dx = o.X - r.X[i], dy = o.Y - r.Y[i], d = Math.Sqrt(dx * dx + dy * dy);
                    if (d < eat) { r.Dead = true; Swallowed(r.X[2], r.Y[2]); }
                    else if (d < HOLE_PULL) Pull(ref r.VX[i], ref r.VY[i], dx, dy, d, dt);
                }
            }
            // Des grains violets tombent vers le centre et y meurent.
            if (rnd.NextDouble() < dt * 40)
            {
                double a = rnd.NextDouble() * Math.PI * 2, d0 = 60 + rnd.NextDouble() * 90, life = .35;
                parts.Add(new Part
                {
                    Type = 0, X = o.X + Math.Cos(a) * d0, Y = o.Y + Math.Sin(a) * d0,
                    VX = -Math.Cos(a) * d0 / life, VY = -Math.Sin(a) * d0 / life,
                    Life = life, Max = life, Size = 3 + rnd.Next(3), C = Color.FromArgb(220, 180, 120, 255)
                });
            }
            if (o.Anim >= HOLE_LIFE) { o.Dead = true; Poof(o.X, o.Y, 8); sfx.Play("pop"); }
        }

        void Pull(ref double vx, ref double vy, double dx, double dy, double d, double dt)
        {
            // k va de 0 au bord de l'attraction a 1 au centre : la vitesse vers le trou et la
            // force avec laquelle elle est imposee grandissent en approchant, assez pres du
            // centre pour battre la gravite.
            double k = 1 - d / HOLE_PULL;
            double sp = 500 + 1300 * k, a = Math.Min(1, dt * 10 * k);
            vx += (dx / d * sp - vx) * a;
            vy += (dy / d * sp - vy) * a;
        }

        void Swallowed(double x, double y) { Stat("swallow"); Poof(x, y, 4); PlayImpact("pop"); }

        void FinishPortal(int i, Portal np, PointF from)
        {
            portals[i] = np;
            parts.Add(new Part { Type = 4, X = from.X, Y = from.Y, X2 = np.X, Y2 = np.Y, Life = .18, Max = .18, C = PCol(i) });
            sfx.Play(i == 0 ? "shotb" : "shoto");
            ReactPortal(np);
        }

        void Confetti(double x, double y, int n)
        {
            Color[] cs = { PCol(0), PCol(1), Rgb(255, 230, 80), Rgb(125, 255, 160), Rgb(255, 90, 170), Color.White };
            for (int i = 0; i < n; i++)
            {
                double a = rnd.NextDouble() * Math.PI * 2, sp = 250 + rnd.NextDouble() * 650;
                double life = 1.2 + rnd.NextDouble();
                parts.Add(new Part
                {
                    Type = 0, X = x, Y = y,
                    VX = Math.Cos(a) * sp, VY = Math.Sin(a) * sp - 350,
                    Grav = 0.3, Drag = 1.3, Life = life, Max = life,
                    Size = 5 + rnd.Next(5), C = cs[rnd.Next(cs.Length)]
                });
            }
        }

        // Dessine Mega, Mini, Fusee, Grappe et Trou dans la boite o.W x o.H centree sur
        // (o.X, o.Y), avec les seuls champs de o : la boutique s'en sert aussi pour ses icones.
        void DrawSpecial(Obj o)
        {
            float cx = (float)o.X, cy = (float)o.Y, w = (float)o.W, h = (float)o.H;
            if (o.K == Kind.Hole)
            {
                // Il se referme pendant sa derniere demi-seconde.
                float r = w / 2 * (float)Math.Max(0, Math.Min(1, (HOLE_LIFE - o.Anim) * 2));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                br.Color = Color.FromArgb(90, 140, 70, 255); g.FillEllipse(br, cx - r, cy - r, r * 2, r * 2);
                using (Pen ring = new Pen(Color.FromArgb(230, 190, 130, 255), Math.Max(1, r * 0.15f)))
                    g.DrawEllipse(ring, cx - r * .78f, cy - r * .78f, r * 1.56f, r * 1.56f);
                br.Color = Color.Black; g.FillEllipse(br, cx - r * .65f, cy - r * .65f, r * 1.3f, r * 1.3f);
                br.Color = Color.FromArgb(255, 235, 210, 255);
                for (int d = 0; d < 6; d++)
                {
                    double a = o.Anim * 5 + d * Math.PI / 3;
                    g.FillRectangle(br, cx + (float)Math.Cos(a) * r * .9f - 2, cy + (float)Math.Sin(a) * r * .9f - 2, 4, 4);
                }
                g.SmoothingMode = SmoothingMode.None;
                return;
            }
            // Allumees, elles clignotent et gonflent comme la TNT.
            bool white = o.Lit && ((int)(o.Fuse * (o.Fuse < 0.8 ? 10 : 5)) % 2 == 0);
            float s = o.Lit ? 1f + 0.08f * (float)Math.Max(0, 1 - o.Fuse) : 1f;
            w *= s; h *= s;
            Bitmap tnt = white ? Sprites.TntWhite : Sprites.Tnt;
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            GraphicsState st = g.Save();
            g.TranslateTransform((float)Math.Round(cx - w / 2), (float)Math.Round(cy - h / 2));
            // Les bombes sont dessinees sur une grille de 16 x 16 cases (8 x 16 pour la fusee).
            if (o.K == Kind.Rocket) g.ScaleTransform(w / 8, h / 16); else g.ScaleTransform(w / 16, h / 16);
            Action<Color, float, float, float, float> px = (c, x, y, cw, ch) => { br.Color = white ? Color.White : c; g.FillRectangle(br, x, y, cw, ch); };
            Color red = Rgb(215, 45, 40), steel = Rgb(95, 100, 110);
            switch (o.K)
            {
                case Kind.Mini:
                    g.DrawImage(tnt, new RectangleF(0, 0, 16, 16));
                    break;
                case Kind.Mega:
                    // Une TNT cerclee d'acier, avec ses rivets.
                    g.DrawImage(tnt, new RectangleF(0, 0, 16, 16));
                    px(steel, 1, 5, 14, 1); px(steel, 1, 13, 14, 1);
                    px(Rgb(200, 205, 215), 1, 5, 1, 1); px(Rgb(200, 205, 215), 14, 5, 1, 1);
                    px(Rgb(200, 205, 215), 1, 13, 1, 1); px(Rgb(200, 205, 215), 14, 13, 1, 1);
                    break;
                case Kind.Cluster:
                    // Trois petites TNT ficelees ensemble.
                    g.DrawImage(tnt, new RectangleF(0, 6, 9, 10));
                    g.DrawImage(tnt, new RectangleF(7, 6, 9, 10));
                    g.DrawImage(tnt, new RectangleF(3.5f, 0, 9, 10));
                    px(Rgb(200, 160, 90), 1, 11, 14, 1);
                    break;
                case Kind.Rocket:
                    px(red, 3, 0, 2, 1); px(red, 2, 1, 4, 1); px(red, 1, 2, 6, 2);        // ogive
                    px(Rgb(235, 238, 242), 1, 4, 6, 8); px(Rgb(180, 185, 195), 5, 4, 1, 8); // corps
                    px(Rgb(40, 60, 90), 2, 5, 3, 3); px(Rgb(120, 200, 255), 3, 6, 1, 1);    // hublot
                    px(red, 1, 9, 6, 1);
                    px(red, 0, 9, 1, 5); px(red, 7, 9, 1, 5); px(Rgb(150, 30, 28), 3, 11, 2, 3); // ailerons
                    px(Rgb(60, 62, 68), 2, 12, 4, 2); px(Rgb(40, 40, 45), 3, 14, 2, 1);     // tuyere
                    break;
            }
            g.Restore(st);
        }
    }
}

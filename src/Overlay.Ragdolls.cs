using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortailBureau
{
    internal partial class Overlay : Form
    {
        // =====================================================================
        // === BONHOMMES : matieres, squelette, collisions, dessin ===
        // =====================================================================

        // Touches 1 a 8. Fx : 1 carton (un coup tournant le casse), 2 eclats quand il va vite,
        // 3 verre (son de verre), 4 gouttes, 5 metal (clang), 6 etincelles, 7 caoutchouc (boing).
        // BreakAt 0 : ne casse jamais sur un choc.
        static readonly Mat[] Mats = {
            new Mat("Carton", Rgb(196, 154, 102), Rgb(222, 186, 134), Rgb(120, 84, 48), 1, 0.8, 1.0, 0.15, 0),
            new Mat("Bois", Rgb(160, 108, 58), Rgb(196, 146, 88), Rgb(96, 60, 30), 2, 1.3, 0.9, 0.2, 2600),
            new Mat("Verre", Rgba(170, 225, 255, 140), Rgba(210, 240, 255, 170), Rgb(90, 150, 190), 3, 1.0, 0.4, 0.3, 1100),
            new Mat("Gelee", Rgba(70, 150, 240, 190), Rgba(120, 185, 255, 200), Rgb(30, 80, 160), 4, 0.9, 0.6, 0.55, 0),
            new Mat("Metal", Rgb(150, 156, 168), Rgb(196, 200, 210), Rgb(70, 74, 84), 5, 2.5, 0.7, 0.1, 0),
            new Mat("Feu", Rgb(230, 90, 30), Rgb(255, 170, 60), Rgb(120, 30, 10), 6, 1.0, 0.8, 0.2, 0),
            new Mat("Caoutchouc", Rgb(235, 70, 130), Rgb(255, 140, 180), Rgb(130, 30, 70), 7, 1.0, 1.2, 0.85, 0),
            new Mat("Glace", Rgba(200, 235, 255, 200), Rgba(230, 248, 255, 220), Rgb(110, 170, 210), 3, 1.0, 0.05, 0.2, 1600) };

        // Pose de repos relative au bassin (2). Les pieds (8, 10) descendent a 22 + rayon 4 = 26,
        // la hauteur du bassin que vise StandUp.
        static readonly double[] RX = { 0, 0, 0, -9, -12, 9, 12, -5, -6, 5, 6 };
        static readonly double[] RY = { -44, -30, 0, -18, -4, -18, -4, 12, 22, 12, 22 };
        // Batons : cou, tronc, bras, jambes ; le dernier (tete-bassin) garde la tete dans l'axe.
        static readonly int[] SA = { 0, 1, 1, 3, 1, 5, 2, 7, 2, 9, 0 };
        static readonly int[] SB = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 2 };
        static readonly double[] PR = { 10, 5, 6, 4, 4, 4, 4, 4, 4, 4, 4 };

        void CollidePoint(Ragdoll r, int i)
        {
            double b = PR[i];
            // Bords de l'ecran et sol, sauf la ou une bouche de portail est ouverte.
            if (r.X[i] < b && !PortalOpen(r.X[i], r.Y[i], 1, 0, 0)) { r.X[i] = b; Contact(r, i, 1, 0); }
            if (r.X[i] > W - b && !PortalOpen(r.X[i], r.Y[i], -1, 0, W)) { r.X[i] = W - b; Contact(r, i, -1, 0); }
            if (r.Y[i] < b && !PortalOpen(r.X[i], r.Y[i], 0, 1, 0)) { r.Y[i] = b; Contact(r, i, 0, 1); }
            if (r.Y[i] > floorY - b && !PortalOpen(r.X[i], r.Y[i], 0, -1, floorY)) { r.Y[i] = floorY - b; Contact(r, i, 0, -1); }
            foreach (Rectangle s in solids) PushOut(r, i, s.Left, s.Top, s.Right, s.Bottom);
            foreach (Obj o in objs)
                if (!o.Dead && o.K != Kind.Hole) PushOut(r, i, o.X - o.W / 2, o.Y - o.H / 2, o.X + o.W / 2, o.Y + o.H / 2);
            RagTiles(r, i);
        }

        // Sort l'articulation d'une boite (icone, objet) par la face la moins enfoncee, comme
        // RagTiles le fait pour les tuiles.
        void PushOut(Ragdoll r, int i, double x0, double y0, double x1, double y1)
        {
            double b = PR[i], X = r.X[i], Y = r.Y[i];
            if (X + b <= x0 || X - b >= x1 || Y + b <= y0 || Y - b >= y1) return;
            double O0 = X + b - x0, O1 = x1 - (X - b), O2 = Y + b - y0, O3 = y1 - (Y - b);
            double mn = Math.Min(Math.Min(O0, O1), Math.Min(O2, O3));
            int px = 0, py = 0;
            if (mn == O2) py = -1; else if (mn == O3) py = 1; else if (mn == O0) px = -1; else px = 1;
            double wall = py == -1 ? y0 : (py == 1 ? y1 : (px == -1 ? x0 : x1));
            if (PortalOpen(X, Y, px, py, wall)) return;
            r.X[i] += px * mn; r.Y[i] += py * mn;
            Contact(r, i, px, py);
        }

        // (px, py) est la normale de la surface touchee. CT 0 : pas une tuile (RagTiles met la
        // sienne ensuite). Une surface tournee vers le haut porte le corps.
        void Contact(Ragdoll r, int i, int px, int py)
        {
            r.CX[i] = px; r.CY[i] = py; r.CT[i] = 0;
            if (py < 0) r.Ground = true;
        }

        // Ecarte deux articulations trop proches (les genoux, les pieds) jusqu'a d. Des jambes
        // croisees (b du mauvais cote du tronc, par rapport a la pose de repos) peuvent se croiser
        // a nouveau : sinon, debout, StandUp les tire l'une contre l'autre et le corps glisse.
        void MinDist(Ragdoll r, int a, int b, double d)
        {
            double dx = r.X[b] - r.X[a], dy = r.Y[b] - r.Y[a];
            double ux = r.X[2] - r.X[1], uy = r.Y[2] - r.Y[1];
            if (dx * uy - dy * ux < 0) return;
            if (dx * dx + dy * dy < d * d) Stick(r, a, b, d);
        }

        // Vrai si une bouche de portail ouverte (la paire posee) se trouve sur ce mur a ce point :
        // la normale du portail est celle du mur, il est pose sur la ligne du mur (2 px pres, comme
        // dans Shoot) et le point est dans sa largeur.
        bool PortalOpen(double x, double y, int px, int py, double wall)
        {
            if (portals[0] == null || portals[1] == null || portals[0].Open < .5 || portals[1].Open < .5) return false;
            foreach (Portal p in portals)
            {
                if (p.NX != px || p.NY != py) continue;
                double off = px != 0 ? p.X - wall : p.Y - wall;
                double across = px != 0 ? y - p.Y : x - p.X;
                if (Math.Abs(off) < 2 && Math.Abs(across) < p.Half) return true;
            }
            return false;
        }

        // Le corps entier passe des qu'une articulation entre dans une bouche, comme TryPortal pour
        // un objet : sortie devant l'autre portail, vitesse d'entree + 5 % (au moins 150) sur sa
        // normale, glissement le long de la bouche retourne.
        bool TryPortalRag(Ragdoll r, double h)
        {
            Portal a = portals[0], b = portals[1];
            if (a == null || b == null || a.Open < .5 || b.Open < .5) return false;
            for (int k = 0; k < 2; k++)
            {
                Portal p = portals[k], o2 = portals[1 - k];
                double nx = p.NX, ny = p.NY, tx = -ny, ty = nx;
                double[] along = new double[11], across = new double[11];
                bool caught = false;
                double into = 0;
                for (int j = 0; j < 11; j++)
                {
                    double rx = r.X[j] - p.X, ry = r.Y[j] - p.Y;
                    along[j] = rx * nx + ry * ny; across[j] = rx * tx + ry * ty;
                    double vin = r.VX[j] * nx + r.VY[j] * ny;
                    into += vin / 11;
                    // Captee : elle entre, dans la largeur de la bouche, entre son rayon devant et
                    // 40 px derriere la surface.
                    if (vin < -1 && Math.Abs(across[j]) < p.Half && along[j] < PR[j] && along[j] > -PR[j] - 40) caught = true;
                }
                if (!caught) continue;

                double speed = Math.Max(-into * 1.05, 150);
                double ex = o2.NX, ey = o2.NY, etx = -ey, ety = ex;
                // Le bassin ressort en miroir de l'autre cote de la bouche, borne pour que tout le
                // corps tienne dans la largeur du portail de sortie.
                double ext = 0, front = -1e9;
                for (int j = 0; j < 11; j++)
                {
                    ext = Math.Max(ext, Math.Abs(across[j] - across[2]) + PR[j]);
                    front = Math.Max(front, along[j] + PR[j] + 3);
                }
                double maxA = Math.Max(0, o2.Half - ext);
                double arr = Math.Max(-maxA, Math.Min(maxA, -across[2]));
                for (int j = 0; j < 11; j++)
                {
                    // Demi-tour dans le repere du portail : le plus enfonce ressort le plus loin,
                    // l'articulation la plus proche a son rayon + 3 px devant la sortie.
                    double aOut = front - along[j], cOut = arr - (across[j] - across[2]);
                    double slip = r.VX[j] * tx + r.VY[j] * ty;
                    r.X[j] = o2.X + ex * aOut + etx * cOut;
                    r.Y[j] = o2.Y + ey * aOut + ety * cOut;
                    r.VX[j] = ex * speed - etx * slip;
                    r.VY[j] = ey * speed - ety * slip;
                    r.PX[j] = r.X[j] - r.VX[j] * h; r.PY[j] = r.Y[j] - r.VY[j] * h;
                }
                if (r == grabRag) grabRag = null;
                r.Loops++; r.LastTp = time;
                Stat("loops");
                if (r.Loops % 5 == 0 && r.Loops <= 60) Earn(1, r.X[2], r.Y[2]);
                PortalBurst(p, k); PortalBurst(o2, 1 - k);
                if (whooshT <= 0) { sfx.Play("whoosh"); whooshT = .12; }
                return true;
            }
            return false;
        }

        // Les bonhommes se poussent : les articulations qui se chevauchent sont ecartees (le plus
        // leger bouge le plus) et perdent leur vitesse l'une vers l'autre.
        void RagRagCollide()
        {
            for (int p = 0; p < rags.Count; p++)
                for (int q = p + 1; q < rags.Count; q++)
                {
                    Ragdoll a = rags[p], b = rags[q];
                    if (a.Dead || b.Dead) continue;
                    // Deux corps dont les bassins sont a plus de 130 px ne peuvent pas se toucher.
                    if (Math.Abs(a.X[2] - b.X[2]) > 130 || Math.Abs(a.Y[2] - b.Y[2]) > 130) continue;
                    double ma = Mats[a.M].Mass, mb = Mats[b.M].Mass;
                    for (int i = 0; i < 11; i++)
                        for (int j = 0; j < 11; j++)
                        {
                            double dx = a.X[i] - b.X[j], dy = a.Y[i] - b.Y[j], rr = PR[i] + PR[j];
                            double d2 = dx * dx + dy * dy;
                            if (d2 >= rr * rr) continue;
                            double wa = Pinned(a, i) ? 0 : mb / (ma + mb), wb = Pinned(b, j) ? 0 : ma / (ma + mb);
                            if (wa == 0 && wb == 0) continue;
                            if (wa == 0) wb = 1; else if (wb == 0) wa = 1;
                            // Deux corps poses au meme endroit : ils s'ecartent a l'horizontale.
                            double d = Math.Sqrt(d2), nx = d > 0.000001 ? dx / d : 1, ny = d > 0.000001 ? dy / d : 0, over = rr - d;
                            a.X[i] += nx * over * wa; a.Y[i] += ny * over * wa;
                            b.X[j] -= nx * over * wb; b.Y[j] -= ny * over * wb;
                            double vrel = (a.VX[i] - b.VX[j]) * nx + (a.VY[i] - b.VY[j]) * ny;
                            if (vrel >= 0) continue;
                            a.VX[i] -= nx * vrel * wa; a.VY[i] -= ny * vrel * wa;
                            b.VX[j] += nx * vrel * wb; b.VY[j] += ny * vrel * wb;
                        }
                }
        }

        static string MatSound(Mat m)
        {
            switch (m.Fx)
            {
                case 3: return "glass";
                case 4: return "splash";
                case 5: return "clang";
                case 7: return "boing";
                default: return "thud";
            }
        }

        // Un choc de la vitesse speed (vers la surface) sur l'articulation i.
        void RagImpact(Ragdoll r, int i, double speed)
        {
            Mat m = Mats[r.M];
            if (m.BreakAt > 0 && speed > m.BreakAt) { BreakRag(r); return; }
            PlayImpact(MatSound(m));
            // Au-dela de 1400 (une chute d'environ 430 px), il voit des etoiles.
            if (speed > 1400) r.Dizzy = Math.Max(r.Dizzy, 1.5);
        }

        void BreakRag(Ragdoll r)
        {
            Mat m = Mats[r.M];
            r.Dead = true;
            Color[] pal = { m.Torso, m.Head, m.Dark };
            Debris(r.X[2], r.Y[2], pal);
            Debris(r.X[0], r.Y[0], pal);
            PlayImpact(MatSound(m));
            shake = Math.Max(shake, 4);
            if (r == grabRag) grabRag = null;
        }

        // Le souffle pousse chaque articulation loin du centre, d'autant plus que le bassin en est
        // proche et que la matiere est legere ; comme pour les objets, un peu vers le haut en plus.
        void ExplodeRagdolls(double cx, double cy, double R, double force)
        {
            foreach (Ragdoll r in rags)
            {
                if (r.Dead) continue;
                double dx = r.X[2] - cx, dy = r.Y[2] - cy, dist = Math.Sqrt(dx * dx + dy * dy);
                if (dist > R) continue;
                double k = (1.0 - dist / R) / Mats[r.M].Mass;
                for (int j = 0; j < 11; j++)
                {
                    double jx = r.X[j] - cx, jy = r.Y[j] - cy, jd = Math.Sqrt(jx * jx + jy * jy);
                    double nx = jd > 1 ? jx / jd : rnd.NextDouble() * 2 - 1, ny = jd > 1 ? jy / jd : -1;
                    r.VX[j] += nx * force * k;
                    r.VY[j] += ny * force * k - force * 0.28 * k;
                }
                r.Dizzy = Math.Max(r.Dizzy, 2);
                r.Calm = 0;
                if (r == grabRag) grabRag = null;
            }
        }

        void DrawRagdolls()
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (Ragdoll r in rags)
            {
                if (r.Dead) continue;
                Mat m = Mats[r.M];
                // Contour sombre puis matiere ; le tronc (1-2) est plus epais. Le baton tete-bassin
                // ne se voit pas.
                for (int pass = 0; pass < 2; pass++)
                    for (int e = 0; e < SA.Length; e++)
                    {
                        if (SA[e] == 0 && SB[e] == 2) continue;
                        float w = (SA[e] == 1 && SB[e] == 2 ? 11 : 6) + (pass == 0 ? 3 : 0);
                        using (Pen p = new Pen(pass == 0 ? m.Dark : m.Torso, w))
                        {
                            p.StartCap = p.EndCap = LineCap.Round;
                            g.DrawLine(p, (float)r.X[SA[e]], (float)r.Y[SA[e]], (float)r.X[SB[e]], (float)r.Y[SB[e]]);
                        }
                    }
                br.Color = m.Head;
                foreach (int j in new[] { 4, 6, 8, 10 })
                    g.FillEllipse(br, (float)(r.X[j] - PR[j]), (float)(r.Y[j] - PR[j]), (float)PR[j] * 2, (float)PR[j] * 2);

                // Tete : le repere suit l'axe cou -> tete, a l'echelle d'une tete de rayon 11
                // (celle de DrawHat et de l'apercu de la boutique).
                GraphicsState st = g.Save();
                g.TranslateTransform((float)r.X[0], (float)r.Y[0]);
                g.RotateTransform((float)(Math.Atan2(r.Y[0] - r.Y[1], r.X[0] - r.X[1]) * 180 / Math.PI + 90));
                g.ScaleTransform((float)(PR[0] / 11), (float)(PR[0] / 11));
                br.Color = m.Head; g.FillEllipse(br, -11, -11, 22, 22);
                using (Pen p = new Pen(m.Dark, 2)) g.DrawEllipse(p, -11, -11, 22, 22);
                br.Color = Color.FromArgb(25, 22, 22);
                using (Pen f = new Pen(Color.FromArgb(25, 22, 22), 1.6f))
                {
                    if (r.Dizzy > 0)
                    {
                        // Yeux en croix
                        for (int s = -1; s <= 1; s += 2)
                        {
                            g.DrawLine(f, s * 4 - 2, -5, s * 4 + 2, -1);
                            g.DrawLine(f, s * 4 - 2, -1, s * 4 + 2, -5);
                        }
                        g.DrawEllipse(f, -2, 3, 4, 3);
                    }
                    else if (r.Surprise > 0)
                    {
                        // Yeux ronds et bouche en O
                        br.Color = Color.White;
                        g.FillEllipse(br, -7, -6, 6, 6); g.FillEllipse(br, 1, -6, 6, 6);
                        br.Color = Color.FromArgb(25, 22, 22);
                        g.FillEllipse(br, -5, -4, 2.5f, 2.5f); g.FillEllipse(br, 3, -4, 2.5f, 2.5f);
                        g.FillEllipse(br, -2.5f, 2, 5, 6);
                    }
                    else
                    {
                        g.FillRectangle(br, -5, -4, 2.5f, 3); g.FillRectangle(br, 3, -4, 2.5f, 3);
                        g.DrawArc(f, -4, 0, 8, 5, 20, 140);
                    }
                }
                DrawHat(g, prof.Hat);
                if (r.Dizzy > 0)
                {
                    // Etoiles qui tournent au-dessus de la tete
                    br.Color = Color.FromArgb(255, 230, 90);
                    for (int s = 0; s < 3; s++)
                    {
                        double a = time * 7 + s * 2.1;
                        g.FillRectangle(br, (float)Math.Cos(a) * 14 - 2, -16 + (float)Math.Sin(a) * 4, 4, 4);
                    }
                }
                g.Restore(st);
            }
            g.SmoothingMode = SmoothingMode.None;
        }
    }
}

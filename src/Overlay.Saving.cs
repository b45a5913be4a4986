using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace PortailBureau
{
    partial class Overlay
    {
        // ---------------- SAUVEGARDE ----------------
        // Texte simple, une ligne par element : une etiquette, puis des champs separes par des
        // espaces ; les listes sont jointes par JoinList. Les nombres sont en culture invariante.
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static string Num(double v) { return v.ToString("R", Inv); }

        // monde : objets, bonhommes et constructions
        void SaveGame(bool announce)
        {
            StringBuilder sb = new StringBuilder();
            foreach (Obj o in objs)
            {
                // The players and the ball belong to the two-player mode, which always starts off,
                // so they are not kept.
                if (o.Dead || o.K == Kind.Player || o.K == Kind.Ball) continue;
                sb.AppendLine("o " + o.K + " " + Num(o.X) + " " + Num(o.Y) + " " + Num(o.VX) + " " + Num(o.VY) + " " + o.Lit + " " + Num(o.Fuse));
            }
            foreach (Ragdoll r in rags)
            {
                if (r.Dead) continue;
                sb.AppendLine("r " + r.M + " " + JoinList(r.X.Select(Num)) + " " + JoinList(r.Y.Select(Num)));
            }
            if (grid != null)
            {
                for (int y = 0; y < GH; y++)
                    sb.AppendLine("t " + y + " " + JoinList(Enumerable.Range(0, GW).Select(x => grid[x, y].ToString(Inv))));
            }
            bool ok = WriteSave(savePath, sb.ToString());
            // The profile goes with it, so that coins and stats earned since its last save are
            // not lost on close.
            SaveProf();
            if (announce) ShowToast(ok ? "Partie sauvegardee" : "Sauvegarde impossible");
        }

        void LoadGame()
        {
            if (!File.Exists(savePath)) return;
            // An unreadable line stops the reading; what came before it stays loaded.
            try
            {
                foreach (string line in File.ReadAllLines(savePath))
                {
                    string[] f = line.Split(' ');
                    if (f[0] == "o")
                    {
                        Obj o = NewObj((Kind)Enum.Parse(typeof(Kind), f[1]), double.Parse(f[2], Inv), double.Parse(f[3], Inv));
                        o.VX = double.Parse(f[4], Inv);
                        o.VY = double.Parse(f[5], Inv);
                        o.Lit = bool.Parse(f[6]);
                        o.Fuse = double.Parse(f[7], Inv);
                    }
                    else if (f[0] == "r")
                    {
                        Ragdoll r = new Ragdoll();
                        r.M = int.Parse(f[1], Inv);
                        string[] xs = f[2].Split(','), ys = f[3].Split(',');
                        // The previous positions equal the current ones, so the body starts at rest.
                        for (int i = 0; i < 11; i++)
                        {
                            r.X[i] = r.PX[i] = double.Parse(xs[i], Inv);
                            r.Y[i] = r.PY[i] = double.Parse(ys[i], Inv);
                        }
                        rags.Add(r);
                    }
                    else if (f[0] == "t")
                    {
                        EnsureGrid();
                        // A save made on another screen size keeps only the cells that fit.
                        int y = int.Parse(f[1], Inv);
                        string[] c = f[2].Split(',');
                        for (int x = 0; x < GW && x < c.Length && y < GH; x++)
                            grid[x, y] = byte.Parse(c[x], Inv);
                    }
                }
            }
            catch { }
        }

        // profil : progression, objets possedes, stats, succes et quetes du jour
        void SaveProf()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Xp " + Num(prof.Xp));
            sb.AppendLine("Streak " + Num(prof.Streak));
            sb.AppendLine("Coins " + Num(prof.Coins));
            sb.AppendLine("Level " + Num(prof.Level));
            sb.AppendLine("Hat " + prof.Hat);
            sb.AppendLine("Sword " + prof.Sword);
            sb.AppendLine("PortalSet " + prof.PortalSet);
            sb.AppendLine("Day " + prof.Day);
            sb.AppendLine("LastDaily " + prof.LastDaily);
            foreach (KeyValuePair<string, List<string>> kv in prof.Owned)
                sb.AppendLine("Owned " + kv.Key + " " + JoinList(kv.Value));
            sb.AppendLine("Stats " + JoinList(prof.Stats.Select(kv => kv.Key + ":" + Num(kv.Value))));
            sb.AppendLine("Ach " + JoinList(prof.Ach));
            sb.AppendLine("QBase " + JoinList(prof.QBase.Select(kv => kv.Key + ":" + Num(kv.Value))));
            // The quest text comes last and runs to the end of its line, so it may hold spaces
            // and commas.
            foreach (Quest q in prof.Quests)
                sb.AppendLine("Quest " + q.S + " " + Num(q.N) + " " + q.Done + " " + q.T);
            WriteSave(profPath, sb.ToString());
        }

        void LoadProf()
        {
            if (!File.Exists(profPath)) return;
            // The profile is read into a new one and taken only when the whole file was read, so
            // an unreadable file leaves the current profile as it is.
            try
            {
                Profile p = new Profile();
                foreach (string line in File.ReadAllLines(profPath))
                {
                    int sp = line.IndexOf(' ');
                    if (sp < 0) continue;
                    string v = line.Substring(sp + 1);
                    switch (line.Substring(0, sp))
                    {
                        case "Xp": p.Xp = int.Parse(v, Inv); break;
                        case "Streak": p.Streak = int.Parse(v, Inv); break;
                        case "Coins": p.Coins = int.Parse(v, Inv); break;
                        case "Level": p.Level = int.Parse(v, Inv); break;
                        case "Hat": p.Hat = v; break;
                        case "Sword": p.Sword = v; break;
                        case "PortalSet": p.PortalSet = v; break;
                        case "Day": p.Day = v; break;
                        case "LastDaily": p.LastDaily = v; break;
                        case "Owned":
                            {
                                int s2 = v.IndexOf(' ');
                                p.Owned[v.Substring(0, s2)] = SplitList(v.Substring(s2 + 1)).ToList();
                                break;
                            }
                        case "Stats": ReadCounts(v, p.Stats); break;
                        case "Ach": p.Ach.UnionWith(SplitList(v)); break;
                        case "QBase": ReadCounts(v, p.QBase); break;
                        case "Quest":
                            {
                                string[] f = v.Split(new[] { ' ' }, 4);
                                Quest q = new Quest();
                                q.S = f[0];
                                q.N = int.Parse(f[1], Inv);
                                q.Done = bool.Parse(f[2]);
                                q.T = f[3];
                                p.Quests.Add(q);
                                break;
                            }
                    }
                }
                prof = p;
                SyncUnlocks();
            }
            catch { }
        }

        static string[] SplitList(string s)
        {
            return s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // "nom:valeur" joints par JoinList
        static void ReadCounts(string s, Dictionary<string, int> d)
        {
            foreach (string kv in SplitList(s))
            {
                int c = kv.LastIndexOf(':');
                d[kv.Substring(0, c)] = int.Parse(kv.Substring(c + 1), Inv);
            }
        }

        // The folder is created when missing. A file that cannot be written does not stop the
        // program: the caller is told, and the next save tries again.
        static bool WriteSave(string path, string text)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                return true;
            }
            catch { return false; }
        }
    }
}

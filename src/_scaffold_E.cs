// TEMPORARY placeholders for section E (progression, shop). Replaced by the real code.
using System;
using System.Collections.Generic;
using System.Drawing;
namespace PortailBureau
{
    partial class Overlay
    {
        static readonly List<Cosm> Cosms = new List<Cosm> { new Cosm("hat", "none", "Aucun", 0), new Cosm("hat", "cap", "Casquette", 0), new Cosm("sword", "carton", "Carton", 0), new Cosm("portal", "classic", "Classique", 0) };
        static List<Cosm> CosmOf(string type) { return Cosms.FindAll(c => c.Type == type); }
        static readonly string[] RarName = { "Commun", "Rare", "Epique", "Legendaire", "Mythique" };
        static readonly Color[] RarCol = { Color.Gray, Color.Blue, Color.Purple, Color.Orange, Color.Red };
        static readonly string[] ChestName = { "a", "b", "c" };
        static readonly int[] ChestPrice = { 100, 300, 900 };
        static readonly Color[] ChestCol = { Color.Brown, Color.Silver, Color.Gold };
        static readonly int[][] ChestOdds = { new[] { 100, 0, 0, 0, 0 }, new[] { 0, 100, 0, 0, 0 }, new[] { 0, 0, 100, 0, 0 } };
        static readonly Kind[] UnlockKind = { Kind.Mega, Kind.Cluster, Kind.Rocket, Kind.Hole };
        static readonly int[] UnlockLvl = { 2, 3, 4, 5 };
        static readonly string[] UnlockName = { "a", "b", "c", "d" };
        static readonly string[] UnlockKeyName = { "W", "C", "V", "Y" };
        static readonly int[] UnlockPrice = { 100, 100, 100, 100 };
        static readonly string[] AchId = { }, AchStat = { }, AchName = { }, AchDesc = { };
        static readonly int[] AchN = { }, AchReward = { };
        static readonly string[] QStat = { "tnt" }, QText = { "t" };
        static readonly int[] QN = { 5 };
        static readonly Color BLUE = Color.FromArgb(45, 145, 255), ORANGE = Color.FromArgb(255, 140, 20), BLUE_D = Color.Navy, ORANGE_D = Color.Brown, HANDLE = Color.Brown, TAPE = Color.Gray;
        Color CB { get { return Color.Tan; } }
        Color CB_DARK { get { return Color.Brown; } }
        Color CB_LIGHT { get { return Color.Wheat; } }
        Color PCol(int i) { return PColOf(prof.PortalSet, i); }
        static Color Hsv(double deg) { return Color.White; }
        void UpdateUi(double dt) { }
        void DrawReveal(double dt) { }
        void DrawPointer() { }
        void DrawItemIcon(Graphics gr, Kind k, float x, float y, float size) { }
        void DrawHatG(Graphics gr, string id) { }
        Color[] SwordCols(string id) { return new[] { Color.Tan, Color.Brown, Color.Wheat }; }
        void BuyUnlock(int u) { }
    }
}

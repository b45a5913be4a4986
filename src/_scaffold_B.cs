// TEMPORARY placeholders for section B (objects, specials, portals, weather, help). Replaced by the real code.
using System;
using System.Drawing;
namespace PortailBureau
{
    partial class Overlay
    {
        bool IsBoom(Obj o) { return o.K == Kind.Tnt || o.K == Kind.Nuke; }
        void Detonate(Obj o) { if (o.K == Kind.Nuke) NukeExplode(o); else Explode(o.X, o.Y, 190, o); }
        void SpawnSpecial(int i) { }
        void DrawSpecial(Obj o) { }
        void HoleTick(Obj o, double dt) { }
        void FinishPortal(int i, Portal np, PointF from) { portals[i] = np; }
        void Confetti(double x, double y, int n) { }
        static readonly string[] WeatherNames = { "a", "b", "c", "d" };
        static readonly string[] FullHelp = { "#Aide" };
    }
}

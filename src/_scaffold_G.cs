// TEMPORARY placeholders for section G (two-player modes). Replaced by the real code.
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace PortailBureau
{
    partial class Overlay
    {
        bool DuoKey(Keys k) { return false; }
        void DuoControl(double dt) { }
        void DuoUpdate(double dt) { }
        void StartDuo() { if (duo == 0) { objs.RemoveAll(o => o.K == Kind.Player || o.K == Kind.Ball); ball = null; pl[0] = pl[1] = null; return; } ball = NewObj(Kind.Ball, W / 2.0, 100); pl[0] = NewObj(Kind.Player, 200, 100); pl[1] = NewObj(Kind.Player, W - 200, 100); pl[1].Pid = 1; }
        void CycleDuo() { }
        void Attack(int p) { }
        void PlayerPortal(int p) { }
        void AddDuoSolids(List<Rectangle> s) { }
    }
}

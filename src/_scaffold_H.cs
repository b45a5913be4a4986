using System; using System.Collections.Generic; using System.Drawing;
namespace PortailBureau { class DesktopIcons { public void Refresh(){} public List<Rectangle> Visible(IntPtr self){ return new List<Rectangle>(); } } }

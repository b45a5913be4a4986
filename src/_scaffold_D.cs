// TEMPORARY placeholders for section D (build tool drawing). Replaced by the real code.
namespace PortailBureau
{
    partial class Overlay
    {
        static readonly string[] TileNames = { "", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
        void DrawTiles() { }
        void DrawTileBar() { }
        void DrawBuildCursor() { }
    }
}

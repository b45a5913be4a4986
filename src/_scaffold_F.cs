// TEMPORARY placeholders for section F (saving). Replaced by the real code.
namespace PortailBureau
{
    partial class Overlay
    {
        void SaveGame(bool announce) { }
        void LoadGame() { }
        void SaveProf() { }
        void LoadProf() { }
    }
}

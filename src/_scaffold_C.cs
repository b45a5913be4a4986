// TEMPORARY placeholders for section C (ragdolls, materials). Replaced by the real code.
using System;
using System.Drawing;
namespace PortailBureau
{
    partial class Overlay
    {
        static readonly Mat[] Mats = {
            new Mat("m1", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0), new Mat("m2", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0),
            new Mat("m3", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0), new Mat("m4", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0),
            new Mat("m5", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0), new Mat("m6", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0),
            new Mat("m7", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0), new Mat("m8", Color.Gray, Color.Gray, Color.Black, 0, 1, 1, 0.2, 0) };
        static readonly double[] RX = { 0, 0, 0, -10, -14, 10, 14, -6, -6, 6, 6 };
        static readonly double[] RY = { -50, -36, 0, -24, -10, -24, -10, 16, 32, 16, 32 };
        static readonly int[] SA = { 0, 1, 1, 3, 1, 5, 2, 7, 2, 9 };
        static readonly int[] SB = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 };
        static readonly double[] PR = { 9, 5, 6, 4, 4, 4, 4, 4, 4, 4, 4 };
        void CollidePoint(Ragdoll r, int i) { if (r.Y[i] > floorY - PR[i]) { r.Y[i] = floorY - PR[i]; r.Ground = true; } }
        void Contact(Ragdoll r, int i, int px, int py) { r.CX[i] = px; r.CY[i] = py; }
        void MinDist(Ragdoll r, int a, int b, double d) { }
        bool PortalOpen(double x, double y, int px, int py, double wall) { return false; }
        bool TryPortalRag(Ragdoll r, double h) { return false; }
        void RagRagCollide() { }
        void RagImpact(Ragdoll r, int i, double speed) { }
        void BreakRag(Ragdoll r) { r.Dead = true; }
        void ExplodeRagdolls(double cx, double cy, double R, double force) { }
        void DrawRagdolls() { }
    }
}

using System;
using System.Drawing;

namespace PortailBureau
{
    class Obj
    {
        public Kind K;
        public double X, Y, VX, VY, W, H;
        public bool Ground, Dead, Lit, Boom, Danger, OnIce, Fire, Maxed;
        /// <summary>
        /// LastTp starts at -10, so that a first teleport counts as long past in any time
        /// comparison.
        /// </summary>
        public double Fuse, Anim, HitT, Stun, SwingT, Conv, LastTp = -10;
        public int Loops;
        public int Pid;
        public double Facing = 1;
        public int LastHit = -1;
        public int Power, Jumps;
    }

    class Part
    {
        public int Type;
        public double X, Y, VX, VY;
        public double Life, Max, Size, Grav, Delay, X2, Y2, Drag;
        public Color C;
    }

    class Portal
    {
        public double X, Y;
        public double Open;
        public double Half = 56; // demi-largeur
        public int NX, NY;
    }

    class Face
    {
        public double X1, Y1, X2, Y2;
        public int NX, NY;
        public bool Edge;
        public Face(double x1, double y1, double x2, double y2, int nx, int ny, bool edge)
        {
            X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; NX = nx; NY = ny; Edge = edge;
        }
    }

    enum Kind { Block, Tnt, Nuke, Ball, Player, Meteor, Mega, Mini, Rocket, Cluster, Hole }

    class Ragdoll
    {
        // 11 articulations : 0 tete, 1 cou, 2 bassin, 3-4 bras gauche (coude, main), 5-6 bras droit, 7-8 jambe gauche (genou, pied), 9-10 jambe droite
        public double[] X = new double[11], Y = new double[11], PX = new double[11], PY = new double[11];
        public double[] VX = new double[11], VY = new double[11], CX = new double[11], CY = new double[11];
        public int[] CT = new int[11];
        public int M, Loops;
        public bool Dead, Ground;
        public double Calm, Dizzy, Surprise, ImpactT, LastTp = -10;
        public double Speed() { return Math.Sqrt(VX[2] * VX[2] + VY[2] * VY[2]); }
    }

    class Mat
    {
        public string Name;
        public Color Torso, Head, Dark;
        public int Fx;
        public double Mass, Friction, Bounce, BreakAt;
        public Mat(string name, Color torso, Color head, Color dark, int fx, double mass, double friction, double bounce, double breakAt)
        {
            Name = name; Torso = torso; Head = head; Dark = dark; Fx = fx; Mass = mass; Friction = friction; Bounce = bounce; BreakAt = breakAt;
        }
    }

    class Drop
    {
        public int Type;
        public double X, Y, VX, VY, Size;
        public bool Dead;
    }

    class FText
    {
        public string S;
        public double X, Y, Life;
        public Color C;
    }

    class UiBtn
    {
        public RectangleF R;
        public Action A;
    }

    class Quest
    {
        public string S, T;
        public int N;
        public bool Done;
    }

    class Cosm
    {
        public string Type, Id, Name;
        public int Rar;
        public Cosm(string type, string id, string name, int rar) { Type = type; Id = id; Name = name; Rar = rar; }
    }
}

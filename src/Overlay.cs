/*
 * Lays a borderless, always-on-top layered window over the primary screen, draws into a 32-bit
 * top-down DIB section, and calls Frame from a 15 ms timer. The constructor sizes the window and
 * the floor from the screen and taskbar, then builds sprites, sound and the tray menu.
 * OnHandleCreated wires the memory DC, the canvas bitmap over the DIB bits, Graphics g, the F8
 * hotkey and the timer; OnShown enters play mode and loads profile and save. Mouse and key
 * handlers pass input through the UI panels, the duo keys, the current tool and a held-key set
 * before reaching the spawn, grab, challenge and ignition helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PortailBureau
{
    // Le "canvas" transparent pose par-dessus le bureau.
    internal partial class Overlay : Form
    {
        /// <summary>
        /// Reads the live state of a virtual key directly, regardless of which window has focus or
        /// what the message queue holds.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);

        // ----- réglages du monde -----
        private const double G = 2300.0;
        private const double MAXV = 9000.0;
        private const Single BLADE0 = 30.0f, BLADE1 = 164.0f;
        private const Single HW0 = 3.0f, HW1 = 14.0f;
        private const Int32 TS = 40;
        private const Int32 GOALH = 230;
        private const Int32 GOALW = 34;

        private readonly Stopwatch sw = Stopwatch.StartNew();
        private readonly bool demo;
        private Rectangle scr;
        private Int32 W, H;             // taille du canvas sur l'ecran
        private Int32 floorY;           // sol = bord haut de la barre des taches
        /// <summary>
        /// Native handles made in OnHandleCreated: the memory DC, the DIB selected into it, and the
        /// object it displaced, which OnFormClosing selects back before deleting the DIB and the
        /// DC.
        /// </summary>
        private IntPtr memDC, dib, oldObj;
        /// <summary>
        /// Wraps the DIB's pixel memory directly, so drawing through g writes into the bitmap
        /// selected in memDC; canvas and g must be gone before dib is deleted.
        /// </summary>
        private Bitmap canvas;
        private Graphics g;
        private Timer timer;
        /// <summary>
        /// Starts true, so the first Escape in play mode only hides help and the next one returns
        /// to the desktop.
        /// </summary>
        private Boolean help = true;
        private Double lastT;
        private Double realDt = 0.015625;
        private Double time, duoTime;
        private Boolean play;
        private Boolean cursorHidden;
        private Double iconT;
        private Double topT;
        private Double whooshT;
        private Double hissT;
        private Double demoT;
        private Int32 lastShot;
        private Int32 frameSkip;
        private Int32 demoStep;
        /// <summary>
        /// Set by Grab to the nearest object within 70 px; dropped on middle-button release unless
        /// E holds it, on E release, on deactivation, in desktop mode and by ClearAll.
        /// </summary>
        private Obj grabbed;
        /// <summary>
        /// True while E is the key holding a grab, so releasing the middle button does not drop it.
        /// </summary>
        private Boolean grabKey;
        private PointF mouse;
        private static Double[] SL;

        private Double sndT;
        private Int32 tool;             // 0 portails · 1 couper · 2 poser des blocs
        private Int32 curTile = 1;
        /// <summary>
        /// Reset to -1 on every build-tool press, so the first cell under the cursor is never
        /// mistaken for the previous one.
        /// </summary>
        private Int32 lastBuildCell = -1;
        private Byte[,] grid;
        private Int32 GW, GH;
        private Single[] floorSnow = new Single[1];
        private Bitmap[] tileBmp;
        /// <summary>
        /// Set while the left or right button is held with the build tool, cleared on that button's
        /// release.
        /// </summary>
        private Boolean buildL, buildR;
        private Ragdoll grabRag;                // corps attrape au clic milieu
        private Int32 grabIdx;

        private readonly List<Obj> objs = new List<Obj>();
        private readonly List<Part> parts = new List<Part>();
        private readonly List<Drop> drops = new List<Drop>();
        private readonly List<Ragdoll> rags = new List<Ragdoll>();
        /// <summary>
        /// Slot 0 is shot by the left button and slot 1 by the right; Space and ClearAll empty
        /// both.
        /// </summary>
        private readonly Portal[] portals = new Portal[2];
        private readonly DesktopIcons icons = new DesktopIcons();
        private List<Rectangle> found = new List<Rectangle>();   // les icones vues au dernier regard reussi
        private List<Rectangle> solids = new List<Rectangle>();
        private readonly Random rnd = new Random();
        /// <summary>
        /// Keys currently down; OnKeyDown acts only when a key is not yet in the set, so one press
        /// gives one action. It is cleared on deactivation and in desktop mode, since key-up events
        /// no longer arrive there and a key would otherwise stay blocked.
        /// </summary>
        private readonly HashSet<Keys> held = new HashSet<Keys>();
        /// <summary>
        /// One shared brush whose Color is reassigned before each fill, as DrawTarget does for
        /// every ring.
        /// </summary>
        private readonly SolidBrush br = new SolidBrush(Color.White);
        private readonly Font fontB = new Font("Segoe UI", 11, FontStyle.Bold);
        private readonly Font fontS = new Font("Segoe UI", 10, FontStyle.Regular);

        private Double swAng = -1.0, swAngVel, slashDir = 1.0;
        private Double slashT;
        private PointF[] lastBlade = new PointF[6];
        private List<PointF> swTrail = new List<PointF>();
        private Double mvx, mvy;
        private PointF lastMouse;
        private Boolean haveLastMouse, haveLastBlade;
        private Dictionary<Int32, Double> btnT = new Dictionary<Int32, Double>();
        private Double uiT;
        private List<FText> ftexts = new List<FText>();
        private String bigMsg = "";
        private Color bigCol;
        private Double bigT;
        private Double comboShow, comboT = -10.0;
        private Int32 combo;
        private List<UiBtn> uiBtns = new List<UiBtn>();
        private Int32 panelOpen;
        private RectangleF panelRect;
        private String shopTab = "chests";
        private Stopwatch uiClock = Stopwatch.StartNew();
        private Profile prof = new Profile();
        private Cosm revealPrize;
        private Int32 revealChest, revealRar, revealCoins;
        private Boolean revealOn;
        private Double revealT;
        private String toast = "";
        private Double toastT;
        private StringFormat sfC = new StringFormat() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        private Dictionary<Rectangle, Single> iconSnow = new Dictionary<Rectangle, Single>();
        private Boolean challenge;
        private Int32 score;
        /// <summary>
        /// targetT is reset to 0 for each new target; HitTarget ignores hits until it reaches 0.4
        /// and DrawTarget grows the target in during the first 0.25.
        /// </summary>
        private PointF target;
        private Double targetT;
        private Double shake;
        private Double recoil;
        private Int32 curMat;
        private Int32 duo;           // 0 = normal ; sinon mode a 2 joueurs
        private Obj ball;
        private Obj[] pl = new Obj[2];
        private Int32[] goals = new Int32[2];
        private Int32[] duelWins = new Int32[2];
        private Double goalResetT;
        private Double matchOverT;
        private String duoMsg = "";
        private Double duoMsgT;
        private Int32 wave;
        private Int32 waveLeft;
        private Int32 coopScore;
        private Int32 baseHP;
        private Int32 bestWave, bestCoopScore;
        private Double spawnT;
        private Double wavePause;
        private Double overT;
        private Double baseHitT;
        private Rectangle baseRect;
        private Boolean slowKey;
        private Double slowAuto;
        private Font fontBig = new Font("Segoe UI", 26, FontStyle.Bold);
        private Font fontMid = new Font("Segoe UI", 15, FontStyle.Bold);
        private Double flashT;
        private Double nukeShakeT;
        /// <summary>
        /// Reset to 0 whenever a nuke is lit.
        /// </summary>
        private Double beepT;
        private Int32 weather;
        private Double boltT;
        private Double boltFlash;
        private Double lightningT = 3.0;
        private List<PointF> bolt = new List<PointF>();

        private String savePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PortailBureau", "sauvegarde.txt");
        private Double saveT = 30.0;

        // ----- bureau -----
        private readonly NotifyIcon tray;
        private readonly ToolStripMenuItem trayPlay, traySound;
        private Sfx sfx;
        private String profPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PortailBureau", "profil.txt");

        /// <summary>
        /// With demo set, save and profile go to temp files that are deleted first, so each demo
        /// starts from nothing and the player's own files are untouched.
        /// </summary>
        public Overlay(Boolean demo)
        {
            this.demo = demo;
            // The demo saves to temp files, as the self-test does, so it leaves the player's save
            // and profile alone; it starts from none, so a previous demo's debris does not show.
            if (demo)
            {
                savePath = Path.Combine(Path.GetTempPath(), "portail_demo_save.txt");
                profPath = Path.Combine(Path.GetTempPath(), "portail_demo_profil.txt");
                // File.Delete raises no error when the file is absent, so a first demo run works
                // too.
                File.Delete(savePath);
                File.Delete(profPath);
            }
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Only the primary screen is covered; W and H come straight from its bounds.
            scr = Screen.PrimaryScreen.Bounds;
            Bounds = scr;
            W = scr.Width;
            H = scr.Height;
            // Floor in canvas coordinates: work-area bottom minus screen top. On a 1080-high
            // screen with a 40 px taskbar at the bottom, floorY is 1040.
            floorY = Screen.PrimaryScreen.WorkingArea.Bottom - scr.Top;   // barre des taches = sol
            Text = "Portail Bureau";
            TopMost = true;

            // Built before the tray, whose icon is made from Sprites.Tnt.
            Sprites.Build();
            sfx = new Sfx();

            tray = new NotifyIcon();
            // The 32x32 copy is disposed once GetHicon has made the icon handle from it.
            using (var bmp = new Bitmap(Sprites.Tnt, 32, 32))
                tray.Icon = Icon.FromHandle(bmp.GetHicon());
            tray.Text = "Portail Bureau (F8)";
            var menu = new ContextMenuStrip();
            trayPlay = new ToolStripMenuItem("Mode jeu (F8)", null, (s, e) => SetPlay(!play));
            traySound = new ToolStripMenuItem("Son", null, (s, e) => ToggleSound());
            traySound.Checked = true;
            menu.Items.Add(trayPlay);
            menu.Items.Add(traySound);
            // Uses the one-argument overload with tiles false, so constructions survive a tray
            // clear.
            menu.Items.Add("Tout effacer", null, (s, e) => ClearAll());
            menu.Items.Add("Afficher / cacher l'aide", null, (s, e) => help = !help);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Quitter", null, (s, e) => Close());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => SetPlay(!play);
            tray.Visible = true;
        }

        /// <summary>
        /// The toolwindow style keeps the overlay out of Alt+Tab and the taskbar; topmost keeps it
        /// above other windows.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80000 | 0x80 | 0x08;   // layered | toolwindow | topmost
                return cp;
            }
        }
        /// <summary>
        /// Both paint overrides are empty, so WinForms never erases or paints over the layered
        /// window's pixels.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e) { }

        /// <summary>
        /// Sets up the drawing surface once a handle exists: a memory DC compatible with the
        /// screen, a W x H 32-bit DIB selected into it, and a Bitmap plus Graphics over the same
        /// pixel memory.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr screenDC = NativeMethods.GetDC(IntPtr.Zero);
            memDC = NativeMethods.CreateCompatibleDC(screenDC);
            // The screen DC is needed only as the template for the memory DC, so it is released at
            // once.
            NativeMethods.ReleaseDC(IntPtr.Zero, screenDC);

            var bi = new NativeMethods.BITMAPINFOHEADER();
            bi.biSize = (UInt32)Marshal.SizeOf(typeof(NativeMethods.BITMAPINFOHEADER));
            bi.biWidth = W;
            // A negative height makes row 0 the top row, matching the row order the Bitmap below
            // expects.
            bi.biHeight = -H;     // top-down
            bi.biPlanes = 1;
            bi.biBitCount = 32;
            IntPtr bits;
            dib = NativeMethods.CreateDIBSection(memDC, ref bi, 0, out bits, IntPtr.Zero, 0);
            oldObj = NativeMethods.SelectObject(memDC, dib);
            // Stride is W * 4 bytes for 32 bits per pixel, e.g. 7680 for a 1920-wide screen; the
            // format is premultiplied ARGB.
            canvas = new Bitmap(W, H, W * 4, PixelFormat.Format32bppPArgb, bits);
            g = Graphics.FromImage(canvas);


            // F8 = basculer entre le bureau et le mode jeu
            NativeMethods.RegisterHotKey(Handle, 1, 0x4000, (uint)Keys.F8);
            // A WinForms timer ticks on the UI thread, so Frame never runs at the same time as the
            // input handlers.
            timer = new Timer();
            timer.Interval = 15;
            timer.Tick += (s, ev) => Frame();
            timer.Start();
        }

        /// <summary>
        /// Icons are read before play mode begins; SetPlay needs the handle, which exists by now;
        /// profile then save are loaded last.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            RefreshIcons();
            SetPlay(true);
            LoadProf();
            LoadGame();
        }

        /// <summary>
        /// The timer stops first so no Frame runs during teardown, and the save happens before
        /// anything is released. g is disposed before the DIB it draws into, and the original
        /// object is selected back into memDC before the DIB and DC are deleted.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (timer != null) timer.Stop();
            SaveGame(false);             // la fermeture ne doit jamais perdre la progression
            tray.Visible = false;
            tray.Dispose();
            NativeMethods.UnregisterHotKey(Handle, 1);
            sfx.Close();
            if (cursorHidden) { Cursor.Show(); cursorHidden = false; }
            if (g != null) g.Dispose();
            if (memDC != IntPtr.Zero)
            {
                NativeMethods.SelectObject(memDC, oldObj);
                NativeMethods.DeleteObject(dib);
                NativeMethods.DeleteDC(memDC);
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Every key, arrows and Tab included, is delivered to OnKeyDown instead of being used for
        /// control navigation.
        /// </summary>
        protected override Boolean IsInputKey(Keys keyData) { return true; }   // nos touches arrivent toutes
        protected override Boolean ProcessDialogKey(Keys keyData) { return false; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x104 || m.Msg == 0x100)    // WM_SYSKEYDOWN / WM_KEYDOWN
            {
                // Bit 30 of lParam is set when the key was already down, so auto-repeat messages
                // are dropped and a held key fires its action only once. Mono sets it on every key
                // down, so there only the held set of OnKeyDown drops the repeats.
                if (((Int64)m.LParam & (1 << 30)) != 0 && Type.GetType("Mono.Runtime") == null) return;   // auto-repeat ignore
            }
            // The hotkey message for id 1, registered as F8 in OnHandleCreated, toggles play;
            // being global, it also works while the overlay lets clicks through.
            if (m.Msg == 0x0312 && (Int32)m.WParam == 1) { SetPlay(!play); return; }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Switches between game mode, where the overlay takes input and hides the cursor, and
        /// desktop mode, where input passes through to the windows below.
        /// </summary>
        private void SetPlay(Boolean p)
        {
            play = p;
            // Index -20 is the extended window style; bit 0x20 is cleared in play mode and set in
            // desktop mode, making the layered window click-through.
            var ex = NativeMethods.GetWindowLong(Handle, -20);
            ex = p ? (ex & ~0x20) : (ex | 0x20);
            NativeMethods.SetWindowLong(Handle, -20, ex);
            if (p)
            {
                if (!cursorHidden) { Cursor.Hide(); cursorHidden = true; }
                // Activation and foreground are both requested so key presses reach this form and
                // not the window underneath.
                Activate();
                NativeMethods.SetForegroundWindow(Handle);
                ShowToast("Mode jeu  -  F8 ou Echap pour revenir au bureau");
            }
            else
            {
                if (cursorHidden) { Cursor.Show(); cursorHidden = false; }
                // Key-up and button-up events stop arriving once input passes through, so grabs
                // and held keys are dropped here.
                grabbed = null;
                grabRag = null;
                grabKey = false;
                held.Clear();
                ShowToast("Mode bureau  -  F8 pour rejouer");
            }
            trayPlay.Checked = p;
        }

        private void ShowToast(String s) { toast = s; toastT = 2.2; }
        /// <summary>
        /// Keeps the tray check mark in step with the muted state.
        /// </summary>
        private void ToggleSound() { sfx.Muted = !sfx.Muted; traySound.Checked = !sfx.Muted; ShowToast(sfx.Muted ? "Son coupe" : "Son active"); }
        private void ClearAll() { ClearAll(false); }
        // effacer peut aussi enlever les constructions (grid)
        private void ClearAll(Boolean tiles)
        {
            // Players and the ball are kept so a two-player match survives; everything else,
            // particles, ragdolls, portals and grabs go, and the tile grid only when tiles is true
            // (Shift+R).
            objs.RemoveAll(o => o.K != Kind.Player && o.K != Kind.Ball);
            parts.Clear();
            rags.Clear();
            portals[0] = portals[1] = null;
            grabbed = null;
            grabRag = null;
            if (tiles && grid != null) Array.Clear(grid, 0, grid.Length);
            ShowToast(tiles ? "Tout est efface (constructions comprises)" : "Tout est efface   (Maj+R : constructions aussi)");
        }

        /// <summary>
        /// Precedence: nothing outside play mode; a left click on a UI button is consumed; open
        /// panels or a chest reveal block the rest; middle grabs; the build tool only marks the
        /// button held; the cut tool slashes; duo mode refuses mouse portals; otherwise the button
        /// picks the portal.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (!play) return;
            if (e.Button == MouseButtons.Left && UiClick()) return;
            if (panelOpen != 0 || revealOn) return;
            if (e.Button == MouseButtons.Middle) { Grab(); return; }
            if (tool == 2)
            {
                if (e.Button == MouseButtons.Left) buildL = true;
                if (e.Button == MouseButtons.Right) buildR = true;
                lastBuildCell = -1;
                return;
            }
            if (tool == 1 && e.Button == MouseButtons.Left) { Slash(1); return; }
            if (tool == 1 && e.Button == MouseButtons.Right) { Slash(-1); return; }
            if (duo != 0) { ShowToast("En mode 2 joueurs, les portails se tirent au clavier (G et Maj droite)"); return; }
            if (e.Button == MouseButtons.Left) Shoot(0);
            else if (e.Button == MouseButtons.Right) Shoot(1);
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            // A middle-button grab ends on release, but not one held by the E key.
            if (e.Button == MouseButtons.Middle && !grabKey) { grabbed = null; grabRag = null; }
            if (e.Button == MouseButtons.Left) buildL = false; else if (e.Button == MouseButtons.Right) buildR = false;
        }
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!play) return;
            // Wheel up (positive delta) picks the previous tile or material, wheel down the next.
            if (tool == 2) SelectTile(curTile + (e.Delta > 0 ? -1 : 1));   // bloc precedent / suivant
            else SelectMat(curMat + (e.Delta > 0 ? -1 : 1));
        }
        protected override void OnDeactivate(EventArgs e) { base.OnDeactivate(e); held.Clear(); if (grabKey) { grabbed = null; grabRag = null; } grabKey = false; }

        /// <summary>
        /// Ctrl+Q and Ctrl+S are checked before the held filter and the reveal and menu checks, so
        /// they work while a chest or menu is open.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!play) return;
            Keys k = e.KeyCode;
            if (e.Control && k == Keys.Q) { Close(); return; }        // issue de secours
            if (e.Control && k == Keys.S) { SaveGame(true); return; }
            if (held.Contains(k)) return;
            held.Add(k);
            // un coffre s'ouvre : seuls Échap / Entrée / Espace le referment
            if (revealOn)
            {
                if (k == Keys.Escape || k == Keys.Return || k == Keys.Space) revealOn = false;
                return;
            }
            // un menu est ouvert : Échap le ferme, le reste est ignoré (pas de spawn dans la boutique)
            if (panelOpen != 0)
            {
                if (k == Keys.Escape) panelOpen = 0;
                else if (k == Keys.U) ToggleShop();
                else if (k == Keys.I) ToggleQuests();
                return;
            }

            if (DuoKey(k)) return;     // touches des 2 joueurs

            // chiffres : matiere, ou bloc direct en mode construction
            Int32 idx = -1;
            // Top-row and numeric-pad digits both map to 0 to 9.
            if (k >= Keys.D0 && k <= Keys.D9) idx = k - Keys.D0;
            else if (k >= Keys.NumPad0 && k <= Keys.NumPad9) idx = k - Keys.NumPad0;
            if (idx >= 0)
            {
                // In build mode 0 selects tile 10 and 1 to 9 their own tile; otherwise keys 1 to
                // Mats.Length pick material idx - 1, so key 3 picks material 2 and 0 does nothing.
                if (tool == 2) SelectTile(idx == 0 ? 10 : idx);            // pavé = bloc direct
                else if (idx >= 1 && idx <= Mats.Length) SelectMat(idx - 1);
                return;
            }

            switch (k)
            {
                case Keys.Escape: if (help) help = false; else SetPlay(false); break;
                case Keys.B: Spawn(Kind.Block, mouse.X, mouse.Y); break;
                case Keys.T: Spawn(Kind.Tnt, mouse.X, mouse.Y); break;
                case Keys.K: Spawn(Kind.Nuke, mouse.X, mouse.Y); ShowToast("NUKE !  F pour l'allumer... et recule."); break;
                case Keys.L: ToggleSlow(); break;
                case Keys.U: ToggleShop(); break;
                case Keys.I: ToggleQuests(); break;
                case Keys.W: SpawnSpecial(0); break;
                case Keys.C: SpawnSpecial(1); break;
                case Keys.V: SpawnSpecial(2); break;
                case Keys.Y: SpawnSpecial(3); break;
                case Keys.O: CycleWeather(); break;
                case Keys.J: CycleDuo(); break;
                case Keys.P: Rain(); break;
                case Keys.N: SpawnRagdoll(); break;
                case Keys.A: ToggleTool(); break;
                case Keys.D: ToggleChallenge(); break;
                case Keys.Space: portals[0] = portals[1] = null; ShowToast("Portails enleves"); break;
                case Keys.F: IgniteNear(); break;
                // Lights every explosive with its own random fuse between 0.3 and 1.5 s.
                case Keys.X: foreach (Obj o in objs) if (IsBoom(o)) Ignite(o, 0.3 + rnd.NextDouble() * 1.2); break;
                case Keys.E: grabKey = true; Grab(); break;     // maintien : attraper, relâcher pour lâcher
                // Removes the object within 30 px of the cursor, or, if there is none, a ragdoll
                // there.
                case Keys.Delete: { Obj o = ObjAt(mouse.X, mouse.Y, 30); if (o != null) { o.Dead = true; Poof(o.X, o.Y, 6); } else RemoveRagAt(); break; }
                case Keys.R: ClearAll(e.Shift); break;
                case Keys.H: help = !help; break;
                case Keys.M: ToggleSound(); break;
            }
        }


        /// <summary>
        /// Every key release leaves the held set, so the next press of that key acts again.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            held.Remove(e.KeyCode);
            if (e.KeyCode == Keys.E) { grabKey = false; grabbed = null; grabRag = null; }
        }

        // ----- apparition / saisie -----
        private Obj Spawn(Kind k, Double x, Double y)
        {
            // Capped at 200 entries, counting any dead objects still in the list; on the cap Spawn
            // returns null, so callers must check.
            if (objs.Count >= 200) { ShowToast("Trop d'objets ! (R pour effacer)"); return null; }
            Obj o = NewObj(k, x, y);
            sfx.Play("pop"); Poof(o.X, o.Y, 5);
            ReactSpawn(o);
            return o;
        }

        /// <summary>
        /// Sizes the object by kind (48 x 48 by default), clamps its centre so it fits between the
        /// screen sides and above the floor, and adds it to objs with no sound or effect.
        /// </summary>
        private Obj NewObj(Kind k, Double x, Double y)
        {
            Obj o = new Obj();
            o.K = k;
            switch (k)
            {
                case Kind.Nuke: o.W = 52; o.H = 64; break;
                case Kind.Ball: o.W = o.H = 44; break;
                case Kind.Player: o.W = 26; o.H = 46; break;
                case Kind.Meteor: o.W = 40; o.H = 40; break;
                case Kind.Mega: o.W = o.H = 64; break;
                case Kind.Mini: o.W = o.H = 28; break;
                case Kind.Rocket: o.W = 30; o.H = 62; break;
                case Kind.Hole: o.W = o.H = 44; break;
                default: o.W = o.H = 48; break;
            }
            // For a 48-wide block asked at x = 5, the centre is clamped to 24.
            o.X = Math.Max(o.W / 2, Math.Min(W - o.W / 2, x));
            o.Y = Math.Max(o.H / 2, Math.Min(floorY - o.H / 2, y));
            objs.Add(o);
            return o;
        }

        /// <summary>
        /// Distance is measured from the point to the object's rectangle, 0 when inside. For an
        /// object at X = 100, W = 48 and x = 140, dx = 40 - 24 = 16. The nearest live object within
        /// margin is returned, or null.
        /// </summary>
        private Obj ObjAt(Double x, Double y, Double margin)
        {
            Obj best = null;
            Double bd = 1e18;
            foreach (Obj o in objs)
            {
                if (o.Dead) continue;
                Double dx = Math.Max(0, Math.Abs(x - o.X) - o.W / 2);
                Double dy = Math.Max(0, Math.Abs(y - o.Y) - o.H / 2);
                Double d = dx * dx + dy * dy;
                if (d <= margin * margin && d < bd) { bd = d; best = o; }
            }
            return best;
        }

        // ----- gestes -----
        private void Grab()
        {
            // A ragdoll under the cursor takes priority; only if none is grabbed is an object
            // within 70 px looked for.
            grabbed = null;
            if (GrabRagdoll()) return;
            grabbed = ObjAt(mouse.X, mouse.Y, 70);
            if (grabbed != null) sfx.Play("pop");
        }

        private void Rain()
        {
            // Each block is spawned at a random x 60 px inside each edge, then lifted above the
            // screen at y = -40, -110, ..., -670, overriding Spawn's clamp, so they fall one after
            // another. It stops early at the object cap.
            for (Int32 i = 0; i < 10; i++)
            {
                Obj o = Spawn(Kind.Block, 60 + rnd.NextDouble() * (W - 120), 30);
                if (o == null) break;
                o.Y = -40 - i * 70;
                o.VX = (rnd.NextDouble() * 2 - 1) * 120;
            }
        }

        // ----- defi vise -----
        private void ToggleChallenge()
        {
            // Turning the challenge on resets the score and places a new target; turning it off
            // reports the score.
            challenge = !challenge;
            if (challenge)
            {
                score = 0;
                NewTarget();
                ShowToast("Defi : touche la cible avec un bloc ou une TNT (passe par les portails !)");
            }
            else ShowToast("Defi termine  -  score : " + score);
        }

        /// <summary>
        /// x lies in [150, W - 150) and y in [200, 200 + max(50, floorY - 420)); with floorY 1040,
        /// y falls in [200, 820).
        /// </summary>
        private void NewTarget()
        {
            target = new PointF((Single)(150 + rnd.NextDouble() * (W - 300)), (Single)(200 + rnd.NextDouble() * Math.Max(50, floorY - 420)));
            targetT = 0;
        }

        private void CheckTarget(Obj o)
        {
            HitTarget(o.X, o.Y);
        }

        private void HitTarget(Double x, Double y)
        {
            // A hit counts only within 62 px of the target centre and once the target is at least
            // 0.4 old; each hit scores 1, bursts 40 sparks plus a flash ring, and moves the
            // target.
            if (!challenge || targetT < 0.4) return;
            Double dx = x - target.X, dy = y - target.Y;
            if (dx * dx + dy * dy > 62 * 62) return;
            score++;
            sfx.Play("pop");
            sfx.Play("shotb");
            Color[] cs = new Color[] { BLUE, ORANGE, Color.FromArgb(255, 230, 80), Color.White, Color.FromArgb(230, 50, 50) };
            for (Int32 i = 0; i < 40; i++)
            {
                Double ang = rnd.NextDouble() * Math.PI * 2, spd = 200 + rnd.NextDouble() * 600;
                Part pt = new Part();
                pt.Type = 0; pt.X = target.X; pt.Y = target.Y;
                pt.VX = Math.Cos(ang) * spd; pt.VY = Math.Sin(ang) * spd - 250;
                pt.Grav = 0.5; pt.Drag = 1;
                pt.Life = pt.Max = 0.7 + rnd.NextDouble() * 0.6;
                pt.Size = 5 + rnd.Next(5); pt.C = cs[rnd.Next(cs.Length)];
                parts.Add(pt);
            }
            Part a = new Part();
            a.Type = 5; a.X = target.X; a.Y = target.Y; a.Life = a.Max = 0.4; a.Size = 120; a.C = Color.FromArgb(255, 230, 80);
            parts.Add(a);
            NewTarget();
        }

        private void DrawTarget()
        {
            // Radius 40 pulses by ±8% and is scaled by min(1, targetT * 4), so the target grows in
            // over 0.25; below 2 px nothing is drawn.
            Single pulse = 1 + 0.08f * (Single)Math.Sin(time * 5);
            Single tr = (Single)(40.0f * pulse * Math.Min(1.0, targetT * 4));
            if (tr < 2) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color[] cols = new Color[] { Color.FromArgb(230, 50, 50), Color.White, Color.FromArgb(230, 50, 50), Color.White, Color.FromArgb(230, 50, 50) };
            for (Int32 i = 0; i < cols.Length; i++)
            {
                // Five rings, each 19% of the radius smaller: at radius 40 they are 40, 32.4,
                // 24.8, 17.2 and 9.6.
                Single rr = tr * (1 - i * 0.19f);
                br.Color = cols[i];
                g.FillEllipse(br, target.X - rr, target.Y - rr, rr * 2, rr * 2);
            }
            using (Pen ring = new Pen(Color.FromArgb(120, 0, 0, 0), 2))
                g.DrawEllipse(ring, target.X - tr, target.Y - tr, tr * 2, tr * 2);
            g.SmoothingMode = SmoothingMode.None;
        }

        // ----- TNT / nuke -----

        private void Ignite(Obj o, Double fuse)
        {
            // Only an unlit, live explosive is lit. Rockets always get 1.8 s; a nuke gets 1.5
            // times the fuse with a 3 s minimum and restarts its beep timer. Each lit object is
            // kicked 260 upward and leaves the ground.
            if (!IsBoom(o) || o.Lit || o.Dead) return;
            if (o.K == Kind.Rocket) fuse = 1.8;
            if (o.K == Kind.Nuke) { fuse = Math.Max(fuse * 1.5, 3); beepT = 0; }
            o.Lit = true;
            o.Fuse = fuse;
            o.VY -= 260;
            o.Ground = false;
            // hissT throttles the hiss to once every 0.15, so lighting many at once with X makes
            // one sound.
            if (hissT <= 0) { sfx.Play("hiss"); hissT = 0.15; }
        }

        private void IgniteNear()
        {
            Obj best = null;
            // Squared distances are compared, so only an explosive within 170 px of the cursor
            // qualifies; the nearest unlit one gets a 2.6 s fuse.
            Double bd = 170 * 170;
            foreach (Obj o in objs)
            {
                if (!IsBoom(o) || o.Lit) continue;
                Double dx = o.X - mouse.X, dy = o.Y - mouse.Y, d = dx * dx + dy * dy;
                if (d < bd) { bd = d; best = o; }
            }
            if (best != null) Ignite(best, 2.6);
            else ShowToast("Pas de TNT pres de la souris");
        }
    }
}

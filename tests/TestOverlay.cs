using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PortailBureau.Tests
{
    /// <summary>
    /// The real overlay, shown on the X display, driven through its own protected handlers.
    /// Private members are reached by reflection only where no handler reaches them.
    /// Each instance saves to its own temporary folder.
    /// </summary>
    internal class TestOverlay : Overlay
    {
        const BindingFlags F = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
        public readonly string Dir;
        readonly bool ownDir;

        public TestOverlay(string dir = null, bool show = true) : base(false)
        {
            ownDir = dir == null;
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "pb_test_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            Set("savePath", Path.Combine(Dir, "sauvegarde.txt"));
            Set("profPath", Path.Combine(Dir, "profil.txt"));
            if (!show) return;
            Show();
            Application.DoEvents();
            // Les tests avancent le temps eux-mêmes : le minuteur de l'écran est arrêté.
            Get<Timer>("timer").Stop();
            Get<object>("sfx").GetType().GetField("Muted").SetValue(Get<object>("sfx"), true);
        }

        public T Get<T>(string name)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, F);
                if (f != null) return (T)f.GetValue(f.IsStatic ? null : this);
                PropertyInfo p = t.GetProperty(name, F);
                if (p != null) return (T)p.GetValue(this);
            }
            throw new MissingMemberException(name);
        }

        public void Set(string name, object v) { typeof(Overlay).GetField(name, F).SetValue(this, v); }

        public object Call(string name, params object[] args)
        {
            MethodInfo m = typeof(Overlay).GetMethods(F).First(x => x.Name == name && x.GetParameters().Length == args.Length
                && x.GetParameters().Select((p, i) => args[i] == null || p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok));
            return m.Invoke(m.IsStatic ? null : this, args);
        }

        public void MouseTo(double x, double y) { Set("mouse", new PointF((float)x, (float)y)); }

        public void Key(Keys k) { Down(k); Up(k); }
        public void Down(Keys k) { OnKeyDown(new KeyEventArgs(k)); }
        public void Up(Keys k) { OnKeyUp(new KeyEventArgs(k)); }

        public new void Click(MouseButtons b, double x, double y)
        {
            MouseTo(x, y);
            OnMouseDown(new MouseEventArgs(b, 1, (int)x, (int)y, 0));
            OnMouseUp(new MouseEventArgs(b, 1, (int)x, (int)y, 0));
        }
        public void Press(MouseButtons b, double x, double y) { MouseTo(x, y); OnMouseDown(new MouseEventArgs(b, 1, (int)x, (int)y, 0)); }
        public void Release(MouseButtons b) { OnMouseUp(new MouseEventArgs(b, 1, 0, 0, 0)); }
        public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta)); }

        /// <summary>Advances the world by secs, 1/64 s a step, as the self-test does.</summary>
        public void Run(double secs) { Call("Run", secs); }
        /// <summary>Ages the interface (texts, reveal) by secs.</summary>
        public void Ui(double secs) { for (int i = 0; i < (int)(secs * 64); i++) Call("UpdateUi", 1 / 64.0); }
        /// <summary>Draws one frame, which also lays out the clickable buttons.</summary>
        public void Draw() { Call("Render"); }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (ownDir) try { Directory.Delete(Dir, true); } catch { }
        }
    }
}

/*
 * Entry point. --selftest writes SelfTest's result to the console without running a window, and
 * --demo runs the overlay with true. Otherwise the overlay opens only after the ChoixForm dialog
 * leaves a non-null Choice.
 */
using System;
using System.Windows.Forms;

namespace PortailBureau
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (Array.IndexOf(args, "--selftest") >= 0)
            {
                using (Overlay o = new Overlay(false)) Console.Write(o.SelfTest());
                return;
            }
            if (Array.IndexOf(args, "--demo") >= 0) { Application.Run(new Overlay(true)); return; }
            string choice;
            using (ChoixForm f = new ChoixForm()) { f.ShowDialog(); choice = f.Choice; }
            if (choice == null) return;
            Application.Run(new Overlay(false));
        }
    }
}

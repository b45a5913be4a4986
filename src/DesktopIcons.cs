using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace PortailBureau
{
    // Les icones du bureau Windows : la liste (SysListView32) de l'explorateur, lue dans son
    // processus, et ce que les fenetres ouvertes en laissent voir.
    class DesktopIcons
    {
        const uint LVM_GETITEMCOUNT = 0x1004, LVM_GETITEMRECT = 0x100E;
        const int LVIR_ICON = 1;
        const uint GW_HWNDNEXT = 2;
        // PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE
        const uint VM_ACCESS = 0x0008 | 0x0010 | 0x0020;
        const uint MEM_COMMIT = 0x1000, MEM_RESERVE = 0x2000, MEM_RELEASE = 0x8000, PAGE_READWRITE = 0x04;

        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        struct POINT { public int X, Y; }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string lpClassName, string lpWindowName);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindowEx(IntPtr hWndParent, IntPtr hWndChildAfter, string lpszClass, string lpszWindow);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
        [DllImport("user32.dll")] static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
        [DllImport("user32.dll")] static extern IntPtr GetTopWindow(IntPtr hWnd);
        [DllImport("user32.dll")] static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr hWnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("kernel32.dll")] static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);
        [DllImport("kernel32.dll")]
        static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);
        [DllImport("kernel32.dll")]
        static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, ref RECT lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesWritten);
        [DllImport("kernel32.dll")]
        static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, out RECT lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesRead);
        [DllImport("kernel32.dll")] static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr hObject);

        IntPtr host, list;          // fenetre de haut niveau du bureau (Progman ou WorkerW), et sa liste d'icones
        List<Rectangle> all = new List<Rectangle>();

        public void Refresh()
        {
            all = new List<Rectangle>();
            host = FindWindow("Progman", null);
            IntPtr view = FindWindowEx(host, IntPtr.Zero, "SHELLDLL_DefView", null);
            // Avec un fond d'ecran anime ou en diaporama, la vue passe sous une fenetre WorkerW.
            for (IntPtr w = IntPtr.Zero; view == IntPtr.Zero && (w = FindWindowEx(IntPtr.Zero, w, "WorkerW", null)) != IntPtr.Zero; )
                view = FindWindowEx(host = w, IntPtr.Zero, "SHELLDLL_DefView", null);
            list = view == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(view, IntPtr.Zero, "SysListView32", null);
            if (list == IntPtr.Zero) return;
            int n = (int)SendMessage(list, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero);
            if (n <= 0) return;

            // La liste vit dans le processus de l'explorateur : le RECT qu'elle remplit doit y etre.
            uint pid;
            GetWindowThreadProcessId(list, out pid);
            IntPtr proc = OpenProcess(VM_ACCESS, false, pid);
            if (proc == IntPtr.Zero) return;
            UIntPtr size = (UIntPtr)(uint)Marshal.SizeOf(typeof(RECT));
            IntPtr buf = VirtualAllocEx(proc, IntPtr.Zero, size, MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE);
            if (buf != IntPtr.Zero)
            {
                // Les rectangles sont relatifs a la zone client de la liste.
                POINT o = new POINT();
                ClientToScreen(list, ref o);
                UIntPtr done;
                for (int i = 0; i < n; i++)
                {
                    RECT r = new RECT { Left = LVIR_ICON };
                    if (!WriteProcessMemory(proc, buf, ref r, size, out done)) break;
                    if (SendMessage(list, LVM_GETITEMRECT, (IntPtr)i, buf) == IntPtr.Zero) continue;
                    if (!ReadProcessMemory(proc, buf, out r, size, out done)) break;
                    all.Add(new Rectangle(r.Left + o.X, r.Top + o.Y, r.Right - r.Left, r.Bottom - r.Top));
                }
                VirtualFreeEx(proc, buf, UIntPtr.Zero, MEM_RELEASE);
            }
            CloseHandle(proc);
        }

        // Les icones que l'on voit : la liste est visible et aucune fenetre visible, non reduite,
        // au-dessus du bureau (sauf self, le canvas) ne couvre le centre de l'icone.
        public List<Rectangle> Visible(IntPtr self)
        {
            List<Rectangle> res = new List<Rectangle>();
            if (list == IntPtr.Zero || !IsWindowVisible(list)) return res;
            List<Rectangle> cover = new List<Rectangle>();
            for (IntPtr h = GetTopWindow(IntPtr.Zero); h != IntPtr.Zero && h != host; h = GetWindow(h, GW_HWNDNEXT))
            {
                RECT r;
                if (h == self || !IsWindowVisible(h) || IsIconic(h) || !GetWindowRect(h, out r)) continue;
                cover.Add(Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom));
            }
            foreach (Rectangle ic in all)
            {
                Point c = new Point(ic.X + ic.Width / 2, ic.Y + ic.Height / 2);
                if (!cover.Exists(w => w.Contains(c))) res.Add(ic);
            }
            return res;
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IxlaNix
{
    static class Dpi
    {
        [DllImport("shcore.dll")]
        static extern int SetProcessDpiAwareness(int value); // 1 = system DPI aware

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        public static float Force; // --scale для тестов без ручного ввода

        public static void Aware()
        {
            // Per-monitor API first; zero means success. On systems without shcore.dll the call
            // throws and the older user32 call is used instead.
            try { if (SetProcessDpiAwareness(1) == 0) return; }
            catch { }
            try { SetProcessDPIAware(); }
            catch { }
        }

        // Общий масштаб окна: системный DPI-коэффициент, но не больше того, что
        // влезает в рабочую область экрана.
        public static float Scale(int w, int h)
        {
            float dpi = 1f;
            try { using (var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero)) dpi = g.DpiX / 96f; }
            catch { }
            if (Force > 0f) dpi = Force;
            var area = Screen.PrimaryScreen.WorkingArea;
            float fit = Math.Min((float)area.Width / w, (float)area.Height / h);
            // Capping only when fit is at least 1 keeps a tiny screen from shrinking the window
            // below 1:1; Max(1, ...) gives the same floor.
            if (dpi > fit && fit >= 1f) dpi = fit;
            return Math.Max(1f, dpi);
        }
    }
}

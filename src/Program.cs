/*
 * Allows one running instance through a named mutex and hands a repeat launch over to the running
 * one. Otherwise it loads settings and runs MainForm, starting in the tray only when --tray is
 * passed and the settings allow running in the background.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace QuickSnip
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool startInTray = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));

            // isFirstInstance is true only for the process that created the mutex; the held mutex
            // turns every later launch away.
            using var mutex = new Mutex(true, "QuickSnip.WelbeRen.SingleInstance", out bool isFirstInstance);
            if (!isFirstInstance)
            {
                // Already running (possibly as a tray-only background
                // instance): bring it to front by broadcasting WM_SHOWME.
                if (!startInTray)
                    NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
                // A --tray launch while an instance is running exits without signalling, leaving
                // the running instance as it is.
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var settings = AppSettings.Load();
            Application.Run(new MainForm(settings, startInTray && settings.RunInBackground));
            // Keeps the mutex referenced until Application.Run returns, so it stays owned for as
            // long as the app is open.
            GC.KeepAlive(mutex);
        }
    }
}

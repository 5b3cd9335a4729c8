/*
 * The user32 calls behind the global shortcuts, the single-instance hand-over and raising the
 * window. WM_SHOWME is a message number registered once by name, so every running copy of the
 * program agrees on it.
 */
using System;
using System.Runtime.InteropServices;

namespace QuickSnip
{
    internal static class NativeMethods
    {
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        /// <summary>0 when the registration failed; WndProc checks for that.</summary>
        public static readonly int WM_SHOWME = RegisterWindowMessage("QuickSnip.WelbeRen.ShowMe");

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>fsModifiers as HotkeyText.Modifiers gives them; vk the virtual-key code.</summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegisterWindowMessage(string lpString);
    }
}

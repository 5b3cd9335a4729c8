/*
 * Starts the program at logon through a value named for it under the current user's Run key. The
 * value holds the quoted path of the running program followed by --tray, so that Program starts
 * it in the tray.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace QuickSnip
{
    public static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "QuickSnip";

        public static bool IsEnabled()
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) != null;
        }

        public static void Apply(bool enable)
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enable)
                key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\" --tray");
            else
                key.DeleteValue(ValueName, false);
        }
    }
}

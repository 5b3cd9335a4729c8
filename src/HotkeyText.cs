/*
 * Turns a shortcut, a Keys value with its modifiers, into the text shown to the user, and into
 * the modifier flags that RegisterHotKey takes.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace QuickSnip
{
    public static class HotkeyText
    {
        private const uint MOD_ALT = 0x1;
        private const uint MOD_CONTROL = 0x2;
        private const uint MOD_SHIFT = 0x4;

        /// <summary>
        /// Modifiers come first, always as Ctrl, Alt, Shift, then the key: "Ctrl+Shift+S". A
        /// value with no key and no modifiers reads "None".
        /// </summary>
        public static string Format(Keys k)
        {
            var parts = new List<string>();
            if ((k & Keys.Control) != 0) parts.Add("Ctrl");
            if ((k & Keys.Alt) != 0) parts.Add("Alt");
            if ((k & Keys.Shift) != 0) parts.Add("Shift");
            var key = k & Keys.KeyCode;
            if (key != Keys.None || parts.Count == 0) parts.Add(KeyName(key));
            return string.Join("+", parts);
        }

        public static uint Modifiers(Keys k)
        {
            uint mods = 0;
            if ((k & Keys.Alt) != 0) mods |= MOD_ALT;
            if ((k & Keys.Control) != 0) mods |= MOD_CONTROL;
            if ((k & Keys.Shift) != 0) mods |= MOD_SHIFT;
            return mods;
        }

        /// <summary>
        /// Keys names that read badly become the character on the key; several keys share one
        /// enum value (Next and PageDown), so those are named here rather than by ToString.
        /// </summary>
        private static string KeyName(Keys key)
        {
            if (key >= Keys.D0 && key <= Keys.D9) return ((char)('0' + (key - Keys.D0))).ToString();
            if (key >= Keys.NumPad0 && key <= Keys.NumPad9) return "Num " + (key - Keys.NumPad0);
            return key switch
            {
                Keys.Oemcomma => ",",
                Keys.OemPeriod => ".",
                Keys.OemMinus => "-",
                Keys.Oemplus => "=",
                Keys.OemQuestion => "/",
                Keys.OemSemicolon => ";",
                Keys.OemQuotes => "'",
                Keys.OemOpenBrackets => "[",
                Keys.OemCloseBrackets => "]",
                Keys.OemPipe => "\\",
                Keys.Oemtilde => "`",
                Keys.Return => "Enter",
                Keys.PageUp => "PageUp",
                Keys.PageDown => "PageDown",
                Keys.PrintScreen => "PrintScreen",
                Keys.Back => "Backspace",
                _ => key.ToString()
            };
        }
    }
}

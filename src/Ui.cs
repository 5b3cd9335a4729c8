/*
 * The dark theme's colours, the flat button every toolbar and dialog uses, and a clipboard copy
 * that reports a busy clipboard instead of throwing.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuickSnip
{
    public static class Ui
    {
        public static readonly Color Bg = Color.FromArgb(24, 24, 27);
        public static readonly Color Panel = Color.FromArgb(39, 39, 42);
        public static readonly Color Field = Color.FromArgb(63, 63, 70);
        public static readonly Color ButtonBg = Color.FromArgb(55, 55, 62);
        public static readonly Color Accent = Color.FromArgb(99, 102, 241);
        public static readonly Color Blue = Color.FromArgb(59, 130, 246);
        public static readonly Color Muted = Color.FromArgb(161, 161, 170);

        /// <summary>
        /// 32 px high, so that with its default margin it fits the 36 px left inside the 56-px
        /// toolbar's padding.
        /// </summary>
        public static Button MakeButton(string text, Color back, int width)
        {
            var button = new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f),
                Cursor = Cursors.Hand
            };
            button.FlatAppearance.BorderSize = 0;
            return button;
        }

        /// <summary>
        /// Another program can hold the clipboard open for a moment; the framework retries a few
        /// times 100 ms apart before giving up with ExternalException.
        /// </summary>
        public static bool SafeCopy(Image image)
        {
            try
            {
                Clipboard.SetDataObject(image, true, 5, 100);
                return true;
            }
            catch (ExternalException)
            {
                return false;
            }
        }
    }
}

/*
 * Loads the program's icon from the embedded app.ico once and hands the same Icon to every form
 * and the tray. The .ico holds 16, 32 and 48 px images, so callers can ask it for a size.
 */
using System.Drawing;

namespace QuickSnip
{
    public static class AppIcon
    {
        private static Icon _icon;

        public static Icon Get() =>
            _icon ??= new Icon(typeof(AppIcon).Assembly.GetManifestResourceStream("QuickSnip.app.ico"));
    }
}

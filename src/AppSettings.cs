/*
 * The user's settings: the three global shortcuts and the background behaviour. They are kept as
 * XML in a QuickSnip folder under the user's application data; a missing or unreadable file gives
 * the defaults, so start-up never fails on it.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace QuickSnip
{
    public class AppSettings
    {
        public const Keys DefaultSnipHotkey = Keys.Control | Keys.Shift | Keys.S;
        public const Keys DefaultFullScreenHotkey = Keys.Control | Keys.Shift | Keys.F;
        public const Keys DefaultCopyHotkey = Keys.Control | Keys.Shift | Keys.C;

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(AppSettings));

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSnip", "settings.xml");

        /// <summary>Modifiers included; a key part of None means the shortcut is switched off.</summary>
        public Keys SnipHotkey { get; set; } = DefaultSnipHotkey;
        public Keys FullScreenHotkey { get; set; } = DefaultFullScreenHotkey;
        public Keys CopyHotkey { get; set; } = DefaultCopyHotkey;
        public bool RunInBackground { get; set; } = true;
        public bool OpenEditorAfterBackgroundSnip { get; set; }
        /// <summary>Set once the first-time tray balloon has been shown.</summary>
        public bool TrayTipShown { get; set; }

        public static AppSettings Load()
        {
            try
            {
                using var stream = File.OpenRead(FilePath);
                return (AppSettings)Serializer.Deserialize(stream) ?? new AppSettings();
            }
            catch (Exception)
            {
                // No file yet, or one that is damaged or unreadable: start from the defaults.
                return new AppSettings();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            using var stream = File.Create(FilePath);
            Serializer.Serialize(stream, this);
        }

        /// <summary>Every member is a value, so a memberwise copy is independent.</summary>
        public AppSettings Clone() => (AppSettings)MemberwiseClone();
    }
}

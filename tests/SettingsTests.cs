/*
 * Settings that last (AppSettings), start with Windows (StartupManager), and the shortcut text and
 * recording that the Settings dialog rests on (HotkeyText, HotkeyBox, SaveAndClose).
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static QuickSnip.Tests.TestUi;

namespace QuickSnip.Tests
{
    /// <summary>
    /// These tests read and write the current user's real settings file and Run key.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Rebuilds the path AppSettings keeps private, so the test can write or delete the file
        /// directly.
        /// </summary>
        static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "QuickSnip", "settings.xml");

        /// <summary>
        /// Packs all six settings into one tuple, so a single Assert.Equal compares them by value.
        /// AppSettings defines no equality of its own.
        /// </summary>
        static object Values(AppSettings s) => (s.SnipHotkey, s.FullScreenHotkey, s.CopyHotkey, s.RunInBackground,
            s.OpenEditorAfterBackgroundSnip, s.TrayTipShown);

        [Fact]
        public void SavedSettingsLoadBack()
        {
            // Every value differs from its default, and one shortcut is switched off with
            // Keys.None, so any setting that failed to round-trip would show.
            var saved = new AppSettings
            {
                SnipHotkey = Keys.Control | Keys.Alt | Keys.R,
                FullScreenHotkey = Keys.None,
                CopyHotkey = Keys.Shift | Keys.F9,
                RunInBackground = false,
                OpenEditorAfterBackgroundSnip = true,
                TrayTipShown = true
            };
            saved.Save();
            Assert.Equal(Values(saved), Values(AppSettings.Load()));
        }

        [Fact]
        public void MissingOrDamagedFileGivesDefaults()
        {
            // null stands for no file at all. The other entry is XML cut off inside an element,
            // which the serializer cannot read.
            foreach (var content in new[] { null, "<AppSettings><SnipHotkey>" })
            {
                // File.Delete ignores a missing file but throws on a missing folder, and
                // WriteAllText needs the folder too, so the folder is made first.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                if (content == null) File.Delete(SettingsFile);
                else File.WriteAllText(SettingsFile, content);
                // The defaults are the three default shortcuts, RunInBackground true, and the
                // other two flags false.
                Assert.Equal((AppSettings.DefaultSnipHotkey, AppSettings.DefaultFullScreenHotkey, AppSettings.DefaultCopyHotkey, true, false, false),
                    Values(AppSettings.Load()));
            }
        }

        [Fact]
        public void StartWithWindowsOnReadBackOff()
        {
            // Writes the real Run value; the last step removes it again.
            StartupManager.Apply(true);
            Assert.True(StartupManager.IsEnabled());
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" --tray", run.GetValue("QuickSnip"));
            StartupManager.Apply(false);
            Assert.False(StartupManager.IsEnabled());
        }

        [Fact]
        public void FormatAndModifiersCoverEveryModifier()
        {
            var all = Keys.Control | Keys.Alt | Keys.Shift;
            // The flags may be combined in any order, but the text always reads Ctrl, Alt, Shift.
            // D5 shows as "5" and Oemcomma as ",".
            Assert.Equal("Ctrl+Alt+Shift+5", HotkeyText.Format(all | Keys.D5));
            Assert.Equal("Ctrl+Alt+Shift+,", HotkeyText.Format(all | Keys.Oemcomma));
            // 7 is MOD_ALT 1 + MOD_CONTROL 2 + MOD_SHIFT 4.
            Assert.Equal(7u, HotkeyText.Modifiers(all | Keys.D5));
            // With no key and no modifiers, Format still adds the key's name, and KeyName falls
            // back to ToString, which gives "None".
            Assert.Equal("None", HotkeyText.Format(Keys.None));
        }

        /// <summary>
        /// The KeyEventArgs' KeyCode is the key part of keys, and its KeyData is the whole
        /// combination that HotkeyBox stores.
        /// </summary>
        static void Press(HotkeyBox box, Keys keys) => Call(box, "OnKeyDown", new KeyEventArgs(keys));

        [Fact]
        public void DialogRecordsClearsAndRejectsDuplicates()
        {
            using var form = new SettingsForm(new AppSettings());
            form.Show();
            var boxes = All<HotkeyBox>(form).ToArray(); // snip, full screen, copy
            var save = Find<Button>(form, "Save");
            var ctrlShiftK = Keys.Control | Keys.Shift | Keys.K;

            Press(boxes[0], ctrlShiftK);
            // KeyCode here is ControlKey, which HotkeyBox ignores, so the recorded Ctrl+Shift+K
            // stays.
            Press(boxes[0], Keys.Control | Keys.ControlKey); // a modifier alone changes nothing
            Assert.Equal("Ctrl+Shift+K", boxes[0].Text);
            // The full-screen box now holds the same combination as the snip box.
            Press(boxes[1], ctrlShiftK);
            string warning = null; // Mono draws the message's text itself: the caption is what shows
            // The timer catches the warning box from inside its modal loop and closes it.
            WhenOpen<Form>(box => { warning = box.Text; box.Close(); }, f => f != form);
            save.PerformClick();
            Assert.Equal("QuickSnip", warning);
            Assert.False(form.IsDisposed);
            // The refused save is expected to leave the dialog open and Result unchanged.
            Assert.Equal(AppSettings.DefaultSnipHotkey, form.Result.SnipHotkey);

            // Two empty boxes never clash.
            Press(boxes[1], Keys.Back);
            // Clearing both boxes leaves two Keys.None values, which the save must accept.
            Press(boxes[2], Keys.Back);
            Assert.Equal("", boxes[1].Text);
            save.PerformClick();
            Assert.Equal(DialogResult.OK, form.DialogResult);
            Assert.Equal((ctrlShiftK, Keys.None, Keys.None), (form.Result.SnipHotkey, form.Result.FullScreenHotkey, form.Result.CopyHotkey));
        }
    }
}

/*
 * The jobs MainForm holds: full-screen snip, annotation strokes and undo, copy, quick save, save
 * as, hiding to the tray, exit from the tray menu, and the About dialog.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static QuickSnip.Tests.TestUi;

namespace QuickSnip.Tests
{
    /// <summary>
    /// xUnit builds a new instance of this class for each test and disposes it afterwards, so
    /// Dispose ends every MainForm the test showed before the next test starts on the same thread.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        public void Dispose() => ExitAll();

        /// <summary>
        /// Opens a MainForm and takes a full-screen snip with its button. The wrapper then checks
        /// that the capture replaced the clipboard's text.
        /// </summary>
        static MainForm ShowWithFullSnip()
        {
            var form = ShowMainForm();
            AssertCopiesImage(() =>
            {
                Find<Button>(form, "Full Screen").PerformClick();
                // The capture runs through the pumped message loop. The test waits for both the
                // status and the form's visibility before the clipboard is checked.
                Pump(() => Status(form).StartsWith("Captured") && form.Visible);
            });
            return form;
        }

        [Fact]
        public void FullScreenSnipFillsPreviewAndClipboard()
        {
            var form = ShowWithFullSnip();
            // The full-screen snip is expected to span the whole virtual screen, every monitor
            // together. For example, two 1920 x 1080 monitors side by side give 3840 x 1080, and
            // the status reads "Captured 3840 x 1080 px (auto-copied to clipboard)".
            var screen = SystemInformation.VirtualScreen.Size;
            Assert.Equal(screen, Preview(form).Size);
            Assert.Equal($"Captured {screen.Width} x {screen.Height} px (auto-copied to clipboard)", Status(form));
        }

        [Fact]
        public void StrokesPaintInChosenColourAndUndoRestores()
        {
            var form = ShowWithFullSnip();
            var preview = All<PictureBox>(form).Single();
            var image = (Bitmap)preview.Image;
            // Only one combo box offers "Blue", and that is the colour the pixel check below looks
            // for.
            All<ComboBox>(form).Single(c => c.Items.Contains("Blue")).SelectedItem = "Blue";
            // The preview's centre maps to the image's centre whatever the zoom.
            int cx = preview.ClientSize.Width / 2, cy = preview.ClientSize.Height / 2;
            var centre = new Point(image.Width / 2, image.Height / 2);
            var before = image.GetPixel(centre.X, centre.Y);

            // Every drag starts at the preview's centre, so each tool's stroke is expected to
            // cover the image's centre pixel.
            foreach (var tool in new[] { "Pen", "Box", "Arrow" })
            {
                Find<Button>(form, tool).PerformClick();
                Mouse(preview, "OnMouseDown", MouseButtons.Left, cx, cy);
                Mouse(preview, "OnMouseMove", MouseButtons.Left, cx + 40, cy);
                Mouse(preview, "OnMouseMove", MouseButtons.Left, cx + 60, cy + 30);
                // Only the mouse-up is wrapped, since releasing the button is what applies the
                // stroke and copies the result.
                AssertCopiesImage(() => Mouse(preview, "OnMouseUp", MouseButtons.Left, cx + 60, cy + 30));
                var drawn = ((Bitmap)preview.Image).GetPixel(centre.X, centre.Y);
                // The check takes a range rather than one exact colour: the pixel must be mostly
                // blue with little red.
                Assert.True(drawn.B > 200 && drawn.R < 120, tool + " drew " + drawn);
                Assert.Equal("Annotation applied & copied to clipboard.", Status(form));

                // Undo from the button and from Ctrl+Z alike brings back the image before the stroke.
                if (tool == "Box") Key(form, Keys.Control | Keys.Z);
                else Find<Button>(form, "Undo").PerformClick();
                Assert.Equal(before, ((Bitmap)preview.Image).GetPixel(centre.X, centre.Y));
                Assert.Equal("Undid last annotation.", Status(form));
            }
            // Each of the three strokes was undone, so nothing is left to undo.
            Assert.False(Find<Button>(form, "Undo").Enabled);
        }

        [Fact]
        public void CopyFromButtonAndCtrlC()
        {
            var form = ShowWithFullSnip();
            // Both routes are tried on the same snip. Each must replace the stale clipboard text
            // and set the same status.
            foreach (var copy in new Action[] { () => Find<Button>(form, "Copy").PerformClick(), () => Key(form, Keys.Control | Keys.C) })
            {
                AssertCopiesImage(copy);
                Assert.Equal("Last snip copied to clipboard!", Status(form));
            }
        }

        [Fact]
        public void QuickSaveWritesPngUnderPictures()
        {
            var form = ShowWithFullSnip();
            Find<Button>(form, "Quick Save").PerformClick();
            // The saved path is read from the status text, after its fixed prefix.
            string file = Status(form).Substring("Quick-saved to ".Length);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "QuickSnip"), Path.GetDirectoryName(file));
            // The file name is "Snip_", then eight digits, an underscore, six digits and ".png".
            Assert.Matches(@"^Snip_\d{8}_\d{6}\.png$", Path.GetFileName(file));
            // Image.FromFile keeps the file open until the image is disposed, hence using. A size
            // equal to the preview's shows the whole image was written.
            using var saved = Image.FromFile(file);
            Assert.Equal(Preview(form).Size, saved.Size);
        }

        [Fact]
        public void SaveAsWritesPngOrJpegByName()
        {
            var form = ShowWithFullSnip();
            // The folder gets a fresh GUID for its name, so neither file name exists beforehand.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The format must follow the extension whatever its case: "b.JPG" has to come out as
            // JPEG. Formats are compared by Guid, since two ImageFormat objects can differ as
            // references.
            foreach (var (name, format) in new[] { ("a.png", ImageFormat.Png), ("b.JPG", ImageFormat.Jpeg) })
            {
                string file = Path.Combine(dir, name);
                // The answer is set up before the click, because the dialog runs its own modal
                // loop and the click only returns once that loop ends. The match keeps the main
                // form itself out.
                WhenOpen<Form>(dialog => AnswerSaveDialog(dialog, file), f => f != form);
                if (format == ImageFormat.Png) Find<Button>(form, "Save As...").PerformClick();
                else Key(form, Keys.Control | Keys.S);
                Assert.Equal("Saved to " + file, Status(form));
                using var saved = Image.FromFile(file);
                Assert.Equal(format.Guid, saved.RawFormat.Guid);
            }
        }

        // Mono's save dialog is a form of its own: its file name box, then its Save button.
        static void AnswerSaveDialog(Form dialog, string file)
        {
            // The name box is recognised by the suggested name starting "Snip_". The Save button's
            // text may carry an ampersand for its mnemonic, so that is stripped before comparing.
            All<ComboBox>(dialog).Single(c => c.Text.StartsWith("Snip_")).Text = file;
            All<Button>(dialog).First(b => b.Text.Replace("&", "") == "Save").PerformClick();
        }

        [Fact]
        public void ClosingHidesToTrayAndRecordsTheTipOnce()
        {
            // A new AppSettings starts with TrayTipShown false, so this close is the first hide.
            var settings = new AppSettings();
            var form = ShowMainForm(settings);
            // Closing is expected to hide the window to the tray and keep it alive, not dispose
            // it.
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.False(form.Visible);
            Assert.True(settings.TrayTipShown);
            // Loading afresh shows the flag was also written to the settings file, not just set in
            // memory.
            Assert.True(AppSettings.Load().TrayTipShown);
        }

        [Fact]
        public void TrayExitEndsTheProgram()
        {
            var form = ShowMainForm();
            // The tray icon is a private field, so it is read through reflection to click its
            // menu's Exit item as a user would.
            var tray = (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Exit").PerformClick();
            // Disposal is waited for rather than asserted at once, since the exit may finish
            // through pumped messages.
            Pump(() => form.IsDisposed);
        }

        [Fact]
        public void AboutOpensFromButtonAndF1WithVersionDeveloperAndContact()
        {
            var form = ShowMainForm();
            foreach (var open in new Action[] { () => Find<Button>(form, "About").PerformClick(), () => Key(form, Keys.F1) })
            {
                string[] texts = null;
                WhenOpen<AboutForm>(about =>
                {
                    texts = All<Label>(about).Select(l => l.Text).ToArray();
                    // Escape closes the About box so that open() can return. The label texts are
                    // captured before that.
                    Call(about, "ProcessDialogKey", Keys.Escape);
                });
                open();
                Assert.Contains("QuickSnip  1.0.0", texts);
                Assert.Contains("Developer", texts);
                Assert.Contains(AboutForm.Developer, texts);
                Assert.Contains(AboutForm.ContactEmail, texts);
            }
        }
    }
}

/*
 * Region snips through SnipOverlayForm, and the global shortcuts and WM_SHOWME hand-over that
 * reach MainForm as window messages through NativeMethods.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static QuickSnip.Tests.TestUi;

namespace QuickSnip.Tests
{
    public class SnipTests : IDisposable
    {
        public void Dispose() => ExitAll();

        /// <summary>
        /// Down, one move to the midpoint, then up. For 300,200 to 100,50, the move goes through
        /// 200,125.
        /// </summary>
        static void Drag(SnipOverlayForm overlay, int x1, int y1, int x2, int y2)
        {
            Mouse(overlay, "OnMouseDown", MouseButtons.Left, x1, y1);
            Mouse(overlay, "OnMouseMove", MouseButtons.Left, (x1 + x2) / 2, (y1 + y2) / 2);
            Mouse(overlay, "OnMouseUp", MouseButtons.Left, x2, y2);
        }

        [Fact]
        public void OverlaySelectsInScreenshotPixelsAndCancels()
        {
            // A blank 400 x 300 bitmap. The bounds' offset only places the form; selections stay
            // in bitmap pixels.
            using var shot = new Bitmap(400, 300);
            // A second monitor left of the first puts the virtual screen at negative x.
            using var overlay = new SnipOverlayForm(shot, new Rectangle(-100, 50, 400, 300));
            overlay.Show();
            Drag(overlay, 300, 200, 100, 50); // up and left
            // The smaller corner is (100,50), and the size is 300−100 by 200−50, giving 200 x 150.
            Assert.Equal((DialogResult.OK, new Rectangle(100, 50, 200, 150)), (overlay.DialogResult, overlay.SelectedRect));
            Drag(overlay, 350, 250, 500, 400); // past the edge: kept inside the screenshot
            // (350,250)-(500,400) meets the 400 x 300 bitmap in (350,250)-(400,300), so the
            // selection is 50 x 50.
            Assert.Equal(new Rectangle(350, 250, 50, 50), overlay.SelectedRect);

            // Reset so that the next assertion can only pass if the handler sets Cancel.
            overlay.DialogResult = DialogResult.None;
            Call(overlay, "OnKeyDown", new KeyEventArgs(Keys.Escape));
            Assert.Equal(DialogResult.Cancel, overlay.DialogResult);
            overlay.DialogResult = DialogResult.None;
            Mouse(overlay, "OnMouseDown", MouseButtons.Right, 10, 10);
            Assert.Equal(DialogResult.Cancel, overlay.DialogResult);
        }

        [Fact]
        public void RegionSnipCapturesTheSelection()
        {
            var form = ShowMainForm();
            // Dragging from (10,20) to (110,80) selects 100 x 60.
            WhenOpen<SnipOverlayForm>(overlay => Drag(overlay, 10, 20, 110, 80));
            AssertCopiesImage(() =>
            {
                Find<Button>(form, "New Snip").PerformClick();
                Pump(() => Status(form).StartsWith("Captured") && form.Visible);
            });
            Assert.Equal("Captured 100 x 60 px (auto-copied to clipboard)", Status(form));
            Assert.Equal(new Size(100, 60), Preview(form).Size);
        }

        [Fact]
        public void EscapeOnOverlayTakesNoCapture()
        {
            var form = ShowMainForm();
            string before = Status(form);
            bool shown = false;
            WhenOpen<SnipOverlayForm>(overlay => { shown = true; Call(overlay, "OnKeyDown", new KeyEventArgs(Keys.Escape)); });
            // Ctrl+N is expected to open the overlay, as New Snip does.
            Key(form, Keys.Control | Keys.N);
            Pump(() => shown && form.Visible);
            Assert.Equal(before, Status(form));
            // After the cancel, the status is unchanged and no image is ever shown.
            Assert.Null(Preview(form));
        }

        [Fact]
        public void HotkeyMessagesReachTheirJobs()
        {
            var form = ShowMainForm();
            // 0x0312 is WM_HOTKEY, and wParam carries the hotkey's id. Ids 1 to 3 stand for snip,
            // full screen and copy.
            void Hotkey(int id) => NativeMethods.PostMessage(form.Handle, 0x0312, new IntPtr(id), IntPtr.Zero);

            Hotkey(3); // copy last snip
            // Before any snip exists, a copy is expected to report that there is nothing to copy.
            Pump(() => Status(form).StartsWith("Nothing to copy yet"));
            bool overlayShown = false;
            // The overlay is cancelled as soon as it opens.
            WhenOpen<SnipOverlayForm>(overlay => { overlayShown = true; overlay.DialogResult = DialogResult.Cancel; });
            Hotkey(1); // snip a region
            Pump(() => overlayShown && form.Visible);
            Hotkey(2); // full screen
            Pump(() => Status(form).StartsWith("Captured " + SystemInformation.VirtualScreen.Width));
        }

        [Fact]
        public void ShowMeBroadcastShowsAHiddenWindow()
        {
            // HWND_BROADCAST sends the message to every top-level window, and the hidden MainForm
            // is expected to show itself on WM_SHOWME.
            var form = ShowMainForm(startHidden: true);
            Assert.False(form.Visible);
            NativeMethods.PostMessage(NativeMethods.HWND_BROADCAST, NativeMethods.WM_SHOWME, IntPtr.Zero, IntPtr.Zero);
            Pump(() => form.Visible);
        }
    }
}

/*
 * Covers the whole virtual screen with the frozen screenshot, dimmed, and lets the user drag out a
 * region with the left button. The selection shows undimmed with an outline while it grows. The
 * release ends with OK and SelectedRect in screenshot pixels; Escape or the right button cancels.
 * The screenshot stays the caller's to dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuickSnip
{
    public class SnipOverlayForm : Form
    {
        private readonly Bitmap _screenshot;
        private bool _dragging;
        private Point _start;

        /// <summary>
        /// In screenshot pixels, which are also this form's client coordinates, since the
        /// borderless form lies exactly over the captured virtual screen.
        /// </summary>
        public Rectangle SelectedRect { get; private set; }

        public SnipOverlayForm(Bitmap screenshot, Rectangle virtualBounds)
        {
            _screenshot = screenshot;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = virtualBounds;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            KeyPreview = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.DrawImageUnscaled(_screenshot, 0, 0);
            using var dim = new SolidBrush(Color.FromArgb(140, 0, 0, 0));
            using var dimmed = new Region(ClientRectangle);
            dimmed.Exclude(SelectedRect);
            g.FillRegion(dim, dimmed);
            if (SelectedRect.Width > 0 && SelectedRect.Height > 0)
            {
                using var outline = new Pen(Ui.Blue, 2f);
                g.DrawRectangle(outline, SelectedRect);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Right)
            {
                DialogResult = DialogResult.Cancel;
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            _dragging = true;
            _start = e.Location;
            SelectedRect = Rectangle.Empty;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging) return;
            SelectedRect = Selection(e.Location);
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_dragging || e.Button != MouseButtons.Left) return;
            _dragging = false;
            SelectedRect = Selection(e.Location);
            DialogResult = DialogResult.OK;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Positive size whatever the drag direction, clipped to the screenshot so that the
        /// caller's crop cannot fail.
        /// </summary>
        private Rectangle Selection(Point end)
        {
            var rect = Rectangle.FromLTRB(Math.Min(_start.X, end.X), Math.Min(_start.Y, end.Y),
                Math.Max(_start.X, end.X), Math.Max(_start.Y, end.Y));
            return Rectangle.Intersect(rect, new Rectangle(Point.Empty, _screenshot.Size));
        }
    }
}

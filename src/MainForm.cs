/*
 * Runs a tray-resident capture window in which global hotkeys, tray items, toolbar buttons and
 * in-window shortcuts all lead to StartSnipAsync, CopyLastSnip or the settings and about dialogs.
 * A snip hides the window, grabs the whole virtual screen and optionally crops it through an
 * overlay. SetCapture then makes the result _currentCapture, clears the undo history and copies
 * it. Preview mouse handlers map clicks to image pixels and paint straight onto _currentCapture,
 * pushing a clone onto _history first. The flags _snipping, _dialogOpen and _allowShow block
 * overlapping snips, stacked dialogs and premature showing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuickSnip
{
    public class MainForm : Form
    {
        /// <summary>
        /// Hotkey ids passed to RegisterHotKey; WM_HOTKEY carries the same id in WParam, which
        /// WndProc switches on.
        /// </summary>
        private const int HK_SNIP = 1;
        private const int HK_FULL = 2;
        private const int HK_COPY = 3;
        private const int WM_HOTKEY = 0x0312;

        private AppSettings _settings;
        /// <summary>
        /// Stays false while the app starts hidden, so SetVisibleCore forces every show request to
        /// false until ShowMainWindow sets it.
        /// </summary>
        private bool _allowShow;
        private bool _exiting;   // Full Exit requested -> really close
        private bool _snipping;  // guard against re-entrant snips (hotkey spam)
        private bool _dialogOpen; // settings/about dialog open -> ignore hotkeys
        private readonly ToolTip _tips = new ToolTip();

        // Tray
        private readonly NotifyIcon _tray;
        private readonly ToolStripMenuItem _traySnip;
        private readonly ToolStripMenuItem _trayFull;
        private readonly ToolStripMenuItem _trayCopy;

        // UI
        private readonly PictureBox _preview;
        private readonly ComboBox _delayBox;
        private readonly ComboBox _colorBox;
        private readonly Button _snipBtn, _fullBtn, _copyBtn, _quickSaveBtn, _saveBtn, _undoBtn;
        private readonly Label _statusLabel;

        // Drawing
        private Bitmap _currentCapture;
        /// <summary>
        /// Undo snapshots, one full clone of the image per annotation stroke, newest on top; each
        /// entry is owned here and disposed when popped or cleared.
        /// </summary>
        private readonly Stack<Bitmap> _history = new Stack<Bitmap>();
        private DrawTool _activeTool = DrawTool.None;
        private Color _drawColor = Color.FromArgb(239, 68, 68);
        private bool _isDrawing;
        /// <summary>
        /// Both points are in image pixel coordinates, not control coordinates: _lastPt is the
        /// previous pen point, _startPt the anchor of a box or arrow.
        /// </summary>
        private Point _lastPt, _startPt;
        /// <summary>
        /// Clean copy of the image taken at mouse-down; box and arrow previews repaint it over
        /// _currentCapture on every move so only the latest shape remains.
        /// </summary>
        private Bitmap _strokeBase;

        public MainForm(AppSettings settings, bool startHidden)
        {
            _settings = settings;
            _allowShow = !startHidden;

            Text = "QuickSnip";
            Size = new Size(1080, 600);
            MinimumSize = new Size(900, 460);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Bg;
            ForeColor = Color.White;
            Icon = AppIcon.Get();
            KeyPreview = true;

            // ---------------- Toolbar ----------------
            var toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 56,
                BackColor = Ui.Panel
            };

            var left = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 10, 10, 10),
                BackColor = Ui.Panel,
                WrapContents = false
            };

            _snipBtn = Ui.MakeButton("New Snip", Ui.Accent, 88);
            _snipBtn.Click += async (s, e) => await StartSnipAsync(false);

            _fullBtn = Ui.MakeButton("Full Screen", Ui.ButtonBg, 88);
            _fullBtn.Click += async (s, e) => await StartSnipAsync(true);

            _delayBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 84,
                Margin = new Padding(2, 6, 8, 0),
                BackColor = Ui.Field,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F)
            };
            // Item order matters: StartSnipAsync maps index 1 to 3 s and 2 to 5 s, anything else
            // to 0.
            _delayBox.Items.AddRange(new object[] { "0s Delay", "3s Delay", "5s Delay" });
            _delayBox.SelectedIndex = 0;

            var penBtn = Ui.MakeButton("Pen", Ui.ButtonBg, 62);
            var rectBtn = Ui.MakeButton("Box", Ui.ButtonBg, 62);
            var arrowBtn = Ui.MakeButton("Arrow", Ui.ButtonBg, 68);
            penBtn.Click += (s, e) => ToggleTool(DrawTool.Pen, penBtn, rectBtn, arrowBtn);
            rectBtn.Click += (s, e) => ToggleTool(DrawTool.Rect, penBtn, rectBtn, arrowBtn);
            arrowBtn.Click += (s, e) => ToggleTool(DrawTool.Arrow, penBtn, rectBtn, arrowBtn);

            _colorBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 74,
                Margin = new Padding(2, 6, 8, 0),
                BackColor = Ui.Field,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9.5F)
            };
            _colorBox.Items.AddRange(new object[] { "Red", "Yellow", "Green", "Blue", "White" });
            _colorBox.SelectedIndex = 0;
            // Indexes follow the item order above; the default arm covers index 0 (Red) and
            // repeats the initial _drawColor value.
            _colorBox.SelectedIndexChanged += (s, e) => _drawColor = _colorBox.SelectedIndex switch
            {
                1 => Color.FromArgb(250, 204, 21),
                2 => Color.FromArgb(74, 222, 128),
                3 => Ui.Blue,
                4 => Color.White,
                _ => Color.FromArgb(239, 68, 68)
            };

            _undoBtn = Ui.MakeButton("Undo", Ui.ButtonBg, 64);
            _undoBtn.Enabled = false;
            _undoBtn.Click += (s, e) => UndoAnnotation();

            _copyBtn = Ui.MakeButton("Copy", Ui.ButtonBg, 64);
            _copyBtn.Enabled = false;
            _copyBtn.Click += (s, e) => CopyLastSnip();

            _quickSaveBtn = Ui.MakeButton("Quick Save", Color.FromArgb(34, 197, 94), 92);
            _quickSaveBtn.Enabled = false;
            _quickSaveBtn.Click += (s, e) => QuickSaveCapture();

            _saveBtn = Ui.MakeButton("Save As...", Ui.ButtonBg, 84);
            _saveBtn.Enabled = false;
            _saveBtn.Click += (s, e) => SaveCapture();

            left.Controls.AddRange(new Control[]
            {
                _snipBtn, _fullBtn, _delayBox,
                penBtn, rectBtn, arrowBtn, _colorBox,
                _undoBtn, _copyBtn, _quickSaveBtn, _saveBtn
            });

            var right = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(4, 10, 6, 10),
                BackColor = Ui.Panel,
                WrapContents = false
            };

            var settingsBtn = Ui.MakeButton("Settings", Ui.ButtonBg, 76);
            settingsBtn.Click += (s, e) => OpenSettings();
            var aboutBtn = Ui.MakeButton("About", Ui.ButtonBg, 64);
            aboutBtn.Click += (s, e) => ShowAbout();
            right.Controls.AddRange(new Control[] { settingsBtn, aboutBtn });

            toolbar.Controls.Add(left);
            toolbar.Controls.Add(right);

            _tips.SetToolTip(_undoBtn, "Undo (Ctrl+Z)");
            _tips.SetToolTip(_saveBtn, "Save As (Ctrl+S)");
            _tips.SetToolTip(settingsBtn, "Settings (Ctrl+,)");
            _tips.SetToolTip(aboutBtn, "About (F1)");

            // ---------------- Stage ----------------
            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(14, 14, 17),
                Padding = new Padding(12)
            };
            _preview.MouseDown += Preview_MouseDown;
            _preview.MouseMove += Preview_MouseMove;
            _preview.MouseUp += Preview_MouseUp;

            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0),
                BackColor = Ui.Panel,
                ForeColor = Ui.Muted,
                Font = new Font("Segoe UI", 9.5F),
                UseMnemonic = false // shows the '&' in "applied & copied" rather than underlining
            };

            // Docked controls are laid out from the last added backwards, so the toolbar and
            // status label claim their strips first and the Fill preview gets the space left
            // between them.
            Controls.Add(_preview);
            Controls.Add(toolbar);
            Controls.Add(_statusLabel);

            // ---------------- Tray ----------------
            _traySnip = new ToolStripMenuItem("New Snip", null, async (s, e) => await StartSnipAsync(false))
            { Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            _trayFull = new ToolStripMenuItem("Full Screen Snip", null, async (s, e) => await StartSnipAsync(true));
            _trayCopy = new ToolStripMenuItem("Copy Last Snip", null, (s, e) => CopyLastSnip());

            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.AddRange(new ToolStripItem[]
            {
                _traySnip, _trayFull, _trayCopy,
                new ToolStripSeparator(),
                new ToolStripMenuItem("Open QuickSnip", null, (s, e) => ShowMainWindow()),
                new ToolStripMenuItem("Settings...", null, (s, e) => OpenSettings()),
                new ToolStripMenuItem("About", null, (s, e) => ShowAbout()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Exit", null, (s, e) => ExitApp())
            });

            // The Icon constructor picks the small-icon size from the form icon so the tray shows
            // a correctly sized image.
            _tray = new NotifyIcon
            {
                Icon = new Icon(Icon, SystemInformation.SmallIconSize),
                Text = "QuickSnip",
                ContextMenuStrip = trayMenu,
                Visible = true
            };
            _tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowMainWindow(); };
            _tray.BalloonTipClicked += (s, e) => ShowMainWindow();

            UpdateShortcutLabels();
            _statusLabel.Text = "Ready — click 'New Snip' or press " + HotkeyText.Format(_settings.SnipHotkey) + " anytime.";
        }

        // ---------------- Window show/hide control ----------------

        protected override void SetVisibleCore(bool value)
        {
            // A hidden start still needs a window handle, because hotkeys are registered in
            // OnHandleCreated and WM_HOTKEY is delivered to this handle; creating it here keeps
            // the form invisible but able to receive messages.
            if (!_allowShow)
            {
                value = false;
                if (!IsHandleCreated) CreateHandle();
            }
            base.SetVisibleCore(value);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Registration runs whenever a handle is created; a failure report is queued with
            // BeginInvoke so it appears after handle creation has finished rather than during it.
            var failed = RegisterHotkeys();
            if (failed.Count > 0)
                BeginInvoke(new Action(() => ShowHotkeyFailure(failed)));
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close with RunInBackground on is turned into a hide; ExitApp sets
            // _exiting first, and other close reasons such as shutdown fall through to a real
            // close.
            if (!_exiting && e.CloseReason == CloseReason.UserClosing && _settings.RunInBackground)
            {
                e.Cancel = true; // hide to tray instead of closing (keeps the process + hotkeys alive)
                HideToTray();
                return;
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Releases the global bindings and takes the icon out of the notification area before
            // the NotifyIcon is disposed.
            UnregisterHotkeys();
            _tray.Visible = false;
            _tray.Dispose();
            base.OnFormClosed(e);
        }

        private void ShowMainWindow()
        {
            // Must be set before Show, otherwise SetVisibleCore would turn the request back into a
            // hide.
            _allowShow = true;
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // Activate alone may not raise a window when another app owns the foreground, so the
            // native call is made as well.
            NativeMethods.SetForegroundWindow(Handle);
        }

        private void HideToTray()
        {
            Hide();
            // The balloon appears only on the first hide ever; the flag is saved at once so later
            // sessions skip it.
            if (!_settings.TrayTipShown)
            {
                _tray.ShowBalloonTip(3000, "QuickSnip is still running",
                    "Press " + HotkeyText.Format(_settings.SnipHotkey) + " to snip. Right-click the tray icon to exit.",
                    ToolTipIcon.Info);
                _settings.TrayTipShown = true;
                _settings.Save();
            }
        }

        private void ExitApp()
        {
            _exiting = true;
            Close();
        }

        // ---------------- Global hotkeys ----------------

        private List<string> RegisterHotkeys()
        {
            // Clears any earlier bindings so a re-registration after a settings change does not
            // fail against this app's own ids.
            UnregisterHotkeys();
            var failed = new List<string>();
            void Reg(int id, Keys k, string name)
            {
                // Masking with KeyCode drops the modifier bits; a binding whose key part is None
                // counts as switched off and is neither registered nor reported.
                var key = k & Keys.KeyCode;
                if (key == Keys.None) return; // binding disabled
                if (!NativeMethods.RegisterHotKey(Handle, id, HotkeyText.Modifiers(k), (uint)key))
                    failed.Add(name + " (" + HotkeyText.Format(k) + ")");
            }
            Reg(HK_SNIP, _settings.SnipHotkey, "Snip");
            Reg(HK_FULL, _settings.FullScreenHotkey, "Full screen");
            Reg(HK_COPY, _settings.CopyHotkey, "Copy last snip");
            return failed;
        }

        private void UnregisterHotkeys()
        {
            if (!IsHandleCreated) return;
            NativeMethods.UnregisterHotKey(Handle, HK_SNIP);
            NativeMethods.UnregisterHotKey(Handle, HK_FULL);
            NativeMethods.UnregisterHotKey(Handle, HK_COPY);
        }

        private void ShowHotkeyFailure(List<string> failed)
        {
            var msg = "These shortcuts are already used by another app:\n" + string.Join("\n", failed) +
                      "\n\nChange them in Settings.";
            // A modal box needs a visible owner; while hidden in the tray the conflict is reported
            // through a balloon instead.
            if (Visible)
                MessageBox.Show(this, msg, "QuickSnip", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            else
                _tray.ShowBalloonTip(4000, "QuickSnip shortcut conflict", msg, ToolTipIcon.Warning);
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_HOTKEY)
            {
                switch (m.WParam.ToInt32())
                {
                    // The task is discarded on purpose so the message loop is not blocked;
                    // StartSnipAsync handles its own re-entrancy.
                    case HK_SNIP: _ = StartSnipAsync(false); break;
                    case HK_FULL: _ = StartSnipAsync(true); break;
                    case HK_COPY: CopyLastSnip(); break;
                }
            }
            else if (m.Msg == NativeMethods.WM_SHOWME && NativeMethods.WM_SHOWME != 0)
            {
                // Relaunched while already running: bring the window forward.
                ShowMainWindow();
            }
            // Every message, including handled hotkeys, still reaches the base handler.
            base.WndProc(ref m);
        }

        // ---------------- In-window keyboard shortcuts ----------------

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Runs before the focused control sees the key; returning true consumes it, so these
            // chords act anywhere in the window.
            switch (keyData)
            {
                case Keys.Control | Keys.N: _ = StartSnipAsync(false); return true;
                case Keys.Control | Keys.C: CopyLastSnip(); return true;
                case Keys.Control | Keys.S: SaveCapture(); return true;
                case Keys.Control | Keys.Z: UndoAnnotation(); return true;
                case Keys.Control | Keys.Oemcomma: OpenSettings(); return true;
                case Keys.F1: ShowAbout(); return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void UpdateShortcutLabels()
        {
            // A disabled binding shows as an empty hint rather than a formatted None.
            static string Hint(Keys k) => (k & Keys.KeyCode) == Keys.None ? "" : HotkeyText.Format(k);
            _traySnip.ShortcutKeyDisplayString = Hint(_settings.SnipHotkey);
            _trayFull.ShortcutKeyDisplayString = Hint(_settings.FullScreenHotkey);
            _trayCopy.ShortcutKeyDisplayString = Hint(_settings.CopyHotkey);
            _tips.SetToolTip(_snipBtn, "Snip a region (" + Hint(_settings.SnipHotkey) + " anywhere, Ctrl+N here)");
            _tips.SetToolTip(_fullBtn, "Snip full screen (" + Hint(_settings.FullScreenHotkey) + ")");
            _tips.SetToolTip(_copyBtn, "Copy snip (" + Hint(_settings.CopyHotkey) + " anywhere, Ctrl+C here)");
        }

        // ---------------- Settings / About ----------------

        private void OpenSettings()
        {
            // Also blocks StartSnipAsync and ShowAbout, since they check the same flag.
            if (_dialogOpen) return; // re-entrancy guard: don't stack/duplicate dialogs
            _dialogOpen = true;
            UnregisterHotkeys(); // free the bindings so the recorder can capture them
            try
            {
                using var form = new SettingsForm(_settings);
                if (form.ShowDialog(Visible ? this : null) == DialogResult.OK)
                {
                    // The dialog's result object starts a fresh copy, so the once-only tray tip
                    // flag is carried over to keep the balloon from showing again.
                    form.Result.TrayTipShown = _settings.TrayTipShown;
                    _settings = form.Result;
                    _settings.Save();
                    StartupManager.Apply(form.StartWithWindows);
                    UpdateShortcutLabels();
                    _statusLabel.Text = "Settings saved.";
                }
            }
            finally
            {
                // Runs on OK and on cancel alike; the flag is cleared first and the current
                // bindings, old or new, are registered again.
                _dialogOpen = false;
                var failed = RegisterHotkeys();
                if (failed.Count > 0) ShowHotkeyFailure(failed);
            }
        }

        private void ShowAbout()
        {
            if (_dialogOpen) return;
            _dialogOpen = true;
            try
            {
                using var about = new AboutForm();
                about.ShowDialog(Visible ? this : null);
            }
            finally
            {
                _dialogOpen = false;
            }
        }

        // ---------------- Drawing ----------------

        private void ToggleTool(DrawTool tool, Button penBtn, Button rectBtn, Button arrowBtn)
        {
            // Clicking the active tool again turns drawing off; the three buttons are recoloured
            // so at most one shows as selected.
            _activeTool = _activeTool == tool ? DrawTool.None : tool;
            penBtn.BackColor = _activeTool == DrawTool.Pen ? Ui.Blue : Ui.ButtonBg;
            rectBtn.BackColor = _activeTool == DrawTool.Rect ? Ui.Blue : Ui.ButtonBg;
            arrowBtn.BackColor = _activeTool == DrawTool.Arrow ? Ui.Blue : Ui.ButtonBg;
            _preview.Cursor = _activeTool == DrawTool.None ? Cursors.Default : Cursors.Cross;
        }

        /// <summary>
        /// Returns null when there is no image, the control has no area, or the point falls in the
        /// letterbox bars outside the drawn image.
        /// </summary>
        private Point? ToImagePoint(Point controlPt)
        {
            if (_currentCapture == null) return null;
            int cw = _preview.ClientSize.Width, ch = _preview.ClientSize.Height;
            int iw = _currentCapture.Width, ih = _currentCapture.Height;
            if (cw <= 0 || ch <= 0 || iw <= 0 || ih <= 0) return null;

            // PictureBox.Zoom letterboxes; uniform scale so clicks map exactly.
            float scale = Math.Min((float)cw / iw, (float)ch / ih);
            // Example: client 800x400 and image 1600x600 give scale min(0.5, 0.667) = 0.5, drawn
            // size 800x300 and offsets 0 and 50, so a click at (400, 200) maps to pixel (800,
            // 300).
            float drawW = iw * scale, drawH = ih * scale;
            float ox = (cw - drawW) / 2, oy = (ch - drawH) / 2;

            int x = (int)((controlPt.X - ox) / scale);
            int y = (int)((controlPt.Y - oy) / scale);
            // Clicks in the bars land outside 0..size-1, for example y = (30 - 50) / 0.5 = -40,
            // and are rejected.
            if (x < 0 || y < 0 || x >= iw || y >= ih) return null;
            return new Point(x, y);
        }

        private void Preview_MouseDown(object sender, MouseEventArgs e)
        {
            if (_activeTool == DrawTool.None || _currentCapture == null || e.Button != MouseButtons.Left) return;
            var p = ToImagePoint(e.Location);
            if (p == null) return;

            // The snapshot is pushed before any pixel changes, so one Undo removes exactly this
            // stroke or shape.
            _history.Push((Bitmap)_currentCapture.Clone());
            _undoBtn.Enabled = true;
            _strokeBase = (Bitmap)_currentCapture.Clone(); // shape-preview canvas
            _isDrawing = true;
            _startPt = p.Value;
            _lastPt = p.Value;
        }

        private void Preview_MouseMove(object sender, MouseEventArgs e)
        {
            // Needs a stroke begun by MouseDown; moves outside the image are skipped without
            // ending the stroke.
            if (!_isDrawing || _currentCapture == null || _strokeBase == null) return;
            var p = ToImagePoint(e.Location);
            if (p == null) return;

            if (_activeTool == DrawTool.Pen)
            {
                // The pen draws segment by segment onto the live image, so the freehand line
                // accumulates as the mouse moves.
                using var g = Graphics.FromImage(_currentCapture);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var pen = new Pen(_drawColor, 4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                g.DrawLine(pen, _lastPt, p.Value);
                _lastPt = p.Value;
            }
            else // Rect / Arrow live preview while dragging
            {
                using var g = Graphics.FromImage(_currentCapture);
                // Restoring the mouse-down copy first wipes the previous preview shape, leaving
                // only the one for the current mouse position.
                g.DrawImageUnscaled(_strokeBase, 0, 0);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using var pen = new Pen(_drawColor, 4f);
                if (_activeTool == DrawTool.Rect)
                    g.DrawRectangle(pen, NormalizeRect(_startPt, p.Value));
                else if (_activeTool == DrawTool.Arrow)
                {
                    pen.CustomEndCap = new AdjustableArrowCap(6f, 6f);
                    g.DrawLine(pen, _startPt, p.Value);
                }
            }
            // The PictureBox shows the same bitmap object, so it only needs a repaint to reflect
            // the change.
            _preview.Invalidate();
        }

        private void Preview_MouseUp(object sender, MouseEventArgs e)
        {
            if (!_isDrawing) return;
            // Whatever the last MouseMove drew stays in _currentCapture; the preview base is no
            // longer needed and is released.
            _isDrawing = false;
            _strokeBase?.Dispose();
            _strokeBase = null;
            // The annotated image is copied at once; the status message changes only when that
            // copy reports success.
            if (_currentCapture != null && Ui.SafeCopy(_currentCapture))
                _statusLabel.Text = "Annotation applied & copied to clipboard.";
        }

        private void UndoAnnotation()
        {
            // Each pop restores the image as it was before one stroke; the button is disabled when
            // the stack is empty.
            if (_history.Count == 0) return;
            _currentCapture?.Dispose();
            _currentCapture = _history.Pop();
            _preview.Image = _currentCapture;
            _undoBtn.Enabled = _history.Count > 0;
            Ui.SafeCopy(_currentCapture);
            _statusLabel.Text = "Undid last annotation.";
        }

        // ---------------- Snipping ----------------

        private async Task StartSnipAsync(bool fullScreen)
        {
            // A hotkey pressed during a running snip or an open dialog is ignored rather than
            // queued.
            if (_snipping || _dialogOpen) return;
            _snipping = true;
            try
            {
                // Recorded before hiding, so the window comes back after the snip or cancel only
                // if it was showing on screen.
                bool wasVisible = Visible && WindowState != FormWindowState.Minimized;
                int delay = _delayBox.SelectedIndex switch { 1 => 3, 2 => 5, _ => 0 };

                if (Visible) Hide();
                // The fixed 250 ms gives the window time to leave the screen; the delay choice
                // adds to it, for example index 1 waits 3250 ms.
                await Task.Delay(250 + delay * 1000); // let the app leave the screen before capturing

                // The virtual screen spans all monitors and can start at negative coordinates;
                // copying from its top-left to 0,0 places that corner at bitmap pixel (0, 0).
                var vBounds = SystemInformation.VirtualScreen;
                using var bmp = new Bitmap(vBounds.Width, vBounds.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(vBounds.Left, vBounds.Top, 0, 0, vBounds.Size, CopyPixelOperation.SourceCopy);

                Bitmap result = null;
                if (fullScreen)
                {
                    // The captured bitmap is disposed when the method ends, so the result must be
                    // a separate clone.
                    result = (Bitmap)bmp.Clone();
                }
                else
                {
                    using var overlay = new SnipOverlayForm(bmp, vBounds);
                    // A cancelled overlay, or a selection 2 px or less in either dimension, leaves
                    // result null and counts as no capture.
                    if (overlay.ShowDialog() == DialogResult.OK && overlay.SelectedRect.Width > 2 && overlay.SelectedRect.Height > 2)
                        result = bmp.Clone(overlay.SelectedRect, bmp.PixelFormat);
                }

                if (result != null)
                {
                    SetCapture(result);
                    // A snip taken from the tray opens the editor only when the setting asks for
                    // it; otherwise a balloon reports the size, and clicking it opens the window.
                    if (wasVisible || _settings.OpenEditorAfterBackgroundSnip)
                        ShowMainWindow();
                    else
                        _tray.ShowBalloonTip(2000, "Snip copied to clipboard",
                            $"{result.Width} x {result.Height} px — click here to edit or save.", ToolTipIcon.Info);
                }
                else if (wasVisible)
                    ShowMainWindow();
            }
            finally
            {
                _snipping = false;
            }
        }

        private void SetCapture(Bitmap bmp)
        {
            while (_history.Count > 0) _history.Pop().Dispose();
            _undoBtn.Enabled = false;
            _currentCapture?.Dispose();
            // The method takes ownership of bmp; the caller must not dispose it.
            _currentCapture = bmp;
            _preview.Image = _currentCapture;
            _copyBtn.Enabled = true;
            _quickSaveBtn.Enabled = true;
            _saveBtn.Enabled = true;
            bool copied = Ui.SafeCopy(_currentCapture);
            _statusLabel.Text = copied
                ? $"Captured {bmp.Width} x {bmp.Height} px (auto-copied to clipboard)"
                : $"Captured {bmp.Width} x {bmp.Height} px (clipboard busy — press Copy)";
        }

        // ---------------- Copy / Save ----------------

        private void CopyLastSnip()
        {
            if (_currentCapture == null)
            {
                // Feedback goes to the status bar when the window is shown, otherwise to a tray
                // balloon, since the copy hotkey also works while hidden.
                if (Visible) _statusLabel.Text = "Nothing to copy yet — take a snip first.";
                else _tray.ShowBalloonTip(2000, "QuickSnip", "Nothing to copy yet — take a snip first.", ToolTipIcon.Info);
                return;
            }
            bool ok = Ui.SafeCopy(_currentCapture);
            string msg = ok ? "Last snip copied to clipboard!" : "Clipboard is busy, try again.";
            if (Visible) _statusLabel.Text = msg;
            else _tray.ShowBalloonTip(1500, "QuickSnip", msg, ok ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }

        private void QuickSaveCapture()
        {
            if (_currentCapture == null) return;
            // Files go to a QuickSnip folder under the user's Pictures folder; CreateDirectory
            // does nothing if it already exists.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "QuickSnip");
            Directory.CreateDirectory(dir);
            // Names use the local time down to the second, formatted year-month-day, underscore,
            // hour-minute-second.
            string file = Path.Combine(dir, $"Snip_{DateTime.Now:yyyyMMdd_HHmmss}.png");
            _currentCapture.Save(file, ImageFormat.Png);
            _statusLabel.Text = "Quick-saved to " + file;
        }

        private void SaveCapture()
        {
            if (_currentCapture == null) return;
            using var sfd = new SaveFileDialog
            {
                Filter = "PNG Image|*.png|JPEG Image|*.jpg",
                FileName = $"Snip_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            // Only an extension of .jpg, in any case, selects JPEG; every other name is written as
            // PNG.
            var fmt = Path.GetExtension(sfd.FileName).Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                ? ImageFormat.Jpeg : ImageFormat.Png;
            _currentCapture.Save(sfd.FileName, fmt);
            _statusLabel.Text = "Saved to " + sfd.FileName;
        }

        /// <summary>
        /// Gives a positive size whatever the drag direction: a = (50, 80) and b = (20, 100) yield
        /// x 20, y 80, width 30, height 20.
        /// </summary>
        private static Rectangle NormalizeRect(Point a, Point b) =>
            new Rectangle(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
    }
}

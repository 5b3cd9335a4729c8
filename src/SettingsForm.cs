/*
 * Builds a modal settings dialog whose edits go into the object returned by current.Clone(),
 * exposed as Result, rather than into current itself. The constructor first lays the controls out
 * in a two-column table, then fills them from that clone and from StartupManager. Reset only
 * rewrites what the controls show. Nothing reaches Result until SaveAndClose passes its
 * duplicate-shortcut check and sets DialogResult.OK. The startup checkbox is never written into
 * Result; the caller reads it through StartWithWindows.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace QuickSnip
{
    public class SettingsForm : Form
    {
        private readonly HotkeyBox _snipBox = new HotkeyBox();
        private readonly HotkeyBox _fullBox = new HotkeyBox();
        private readonly HotkeyBox _copyBox = new HotkeyBox();
        private readonly CheckBox _backgroundChk, _openEditorChk, _startupChk;

        /// <summary>
        /// Holds the edited copy; its fields change only in SaveAndClose, so after Cancel or a
        /// failed save it still holds what Clone returned.
        /// </summary>
        public AppSettings Result { get; }
        /// <summary>
        /// Read live from the checkbox rather than stored in Result, because startup state comes
        /// from StartupManager, not AppSettings; nothing in this form applies it.
        /// </summary>
        public bool StartWithWindows => _startupChk.Checked;

        public SettingsForm(AppSettings current)
        {
            Result = current.Clone();

            Text = "QuickSnip Settings";
            Icon = AppIcon.Get();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Ui.Bg;
            ForeColor = Color.White;
            Font = new Font("Segoe UI", 9.5f);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            KeyPreview = false; // let key presses reach the focused HotkeyBox normally

            // TableLayoutPanel fills cells left to right in Add order. Each Shortcut call
            // therefore takes one row as label plus control, while Row and CheckRow take a whole
            // row by spanning both columns.
            var table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(18, 14, 18, 14),
                Dock = DockStyle.Fill
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            void Row(string text)
            {
                var header = new Label
                {
                    Text = text,
                    AutoSize = true,
                    Font = new Font("Segoe UI Semibold", 11f, FontStyle.Bold),
                    Margin = new Padding(0, 10, 0, 6)
                };
                table.Controls.Add(header);
                table.SetColumnSpan(header, 2);
            }

            // The label's right margin of 24 keeps a gap between the text column and the hotkey
            // boxes.
            void Shortcut(string label, Control ctl)
            {
                var l = new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 6, 24, 6)
                };
                ctl.Margin = new Padding(0, 4, 0, 4);
                table.Controls.Add(l);
                table.Controls.Add(ctl);
            }

            void CheckRow(Control ctl)
            {
                table.Controls.Add(ctl);
                table.SetColumnSpan(ctl, 2);
            }

            Row("Keyboard shortcuts (work anywhere)");
            Shortcut("Snip a region", _snipBox);
            Shortcut("Snip full screen", _fullBox);
            Shortcut("Copy last snip", _copyBox);
            CheckRow(new Label
            {
                Text = "Click a box and press the new key combination.\nBackspace = no shortcut.  Snips are copied to the clipboard automatically.",
                AutoSize = true,
                ForeColor = Ui.Muted,
                Margin = new Padding(0, 4, 0, 4)
            });

            Row("Background");
            _backgroundChk = MakeCheck("Keep running in the system tray when the window is closed");
            _openEditorChk = MakeCheck("Open the editor window after a snip taken from the tray");
            _startupChk = MakeCheck("Start QuickSnip with Windows (in the tray)");
            CheckRow(_backgroundChk);
            CheckRow(_openEditorChk);
            CheckRow(_startupChk);

            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 16, 0, 0),
                WrapContents = false
            };
            var saveBtn = Ui.MakeButton("Save", Ui.Accent, 80);
            var cancelBtn = Ui.MakeButton("Cancel", Ui.ButtonBg, 80);
            var resetBtn = Ui.MakeButton("Reset defaults", Ui.ButtonBg, 110);
            saveBtn.Margin = new Padding(6, 0, 0, 0);
            cancelBtn.Margin = new Padding(6, 0, 0, 0);
            resetBtn.Margin = new Padding(0);
            // With RightToLeft flow the first control added sits rightmost, so Save ends up at the
            // right edge, then Cancel, then Reset on the left.
            buttons.Controls.AddRange(new Control[] { saveBtn, cancelBtn, resetBtn });
            CheckRow(buttons);

            Controls.Add(table);

            // Controls are filled only after layout, from the clone. The startup box shows the
            // current state reported by StartupManager, not a saved setting.
            _snipBox.Value = Result.SnipHotkey;
            _fullBox.Value = Result.FullScreenHotkey;
            _copyBox.Value = Result.CopyHotkey;
            _backgroundChk.Checked = Result.RunInBackground;
            _openEditorChk.Checked = Result.OpenEditorAfterBackgroundSnip;
            _startupChk.Checked = StartupManager.IsEnabled();

            // Reset changes only what the controls show: Result stays untouched until Save, and
            // the startup checkbox keeps its current state.
            resetBtn.Click += (_, _) =>
            {
                _snipBox.Value = AppSettings.DefaultSnipHotkey;
                _fullBox.Value = AppSettings.DefaultFullScreenHotkey;
                _copyBox.Value = AppSettings.DefaultCopyHotkey;
                _backgroundChk.Checked = true;
                _openEditorChk.Checked = false;
            };
            cancelBtn.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            saveBtn.Click += (_, _) => SaveAndClose();
            // Escape triggers cancelBtn; no AcceptButton is set.
            CancelButton = cancelBtn;

            // Local function, so it can be called above its declaration; the constructor uses it
            // to create the three readonly checkbox fields.
            CheckBox MakeCheck(string text) => new CheckBox
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.White,
                Margin = new Padding(0, 4, 0, 4)
            };
        }

        /// <summary>
        /// Shortcuts with no key code are dropped before comparing, so several empty boxes never
        /// count as a clash. The rest are compared on the whole Keys value, modifiers included. For
        /// example, Ctrl+Shift+S in two boxes gives Count 2 against Distinct 1, so the dialog stays
        /// open with Result unchanged. Ctrl+S and Ctrl+Shift+S, by contrast, are distinct.
        /// </summary>
        private void SaveAndClose()
        {
            var keys = new[] { _snipBox.Value, _fullBox.Value, _copyBox.Value }
                .Where(k => (k & Keys.KeyCode) != Keys.None)
                .ToList();
            if (keys.Count != keys.Distinct().Count())
            {
                MessageBox.Show(this, "Two actions use the same shortcut. Please pick different keys.", "QuickSnip",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Reached only when all assigned shortcuts differ; DialogResult.OK then marks Result
            // as the value to take.
            Result.SnipHotkey = _snipBox.Value;
            Result.FullScreenHotkey = _fullBox.Value;
            Result.CopyHotkey = _copyBox.Value;
            Result.RunInBackground = _backgroundChk.Checked;
            Result.OpenEditorAfterBackgroundSnip = _openEditorChk.Checked;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}

/*
 * A text box that records a key combination instead of taking text: a key pressed with its
 * modifiers becomes Value, Backspace clears it, and modifier keys alone change nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace QuickSnip
{
    public class HotkeyBox : TextBox
    {
        private Keys _value;

        public HotkeyBox()
        {
            Width = 200;
            BackColor = Ui.Field;
            ForeColor = Color.White;
            // Ctrl+C, Ctrl+V and the like are combinations to record, not clipboard commands.
            ShortcutsEnabled = false;
        }

        /// <summary>Modifiers included; Keys.None shows as an empty box.</summary>
        public Keys Value
        {
            get => _value;
            set
            {
                _value = value;
                Text = value == Keys.None ? "" : HotkeyText.Format(value);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // The key never reaches the text box's own editing, nor becomes a typed character.
            e.Handled = true;
            e.SuppressKeyPress = true;
            switch (e.KeyCode)
            {
                case Keys.Back: Value = Keys.None; break;
                case Keys.ControlKey: case Keys.ShiftKey: case Keys.Menu: case Keys.LWin: case Keys.RWin: break;
                default: Value = e.KeyData; break;
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e) => e.Handled = true;
    }
}

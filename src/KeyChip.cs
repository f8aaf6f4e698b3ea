using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DieHardCollection
{
    /// <summary>A key/mouse binding slot. Focus it (click / Space / Enter) and press a key
    /// or mouse button to bind it. Bindings are SDL 2 scancode names. With Modifiers, Ctrl /
    /// Alt / Shift may be held as part of the combo.</summary>
    sealed class KeyChip : Widget
    {
        public bool Modifiers;

        string value = "";
        bool capturing;
        // Set when a press binds a mouse button, so the click raised on its release is not
        // taken as a new click.
        bool bindingClick;

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int vKey);
        /// <summary>
        /// The high bit of GetAsyncKeyState is set while the key is physically down at the time of
        /// the call, not at the time the message was queued.
        /// </summary>
        static bool Down(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        public event EventHandler ValueChanged;

        /// <summary>An SDL 2 scancode name ("A", "Up", "F5", "Mouse1"…), or "" for unbound.</summary>
        public string Value
        {
            get { return value; }
            set
            {
                // Null is stored as "". ValueChanged fires only on a real change.
                string v = value ?? "";
                if (this.value == v) return;
                this.value = v;
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public string Placeholder = "NONE";

        public KeyChip()
        {
            Size = new System.Drawing.Size(150, 32); Font = Theme.Font(9f, System.Drawing.FontStyle.Bold);
        }

        public void BeginCapture() { capturing = true; Focus(); Invalidate(); }
        void EndCapture() { capturing = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            bindingClick = false;
            if (capturing)
            {
                string name = e.Button == System.Windows.Forms.MouseButtons.Left ? "Mouse1"
                            : e.Button == System.Windows.Forms.MouseButtons.Middle ? "Mouse2"
                            : e.Button == System.Windows.Forms.MouseButtons.Right ? "Mouse3"
                            : e.Button == System.Windows.Forms.MouseButtons.XButton1 ? "Mouse4"
                            : e.Button == System.Windows.Forms.MouseButtons.XButton2 ? "Mouse5"
                            : null;
                // Mouse buttons bind only without Modifiers. With Modifiers, a click falls through
                // and capture keeps waiting for a key.
                if (name != null && !Modifiers) { Value = name; EndCapture(); bindingClick = true; return; }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (bindingClick) bindingClick = false;
            else if (!capturing && e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // The × area clears only a bound slot. On an unbound slot, a click there starts
                // capture like anywhere else.
                if (ClearRect.Contains(e.Location) && value != "") Value = ""; else BeginCapture();
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// The rightmost 26 px, full height, matching where the × is painted.
        /// </summary>
        System.Drawing.Rectangle ClearRect { get { return new System.Drawing.Rectangle(Width - 26, 0, 26, Height); } }

        /// <summary>
        /// Leaving the control cancels capture and keeps the previous binding.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { if (capturing) EndCapture(); base.OnLostFocus(e); }

        /// <summary>
        /// While capturing, arrows, Tab and Enter must reach OnKeyDown instead of moving focus.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return capturing || base.IsInputKey(keyData); }
        /// <summary>
        /// Returning false keeps the form from treating Enter or Esc as its accept or cancel key
        /// mid-capture.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) { if (capturing) return false; return base.ProcessDialogKey(keyData); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!capturing)
            {
                if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { BeginCapture(); e.Handled = true; }
                base.OnKeyDown(e); return;
            }
            // SuppressKeyPress stops the captured key from also producing a character.
            e.Handled = true; e.SuppressKeyPress = true;
            if (e.KeyCode == Keys.Escape) { EndCapture(); return; }   // Esc cancels — it can't be bound
            Keys k = e.KeyCode;
            // Keys.Menu is the Alt key. Without Modifiers, these keys bind by themselves as "Left
            // Shift", "Right Alt" and so on.
            bool pureModifier = k == Keys.ShiftKey || k == Keys.ControlKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin;
            if (Modifiers && pureModifier) return;                    // hold one, press the main key
            string name = SdlName(k);
            // An unbindable key is ignored and capture stays open.
            if (name == null) return;
            if (Modifiers)
            {
                string mods = "";
                // Prefixes always come in Ctrl, Alt, Shift order, e.g. Ctrl and Shift held with F5
                // give "Ctrl+Shift+F5".
                if (Down((int)Keys.ControlKey)) mods += "Ctrl+";
                if (Down((int)Keys.Menu)) mods += "Alt+";
                if (Down((int)Keys.ShiftKey)) mods += "Shift+";
                name = mods + name;
            }
            Value = name; EndCapture();
        }

        /// <summary>.NET key to SDL 2 scancode name, or null for keys that can't be bound.</summary>
        public static string SdlName(Keys k)
        {
            // The letter, digit, F and numpad ranges are contiguous in Keys, so an offset gives
            // the name: Keys.C gives "C", Keys.F5 gives "F5" and Keys.NumPad3 gives "Keypad 3".
            if (k >= Keys.A && k <= Keys.Z) return ((char)('A' + (k - Keys.A))).ToString();
            if (k >= Keys.D0 && k <= Keys.D9) return ((char)('0' + (k - Keys.D0))).ToString();
            if (k >= Keys.F1 && k <= Keys.F12) return "F" + (k - Keys.F1 + 1);
            if (k >= Keys.NumPad0 && k <= Keys.NumPad9) return "Keypad " + (k - Keys.NumPad0);
            switch (k)
            {
                case Keys.Up: return "Up";
                case Keys.Down: return "Down";
                case Keys.Left: return "Left";
                case Keys.Right: return "Right";
                case Keys.Return: return "Return";
                case Keys.Tab: return "Tab";
                case Keys.Space: return "Space";
                case Keys.Back: return "Backspace";
                case Keys.Escape: return "Escape";
                case Keys.Delete: return "Delete";
                case Keys.Insert: return "Insert";
                case Keys.Home: return "Home";
                case Keys.End: return "End";
                case Keys.PageUp: return "PageUp";
                case Keys.PageDown: return "PageDown";
                case Keys.CapsLock: return "CapsLock";
                // The key event does not say which side was pressed, so the right key's live state
                // is queried and left is assumed otherwise.
                case Keys.ShiftKey: return Down((int)Keys.RShiftKey) ? "Right Shift" : "Left Shift";
                case Keys.ControlKey: return Down((int)Keys.RControlKey) ? "Right Ctrl" : "Left Ctrl";
                case Keys.Menu: return Down((int)Keys.RMenu) ? "Right Alt" : "Left Alt";
                case Keys.LWin: return "Left GUI";
                case Keys.RWin: return "Right GUI";
                case Keys.Apps: return "Application";
                case Keys.Add: return "Keypad +";
                case Keys.Subtract: return "Keypad -";
                case Keys.Multiply: return "Keypad *";
                case Keys.Divide: return "Keypad /";
                case Keys.Decimal: return "Keypad .";
                case Keys.PrintScreen: return "PrintScreen";
                case Keys.Scroll: return "ScrollLock";
                case Keys.NumLock: return "Numlock";
                case Keys.Pause: return "Pause";
                case Keys.Oemcomma: return ",";
                case Keys.OemPeriod: return ".";
                case Keys.OemQuestion: return "/";
                case Keys.OemSemicolon: return ";";
                case Keys.OemQuotes: return "'";
                case Keys.OemOpenBrackets: return "[";
                case Keys.OemCloseBrackets: return "]";
                case Keys.OemMinus: return "-";
                case Keys.Oemplus: return "=";
                case Keys.Oemtilde: return "`";
                case Keys.OemPipe: return "\\";
            }
            return null;    // media keys, browser keys, IME keys…
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Prep(g);
            var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
            // A stored "none" in any case is also drawn as unbound.
            bool none = value == "" || string.Equals(value, "none", StringComparison.OrdinalIgnoreCase);
            System.Drawing.Color fill = capturing ? Theme.Alpha(Theme.Accent, 60) : hover ? Theme.Panel3 : Theme.Panel2;
            Theme.FillRound(g, r, 6, fill);
            Theme.DrawRound(g, r, 6, capturing ? Theme.Accent : Theme.Line, 1f);
            string text = capturing ? "PRESS A KEY…" : none ? Placeholder : value.ToUpperInvariant();
            // When bound, 36 px are left free on the right so the label does not run under the ×.
            Theme.DrawText(g, text, Font, capturing ? System.Drawing.Color.White : (none ? Theme.Faint : Theme.Text),
                new System.Drawing.Rectangle(10, 0, Width - (none || capturing ? 20 : 36), Height),
                System.Windows.Forms.TextFormatFlags.VerticalCenter);
            if (!none && !capturing)
                Theme.DrawText(g, "×", Theme.Font(11f), hover ? Theme.Text : Theme.Faint, ClearRect,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            FocusRing(g, r, 6);
        }
    }
}

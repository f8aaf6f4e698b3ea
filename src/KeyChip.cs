using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SDL = System.Windows.Forms.Keys;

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
        protected override bool IsInputKey(SDL keyData) { return capturing || base.IsInputKey(keyData); }
        /// <summary>
        /// Returning false keeps the form from treating Enter or Esc as its accept or cancel key
        /// mid-capture.
        /// </summary>
        protected override bool ProcessDialogKey(SDL keyData) { if (capturing) return false; return base.ProcessDialogKey(keyData); }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (!capturing)
            {
                if (e.KeyCode == SDL.Return || e.KeyCode == SDL.Space) { BeginCapture(); e.Handled = true; }
                base.OnKeyDown(e); return;
            }
            // SuppressKeyPress stops the captured key from also producing a character.
            e.Handled = true; e.SuppressKeyPress = true;
            if (e.KeyCode == SDL.Escape) { EndCapture(); return; }   // Esc cancels — it can't be bound
            SDL k = e.KeyCode;
            // Keys.Menu is the Alt key. Without Modifiers, these keys bind by themselves as "Left
            // Shift", "Right Alt" and so on.
            bool pureModifier = k == SDL.ShiftKey || k == SDL.ControlKey || k == SDL.Menu || k == SDL.LWin || k == SDL.RWin;
            if (Modifiers && pureModifier) return;                    // hold one, press the main key
            string name = SdlName(k);
            // An unbindable key is ignored and capture stays open.
            if (name == null) return;
            if (Modifiers)
            {
                string mods = "";
                // Prefixes always come in Ctrl, Alt, Shift order, e.g. Ctrl and Shift held with F5
                // give "Ctrl+Shift+F5".
                if (Down(0x11)) mods += "Ctrl+";
                if (Down(0x12)) mods += "Alt+";
                if (Down(0x10)) mods += "Shift+";
                name = mods + name;
            }
            Value = name; EndCapture();
        }

        /// <summary>.NET key to SDL 2 scancode name, or null for keys that can't be bound.</summary>
        public static string SdlName(SDL k)
        {
            // The letter, digit, F and numpad ranges are contiguous in Keys, so an offset gives
            // the name: Keys.C gives "C", Keys.F5 gives "F5" and Keys.NumPad3 gives "Keypad 3".
            if (k >= SDL.A && k <= SDL.Z) return ((char)('A' + (k - SDL.A))).ToString();
            if (k >= SDL.D0 && k <= SDL.D9) return ((char)('0' + (k - SDL.D0))).ToString();
            if (k >= SDL.F1 && k <= SDL.F12) return "F" + ((int)(k - SDL.F1) + 1);
            if (k >= SDL.NumPad0 && k <= SDL.NumPad9) return "Keypad " + (int)(k - SDL.NumPad0);
            switch (k)
            {
                case SDL.Up: return "Up";
                case SDL.Down: return "Down";
                case SDL.Left: return "Left";
                case SDL.Right: return "Right";
                case SDL.Return: return "Return";
                case SDL.Tab: return "Tab";
                case SDL.Space: return "Space";
                case SDL.Back: return "Backspace";
                case SDL.Escape: return "Escape";
                case SDL.Delete: return "Delete";
                case SDL.Insert: return "Insert";
                case SDL.Home: return "Home";
                case SDL.End: return "End";
                case SDL.PageUp: return "PageUp";
                case SDL.PageDown: return "PageDown";
                case SDL.CapsLock: return "CapsLock";
                // The key event does not say which side was pressed, so the right key's live state
                // is queried and left is assumed otherwise.
                case SDL.ShiftKey: return Down(0xA1) ? "Right Shift" : "Left Shift";   // VK_RSHIFT / VK_LSHIFT
                case SDL.ControlKey: return Down(0xA3) ? "Right Ctrl" : "Left Ctrl";
                case SDL.Menu: return Down(0xA5) ? "Right Alt" : "Left Alt";
                case SDL.LWin: return "Left GUI";
                case SDL.RWin: return "Right GUI";
                case SDL.Apps: return "Application";
                case SDL.Add: return "Keypad +";
                case SDL.Subtract: return "Keypad -";
                case SDL.Multiply: return "Keypad *";
                case SDL.Divide: return "Keypad /";
                case SDL.Decimal: return "Keypad .";
                case SDL.PrintScreen: return "PrintScreen";
                case SDL.Scroll: return "ScrollLock";
                case SDL.NumLock: return "Numlock";
                case SDL.Pause: return "Pause";
                case SDL.Oemcomma: return ",";
                case SDL.OemPeriod: return ".";
                case SDL.OemQuestion: return "/";
                case SDL.OemSemicolon: return ";";
                case SDL.OemQuotes: return "'";
                case SDL.OemOpenBrackets: return "[";
                case SDL.OemCloseBrackets: return "]";
                case SDL.OemMinus: return "-";
                case SDL.Oemplus: return "=";
                case SDL.Oemtilde: return "`";
                case SDL.OemPipe: return "\\";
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
            Theme.Text_(g, text, Font, capturing ? System.Drawing.Color.White : (none ? Theme.Faint : Theme.Text),
                new System.Drawing.Rectangle(10, 0, Width - (none || capturing ? 20 : 36), Height),
                System.Windows.Forms.TextFormatFlags.VerticalCenter);
            if (!none && !capturing)
                Theme.Text_(g, "×", Theme.Font(11f), hover ? Theme.Text : Theme.Faint, ClearRect,
                    System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            FocusRing(g, r, 6);
        }
    }
}

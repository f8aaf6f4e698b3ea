using System;
using System.Windows.Forms;

namespace DieHardCollection
{
    /// <summary>A field that opens a popup listing a fixed set of labelled, non-overlapping
    /// buttons.</summary>
    sealed class Picker : Widget
    {
        /// <summary>
        /// Parallel arrays: Labels[i] is the caption for Values[i], so Labels needs at least as
        /// many entries.
        /// </summary>
        public string[] Values, Labels;
        string value = "";
        public event EventHandler ValueChanged;

        public string Value
        {
            get { return value; }
            set
            {
                string v = value ?? "";
                if (this.value == v) return;
                this.value = v; Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }

        public string Placeholder = "DEFAULT";
        public int Columns = 3;

        public Picker(string[] values, string[] labels) { Values = values; Labels = labels; Size = new System.Drawing.Size(200, 32); Font = Theme.Font(9f, System.Drawing.FontStyle.Bold); }

        public string Label
        {
            get
            {
                int i = Array.IndexOf(Values, value);
                // A value outside Values shows as its raw text upper-cased, and "" shows the
                // placeholder.
                return i >= 0 ? Labels[i] : (value == "" ? Placeholder : value.ToUpperInvariant());
            }
        }

        protected override void OnMouseClick(MouseEventArgs e) { if (e.Button == System.Windows.Forms.MouseButtons.Left) Open(); base.OnMouseClick(e); }
        protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space) { Open(); e.Handled = true; } base.OnKeyDown(e); }

        void Open()
        {
            // Modal. Chosen stays null when the popup closes through Esc or losing focus, which
            // leaves Value unchanged.
            using (var p = new PickerPopup(this))
            { p.ShowDialog(FindForm()); if (p.Chosen != null) Value = p.Chosen; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics; Theme.Prep(g);
            var r = new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1);
            Theme.FillRound(g, r, 6, hover ? Theme.Panel3 : Theme.Panel2);
            Theme.DrawRound(g, r, 6, Theme.Line, 1f);
            Theme.DrawText(g, Label, Font, value == "" ? Theme.Faint : Theme.Text,
                new System.Drawing.Rectangle(10, 0, Width - 34, Height), System.Windows.Forms.TextFormatFlags.VerticalCenter);
            Theme.DrawText(g, "▾", Theme.Font(10f), Theme.Muted, new System.Drawing.Rectangle(Width - 26, 0, 22, Height),
                System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            FocusRing(g, r, 6);
        }

        /// <summary>The options list, popped up below the field like a select dropdown.</summary>
        sealed class PickerPopup : Form
        {
            public string Chosen;
            public PickerPopup(Picker owner)
            {
                FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; BackColor = Theme.Panel;
                // KeyPreview lets Esc reach the form even while one of its buttons has focus.
                StartPosition = FormStartPosition.Manual; KeyPreview = true;
                int cols = Math.Max(1, owner.Columns), w = 150, h = 40, g = 10;
                // Rows round up. For example, 7 values in 3 columns need 3 rows, giving a client
                // area of 3*160+10 = 490 by 3*50+10+30 = 190, where the extra 30 is the heading
                // strip.
                int rows = (owner.Values.Length + cols - 1) / cols;
                ClientSize = new System.Drawing.Size(cols * (w + g) + g, rows * (h + g) + g + 30);
                // With the default placeholder, the heading reads "CHOOSE" instead of "DEFAULT".
                var head = new System.Windows.Forms.Label { Text = owner.Placeholder == "DEFAULT" ? "CHOOSE" : owner.Placeholder,
                    ForeColor = Theme.Muted, Font = Theme.Font(8f, System.Drawing.FontStyle.Bold), Location = new System.Drawing.Point(g + 2, 8), AutoSize = true };
                Controls.Add(head);
                for (int i = 0; i < owner.Values.Length; i++)
                {
                    // Copied into a per-iteration local so each button's handler keeps its own
                    // value rather than the final one.
                    string v = owner.Values[i];
                    var b = new FlatButton(owner.Labels[i], false) { Size = new System.Drawing.Size(w, h),
                        Location = new System.Drawing.Point(g + (i % cols) * (w + g), 30 + g + (i / cols) * (h + g)),
                        Primary = v == owner.Value };
                    b.Click += delegate { Chosen = v; Close(); };
                    Controls.Add(b);
                }
                var pt = owner.PointToScreen(new System.Drawing.Point(0, owner.Height + 4));
                var wa = Screen.FromControl(owner).WorkingArea;
                // If the popup would run past the right edge it is shifted left. If it would run
                // past the bottom it opens above the field instead.
                if (pt.X + Width > wa.Right) pt.X = wa.Right - Width;
                if (pt.Y + Height > wa.Bottom) pt.Y = owner.PointToScreen(System.Drawing.Point.Empty).Y - Height - 4;
                Location = pt;
                // Clicking anywhere outside closes it, like a dropdown.
                Deactivate += delegate { Close(); };
                Paint += delegate (object s, PaintEventArgs e) { Theme.DrawRound(e.Graphics, new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1), 0, Theme.Accent, 1f); };
            }
            protected override void OnKeyDown(KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); base.OnKeyDown(e); }
        }
    }
}

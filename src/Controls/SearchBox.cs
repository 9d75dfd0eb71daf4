/*
 * SearchBox hosts its inner TextBox and paints the frame and glyph around it. Each text change
 * goes through OnQueryTyped, which either raises SearchChanged at once or restarts the debounce
 * timer. The timer's tick stops the timer and then raises the event. The _settingQuery flag is
 * shared by the Query setter and the Esc handler, and it keeps changes made by code off that path.
 * Focus changes in the inner box repaint the frame, because OnPaint picks the border and glyph
 * colours from _box.Focused.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Search field: a borderless TextBox (InnerTextBox) inside a rounded frame with a search
    /// glyph. Typing raises SearchChanged after a short pause, or at once with ImmediateSearch.
    /// Setting Query from code raises nothing; the caller refreshes itself. Esc clears a non-empty
    /// box. Theme does not descend into it, so it styles its inner box itself.
    /// </summary>
    internal sealed class SearchBox : Control, IThemedControl
    {
        private readonly TextBox _box;
        /// <summary>
        /// Restarted on each keystroke, so with the 250 ms interval SearchChanged fires once, 250
        /// ms after the last key.
        /// </summary>
        private readonly Timer _debounce;
        private string _cue = "";
        /// <summary>
        /// Set only while code writes _box.Text, because TextChanged fires during that assignment
        /// and OnQueryTyped must ignore it.
        /// </summary>
        private bool _settingQuery;

        public event EventHandler SearchChanged;

        public SearchBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _box = new TextBox { BorderStyle = BorderStyle.None };
            _debounce = new Timer { Interval = 250 };
            // Stopping first makes the timer one-shot, so one pause raises one event.
            _debounce.Tick += delegate { _debounce.Stop(); RaiseSearchChanged(); };
            _box.TextChanged += delegate { OnQueryTyped(); };
            _box.KeyDown += OnBoxKeyDown;
            // The frame repaints on the inner box's focus changes so the accent border and glyph
            // follow it.
            _box.GotFocus += delegate { Invalidate(); };
            _box.LostFocus += delegate { Invalidate(); };
            Controls.Add(_box);
            Cursor = Cursors.IBeam;
            Size = new Size(Theme.S(240), Theme.S(34));
            // ApplyTheme also runs LayoutBox, which places the inner box for the starting size.
            ApplyTheme();
        }

        public TextBox InnerTextBox { get { return _box; } }

        /// <summary>Grey hint shown while the box is empty.</summary>
        public string Cue
        {
            get { return _cue; }
            set
            {
                string next = value ?? "";
                // An unchanged cue returns early and is not sent to the box again.
                if (string.Equals(_cue, next, StringComparison.Ordinal)) return;
                _cue = next;
                UiKit.SetCue(_box, _cue);
                AccessibleName = _cue;
            }
        }

        /// <summary>The trimmed search text.</summary>
        public string Query
        {
            // Leading and trailing spaces are dropped: "  foo " reads as "foo".
            get { return (_box.Text ?? "").Trim(); }
            set
            {
                // Drops a pause still pending from earlier typing, so setting the query from code
                // cannot be followed by a late SearchChanged.
                _debounce.Stop();
                _settingQuery = true;
                try { _box.Text = value ?? ""; }
                finally { _settingQuery = false; }
            }
        }

        /// <summary>Raise SearchChanged on every keystroke instead of after the pause (small lists).</summary>
        public bool ImmediateSearch { get; set; }

        private void OnQueryTyped()
        {
            // Stopping before restarting resets the pause on every keystroke.
            if (_settingQuery) return;
            _debounce.Stop();
            if (ImmediateSearch) RaiseSearchChanged();
            else _debounce.Start();
        }

        private void RaiseSearchChanged()
        {
            // The local copy means a handler removed between the null check and the call cannot
            // cause a null call.
            var handler = SearchChanged;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Esc on an empty box is left unhandled and passes on like any other key.
            if (e.KeyCode != Keys.Escape || _box.TextLength == 0) return;
            // Clearing is applied at once rather than after the pause.
            _settingQuery = true;
            try { _box.Clear(); }
            finally { _settingQuery = false; }
            // Cancels any pause pending from earlier typing, so the clear raises SearchChanged
            // once.
            _debounce.Stop();
            RaiseSearchChanged();
            e.Handled = true;
            // Suppressing the key press keeps the Escape character out of the inner box.
            e.SuppressKeyPress = true;
        }

        public void ApplyTheme()
        {
            BackColor = Theme.ControlBack;
            _box.BackColor = Theme.ControlBack;
            _box.ForeColor = Theme.Text;
            _box.Font = Theme.BodyFont;
            LayoutBox();
            Invalidate();
        }

        /// <summary>
        /// The glyph starts at S(11) and is S(16) wide, so it ends at S(27), leaving S(7) before
        /// the text.
        /// </summary>
        private int TextLeft { get { return Theme.S(34); } }

        private void LayoutBox()
        {
            int height = _box.PreferredHeight;
            // At scale 1 and 240 px wide, the box is 240 − 34 − 10 = 196 px wide. Math.Max keeps
            // the width at least 1 and the top at least 0 when the control is smaller than the
            // box.
            _box.SetBounds(TextLeft, Math.Max(0, (Height - height) / 2), Math.Max(1, Width - TextLeft - Theme.S(10)), height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutBox();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A click anywhere on the frame, the glyph included, puts the caret in the inner box.
            _box.Focus();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus given to the frame, for example by Tab, is passed on to the inner box.
            _box.Focus();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Only an opaque parent colour is used for the corners; otherwise Theme.Card is used.
            Color surface = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Card;
            g.Clear(surface);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool focused = _box.Focused;
            // The half-pixel inset keeps the rounded stroke inside the control's bounds.
            var frame = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = Theme.Sf(6);
            Theme.FillRound(g, Theme.ControlBack, frame, radius);
            Theme.DrawRound(g, focused ? Theme.Accent : Theme.StrongBorder, frame, radius, focused ? 1.5f : 1f);
            int icon = Theme.S(16);
            Glyphs.Draw(g, Glyph.Search, new RectangleF(Theme.S(11), (Height - icon) / 2f, icon, icon),
                focused ? Theme.Accent : Theme.Muted, Math.Max(1.4f, Theme.Sf(1.6f)));
        }

        protected override void Dispose(bool disposing)
        {
            // Only the timer is disposed here; the inner box is a child control and goes with the
            // base Dispose.
            if (disposing) _debounce.Dispose();
            base.Dispose(disposing);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// A row of mutually exclusive segments in one rounded track (list, status and view
    /// switches). The control sizes its own width to its segments. When MaxWidth is set and the
    /// full form does not fit, it switches to the compact form: a segment's short text, or its
    /// glyph alone, with the full text kept in the tooltip.
    /// </summary>
    internal sealed class SegmentedControl : Control, IThemedControl
    {
        private sealed class Segment
        {
            public string Text = "";
            public string ShortText;
            public Glyph Glyph;
            public string Tip = "";
            public int Count = -1;
            public Rectangle Bounds;
        }

        private readonly List<Segment> _segments = new List<Segment>();
        private readonly ToolTip _tip = UiKit.CreateToolTip();
        private int _selected;
        private int _hover = -1;
        /// <summary>-2 never comes back from HitTest, so the next mouse move always sets the tooltip.</summary>
        private int _tipIndex = -2;
        private bool _showCounts;
        private int _maxWidth;
        private bool _compact;

        public event EventHandler SelectedIndexChanged;

        public SegmentedControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.MetaFont;
            Cursor = Cursors.Hand;
            TabStop = true;
            Height = Theme.S(34);
            Disposed += (s, e) => _tip.Dispose();
        }

        public int Count { get { return _segments.Count; } }

        /// <summary>
        /// Adds a segment. <paramref name="shortText"/> is the caption of the compact form; without
        /// it the compact form shows the glyph alone (or the full text when there is no glyph).
        /// </summary>
        public void AddSegment(string text, Glyph glyph, string tooltip, string shortText = null)
        {
            _segments.Add(new Segment { Text = text ?? "", Glyph = glyph, Tip = tooltip ?? "", ShortText = shortText });
            Relayout();
        }

        /// <summary>Count shown after the caption while ShowCounts is on; below 0 shows none.</summary>
        public void SetCount(int index, int count)
        {
            if (index < 0 || index >= _segments.Count || _segments[index].Count == count) return;
            _segments[index].Count = count;
            if (_showCounts) Relayout();
        }

        public bool ShowCounts
        {
            get { return _showCounts; }
            set { if (_showCounts == value) return; _showCounts = value; Relayout(); }
        }

        /// <summary>Widest the control may grow; 0 means no limit.</summary>
        public int MaxWidth
        {
            get { return _maxWidth; }
            set { int next = Math.Max(0, value); if (_maxWidth == next) return; _maxWidth = next; Relayout(); }
        }

        /// <summary>
        /// -1 means no segment is selected. Every change, by click, key or code, raises
        /// SelectedIndexChanged; setting the current index again raises nothing.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                int next = Math.Max(-1, Math.Min(_segments.Count - 1, value));
                if (next == _selected) return;
                _selected = next;
                Invalidate();
                var handler = SelectedIndexChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Width of the whole control in the full form, or in the compact form when <paramref name="compact"/> is true.</summary>
        public int MeasureWidth(bool compact)
        {
            int width = Theme.S(3) * 2;
            for (int i = 0; i < _segments.Count; i++) width += MeasureSegment(i, compact);
            return width;
        }

        private int PadX { get { return Theme.S(12); } }
        private int IconSize { get { return Theme.S(16); } }
        private int Gap { get { return Theme.S(6); } }
        private Font CountFont { get { return Theme.Font(9f, FontStyle.Bold); } }

        private string Caption(Segment s, bool compact)
        {
            if (!compact) return s.Text;
            if (s.ShortText != null) return s.ShortText;
            return s.Glyph != Glyph.None ? "" : s.Text;
        }

        private string CountText(Segment s)
        {
            return _showCounts && s.Count >= 0 ? s.Count.ToString() : "";
        }

        private static int TextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            return TextRenderer.MeasureText(text, font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private int MeasureSegment(int index, bool compact)
        {
            Segment s = _segments[index];
            string caption = Caption(s, compact);
            string count = CountText(s);
            int content = 0;
            if (s.Glyph != Glyph.None) content += IconSize;
            if (caption.Length > 0) content += (content > 0 ? Gap : 0) + TextWidth(caption, Font);
            if (count.Length > 0) content += (content > 0 ? Gap : 0) + TextWidth(count, CountFont) + Theme.S(10);
            // A glyph-only segment is a square button: S(10) either side of the 16 px glyph.
            return caption.Length == 0 && count.Length == 0 ? IconSize + Theme.S(20) : content + PadX * 2;
        }

        private void Relayout()
        {
            int full = MeasureWidth(false);
            _compact = _maxWidth > 0 && full > _maxWidth;
            int[] widths = new int[_segments.Count];
            int total = 0;
            for (int i = 0; i < _segments.Count; i++) { widths[i] = MeasureSegment(i, _compact); total += widths[i]; }
            int inner = total;
            if (_maxWidth > 0 && total + Theme.S(6) > _maxWidth && total > 0)
            {
                // Even the compact form is too wide: every segment gives up the same share, and
                // captions end in an ellipsis.
                inner = Math.Max(_segments.Count, _maxWidth - Theme.S(6));
                for (int i = 0; i < widths.Length; i++) widths[i] = Math.Max(1, widths[i] * inner / total);
            }
            int x = Theme.S(3);
            for (int i = 0; i < _segments.Count; i++)
            {
                _segments[i].Bounds = new Rectangle(x, Theme.S(3), widths[i], Math.Max(1, Height - Theme.S(6)));
                x += widths[i];
            }
            int width = x + Theme.S(3);
            // Setting Width raises OnResize, which lays out again; the check stops the loop.
            if (Dock == DockStyle.None && Width != width) Width = width;
            _tipIndex = -2;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            for (int i = 0; i < _segments.Count; i++)
            {
                Rectangle b = _segments[i].Bounds;
                _segments[i].Bounds = new Rectangle(b.X, Theme.S(3), b.Width, Math.Max(1, Height - Theme.S(6)));
            }
        }

        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Relayout(); }

        public void ApplyTheme()
        {
            Font = Theme.MetaFont;
            Relayout();
        }

        private int HitTest(Point p)
        {
            for (int i = 0; i < _segments.Count; i++)
                if (_segments[i].Bounds.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h != _hover) { _hover = h; Invalidate(); }
            if (h != _tipIndex)
            {
                _tipIndex = h;
                string tip = "";
                if (h >= 0)
                {
                    Segment s = _segments[h];
                    // In the compact form the hidden full caption leads the tooltip.
                    bool captionHidden = _compact && Caption(s, true) != s.Text && s.Text.Length > 0;
                    tip = captionHidden && !s.Tip.StartsWith(s.Text, StringComparison.Ordinal)
                        ? s.Text + (s.Tip.Length > 0 ? "\r\n" + s.Tip : "") : s.Tip;
                }
                _tip.SetToolTip(this, tip);
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The MouseDown event is raised first, so its handlers still see the old index.
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            int h = HitTest(e.Location);
            if (h >= 0) SelectedIndex = h;
            Focus();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left && _selected > 0) { SelectedIndex = _selected - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Right && _selected < _segments.Count - 1) { SelectedIndex = _selected + 1; e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Claimed so the arrows move the selection instead of the focus.
            return keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color surface = Parent != null ? Parent.BackColor : Theme.Card;
            if (surface.A < 255) surface = Theme.Card;
            g.Clear(surface);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var track = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = Theme.Sf(7);
            Theme.FillRound(g, Theme.IsDark ? Theme.ControlBack : Theme.SurfaceAlt, track, radius);
            Theme.DrawRound(g, Theme.Border, track, radius, 1f);
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding
                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;

            for (int i = 0; i < _segments.Count; i++)
            {
                Segment s = _segments[i];
                Rectangle b = s.Bounds;
                bool selected = i == _selected;
                bool hover = i == _hover;
                var cell = new RectangleF(b.X + 0.5f, b.Y + 0.5f, b.Width - 1f, b.Height - 1f);
                if (selected)
                {
                    Theme.FillRound(g, Theme.IsDark ? Theme.SurfaceElevated : Theme.Card, cell, radius - Theme.Sf(2));
                    Theme.DrawRound(g, Focused && ShowFocusCues ? Theme.Accent : Theme.SelectionBorder, cell, radius - Theme.Sf(2),
                        Focused && ShowFocusCues ? 1.5f : 1f);
                }
                else if (hover)
                {
                    Theme.FillRound(g, Theme.Hover, cell, radius - Theme.Sf(2));
                }
                else if (i > 0 && i - 1 != _selected)
                {
                    // A short divider between two unselected segments.
                    using (var divider = new Pen(Theme.Border))
                        g.DrawLine(divider, b.X, b.Y + Theme.S(7), b.X, b.Bottom - Theme.S(7));
                }

                string caption = Caption(s, _compact);
                string count = CountText(s);
                Color fore = selected ? Theme.Text : Theme.Muted;
                int captionWidth = TextWidth(caption, Font);
                int countWidth = count.Length > 0 ? TextWidth(count, CountFont) + Theme.S(10) : 0;
                int iconWidth = s.Glyph != Glyph.None ? IconSize : 0;
                int content = iconWidth
                    + (captionWidth > 0 ? (iconWidth > 0 ? Gap : 0) + captionWidth : 0)
                    + (countWidth > 0 ? Gap + countWidth : 0);
                int room = Math.Max(0, b.Width - Theme.S(12));
                if (content > room && captionWidth > 0)
                {
                    // Only the caption gives way; the glyph and the count keep their size.
                    int cut = Math.Min(captionWidth, content - room);
                    captionWidth -= cut;
                    content -= cut;
                }
                int x = b.X + Math.Max(Theme.S(6), (b.Width - content) / 2);
                if (iconWidth > 0)
                {
                    Glyphs.Draw(g, s.Glyph, new RectangleF(x, b.Y + (b.Height - IconSize) / 2f, IconSize, IconSize),
                        selected ? Theme.Accent : Theme.Muted, Math.Max(1.4f, Theme.Sf(1.6f)));
                    x += iconWidth + (captionWidth > 0 ? Gap : 0);
                }
                if (captionWidth > 0)
                {
                    TextRenderer.DrawText(g, caption, Font, new Rectangle(x, b.Y, captionWidth, b.Height), fore, flags);
                    x += captionWidth;
                }
                if (countWidth > 0)
                {
                    x += Gap;
                    var pill = new RectangleF(x, b.Y + (b.Height - Theme.S(18)) / 2f, countWidth, Theme.S(18));
                    Theme.FillRound(g, selected ? Theme.Blend(Theme.Card, Theme.Accent, Theme.IsDark ? 28 : 14) : Theme.Blend(surface, Theme.Muted, 16),
                        pill, pill.Height / 2f);
                    TextRenderer.DrawText(g, count, CountFont, Rectangle.Round(pill), selected ? Theme.Text : Theme.Muted,
                        flags | TextFormatFlags.HorizontalCenter);
                }
            }
        }
    }
}

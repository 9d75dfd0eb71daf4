/*
 * Draws a status card that ignores the mouse: a left accent bar, three dots whose shading follows
 * Phase, then a bold title with up to two wrapped detail lines and a progress line below it as
 * space allows. Each text setter stores null as an empty string and repaints the whole card only
 * when the value changes. Phase repaints just the dot area, so a timer can step it without
 * redrawing the text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// Cover card shown while the helper works on an access/copy/repair pass: a title, a detail text,
    /// a progress line and a three-dot activity mark driven by Phase.
    internal sealed class HelperBusyPanel : Control
    {
        /// <summary>
        /// Hit-test message and the reply that makes Windows pass the hit to the window underneath,
        /// as used in WndProc.
        /// </summary>
        private const int WM_NCHITTEST = 0x84;
        private const int HTTRANSPARENT = -1;

        private string _title = "";
        private string _detail = "";
        private string _progress = "";
        private float _phase = -1;            // 0..1 sweeps the mark; negative shows the dots at rest

        public HelperBusyPanel()
        {
            // Double buffering with all painting in WM_PAINT keeps frequent Phase repaints from
            // flickering, and ResizeRedraw is needed because the layout below depends on Width and
            // Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        public string Title   { get { return _title; } set { var v = value ?? ""; if (_title != v) { _title = v; Invalidate(); } } }
        public string Detail  { get { return _detail; } set { var v = value ?? ""; if (_detail != v) { _detail = v; Invalidate(); } } }
        public string Progress { get { return _progress; } set { var v = value ?? ""; if (_progress != v) { _progress = v; Invalidate(); } } }
        /// <summary>
        /// Changes under 0.02 are dropped, so 0.50 to 0.51 does nothing while 0.50 to 0.53
        /// repaints. Only MarkBounds is invalidated because no text depends on Phase.
        /// </summary>
        public float Phase    { get { return _phase; } set { if (Math.Abs(_phase - value) < 0.02f) return; _phase = value; Invalidate(MarkBounds); } }

        private Rectangle MarkBounds { get { return new Rectangle(Theme.S(14), Theme.S(14), Theme.S(28), Theme.S(12)); } }

        protected override void WndProc(ref Message m)
        {
            // Transparent to the mouse: clicks and hovers go to whatever lies underneath.
            if (m.Msg == WM_NCHITTEST) { m.Result = (IntPtr)HTTRANSPARENT; return; }
            // Every other message goes through the normal handling.
            base.WndProc(ref m);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var border = new Pen(Theme.Blend(Theme.Border, Theme.Accent, 55))) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (var accent = new SolidBrush(Theme.Accent)) g.FillRectangle(accent, 0, 0, Theme.S(3), Height);
            Rectangle mark = MarkBounds;
            int dotSize = Theme.S(6);
            for (int i = 0; i < 3; i++)
            {
                // The phase is spread over positions 0 to 3, and each dot dims by 0.6 per unit of
                // distance down to a floor of 0.25. At phase 0.5 the position is 1.5, so the dots
                // get 0.25, 0.7 and 0.7; at phase 0 they get 1.0, 0.4 and 0.25.
                float level = _phase < 0 ? 0.5f : (float)Math.Max(0.25, 1 - Math.Abs(_phase * 3 % 3 - i) * 0.6);
                using (var dot = new SolidBrush(Theme.Blend(Theme.Card, Theme.Accent, (int)(level * 100)))) g.FillEllipse(dot, mark.Left + i * (dotSize + Theme.S(3)), mark.Top + (mark.Height - dotSize) / 2, dotSize, dotSize);
            }
            // The text column starts after the dots, and its width is floored at 10 so a very
            // narrow card never gets a negative rectangle.
            int textLeft = mark.Right + Theme.S(10), textWidth = Math.Max(10, Width - textLeft - Theme.S(14));
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine;
            int y = Theme.S(10);
            // Line heights are measured from one sample glyph in each font, so the layout follows
            // the font in use.
            int titleHeight = TextRenderer.MeasureText("가", Theme.BodyBoldFont).Height;
            TextRenderer.DrawText(g, _title, Theme.BodyBoldFont, new Rectangle(textLeft, y, textWidth, titleHeight), Theme.Text, flags);
            y += titleHeight + Theme.S(4);
            int lineHeight = TextRenderer.MeasureText("가", Theme.MetaFont).Height;
            // The space left after reserving one progress line and a bottom margin is divided by
            // the line height and clamped to 1–2 lines. For example, 40 pixels at a line height of
            // 15 gives 2 lines, and 10 pixels gives 0, which is raised to 1.
            int detailLines = Math.Max(1, Math.Min(2, (Height - y - lineHeight - Theme.S(8)) / Math.Max(1, lineHeight)));
            if (_detail.Length > 0 && detailLines > 0)
            {
                // WordBreak lets the detail wrap across the allotted lines, and EndEllipsis trims
                // whatever still does not fit.
                TextRenderer.DrawText(g, _detail, Theme.MetaFont, new Rectangle(textLeft, y, textWidth, lineHeight * detailLines), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
                y += lineHeight * detailLines + Theme.S(2);
            }
            // The progress line is drawn only if it fits above the bottom margin; otherwise it is
            // left out rather than clipped.
            if (_progress.Length > 0 && y + lineHeight <= Height - Theme.S(4)) TextRenderer.DrawText(g, _progress, Theme.MetaFont, new Rectangle(textLeft, y, textWidth, lineHeight), Theme.Muted, flags);
        }
    }
}

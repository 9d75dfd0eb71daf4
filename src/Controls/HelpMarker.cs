using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Small round "?" badge beside a caption. Pointing at it shows the help text through the
    /// caller's tooltip; it fills with the accent while hovered.
    /// </summary>
    internal sealed class HelpMarker : Control, IThemedControl
    {
        private bool _hover;

        public HelpMarker(ToolTip toolTip, string helpText)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Color.Transparent;
            Cursor = Cursors.Help;
            Size = Theme.S(16, 16);
            AccessibleName = "도움말";
            AccessibleDescription = helpText ?? "";
            if (toolTip != null) toolTip.SetToolTip(this, helpText ?? "");
        }

        public void ApplyTheme() { Invalidate(); }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color surface = Theme.Card;
            for (Control c = Parent; c != null; c = c.Parent)
                if (c.BackColor.A == 255) { surface = c.BackColor; break; }
            g.Clear(surface);
            // The circle is the largest square that fits, centred.
            float d = Math.Min(Width, Height) - 1.5f;
            if (d <= 2f) return;
            var circle = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var fill = new SolidBrush(_hover ? Theme.HelpMarkerHoverFill : Theme.HelpMarkerFill))
                g.FillEllipse(fill, circle);
            using (var ring = new Pen(_hover ? Theme.HelpMarkerHoverRing : Theme.HelpMarkerRing, Math.Max(1f, Theme.Sf(1.2f))))
                g.DrawEllipse(ring, circle);
            // The mark is about 62% of the circle high; Theme.Font takes points, so pixels are
            // turned back into points at the current scale.
            float points = Math.Max(6f, d * 0.62f * 72f / 96f / Theme.UiScale);
            TextRenderer.DrawText(g, "?", Theme.Font((float)Math.Round(points * 2) / 2f, FontStyle.Bold), Rectangle.Round(circle),
                _hover ? Theme.HelpMarkerHoverGlyph : Theme.HelpMarkerGlyph,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
        }
    }
}

using System;
using System.Drawing;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Card panel: a Card (or SurfaceAlt) background with a 1 px border on the chosen sides and an
    /// optional accent strip down the left edge. Children keep clear of the border through the
    /// Padding the caller gives.
    /// </summary>
    internal class Surface : Panel, IThemedControl
    {
        private AnchorStyles _borderSides = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        private float _borderEmphasis;
        private bool _useAltBackground;
        /// <summary>A Color field, so Theme.RecolorFields carries it over a theme switch.</summary>
        private Color _accentStrip = Color.Empty;

        public Surface()
        {
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            BackColor = Theme.Card;
        }

        /// <summary>Edges that get a border line; None draws no border.</summary>
        public AnchorStyles BorderSides
        {
            get { return _borderSides; }
            set { if (_borderSides == value) return; _borderSides = value; Invalidate(); }
        }

        /// <summary>0 to 1: how far the border leans toward the accent colour (used for a pulse).</summary>
        public float BorderEmphasis
        {
            get { return _borderEmphasis; }
            set
            {
                float next = Math.Max(0f, Math.Min(1f, value));
                if (Math.Abs(next - _borderEmphasis) < 0.001f) return;
                _borderEmphasis = next;
                Invalidate();
            }
        }

        /// <summary>SurfaceAlt instead of Card, for footers and side bands.</summary>
        public bool UseAltBackground
        {
            get { return _useAltBackground; }
            set
            {
                if (_useAltBackground == value) return;
                _useAltBackground = value;
                BackColor = value ? Theme.SurfaceAlt : Theme.Card;
            }
        }

        /// <summary>Colour of a strip along the left edge; Color.Empty shows none.</summary>
        public Color AccentStrip
        {
            get { return _accentStrip; }
            set { _accentStrip = value; Invalidate(); }
        }

        public void ApplyTheme()
        {
            BackColor = _useAltBackground ? Theme.SurfaceAlt : Theme.Card;
            if (AutoScroll) Theme.ApplyNativeTheme(this);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int right = Width - 1, bottom = Height - 1;
            if (!_accentStrip.IsEmpty && _accentStrip.A > 0)
            {
                using (var strip = new SolidBrush(_accentStrip))
                    g.FillRectangle(strip, 0, 0, Theme.S(4), Height);
            }
            if (_borderSides == AnchorStyles.None) return;
            Color line = _borderEmphasis > 0f
                ? Theme.Blend(Theme.Border, Theme.Accent, (int)Math.Round(_borderEmphasis * 100))
                : Theme.Border;
            // An emphasised border grows to 2 px so the pulse reads at a glance.
            int width = _borderEmphasis > 0.5f ? 2 : 1;
            using (var pen = new Pen(line))
            {
                for (int i = 0; i < width; i++)
                {
                    if ((_borderSides & AnchorStyles.Top) != 0) g.DrawLine(pen, 0, i, right, i);
                    if ((_borderSides & AnchorStyles.Bottom) != 0) g.DrawLine(pen, 0, bottom - i, right, bottom - i);
                    if ((_borderSides & AnchorStyles.Left) != 0) g.DrawLine(pen, i, 0, i, bottom);
                    if ((_borderSides & AnchorStyles.Right) != 0) g.DrawLine(pen, right - i, 0, right - i, bottom);
                }
            }
        }
    }
}

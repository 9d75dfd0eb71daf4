using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Thin rounded progress bar in theme colours. Value runs from 0 to 100. With
    /// ProgressBarStyle.Marquee a segment sweeps across the rail instead; the sweep timer runs
    /// only while the bar is in that style and visible.
    /// </summary>
    internal sealed class ModernProgressBar : Control
    {
        private readonly Timer _sweep = new Timer { Interval = 40 };
        private ProgressBarStyle _style = ProgressBarStyle.Continuous;
        private int _value;
        private int _phase;
        /// <summary>A Color field, so Theme.RecolorFields carries it over a theme switch.</summary>
        private Color _barColor;

        public ModernProgressBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            _barColor = Theme.Accent;
            Height = Theme.S(8);
            // Phase runs from 0 to 199 in steps of 3, one sweep in about 2.7 s.
            _sweep.Tick += delegate { _phase = (_phase + 3) % 200; Invalidate(); };
        }

        public Color BarColor
        {
            get { return _barColor; }
            set { if (_barColor == value) return; _barColor = value; Invalidate(); }
        }

        public ProgressBarStyle Style
        {
            get { return _style; }
            set
            {
                if (_style == value) return;
                _style = value;
                UpdateSweep();
                Invalidate();
            }
        }

        /// <summary>Percent from 0 to 100; values outside are held at the ends.</summary>
        public int Value
        {
            get { return _value; }
            set
            {
                int next = Math.Max(0, Math.Min(100, value));
                if (next == _value) return;
                _value = next;
                Invalidate();
            }
        }

        private void UpdateSweep()
        {
            bool run = _style == ProgressBarStyle.Marquee && Visible && !IsDisposed;
            if (run && !_sweep.Enabled) { _phase = 0; _sweep.Start(); }
            else if (!run && _sweep.Enabled) _sweep.Stop();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            UpdateSweep();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color surface = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Background;
            g.Clear(surface);
            if (Width <= 1 || Height <= 1) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var rail = new RectangleF(0, 0, Width - 1, Height - 1);
            float radius = Math.Max(1f, Height / 2f);
            Theme.FillRound(g, Theme.Blend(surface, Theme.Border, 90), rail, radius);
            if (_style == ProgressBarStyle.Marquee)
            {
                float segment = Math.Max(Height * 4f, rail.Width / 4f);
                // Phase 0 puts the segment fully left of the rail and 200 just past its right
                // end; the part outside the rail is clipped.
                float start = (rail.Width + segment) * (_phase / 200f) - segment;
                float left = Math.Max(0f, start), right = Math.Min(rail.Width, start + segment);
                if (right - left > 1f) Theme.FillRound(g, _barColor, new RectangleF(left, 0, right - left, rail.Height), radius);
                return;
            }
            // At least one bar height wide, so a small value still shows a round dot.
            float fill = rail.Width * _value / 100f;
            if (fill > 0f) Theme.FillRound(g, _barColor, new RectangleF(0, 0, Math.Max(fill, Math.Min(rail.Width, Height)), rail.Height), radius);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _sweep.Dispose();
            base.Dispose(disposing);
        }
    }
}

/*
 * Draws small line icons with GDI+ in a single color into any rectangle. Every shape is defined in
 * fractions of the largest square centered in that rectangle, so one definition scales to any
 * size. The four-argument overload only derives a stroke width from the rectangle. The
 * five-argument overload turns on antialiasing, builds a round-capped pen and a solid brush, and
 * maps unit coordinates to pixels through two closures. It then picks the shape for the requested
 * glyph, calling helpers for rounded boxes, filled triangles and a gear outline, and puts the
 * caller's smoothing mode back when drawing finishes normally.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Holds no state; each call sets up its own pen, brush and smoothing mode, so calls can be
    /// made in any order on any Graphics.
    /// </summary>
    internal static class Glyphs
    {
        /// <summary>
        /// The stroke grows with the rectangle's width, not its shorter side, and never drops below
        /// 1.4 px. For example, a width of 22 gives 22 / 11 = 2 px, while a width of 11 gives 1,
        /// which is raised to 1.4.
        /// </summary>
        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color)
        {
            Draw(g, glyph, r, color, Math.Max(1.4f, r.Width / 11f));
        }

        public static void Draw(Graphics g, Glyph glyph, RectangleF r, Color color, float stroke)
        {
            // Returns before touching the Graphics, so nothing is drawn and the smoothing mode
            // stays as it was. This covers Glyph.None and rectangles one pixel or less in either
            // direction.
            if (glyph == Glyph.None || r.Width <= 1 || r.Height <= 1) return;
            // Saved so the smoothing mode can be restored at the end; antialiasing is only needed
            // for this icon.
            SmoothingMode prev = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // s is the shorter side. x and y move the drawing square to the middle of the longer
            // side. For r = (0, 0, 40, 20), s = 20, x = 10 and y = 0, so the icon fills the middle
            // 20×20.
            float s = Math.Min(r.Width, r.Height);
            float x = r.Left + (r.Width - s) / 2f;
            float y = r.Top + (r.Height - s) / 2f;
            // Both objects are disposed when the switch finishes. The pen draws outlines, and the
            // brush fills dots, arrowheads and solid shapes in the same color.
            using (Pen pen = new Pen(color, stroke))
            using (SolidBrush brush = new SolidBrush(color))
            {
                // Round caps and joins soften polyline corners and line ends. The caps extend each
                // line half a stroke past its end points, which is why most coordinates stay
                // between 0.1 and 0.9.
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // fx and fy turn a 0..1 position inside the square into pixels. With s = 20 and x
                // = 10, fx(0.5) = 20. Widths and heights below are lengths, so they use s *
                // fraction directly, without the x/y offset.
                Func<float, float> fx = v => x + v * s;
                Func<float, float> fy = v => y + v * s;
                // There is no default branch: a glyph value not listed here draws nothing, but the
                // smoothing mode is still restored.
                switch (glyph)
                {
                    // Four 0.32-wide rounded squares. The first starts at 0.12 and ends at 0.44,
                    // so both the gap and the outer margins are 0.12.
                    case Glyph.Library:
                        RoundBox(g, pen, fx(0.12f), fy(0.12f), s * .32f, s * .32f, s * .07f);
                        RoundBox(g, pen, fx(0.56f), fy(0.12f), s * .32f, s * .32f, s * .07f);
                        RoundBox(g, pen, fx(0.12f), fy(0.56f), s * .32f, s * .32f, s * .07f);
                        RoundBox(g, pen, fx(0.56f), fy(0.56f), s * .32f, s * .32f, s * .07f);
                        break;
                    case Glyph.Add:
                        RoundBox(g, pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f, s * .16f);
                        g.DrawLine(pen, fx(0.5f), fy(0.32f), fx(0.5f), fy(0.68f));
                        g.DrawLine(pen, fx(0.32f), fy(0.5f), fx(0.68f), fy(0.5f));
                        break;
                    case Glyph.Schedule:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        g.DrawLine(pen, fx(0.5f), fy(0.28f), fx(0.5f), fy(0.52f));
                        g.DrawLine(pen, fx(0.5f), fy(0.52f), fx(0.66f), fy(0.62f));
                        break;
                    case Glyph.Help:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        // The arc angles are in degrees, measured clockwise from the positive
                        // x-axis because y grows downward. The arc starts at 180 (the left side)
                        // and sweeps 250 degrees to form the curved top above the short stem.
                        g.DrawArc(pen, fx(0.37f), fy(0.28f), s * .26f, s * .24f, 180, 250);
                        g.DrawLine(pen, fx(0.5f), fy(0.52f), fx(0.5f), fy(0.58f));
                        // Dot sizes come from the stroke, not from s, so they stay in proportion
                        // to the line weight. This one has a radius of 0.8 stroke and is centered
                        // on (0.5, 0.72).
                        g.FillEllipse(brush, fx(0.5f) - stroke * .8f, fy(0.72f) - stroke * .8f, stroke * 1.6f, stroke * 1.6f);
                        break;
                    case Glyph.Settings:
                        Gear(g, pen, fx(0.5f), fy(0.5f), s);
                        break;
                    case Glyph.Search:
                        g.DrawEllipse(pen, fx(0.14f), fy(0.14f), s * .52f, s * .52f);
                        g.DrawLine(pen, fx(0.58f), fy(0.58f), fx(0.86f), fy(0.86f));
                        break;
                    case Glyph.List:
                        // Three rows at y = 0.24, 0.50 and 0.76. Each row has a bullet at x = 0.12
                        // and a line from 0.3 to 0.88.
                        for (int i = 0; i < 3; i++)
                        {
                            float cy = fy(0.24f + i * 0.26f);
                            g.FillEllipse(brush, fx(0.12f) - stroke * .7f, cy - stroke * .7f, stroke * 1.4f, stroke * 1.4f);
                            g.DrawLine(pen, fx(0.3f), cy, fx(0.88f), cy);
                        }
                        break;
                    case Glyph.Grid:
                        RoundBox(g, pen, fx(0.14f), fy(0.14f), s * .3f, s * .3f, s * .05f);
                        RoundBox(g, pen, fx(0.56f), fy(0.14f), s * .3f, s * .3f, s * .05f);
                        RoundBox(g, pen, fx(0.14f), fy(0.56f), s * .3f, s * .3f, s * .05f);
                        RoundBox(g, pen, fx(0.56f), fy(0.56f), s * .3f, s * .3f, s * .05f);
                        break;
                    case Glyph.Refresh:
                        // Sweeping 290 degrees from -60 ends at 230, leaving a 70-degree gap at
                        // the upper right. The filled triangle sits near the arc's start point at
                        // about (0.67, 0.21).
                        g.DrawArc(pen, fx(0.16f), fy(0.16f), s * .68f, s * .68f, -60, 290);
                        Arrowhead(g, brush, fx(0.78f), fy(0.2f), fx(0.84f), fy(0.44f), fx(0.6f), fy(0.36f));
                        break;
                    case Glyph.Download:
                        g.DrawLine(pen, fx(0.5f), fy(0.12f), fx(0.5f), fy(0.62f));
                        // The chevron's tip at 0.64 sits just below the shaft end at 0.62, so the
                        // round caps merge into one point.
                        g.DrawLines(pen, new[] { new PointF(fx(0.3f), fy(0.44f)), new PointF(fx(0.5f), fy(0.64f)), new PointF(fx(0.7f), fy(0.44f)) });
                        g.DrawLines(pen, new[] { new PointF(fx(0.14f), fy(0.68f)), new PointF(fx(0.14f), fy(0.86f)), new PointF(fx(0.86f), fy(0.86f)), new PointF(fx(0.86f), fy(0.68f)) });
                        break;
                    case Glyph.Force:
                        // DrawLines does not close a shape, so the first point is repeated at the
                        // end to close the bolt outline.
                        g.DrawLines(pen, new[] { new PointF(fx(0.56f), fy(0.1f)), new PointF(fx(0.28f), fy(0.54f)), new PointF(fx(0.5f), fy(0.54f)), new PointF(fx(0.42f), fy(0.9f)), new PointF(fx(0.74f), fy(0.42f)), new PointF(fx(0.52f), fy(0.42f)), new PointF(fx(0.56f), fy(0.1f)) });
                        break;
                    case Glyph.MoreVertical:
                        // Each dot has a radius equal to the stroke, with centers at 0.22, 0.50
                        // and 0.78. The horizontal variant below uses the same spacing along x.
                        for (int i = 0; i < 3; i++)
                            g.FillEllipse(brush, fx(0.5f) - stroke, fy(0.22f + i * 0.28f) - stroke, stroke * 2f, stroke * 2f);
                        break;
                    case Glyph.MoreHorizontal:
                        for (int i = 0; i < 3; i++)
                            g.FillEllipse(brush, fx(0.22f + i * 0.28f) - stroke, fy(0.5f) - stroke, stroke * 2f, stroke * 2f);
                        break;
                    case Glyph.Folder:
                        // The last point repeats the first to close the folder, because DrawLines
                        // leaves outlines open.
                        g.DrawLines(pen, new[] { new PointF(fx(0.1f), fy(0.8f)), new PointF(fx(0.1f), fy(0.22f)), new PointF(fx(0.38f), fy(0.22f)), new PointF(fx(0.46f), fy(0.32f)), new PointF(fx(0.9f), fy(0.32f)), new PointF(fx(0.9f), fy(0.8f)), new PointF(fx(0.1f), fy(0.8f)) });
                        break;
                    case Glyph.External:
                        g.DrawLines(pen, new[] { new PointF(fx(0.44f), fy(0.16f)), new PointF(fx(0.16f), fy(0.16f)), new PointF(fx(0.16f), fy(0.84f)), new PointF(fx(0.84f), fy(0.84f)), new PointF(fx(0.84f), fy(0.56f)) });
                        g.DrawLine(pen, fx(0.5f), fy(0.5f), fx(0.86f), fy(0.14f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.6f), fy(0.14f)), new PointF(fx(0.86f), fy(0.14f)), new PointF(fx(0.86f), fy(0.4f)) });
                        break;
                    case Glyph.Check:
                        g.DrawLines(pen, new[] { new PointF(fx(0.18f), fy(0.52f)), new PointF(fx(0.4f), fy(0.74f)), new PointF(fx(0.84f), fy(0.28f)) });
                        break;
                    case Glyph.Close:
                        g.DrawLine(pen, fx(0.24f), fy(0.24f), fx(0.76f), fy(0.76f));
                        g.DrawLine(pen, fx(0.76f), fy(0.24f), fx(0.24f), fy(0.76f));
                        break;
                    case Glyph.Minus:
                        g.DrawLine(pen, fx(0.24f), fy(0.5f), fx(0.76f), fy(0.5f));
                        break;
                    case Glyph.Warning:
                        // Unlike DrawLines, DrawPolygon closes the outline itself, so the triangle
                        // needs only its three corners.
                        g.DrawPolygon(pen, new[] { new PointF(fx(0.5f), fy(0.12f)), new PointF(fx(0.9f), fy(0.84f)), new PointF(fx(0.1f), fy(0.84f)) });
                        g.DrawLine(pen, fx(0.5f), fy(0.38f), fx(0.5f), fy(0.58f));
                        g.FillEllipse(brush, fx(0.5f) - stroke * .8f, fy(0.7f) - stroke * .8f, stroke * 1.6f, stroke * 1.6f);
                        break;
                    case Glyph.Error:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        g.DrawLine(pen, fx(0.36f), fy(0.36f), fx(0.64f), fy(0.64f));
                        g.DrawLine(pen, fx(0.64f), fy(0.36f), fx(0.36f), fy(0.64f));
                        break;
                    case Glyph.Info:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        g.DrawLine(pen, fx(0.5f), fy(0.46f), fx(0.5f), fy(0.7f));
                        g.FillEllipse(brush, fx(0.5f) - stroke * .8f, fy(0.32f) - stroke * .8f, stroke * 1.6f, stroke * 1.6f);
                        break;
                    case Glyph.ChevronDown:
                        g.DrawLines(pen, new[] { new PointF(fx(0.26f), fy(0.38f)), new PointF(fx(0.5f), fy(0.62f)), new PointF(fx(0.74f), fy(0.38f)) });
                        break;
                    case Glyph.ChevronRight:
                        g.DrawLines(pen, new[] { new PointF(fx(0.38f), fy(0.26f)), new PointF(fx(0.62f), fy(0.5f)), new PointF(fx(0.38f), fy(0.74f)) });
                        break;
                    case Glyph.ChevronLeft:
                        g.DrawLines(pen, new[] { new PointF(fx(0.62f), fy(0.26f)), new PointF(fx(0.38f), fy(0.5f)), new PointF(fx(0.62f), fy(0.74f)) });
                        break;
                    case Glyph.Filter:
                        g.DrawPolygon(pen, new[] { new PointF(fx(0.12f), fy(0.18f)), new PointF(fx(0.88f), fy(0.18f)), new PointF(fx(0.58f), fy(0.54f)), new PointF(fx(0.58f), fy(0.84f)), new PointF(fx(0.42f), fy(0.76f)), new PointF(fx(0.42f), fy(0.54f)) });
                        break;
                    case Glyph.Palette:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        // These paint dots scale with s rather than the stroke, so they keep their
                        // size relative to the circle at any line weight.
                        g.FillEllipse(brush, fx(0.3f), fy(0.3f), s * .12f, s * .12f);
                        g.FillEllipse(brush, fx(0.52f), fy(0.24f), s * .12f, s * .12f);
                        g.FillEllipse(brush, fx(0.62f), fy(0.46f), s * .12f, s * .12f);
                        g.FillEllipse(brush, fx(0.3f), fy(0.54f), s * .14f, s * .14f);
                        break;
                    case Glyph.Edit:
                        g.DrawPolygon(pen, new[] { new PointF(fx(0.62f), fy(0.16f)), new PointF(fx(0.84f), fy(0.38f)), new PointF(fx(0.36f), fy(0.86f)), new PointF(fx(0.14f), fy(0.86f)), new PointF(fx(0.14f), fy(0.64f)) });
                        g.DrawLine(pen, fx(0.52f), fy(0.26f), fx(0.74f), fy(0.48f));
                        break;
                    case Glyph.Trash:
                        g.DrawLine(pen, fx(0.14f), fy(0.26f), fx(0.86f), fy(0.26f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.38f), fy(0.26f)), new PointF(fx(0.4f), fy(0.14f)), new PointF(fx(0.6f), fy(0.14f)), new PointF(fx(0.62f), fy(0.26f)) });
                        g.DrawLines(pen, new[] { new PointF(fx(0.22f), fy(0.26f)), new PointF(fx(0.28f), fy(0.88f)), new PointF(fx(0.72f), fy(0.88f)), new PointF(fx(0.78f), fy(0.26f)) });
                        break;
                    case Glyph.Sort:
                        g.DrawLine(pen, fx(0.32f), fy(0.16f), fx(0.32f), fy(0.84f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.16f), fy(0.32f)), new PointF(fx(0.32f), fy(0.16f)), new PointF(fx(0.48f), fy(0.32f)) });
                        g.DrawLine(pen, fx(0.68f), fy(0.16f), fx(0.68f), fy(0.84f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.52f), fy(0.68f)), new PointF(fx(0.68f), fy(0.84f)), new PointF(fx(0.84f), fy(0.68f)) });
                        break;
                    case Glyph.DragHandle:
                        // Six dots in two columns (x = 0.38 and 0.62) and three rows (y = 0.24,
                        // 0.50 and 0.76), each with a radius of 0.75 stroke.
                        for (int row = 0; row < 3; row++)
                            for (int col = 0; col < 2; col++)
                                g.FillEllipse(brush, fx(0.38f + col * 0.24f) - stroke * .75f, fy(0.24f + row * 0.26f) - stroke * .75f, stroke * 1.5f, stroke * 1.5f);
                        break;
                    case Glyph.PanelRight:
                        RoundBox(g, pen, fx(0.1f), fy(0.16f), s * .8f, s * .68f, s * .08f);
                        g.DrawLine(pen, fx(0.62f), fy(0.16f), fx(0.62f), fy(0.84f));
                        break;
                    case Glyph.App:
                        RoundBox(g, pen, fx(0.12f), fy(0.16f), s * .76f, s * .68f, s * .1f);
                        g.DrawLine(pen, fx(0.12f), fy(0.36f), fx(0.88f), fy(0.36f));
                        g.FillEllipse(brush, fx(0.2f), fy(0.23f), s * .07f, s * .07f);
                        g.FillEllipse(brush, fx(0.3f), fy(0.23f), s * .07f, s * .07f);
                        break;
                    case Glyph.Backup:
                        RoundBox(g, pen, fx(0.12f), fy(0.18f), s * .76f, s * .2f, s * .04f);
                        g.DrawLines(pen, new[] { new PointF(fx(0.18f), fy(0.38f)), new PointF(fx(0.18f), fy(0.84f)), new PointF(fx(0.82f), fy(0.84f)), new PointF(fx(0.82f), fy(0.38f)) });
                        g.DrawLine(pen, fx(0.4f), fy(0.54f), fx(0.6f), fy(0.54f));
                        break;
                    case Glyph.Restore:
                        // This is the Refresh arc turned around: it starts at 200 degrees and
                        // sweeps 290 to end at 130. The arrowhead sits near the start, on the left
                        // at about (0.18, 0.38).
                        g.DrawArc(pen, fx(0.16f), fy(0.16f), s * .68f, s * .68f, 200, 290);
                        Arrowhead(g, brush, fx(0.1f), fy(0.36f), fx(0.34f), fy(0.4f), fx(0.16f), fy(0.58f));
                        break;
                    case Glyph.ArrowUp:
                        g.DrawLine(pen, fx(0.5f), fy(0.84f), fx(0.5f), fy(0.18f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.26f), fy(0.4f)), new PointF(fx(0.5f), fy(0.16f)), new PointF(fx(0.74f), fy(0.4f)) });
                        break;
                    case Glyph.ArrowDown:
                        g.DrawLine(pen, fx(0.5f), fy(0.16f), fx(0.5f), fy(0.82f));
                        g.DrawLines(pen, new[] { new PointF(fx(0.26f), fy(0.6f)), new PointF(fx(0.5f), fy(0.84f)), new PointF(fx(0.74f), fy(0.6f)) });
                        break;
                    case Glyph.Dot:
                        g.FillEllipse(brush, fx(0.3f), fy(0.3f), s * .4f, s * .4f);
                        break;
                    case Glyph.Stop:
                        g.DrawEllipse(pen, fx(0.12f), fy(0.12f), s * .76f, s * .76f);
                        g.FillRectangle(brush, fx(0.37f), fy(0.37f), s * .26f, s * .26f);
                        break;
                    case Glyph.Engine:
                        g.DrawEllipse(pen, fx(0.22f), fy(0.22f), s * .56f, s * .56f);
                        g.FillEllipse(brush, fx(0.4f), fy(0.4f), s * .2f, s * .2f);
                        break;
                    case Glyph.Tag:
                        g.DrawPolygon(pen, new[] { new PointF(fx(0.14f), fy(0.14f)), new PointF(fx(0.52f), fy(0.14f)), new PointF(fx(0.88f), fy(0.5f)), new PointF(fx(0.5f), fy(0.88f)), new PointF(fx(0.14f), fy(0.52f)) });
                        g.FillEllipse(brush, fx(0.3f), fy(0.3f), s * .1f, s * .1f);
                        break;
                    case Glyph.Portable:
                        // A rounded body below a square outline; the two small filled rectangles
                        // are placed inside the square.
                        RoundBox(g, pen, fx(0.27f), fy(0.4f), s * .46f, s * .5f, s * .08f);
                        g.DrawRectangle(pen, fx(0.36f), fy(0.12f), s * .28f, s * .28f);
                        g.FillRectangle(brush, fx(0.42f), fy(0.2f), s * .05f, s * .07f);
                        g.FillRectangle(brush, fx(0.53f), fy(0.2f), s * .05f, s * .07f);
                        break;
                }
            }
            // This runs only on normal completion: if a drawing call throws, the saved mode is not
            // restored.
            g.SmoothingMode = prev;
        }

        /// <summary>
        /// Theme.RoundRect supplies the rounded-rectangle path. The path is disposed right after it
        /// is stroked, so each call allocates and frees its own path.
        /// </summary>
        private static void RoundBox(Graphics g, Pen pen, float x, float y, float w, float h, float radius)
        {
            using (GraphicsPath path = Theme.RoundRect(new RectangleF(x, y, w, h), radius))
                g.DrawPath(pen, path);
        }

        /// <summary>
        /// Filled with the brush and given no outline, so the triangle's corners stay sharp even
        /// though the pen uses round joins.
        /// </summary>
        private static void Arrowhead(Graphics g, Brush brush, float x1, float y1, float x2, float y2, float x3, float y3)
        {
            g.FillPolygon(brush, new[] { new PointF(x1, y1), new PointF(x2, y2), new PointF(x3, y3) });
        }

        /// <summary>
        /// Builds one closed outline with 8 teeth and 4 points per tooth, 32 points in total. For
        /// tooth i, centered at i × 45 degrees, two outer points sit 0.20 rad either side of that
        /// angle at radius 0.40 s. Two inner points follow at radius 0.29 s, one 0.42 rad past
        /// tooth i and one 0.42 rad before tooth i + 1. Angle 0 points right, and angles increase
        /// clockwise on screen.
        /// </summary>
        private static void Gear(Graphics g, Pen pen, float cx, float cy, float s)
        {
            float outer = s * .40f, inner = s * .29f;
            PointF[] points = new PointF[32];
            for (int i = 0; i < 8; i++)
            {
                double a1 = i * 2 * Math.PI / 8 - .20, a2 = i * 2 * Math.PI / 8 + .20;
                double a3 = i * 2 * Math.PI / 8 + .42, a4 = (i + 1) * 2 * Math.PI / 8 - .42;
                // Point order is outer, outer, inner, inner for each tooth, so DrawPolygon goes up
                // one tooth, across its top, down, and along the base to the next tooth.
                points[i * 4] = new PointF(cx + (float)Math.Cos(a1) * outer, cy + (float)Math.Sin(a1) * outer);
                points[i * 4 + 1] = new PointF(cx + (float)Math.Cos(a2) * outer, cy + (float)Math.Sin(a2) * outer);
                points[i * 4 + 2] = new PointF(cx + (float)Math.Cos(a3) * inner, cy + (float)Math.Sin(a3) * inner);
                points[i * 4 + 3] = new PointF(cx + (float)Math.Cos(a4) * inner, cy + (float)Math.Sin(a4) * inner);
            }
            g.DrawPolygon(pen, points);
            // The hub is a separate circle of radius 0.12 s centered on (cx, cy), drawn with the
            // same pen as the teeth.
            g.DrawEllipse(pen, cx - s * .12f, cy - s * .12f, s * .24f, s * .24f);
        }
    }
}

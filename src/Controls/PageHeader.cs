/*
 * Builds a top-docked page header with a title and a muted subtitle on the left, and a right-hand
 * tools panel that can hold one pill-shaped status badge. Layout runs through LayoutParts, which
 * is triggered by resize, layout events, subtitle changes and ShowBadge. Each pass refits the
 * badge, sizes the tools panel from ToolsWidth, and then clips the subtitle so it stops short of
 * the tools. HeaderBadge sizes itself from its measured text and paints a rounded fill and border
 * in theme colours. Both classes reapply theme colours and fonts through ApplyTheme.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>Shared page header with a status badge placeholder on the right (rounded, readable).</summary>
    internal sealed class PageHeader : Panel, IThemedControl
    {
        private readonly ThemedLabel _title;
        private readonly ThemedLabel _subtitle;
        private readonly Panel _tools;
        private HeaderBadge _badge;

        public PageHeader(string title, string subtitle)
        {
            Dock = DockStyle.Top;
            Height = Theme.S(92);
            BackColor = Theme.Background;

            _title = new ThemedLabel { Text = title, Role = "title", AutoSize = true };
            _subtitle = new ThemedLabel { Text = subtitle ?? "", Role = "muted", AutoSize = true };
            _tools = new Panel { BackColor = Theme.Background };
            Controls.Add(_title);
            Controls.Add(_subtitle);
            Controls.Add(_tools);
            _title.ApplyTheme();
            _subtitle.ApplyTheme();

            Resize += delegate { LayoutParts(); };
            Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Theme.Border))
                {
                    // Draws a hairline along the bottom row. LayoutParts leaves that row free by
                    // giving the tools panel Height - 1.
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            };
        }

        /// <summary>Reserved area on the right (badges, actions).</summary>
        public Panel Tools
        {
            get { return _tools; }
        }

        /// <summary>
        /// Width reserved on the right. Zero leaves the subtitle unclipped. While a badge exists,
        /// LayoutParts replaces any caller-set value with the badge width.
        /// </summary>
        public int ToolsWidth { get; set; }

        /// <summary>Single rounded state badge (the page's only status indicator).</summary>
        public void ShowBadge(string text)
        {
            // The badge is created on the first call and reused afterwards, so the header never
            // holds more than one.
            if (_badge == null)
            {
                _badge = new HeaderBadge();
                _tools.Controls.Add(_badge);
            }
            _badge.Text = text ?? "";
            _badge.FitToText();
            ToolsWidth = _badge.Width;
            LayoutParts();
        }

        internal Control Badge
        {
            get { return _badge; }
        }

        public string Subtitle
        {
            get { return _subtitle.Text; }
            set
            {
                _subtitle.Text = value ?? "";
                LayoutParts();
            }
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Background;
            _tools.BackColor = Theme.Background;
            _title.ApplyTheme();
            _subtitle.ApplyTheme();
            Invalidate();
        }

        private void LayoutParts()
        {
            // Layout can be requested before the constructor has created all three children, so
            // this guard skips those early calls.
            if (_title == null || _subtitle == null || _tools == null)
            {
                return;
            }
            // Uniform page inset.
            int left = Theme.S(24);
            _title.Location = new Point(left, Theme.S(10));
            // The title is AutoSize, so its Bottom follows its text height and the subtitle always
            // sits just below it.
            _subtitle.Location = new Point(left + Theme.S(2), _title.Bottom + Theme.S(2));

            if (_badge != null)
            {
                _badge.FitToText();
                ToolsWidth = _badge.Width;
            }
            int toolsW = Math.Max(0, ToolsWidth);
            // Right-aligns the panel with the same inset as the left side. If Theme.S(24) gives 24
            // and the badge is 120 wide, an 800-wide header places the panel at x = 656.
            _tools.SetBounds(Width - left - toolsW, 0, toolsW, Height - 1);
            if (_badge != null)
            {
                // Centres the badge vertically above the border row. The clamp keeps a badge
                // taller than the header pinned to the top.
                _badge.Location = new Point(0, Math.Max(0, (Height - 1 - _badge.Height) / 2));
            }
            // int.MaxValue means there is no limit. Continuing the example, and if Theme.S(16)
            // gives 16, the subtitle must end by x = 640.
            FitSubtitle(toolsW > 0 ? _tools.Left - Theme.S(16) : int.MaxValue);
        }

        /// <summary>Shorten the subtitle with "…" when badges take the right side or the window is narrow. Never wraps.</summary>
        private void FitSubtitle(int right)
        {
            // With no limit, AutoSize is restored so a subtitle shortened earlier shows its full
            // text again.
            if (right == int.MaxValue)
            {
                if (!_subtitle.AutoSize)
                {
                    _subtitle.AutoSize = true;
                }
                return;
            }
            Size want = _subtitle.GetPreferredSize(Size.Empty);
            // Available width runs from the subtitle's left edge to the limit, for example 640 -
            // 26 = 614. It is floored at zero when the tools reach past the subtitle.
            int maxW = Math.Max(0, right - _subtitle.Left);
            if (want.Width <= maxW)
            {
                if (!_subtitle.AutoSize)
                {
                    _subtitle.AutoSize = true;
                }
                return;
            }
            // Turning AutoSize off keeps the fixed width, and AutoEllipsis adds the "…".
            // SubtitleShortened reads this same flag.
            _subtitle.AutoSize = false;
            _subtitle.AutoEllipsis = true;
            _subtitle.SetBounds(_subtitle.Left, _subtitle.Top, maxW, want.Height);
        }

        internal bool SubtitleShortened
        {
            get { return !_subtitle.AutoSize; }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutParts();
        }
    }

    /// <summary>Status badge: a small pill with centred text in a surface tint and a hairline border.</summary>
    internal sealed class HeaderBadge : Control, IThemedControl
    {
        public HeaderBadge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            BackColor = Theme.Background;
            Font = Theme.MetaFont;
        }

        public void FitToText()
        {
            // Empty text is measured as a space, so an empty badge keeps the height of a line of
            // text.
            Size ts = TextRenderer.MeasureText(string.IsNullOrEmpty(Text) ? " " : Text, Theme.MetaFont, Size.Empty,
                                               TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            // Adds S(22) of horizontal padding. Height is the larger of S(26) and text height plus
            // S(10). With identity scaling, a 60×15 text gives 82×26.
            Size next = new Size(ts.Width + Theme.S(22), Math.Max(Theme.S(26), ts.Height + Theme.S(10)));
            // Skips the assignment when the size is unchanged. This avoids a resize, and the
            // layout it would set off, on every LayoutParts pass.
            if (Size != next)
            {
                Size = next;
            }
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Background;
            Font = Theme.MetaFont;
            FitToText();
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Only repaints. The size is refit by ShowBadge and by LayoutParts.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Background);
            // The half-pixel inset puts the 1-pixel antialiased border on pixel centres inside the
            // bounds.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A radius of half the height makes the ends semicircular. The fill blends Background
            // toward Text by 6 on dark themes and 4 otherwise.
            Theme.FillRound(g, Theme.Blend(Theme.Background, Theme.Text, Theme.IsDark ? 6 : 4), rect, rect.Height / 2f);
            Theme.DrawRound(g, Theme.Border, rect, rect.Height / 2f, 1f);
            g.SmoothingMode = SmoothingMode.None;
            // NoPrefix draws "&" literally instead of treating it as a mnemonic marker.
            TextRenderer.DrawText(g, Text, Theme.MetaFont, ClientRectangle, Theme.Muted,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                                  | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}

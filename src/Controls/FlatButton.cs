using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// The one button of the app: a self-painted rounded button in one of the ButtonVariant looks,
    /// with an optional glyph left of the text and an optional drop arrow on the right. It stays a
    /// real Button, so it works as AcceptButton/CancelButton and closes a dialog with its
    /// DialogResult. The width is fitted to the caption once when it is made; after a caption
    /// change the caller fits it again (FitWidth) or lays it out itself.
    /// </summary>
    internal sealed class FlatButton : Button, IThemedControl
    {
        private readonly ButtonVariant _variant;
        private Glyph _glyph;
        private bool _checked;
        private bool _dropArrow;
        private float _emphasis;
        private bool _highlighted;
        private bool _iconOnly;
        private int _minTextWidth;
        private bool _hover;
        private bool _pressed;
        /// <summary>
        /// Bold twin of Font for highlighted buttons, made again whenever Font changes.
        /// </summary>
        private Font _boldFont;
        private Font _boldSource;

        public FlatButton() : this("", ButtonVariant.Secondary, Glyph.None)
        {
        }

        public FlatButton(string text, ButtonVariant variant, Glyph glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _variant = variant;
            _glyph = glyph;
            UseVisualStyleBackColor = false;
            FlatStyle = FlatStyle.Flat;
            Font = Theme.BodyFont;
            Cursor = Cursors.Hand;
            Text = text ?? "";
            Height = Theme.S(36);
            FitWidth();
        }

        /// <summary>Toggle state of filter and mode buttons; drawn like a selected item.</summary>
        public bool Checked
        {
            get { return _checked; }
            set { if (_checked == value) return; _checked = value; Invalidate(); }
        }

        /// <summary>Draws a chevron on the right: the button opens a menu.</summary>
        public bool DropArrow
        {
            get { return _dropArrow; }
            set { if (_dropArrow == value) return; _dropArrow = value; Invalidate(); }
        }

        /// <summary>
        /// 0 to 1: how far the border and fill lean toward the accent. Animated by callers to make
        /// a button breathe; values outside the range are held at its ends.
        /// </summary>
        public float Emphasis
        {
            get { return _emphasis; }
            set
            {
                float next = Math.Max(0f, Math.Min(1f, value));
                if (Math.Abs(next - _emphasis) < 0.001f) return;
                _emphasis = next;
                Invalidate();
            }
        }

        /// <summary>Marks a button whose setting is in use: accent border and tint, bold text.</summary>
        public bool Highlighted
        {
            get { return _highlighted; }
            set { if (_highlighted == value) return; _highlighted = value; Invalidate(); }
        }

        public Glyph Icon
        {
            get { return _glyph; }
            set { if (_glyph == value) return; _glyph = value; Invalidate(); }
        }

        /// <summary>Shows the glyph alone (the caption moves to the tooltip). Without a glyph the text stays.</summary>
        public bool IconOnly
        {
            get { return _iconOnly; }
            set { if (_iconOnly == value) return; _iconOnly = value; Invalidate(); }
        }

        /// <summary>The text area is never measured narrower than this, so short captions keep a steady width.</summary>
        public int MinTextWidth
        {
            get { return _minTextWidth; }
            set { _minTextWidth = Math.Max(0, value); }
        }

        private int PadX { get { return Theme.S(_variant == ButtonVariant.Toolbar ? 10 : 14); } }
        private int IconSize { get { return Theme.S(16); } }
        private int Gap { get { return Theme.S(7); } }
        private int ArrowSize { get { return Theme.S(10); } }

        private bool ShowsText(string text, bool iconOnly)
        {
            // Icon-only needs a glyph to show; a button without one keeps its caption.
            return !string.IsNullOrEmpty(text) && !(iconOnly && _glyph != Glyph.None);
        }

        private Font TextFont
        {
            get
            {
                if (!_highlighted) return Font;
                if (_boldFont == null || !ReferenceEquals(_boldSource, Font))
                {
                    if (_boldFont != null) _boldFont.Dispose();
                    _boldFont = new Font(Font, FontStyle.Bold);
                    _boldSource = Font;
                }
                return _boldFont;
            }
        }

        /// <summary>
        /// The width this button needs to show <paramref name="text"/> in full or icon-only form.
        /// Example at scale 1, Secondary with a glyph and 60 px of text: 14 + 16 + 7 + 60 + 14 = 111.
        /// </summary>
        public int MeasureWidth(string text, bool iconOnly = false)
        {
            bool showText = ShowsText(text, iconOnly);
            bool showIcon = _glyph != Glyph.None;
            int arrow = _dropArrow ? Theme.S(4) + ArrowSize : 0;
            if (!showText)
            {
                // Square around the glyph: S(10) each side of a 16 px icon gives 36, the button
                // height.
                return Theme.S(10) * 2 + (showIcon ? IconSize : 0) + arrow;
            }
            int textWidth = TextRenderer.MeasureText(text, TextFont, Size.Empty,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            textWidth = Math.Max(textWidth, _minTextWidth);
            return PadX * 2 + textWidth + (showIcon ? IconSize + Gap : 0) + (_dropArrow ? Gap + ArrowSize : 0);
        }

        public void FitWidth()
        {
            int width = MeasureWidth(Text, _iconOnly);
            if (Width != width) Width = width;
        }

        public void ApplyTheme()
        {
            // Same rule as Theme.StyleControl: a pixel font chosen by the caller is kept.
            if (Font == null || Font.Unit != GraphicsUnit.Pixel) Font = Theme.BodyFont;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>First non-transparent background up the parent chain; the rounded corners show it.</summary>
        private Color SurfaceColor()
        {
            for (Control c = Parent; c != null; c = c.Parent)
                if (c.BackColor.A == 255) return c.BackColor;
            return Theme.Background;
        }

        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            // Everything is painted in OnPaint.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color surface = SurfaceColor();
            g.Clear(surface);
            if (Width <= 2 || Height <= 2) return;

            Color fill, border, fore, icon;
            bool enabled = Enabled;
            switch (_variant)
            {
                case ButtonVariant.Primary:
                    fill = _pressed ? Theme.Blend(Theme.Accent, Color.Black, 12) : _hover ? Theme.AccentHover : Theme.Accent;
                    border = fill;
                    fore = Theme.AccentText;
                    break;
                case ButtonVariant.Danger:
                    fill = Theme.Blend(surface, Theme.Danger, _pressed ? 30 : _hover ? 20 : 10);
                    border = Theme.Blend(surface, Theme.Danger, Theme.IsDark ? 60 : 50);
                    fore = Theme.IsDark ? Theme.Blend(Theme.Danger, Color.White, 20) : Theme.Danger;
                    break;
                case ButtonVariant.Ghost:
                    fill = _pressed ? Theme.Selection : _hover ? Theme.Hover : surface;
                    border = _hover || _pressed ? Theme.Border : surface;
                    fore = Theme.Text;
                    break;
                case ButtonVariant.Toolbar:
                    fill = _pressed ? Theme.Selection : _hover ? Theme.Hover : surface;
                    border = _hover || _pressed ? Theme.StrongBorder : Theme.Border;
                    fore = Theme.Text;
                    break;
                default:
                    fill = _pressed ? Theme.Blend(Theme.ButtonHover, Theme.Accent, 20) : _hover ? Theme.ButtonHover : Theme.ButtonBack;
                    border = Theme.StrongBorder;
                    fore = Theme.Text;
                    break;
            }
            icon = _variant == ButtonVariant.Primary ? fore : _variant == ButtonVariant.Danger ? fore : Theme.Muted;
            if (_hover && _variant != ButtonVariant.Primary && _variant != ButtonVariant.Danger) icon = Theme.Text;

            if (_variant != ButtonVariant.Primary)
            {
                if (_checked)
                {
                    fill = _hover ? Theme.Blend(Theme.Selection, Theme.Accent, 8) : Theme.Selection;
                    border = Theme.SelectionBorder;
                    icon = Theme.Accent;
                }
                else if (_highlighted)
                {
                    fill = Theme.Blend(fill, Theme.Accent, Theme.IsDark ? 18 : 10);
                    border = Theme.SelectionBorder;
                    icon = Theme.Accent;
                }
                if (_emphasis > 0f)
                {
                    fill = Theme.Blend(fill, Theme.Accent, (int)Math.Round(_emphasis * (Theme.IsDark ? 22 : 14)));
                    border = Theme.Blend(border, Theme.Accent, (int)Math.Round(_emphasis * 100));
                }
            }
            if (!enabled)
            {
                fill = _variant == ButtonVariant.Ghost || _variant == ButtonVariant.Toolbar ? surface : Theme.DisabledBack;
                border = _variant == ButtonVariant.Ghost ? surface : Theme.Border;
                fore = Theme.DisabledText;
                icon = Theme.DisabledText;
            }

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the 1 px outline on pixel centres inside the control.
            var frame = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = Theme.Sf(6);
            Theme.FillRound(g, fill, frame, radius);
            bool focusRing = Focused && ShowFocusCues && enabled;
            if (focusRing)
                Theme.DrawRound(g, _variant == ButtonVariant.Primary ? Theme.Blend(Theme.Accent, Theme.AccentText, 55) : Theme.Accent,
                    new RectangleF(1f, 1f, Width - 2f, Height - 2f), radius, 1.5f);
            else if (border != fill)
                Theme.DrawRound(g, border, frame, radius, _emphasis > 0.5f ? 1.5f : 1f);

            // Content: glyph, gap, caption, gap, arrow; centred as one block and cut with an
            // ellipsis when the button is narrower than it needs.
            string text = Text ?? "";
            bool showText = ShowsText(text, _iconOnly);
            bool showIcon = _glyph != Glyph.None;
            Font font = TextFont;
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding
                | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis;
            int textWidth = showText ? TextRenderer.MeasureText(g, text, font, Size.Empty, flags).Width : 0;
            int arrowWidth = _dropArrow ? (showText ? Gap : Theme.S(4)) + ArrowSize : 0;
            int iconWidth = showIcon ? IconSize + (showText ? Gap : 0) : 0;
            int pad = showText ? PadX : Theme.S(8);
            int room = Math.Max(0, Width - pad * 2 - iconWidth - arrowWidth);
            if (textWidth > room) textWidth = room;
            int x = (Width - (iconWidth + textWidth + arrowWidth)) / 2;
            if (showIcon)
            {
                Glyphs.Draw(g, _glyph, new RectangleF(x, (Height - IconSize) / 2f, IconSize, IconSize), icon, Math.Max(1.4f, Theme.Sf(1.6f)));
                x += iconWidth;
            }
            if (showText)
            {
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, text, font, new Rectangle(x, 0, textWidth, Height), fore, flags);
                x += textWidth;
            }
            if (_dropArrow)
            {
                x += arrowWidth - ArrowSize;
                Glyphs.Draw(g, Glyph.ChevronDown, new RectangleF(x, (Height - ArrowSize) / 2f, ArrowSize, ArrowSize),
                    enabled ? (_variant == ButtonVariant.Primary ? fore : Theme.Muted) : Theme.DisabledText, Math.Max(1.3f, Theme.Sf(1.5f)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _boldFont != null)
            {
                _boldFont.Dispose();
                _boldFont = null;
            }
            base.Dispose(disposing);
        }
    }
}

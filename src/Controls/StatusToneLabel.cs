/*
 * Draws a status message either as plain text or, with a non-neutral tone, inside a tinted rounded
 * pill with an icon. The tone comes from the Tone property; ToneOf classifies a finished string
 * for callers that have no tone of their own. The static color helpers derive the pill fill, its
 * border and an icon color that keeps 3:1 contrast against the fill. OnPaint paints over the
 * background with the parent's color, measures the text to at most two lines, sizes the pill to
 * that text and centers everything vertically.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Status text on a tinted rounded pill. The tone is declared by the caller
    /// that makes the text, since it already knows whether it reported success,
    /// a warning or an error. An unclassified message renders exactly like a
    /// plain label.
    /// </summary>
    internal sealed class StatusToneLabel : Label
    {
        private StatusTone _tone;

        public StatusToneLabel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Fixed size, because OnPaint fits the pill and text inside the given bounds instead
            // of growing the control.
            AutoSize = false;
            UseMnemonic = false;
            BackColor = Color.Transparent;
        }

        public StatusTone Tone
        {
            get { return _tone; }
            set
            {
                // Repaints only when the tone actually changes.
                if (_tone == value) return;
                _tone = value;
                Invalidate();
            }
        }

        /// <summary>
        /// Fallback for the few texts composed outside this control. Kept calm on
        /// purpose: a sentence describing what is about to happen is not evidence
        /// of a good outcome, and coloring those would mislabel them.
        /// </summary>
        internal static StatusTone ToneOf(string text)
        {
            // Checks run in order and the first match wins: text ending in an ellipsis or reading
            // as still in progress stays neutral even if it names a failure, and error words
            // outrank the success prefixes.
            string value = (text ?? "").Trim();
            if (value.Length == 0) return StatusTone.Neutral;
            if (value.EndsWith("...", StringComparison.Ordinal) || value.Contains("하는 중"))
                return StatusTone.Neutral;
            if (value.Contains("실패") || value.Contains("오류")) return StatusTone.Error;
            if (value.StartsWith("파일 찾기 테스트 완료", StringComparison.Ordinal))
            {
                if (value.Contains("(읽지 못함)")) return StatusTone.Warning;
                // A file-search result is a warning when it reports an unreadable file or a
                // selected count other than exactly 1; a result with no count stays a success.
                var count = Regex.Match(value, @"선택 파일 ([0-9]+)개");
                if (count.Success && count.Groups[1].Value != "1") return StatusTone.Warning;
                return StatusTone.Success;
            }
            if (value.StartsWith("선택한 파일로 설정했습니다", StringComparison.Ordinal)
                || value.StartsWith("링크 선택 규칙을 만들었습니다", StringComparison.Ordinal)
                || value.StartsWith("패키지 내부 파일을 골랐습니다", StringComparison.Ordinal)
                || value.StartsWith("Website 설정 도우미 결과를 적용했습니다", StringComparison.Ordinal)
                || value.StartsWith("GitHub 출처로 바꿨습니다", StringComparison.Ordinal)
                || value.StartsWith("시험 통과", StringComparison.Ordinal))
                return StatusTone.Success;
            if (value.Contains("취소") || value.StartsWith("다운로드 링크 후보", StringComparison.Ordinal)
                || value.Contains("고르지 않았습니다") || value.Contains("고르세요")
                || value.Contains("확인하세요"))
                return StatusTone.Warning;
            return StatusTone.Neutral;
        }

        internal static Color ToneColor(StatusTone tone)
        {
            switch (tone)
            {
                case StatusTone.Success: return Theme.Success;
                case StatusTone.Warning: return Theme.Warning;
                case StatusTone.Error: return Theme.Danger;
                default: return Theme.Muted;
            }
        }

        /// <summary>
        /// How strongly the tone shows through the pill. Kept weak on purpose: the
        /// pill must read as a quiet results note, not as an alert.
        /// </summary>
        internal static Color ToneBackColor(StatusTone tone, Color surface)
        {
            // Dark themes use the larger blend weight of 18, light themes 12.
            return Theme.Blend(surface, ToneColor(tone), Theme.IsDark ? 18 : 12);
        }

        /// <summary>
        /// A tone color that does not disappear against its own wash: step toward
        /// the text color until the icon reaches a 3:1 contrast with the background.
        /// </summary>
        internal static Color IconColor(StatusTone tone, Color back)
        {
            Color source = ToneColor(tone);
            // Tries up to 17 candidates, from pure tone color to an 80-weight blend toward text
            // color in steps of 5; if none reaches 3:1, plain text color is used.
            for (int step = 0; step <= 80; step += 5)
            {
                Color candidate = step == 0 ? source : Theme.Blend(source, Theme.Text, step);
                if (Contrast(candidate, back) >= 3.0) return candidate;
            }
            return Theme.Text;
        }

        /// <summary>
        /// The WCAG contrast ratio: 1 for equal luminance, 21 for black on white, and the argument
        /// order does not matter.
        /// </summary>
        internal static double Contrast(Color a, Color b)
        {
            double la = Luminance(a), lb = Luminance(b);
            return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
        }

        private static double Luminance(Color c)
        {
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        /// <summary>
        /// sRGB channel linearization, the step before the weighted relative-luminance sum.
        /// </summary>
        private static double Channel(int value)
        {
            double scaled = value / 255.0;
            return scaled <= 0.03928 ? scaled / 12.92 : Math.Pow((scaled + 0.055) / 1.055, 2.4);
        }

        internal static Glyph ToneGlyph(StatusTone tone)
        {
            switch (tone)
            {
                case StatusTone.Success: return Glyph.Check;
                case StatusTone.Warning: return Glyph.Warning;
                case StatusTone.Error: return Glyph.Error;
                default: return Glyph.None;
            }
        }

        /// <summary>
        /// Neutral text keeps ForeColor so it looks like a plain label; toned text uses the theme
        /// text color because the pill and icon already carry the tone.
        /// </summary>
        internal Color TextColor { get { return _tone == StatusTone.Neutral ? ForeColor : Theme.Text; } }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The control paints itself, so a new text must trigger an explicit repaint.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // Clearing to the parent's color, or SurfaceAlt when there is none, makes the
            // transparent background match what surrounds the control.
            Color surface = Parent == null ? Theme.SurfaceAlt : Parent.BackColor;
            graphics.Clear(surface);
            string text = Text ?? "";
            // Empty text or a zero size leaves only the cleared background.
            if (text.Length == 0 || Width <= 0 || Height <= 0) return;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;

            bool toned = _tone != StatusTone.Neutral;
            int padX = toned ? Theme.S(10) : 0;
            int iconSize = toned ? Theme.S(16) : 0;
            int gap = toned ? Theme.S(8) : 0;
            int textLeft = padX + iconSize + gap;
            int textWidth = Math.Max(1, Width - textLeft - padX);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            // Line height comes from a fixed sample string, not from the message, so it is the
            // same for every text.
            int line = TextRenderer.MeasureText(graphics, "가 Ag", Font, Size.Empty,
                TextFormatFlags.NoPadding).Height;
            // At most two lines; measuring beyond them only inflates the pill.
            int maxHeight = Math.Min(line * 2, Math.Max(line, Height - Theme.S(8)));
            Size measured = TextRenderer.MeasureText(graphics, text, Font,
                new Size(textWidth, int.MaxValue), flags);
            int textHeight = Math.Min(measured.Height, maxHeight);

            if (toned)
            {
                int height = Math.Min(Height - 2, textHeight + Theme.S(12));
                // Width follows the measured text, so a short message gets a short pill rather
                // than one as wide as the control.
                int width = Math.Min(Width - 1, textLeft + Math.Min(textWidth, measured.Width) + padX);
                // The half-pixel offset puts the one-pixel border on pixel centers so it is not
                // blurred across two rows.
                var frame = new RectangleF(0.5f, (Height - height) / 2f, width - 1.0f, height - 1.0f);
                float radius = Theme.Sf(5);
                Color back = ToneBackColor(_tone, surface);
                Theme.FillRound(graphics, back, frame, radius);
                Theme.DrawRound(graphics, Theme.Blend(surface, ToneColor(_tone), Theme.IsDark ? 45 : 35),
                    frame, radius, 1f);
                Glyphs.Draw(graphics, ToneGlyph(_tone), new RectangleF(padX, (Height - iconSize) / 2f,
                    iconSize, iconSize), IconColor(_tone, back), Math.Max(1.5f, Theme.Sf(1.8f)));
            }

            // For neutral text textLeft is 0, so the text spans the whole control like a plain
            // label.
            var textRect = new Rectangle(textLeft, (Height - textHeight) / 2, textWidth, textHeight);
            TextRenderer.DrawText(graphics, text, Font, textRect, TextColor, flags);
        }
    }
}

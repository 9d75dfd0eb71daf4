/*
 * Paints four equal rounded boxes, one per step, each showing a state badge, the title with its
 * state word, and one line of step text. A click inside a box raises StepClicked with that box's
 * index. States and texts are held in parallel arrays indexed 0 to 3; SetStep is their only writer
 * and refreshes the accessible description and repaints only on a real change. Mouse movement maps
 * the pointer to a box to switch the hand cursor and tooltip, and the tooltip is disposed with the
 * control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// The four-step strip across the top of the helper: page address, file to fetch, version check,
    /// test and apply. Each step shows its state and a line of text, so a failure points at the step
    /// to fix and retry. Owner-drawn with GDI+, no animation.
    internal sealed class HelperStepStrip : Control
    {
        /// A click on a step, carrying the step's index.
        public event EventHandler<int> StepClicked;

        internal enum StepState { Waiting, Current, Done, Attention, Skipped }

        /// <summary>
        /// These three arrays are parallel, and the box loops below use the literal 4, so each must
        /// stay at four entries. Step 0 starts as Current and the rest as Waiting.
        /// </summary>
        private readonly string[] _titles = {"① 페이지 주소", "② 받을 파일", "③ 버전 확인", "④ 시험 · 적용"};
        private readonly string[] _texts = {"", "", "", ""};
        private readonly StepState[] _states = {StepState.Current, StepState.Waiting, StepState.Waiting, StepState.Waiting};
        private readonly ToolTip _tip = new ToolTip();
        /// <summary>
        /// Holds the box whose text the tooltip last got, or -1 for none, so OnMouseMove can skip
        /// SetToolTip while the pointer stays in the same box.
        /// </summary>
        private int _tipIndex = -1;

        public HelperStepStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            // A fixed height is set here because Box derives each step's height from Height.
            Height = Theme.S(58);
            Font = Theme.MetaFont;
            // Accessibility tools see the strip as a progress bar whose description is the
            // DescribeAll text set by SetStep.
            AccessibleRole = AccessibleRole.ProgressBar;
            AccessibleName = "도우미 단계";
            UiKit.TrackToolTip(_tip);
        }

        /// Set one step's state + line of text, and refresh the accessible description.
        public void SetStep(int index, StepState state, string text)
        {
            // An out-of-range index is ignored without error.
            if (index < 0 || index >= _texts.Length) return;
            // Null text is compared as an empty string, so repeating the same state with null
            // after "" causes no repaint.
            if (_states[index] == state && _texts[index] == (text ?? "")) return;
            _states[index] = state;
            _texts[index] = text ?? "";
            AccessibleDescription = DescribeAll();
            Invalidate();
        }

        /// The step's current text, so a caller can tell "nothing written yet" from a real value.
        public string StepText(int index) { return (index >= 0 && index < _texts.Length ? _texts[index] : ""); }
        /// <summary>
        /// Like StepText, an out-of-range index yields a neutral value, here Waiting, instead of
        /// throwing.
        /// </summary>
        public StepState State(int index) { return (index >= 0 && index < _states.Length ? _states[index] : StepState.Waiting); }

        /// <summary>
        /// Builds "title: state word · text" for each step and joins them with " | ". A step with
        /// empty text drops the " · " separator.
        /// </summary>
        internal string DescribeAll()
        {
            var parts = new List<string>();
            for (int i = 0; i < _titles.Length; i++)
                parts.Add(_titles[i] + ": " + StateWord(_states[i]) + (_texts[i].Length > 0 ? " · " : "") + _texts[i]);
            return string.Join(" | ", parts.ToArray());
        }

        /// <summary>
        /// The default branch covers Waiting and any value not listed above.
        /// </summary>
        internal static string StateWord(StepState state)
        {
            switch (state)
            {
                case StepState.Done: return "완료";
                case StepState.Current: return "진행";
                case StepState.Attention: return "확인 필요";
                case StepState.Skipped: return "건너뜀";
                default: return "대기";
            }
        }

        /// Where step `i` is drawn: four equal columns across the strip.
        private Rectangle Box(int i)
        {
            // If pad is 16 and gap 8, a Width of 600 gives w = (600 − 32 − 24) / 4 = 136, so box 1
            // starts at x = 16 + 144 = 160.
            int pad = Theme.S(16), gap = Theme.S(8);
            // The width is floored at 1 so a strip narrower than its padding still yields valid
            // rectangles.
            int w = Math.Max(1, (Width - pad * 2 - gap * 3) / 4);
            return new Rectangle(pad + i * (w + gap), Theme.S(6), w, Height - Theme.S(12));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = -1;
            // The boxes do not overlap, so at most one matches; a pointer in the padding or gaps
            // leaves the index at -1.
            for (int i = 0; i < 4; i++) if (Box(i).Contains(e.Location)) index = i;
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
            if (index == _tipIndex) return;
            _tipIndex = index;
            // An empty string clears the tooltip outside the boxes. The text is built when the
            // pointer enters a box, so it reflects that step's state and text at that moment.
            _tip.SetToolTip(this, index < 0 ? "" : _titles[index] + " · " + StateWord(_states[index]) + (_texts[index].Length > 0 ? "\r\n" + _texts[index] : ""));
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // The handler is copied to a local before the null check, and clicks in the gaps raise
            // nothing.
            for (int i = 0; i < 4; i++) if (Box(i).Contains(e.Location)) { var handler = StepClicked; if (handler != null) handler(this, i); return; }
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip is owned by this control and released only on an explicit dispose.
            if (disposing) _tip.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // The parent's colour is used so the strip blends with its container, falling back to
            // Theme.Background when the strip has no parent.
            Color backdrop = (Parent != null ? Parent.BackColor : Theme.Background);
            g.Clear(backdrop);
            for (int i = 0; i < 4; i++)
            {
                Rectangle rect = Box(i);
                StepState state = _states[i];
                // Done maps to Success, Current to Accent, Attention to Warning, and Waiting and
                // Skipped to Muted.
                Color stateColor = (state == StepState.Done ? Theme.Success : (state == StepState.Current ? Theme.Accent : (state == StepState.Attention ? Theme.Warning : Theme.Muted)));
                // Waiting and Skipped get a faint neutral fill, while the other states get a tint
                // of their own colour, stronger in dark themes.
                Color fill = (state == StepState.Waiting || state == StepState.Skipped ? Theme.Blend(backdrop, Theme.Text, Theme.IsDark ? 5 : 3) : Theme.Blend(backdrop, stateColor, Theme.IsDark ? 16 : 10));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                RectangleF box = new RectangleF(rect.Left + 0.5f, rect.Top + 0.5f, rect.Width - 1f, rect.Height - 1f);
                Theme.FillRound(g, fill, box, Theme.Sf(6));
                // The current step gets a stronger border blend and a 1.6 pen so it stands out
                // from the others.
                Theme.DrawRound(g, Theme.Blend(backdrop, stateColor, state == StepState.Current ? (Theme.IsDark ? 70 : 60) : (Theme.IsDark ? 35 : 28)), box, Theme.Sf(6), state == StepState.Current ? 1.6f : 1f);
                int badgeSize = Theme.S(14);
                RectangleF badge = new RectangleF(rect.Left + Theme.S(10), rect.Top + Theme.S(9), badgeSize, badgeSize);
                Color badgeColor = StatusToneLabel.IconColor(state == StepState.Attention ? StatusTone.Warning : state == StepState.Done ? StatusTone.Success : StatusTone.Neutral, fill);
                if (state == StepState.Done) Glyphs.Draw(g, Glyph.Check, badge, badgeColor, Math.Max(1.5f, Theme.Sf(1.8f)));
                else if (state == StepState.Attention) Glyphs.Draw(g, Glyph.Warning, badge, badgeColor, Math.Max(1.5f, Theme.Sf(1.8f)));
                else if (state == StepState.Current) { using (var dot = new SolidBrush(Theme.Accent)) g.FillEllipse(dot, badge.X + Theme.Sf(3), badge.Y + Theme.Sf(3), badgeSize - Theme.Sf(6), badgeSize - Theme.Sf(6)); }
                else using (var pen = new Pen(Theme.Muted, Math.Max(1, Theme.Sf(1.4f)))) g.DrawLine(pen, badge.X + Theme.Sf(3), badge.Y + badgeSize / 2F, badge.Right - Theme.Sf(3), badge.Y + badgeSize / 2F);
                // Smoothing is switched off for the text and switched back on at the top of each
                // pass for the shapes.
                g.SmoothingMode = SmoothingMode.None;
                int textLeft = (int)badge.Right + Theme.S(7);
                Rectangle title = new Rectangle(textLeft, rect.Top + Theme.S(5), Math.Max(1, rect.Right - textLeft - Theme.S(8)), Theme.S(20));
                TextRenderer.DrawText(g, _titles[i] + " · " + StateWord(state), Theme.BodyBoldFont, title, Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                Rectangle detail = new Rectangle(rect.Left + Theme.S(10), title.Bottom + Theme.S(1), Math.Max(1, rect.Width - Theme.S(18)), Math.Max(1, rect.Bottom - title.Bottom - Theme.S(4)));
                // Only Waiting steps show their text muted; Skipped, Current, Done and Attention
                // use the normal text colour.
                TextRenderer.DrawText(g, _texts[i], Theme.MetaFont, detail, state == StepState.Waiting ? Theme.Muted : Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

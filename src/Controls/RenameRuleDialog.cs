/*
 * Three WinForms pieces live here. The first is a read-only preview dialog that only closes with
 * OK or Cancel. The second is a rename-rule dialog that edits an original-name rule and a target
 * name, suggests a wildcard when the name holds a version number, and closes with OK only after
 * validation passes. The third is a status bar whose setters store engine, mode, progress and
 * message state and request a repaint. OnPaint then draws that state left to right, advancing a
 * shared x cursor. The classes share no state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Shows the given text read-only. The dialog writes nothing itself: the save button only
    /// closes it with DialogResult.OK, and the caller acts on that result.
    /// </summary>
    internal sealed class DiagnosticsPreviewDialog : ThemedDialog
    {
        public DiagnosticsPreviewDialog(string text)
        {
            Text = "진단 자료 확인";
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = Theme.S(900, 620);
            MinimumSize = Theme.S(600, 400);

            var help = new ThemedLabel
            {
                Text = "아래 내용 그대로 저장됩니다. 토큰 · 쿠키 · 인증 · 서명 값 · 압축 암호와 메인 DB · 전체 설정은 넣지 않았고, 폴더는 줄여 적었습니다. 공유하기 전에 확인하세요.",
                Role = "muted", AutoSize = false, Dock = DockStyle.Top,
                Height = Theme.S(48), Padding = Theme.P(16, 10, 16, 0)
            };
            help.ApplyTheme();

            // A null text shows as empty. WordWrap is off and both scroll bars are on, so lines
            // are kept as they are, and the monospace font keeps columns aligned.
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, Theme.BodyFont.Size),
                Text = text ?? "", BackColor = Theme.Card, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle
            };
            var boxHost = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 4, 16, 4), BackColor = Theme.Background };
            boxHost.Controls.Add(box);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58), BackColor = Theme.Background };
            var save = new FlatButton("저장할 곳 고르기", ButtonVariant.Primary, Glyph.Check) { DialogResult = DialogResult.OK };
            var cancel = new FlatButton("저장하지 않음", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            footer.Controls.AddRange(new Control[] { save, cancel });
            // Buttons are placed only here, right-aligned and vertically centred. For example, a
            // footer 58 high with 38-high buttons gives y = 10. Cancel sits 16 from the right edge
            // and save 8 to its left.
            footer.Resize += (s, e) =>
            {
                var y = (footer.Height - save.Height) / 2;
                cancel.Location = new Point(footer.ClientSize.Width - Theme.S(16) - cancel.Width, y);
                save.Location = new Point(cancel.Left - Theme.S(8) - save.Width, y);
            };
            // Puts the caret at the start once the dialog appears, so the view opens at the top of
            // the text.
            Shown += (s, e) => { box.SelectionStart = 0; box.SelectionLength = 0; box.ScrollToCaret(); };

            // The add order matters for docking: WinForms docks the later-added footer and help
            // label first, and the Fill panel takes whatever space is left.
            Controls.Add(boxHost);
            Controls.Add(help);
            Controls.Add(footer);
            AcceptButton = save;
            CancelButton = cancel;
        }
    }
    // 파일 이름 자동 변경 규칙 설정
    internal sealed class RenameRuleDialog : ThemedDialog
    {
        private readonly TextBox _original, _target;
        private readonly ThemedLabel _status;
        private readonly FlatButton _save, _cancel, _browse, _clear;
        /// <summary>
        /// Supplies a path for the browse button. When it is null the button is disabled, and the
        /// click handler checks it again.
        /// </summary>
        private readonly Func<string> _browseOriginal;
        /// <summary>
        /// One tooltip serves both help markers and the buttons. It is disposed together with the
        /// dialog.
        /// </summary>
        private readonly ToolTip _tip = UiKit.CreateToolTip();
        public const string OriginalCaption = "원본 파일 이름 / 규칙 (예: rustdesk-*-x86_64.exe):";
        public const string TargetCaption = "바꿀 파일 이름 (예: rustdesk.exe):";
        public const string OriginalHelp = "설치가 끝난 뒤 이름을 바꿀 원본 파일입니다. 설치 폴더 기준 상대경로나, 버전 부분을 *로 바꾼 Wildcard 규칙을 쓸 수 있습니다. 예: rustdesk-*-x86_64.exe\r\n* 규칙은 이번 업데이트 파일 중 정확히 1개와 맞아야 하며, 0개나 2개 이상이면 업데이트를 멈춥니다.";
        public const string TargetHelp = "원본 규칙과 일치한 파일에 붙일 최종 파일 이름입니다. 버전마다 이름이 바뀌는 실행 파일을 항상 같은 이름(예: rustdesk.exe)으로 쓰고 싶을 때 사용합니다.";

        public RenameRuleDialog(string original, string target, Func<string> browseOriginal)
        {
            _browseOriginal = browseOriginal;
            Text = "파일 이름 자동 변경 설정";
            ClientSize = Theme.S(640, 356);
            Disposed += (s, e) => _tip.Dispose();

            var title = new ThemedLabel { Text = "파일 이름 자동 변경", Role = "section", AutoSize = true };
            var sub = new ThemedLabel { Text = "설치가 끝난 뒤 이번 업데이트 파일을 규칙에 맞춰 고정된 이름으로 바꿉니다.", Role = "muted", AutoSize = true };
            var o = new ThemedLabel { Text = OriginalCaption, Role = "caption", AutoSize = true };
            var t = new ThemedLabel { Text = TargetCaption, Role = "caption", AutoSize = true };
            var oHelp = new HelpMarker(_tip, OriginalHelp);
            var tHelp = new HelpMarker(_tip, TargetHelp);
            // Null inputs become empty text, so the Trim calls in OriginalRule and TargetName
            // never see null.
            _original = new TextBox { Text = original ?? "", Font = Theme.Font(11f), BorderStyle = BorderStyle.FixedSingle };
            _target = new TextBox { Text = target ?? "", Font = Theme.Font(11f), BorderStyle = BorderStyle.FixedSingle };
            _browse = new FlatButton("설치 폴더에서 파일 선택...", ButtonVariant.Secondary, Glyph.Folder) { Enabled = browseOriginal != null };
            _clear = new FlatButton("규칙 지우기", ButtonVariant.Ghost, Glyph.Trash);
            _status = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Muted };
            _save = new FlatButton("저장", ButtonVariant.Primary, Glyph.Check);
            _cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _tip.SetToolTip(_browse, "현재 설치 폴더 안의 파일을 골라 원본 파일 이름(상대경로)으로 넣습니다.");
            _tip.SetToolTip(_clear, "두 칸을 모두 비워 파일 이름 자동 변경을 사용하지 않습니다.");

            foreach (var l in new[] { title, sub, o, t, _status }) l.ApplyTheme();
            Controls.AddRange(new Control[] { title, sub, o, oHelp, _original, _browse, t, tHelp, _target, _clear, _status, _save, _cancel });
            // Absolute layout: pad is the side margin, inner is the usable width, and y is a
            // running cursor advanced after each row.
            var pad = Theme.S(22);
            var inner = ClientSize.Width - pad * 2;
            var y = Theme.S(16);
            title.Location = new Point(pad, y); y += Theme.S(34);
            sub.Location = new Point(pad, y); y += Theme.S(38);
            o.Location = new Point(pad, y + Theme.S(2));
            oHelp.Location = new Point(pad + inner - oHelp.Width, y);
            y += Theme.S(28);
            _browse.Height = Theme.S(32);
            // The original box is vertically centred in the 32-high browse row. Its width leaves
            // room for the browse button plus an 8 gap.
            _original.SetBounds(pad, y + (Theme.S(32) - _original.Height) / 2, inner - _browse.Width - Theme.S(8), _original.Height);
            _browse.Location = new Point(pad + inner - _browse.Width, y);
            y += Theme.S(46);
            t.Location = new Point(pad, y + Theme.S(2));
            tHelp.Location = new Point(pad + inner - tHelp.Width, y);
            y += Theme.S(28);
            _target.SetBounds(pad, y, inner, _target.Height);
            y += _target.Height + Theme.S(12);
            _status.SetBounds(pad, y, inner, Theme.S(24));
            // The bottom row is anchored to the client height: cancel at the right, save 8 to its
            // left, clear at the left edge.
            _cancel.Height = _save.Height = _clear.Height = Theme.S(38);
            _cancel.Location = new Point(pad + inner - _cancel.Width, ClientSize.Height - Theme.S(56));
            _save.Location = new Point(_cancel.Left - Theme.S(8) - _save.Width, _cancel.Top);
            _clear.Location = new Point(pad, _cancel.Top);

            // _save has no DialogResult, so Enter or a click only runs TrySave, which closes the
            // dialog when validation passes. Cancel closes directly through its DialogResult.
            AcceptButton = _save;
            CancelButton = _cancel;
            _save.Click += (s, e) => TrySave();
            // Emptying both boxes is a valid state: TrySave accepts two empty fields, which turns
            // the rule off.
            _clear.Click += (s, e) =>
            {
                _original.Clear(); _target.Clear();
                SetStatus("두 칸을 비웠습니다. 저장하면 파일 이름 자동 변경을 사용하지 않습니다.", Theme.Muted);
            };
            // A null or blank pick leaves the text unchanged. Errors from the callback are shown
            // in the status line instead of propagating.
            _browse.Click += (s, e) =>
            {
                try
                {
                    var picked = _browseOriginal == null ? null : _browseOriginal();
                    if (!string.IsNullOrWhiteSpace(picked)) _original.Text = picked;
                }
                catch (Exception ex) { SetStatus(ex.Message, Theme.Warning); }
            };
            // The hint is checked on every edit and once at construction for the initial value.
            _original.TextChanged += (s, e) => ShowVersionedNameHint();
            ShowVersionedNameHint();
            Shown += (s, e) => { _original.Focus(); _original.SelectionStart = _original.TextLength; };
        }

        /// <summary>
        /// Matches an optional v, digits, and at least one dot-and-digits group, not preceded by a
        /// letter or digit. For "rustdesk-1.2.3-x86_64.exe" it matches "1.2.3". "x86_64" and a bare
        /// "v2" do not match because neither has a dot.
        /// </summary>
        private static readonly Regex VersionInName = new Regex(@"(?<![0-9A-Za-z])v?[0-9]+(?:\.[0-9]+)+");

        /// <summary>
        /// Returns "" when the input is empty, already contains *, or has no version in its
        /// file-name part. Only the first version in the file name is replaced, so directory names
        /// are left alone. Example: "bin/app-v1.2.exe" has the file name "app-v1.2.exe" (12 chars)
        /// inside a 16-char string. The match is at index 4, so offset = 16 - 12 + 4 = 8, giving
        /// "bin/app-*.exe".
        /// </summary>
        internal static string WildcardSuggestion(string original)
        {
            var leaf = (original ?? "").Trim();
            if (leaf.Length == 0 || leaf.IndexOf('*') >= 0) return "";
            var match = VersionInName.Match(System.IO.Path.GetFileName(leaf));
            if (!match.Success) return "";
            var offset = leaf.Length - System.IO.Path.GetFileName(leaf).Length + match.Index;
            return leaf.Substring(0, offset) + "*" + leaf.Substring(offset + match.Length);
        }

        /// <summary>
        /// With no suggestion, the status is cleared only when it currently shows this hint
        /// (warning colour plus this prefix). Other messages, such as the clear notice or a browse
        /// error, stay visible.
        /// </summary>
        private void ShowVersionedNameHint()
        {
            var suggested = WildcardSuggestion(_original.Text);
            if (suggested.Length > 0)
                SetStatus("이름에 버전이 있어 다음 버전에서는 맞지 않습니다 · 권장: " + suggested, Theme.Warning);
            else if (_status.ForeColor == Theme.Warning && _status.Text.StartsWith("이름에 버전이 있어", StringComparison.Ordinal))
                SetStatus("", Theme.Muted);
        }

        /// <summary>
        /// Both values are trimmed, and TrySave validates these trimmed forms rather than the raw
        /// box text.
        /// </summary>
        public string OriginalRule { get { return (_original.Text ?? "").Trim(); } }
        public string TargetName { get { return (_target.Text ?? "").Trim(); } }
        /// <summary>
        /// Lets internal callers fill the boxes, run the same validation as the save button, and
        /// read the resulting status. Setting the original text also refreshes the version hint.
        /// </summary>
        internal void SetValues(string original, string target) { _original.Text = original ?? ""; _target.Text = target ?? ""; }
        internal void PerformSave() { TrySave(); }
        internal string StatusText { get { return _status.Text; } }

        /// <summary>
        /// Rules: both fields empty or both filled are accepted. Exactly one empty field gives a
        /// warning and focuses that box. The target may not contain * or ?, while the original may.
        /// On success the dialog closes with OK.
        /// </summary>
        private void TrySave()
        {
            var o = OriginalRule;
            var t = TargetName;
            // Read as (o empty) != (t empty), a XOR, since == and != bind at equal precedence from
            // the left.
            if (o.Length == 0 != (t.Length == 0))
            {
                SetStatus(o.Length == 0 ? "원본 파일 이름 / 규칙을 입력해주세요." : "바꿀 파일 이름을 입력해주세요.", Theme.Warning);
                (o.Length == 0 ? _original : _target).Focus();
                return;
            }
            if (t.IndexOfAny(new[] { '*', '?' }) >= 0)
            {
                SetStatus("바꿀 파일 이름에는 * 나 ? 를 쓸 수 없습니다.", Theme.Warning);
                _target.Focus();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// A null text is stored as empty so later StartsWith checks in ShowVersionedNameHint
        /// cannot fail.
        /// </summary>
        private void SetStatus(string text, Color color) { _status.Text = text ?? ""; _status.ForeColor = color; }

    }
    // 맨 아래 상태 표시줄 — 엔진 상태 · 모드 · 진행 · 메시지
    internal sealed class ShellStatusBar : Control, IThemedControl
    {
        /// <summary>
        /// Progress counts. The count text and the fill bar are drawn only when _total is above
        /// zero.
        /// </summary>
        private int _done, _total;
        private string _engineText = "PowerShell 엔진 확인 중...", _operation = "", _message = "", _mode = "";
        /// <summary>
        /// Empty means no SetEngine call yet, and OnPaint then draws the dot in the warning colour.
        /// </summary>
        private Color _engineColor = Color.Empty;
        /// <summary>
        /// User painting with double buffering and a redraw on resize avoids flicker. The bar docks
        /// to the bottom of its parent.
        /// </summary>
        public ShellStatusBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = Theme.S(28);
            Dock = DockStyle.Bottom;
        }
        /// <summary>
        /// Each setter only stores its state and invalidates the control. The state is read solely
        /// in OnPaint.
        /// </summary>
        public void SetEngine(string text, bool ok) { _engineText = text ?? ""; _engineColor = ok ? Theme.Success : Theme.Danger; Invalidate(); }
        public void SetMode(string mode) { _mode = mode ?? ""; Invalidate(); }
        public void SetOperation(string text, int done, int total) { _operation = text ?? ""; _done = done; _total = total; Invalidate(); }
        /// <summary>
        /// Line breaks become spaces so the message always paints as one line.
        /// </summary>
        public void SetMessage(string text) { _message = (text ?? "").Replace("\r", " ").Replace("\n", " "); Invalidate(); }

        public void ApplyTheme() { Height = Theme.S(28); Invalidate(); }
        /// <summary>
        /// Paints the background and a top border line. It then draws the dot, the engine text, and
        /// the optional mode badge, operation and message in order, each moving x past itself plus
        /// a gap.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.IsDark ? Theme.Sidebar : Theme.SurfaceAlt);
            using (var rule = new Pen(Theme.Border)) g.DrawLine(rule, 0, 0, Width, 0);
            var x = Theme.S(14);
            {
                int d = Theme.S(8);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var dot = new SolidBrush(_engineColor.IsEmpty ? Theme.Warning : _engineColor)) g.FillEllipse(dot, x, (Height - d) / 2f, d, d);
                g.SmoothingMode = SmoothingMode.None;
                x += d + Theme.S(8);
            }
            {
                var size = TextRenderer.MeasureText(g, _engineText, Theme.MetaFont, Size.Empty, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, _engineText, Theme.MetaFont, new Rectangle(x, 0, size.Width + 4, Height), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += size.Width + Theme.S(18);
            }
            if (_mode.Length > 0)
            {
                // The badge pill is the text width plus 12, is 18 high, and is centred vertically.
                var badge = TextRenderer.MeasureText(g, _mode, Theme.BadgeFont, Size.Empty, TextFormatFlags.NoPadding);
                var pill = new Rectangle(x, (Height - Theme.S(18)) / 2, badge.Width + Theme.S(12), Theme.S(18));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Info, 25), pill, Theme.Sf(4f));
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, _mode, Theme.BadgeFont, pill, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x = pill.Right + Theme.S(18);
            }
            if (_operation.Length > 0)
            {
                // The count is appended only when a total is known, for example "Copying  3/10".
                var label = _operation + (_total > 0 ? "  " + _done + "/" + _total : "");
                var lsize = TextRenderer.MeasureText(g, label, Theme.Font(9f, FontStyle.Bold), Size.Empty, TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, label, Theme.Font(9f, FontStyle.Bold), new Rectangle(x, 0, lsize.Width + 4, Height), Theme.Accent, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += lsize.Width + Theme.S(10);
                var track = new Rectangle(x, (Height - Theme.S(6)) / 2, Theme.S(140), Theme.S(6));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Text, 12), track, track.Height / 2f);
                if (_total > 0)
                {
                    // The fill is proportional but never narrower than the track height, so a
                    // round cap shows even at zero. With a width of 140, 3 of 10 gives 42 and 0 of
                    // 10 gives 6.
                    float fill = Math.Max(track.Height, track.Width * (float)_done / _total);
                    Theme.FillRound(g, Theme.Accent, new RectangleF(track.Left, track.Top, fill, track.Height), track.Height / 2f);
                }
                g.SmoothingMode = SmoothingMode.None;
                x = track.Right + Theme.S(18);
            }
            if (_message.Length > 0)
            {
                // The divider sits 9 left of x, in the middle of the 18 gap left by the previous
                // segment. The message gets the remaining width minus a 14 right margin, clamped
                // at zero and ellipsized.
                using (var pen = new Pen(Theme.Border)) g.DrawLine(pen, x - Theme.S(9), Theme.S(7), x - Theme.S(9), Height - Theme.S(7));
                TextRenderer.DrawText(g, _message, Theme.MetaFont, new Rectangle(x, 0, Math.Max(0, Width - x - Theme.S(14)), Height), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
    }
}

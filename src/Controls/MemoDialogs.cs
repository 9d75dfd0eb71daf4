/*
 * Implements a modal editor and a borderless read-only viewer for a per-program memo, plus the
 * borderless themed text box both of them use. MemoEditDialog.Edit builds the editor sized to the
 * owner's screen and returns the edited text on save, or null on cancel. Edits are checked against
 * a line-ending-normalized copy of the input, so that closing with changes asks before discarding
 * them. MemoViewWindow is sized by PlaceOver to fit its text, closes on Esc, the close button or
 * losing activation, and raises EditRequested after closing when its edit button is used.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed class MemoEditDialog : ThemedDialog
    {
        private readonly TextBox _text;
        private readonly ThemedLabel _count;
        private readonly FlatButton _save;
        private readonly FlatButton _cancel;
        private readonly string _original;
        private bool _saving;

        public MemoEditDialog(string programName, string text, Rectangle workingArea)
        {
            var name = string.IsNullOrWhiteSpace(programName) ? "프로그램" : programName.Trim();
            // Converts every line ending to CRLF so the text box shows the lines and Changed
            // compares like with like. CRLF is collapsed first so it is not doubled, then lone CR
            // becomes LF, then every LF becomes CRLF. For example "a\rb\n" becomes "a\r\nb\r\n".
            _original = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
            Text = "메모 · " + name;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            Padding = Theme.P(20, 14, 20, 0);

            var header = new ThemedLabel { Text = "메모 · " + name, Role = "section", AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Top, Height = Theme.S(34), UseMnemonic = false };
            var hint = new ThemedLabel { Text = "이 프로그램 전용 메모입니다. 프로그램 목록에서 이 프로그램의 상세 정보가 열려 있을 때 마우스 휠 클릭으로 크게 볼 수 있습니다.", Role = "muted", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(42), UseMnemonic = false };
            _text = new MemoTextBox { Multiline = true, AcceptsReturn = true, AcceptsTab = false, WordWrap = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = MemoStore.MaxLength, Font = Theme.BodyFont, Text = _original };
            var editSurface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(10, 8, 4, 8) };
            editSurface.Controls.Add(_text);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(62), BackColor = Theme.Background };
            _count = new ThemedLabel { Role = "muted", AutoSize = true, UseMnemonic = false };
            _save = new FlatButton("저장", ButtonVariant.Primary, Glyph.Check) { MinTextWidth = Theme.S(56) };
            _save.FitWidth();
            _cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { MinTextWidth = Theme.S(48) };
            _cancel.FitWidth();
            // Sets _saving before DialogResult, because setting DialogResult starts the close and
            // OnFormClosing must then skip the discard prompt.
            _save.Click += (sender, args) => { _saving = true; DialogResult = DialogResult.OK; };
            _cancel.Click += (sender, args) => DialogResult = DialogResult.Cancel;
            footer.Controls.Add(_count);
            footer.Controls.Add(_save);
            footer.Controls.Add(_cancel);
            // Keeps Cancel flush right and Save 8 scaled pixels to its left, both vertically
            // centred, with the counter at the left edge.
            footer.Resize += (sender, args) =>
            {
                _cancel.Location = new Point(footer.Width - _cancel.Width, (footer.Height - _cancel.Height) / 2);
                _save.Location = new Point(_cancel.Left - Theme.S(8) - _save.Width, _cancel.Top);
                _count.Location = new Point(0, (footer.Height - _count.Height) / 2);
            };

            // Docked controls added later are laid out first. Header and hint therefore take the
            // top, the footer takes the bottom, and the fill surface added first gets only the
            // space left over.
            Controls.Add(editSurface);
            Controls.Add(footer);
            Controls.Add(hint);
            Controls.Add(header);
            // Esc clicks Cancel, so it goes through the same unsaved-changes check in
            // OnFormClosing.
            CancelButton = _cancel;

            header.ApplyTheme();
            hint.ApplyTheme();
            _count.ApplyTheme();
            _text.TextChanged += (sender, args) => UpdateCount();
            UpdateCount();

            ClientSize = Theme.S(620, 460);
            // Taking Math.Min with the current size keeps the minimum from exceeding the initial
            // window.
            MinimumSize = new Size(Math.Min(Width, Theme.S(420)), Math.Min(Height, Theme.S(300)));
            // An empty working area, which Edit passes when screen lookup fails, skips clamping.
            // Otherwise the window is shrunk to leave a 24-scaled-pixel margin, though never below
            // 360 by 260 scaled. The minimum is then lowered so it never exceeds the clamped size.
            if (!workingArea.IsEmpty)
            {
                if (Width > workingArea.Width - Theme.S(24)) Width = Math.Max(Theme.S(360), workingArea.Width - Theme.S(24));
                if (Height > workingArea.Height - Theme.S(24)) Height = Math.Max(Theme.S(260), workingArea.Height - Theme.S(24));
                MinimumSize = new Size(Math.Min(MinimumSize.Width, Width), Math.Min(MinimumSize.Height, Height));
            }
        }

        public string MemoText { get { return _text.Text; } }
        internal TextBox MemoBox { get { return _text; } }
        internal FlatButton SaveButton { get { return _save; } }
        internal FlatButton CancelButtonControl { get { return _cancel; } }
        /// <summary>
        /// Uses an ordinal comparison against the normalized original, so any character difference,
        /// including case, counts as a change.
        /// </summary>
        internal bool Changed { get { return !string.Equals(_text.Text, _original, StringComparison.Ordinal); } }
        /// <summary>
        /// When set, replaces the message box in OnFormClosing; returning true means discard the
        /// edits and close.
        /// </summary>
        internal Func<bool> DiscardPrompt { get; set; }

        private void UpdateCount()
        {
            _count.Text = _text.TextLength.ToString("N0") + " / " + MemoStore.MaxLength.ToString("N0") + "자 · Enter 줄바꿈 · Ctrl+S 저장";
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Ctrl+S and Ctrl+Enter go through PerformClick, so they take the same path as the
            // Save button. Returning true stops Ctrl+Enter from also inserting a line break.
            if (keyData == (Keys.S | Keys.Control) || keyData == (Keys.Control | Keys.Enter)) { _save.PerformClick(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _text.BackColor = Theme.Card;
            _text.ForeColor = Theme.Text;
            if (_text.Parent != null) _text.Parent.BackColor = Theme.Card;
            _text.Focus();
            // Puts the caret after the last character and scrolls to it, so long memos open at
            // their end.
            _text.SelectionStart = _text.TextLength;
            _text.SelectionLength = 0;
            _text.ScrollToCaret();
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only when the close is not a save and the text differs. If the user refuses,
            // the close is cancelled and DialogResult is reset to None so the modal loop keeps
            // running.
            if (!_saving && Changed)
            {
                var discard = DiscardPrompt != null
                    ? DiscardPrompt()
                    : MessageBox.Show(this, "수정한 메모를 저장하지 않고 닫을까요?", "메모", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (!discard)
                {
                    e.Cancel = true;
                    DialogResult = DialogResult.None;
                    _text.Focus();
                }
            }
            // Clears the flag on every closing attempt, so a later close is checked again.
            _saving = false;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns the box text on OK, which may be an empty string for a cleared memo, and null on
        /// cancel, so callers must tell the two apart. The working area comes from the owner's
        /// screen once its handle exists, otherwise from the primary screen.
        /// </summary>
        public static string Edit(IWin32Window owner, string programName, string text)
        {
            var workingArea = Rectangle.Empty;
            try
            {
                var c = owner as Control;
                workingArea = c != null && c.IsHandleCreated ? Screen.FromControl(c).WorkingArea : Screen.PrimaryScreen.WorkingArea;
            }
            catch { workingArea = Rectangle.Empty; }
            using (var dialog = new MemoEditDialog(programName, text, workingArea))
            {
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.MemoText : null;
            }
        }
    }

    /// <summary>
    /// A taskbar-less popup with no border and manual placement. Callers position it with PlaceOver
    /// before showing it.
    /// </summary>
    internal sealed class MemoViewWindow : Form
    {
        private readonly ThemedLabel _title;
        private readonly TextBox _body;
        private readonly FlatButton _close;
        private readonly FlatButton _edit;
        private readonly ThemedLabel _hint;
        private readonly Panel _footer;
        private bool _closing;

        public event EventHandler EditRequested;

        public MemoViewWindow(string programName, string text)
        {
            var name = string.IsNullOrWhiteSpace(programName) ? "프로그램" : programName.Trim();
            // Auto-scaling is off because sizes are already scaled through Theme.S and Theme.P.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;
            Padding = Theme.P(22, 16, 22, 0);
            Text = "메모 · " + name;
            UiKit.FollowActivationForToolTips(this);

            _title = new ThemedLabel { Text = "메모 · " + name, Role = "section", AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Top, Height = Theme.S(40), UseMnemonic = false };

            _body = new MemoTextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.None,
                Dock = DockStyle.Fill,
                Font = Theme.Font(11f),
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                TabStop = false,
                Text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n")
            };

            _footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58), BackColor = Theme.Card };
            _hint = new ThemedLabel { Text = "Esc · 휠 클릭 · 바깥 클릭으로 닫기", Role = "muted", AutoSize = true, UseMnemonic = false };
            _close = new FlatButton("닫기", ButtonVariant.Primary, Glyph.None) { MinTextWidth = Theme.S(48) };
            _close.FitWidth();
            _edit = new FlatButton("수정", ButtonVariant.Secondary, Glyph.Edit);
            _edit.FitWidth();
            _close.Click += (sender, args) => Close();
            // Reads the handler before closing, so the edit request still reaches subscribers even
            // if closing detaches them. The viewer is gone before the subscriber acts on the
            // request.
            _edit.Click += (sender, args) =>
            {
                var handler = EditRequested;
                Close();
                if (handler != null) handler(this, EventArgs.Empty);
            };
            _footer.Controls.Add(_hint);
            _footer.Controls.Add(_edit);
            _footer.Controls.Add(_close);
            _footer.Resize += (sender, args) =>
            {
                _close.Location = new Point(_footer.Width - _close.Width, (_footer.Height - _close.Height) / 2);
                _edit.Location = new Point(_close.Left - Theme.S(8) - _edit.Width, _close.Top);
                _hint.Location = new Point(0, (_footer.Height - _hint.Height) / 2);
            };

            // This one-pixel rule docks under the title because of the add order below; PlaceOver
            // counts it as the +1 in its chrome height.
            var divider = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Theme.Border };
            Controls.Add(_body);
            Controls.Add(divider);
            Controls.Add(_footer);
            Controls.Add(_title);
            _title.ApplyTheme();
            _hint.ApplyTheme();
        }

        internal string BodyText { get { return _body.Text; } }
        internal TextBox BodyBox { get { return _body; } }
        internal FlatButton CloseButton { get { return _close; } }
        internal FlatButton EditButton { get { return _edit; } }

        protected override CreateParams CreateParams
        {
            get { var cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }

        /// <summary>
        /// Width stays between 360 and 640 scaled pixels, limited to the usable width less 80. At
        /// scale 1, a usable width of 1000 gives 640 and a width of 400 gives 360. The usable area
        /// is the owner's bounds clipped to its screen's working area, or the primary screen when
        /// there is no owner. Empty text is measured as a space, so it still gets one line of
        /// height.
        /// </summary>
        public void PlaceOver(Form owner)
        {
            var work = owner == null ? Screen.PrimaryScreen.WorkingArea : owner.Bounds;
            try { if (owner != null) work = Rectangle.Intersect(work, Screen.FromControl(owner).WorkingArea); }
            catch { }
            var width = Math.Min(Theme.S(640), Math.Max(Theme.S(360), work.Width - Theme.S(80)));
            var inner = width - Padding.Horizontal;
            int textHeight = TextRenderer.MeasureText(string.IsNullOrEmpty(_body.Text) ? " " : _body.Text, _body.Font, new Size(inner - Theme.S(4), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
            int chrome = Padding.Top + _title.Height + 1 + _footer.Height + Theme.S(12);
            // Height stays between 220 scaled pixels and 70% of the usable height. A vertical
            // scroll bar appears only when title, footer, divider, padding and text together
            // exceed that cap. The window is then centred in the usable area.
            int maxHeight = Math.Max(Theme.S(220), (int)(work.Height * 0.7));
            var height = Math.Max(Theme.S(220), Math.Min(maxHeight, chrome + textHeight + Theme.S(8)));
            _body.ScrollBars = chrome + textHeight + Theme.S(8) > maxHeight ? ScrollBars.Vertical : ScrollBars.None;
            Bounds = new Rectangle(work.Left + (work.Width - width) / 2, work.Top + (work.Height - height) / 2, width, height);
        }

        protected override void OnShown(EventArgs e)
        {
            // The body and footer are set back to the card colour after the whole-tree theme pass,
            // so the popup reads as one surface.
            Theme.ApplyControlTree(this);
            BackColor = Theme.Card;
            _body.BackColor = Theme.Card;
            _body.ForeColor = Theme.Text;
            _footer.BackColor = Theme.Card;
            base.OnShown(e);
            // Clears any selection in the read-only body and focuses Close, since the body is not
            // a tab stop.
            _body.Select(0, 0);
            ActiveControl = _close;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel frame and a 3-scaled-pixel accent strip along the top, because the
            // window has no system border.
            using (var border = new Pen(Theme.StrongBorder)) e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            using (var accent = new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(accent, 1, 1, Width - 2, Theme.S(3));
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// True only when the window closed from losing activation, for example a click outside it,
        /// so callers can tell that case from Esc or the buttons.
        /// </summary>
        internal bool ClosedByDeactivation { get; private set; }
        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            // Closing is deferred with BeginInvoke so it runs after the deactivate handling
            // completes. Both checks skip windows already closing or disposed, including
            // deactivation caused by the close itself.
            if (!_closing && !IsDisposed && IsHandleCreated)
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed && !_closing) { ClosedByDeactivation = true; Close(); } });
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Set before the base call so deactivation during closing does not queue a second
            // Close.
            _closing = true;
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// A borderless text box that takes the card colours both when created and whenever the theme
    /// is reapplied through IThemedControl.
    /// </summary>
    internal sealed class MemoTextBox : TextBox, IThemedControl
    {
        public MemoTextBox()
        {
            BorderStyle = BorderStyle.None;
            Theme.ApplyNativeTheme(this);
            ApplyTheme();
        }

        public void ApplyTheme()
        {
            BackColor = Theme.Card;
            ForeColor = Theme.Text;
        }
    }
}

/*
 * Shows a dialog for editing a list of names relative to an install folder, held in an owner-drawn
 * list box. Names come from the text box or from folder and file pickers, and all three go through
 * Add. Add asks the resolveRoot callback for the root folder, and the normalize callback turns the
 * raw input into the stored relative name. Duplicates are refused without regard to case. Leading
 * spaces in any path segment are shown in three ways: an underline and note in each list row, a
 * note in the status line, and a warning when only the trimmed name exists on disk. Two labels
 * share the feedback: _status holds the current message, and _reason repeats warnings and holds
 * the typo diagnosis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// 지원/보관 항목을 한 대화상자에서 다중으로 추가·삭제한다.
    /// 항목은 설치 폴더를 기준으로 한 파일명·하위 경로이며, 직접 입력하거나 폴더·파일을 선택해서 추가한다.
    /// </summary>
    internal sealed class RelativeItemsDialog : ThemedDialog
    {
        // 직접 입력 단추의 라벨과 안내 문구를 한 곳에서만 정의한다.
        internal const string ManualButtonText = "직접 입력한 파일명·경로 추가";
        /// <summary>
        /// Shown under the text box; the layout measures it with word wrapping so the buttons below
        /// never overlap it.
        /// </summary>
        internal const string ManualHint =
            "설치 폴더를 기준으로 파일명이나 하위 경로를 입력하세요. 아직 없는 파일·폴더도 등록할 수 있습니다.";

        private readonly ListBox _list;
        private readonly TextBox _manual;
        private readonly FlatButton _addText;
        private readonly ThemedLabel _manualHint;
        private readonly ThemedLabel _status;
        private readonly ThemedLabel _reason;
        /// <summary>
        /// Receives true when the caller picked from the disk (folder or file picker) and false for
        /// typed text; it returns the root folder the pickers open at and that names are relative
        /// to.
        /// </summary>
        private readonly Func<bool, string> _resolveRoot;
        /// <summary>
        /// Called as (root, raw input, picked-from-disk flag) and returns the relative name to
        /// store; a null or blank result cancels the add silently.
        /// </summary>
        private readonly Func<string, string, bool, string> _normalize;
        /// <summary>
        /// Inserted into the folder picker prompt and into the item count message.
        /// </summary>
        private readonly string _purpose;

        public RelativeItemsDialog(string title, string guide, string purpose,
            IEnumerable<string> items, Func<bool, string> resolveRoot,
            Func<string, string, bool, string> normalize)
        {
            _purpose = purpose ?? "";
            _resolveRoot = resolveRoot;
            _normalize = normalize;
            Text = title;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = Theme.S(660, 480);
            ClientSize = Theme.S(720, 520);

            var lblTitle = new ThemedLabel { Text = title, Role = "section", AutoSize = true, Location = new Point(Theme.S(20), Theme.S(14)) };
            var info = new ThemedLabel { Text = guide, Role = "muted", AutoSize = false, Location = new Point(Theme.S(20), Theme.S(48)) };
            _list = new ListBox
            {
                IntegralHeight = false,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.BodyFont,
                SelectionMode = SelectionMode.One,
                DrawMode = DrawMode.OwnerDrawFixed,
            };
            // Measuring a Hangul glyph and a Latin glyph together gives a row tall enough for
            // either script; the fixed height is needed because DrawMode is OwnerDrawFixed.
            _list.ItemHeight = TextRenderer.MeasureText("가A", Theme.BodyFont).Height + Theme.S(6);
            _list.DrawItem += DrawItemWithLeadingSpaces;
            if (items != null)
            {
                // Blank or whitespace-only initial items are dropped, and the rest are added as
                // given without the duplicate check that Add applies.
                foreach (var it in items)
                    if (!string.IsNullOrWhiteSpace(it)) _list.Items.Add(it);
            }

            var manualCaption = new ThemedLabel { Text = "파일명 또는 하위 경로", Role = "caption", AutoSize = true };
            _manual = new TextBox { Font = Theme.BodyFont, BorderStyle = BorderStyle.FixedSingle };
            UiKit.SetCue(_manual, "예: settings.ini · config\\settings.ini");
            _manualHint = new ThemedLabel
            {
                Text = ManualHint,
                Role = "muted",
                AutoSize = false,
            };
            var addText = new FlatButton(ManualButtonText, ButtonVariant.Secondary, Glyph.Add);
            _addText = addText;
            // Typed text is normalized with the flag false, and the box is cleared only after a
            // successful add, so a rejected entry stays editable.
            addText.Click += (s, e) => Add(root => _normalize(root, _manual.Text, false), requireExisting: false, clearManual: true);
            var addFolder = new FlatButton("폴더 선택해서 추가", ButtonVariant.Secondary, Glyph.Folder);
            addFolder.Click += (s, e) => Add(root =>
            {
                // Cancelling the picker returns null, which Add treats as "nothing to add" without
                // touching the status.
                using (var dlg = new FolderBrowserDialog { Description = "설치 폴더 안의 " + _purpose + " 폴더를 선택하세요.", SelectedPath = root })
                    return dlg.ShowDialog(this) == DialogResult.OK ? _normalize(root, dlg.SelectedPath, true) : null;
            }, requireExisting: true, clearManual: false);
            var addFile = new FlatButton("파일 선택해서 추가", ButtonVariant.Secondary, Glyph.App);
            addFile.Click += (s, e) => Add(root =>
            {
                using (var dlg = new OpenFileDialog { InitialDirectory = root, Multiselect = false, RestoreDirectory = true })
                    return dlg.ShowDialog(this) == DialogResult.OK ? _normalize(root, dlg.FileName, true) : null;
            }, requireExisting: true, clearManual: false);
            var remove = new FlatButton("선택한 항목 지우기", ButtonVariant.Danger, Glyph.Trash);
            remove.Click += (s, e) =>
            {
                // With no selection, nothing is removed, but the status is still refreshed to the
                // plain count.
                if (_list.SelectedIndex >= 0) _list.Items.RemoveAt(_list.SelectedIndex);
                _reason.Text = "";
                // Setting the colour to Muted first keeps UpdateCount from skipping, since it does
                // nothing while the last message is a green "added" notice.
                _status.ForeColor = Theme.Muted;
                UpdateCount();
            };
            _status = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Muted };
            _reason = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true, ForeColor = Theme.Warning };
            var apply = new FlatButton("적용", ButtonVariant.Primary, Glyph.Check) { DialogResult = DialogResult.OK };
            var cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };

            // ApplyTheme is called on every label once, before they join the form.
            foreach (ThemedLabel c in new[] { lblTitle, info, manualCaption, _manualHint, _status, _reason })
                c.ApplyTheme();
            Controls.AddRange(new Control[] { lblTitle, info, _list, manualCaption, _manual, _manualHint,
                addText, addFolder, addFile, remove, _status, _reason, apply, cancel });
            // Enter would normally fire this Apply button and close the dialog; ProcessDialogKey
            // and the KeyDown handler redirect it while the text box has text.
            AcceptButton = apply;
            CancelButton = cancel;
            // Enter with text in the box runs the manual add; SuppressKeyPress stops the key
            // reaching the text box, which would otherwise beep.
            _manual.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return && _manual.TextLength > 0)
                {
                    e.SuppressKeyPress = true;
                    e.Handled = true;
                    addText.PerformClick();
                }
            };
            Resize += (s, e) => LayoutControls(info, manualCaption, addText, addFolder, addFile, remove, apply, cancel);
            // Runs once here for the initial ClientSize and again on every resize, because all
            // positions are computed by hand rather than anchored.
            LayoutControls(info, manualCaption, addText, addFolder, addFile, remove, apply, cancel);
            UpdateCount();
        }

        /// <summary>입력 칸에 글자가 있을 때 Enter는 기본 단추 대신 직접 입력 추가를 실행한다.</summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Ctrl+Enter and Alt+Enter, or Enter with an empty box or with focus elsewhere, fall
            // through to the base handling, so they still reach the Apply button.
            if ((keyData & Keys.KeyCode) == Keys.Return
                && (keyData & (Keys.Control | Keys.Alt)) == Keys.None
                && ActiveControl == _manual && _manual.TextLength > 0)
            {
                _addText.PerformClick();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        public List<string> Items
        {
            get
            {
                var result = new List<string>();
                // Builds a new list of strings on every read, in display order, so callers can
                // change the result without affecting the dialog.
                foreach (var x in _list.Items) result.Add(Convert.ToString(x));
                return result;
            }
        }

        /// <summary>대화상자를 대화식으로 열지 않고 직접 입력 경로를 시험하는 통로다.</summary>
        internal void TypeAndAdd(string text)
        {
            _manual.Text = text ?? "";
            // Finds the manual add button by matching its caption against ManualButtonText; if no
            // button matches, the text is set but nothing is added.
            foreach (Control c in Controls)
            {
                var button = c as FlatButton;
                if (button != null && button.Text == ManualButtonText)
                {
                    button.PerformClick();
                    return;
                }
            }
        }

        internal string StatusText { get { return _status.Text; } }

        /// <summary>배치된 실제 입력 칸 라벨 글자를 노출한다.</summary>
        internal string ManualCaptionText
        {
            get
            {
                // Returns the caption only if a label with exactly that text is on the form, and
                // an empty string otherwise.
                foreach (Control c in Controls)
                {
                    var label = c as ThemedLabel;
                    if (label != null && label.Text == "파일명 또는 하위 경로") return label.Text;
                }
                return "";
            }
        }

        /// <summary>아주 좁은 창에서도 목록·입력·버튼과 상태가 서로 겹치지 않게 배치한다.</summary>
        private void LayoutControls(Control info, Control manualCaption, FlatButton addText,
            FlatButton addFolder, FlatButton addFile, FlatButton remove, FlatButton apply, FlatButton cancel)
        {
            int pad = Theme.S(20);
            // The right column is at least S(270) wide, or wider if needed to fit the longest
            // button caption.
            int rightWidth = Math.Max(Theme.S(270), addText.MeasureWidth(addText.Text) + Theme.S(4));
            // Apply and Cancel sit S(56) above the bottom edge; the Remove button row sits S(8)
            // plus its own S(34) height above them.
            int actionY = ClientSize.Height - Theme.S(56);
            info.SetBounds(pad, Theme.S(48), ClientSize.Width - pad * 2, Theme.S(40));
            int listTop = Theme.S(96);
            int bottomTop = actionY - Theme.S(8) - Theme.S(34);
            // The list takes whatever width is left after three pads and the right column, but
            // never less than S(160). If Theme.S returns its argument unchanged, a 720×520 client
            // gives a 390×318 list, and the right column starts at x=430.
            _list.SetBounds(pad, listTop, Math.Max(Theme.S(160), ClientSize.Width - pad * 3 - rightWidth),
                Math.Max(Theme.S(60), bottomTop - Theme.S(8) - listTop));
            remove.SetBounds(pad, bottomTop, remove.MeasureWidth(remove.Text), Theme.S(34));
            // The status fills the gap between the Remove button and the list's right edge,
            // vertically centred on the button row.
            _status.SetBounds(remove.Right + Theme.S(12), bottomTop + Theme.S(5),
                Math.Max(Theme.S(60), _list.Right - remove.Right - Theme.S(12)), Theme.S(24));

            int right = _list.Right + pad;
            manualCaption.Location = new Point(right, listTop);
            _manual.SetBounds(right, listTop + Theme.S(26), rightWidth, _manual.Height);
            // The hint is measured with WordBreak at the column width, so its height grows as the
            // column narrows.
            Size hintSize = TextRenderer.MeasureText(_manualHint.Text, _manualHint.Font,
                new Size(rightWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            _manualHint.SetBounds(right, _manual.Bottom + Theme.S(4), rightWidth, hintSize.Height + Theme.S(2));
            int buttonTop = _manualHint.Bottom + Theme.S(8);
            foreach (FlatButton button in new[] { addText, addFolder, addFile })
            {
                button.SetBounds(right, buttonTop, rightWidth, Theme.S(34));
                buttonTop += Theme.S(42);
            }
            // The reason label takes the remaining height down to the action row, with a floor of
            // S(24) so it stays visible in short windows.
            _reason.SetBounds(right, buttonTop, rightWidth, Math.Max(Theme.S(24), actionY - Theme.S(8) - buttonTop));

            cancel.Height = apply.Height = Theme.S(38);
            cancel.Location = new Point(ClientSize.Width - pad - cancel.Width, actionY);
            apply.Location = new Point(cancel.Left - Theme.S(8) - apply.Width, actionY);
        }

        private void Add(Func<string, string> pick, bool requireExisting, bool clearManual)
        {
            try
            {
                // Pickers request an existing root (true); typed text does not (false). Any
                // exception from this call, from the picker or from normalize ends up in the catch
                // block as a warning status.
                string root = _resolveRoot(requireExisting);
                string relative = pick(root);
                if (string.IsNullOrWhiteSpace(relative)) return;
                // The duplicate check compares the normalized name case-insensitively, so
                // "Config\a.ini" is refused when "config\a.ini" is already listed.
                foreach (var x in _list.Items)
                    if (string.Equals(Convert.ToString(x), relative, StringComparison.OrdinalIgnoreCase))
                    {
                        SetStatus("이미 목록에 있는 항목입니다: " + relative + LeadingSpaceNote(relative), Theme.Muted);
                        return;
                    }
                _list.Items.Add(relative);
                if (clearManual) _manual.Clear();
                // UpdateCount runs before the success message, so the green "added" text is what
                // remains visible.
                UpdateCount();
                SetStatus("추가했습니다: " + relative + LeadingSpaceNote(relative), Theme.Success);
                // This must come after SetStatus, because SetStatus clears _reason for non-warning
                // colours and would erase the diagnosis.
                CheckLeadingSpaceTypo(root, relative);             // 앞 공백 구간이 있으면 확인을 요청한다(표면화만 한다).
            }
            catch (Exception ex) { SetStatus(ex.Message, Theme.Warning); }
        }

        /// <summary>상대 이름에 앞 공백이 들어간 구간이 있으면 어디에 몇 칸인지(없으면 빈 문자열)</summary>
        internal static string LeadingSpaceNote(string name)
        {
            // Both separators count as segment breaks. For example, " a\  b" gives " (앞 공백: 1번째 구간
            // 1칸 · 2번째 구간 2칸)", while a single segment "  x" gives " (맨 앞 공백 2칸)".
            if (string.IsNullOrEmpty(name)) return "";
            string[] parts = name.Split(new[] { '\\', '/' });
            var found = new System.Collections.Generic.List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                int n = 0;
                while (n < parts[i].Length && parts[i][n] == ' ') n++;
                if (n > 0) found.Add(parts.Length == 1 ? n + "칸" : (i + 1) + "번째 구간 " + n + "칸");
            }
            if (found.Count == 0) return "";
            return parts.Length == 1 ? " (맨 앞 공백 " + found[0] + ")"
                                     : " (앞 공백: " + string.Join(" · ", found.ToArray()) + ")";
        }

        private void DrawItemWithLeadingSpaces(object sender, DrawItemEventArgs e)
        {
            // The event can be raised with index -1, for example when the list is empty but has
            // focus, so out-of-range indexes are ignored.
            if (e.Index < 0 || e.Index >= _list.Items.Count) return;
            string text = Convert.ToString(_list.Items[e.Index]);
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            var g = e.Graphics;
            Rectangle r = e.Bounds;
            // Paints the whole row background first, since owner drawing does not clear it.
            using (var b = new SolidBrush(selected ? Theme.Accent : _list.BackColor)) g.FillRectangle(b, r);
            Color textColor = selected ? Theme.AccentText : Theme.Text;
            var textRect = new Rectangle(r.Left + Theme.S(6), r.Top, Math.Max(1, r.Width - Theme.S(8)), r.Height);
            int leading = 0;
            while (leading < text.Length && text[leading] == ' ') leading++;
            var flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Text is drawn with NoPrefix so an ampersand in a file name is shown literally rather
            // than as a mnemonic.
            TextRenderer.DrawText(g, text, _list.Font, textRect, textColor, flags | TextFormatFlags.EndEllipsis);
            if (leading > 0)
            {
                // A warning-coloured underline marks exactly the leading spaces, with a minimum
                // width of S(3) so that even one space is visible.
                using (var p = new Pen(Theme.Warning, Math.Max(1, Theme.S(2))))
                    g.DrawLine(p, textRect.Left, r.Bottom - Theme.S(4),
                        textRect.Left + Math.Max(Theme.S(3), SpanWidth(g, text.Substring(0, leading), r.Height, flags)),
                        r.Bottom - Theme.S(4));
            }
            string note = LeadingSpaceNote(text);
            if (note.Length > 0)
            {
                // The note starts right after the full text width. It gets an ellipsis when the
                // row is too narrow, and its width is clamped to at least 1.
                int x = SpanWidth(g, text, r.Height, flags);
                var noteRect = new Rectangle(textRect.Left + x, r.Top, Math.Max(1, textRect.Right - textRect.Left - x), r.Height);
                TextRenderer.DrawText(g, note, _list.Font, noteRect, selected ? Theme.AccentText : Theme.Muted,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if ((e.State & DrawItemState.Focus) == DrawItemState.Focus) e.DrawFocusRectangle();
        }

        /// <summary>입력한 이름은 그대로 등록하고, *실제 대상이 없을 때만* 같은 이름에서 앞 공백만 뺀 게 더 그럴듯하면 표면화한다.</summary>
        private void CheckLeadingSpaceTypo(string root, string relative)
        {
            try
            {
                // Does nothing unless there is a root, the name has a leading-space segment, and
                // the root folder exists.
                if (string.IsNullOrEmpty(root) || LeadingSpaceNote(relative).Length == 0 || !Directory.Exists(root)) return;
                string[] parts = relative.Split('\\');
                // Only backslash is treated as a separator here, and each segment loses all its
                // leading spaces. With root "C:\App" and " data", it compares "C:\App\ data"
                // against "C:\App\data".
                for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].TrimStart(' ');
                string stripped = string.Join("\\", parts);
                string asTyped = root.TrimEnd('\\') + "\\" + relative;
                string trimmed = root.TrimEnd('\\') + "\\" + stripped;
                bool exists = File.Exists(asTyped) || Directory.Exists(asTyped);
                bool betterExists = File.Exists(trimmed) || Directory.Exists(trimmed);
                // Warns only when the name as typed does not exist and the trimmed name does; the
                // stored entry is never changed.
                if (exists || !betterExists) return;
                _reason.Text = "확인 필요: 입력한 이름('" + relative + "', 앞 공백 포함)은 지금 설치 폴더에 없고, "
                    + "앞 공백이 없는 이름('" + stripped + "')이 있습니다. 의도한 이름인지 살펴보세요(이름은 입력한 그대로 등록했습니다).";
                _reason.ForeColor = Theme.Warning;
            }
            catch (Exception) { /* 보조 진단이다 — 실패해도 등록에는 영향이 없다. */ }
        }

        /// <summary>공백 글자만 있는 문자열의 측정이 0이 되지 않도록 양쪽에 글자를 붙여 너비 차이로 계산한다.</summary>
        private int SpanWidth(Graphics g, string text, int height, TextFormatFlags flags)
        {
            Size proposed = new Size(int.MaxValue, height);
            // A string made only of spaces can measure as zero width, so bars are added around the
            // text and the width of "||" is subtracted. For example, "|  |" minus "||" gives the
            // width of two spaces.
            Size both = TextRenderer.MeasureText(g, "|" + text + "|", _list.Font, proposed, flags);
            Size edge = TextRenderer.MeasureText(g, "||", _list.Font, proposed, flags);
            return both.Width - edge.Width;
        }

        private void UpdateCount()
        {
            // Keeps a just-shown "added" notice in place; callers that want the count to show
            // reset the colour to Muted first.
            if (_status.ForeColor == Theme.Success) return;  // 'N개' 문구가 방금 추가 통지를 덮어쓰지 않게
            SetStatus(_purpose + " 항목 " + _list.Items.Count + "개", Theme.Muted);
        }

        private void SetStatus(string text, Color color)
        {
            _status.Text = text ?? "";
            _status.ForeColor = color;
            // Warnings are copied into the wider _reason label, which has more room than the
            // ellipsized status line; any other colour clears _reason.
            _reason.Text = color == Theme.Warning ? (text ?? "") : "";
            _reason.ForeColor = Theme.Warning;
        }
    }
}

/*
 * Five modal dialogs built on ThemedDialog: a preview of a root-folder change, a prompt about
 * unsaved edits, a choice for an installer EXE, a decision when two versions cannot be compared,
 * and a one-line text input. Each constructor builds its controls with sizes scaled through
 * Theme.S and Theme.P and places its buttons right to left from the client width. Click handlers
 * store the user's pick in a result property before setting DialogResult, which closes the modal
 * form. The static Ask helpers create a dialog in a using block, show it against an owner and read
 * the result property before the dialog is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    // root change preview. the user sees exactly what will be saved (and, in move mode,
    // what moves) before anything is applied; this dialog only displays the rows.
    internal sealed class CustomRootPreviewDialog : ThemedDialog
    {
        /// <summary>
        /// Never null once the constructor has run, so Populate, ShowDetail and Apply read it
        /// without checks.
        /// </summary>
        private readonly CustomRootPreview _preview;
        private readonly ListView _list;
        private readonly Label _detail;
        private readonly Label _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _close;

        public CustomRootPreviewDialog(CustomRootPreview preview)
        {
            // A null preview is replaced by a default instance, so every later member access has
            // an object to read.
            _preview = preview ?? new CustomRootPreview();
            bool move = _preview.IsMove;
            Text = move ? "설치 폴더를 ▸ 경로 변경 후 파일까지 이동 · 확인"
                        : "설치 폴더를 ▸ 경로만 변경 · 확인";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1000, 580);
            MinimumSize = Theme.S(720, 460);

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(104), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            // The full root path is shown when it is non-empty; otherwise the shorter Root text is
            // used.
            Label root = NewLine("새 기준 폴더: " + (_preview.RootFull.Length > 0 ? _preview.RootFull : _preview.Root), Theme.Text, Theme.BodyBoldFont);
            Label note = NewLine(move
                ? "마지막 폴더 이름은 그대로 · 실제 폴더를 이 폴더 아래로 옮김 · 실행 중인 프로그램은 먼저 닫음 · 실패하면 옮긴 폴더를 되돌림"
                : "마지막 폴더 이름은 그대로 · 설정의 설치 경로만 이 폴더 아래로 바꿈 · 실제 파일은 옮기지 않음",
                Theme.Muted, Theme.MetaFont);
            // The counts line turns to the warning colour when any row is blocked or when the
            // preview as a whole cannot be applied.
            Label counts = NewLine(_preview.CountsText, _preview.BlockedCount > 0 || !_preview.CanApply ? Theme.Warning : Theme.Text, Theme.BodyFont);
            // Each label is 24 units high, so offsets 10, 38 and 66 stack them with 4-unit gaps
            // inside the 104-unit header.
            root.Top = Theme.S(10); note.Top = Theme.S(38); counts.Top = Theme.S(66);
            header.Controls.AddRange(new Control[] { root, note, counts });
            // The labels start at a fixed width of 940. On resize each one is set to the header
            // width minus 32, matching the 16-unit left offset plus a 16-unit right margin, so
            // AutoEllipsis trims text at the visible edge.
            header.Resize += delegate
            {
                foreach (Control c in header.Controls)
                    c.Width = header.ClientSize.Width - Theme.S(32);
            };

            // Single selection with full-row select, so the selection handler only has to read the
            // first selected item.
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, ShowItemToolTips = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            Theme.ApplyNativeTheme(_list);
            // Five columns; Populate adds the status label plus four subitems per row in this same
            // order.
            _list.Columns.Add("상태", Theme.S(64));
            _list.Columns.Add("프로그램", Theme.S(160));
            _list.Columns.Add("현재 경로", Theme.S(250));
            _list.Columns.Add("새 경로", Theme.S(250));
            _list.Columns.Add("비고", Theme.S(236));

            Surface tableHost = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            tableHost.Controls.Add(_list);

            _detail = new Label
            {
                Dock = DockStyle.Bottom, Height = Theme.S(84), AutoSize = false, AutoEllipsis = true,
                Padding = Theme.P(0, 8, 0, 0), Font = Theme.MetaFont, ForeColor = Theme.Text,
                BackColor = System.Drawing.Color.Transparent, UseMnemonic = false
            };
            // The detail label is refreshed only when something is selected; if the selection is
            // cleared, the last detail text stays.
            _list.SelectedIndexChanged += delegate
            {
                if (_list.SelectedItems.Count > 0)
                    ShowDetail(_list.SelectedItems[0].Tag as CustomRootPreviewRow);
            };

            // The table host is added before the detail label. WinForms docks higher-index
            // controls first, so the bottom detail strip takes its 84 units and the list fills
            // what remains.
            Panel tableArea = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background };
            tableArea.Controls.Add(tableHost);
            tableArea.Controls.Add(_detail);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _apply = new FlatButton(move ? "변경하여 이동" : "경로 변경",
                ButtonVariant.Primary, move ? Glyph.Download : Glyph.Check);
            // The secondary button reads as cancel when the change can be applied and as close
            // when it cannot.
            _close = new FlatButton(_preview.CanApply ? "취소" : "닫기",
                ButtonVariant.Secondary, Glyph.None);
            // A Cancel result lets this button dismiss the modal dialog without running Apply.
            _close.DialogResult = DialogResult.Cancel;
            _status = new Label
            {
                AutoSize = false, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = Theme.MetaFont, BackColor = System.Drawing.Color.Transparent, UseMnemonic = false
            };
            // Disabled when the preview cannot be applied; Apply checks CanApply again anyway.
            _apply.Enabled = _preview.CanApply;
            _apply.Click += delegate { Apply(); };
            footer.Controls.AddRange(new Control[] { _status, _apply, _close });
            // Buttons are laid out right to left: close sits 16 units from the right edge, apply 8
            // units left of it, both centred vertically. Example: a 1000-wide footer with a
            // 100-wide close button and a 140-wide apply button puts close at x=884 and apply at
            // x=736, giving the status label a width of 736 - 32 = 704 starting at x=16.
            footer.Resize += delegate
            {
                int right = Theme.S(16);
                int y = (footer.Height - _apply.Height) / 2;
                _close.Location = new System.Drawing.Point(footer.Width - right - _close.Width, y);
                _apply.Location = new System.Drawing.Point(_close.Left - Theme.S(8) - _apply.Width, y);
                // the note always sits on the left and gets whatever room the buttons leave,
                // so it stays width-driven instead of assuming a wide window.
                _status.SetBounds(right, 0, Math.Max(0, _apply.Left - right * 2), footer.Height);
            };

            // Added in this order, the footer docks first at the bottom, then the header at the
            // top, and the table area fills the rest.
            Controls.Add(tableArea);
            Controls.Add(header);
            Controls.Add(footer);
            // Esc maps to the close button. Enter is bound to apply only when applying is
            // possible, so it never targets a disabled button.
            CancelButton = _close;
            if (_preview.CanApply)
                AcceptButton = _apply;

            // Populate runs before the status text is set; the counts in the status message come
            // from the preview, not from the list.
            Populate();
            if (_preview.CanApply)
            {
                _status.ForeColor = Theme.Muted;
                // In move mode the message names both the number of folders moved and the number
                // of paths saved; otherwise only the path count.
                _status.Text = move
                    ? "폴더 " + _preview.MoveCount + "개를 옮기고 설치 경로 " + _preview.ChangeCount +
                      "개를 저장합니다. 대상 폴더가 비어 있지 않으면 옮기지 않습니다."
                    : "설치 경로 " + _preview.ChangeCount + "개를 저장합니다(실제 파일은 그대로).";
            }
            else
            {
                _status.ForeColor = Theme.Warning;
                // When blocked, the preview's block reason is followed by a note that nothing was
                // changed.
                _status.Text = _preview.BlockText + " 아무것도 바꾸지 않았습니다.";
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitToWorkingArea();
        }

        /// <summary>
        /// Builds a fixed-height single-line label at left 16. The header resize handler overwrites
        /// its initial width. Mnemonics are off, so '&amp;' in a path is drawn literally.
        /// </summary>
        private static Label NewLine(string text, System.Drawing.Color color, System.Drawing.Font font)
        {
            return new Label
            {
                Text = text ?? "", AutoSize = false, AutoEllipsis = true,
                Left = Theme.S(16), Height = Theme.S(24), Width = Theme.S(940),
                ForeColor = color, Font = font, BackColor = System.Drawing.Color.Transparent, UseMnemonic = false
            };
        }

        /// <summary>
        /// Rebuilds the list from the preview rows and selects the first blocked row, or the first
        /// row if none is blocked. BeginUpdate and EndUpdate sit in try/finally so painting resumes
        /// even if building a row throws. The detail label is set explicitly at the end.
        /// </summary>
        private void Populate()
        {
            bool move = _preview.IsMove;
            _list.BeginUpdate();
            ListViewItem firstAttention = null;
            try
            {
                _list.Items.Clear();
                foreach (CustomRootPreviewRow row in _preview.Rows)
                {
                    // The first cell is the row's status label, whose wording depends on whether
                    // this is a move.
                    ListViewItem item = new ListViewItem(row.Label(move));
                    item.SubItems.Add(row.Name);
                    // An empty current path shows "(비어 있음)" and an empty new path shows "-". The
                    // tooltip and detail text use OldText and NewText instead, which prefer the
                    // full paths.
                    item.SubItems.Add(row.OldPath.Length > 0 ? row.OldPath : "(비어 있음)");
                    item.SubItems.Add(row.NewPath.Length > 0 ? row.NewPath : "-");
                    item.SubItems.Add(row.Remark(move));
                    // The tooltip lists name, current and new locations, and adds the remark line
                    // only when the remark is non-empty.
                    item.ToolTipText = row.Name + "\r\n현재: " + OldText(row) + "\r\n새 위치: " + NewText(row) +
                                       (row.Remark(move).Length > 0 ? "\r\n" + row.Remark(move) : "");
                    // The row is kept on the item so the selection handler and ShowDetail can
                    // recover it.
                    item.Tag = row;
                    // Blocked rows take precedence; a blocked row whose status is also "Same" is
                    // still drawn in warning colours.
                    if (row.Blocked)
                    {
                        item.ForeColor = Theme.Warning;
                        item.Font = Theme.BodyBoldFont; // slightly emphasize so blocked rows stand out from normal text
                    }
                    else if (string.Equals(row.Status, "Same", StringComparison.OrdinalIgnoreCase))
                    {
                        item.ForeColor = Theme.DisabledText;
                    }
                    _list.Items.Add(item);
                    // Only the first blocked row is remembered; later blocked rows do not replace
                    // it.
                    if (firstAttention == null && row.Blocked) firstAttention = item;
                }
                // With no blocked rows the first item is chosen. An empty list leaves null, and
                // ShowDetail then clears the detail label.
                if (firstAttention == null && _list.Items.Count > 0) firstAttention = _list.Items[0];
                if (firstAttention != null)
                {
                    firstAttention.Selected = true;
                    firstAttention.Focused = true;
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            // The explicit call sets the detail text whether or not the selection change above has
            // raised SelectedIndexChanged.
            ShowDetail(firstAttention == null ? null : firstAttention.Tag as CustomRootPreviewRow);
        }

        /// <summary>
        /// Fallback order: full current path, then the short path, then the empty placeholder.
        /// Example: OldFull "" and OldPath "App" gives "App".
        /// </summary>
        private static string OldText(CustomRootPreviewRow row)
        {
            if (row.OldFull.Length > 0) return row.OldFull;
            return row.OldPath.Length > 0 ? row.OldPath : "(비어 있음)";
        }

        /// <summary>
        /// Same fallback pattern for the new location, ending in "-" when both are empty.
        /// </summary>
        private static string NewText(CustomRootPreviewRow row)
        {
            if (row.NewFull.Length > 0) return row.NewFull;
            return row.NewPath.Length > 0 ? row.NewPath : "-";
        }

        /// <summary>
        /// A null row clears the label. Otherwise the first line is name, status label and optional
        /// remark joined by " · ", followed by a current-path line and a new-path line.
        /// </summary>
        private void ShowDetail(CustomRootPreviewRow row)
        {
            if (row == null) { _detail.Text = ""; return; }
            bool move = _preview.IsMove;
            string remark = row.Remark(move);
            _detail.ForeColor = row.Blocked ? Theme.Warning : Theme.Text;
            _detail.Text = row.Name + " · " + row.Label(move) +
                           (remark.Length > 0 ? " · " + remark : "") + "\r\n" +
                           "현재: " + OldText(row) + "\r\n" +
                           "새 위치: " + NewText(row);
        }

        /// <summary>
        /// Checks CanApply again so ApplySelection cannot close with OK on a blocked preview. The
        /// return value tells the caller whether the dialog closed.
        /// </summary>
        private bool Apply()
        {
            if (!_preview.CanApply) return false;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Read-only views of what the dialog currently shows, read straight from the controls.
        /// </summary>
        internal int RowCount { get { return _list.Items.Count; } }
        internal bool ApplyEnabled { get { return _apply.Enabled; } }
        internal string ApplyText { get { return _apply.Text; } }
        internal string StatusText { get { return _status.Text; } }
        internal string DetailText { get { return _detail.Text; } }
        /// <summary>
        /// One string per list item, with all cells joined by " | " in column order. Example:
        /// "status | name | current | new | remark".
        /// </summary>
        internal List<string> RowTexts()
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem item in _list.Items)
            {
                List<string> cells = new List<string>();
                foreach (ListViewItem.ListViewSubItem sub in item.SubItems) cells.Add(sub.Text);
                rows.Add(string.Join(" | ", cells.ToArray()));
            }
            return rows;
        }
        /// <summary>
        /// Goes through the same guarded path as the apply button.
        /// </summary>
        internal bool ApplySelection() { return Apply(); }
    }

    // shown before closing/quitting when the detail panel holds edits that have not been
    // saved. every branch is an explicit button - the user never has to guess what a close
    // button will do with unsaved work.
    internal sealed class UnsavedChangesDialog : ThemedDialog
    {
        /// <summary>
        /// Blank button texts fall back to default labels; the third button's label is fixed.
        /// </summary>
        public UnsavedChangesDialog(string programName, string saveText, string discardText)
        {
            Text = "수정한 내용 확인";
            ClientSize = Theme.S(520, 196);
            // Starts as KeepEditing, so closing through the title bar without pressing a button
            // reports keep-editing.
            Choice = UnsavedChoice.KeepEditing;

            // A non-blank name is trimmed and quoted; otherwise a generic phrase stands in.
            string name = string.IsNullOrWhiteSpace(programName) ? "이 프로그램" : "'" + programName.Trim() + "'";
            ThemedLabel title = new ThemedLabel
            {
                Text = "수정한 내용이 있습니다.",
                Role = "section",
                Location = new System.Drawing.Point(Theme.S(20), Theme.S(16)),
                AutoSize = true
            };
            ThemedLabel detail = new ThemedLabel
            {
                Text = name + " 설정에 저장하지 않은 변경이 있습니다.\r\n저장하지 않고 닫으면 수정한 내용이 사라집니다.",
                Role = "body",
                Location = new System.Drawing.Point(Theme.S(20), Theme.S(52)),
                Size = Theme.S(480, 60),
                AutoSize = false
            };

            FlatButton save = new FlatButton(string.IsNullOrWhiteSpace(saveText) ? "저장" : saveText,
                ButtonVariant.Primary, Glyph.Check);
            FlatButton discard = new FlatButton(string.IsNullOrWhiteSpace(discardText) ? "수정 취소" : discardText,
                ButtonVariant.Secondary, Glyph.None);
            FlatButton keep = new FlatButton("계속 편집", ButtonVariant.Secondary, Glyph.Edit);
            // Each handler sets Choice before DialogResult, because assigning DialogResult on a
            // modal form closes it.
            save.Click += delegate { Choice = UnsavedChoice.Save; DialogResult = DialogResult.OK; };
            discard.Click += delegate { Choice = UnsavedChoice.Discard; DialogResult = DialogResult.OK; };
            keep.Click += delegate { Choice = UnsavedChoice.KeepEditing; DialogResult = DialogResult.Cancel; };

            int top = Theme.S(134);
            // Right to left: keep sits 20 units from the right edge, then discard and save each 8
            // units further left.
            keep.Location = new System.Drawing.Point(ClientSize.Width - Theme.S(20) - keep.Width, top);
            discard.Location = new System.Drawing.Point(keep.Left - Theme.S(8) - discard.Width, top);
            save.Location = new System.Drawing.Point(discard.Left - Theme.S(8) - save.Width, top);

            Controls.Add(title);
            Controls.Add(detail);
            Controls.Add(save);
            Controls.Add(discard);
            Controls.Add(keep);
            AcceptButton = save; // Enter chooses the safe action, not discard
            CancelButton = keep; // Esc keeps editing - never silently discards
            title.ApplyTheme();
            detail.ApplyTheme();
            // The button references are kept so code inside the assembly can reach the same
            // buttons the user sees.
            SaveButton = save; DiscardButton = discard; KeepButton = keep;
        }

        public UnsavedChoice Choice { get; private set; }
        internal FlatButton SaveButton { get; private set; }
        internal FlatButton DiscardButton { get; private set; }
        internal FlatButton KeepButton { get; private set; }

        /// <summary>
        /// Returns Save, Discard or KeepEditing. Any close that does not go through save or discard
        /// yields KeepEditing.
        /// </summary>
        public static UnsavedChoice Ask(System.Windows.Forms.IWin32Window owner, string programName,
            string saveText, string discardText)
        {
            using (UnsavedChangesDialog dialog = new UnsavedChangesDialog(programName, saveText, discardText))
            {
                dialog.ShowDialog(owner);
                return dialog.Choice;
            }
        }
    }

    // asks how to handle an installer EXE the user picked. honest about the limits: some
    // installers cannot be unpacked, so the best-effort EXE extraction is offered beside a
    // download-only choice (when allowed) and picking a different file. nothing happens until
    // the user chooses; Escape or close backs out without a choice.
    internal sealed class InstallerChoiceDialog : ThemedDialog
    {
        // shown verbatim on the dialog
        internal const string Message = "설치용 EXE로 보입니다. 설치 프로그램을 " +
            "실행하지 않고 내부 파일의 압축 해제를 시도할 수 있습니다. " +
            "파일에 따라 해제가 실패하거나 추가 설정이 필요할 수 있습니다.";

        /// <summary>
        /// Choice starts empty, so a title-bar close returns "" just like the close button.
        /// </summary>
        public InstallerChoiceDialog(string fileName, string kindLabel, bool downloadOnlyAllowed)
        {
            Text = "설치 파일 처리 방법";
            ClientSize = Theme.S(640, 236);
            Choice = "";

            ThemedLabel heading = new ThemedLabel
            {
                Text = string.IsNullOrWhiteSpace(fileName) ? "고른 파일" : fileName.Trim(),
                Role = "section",
                Location = new System.Drawing.Point(Theme.S(20), Theme.S(16)),
                AutoSize = true,
                UseMnemonic = false // '&' in a file name must not become an accelerator
            };
            // The body is an optional trimmed kind line, then the fixed message, then an extra
            // note only when download-only is not allowed.
            ThemedLabel body = new ThemedLabel
            {
                Text = (string.IsNullOrWhiteSpace(kindLabel) ? "" : "종류: " + kindLabel.Trim() + "\r\n") +
                       Message +
                       (downloadOnlyAllowed ? ""
                        : "\r\n(이미 등록된 프로그램은 목록을 바꾸지 않습니다 - 파일만 받으려면 " +
                          "'프로그램 추가'에서 설치판 다운로드로 새로 등록하세요.)"),
                Role = "body",
                Location = new System.Drawing.Point(Theme.S(20), Theme.S(50)),
                Size = Theme.S(600, 110),
                AutoSize = false,
                UseMnemonic = false
            };

            FlatButton extract = new FlatButton("EXE 추출 시도", ButtonVariant.Primary, Glyph.Download);
            extract.Click += delegate { Choice = "Extract"; DialogResult = DialogResult.OK; };

            FlatButton downloadOnly = new FlatButton("파일만 다운로드", ButtonVariant.Secondary, Glyph.None);
            // The download-only button is always shown but disabled when not allowed, so its click
            // handler cannot fire then.
            downloadOnly.Enabled = downloadOnlyAllowed;
            downloadOnly.Click += delegate { Choice = "DownloadOnly"; DialogResult = DialogResult.OK; };

            FlatButton pickOther = new FlatButton("다른 파일 선택", ButtonVariant.Secondary, Glyph.None);
            pickOther.Click += delegate { Choice = "Other"; DialogResult = DialogResult.OK; };

            FlatButton close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None);
            // Sets the empty choice explicitly, matching the initial value.
            close.Click += delegate { Choice = ""; DialogResult = DialogResult.Cancel; };

            // Four buttons right to left from a 20-unit margin with 8-unit gaps; extract ends up
            // leftmost.
            int top = Theme.S(176);
            close.Location = new System.Drawing.Point(ClientSize.Width - Theme.S(20) - close.Width, top);
            pickOther.Location = new System.Drawing.Point(close.Left - Theme.S(8) - pickOther.Width, top);
            downloadOnly.Location = new System.Drawing.Point(pickOther.Left - Theme.S(8) - downloadOnly.Width, top);
            extract.Location = new System.Drawing.Point(downloadOnly.Left - Theme.S(8) - extract.Width, top);

            Controls.Add(heading);
            Controls.Add(body);
            Controls.Add(extract);
            Controls.Add(downloadOnly);
            Controls.Add(pickOther);
            Controls.Add(close);
            // Esc maps to close. No AcceptButton is set, so Enter has no form-level default
            // choice.
            CancelButton = close;
            heading.ApplyTheme();
            body.ApplyTheme();
        }

        // "Extract" | "DownloadOnly" | "Other" | "" (closed/cancelled)
        public string Choice { get; private set; }

        public static string Ask(System.Windows.Forms.IWin32Window owner, string fileName,
                                 string kindLabel, bool downloadOnlyAllowed)
        {
            using (InstallerChoiceDialog dialog = new InstallerChoiceDialog(fileName, kindLabel, downloadOnlyAllowed))
            {
                dialog.ShowDialog(owner);
                // A null choice is turned into "" so callers can compare strings directly.
                return dialog.Choice ?? "";
            }
        }
    }

    // modal decision for versions whose notation cannot be compared:
    // refuse by default, continue only on an explicit, per-job choice
    internal sealed class VersionDecisionDialog : ThemedDialog
    {
        public VersionDecisionDialog(string programName, string current, string release, string reason)
        {
            Text = "버전을 비교할 수 없음";
            // Defaults to not installing, so any close path other than the install button returns
            // false.
            Install = false;

            // Text width is the dialog width minus 20-unit margins on both sides.
            int width = Theme.S(640);
            int textWidth = width - Theme.S(40);
            string name = string.IsNullOrWhiteSpace(programName) ? "이 프로그램" : programName.Trim();
            ThemedLabel header = new ThemedLabel
            {
                Text = name, Role = "section", AutoSize = false, UseMnemonic = false
            };
            // Null current or release values are shown as empty. The reason line appears only when
            // the reason is non-blank.
            string message =
                "현재 버전: " + (current ?? "").Trim() + "\r\n새 버전: " + (release ?? "").Trim() +
                "\r\n\r\n표기 방식이 달라 최신인지 판단할 수 없습니다." +
                (string.IsNullOrWhiteSpace(reason) ? "" : "\r\n(" + reason.Trim() + ")") +
                "\r\n\r\n" +
                "진행하지 않기: 설치하지 않고 기존 설치와 버전 기록을 그대로 둡니다(보류).\r\n" +
                "이 버전으로 설치하기: 이 프로그램만, 이번 작업에서만 새 버전을 설치합니다. " +
                "설정은 바꾸지 않습니다.";
            ThemedLabel body = new ThemedLabel
            {
                Text = message, Role = "body", AutoSize = false, UseMnemonic = false
            };
            header.ApplyTheme();
            body.ApplyTheme();
            // NoPrefix matches UseMnemonic = false, and WordBreak wraps at textWidth, so the
            // measured height matches how the label draws.
            TextFormatFlags wrapFlags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
            // Both labels are measured with unlimited height and padded by 4, so a long program
            // name or reason grows the label instead of being cut off.
            int headerHeight = TextRenderer.MeasureText(header.Text, header.Font,
                new Size(textWidth, int.MaxValue), wrapFlags).Height + Theme.S(4);
            int bodyHeight = TextRenderer.MeasureText(body.Text, body.Font,
                new Size(textWidth, int.MaxValue), wrapFlags).Height + Theme.S(4);
            header.Bounds = new Rectangle(Theme.S(20), Theme.S(16), textWidth, headerHeight);
            body.Bounds = new Rectangle(Theme.S(20), header.Bottom + Theme.S(8), textWidth, bodyHeight);

            FlatButton hold = new FlatButton("진행하지 않기", ButtonVariant.Primary, Glyph.Stop);
            FlatButton install = new FlatButton("이 버전으로 설치하기", ButtonVariant.Secondary, Glyph.Download);
            hold.Click += delegate { Install = false; DialogResult = DialogResult.Cancel; };
            install.Click += delegate { Install = true; DialogResult = DialogResult.OK; };

            // The dialog height follows the text. At 100% scale, a body ending at y=300 with
            // 32-high buttons gives buttonTop 318 and a client height of 318 + 32 + 18 = 368.
            int buttonTop = body.Bottom + Theme.S(18);
            ClientSize = new Size(width, buttonTop + Math.Max(hold.Height, install.Height) + Theme.S(18));
            hold.Location = new Point(ClientSize.Width - Theme.S(20) - hold.Width, buttonTop);
            install.Location = new Point(hold.Left - Theme.S(8) - install.Width, buttonTop);

            Controls.Add(header);
            Controls.Add(body);
            Controls.Add(hold);
            Controls.Add(install);
            // Enter and Esc both resolve to hold, so keyboard dismissal never installs.
            AcceptButton = hold; // Enter is the safe, default branch: do not install
            CancelButton = hold;
            HoldButton = hold; InstallButton = install; BodyLabel = body;
        }

        public bool Install { get; private set; }
        internal FlatButton HoldButton { get; private set; }
        internal FlatButton InstallButton { get; private set; }
        internal ThemedLabel BodyLabel { get; private set; }

        /// <summary>
        /// Returns true only when the install button was clicked.
        /// </summary>
        public static bool Ask(System.Windows.Forms.IWin32Window owner, string programName,
                               string current, string release, string reason)
        {
            using (VersionDecisionDialog dialog = new VersionDecisionDialog(programName, current, release, reason))
            {
                dialog.ShowDialog(owner);
                return dialog.Install;
            }
        }
    }

    /// <summary>
    /// Single-line text prompt. OK and Cancel close the form through their DialogResult values
    /// without click handlers, and the caller reads Value afterwards.
    /// </summary>
    internal sealed class InputDialog : ThemedDialog
    {
        private readonly TextBox _box;

        public InputDialog(string title, string caption, string value)
        {
            Text = title;
            ClientSize = Theme.S(440, 170);

            ThemedLabel label = new ThemedLabel
            {
                Text = caption, Role = "caption", Location = new System.Drawing.Point(Theme.S(20), Theme.S(18)), AutoSize = true
            };
            // A null initial value becomes an empty box.
            _box = new TextBox
            {
                Text = value ?? "",
                Location = new System.Drawing.Point(Theme.S(20), Theme.S(48)),
                Width = Theme.S(400),
                Font = Theme.BodyFont
            };
            FlatButton ok = new FlatButton("확인", ButtonVariant.Primary, Glyph.Check);
            ok.DialogResult = DialogResult.OK;
            FlatButton cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None);
            cancel.DialogResult = DialogResult.Cancel;
            // OK is placed left of Cancel with an 8-unit gap; both sit 20 units from the right
            // edge at y=112.
            ok.Location = new System.Drawing.Point(ClientSize.Width - Theme.S(20) - ok.Width - cancel.Width - Theme.S(8), Theme.S(112));
            cancel.Location = new System.Drawing.Point(ClientSize.Width - Theme.S(20) - cancel.Width, Theme.S(112));
            Controls.Add(label);
            Controls.Add(_box);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            label.ApplyTheme();
        }

        /// <summary>
        /// Returns the trimmed text however the dialog was closed, so the caller has to check the
        /// ShowDialog result to tell OK from Cancel.
        /// </summary>
        public string Value { get { return (_box.Text ?? "").Trim(); } }
    }
}

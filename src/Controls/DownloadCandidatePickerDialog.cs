/*
 * Shows the aggregator's auto-setup summary and lets the user pick which downloadable file to use.
 * The constructor builds a header of three summary lines, a list with one row per candidate and a
 * footer with a status line and buttons, then calls Populate. Populate fills the rows, preselects
 * a default row and refreshes the status. Each change of selection re-runs
 * UpdateStatusForSelection, which enables the apply button only for candidates whose RuleReady is
 * set. Apply, reached by the button, Enter or a double-click, asks for confirmation on
 * non-recommended files, stores the choice in Selection and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Themed choice of which downloadable file to use (vendor- or aggregator-sourced).
    /// </summary>
    internal sealed class DownloadCandidatePickerDialog : ThemedDialog
    {
        /// <summary>
        /// The constructor replaces a null summary with a new instance, so later code reads it
        /// without null checks; its string members are read through .Length and must not be null.
        /// </summary>
        private readonly AggregatorAutoSummary _summary;
        private readonly ListView _list;
        private readonly Label _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _close;

        public DownloadCandidatePickerDialog(AggregatorAutoSummary summary)
        {
            _summary = summary ?? new AggregatorAutoSummary();
            Text = "받을 파일 선택 · " + _summary.Provider + " 자동 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1040, 560);
            MinimumSize = Theme.S(720, 420);

            Panel header = new Panel
            {
                Dock = DockStyle.Top, Height = Theme.S(104), Padding = Theme.P(16, 12, 16, 6),
                BackColor = Theme.Background
            };

            // The first two header lines change wording for SourceForge projects; an empty URL or
            // version shows a "not found" placeholder instead of a blank.
            Label source = _summary.IsSourceForge
                ? NewLine("SourceForge 프로젝트 파일: " + (_summary.PageUrl.Length > 0 ? _summary.PageUrl : "(찾지 못함)"),
                    Theme.Muted, Theme.MetaFont)
                : NewLine("공식 다운로드 페이지: " + (_summary.OfficialPageUrl.Length > 0 ? _summary.OfficialPageUrl : "(찾지 못함)"),
                    Theme.Muted, Theme.MetaFont);
            Label latest = _summary.IsSourceForge
                ? NewLine("SourceForge 권장 버전: " + (_summary.Version.Length > 0 ? _summary.Version : "(찾지 못함)") +
                    (_summary.SiteFileName.Length > 0 ? "  · 권장 파일: " + _summary.SiteFileName : ""),
                    Theme.Text, Theme.BodyBoldFont)
                : NewLine(_summary.Provider + "의 최신 버전: " + (_summary.Version.Length > 0 ? _summary.Version : "(찾지 못함)") +
                    (_summary.SiteFileName.Length > 0 ? "  · " + _summary.Provider + "에 적힌 파일(참고): " + _summary.SiteFileName : ""),
                    Theme.Text, Theme.BodyBoldFont);
            // The reason line is drawn in the warning colour only when the summary says a choice
            // is needed.
            Label reason = NewLine(_summary.Reason.Length > 0 ? _summary.Reason : "받을 파일을 고르세요.",
                _summary.NeedsChoice ? Theme.Warning : Theme.Muted, Theme.BodyFont);

            // The header lines sit at fixed vertical offsets inside the 104-unit header.
            source.Top = Theme.S(10); latest.Top = Theme.S(38); reason.Top = Theme.S(66);
            header.Controls.AddRange(new Control[] { source, latest, reason });
            header.Resize += delegate
            {
                // The width leaves 16 units on each side, matching the Left offset that NewLine
                // gives every label.
                foreach (Control ctl in header.Controls) ctl.Width = header.ClientSize.Width - Theme.S(32);
            };

            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, BorderStyle = BorderStyle.None, BackColor = Theme.Card,
                ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            Theme.ApplyNativeTheme(_list);
            _list.Columns.Add("판단", Theme.S(116));
            _list.Columns.Add("파일", Theme.S(230));
            _list.Columns.Add("종류", Theme.S(170));
            _list.Columns.Add("아키텍처", Theme.S(88));
            _list.Columns.Add("버전", Theme.S(60));
            _list.Columns.Add("이유", Theme.S(230));
            _list.Columns.Add("호스트", Theme.S(110));
            // Selecting a row refreshes the status text and the apply button's enabled state.
            _list.SelectedIndexChanged += delegate { UpdateStatusForSelection(); };
            _list.DoubleClick += delegate { Apply(); };

            Surface listSurface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            listSurface.Controls.Add(_list);
            Panel listFrame = new Panel
            {
                Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background
            };
            listFrame.Controls.Add(listSurface);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _apply = new FlatButton("이 파일로 설정", ButtonVariant.Primary, Glyph.Check);
            _close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _status = new Label
            {
                AutoSize = false, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, UseMnemonic = false
            };
            _apply.Click += delegate { Apply(); };
            footer.Controls.AddRange(new Control[] { _status, _apply, _close });
            // Lays the footer out from the right: close at the edge, apply 8 units to its left,
            // and the status label in the rest. For example, with width 800, close width 80 and
            // apply width 120, close starts at 704, apply at 576, and the status spans 16 to 560.
            footer.Resize += delegate
            {
                int pad = Theme.S(16);
                int buttonY = (footer.Height - _apply.Height) / 2;
                _close.Location = new Point(footer.Width - pad - _close.Width, buttonY);
                _apply.Location = new Point(_close.Left - Theme.S(8) - _apply.Width, buttonY);
                _status.SetBounds(pad, 0, Math.Max(0, _apply.Left - pad * 2), footer.Height);
            };

            // WinForms docks the last-added controls first, so adding the Fill frame first lets
            // the header and footer claim their edges before the list fills what remains.
            Controls.Add(listFrame);
            Controls.Add(header);
            Controls.Add(footer);
            // Enter clicks the apply button only while it is enabled; Esc closes with Cancel,
            // which leaves Selection null.
            AcceptButton = _apply; CancelButton = _close;

            Populate();
        }

        /// <summary>
        /// Set only by Apply; it stays null when the dialog is closed any other way.
        /// </summary>
        public DownloadChoice Selection { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitToWorkingArea();
        }

        /// <summary>
        /// When set, it answers the confirmation question in place of the Yes/No message box.
        /// </summary>
        internal Func<string, bool> ConfirmHook { get; set; }

        internal int RowCount { get { return _list.Items.Count; } }

        /// <summary>
        /// Each row becomes its cells joined by " | ", starting with the marker column.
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

        internal string SelectedFileName
        {
            get { DownloadChoice c = SelectedChoice(); return c != null ? c.FileName : ""; }
        }

        /// <summary>
        /// Matches file names without regard to case and selects the first match; because the list
        /// is single-select, this replaces any earlier selection and fires the status update.
        /// </summary>
        internal bool SelectFile(string fileName)
        {
            foreach (ListViewItem item in _list.Items)
            {
                DownloadChoice c = item.Tag as DownloadChoice;
                if (c != null && string.Equals(c.FileName, fileName, StringComparison.OrdinalIgnoreCase))
                {
                    item.Selected = true; item.Focused = true; item.EnsureVisible(); return true;
                }
            }
            return false;
        }

        internal bool ApplySelection() { return Apply(); }

        private static Label NewLine(string text, Color color, Font font)
        {
            return new Label
            {
                Text = text ?? "", AutoSize = false, AutoEllipsis = true, Left = Theme.S(16),
                Height = Theme.S(24), Width = Theme.S(1000), ForeColor = color, Font = font,
                BackColor = Color.Transparent, UseMnemonic = false
            };
        }

        /// <summary>
        /// The checks are ordered: the current file wins over everything, then non-recommended,
        /// then an unknown product match, and only then the portable distinction.
        /// </summary>
        private static string Marker(DownloadChoice c, bool current)
        {
            if (current) return "현재 선택";
            if (!c.Recommended) return "권장 안 함";
            if (string.Equals(c.ProductMatch, "Unknown", StringComparison.OrdinalIgnoreCase)) return "확인 필요";
            if (!c.IsPortableBuild) return "권장";
            return "권장 · 휴대용";
        }

        private void Populate()
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (DownloadChoice c in _summary.Candidates)
                {
                    // Candidates without a file name are dropped unless the project is on
                    // SourceForge, where they still get a placeholder name.
                    if (c.FileName.Length == 0 && !_summary.IsSourceForge) continue;
                    // A row counts as current only when the summary already has a file name and
                    // the candidate's URL equals the summary's download URL, ignoring case.
                    bool current = _summary.FileName.Length > 0 &&
                        string.Equals(c.Url, _summary.DownloadUrl, StringComparison.OrdinalIgnoreCase);
                    ListViewItem item = new ListViewItem(Marker(c, current));
                    item.SubItems.Add(c.FileName.Length > 0 ? c.FileName : "(파일 이름 없음)");
                    item.SubItems.Add(c.KindLabel);
                    item.SubItems.Add(c.ArchitectureLabel);
                    item.SubItems.Add(c.Version.Length > 0 ? c.Version : "-");
                    // Recommended rows show their reasons; other rows show their blockers,
                    // followed by the reasons if there are any.
                    item.SubItems.Add(c.Recommended ? c.ReasonText : c.BlockerText + (c.Reasons.Count > 0 ? " · " + c.ReasonText : ""));
                    item.SubItems.Add(c.Host);
                    item.Tag = c;
                    // Non-recommended rows are greyed out; recommended rows are bold when portable
                    // or current.
                    if (!c.Recommended) item.ForeColor = Theme.DisabledText;
                    else if (c.IsPortableBuild || current) item.Font = Theme.BodyBoldFont;
                    _list.Items.Add(item);
                }
            }
            finally { _list.EndUpdate(); }

            // Picks a default row after the list is filled: the current download when the summary
            // has a file name, otherwise the first recommended row whose product match is not
            // "Unknown". If nothing matches, no row is selected and apply stays disabled.
            foreach (ListViewItem item in _list.Items)
            {
                DownloadChoice c = (DownloadChoice)item.Tag;
                bool current = _summary.FileName.Length > 0
                    ? string.Equals(c.Url, _summary.DownloadUrl, StringComparison.OrdinalIgnoreCase)
                    : (c.Recommended && !string.Equals(c.ProductMatch,
                        "Unknown", StringComparison.OrdinalIgnoreCase));
                if (current)
                {
                    item.Selected = true; item.Focused = true; item.EnsureVisible();
                    break;
                }
            }
            UpdateStatusForSelection();
        }

        private DownloadChoice SelectedChoice()
        {
            return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as DownloadChoice;
        }

        /// <summary>
        /// With no selection, apply is disabled and the row count is shown. Otherwise apply follows
        /// RuleReady alone, so a non-recommended file can still be applied after confirmation,
        /// while a file without a ready rule never can.
        /// </summary>
        private void UpdateStatusForSelection()
        {
            DownloadChoice c = SelectedChoice();
            if (c == null)
            {
                _status.Text = "후보 " + _list.Items.Count + "개 · 받을 파일을 선택하세요.";
                _apply.Enabled = false;
                return;
            }
            _apply.Enabled = c.RuleReady;
            _status.Text = !c.RuleReady
                ? (_summary.IsSourceForge
                    ? "이 파일은 이름에 버전이 없어 파일 규칙을 준비하지 못했습니다. SourceForge 다운로드 파일 규칙을 직접 입력하세요."
                    : (c.RuleWarning.Length > 0 ? c.RuleWarning + " " : "이 파일은 링크 규칙을 준비하지 못해 선택할 수 없습니다. ") + "공식 다운로드 링크 규칙을 직접 입력하세요."
                  )
                : (c.Recommended ? "선택: " + c.FileName + " · " + c.ReasonText : "주의: " + c.FileName + " · " + c.BlockerText) +
                  (c.RulePinned ? " · 주의: 링크 규칙이 지금 링크에만 맞습니다" : "");
        }

        private bool Confirm(string message)
        {
            if (ConfirmHook != null) return ConfirmHook(message);
            return MessageBox.Show(this, message, "받을 파일 확인",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private bool Apply()
        {
            DownloadChoice c = SelectedChoice();
            if (c == null)
            {
                _status.Text = "먼저 받을 파일을 선택하세요.";
                return false;
            }
            // Re-shows the explanation of why the rule is missing rather than proceeding.
            if (!c.RuleReady)
            {
                UpdateStatusForSelection();
                return false;
            }
            // Only non-recommended files need confirmation; the question lists their blockers, and
            // answering No keeps the dialog open.
            if (!c.Recommended && !Confirm("이 파일은 권장하지 않습니다: " + string.Join(", ", c.Blockers.ToArray()) +
                "\r\n그래도 이 파일로 설정할까요?"))
                return false;
            Selection = c;
            // Setting DialogResult before Close makes ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }
    }
}

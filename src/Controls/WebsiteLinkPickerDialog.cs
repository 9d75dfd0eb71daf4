/*
 * Shows the links found on a download page, lets the user pick one, and turns that pick into a
 * WebsiteSelection that the caller reads after an OK result. The constructor builds the header,
 * the filter bar, the list and the footer, chooses a first candidate and calls Populate. Populate
 * rebuilds the rows from OrderedCandidates and the filter checkbox, and UpdateStatusForSelection
 * keeps the footer text and the Apply button in step with the selected row. ApplyAsync validates
 * the row, asks about hosts, builds the selection, optionally probes the link and collects notes.
 * The shared _busy flag blocks status refreshes and a second apply while a probe is awaited.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// 다운로드 페이지에서 받을 링크를 고르는 창.
    ///
    /// 동작
    ///  1. 링크 목록은 '내려받기로 보이는 링크' 기준으로 시작하고, 체크를 끄면 문서의 모든
    ///     링크를 볼 수 있다.
    ///  2. 링크를 하나 고르고 '선택 적용'을 누르면 링크 선택 규칙을 만들고, 확인 함수가 있으면
    ///     그 링크를 한 번 확인(파일은 받지 않음)해 파일명과 리디렉션 호스트를 반영한다.
    ///  3. 확인 결과나 실패 이유는 선택을 막지 않고 메모로 함께 돌려준다.
    /// </summary>
    internal sealed class WebsiteLinkPickerDialog : ThemedDialog
    {
        private readonly WebsitePickerData _data;
        /// <summary>
        /// Optional link check; it receives the candidate and the merged allowed-host string. When
        /// it is null, ApplyAsync skips the check and only adds a "not checked" note.
        /// </summary>
        private readonly Func<WebsiteLinkCandidate, string, System.Threading.Tasks.Task<WebsiteLinkProbeResult>> _probe;

        // 파일 찾기 테스트에 쓰는 현재 단계 입력(저장되기 전 값일 수 있음)
        private readonly string _currentVersionSource;
        /// <summary>
        /// Passed unchanged to WebsiteSelectorBuilder.Build together with the version source and
        /// the file regex.
        /// </summary>
        private readonly string _currentVersionRegex;
        private readonly string _currentFileRegex;
        /// <summary>
        /// Merged with newly accepted hosts, both for the probe call and for deciding which
        /// redirect hosts are still unknown.
        /// </summary>
        private readonly string _currentAllowedHosts;

        private readonly ListView _list;
        private readonly CheckBox _downloadsOnly;
        private readonly Label _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _close;
        /// <summary>
        /// True from the start of a probe until it returns. While it is set, status refreshes and
        /// further apply requests return early.
        /// </summary>
        private bool _busy;

        public WebsiteLinkPickerDialog(
            WebsitePickerData data,
            Func<WebsiteLinkCandidate, string, System.Threading.Tasks.Task<WebsiteLinkProbeResult>> probe,
            string currentVersionSource,
            string currentVersionRegex,
            string currentFileRegex,
            string currentAllowedHosts)
        {
            // Null inputs become an empty data object and empty strings, so later reads such as
            // Length and Count need no null checks.
            _data = data ?? new WebsitePickerData();
            _probe = probe;
            _currentVersionSource = currentVersionSource ?? "";
            _currentVersionRegex = currentVersionRegex ?? "";
            _currentFileRegex = currentFileRegex ?? "";
            _currentAllowedHosts = currentAllowedHosts ?? "";

            Text = "다운로드 후보 · 파일 찾기 테스트";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1000, 620);
            MinimumSize = Theme.S(760, 480);

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(132), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            // Shows the effective page URL when one was resolved, and otherwise falls back to the
            // configured page URL.
            Label page = NewLine("페이지: " + (_data.EffectivePageUrl.Length > 0 ? _data.EffectivePageUrl : _data.PageUrl), Theme.Muted, Theme.MetaFont);
            Label version = NewLine(VersionLine(), VersionColor(), Theme.BodyBoldFont);
            Label result = NewLine(ResultLine(), ResultColor(), Theme.BodyFont);
            Label hint = NewLine("받을 링크를 하나 고르고 '선택 적용'을 누르면 그 링크를 한 번 확인(파일은 받지 않음)한 뒤 가장 안정적인 링크 선택 규칙을 자동으로 만듭니다. (설정 저장 전까지 반영되지 않음)", Theme.Muted, Theme.MetaFont);
            // Fixed offsets stack the four lines inside the header panel's height.
            page.Top = Theme.S(10);
            version.Top = Theme.S(36);
            result.Top = Theme.S(64);
            hint.Top = Theme.S(92);
            header.Controls.AddRange(new Control[] { page, version, result, hint });
            // Each header line is stretched to the panel width minus the side padding, so
            // AutoEllipsis cuts long text at the visible edge.
            header.Resize += delegate
            {
                foreach (Control c in header.Controls) c.Width = header.ClientSize.Width - Theme.S(32);
            };

            Panel filterBar = new Panel { Dock = DockStyle.Top, Height = Theme.S(36), Padding = Theme.P(16, 4, 16, 4), BackColor = Theme.Background };
            _downloadsOnly = new CheckBox
            {
                Text = "다운로드 파일로 보이는 링크만 표시 (파일명이 있는 링크 · 현재 선택)",
                Checked = true,
                AutoSize = true,
                Location = new Point(Theme.S(16), Theme.S(8)),
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
                BackColor = Color.Transparent,
            };
            // Switching the filter rebuilds the rows and tries to keep the row that was selected,
            // if it is still shown.
            _downloadsOnly.CheckedChanged += delegate { Populate(SelectedCandidate()); };
            filterBar.Controls.Add(_downloadsOnly);

            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = false,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                Font = Theme.BodyFont,
            };
            Theme.ApplyNativeTheme(_list);
            _list.ShowItemToolTips = true;
            // The unlabeled first column holds the current-selection or current-match mark. The
            // column order must match the SubItems order in Populate, which VisibleRowTexts also
            // returns.
            _list.Columns.Add("", Theme.S(64));
            _list.Columns.Add("판단", Theme.S(104));
            _list.Columns.Add("표시문자", Theme.S(190));
            _list.Columns.Add("감지 파일명", Theme.S(200));
            _list.Columns.Add("판단 이유", Theme.S(280));
            _list.Columns.Add("파일명 출처", Theme.S(110));
            _list.Columns.Add("호스트", Theme.S(170));
            _list.Columns.Add("링크 주소 (href)", Theme.S(420));
            // Any selection change refreshes the footer text and whether Apply is enabled.
            _list.SelectedIndexChanged += delegate { UpdateStatusForSelection(); };
            // Double-click runs the same path as the Apply button. ApplyAsync itself ignores the
            // request when busy or when nothing is selected.
            _list.DoubleClick += async delegate { await ApplyAsync(); };

            Surface listSurface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            listSurface.Controls.Add(_list);
            Panel listHost = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background };
            listHost.Controls.Add(listSurface);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _apply = new FlatButton("선택 적용", ButtonVariant.Primary, Glyph.Check);
            // Setting DialogResult here lets the close button end the dialog with Cancel and leave
            // Selection unset.
            _close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _status = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                Font = Theme.MetaFont,
                BackColor = Color.Transparent,
                UseMnemonic = false,
            };
            _apply.Click += async delegate { await ApplyAsync(); };
            footer.Controls.AddRange(new Control[] { _status, _apply, _close });
            footer.Resize += delegate
            {
                int inset = Theme.S(16);
                // Buttons are centered vertically. Close sits at the right inset, Apply 8 scaled
                // units to its left, and the status label fills the gap, clamped to zero width on
                // narrow windows.
                int buttonTop = (footer.Height - _apply.Height) / 2;
                _close.Location = new Point(footer.Width - inset - _close.Width, buttonTop);
                _apply.Location = new Point(_close.Left - Theme.S(8) - _apply.Width, buttonTop);
                _status.SetBounds(inset, 0, Math.Max(0, _apply.Left - inset * 2), footer.Height);
            };

            // The fill-docked list host is added first and the edge panels after it, so WinForms
            // docks the footer, the header and then the filter bar, and the list takes the space
            // that is left. Because filterBar is added before header, it sits below it.
            Controls.Add(listHost);
            Controls.Add(filterBar);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = _close;

            // The first selection comes from the saved index. Otherwise, with a resolver present,
            // it is the resolver's top pick, even if that lookup returns null. Without a resolver,
            // it is the first allowed, download-looking candidate in document order. It may stay
            // null, and then the list opens with nothing selected.
            WebsiteLinkCandidate initial = _data.CandidateByIndex(_data.SelectedIndex);
            if (initial == null && _data.HasResolver)
            {
                initial = _data.CandidateByIndex(_data.ResolverTopIndex);
            }
            else if (initial == null)
            {
                foreach (WebsiteLinkCandidate candidate in _data.Candidates)
                {
                    if (candidate.Allowed && candidate.LooksLikeDownload)
                    {
                        initial = candidate;
                        break;
                    }
                }
            }
            Populate(initial);
        }

        /// <summary>
        /// Assigned only at the end of a successful ApplyAsync, so it stays null when the dialog is
        /// cancelled.
        /// </summary>
        public WebsiteSelection Selection { get; private set; }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitToWorkingArea();
        }

        // ------------------------------------------------------------------
        // 화면 검증용(테스트에서 MessageBox 없이 호출)
        // ------------------------------------------------------------------

        internal Func<string, bool> ConfirmHook { get; set; }

        /// <summary>
        /// Counts the rows left after the download filter, not all candidates.
        /// </summary>
        internal int VisibleCandidateCount { get { return _list.Items.Count; } }

        internal bool DownloadsOnly
        {
            get { return _downloadsOnly.Checked; }
            set { _downloadsOnly.Checked = value; }
        }

        /// <summary>
        /// Returns -1 when no row is selected.
        /// </summary>
        internal int SelectedCandidateIndex
        {
            get
            {
                WebsiteLinkCandidate candidate = SelectedCandidate();
                return candidate == null ? -1 : candidate.Index;
            }
        }

        internal string StatusText { get { return _status.Text; } }

        /// <summary>
        /// Returned in display order, so tests can check both the filter and the sort. A row
        /// without a candidate tag yields -1.
        /// </summary>
        internal List<int> VisibleCandidateIndexes()
        {
            List<int> indexes = new List<int>();
            foreach (ListViewItem item in _list.Items)
            {
                WebsiteLinkCandidate candidate = item.Tag as WebsiteLinkCandidate;
                indexes.Add(candidate == null ? -1 : candidate.Index);
            }
            return indexes;
        }

        /// <summary>
        /// Returns false when the index is not among the visible rows, for example when the filter
        /// hides it.
        /// </summary>
        internal bool SelectCandidate(int index)
        {
            foreach (ListViewItem item in _list.Items)
            {
                WebsiteLinkCandidate candidate = item.Tag as WebsiteLinkCandidate;
                if (candidate == null || candidate.Index != index) continue;
                item.Selected = true;
                item.Focused = true;
                item.EnsureVisible();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each row becomes its cells joined by " | ", starting with the mark column, which is
        /// empty for ordinary links.
        /// </summary>
        internal List<string> VisibleRowTexts()
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem item in _list.Items)
            {
                List<string> texts = new List<string>();
                foreach (ListViewItem.ListViewSubItem sub in item.SubItems) texts.Add(sub.Text);
                rows.Add(string.Join(" | ", texts.ToArray()));
            }
            return rows;
        }

        // ------------------------------------------------------------------

        private static Label NewLine(string text, Color color, Font font)
        {
            // UseMnemonic is off so an ampersand in URLs or link text shows literally. The width
            // is a starting value that the header resize handler replaces.
            return new Label
            {
                Text = text ?? "",
                AutoSize = false,
                AutoEllipsis = true,
                Left = Theme.S(16),
                Height = Theme.S(24),
                Width = Theme.S(940),
                ForeColor = color,
                Font = font,
                BackColor = Color.Transparent,
                UseMnemonic = false,
            };
        }

        /// <summary>
        /// Order of choice: the version read from the page text, then the file-name version unless
        /// the version source is PageText, then the version rule error, then a suggested version,
        /// then a hint. For example, with VersionMatches of 1.2, 1.3 and 1.4, GetRange skips the
        /// first match and lists "1.3, 1.4" after PageVersion.
        /// </summary>
        private string VersionLine()
        {
            if (!string.IsNullOrWhiteSpace(_data.PageVersion))
            {
                string more = _data.VersionMatches.Count > 1
                    ? "  · 본문의 다른 일치: " + string.Join(", ", _data.VersionMatches.GetRange(1, _data.VersionMatches.Count - 1).ToArray())
                    : "";
                return "현재 감지 버전 (페이지 본문): " + _data.PageVersion + more;
            }
            if (!string.IsNullOrWhiteSpace(_data.FileVersion) && !_data.VersionSource.Equals("PageText", StringComparison.OrdinalIgnoreCase))
            {
                return "현재 감지 버전 (파일명): " + _data.FileVersion;
            }
            if (!string.IsNullOrWhiteSpace(_data.PageVersionError))
            {
                return "버전 찾기 규칙: " + _data.PageVersionError;
            }
            if (!string.IsNullOrWhiteSpace(_data.SuggestedVersion))
            {
                return "페이지 본문에서 찾은 버전: " + _data.SuggestedVersion + "  (페이지 본문에서 버전을 읽게 되면 링크를 고를 때 버전 찾기 규칙을 자동으로 채웁니다)";
            }
            return "감지 버전: (아직 없음) · 파일명에 버전이 없으면 '버전 찾기 방식'을 '페이지 본문에서 추출'로 하고 버전 찾기 규칙을 넣어야 합니다.";
        }

        /// <summary>
        /// Normal text when either version was found, warning color for a rule error, muted
        /// otherwise.
        /// </summary>
        private Color VersionColor()
        {
            if (!string.IsNullOrWhiteSpace(_data.PageVersion) || !string.IsNullOrWhiteSpace(_data.FileVersion)) return Theme.Text;
            if (!string.IsNullOrWhiteSpace(_data.PageVersionError)) return Theme.Warning;
            return Theme.Muted;
        }

        /// <summary>
        /// A plan with a version counts as success. It shows the plan's file name or, when that is
        /// empty, the asset count; with three assets that reads "파일 3개". A selector error is
        /// preferred over a plan error.
        /// </summary>
        private string ResultLine()
        {
            if (!string.IsNullOrWhiteSpace(_data.PlanVersion))
            {
                return "현재 설정 결과: " + (_data.PlanFileName.Length > 0 ? _data.PlanFileName : "파일 " + _data.PlanAssetCount + "개") + " · 최신 버전 " + _data.PlanVersion + "  (정상)";
            }
            if (!string.IsNullOrWhiteSpace(_data.SelectorError)) return "현재 설정 결과: " + _data.SelectorError;
            if (!string.IsNullOrWhiteSpace(_data.PlanError)) return "현재 설정 결과: " + _data.PlanError;
            return "현재 설정 결과: 링크 선택 조건이 아직 없습니다.";
        }

        private Color ResultColor()
        {
            // Success color goes with a non-blank plan version, the same test as ResultLine's
            // first branch.
            return string.IsNullOrWhiteSpace(_data.PlanVersion) ? Theme.Warning : Theme.Success;
        }

        /// <summary>
        /// The file-name source is matched case-insensitively. A query source also names the query
        /// parameter. The resolver's source is shown only when the link has no file name of its own
        /// but the resolver found one; otherwise "-".
        /// </summary>
        private static string SourceLabel(WebsiteLinkCandidate c)
        {
            switch ((c.FileNameSource ?? "").ToLowerInvariant())
            {
                case "query": return "Query (" + c.QueryFileParam + ")";
                case "path": return "URL 경로";
            }
            return c.FileName.Length == 0 && c.ResolverFileName.Length > 0
                ? (string.Equals(c.ResolverFileNameSource, "SourceForge", StringComparison.OrdinalIgnoreCase) ? "SourceForge 링크" : "링크 주소")
                : "-";
        }

        /// <summary>허용 호스트 추가로는 풀 수 없는 이유로 거부된 후보를 따로 구분한다.</summary>
        private static bool Refused(WebsiteLinkCandidate c)
        {
            // Compared ordinally against the exact reason text. ApplyAsync checks the same string
            // to decide whether adding a host can help, so the two must change together.
            return !c.Allowed && !string.Equals(c.RejectReason, "허용 호스트가 아님", StringComparison.Ordinal);
        }

        /// <summary>판단 칸: 선택 불가 또는 판단 라벨.</summary>
        private static string JudgementLabel(WebsiteLinkCandidate c)
        {
            return Refused(c) ? "선택 불가" : c.ResolverLabel;
        }

        private static string JudgementText(WebsiteLinkCandidate c)
        {
            // Refused links show their reject reason here, and the others show the resolver's
            // text, which may be empty for unjudged links.
            return Refused(c)
                ? "사용할 수 없는 주소(" + c.RejectReason + ")"
                : c.ResolverText;
        }

        /// <summary>
        /// 정렬 순서: 현재 선택·일치 링크 → 추천 링크 → 나머지 판단된 링크 → 판단 없는 링크.
        /// 판단된 링크끼리는 순위대로, 그 밖에는 문서 순서를 유지한다.
        /// </summary>
        private List<WebsiteLinkCandidate> OrderedCandidates(HashSet<int> matching)
        {
            // A copy is sorted so the order in _data.Candidates is untouched. Without a resolver,
            // the document order is kept as is.
            List<WebsiteLinkCandidate> ordered = new List<WebsiteLinkCandidate>(_data.Candidates);
            if (!_data.HasResolver) return ordered;

            // List.Sort is not stable, so each candidate's original position is the final
            // tie-breaker and keeps document order within equal keys.
            Dictionary<WebsiteLinkCandidate, int> position = new Dictionary<WebsiteLinkCandidate, int>();
            for (int i = 0; i < ordered.Count; i++) position[ordered[i]] = i;

            Func<WebsiteLinkCandidate, int> group = delegate(WebsiteLinkCandidate c)
            {
                if (c.Index == _data.SelectedIndex || matching.Contains(c.Index)) return 0;
                // Ranked links split into recommended and not refused (group 1) and the rest
                // (group 2). Rank 0 means unjudged and falls to group 3.
                if (c.ResolverRank > 0) return c.ResolverRecommended && !Refused(c) ? 1 : 2;
                return 3;
            };

            // Example: A at position 0 unranked, B ranked 3 and recommended, C ranked 1 and
            // recommended, D the current selection. The order becomes D (group 0), C then B (group
            // 1 by rank), then A (group 3).
            ordered.Sort(delegate(WebsiteLinkCandidate a, WebsiteLinkCandidate b)
            {
                int comparison = group(a).CompareTo(group(b));
                if (comparison != 0) return comparison;
                // Rank is compared only when both links are ranked; a ranked and an unranked link
                // in group 0 fall back to document position.
                if (a.ResolverRank > 0 && b.ResolverRank > 0)
                {
                    comparison = a.ResolverRank.CompareTo(b.ResolverRank);
                    if (comparison != 0) return comparison;
                }
                return position[a].CompareTo(position[b]);
            });
            return ordered;
        }

        private void Populate(WebsiteLinkCandidate keepSelected)
        {
            // Updates are suspended while the rows are rebuilt, and EndUpdate sits in finally so
            // drawing resumes even if building a row throws.
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                // A set gives constant-time lookups for the match checks made for every candidate.
                HashSet<int> matching = new HashSet<int>(_data.MatchingIndexes);
                foreach (WebsiteLinkCandidate candidate in OrderedCandidates(matching))
                {
                    bool current = candidate.Index == _data.SelectedIndex || matching.Contains(candidate.Index);
                    // Current and matching links are never filtered out, so the active choice
                    // stays visible even when it does not look like a download.
                    if (_downloadsOnly.Checked && !candidate.LooksLikeDownload && !current) continue;
                    // When a link is both the saved selection and a match, the selection mark
                    // wins.
                    string mark = candidate.Index == _data.SelectedIndex ? "현재 선택" : matching.Contains(candidate.Index) ? "현재 일치" : "";
                    ListViewItem item = new ListViewItem(mark);
                    item.SubItems.Add(JudgementLabel(candidate));
                    item.SubItems.Add(candidate.FirstText.Length > 0 ? candidate.FirstText : "(표시문자 없음)");
                    item.SubItems.Add(candidate.DisplayFileName.Length > 0 ? candidate.DisplayFileName : "-");
                    item.SubItems.Add(JudgementText(candidate));
                    item.SubItems.Add(SourceLabel(candidate));
                    // Disallowed hosts carry their reason, or a generic text when the reason is
                    // empty.
                    item.SubItems.Add(candidate.Allowed ? candidate.Host : candidate.Host + " (" + (candidate.RejectReason.Length > 0 ? candidate.RejectReason : "허용 안 됨") + ")");
                    item.SubItems.Add(candidate.Href);
                    // The Tag is how SelectedCandidate, SelectCandidate and the test helpers get
                    // the candidate back from a row.
                    item.Tag = candidate;
                    if (candidate.ResolverRank > 0)
                    {
                        item.ToolTipText = candidate.ResolverLabel + ": " + candidate.ResolverText;
                    }
                    // 추천되지 않았거나 거부된 판단 링크, 허용되지 않은 링크는 흐리게, 현재 링크는 굵게 둔다.
                    bool inactive = candidate.ResolverRank > 0
                        ? !candidate.ResolverRecommended || Refused(candidate)
                        : !candidate.Allowed;
                    // Dimming takes precedence, so an inactive current link is grey rather than
                    // bold.
                    if (inactive)
                    {
                        item.ForeColor = Theme.DisabledText;
                    }
                    else if (current)
                    {
                        item.Font = Theme.BodyBoldFont;
                    }
                    _list.Items.Add(item);
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            // Clearing the rows dropped the selection. When keepSelected is null or no longer
            // visible, the refresh below runs with nothing selected, showing the count prompt and
            // disabling Apply.
            if (keepSelected != null && SelectCandidate(keepSelected.Index)) return;
            UpdateStatusForSelection();
        }

        private WebsiteLinkCandidate SelectedCandidate()
        {
            // MultiSelect is off, so the first selected item is the only one.
            if (_list.SelectedItems.Count == 0) return null;
            return _list.SelectedItems[0].Tag as WebsiteLinkCandidate;
        }

        private void UpdateStatusForSelection()
        {
            // During a probe the footer shows the progress message, which a selection refresh must
            // not overwrite.
            if (_busy) return;
            WebsiteLinkCandidate candidate = SelectedCandidate();
            if (candidate == null)
            {
                // For example, 12 candidates with 4 shown gives "링크 12개 중 4개 표시".
                _status.Text = "링크 " + _data.Candidates.Count + "개 중 " + _list.Items.Count + "개 표시 · 받을 링크를 선택하세요.";
                _apply.Enabled = false;
                return;
            }
            // Apply is enabled for any selected row, including disallowed ones; ApplyAsync decides
            // whether it can be used.
            _apply.Enabled = true;
            _status.Text = candidate.Allowed
                ? "선택: " + (candidate.FirstText.Length > 0 ? candidate.FirstText : candidate.Href)
                    + (candidate.DisplayFileName.Length > 0 ? " → " + candidate.DisplayFileName : "")
                : "허용 호스트가 아닌 링크입니다: " + candidate.Host + (candidate.RejectReason.Length > 0 ? " (" + candidate.RejectReason + ")" : "");
            if (candidate.ResolverRank > 0 && candidate.ResolverText.Length > 0)
            {
                _status.Text += " · " + candidate.ResolverLabel + ": " + candidate.ResolverText;
            }
        }

        /// <summary>
        /// Locks the list, the filter and Apply and shows the wait cursor. A null status keeps the
        /// current footer text.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            _apply.Enabled = !busy;
            _list.Enabled = !busy;
            _downloadsOnly.Enabled = !busy;
            UseWaitCursor = busy;
            if (status != null) _status.Text = status;
        }

        /// <summary>
        /// Tests set ConfirmHook to answer questions without showing a MessageBox.
        /// </summary>
        private bool Confirm(string message)
        {
            if (ConfirmHook != null) return ConfirmHook(message);
            return MessageBox.Show(this, message, "다운로드 서버 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>
        /// Returns true only after the selection is stored and the dialog is closed with OK. Busy,
        /// no selection, refused links, a declined host question or disposal during the probe all
        /// return false.
        /// </summary>
        internal async System.Threading.Tasks.Task<bool> ApplyAsync()
        {
            if (_busy) return false;
            WebsiteLinkCandidate candidate = SelectedCandidate();
            if (candidate == null)
            {
                _status.Text = "먼저 받을 링크를 선택하세요.";
                return false;
            }

            // Holds the candidate's own host when the user agrees to allow it; it is appended to
            // the selection after it is built.
            List<string> addHosts = new List<string>();
            if (!candidate.Allowed)
            {
                // Any reason other than the host not being allowed cannot be resolved by adding a
                // host, so the apply stops here.
                if (!string.Equals(candidate.RejectReason, "허용 호스트가 아님", StringComparison.Ordinal))
                {
                    _status.Text = "이 링크는 선택할 수 없습니다: " + candidate.RejectReason;
                    return false;
                }
                if (!Confirm(
                    "이 링크의 호스트 '" + candidate.Host + "'는 다운로드를 허용할 서버가 아닙니다.\r\n" +
                    "다운로드를 허용할 서버에 추가하고 이 링크를 선택할까요?")) return false;
                addHosts.Add(candidate.Host);
            }

            // Built from the current, possibly unsaved step inputs rather than the stored
            // settings.
            WebsiteSelection selection = WebsiteSelectorBuilder.Build(_data, candidate, _currentVersionSource, _currentVersionRegex, _currentFileRegex);
            selection.AddHosts.AddRange(addHosts);

            WebsiteLinkProbeResult probe = null;
            if (_probe != null)
            {
                SetBusy(true, "선택한 링크를 확인하는 중... (응답 헤더만 확인 · 파일은 받지 않음)");
                WebsiteLinkProbeResult result = null;
                string probeError = null;
                try
                {
                    // The probe gets the current allowed hosts plus any host just accepted, so a
                    // newly allowed host is not blocked during the check.
                    result = await _probe(candidate, WebsiteSelectorBuilder.MergeHosts(_currentAllowedHosts, selection.AddHosts));
                }
                catch (Exception ex)
                {
                    // A failed probe does not stop the selection; the message becomes a note
                    // below.
                    probeError = ex.Message;
                }
                // The dialog may have been closed while the probe ran; returning here avoids
                // touching disposed controls.
                if (IsDisposed) return false;
                // The footer keeps the progress text, because the dialog closes at the end of this
                // method.
                SetBusy(false, null);
                probe = result;
                if (result != null)
                {
                    if (!string.IsNullOrWhiteSpace(result.StopReason))
                    {
                        selection.Notes.Add("링크 확인: " + result.StopReason);
                    }
                    // 리디렉션 대상 호스트 중 아직 허용되지 않은 것을 모은다.
                    HashSet<string> known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Known hosts are the data's allowed hosts plus the merged current and added
                    // hosts, compared case-insensitively. The merged string is split on semicolons
                    // and empty pieces are skipped.
                    foreach (string host in _data.AllowedHosts) known.Add(host);
                    foreach (string host in WebsiteSelectorBuilder.MergeHosts(_currentAllowedHosts, selection.AddHosts).Split(';'))
                    {
                        if (host.Length > 0) known.Add(host);
                    }
                    List<string> unknownHosts = new List<string>();
                    foreach (string host in result.SuggestedHosts)
                    {
                        // Unknown redirect hosts are deduplicated in the order the probe reported
                        // them.
                        if (!known.Contains(host) && !unknownHosts.Contains(host)) unknownHosts.Add(host);
                    }
                    if (unknownHosts.Count > 0)
                    {
                        string joined = string.Join(", ", unknownHosts.ToArray());
                        // Accepting adds the redirect hosts to the selection. Declining keeps the
                        // selection but records a note that the download will be blocked.
                        if (Confirm(
                            "이 링크는 다음 호스트로 이동해 파일을 내려받습니다: " + joined + "\r\n" +
                            "다운로드를 허용할 서버에 추가할까요?\r\n" +
                            "(추가하지 않으면 업데이트할 때 이 리디렉션이 차단됩니다.)"))
                        {
                            selection.AddHosts.AddRange(unknownHosts);
                        }
                        else
                        {
                            selection.Notes.Add("리디렉션 호스트(" + joined + ")를 허용하지 않았습니다. 이 상태로는 다운로드가 차단됩니다.");
                        }
                    }
                    // The probe's file name fills in only when Build produced none, and it sets
                    // both the download name and the file name.
                    if (string.IsNullOrWhiteSpace(selection.FileName) && !string.IsNullOrWhiteSpace(result.SuggestedFileName))
                    {
                        selection.DownloadFileName = result.SuggestedFileName;
                        selection.FileName = result.SuggestedFileName;
                    }
                }
                else if (probeError != null)
                {
                    selection.Notes.Add("링크 확인 실패: " + probeError + " · 이 링크가 실제 파일로 이어지는지와 '다운로드를 허용할 서버'를 확인하세요.");
                }
            }

            // Without a file name, the note depends on the probe result: it reached a file, it led
            // to a web page, or it was inconclusive. The last branch covers both a missing probe
            // function and a probe that threw or returned null, so a failed probe carries both its
            // failure note and this one.
            if (string.IsNullOrWhiteSpace(selection.FileName))
            {
                if (probe != null && probe.ReachedFile)
                {
                    selection.Notes.Add("실제 파일에는 닿았지만 파일 이름을 알 수 없습니다. '다운로드 할때 사용할 이름 (선택)'에 저장할 이름을 입력하세요.");
                }
                else if (probe != null && probe.IsPage)
                {
                    selection.Notes.Add("이 링크는 파일이 아니라 웹페이지로 이어집니다. 다운로드 버튼의 실제 파일 링크를 고르세요(이름을 입력해도 파일이 되지 않습니다).");
                }
                else if (probe != null)
                {
                    selection.Notes.Add("이 링크가 실제 파일로 이어지는지 확인하지 못했습니다. 다른 링크를 고르거나 '다운로드를 허용할 서버'를 확인한 뒤 '파일 찾기 테스트'로 확인하세요.");
                }
                else
                {
                    selection.Notes.Add("다운로드 파일명을 알 수 없습니다(링크를 확인하지 않음). '파일 찾기 테스트'로 이 링크가 실제 파일로 이어지는지 먼저 확인하세요.");
                }
            }

            // Stores the result for the caller before closing with OK.
            Selection = selection;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }
    }
}

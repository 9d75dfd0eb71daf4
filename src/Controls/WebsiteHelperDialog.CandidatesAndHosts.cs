/*
 * Turns the website analysis result held in _analysisData into what this dialog shows: a summary
 * line, a provider row, filtered list rows and preview text for the selected candidate.
 * OnChoiceChanged is the hub that list rebuilding and host removal call into. It compares a key
 * built from every current input with the key stored alongside the last test result, and drops
 * that result when the two differ. Allowed download servers live in two lists, _extraHosts and
 * _extraHostFamilies. Those lists feed the key, the on-screen host label and the removal combo
 * box, and allowing a typed host adds it and reruns the test. Most entry points return early while
 * _busy is set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    // 웹사이트 프로그램 도우미 창.
    internal sealed partial class WebsiteHelperDialog : ThemedDialog {
        // 화면에서 끄고 켜는 간단 설정(시험 결과와 따로 보이는 표지)
        internal bool ToggleRename() {
            // Refuses while an operation runs, before any analysis exists, or when the analysis
            // proposed no name; false tells the caller nothing changed.
            if (_busy || _analysisData == null || _analysisData.NameSuggested.Length == 0) return false;
            // Acts as a toggle: a non-empty _renameTo is cleared and an empty one takes the
            // suggestion, so a suggestion "Foo" cycles "" -> "Foo" -> "".
            _renameTo = _renameTo.Length > 0 ? "" : _analysisData.NameSuggested;
            UpdateNameRow();
            // The status makes clear the rename only takes effect when the settings are applied,
            // not at this point.
            SetStatus(_renameTo.Length > 0
                ? "적용하면 표시 이름을 '" + _renameTo + "'(으)로 바꿉니다 (저장 전)."
                : "표시 이름은 그대로 둡니다.");
            return true;
        }
        /// <summary>
        /// An empty string means no rename is requested.
        /// </summary>
        internal string RenameTo { get { return _renameTo; } }
        internal bool NameRowVisible { get { return _nameShown; } }

        /// <summary>
        /// True when the analysed page is itself a SourceForge project, or when a non-GitHub page
        /// points at one through ProviderKind (case ignored) with a non-empty project name.
        /// </summary>
        private bool ProviderIsSourceForge {
            get {
                if (_analysisData == null) return false;
                if (_analysisData.IsSourceForge) return true;
                return !_analysisData.IsGitHub
                    && string.Equals(_analysisData.ProviderKind, "SourceForge", StringComparison.OrdinalIgnoreCase)
                    && _analysisData.ProviderProject.Length > 0;
            }
        }

        // 선택한 출처에 맞는 안내 + 바로가기(GitHub ↔ SourceForge)
        private void ShowProviderRow(PortableManager.App.Infrastructure.WebsiteHelperAnalysis a) {
            // Four cases are tried in order: the page is a GitHub repository, the page is a
            // SourceForge project, the page points to a SourceForge project, or it points to a
            // GitHub repository.
            if (a.IsGitHub) {
                // The version-basis wording depends on whether the suggested asset's version comes
                // from "ReleaseNotes" (the file's line in the release text, shown with the tag
                // separately) or from the release tag.
                _gitHubText.Text = "GitHub 저장소 주소입니다 (" + a.GitHubRepo + "). 릴리스 파일은 GitHub 출처가 직접 고르고 확인합니다."
                    + (a.GitHubSuggestedAsset.Length > 0 ? " 지금 설정이 받는 파일(" + a.GitHubSuggestedAsset + ")과 버전 근거("
                        + (a.GitHubSuggestedVersionSource == "ReleaseNotes" ? "릴리스 설명의 그 파일 줄 - 태그 " + a.GitHubTag + "와 따로" : "릴리스 태그") + ")를 그대로 옮깁니다." : "");
                _gitHubSwitch.Text = "GitHub로 등록하기";
                // Only this branch refreshes the tooltip with the full row text.
                _helperTip.SetToolTip(_gitHubText, _gitHubText.Text);
            } else if (a.IsSourceForge) {
                _gitHubText.Text = "SourceForge 프로젝트 주소입니다 (" + a.SourceForgeProject + ")."
                    + (a.ProviderDefaultFile.Length > 0 ? " 기본 다운로드: " + a.ProviderDefaultFile + "." : "")
                    + " 파일은 SourceForge 출처에서 고르고 확인합니다.";
                _gitHubSwitch.Text = "SourceForge로 등록하기";
            } else if (string.Equals(a.ProviderKind, "SourceForge", StringComparison.OrdinalIgnoreCase) && a.ProviderProject.Length > 0) {
                // Uses the analysis' own reason when it gave one, otherwise a fixed sentence,
                // followed by the project name.
                _gitHubText.Text = (a.ProviderReason.Length > 0 ? a.ProviderReason : "프로그램 파일이 SourceForge 프로젝트에 있습니다")
                    + " (" + a.ProviderProject + "). SourceForge 출처로 바꾸면 그 프로젝트의 파일 목록에서 받을 파일을 고릅니다.";
                _gitHubSwitch.Text = "SourceForge로 등록하기";
            } else if (string.Equals(a.ProviderKind, "GitHub", StringComparison.OrdinalIgnoreCase) && a.ProviderRepo.Length > 0) {
                _gitHubText.Text = (a.ProviderReason.Length > 0 ? a.ProviderReason : "프로그램 파일이 GitHub 릴리스에 있습니다")
                    + " (" + a.ProviderRepo + "). 선택 사항: GitHub 출처로 바꾸면 릴리스 파일을 직접 고르고 호스트를 따로 허용하지 않아도 됩니다.";
                _gitHubSwitch.Text = "GitHub로 등록하기";
            } else {
                // No provider applies, so the row is not made visible and _gitHubShown keeps its
                // previous value.
                return;
            }
            // The button is refitted after its text changes, then the body minimum and row layout
            // are recalculated for the now-visible row.
            _gitHubSwitch.FitWidth();
            _gitHubRow.Visible = true;
            _gitHubShown = true;
            UpdateBodyMinimum();
            _gitHubRow.PerformLayout();
        }

        /// <summary>
        /// Returns one summary line, plus a second line of notes when there are any.
        /// </summary>
        private static string SummaryLine(PortableManager.App.Infrastructure.WebsiteHelperAnalysis a) {
            var b = new System.Text.StringBuilder();
            if (a.IsGitHub) {
                // GitHub 저장소에는 페이지에서 파일 링크를 찾아 보여주는 목록이 없으므로 그 설명을 붙이지 않음
                b.Append("GitHub 저장소 · ").Append(a.GitHubRepo);
            } else if (a.IsSourceForge) {
                b.Append("SourceForge 프로젝트 · ").Append(a.SourceForgeProject)
                    .Append(a.ProviderDefaultFile.Length > 0 ? " · 기본 다운로드 " + a.ProviderDefaultFile : "");
            } else {
                // Falls back to the page host when the page has no title.
                b.Append("페이지: ").Append(a.Title.Length > 0 ? a.Title : a.PageHost);
                if (a.ProductName.Length > 0) b.Append(" · 프로그램: ").Append(a.ProductName);
                // File and link counts are left out when the analysis Kind is "Unavailable".
                if (!string.Equals(a.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase))
                    b.Append(" · 파일 링크 ").Append(a.FileCount).Append("개 / 링크 ").Append(a.CandidateCount).Append("개");
                // The address actually read is shown only when it differs from the requested one,
                // ignoring case.
                if (a.EffectivePageUrl.Length > 0 && !string.Equals(a.EffectivePageUrl, a.PageUrl, StringComparison.OrdinalIgnoreCase))
                    b.Append(" · 읽은 주소: ").Append(a.EffectivePageUrl);
                if (a.Rendered) b.Append(" · 렌더링한 페이지(").Append(a.Renderer.Length > 0 ? a.Renderer : "브라우저").Append(")");
            }
            b.Append(" · 요청 ").Append(a.Requests).Append("회");
            if (a.LinkChecks > 0) b.Append(" (링크 확인 ").Append(a.LinkChecks).Append("개)");
            // Bytes are shown as whole kilobytes, e.g. 153600 bytes gives "150 KB"; the time is
            // shown in seconds with one decimal, e.g. 2345 ms gives 2.3.
            if (a.Bytes > 0) b.Append(" · ").Append((a.Bytes / 1024.0).ToString("0")).Append(" KB");
            b.Append(" · ").Append((a.Ms / 1000.0).ToString("0.0")).Append("초");
            var notes = new System.Collections.Generic.List<string>();
            if (a.LimitsReached.Count > 0) notes.Add("분석 한도: " + string.Join(", ", a.LimitsReached.ToArray()));
            foreach (var x in a.Issues) notes.Add("확인 필요: " + x);
            foreach (var x in a.FollowedPages) notes.Add("따라간 페이지: " + x);
            // For GitHub pages every general note is dropped here, not just provider hints.
            foreach (var x in a.Notes)
                if (!a.IsGitHub) notes.Add(x);   // 제공처 유도 안내(GitHub)는 제공처 줄에서만: 요약 줄에 같은 말이 두 번 들어가지 않음
            // Notes go on their own line after CRLF, separated by " / ".
            if (notes.Count > 0) b.Append("\r\n").Append(string.Join(" / ", notes.ToArray()));
            return b.ToString();
        }

        /// <summary>
        /// With the all-links box checked every candidate shows; otherwise only choices whose
        /// Origin is neither "Ad" nor "ThirdParty".
        /// </summary>
        private bool Shows(WebsiteHelperCandidate c) {
            if (_allLinks.Checked) return true;
            return c.IsChoice && c.Origin != "Ad" && c.Origin != "ThirdParty";
        }

        // 보이는 목록 다시 채우기. 이전에 고른 후보가 목록에 남아 있으면 다시 고름.
        private void Populate(WebsiteHelperCandidate keep) {
            // The flag and BeginUpdate are paired with EndUpdate and flag reset in finally, so
            // both are restored even if building a row throws.
            _populating = true;
            _list.BeginUpdate();
            try {
                _list.Items.Clear();
                if (_analysisData != null) {
                    foreach (WebsiteHelperCandidate c in _analysisData.Candidates) {
                        if (!Shows(c)) continue;
                        // The first column is the judgement, marked when the currently saved rule
                        // picks this row.
                        var item = new ListViewItem(c.Judgement + (c.SavedRule.Length > 0 ? " · 현재 규칙" : ""));
                        // The name falls back from file name to link text to a placeholder.
                        item.SubItems.Add(c.FileName.Length > 0 ? c.FileName : c.Text.Length > 0 ? c.Text : "(이름 없음)");
                        item.SubItems.Add(KindText(c));
                        item.SubItems.Add(c.IsChoice ? c.ChannelLabel : "-");
                        // A version label appears when a version was found or the candidate is a
                        // choice; otherwise a dash.
                        item.SubItems.Add(c.Version.Length > 0 || c.IsChoice ? c.VersionLabel : "-");
                        item.SubItems.Add(c.Host);
                        // Click candidates that carry a value show the button action instead of
                        // the href.
                        item.SubItems.Add(c.IsClick && c.ClickValue.Length > 0 ? "버튼: " + c.ClickValue : c.Href);
                        item.SubItems.Add(c.Evidence);
                        item.SubItems.Add(LinkStateText(c));
                        // The candidate is kept in Tag so SelectedCandidate can read it back from
                        // the selected row.
                        item.Tag = c;
                        var tip = new System.Collections.Generic.List<string>();
                        tip.Add(c.Judgement + (c.Text.Length > 0 ? " · 링크 글자: " + c.Text : ""));
                        if (c.Evidence.Length > 0) tip.Add("근거: " + c.Evidence);
                        // A SavedRule of "Start" marks the newest of the rule's rows, where the
                        // helper starts.
                        if (c.SavedRule.Length > 0) tip.Add("· 지금 설정의 규칙이 고르는 행" + (c.SavedRule == "Start" ? " (그중 최신 - 도우미가 여기서 시작)" : ""));
                        if (c.PageSource == "Static") tip.Add("· 페이지 원본(HTML)에만 있는 링크 - 브라우저로 읽은 페이지에는 없음");
                        if (c.InScript) tip.Add("· 페이지 스크립트 안에 적힌 링크 (실행하지 않음)");
                        foreach (var l in c.Blockers) tip.Add("· " + l);
                        foreach (var v in c.VersionNotes) tip.Add("· " + v);
                        item.ToolTipText = string.Join("\r\n", tip.ToArray());
                        // Non-recommended rows are greyed out; recommended rows are drawn bold.
                        if (!c.Recommended) item.ForeColor = Theme.DisabledText;
                        else item.Font = Theme.BodyBoldFont;
                        _list.Items.Add(item);
                    }
                }
            }
            finally {
                _list.EndUpdate();
                _populating = false;
            }
            // Reselects by candidate Index; when there is nothing to keep or SelectCandidate
            // reports failure, OnChoiceChanged runs directly so the preview and buttons match the
            // rebuilt list.
            if (keep == null || !SelectCandidate(keep.Index)) OnChoiceChanged();
        }

        internal static string LinkStateText(WebsiteHelperCandidate c) {
            // A recorded check result (null treated as empty) wins; any other value falls through
            // to inferring the state from the candidate's flags.
            switch (c.Checked ?? "") {
                case "File": return "파일 확인됨";
                case "Page": return "중간 페이지";
                case "NeedsHost": return "서버 허용 필요";
                case "Failed": return "확인 실패";
            }
            // Order matters: a link to an intermediate page is reported before a click button, and
            // a click before the plain non-file cases.
            if (c.LeadsToPage) return "중간 페이지 (시험에서 확인)";
            if (c.IsClick && !c.IsFile) return "시험에서 버튼을 눌러 확인";
            if (!c.IsFile) return c.IsChoice ? "시험에서 확인" : "파일 아님";
            return "확인 전 (페이지 정보)";
        }

        private static string KindText(WebsiteHelperCandidate c) {
            // Uses the same precedence as LinkStateText: intermediate page, then click button,
            // then non-file.
            if (c.LeadsToPage) return "중간 다운로드 페이지로 가는 링크";
            if (c.IsClick && !c.IsFile) {
                // KindLabel is used only when it is non-empty and is not the unknown-file-name
                // label.
                string label = c.KindLabel.Length > 0 && c.KindLabel != "파일 이름을 알 수 없음" ? c.KindLabel + " · " : "";
                return label + "다운로드 버튼 (누르면 파일 주소가 정해짐)";
            }
            if (!c.IsFile) return c.IsChoice ? "다운로드 링크 (파일 이름은 시험에서 확인)" : "링크 (파일 아님)";
            // Otherwise the role's label is used; e.g. Role "Main", Format "zip", Variant "CLI"
            // gives "프로그램 파일 · zip · 명령줄".
            string kind = c.KindLabel.Length > 0 && c.KindLabel != "파일 이름을 알 수 없음" ? c.KindLabel : RoleLabel(c.Role);
            return kind + " · " + c.Format + (c.Variant == "CLI" ? " · 명령줄" : "");
        }

        private WebsiteHelperCandidate SelectedCandidate() {
            // Reads only the first selected row; null when nothing is selected or the Tag is not a
            // candidate.
            return _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as WebsiteHelperCandidate : null;
        }

        private string CurrentHref() {
            // A typed link takes priority over the list selection.
            string manual = (_manualHref.Text ?? "").Trim();
            if (manual.Length > 0) return manual;
            WebsiteHelperCandidate c = SelectedCandidate();
            return c != null ? c.Href : "";
        }

        // 입력한 주소가 분석한 주소와 같은지(분석 전이면 true)
        internal bool AnalysisAddressKept {
            get {
                // Compares the trimmed text ordinally with the analysed address, so even a change
                // in letter case counts as a different address.
                return _analysisData == null || string.Equals((_url.Text ?? "").Trim(), _analyzedUrl, StringComparison.Ordinal);
            }
        }

        // 시험 결과와 지금 설정이 일치하는지(선택지/주소/버전/허용 호스트). 바뀌면 시험 전엔 '적용하고 시험'을 막음.
        private string CurrentKey() {
            // Every input that affects a test is joined with newlines. The custom rule counts only
            // when VersionChoice is "Custom", a null RangeSent becomes "(program)", and host lists
            // are joined in insertion order, so the same hosts added in a different order give a
            // different key.
            return (_url.Text ?? "").Trim() + "\n" + CurrentHref() + "\n" + VersionChoice + "\n" + (VersionChoice == "Custom" ? CustomRuleValue : "") + "\n" + string.Join(";", _extraHosts.ToArray()) + "\n"
                + _purposeNow + "\n" + PasswordChoiceValue + "\n" + _installerChoice + "\n" + (_versionPageUrl.Text ?? "").Trim() + "\n" + VersionPageRuleValue + "\n" + string.Join(";", _extraHostFamilies.ToArray()) + "\n" + _channelChoice + "\n"
                + (_productConfirmed ? "confirmed" : "") + "\n" + _releaseTypeChoice + "\n" + (RangeSent ?? "(program)") + "\n" + (_versionBasisConfirmed ? "basis" : "") + "\n" + _archiveDuplicateChoice;
        }

        // 비밀번호 선택 → 규칙 값(선택 줄이 숨겨져 있으면 없음)
        private string PasswordChoiceValue {
            // Index 1 maps to "Page" and 2 to "Stored"; index 0, no selection, or a hidden row
            // give "".
            get { return _passwordRowShown ? (_passwordChoice.SelectedIndex == 1 ? "Page" : _passwordChoice.SelectedIndex == 2 ? "Stored" : "") : ""; }
        }

        // 버전 확인 문구 선택 줄 보이기/숨기기
        private void ShowVersionPageChoice(bool show) {
            // The flag is kept alongside Visible because VersionPageRuleValue reads the flag, not
            // the control.
            _versionPageChoiceShown = show;
            _versionPageChoice.Visible = show;
        }

        private string VersionPageRuleValue {
            // 줄이 숨겨져 있으면 명시 규칙을 넣지 않음
            get { return _versionPageChoiceShown && _versionPageChoice.SelectedItem is WebsiteHelperVersionStatement st ? st.Rule ?? "" : ""; }
        }

        internal Task<bool> FindVersionStatementsAsync() { return FindVersionStatementsAsync(null); }

        // 실제 설정문에 들어가는 채널만 다른 문서의 버전 문구로 확인
        private string StatementsChannel() {
            // Returns "" for version-only purpose; otherwise only the channel of a selected list
            // candidate counts.
            if (_purposeNow == "VersionOnly") return ""; // 버전 확인 전용: 고른 문서의 문구는 Stable/Preview가 아니라 버전 기준으로 신뢰함
            var s = SelectedCandidate();
            // Non-empty only with a list selection, no typed link, and a set channel other than
            // "Stable"; e.g. "Beta" gives "Beta".
            return s != null && (_manualHref.Text ?? "").Trim().Length == 0 && s.Channel.Length > 0 && s.Channel != "Stable" ? s.Channel : "";
        }

        internal string StatementsChannelValue { get { return _versionPageChannel; } }

        // ---------------------------------------------------------------------------------------
        // 선택 바꾸기 / 미리보기
        // ---------------------------------------------------------------------------------------
        private void OnChoiceChanged() {
            // Ignored while an operation is running.
            if (_busy) return;
            UpdateDetailProvider();   // 선택한 다운로드 파일에 따라 출처 안내/단추
            // 시험 결과를 읽은 뒤 설정이 바뀌었으면 그 결과를 버리고 다시 시험하도록 안내
            if (_lastPreview != null && !string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal)) {
                _lastPreview = null; _lastPreviewKey = "";
                _resultOutdated = true;
                SetStatus("설정이 바뀌어 다시 확인이 필요합니다 · 바뀐 내용으로 '시험'을 다시 누르세요 (입력과 선택은 그대로입니다).");
            }
            // Version result and guidance apply only to non-provider pages, and guidance only once
            // no test result remains.
            if (_analysisData != null && !_analysisData.IsProviderPage) {
                UpdateVersionResult();
                if (_lastPreview == null) GuideForVersion(null);
            }
            // The preview is rewritten only when there is no valid test result, so a current
            // result stays on screen.
            if (_lastPreview == null) {
                var c = SelectedCandidate();
                string manual = (_manualHref.Text ?? "").Trim();
                // Priority is typed link, then list selection, then the version-only or
                // pick-a-file hints; GitHub pages with nothing selected keep the previous text.
                if (manual.Length > 0) {
                    _previewText.Text = "직접 입력한 링크: " + manual + "\r\n'시험'을 누르면 목록의 파일과 같은 검사로 확인합니다.";
                }
                else if (c != null) {
                    _previewText.Text = CandidateText(c);
                }
                else if (_analysisData != null && !_analysisData.IsGitHub && _purposeNow == "VersionOnly") {
                    _previewText.Text = "버전 확인 전용: 받을 파일은 고르지 않습니다. 이 페이지(또는 버전이 적힌 다른 페이지)의 버전 문구로 버전을 확인합니다 - 고른 문구는 '시험'에서 저장 뒤 확인과 같은 실제 확인으로 다시 읽습니다.";
                }
                else if (_analysisData != null && !_analysisData.IsGitHub) {
                    _previewText.Text = "받을 파일을 목록에서 고르세요.";
                }
                // Address notices are appended for non-provider pages.
                if (_analysisData != null && !_analysisData.IsProviderPage) {
                    _previewText.Text = WithHttpNotes(_previewText.Text);
                }
            }
            UpdateButtons();
        }


        /// <summary>
        /// The shown name falls back from file name to the click button's text, then to the href.
        /// </summary>
        private static string CandidateText(WebsiteHelperCandidate c) {
            var b = new System.Text.StringBuilder();
            b.Append("선택: ").Append(c.FileName.Length > 0 ? c.FileName : c.IsClick ? "다운로드 버튼 '" + c.Text + "'" : c.Href)
                .Append("  (").Append(c.Judgement).Append(")\r\n");
            b.Append("버전: ").Append(c.VersionLabel).Append("\r\n");
            // The version context is shown unless the version was taken from the file name itself.
            if (c.VersionContext.Length > 0 && c.VersionSource != "FileName") b.Append("버전 근거 문구: ").Append(c.VersionContext).Append("\r\n");
            b.Append("종류: ").Append(KindText(c)).Append(" · ").Append(c.ChannelLabel).Append(" · ").Append(RoleLabel(c.Role)).Append("\r\n");
            if (c.Evidence.Length > 0) b.Append("근거: ").Append(c.Evidence).Append("\r\n");
            if (c.Via.Length > 0) b.Append("중간 페이지에서 찾음 (시작 페이지의 링크 ").Append(c.Via).Append(")\r\n");
            if (c.IsClick) b.Append("버튼 동작: ").Append(c.ClickValue).Append(" (페이지의 코드 - 여기서 실행하지 않음, 호스트 ").Append(c.Host).Append(")\r\n");
            else b.Append("링크: ").Append(c.Href).Append(" (호스트 ").Append(c.Host).Append(")\r\n");
            if (c.Blockers.Count > 0) b.Append("\r\n권장하지 않는 이유:\r\n  - ").Append(string.Join("\r\n  - ", c.Blockers.ToArray())).Append("\r\n");
            if (c.VersionNotes.Count > 0) b.Append("\r\n참고:\r\n  - ").Append(string.Join("\r\n  - ", c.VersionNotes.ToArray())).Append("\r\n");
            b.Append(c.IsClick ? "\r\n'시험'을 누르면 이 버튼을 눌러 실제 파일 주소를 확인합니다(격리된 브라우저에서 이 버튼 하나만 · 파일은 받지 않음) - 이어서 저장 뒤 확인과 같은 실제 확인, 다음 버전 모의 시험을 합니다."
                : "\r\n'시험'을 누르면 설정을 만들어 링크 확인, 저장 뒤 확인과 같은 실제 확인, 다음 버전 모의 시험을 합니다.");
            return b.ToString();
        }

        private string WithHttpNotes(string text) {
            WebsiteHelperAnalysis a = _analysisData;
            if (a == null) return text;
            string b = text ?? "";
            var notes = new System.Collections.Generic.List<string>();
            // Each of the two notices is added only when non-empty and not already present in the
            // text, so repeated calls on the same text do not stack duplicates.
            string[] arr = new string[] { a.HttpNotice, a.HttpsCheck };
            for (int i = 0; i < arr.Length; i++) {
                string s = arr[i];
                if ((s ?? "").Length > 0 && b.IndexOf(s, StringComparison.Ordinal) < 0) notes.Add(s);
            }
            return notes.Count > 0 ? b + "\r\n\r\n주소 안내:\r\n  - " + string.Join("\r\n  - ", notes.ToArray()) : b;
        }

        /// <summary>
        /// Unknown roles are returned unchanged and null becomes "".
        /// </summary>
        internal static string RoleLabel(string role) {
            switch (role ?? "") {
                case "Main": return "프로그램 파일";
                case "Hash": return "해시 파일";
                case "Signature": return "서명 파일";
                case "Language": return "언어 파일";
                case "Plugin": return "플러그인";
                case "Source": return "소스 코드";
                case "Debug": return "디버그 파일";
                case "SDK": return "구성 요소(SDK/DLL)";
                case "Docs": return "문서";
                case "OtherPlatform": return "다른 운영체제용";
                case "Sample": return "샘플 / 시험용 파일";
                case "Dependency": return "다른 구성 요소(런타임 등)";
            }
            return role ?? "";
        }

        // ---------------------------------------------------------------------------------------
        // 받을 서버(다운로드 서버) 허용
        // ---------------------------------------------------------------------------------------
        internal void SetAllowedHosts(string hosts, string families) {
            // Merges the saved values into the current lists, skipping ones already present;
            // existing entries are kept, not replaced.
            foreach (string h in WebsiteHostInput.SplitSaved(hosts)) {
                if (!_extraHosts.Contains(h)) _extraHosts.Add(h);
            }
            foreach (string f in WebsiteHostInput.SplitSaved(families)) {
                if (!_extraHostFamilies.Contains(f)) _extraHostFamilies.Add(f);
            }
            UpdateHostList();
        }

        private static string UnsafeHostReason(WebsiteHelperPreview p) {
            foreach (string blocker in p.Blockers) {
                // Returns the first blocker starting with one of these three prefixes, or "" when
                // none does.
                if (blocker.StartsWith("다운로드 포털", StringComparison.Ordinal) || blocker.StartsWith("광고 링크", StringComparison.Ordinal) || blocker.StartsWith("HTTPS가 아닌 링크", StringComparison.Ordinal))
                    return blocker;
            }
            return "";
        }

        // 호스트 차단(자동 허용 행 안내용)을 뺀 나머지 차단 이유: 여기에 걸리면 서버를 허용해도 고를 수 없음(다운로드 포털 선택지 등)
        private static System.Collections.Generic.List<string> OtherBlockers(WebsiteHelperPreview p) {
            var result = new System.Collections.Generic.List<string>();
            if (p == null) return result;
            foreach (string blocker in p.Blockers) {
                // Keeps everything not starting with HostBlockerPrefix; a null preview gives an
                // empty list.
                if (!blocker.StartsWith(HostBlockerPrefix, StringComparison.Ordinal)) result.Add(blocker);
            }
            return result;
        }

        private void ToggleHostRow(bool open, bool focus) {
            _hostRowOpen = open;
            _openHostRow.Text = open ? "다운로드 서버 허용 ▾" : "다운로드 서버 허용 ▸";
            UpdateHostNote();
            UpdateHostList();
            LayoutChoicePanel();
            // Focus and scrolling happen only when opening, when asked to, and when the input is
            // visible.
            if (open && focus && _hostInput.Visible) {
                _hostInput.Focus();
                BringHostRowIntoView();
            }
        }

        // 허용 행이 보이는 영역 밖에 있으면 스크롤 영역 안에서 화면 안으로 끌어옴
        private void BringHostRowIntoView() {
            // Starts from the allow button and moves to whichever visible control below it reaches
            // lowest, so scrolling brings the whole row into view.
            Control anchor = _hostAllow;
            Control[] ctrls = new Control[] { _hostNote, _hostListLabel, _hostRemoveChoice, _hostRemove };
            for (int i = 0; i < ctrls.Length; i++) {
                Control c = ctrls[i];
                if (c.Visible && c.Bottom > anchor.Bottom) anchor = c;
            }
            ShowWhole(_body, anchor, _hostAllow, _hostInput);
        }

        /// <summary>
        /// Null, hidden or handle-less parts are skipped; each other part is scrolled to only if
        /// its rectangle, converted to the host's client coordinates, is not fully inside.
        /// </summary>
        private static void ShowWhole(ScrollableControl host, params Control[] parts) {
            if (host == null || !host.IsHandleCreated) return;
            foreach (Control c in parts) {
                if (c == null || !c.Visible || !c.IsHandleCreated) continue;
                Rectangle r = host.RectangleToClient(c.RectangleToScreen(c.ClientRectangle));
                if (!host.ClientRectangle.Contains(r)) host.ScrollControlIntoView(c);
            }
        }

        private void UpdateHostNote() {
            if (_hostNote == null) return;
            string manual = (_hostInput.Text ?? "").Trim();
            string note;
            // Three cases: typed text is parsed and its result or error shown; else pending hosts
            // from the last test are explained; else a generic instruction.
            if (manual.Length > 0) {
                List<string> vals;
                string reason;
                note = WebsiteHostInput.TryParse(manual, out vals, out reason)
                    ? "허용할 서버: " + string.Join(", ", vals.ToArray()) + " (이 프로그램에만 · 정확한 이름만 · 주소의 경로와 값은 저장하지 않음)"
                    : "허용할 수 없음: " + reason;
            }
            else if (_pendingHosts.Count > 0) {
                note = "선택한 파일" + (_pendingHostFile.Length > 0 ? "(" + _pendingHostFile + ")" : "") + "은(는) " + string.Join(", ", _pendingHosts.ToArray())
                    + "에서 받습니다 · 프로그램: " + ProgramNameNow()
                    + " · 요청 용도: 링크 확인(응답 헤더와 파일 일부만 읽음)과 저장한 뒤 업데이트할 때의 다운로드 · 허용하기 전에는 이 서버에 요청하지 않습니다."
                    + (_hostUnsafeReason.Length > 0
                        ? " 다만 이 파일은 '" + _hostUnsafeReason + "'(이)라 서버 허용을 권하지 않습니다."
                        : "");
            }
            else {
                note = "실제 파일을 주는 서버 이름(예: dl.example.com)이나 파일 주소 전체를 넣고 [이 서버 허용하고 다시 시험]을 누르세요. 주소를 넣어도 서버 이름만 허용 목록에 넣습니다(와일드카드 · IP · 내부망 주소는 허용하지 않음).";
            }
            // Text, tooltip and layout are touched only when the note actually changes, so
            // repeated calls cost no relayout.
            if (!string.Equals(_hostNote.Text, note, StringComparison.Ordinal)) {
                _hostNote.Text = note;
                _helperTip.SetToolTip(_hostNote, note);
                if (_hostRowOpen) LayoutChoicePanel();
            }
        }

        private void UpdateHostList() {
            if (_hostListLabel == null) return;
            string ownText = "허용된 서버(이 프로그램): " + (_extraHosts.Count > 0 ? string.Join(", ", _extraHosts.ToArray()) : "없음")
                + (_extraHostFamilies.Count > 0 ? " · 서버 묶음: " + string.Join(", ", _extraHostFamilies.ToArray()) : "");
            _hostListLabel.Text = ownText;
            _helperTip.SetToolTip(_hostListLabel, ownText);
            // Keeps the previous selection when the same entry is rebuilt; otherwise selects the
            // first item.
            object keep = _hostRemoveChoice.SelectedItem;
            _hostRemoveChoice.Items.Clear();
            foreach (string h in _extraHosts) _hostRemoveChoice.Items.Add(h);
            foreach (string f in _extraHostFamilies) _hostRemoveChoice.Items.Add("서버 묶음: " + f);
            if (_hostRemoveChoice.Items.Count > 0)
                _hostRemoveChoice.SelectedIndex = keep != null && _hostRemoveChoice.Items.Contains(keep)
                    ? _hostRemoveChoice.Items.IndexOf(keep) : 0;
            if (_hostRowOpen) LayoutChoicePanel();
        }

        private string ProgramNameNow() {
            // Uses the pending rename, trimmed, when there is one; otherwise the program's current
            // name.
            return (_renameTo ?? "").Trim().Length > 0 ? _renameTo.Trim() : (_programName ?? "");
        }

        // 서버 허용 -> 그 설정으로 다시 시험. 입력칸에 적힌(아직 저장하지 않은) 서버는 추가 허용 목록에 넣고 시험:
        // "설정에 허용 서버를 적고 다시 시험"에서 별도 허용 시트를 열 필요 없이 허용과 시험이 이어짐
        internal async Task<bool> AllowHostsAndRetestAsync() {
            if (_busy) return false;
            string manual = (_hostInput.Text ?? "").Trim();
            // Typed text must parse in full; every parsed host goes into _extraHosts, while the
            // family list is left alone.
            if (manual.Length > 0) {
                List<string> vals;
                string reason;
                if (!WebsiteHostInput.TryParse(manual, out vals, out reason)) {
                    SetStatus("입력한 서버는 허용할 수 없습니다: " + reason);
                    return false;
                }
                foreach (string v in vals) {
                    if (!_extraHosts.Contains(v)) _extraHosts.Add(v);
                }
            } else if (_pendingHosts.Count == 0) {
                SetStatus("허용할 서버를 넣으세요 (파일 서버를 확인한 경우).");
                return false;
            }
            // Returns whatever TestAsync reports.
            return await TestAsync();
        }

        internal void RemoveAllowedHost() {
            if (_busy) return;
            if (_hostRemoveChoice.SelectedItem == null) return;
            string value = Convert.ToString(_hostRemoveChoice.SelectedItem);
            // Family entries carry a display prefix in the combo box, which is stripped before
            // removing from the family list.
            if (value.StartsWith("서버 묶음: ", StringComparison.Ordinal)) _extraHostFamilies.Remove(value.Substring("서버 묶음: ".Length));
            else _extraHosts.Remove(value);
            UpdateHostList();
            // The host lists are part of CurrentKey, so this drops any stored test result before
            // the status asks for a new test.
            OnChoiceChanged();
            SetStatus("서버 " + value.Replace("서버 묶음: ", "") + "을(를) 허용 목록에서 뺐습니다 · 이전 시험 결과로는 적용할 수 없습니다 - 다시 시험하세요.");
        }

    }
}

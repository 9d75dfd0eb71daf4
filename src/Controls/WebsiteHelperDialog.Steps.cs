/*
 * Refreshes the website helper dialog's four-stage step strip (analyse the page, pick a file, read
 * the version, test) and its version-result line from shared dialog state. That state is the last
 * analysis, the selected candidate, the pasted link, the phrase rule, the purpose and the cached
 * preview. The cached preview counts only while its stored key equals CurrentKey(). Once any input
 * changes, both updaters fall back to untested candidate or rule data. VersionSourceOf and
 * VersionReadSentence turn a version source code into the sentence and tooltip shown to the user.
 * ShowGuideOf and HideGuide drive the guide panel's text and action buttons, and CauseRank orders
 * cause codes from 0 to 8.
 */
using System;
using System.Collections.Generic;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// Sets each of steps 0 to 3 once per call, from the first branch that matches. It returns
        /// early until both the strip and the list exist.
        /// </summary>
        private void UpdateSteps()
        {
            if (_steps == null || _list == null) return;

            bool versionOnly = _purposeNow == "VersionOnly";
            WebsiteHelperAnalysis analysis = _analysisData;
            // True only when there is an analysis that is neither a GitHub nor SourceForge
            // provider page and whose Kind is neither Unavailable nor File (case-insensitive).
            // Steps 1 to 3 stay in a waiting or skipped state while this is false.
            bool fileUsable = analysis != null && !analysis.IsProviderPage &&
                !string.Equals(analysis.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(analysis.Kind, "File", StringComparison.OrdinalIgnoreCase);

            // The analysing label shows only when busy with no analysis yet. A re-analysis over an
            // existing result falls through to the result branches.
            if (_busy && analysis == null) _steps.SetStep(0, HelperStepStrip.StepState.Current, "분석 중");
            else if (analysis == null)
            {
                // A null text is treated as empty, so the hint tells apart "address typed but not
                // analysed" and "no address yet".
                string probe = (_url.Text ?? "").Trim();
                _steps.SetStep(0, HelperStepStrip.StepState.Current, probe.Length > 0 ? "주소 확인 후 '분석'" : "주소 입력 전");
            }
            else if (analysis.IsProviderPage)
                _steps.SetStep(0, HelperStepStrip.StepState.Attention, analysis.IsGitHub ? "GitHub 저장소 주소" : "SourceForge 프로젝트 주소");
            else if (!fileUsable)
                _steps.SetStep(0, HelperStepStrip.StepState.Attention, string.Equals(analysis.Kind, "File", StringComparison.OrdinalIgnoreCase) ? "파일 주소 (페이지 아님)" : "페이지를 읽지 못함");
            else _steps.SetStep(0, HelperStepStrip.StepState.Done, "분석 완료 · " + (analysis.Title.Length > 0 ? analysis.Title : analysis.PageHost));

            // The version-only purpose skips file choice entirely, whatever the analysis found.
            if (versionOnly) _steps.SetStep(1, HelperStepStrip.StepState.Skipped, "버전 확인 전용 · 파일 선택 없음");
            else if (!fileUsable) _steps.SetStep(1, HelperStepStrip.StepState.Waiting, "선택 전");
            else
            {
                string manual = (_manualHref.Text ?? "").Trim();
                WebsiteHelperCandidate selected = SelectedCandidate();
                // Counts candidates marked as choices whose Origin is neither "Ad" nor
                // "ThirdParty". For example, three choices with one ad gives 2.
                int offerable = 0;
                foreach (WebsiteHelperCandidate candidate in analysis.Candidates)
                {
                    if (candidate.IsChoice && candidate.Origin != "Ad" && candidate.Origin != "ThirdParty") offerable++;
                }

                // A pasted link outranks any selected candidate; it is checked only by running the
                // test.
                if (manual.Length > 0) _steps.SetStep(1, HelperStepStrip.StepState.Current, "붙여 넣은 링크 (시험에서 확인)");
                else if (selected == null) _steps.SetStep(1, offerable > 0 ? HelperStepStrip.StepState.Attention : HelperStepStrip.StepState.Attention, offerable > 0 ? "후보 " + offerable + "개 발견 · 선택 전" : "받을 파일 후보 없음");
                else _steps.SetStep(1, selected.Recommended ? HelperStepStrip.StepState.Done : HelperStepStrip.StepState.Current, (selected.Recommended ? "권장 후보: " : "선택: ") + (selected.FileName.Length > 0 ? selected.FileName : "(이름 없는 링크)") + TraitsText(selected));
            }

            // The last preview is reused only when its key matches CurrentKey() ordinally.
            // Otherwise it is null, so results from an earlier configuration are never shown as
            // current.
            WebsiteHelperPreview current = _lastPreview != null && string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal) ? _lastPreview : null;
            // Step 2 is chosen in this order: a tested preview with a version, one without, an
            // active phrase rule, version-only page statements, then the selected candidate's own
            // version. Conflicts in a tested preview turn Done into Attention.
            if (!fileUsable) _steps.SetStep(2, HelperStepStrip.StepState.Waiting, "미확인");
            else if (current != null && current.Version.Length > 0)
                _steps.SetStep(2, current.Conflicts.Count > 0 ? HelperStepStrip.StepState.Attention : HelperStepStrip.StepState.Done, "버전 " + current.Version + " · " + (VersionLabelOf(current).Length > 0 ? VersionLabelOf(current) : "확인됨"));
            else if (current != null) _steps.SetStep(2, HelperStepStrip.StepState.Attention, "버전을 찾지 못함");
            else if (_phraseRule != null && _versionChoice.SelectedIndex >= VersionChoiceValues.Length)
                _steps.SetStep(2, HelperStepStrip.StepState.Current, "문구로 만든 규칙 · 버전 " + _phraseRule.Version + " (시험 전)");
            else if (versionOnly)
            {
                WebsiteHelperVersionPage page = _versionPage;
                // In version-only mode a chosen version-page rule wins over the scan results.
                // AnyUsableStatement decides whether any found statement can build a rule.
                if (VersionPageRuleValue.Length > 0) _steps.SetStep(2, HelperStepStrip.StepState.Current, "버전 문구 선택됨 (시험 전)");
                else if (page == null) _steps.SetStep(2, HelperStepStrip.StepState.Waiting, "시험에서 버전 문구를 찾습니다");
                else if (!AnyUsableStatement(page))
                    _steps.SetStep(2, HelperStepStrip.StepState.Attention, page.Candidates.Count == 0 ? "버전 문구를 찾지 못함 · 대안 선택" : "버전 문구로 규칙을 만들지 못함 · 대안 선택");
                else _steps.SetStep(2, HelperStepStrip.StepState.Attention, "버전 문구 " + page.Candidates.Count + "개 · 쓸 문구 선택");
            }
            else
            {
                // An untested candidate version is at best Current, never Done; a missing or
                // conflicting version needs attention.
                WebsiteHelperCandidate selected = SelectedCandidate();
                if (selected == null) _steps.SetStep(2, HelperStepStrip.StepState.Waiting, "미확인");
                else if (selected.Version.Length == 0) _steps.SetStep(2, HelperStepStrip.StepState.Attention, "버전을 찾지 못함");
                else if (selected.Conflicts.Count > 0) _steps.SetStep(2, HelperStepStrip.StepState.Attention, "서로 다른 버전 표시 · 선택 필요");
                else _steps.SetStep(2, HelperStepStrip.StepState.Current, "후보: 버전 " + selected.Version + " (" + selected.VersionSourceLabel + ") · 시험 전");
            }

            // "Testing" shows only when busy after at least one test. A Ready preview is Done with
            // passed/total counts. A failed preview mentions blockers first. A completed test
            // whose key no longer matches asks for a retest through ChangedNeedsTest.
            if (!fileUsable) _steps.SetStep(3, HelperStepStrip.StepState.Waiting, "시험 전");
            else if (_busy && _testedOnce) _steps.SetStep(3, HelperStepStrip.StepState.Current, "시험 중");
            else if (current != null && current.Ready) _steps.SetStep(3, HelperStepStrip.StepState.Done, "시험 통과 (" + current.TestsPassed + "/" + current.Tests.Count + ") · '적용' 가능");
            else if (current != null) _steps.SetStep(3, HelperStepStrip.StepState.Attention, current.Blockers.Count > 0 ? "적용할 수 없음 · 이유 확인" : "시험 실패 (" + current.TestsPassed + "/" + current.Tests.Count + ")");
            else if (_testedOnce) _steps.SetStep(3, HelperStepStrip.StepState.Attention, ChangedNeedsTest);
            else _steps.SetStep(3, HelperStepStrip.StepState.Waiting, "시험 전 · '시험' 후 '적용'");
        }

        /// <summary>
        /// Builds a suffix from the architecture label, the kind (Installer and Msi share one
        /// label) and the channel label. Each part is prefixed by " · ", or the result is empty
        /// when there are none, so callers append it directly. Example: an x64 portable file with
        /// no channel gives " · &lt;arch label&gt; · &lt;portable label&gt;".
        /// </summary>
        private static string TraitsText(WebsiteHelperCandidate c)
        {
            List<string> parts = new List<string>();
            if (c.Architecture.Length > 0) parts.Add(c.ArchitectureLabel);
            if (c.Kind == "Portable") parts.Add("휴대용");
            else if (c.Kind == "Installer" || c.Kind == "Msi") parts.Add("설치판");
            if (c.Channel.Length > 0) parts.Add(c.ChannelLabel);
            return parts.Count > 0 ? " · " + string.Join(" · ", parts.ToArray()) : "";
        }

        private string VersionSourceOf(WebsiteHelperPreview p)
        {
            // '버전이 적힌 다른 페이지'와 '붙여 넣은 문구'가 같은 Custom 근거를 공유해도
            // 한쪽을 선택했을 때 다른 쪽 라벨이 붙지 않도록 UI 선택으로 근원을 정합니다.
            if (p.VersionFrom == "Custom" && PhraseRuleInUse) return "Phrase";
            // A VersionPage result with an empty version-page address box came from this page's
            // own statement, so it is labelled Statement.
            if (p.VersionFrom == "VersionPage" && (_versionPageUrl.Text ?? "").Trim().Length == 0) return "Statement";
            return p.VersionFrom;
        }

        /// <summary>
        /// True when a phrase rule exists and the version choice index lies past the fixed
        /// VersionChoiceValues entries.
        /// </summary>
        internal bool PhraseRuleInUse { get { return _phraseRule != null && _versionChoice.SelectedIndex >= VersionChoiceValues.Length; } }
        private string VersionLabelOf(WebsiteHelperPreview p) { return WebsiteHelperPreview.SourceLabel(VersionSourceOf(p)); }

        internal static string VersionReadSentence(string version, string source, string context, string fileName)
        {
            // A null or empty version yields an empty sentence, so callers show nothing.
            if (string.IsNullOrEmpty(version)) return "";
            string note = (context ?? "").Trim();
            // Context over 70 characters is cut to 69 plus an ellipsis, 70 in total. A
            // 100-character context becomes its first 69 characters and "…".
            if (note.Length > 70) note = note.Substring(0, 69) + "…";

            string part = note.Length > 0 ? "\"" + note + "\"" : "";
            string tail = version + "을(를) 읽었습니다";
            string whichSource = source ?? "";
            // Each source code picks a phrase naming where the version was read. FileName and
            // StepFileName quote the file name. Address, StepAddress and Custom leave the context
            // out.
            switch (whichSource)
            {
                case "FileName": return "파일 이름 \"" + fileName + "\"에서 " + tail;
                case "Row": return "이 파일 옆의 " + (part.Length > 0 ? part : "문구") + "에서 " + tail;
                case "Own": return "다운로드 링크 문구 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                case "Item": return "이 파일과 같은 묶음의 " + (part.Length > 0 ? part : "문구") + "에서 " + tail;
                case "Heading": return "다운로드 항목 위 제목 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                case "Title": return "페이지 제목 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                case "Address": return "다운로드 링크 주소에서 " + tail;
                case "Compressed": return "페이지에 적힌 버전 " + (part.Length > 0 ? part : "") + "에서 " + tail + " (파일 이름의 숫자와 같음)";
                case "StepFileName": return "중간 페이지의 파일 이름 \"" + fileName + "\"에서 " + tail;
                case "StepAddress": return "중간 페이지의 파일 주소에서 " + tail;
                case "History": return "버전 기록 맨 위 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                case "VersionPage": return "버전이 적힌 다른 페이지의 " + (part.Length > 0 ? part : "문구") + "에서 " + tail;
                case "Statement": return "이 페이지의 버전 문구 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                case "Custom": return "직접 설정한 규칙으로 " + tail;
                case "Phrase": return "붙여 넣은 문구의 자리 " + (part.Length > 0 ? part : "") + "에서 " + tail;
                default:
                    // Unknown codes fall back to the preview's source label followed by the quoted
                    // context.
                    string label = WebsiteHelperPreview.SourceLabel(source);
                    return label + (part.Length > 0 ? " " + part : "") + "에서 " + tail;
            }
        }

        /// <summary>
        /// Result priority: the current tested preview, then an active phrase rule marked as
        /// untested, then the selected candidate's version when no link is pasted. Otherwise the
        /// text stays empty.
        /// </summary>
        private void UpdateVersionResult()
        {
            if (_versionResult == null) return;
            string text = "";
            string evidence = "";
            WebsiteHelperPreview current = _lastPreview != null && string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal) ? _lastPreview : null;
            if (current != null && current.Version.Length > 0)
            {
                text = VersionReadSentence(current.Version, VersionSourceOf(current), current.VersionEvidence, current.File) + (current.Conflicts.Count > 0 ? " · 다른 버전 표시 있음" : "");
                evidence = current.VersionEvidence;
            }
            else if (_phraseRule != null && _versionChoice.SelectedIndex >= VersionChoiceValues.Length)
            { text = VersionReadSentence(_phraseRule.Version, "Phrase", _phraseRule.Context, "") + " (시험 전)"; evidence = _phraseRule.Context; }
            else if (_purposeNow != "VersionOnly" && _analysisData != null)
            {
                WebsiteHelperCandidate selected = SelectedCandidate();
                // A pasted link suppresses candidate text, because the candidate's version says
                // nothing about that link.
                if (selected != null && selected.Version.Length > 0 && (_manualHref.Text ?? "").Trim().Length == 0)
                { text = VersionReadSentence(selected.Version, selected.VersionSource, selected.VersionContext, selected.FileName) + (selected.Conflicts.Count > 0 ? " · 다른 버전 표시: " + string.Join(", ", selected.Conflicts.ToArray()) : ""); evidence = selected.VersionContext; }
                else if (selected != null && (_manualHref.Text ?? "").Trim().Length == 0)
                    text = "이 파일의 버전을 페이지에서 찾지 못했습니다 · 아래 '버전 문구 붙여넣기'로 알려 줄 수 있습니다";
            }
            // Text, colour, tooltip and layout are refreshed only when the sentence changes.
            if (_versionResult.Text != text)
            {
                _versionResult.Text = text;
                // The not-found sentence is recognised by its prefix and drawn in the muted
                // colour.
                _versionResult.ForeColor = text.StartsWith("이 파일의 버전을", StringComparison.Ordinal) ? Theme.Muted : Theme.Text;
                // When evidence exists, the tooltip adds the read phrase after a blank line.
                _helperTip.SetToolTip(_versionResult, evidence.Length > 0 ? text + "\r\n\r\n읽은 문구: " + evidence : text);
                LayoutChoicePanel();
            }
        }

        private void ShowGuide(string text, params string[] actions) { ShowGuideOf("", text, actions); }

        /// <summary>
        /// Button i shows actions[i], or is hidden when there are fewer actions or actions is null.
        /// The panel is then laid out, repainted and re-emphasised.
        /// </summary>
        private void ShowGuideOf(string kind, string text, params string[] actions)
        {
            _guideKind = kind ?? "";
            _alternativeChosen = "";
            // The no-version explanation line is kept only for the GuideNoVersion kind.
            if (_guideKind != GuideNoVersion) _noVersionLine = "";   // 버전 못 찾은 추측 경로는 자기 설명줄을 씀
            _guideShown = true;
            _guideText.Text = text ?? "";
            for (int i = 0; i < _guideButtons.Length; i++)
            {
                string action = actions != null && i < actions.Length ? actions[i] : null;
                _guideActions[i] = action;
                _guideButtons[i].Visible = action != null;
                if (action != null) { _guideButtons[i].Text = GuideActionLabel(action); _guideButtons[i].FitWidth(); }
            }
            LayoutChoicePanel();
            _guidePanel.Invalidate();
            UpdateEmphasis();
        }

        /// <summary>
        /// State is always cleared, but layout and emphasis are redone only when a guide was
        /// actually showing.
        /// </summary>
        private void HideGuide()
        {
            _guideKind = "";
            _alternativeChosen = "";
            _noVersionLine = "";
            if (!_guideShown) return;
            _guideShown = false;
            LayoutChoicePanel();
            UpdateEmphasis();
        }

        /// <summary>
        /// Maps action codes to button captions. Extract and UseChannel read dialog fields; unknown
        /// codes are shown as they are.
        /// </summary>
        private string GuideActionLabel(string action)
        {
            switch (action)
            {
                case "Paste": return "버전 문구 붙여넣기";
                case "VersionPage": return "버전이 적힌 다른 페이지 지정";
                case "Method": return "버전 확인 방법 선택";
                case "FileNameWay": return "파일 이름으로 버전 찾기 → 다시 시험";
                case "PickStatement": return "버전 문구 고르기";
                case "Others": return "다른 방법 보기";
                case "Main": return "권장 방법으로 돌아가기";
                case "Details": return "자세한 결과";
                case "Revert": return "이전 설정으로 되돌리기";
                case "DownloadOnly": return "설치판 다운로드 목록에 등록";
                case "Extract": return _extractLabel;
                case "Link": return "다운로드 링크 붙여넣기";
                case "Retry": return "다시 분석";
                case "RetryTest": return "다시 시험";
                case "OpenPage": return "공식 페이지 열기";
                case "Host": return "서버 허용 여부 다시 확인";
                case "OtherFile": return "다른 파일 선택";
                case "GitHub": return "GitHub로 등록하기";
                case "SourceForge": return "SourceForge로 등록하기";
                case "UseChannel": return "이 채널(" + ChannelLabel(_guideChannel) + ")로 등록 → 다시 시험";
                case "ConfirmProduct": return "이 파일이 이 프로그램의 것임 → 다시 시험";
                case "FileNameField": return "저장할 파일 이름 입력하기";
                case "SavedPhrase": return "지금 설정과 같은 문구로 규칙 만들기";
                case "BasisConfirm": return "새 근거로 바꾸기 → 다시 시험";
                case "PasswordChoice": return "압축 파일 암호 고르기";
                default: return action;
            }
        }

        /// <summary>
        /// Joins the analysed URL, the current link and the purpose with newlines, so the key
        /// changes whenever any of them does.
        /// </summary>
        private string GuideChoiceFor()
        {
            return (_analyzedUrl ?? "") + "\n" + CurrentHref() + "\n" + _purposeNow;
        }

        /// <summary>
        /// Ranks cause codes from 0 (host not allowed) through 7 (version problems). Unknown and
        /// null codes get 8.
        /// </summary>
        private static int CauseRank(string code)
        {
            switch (code ?? "")
            {
                case "HostNotAllowed": return 0;
                case "DedicatedSource": return 1;
                case "InstallerForManage": return 2;
                case "ReleasePage":
                case "OtherProduct":
                case "NotProgramFile":
                case "OlderFile":
                case "Channel":
                    return 3;
                case "HtmlPage":
                case "IntermediateNoFile":
                case "IntermediateUnreadable":
                case "FileNameUnknown":
                case "ServedFormat":
                case "BrowserOnly":
                case "ButtonNoFile":
                case "LinkCheckFailed":
                case "ManualLink":
                case "Unsupported":
                    return 4;
                case "ArchivePassword": return 5;
                case "MultipleMatchingLinks":
                case "AmbiguousLink":
                    return 6;
                case "VersionConflict":
                case GuideNoVersion:
                case "VersionRuleMissing":
                case "UnreadableVersion":
                case "ServedVersionConflict":
                case "SavedVersionDiffers":
                    return 7;
                default: return 8;
            }
        }
    }
}

/*
 * Runs the dialog's settings test: it checks the analysis state and the user's choices, builds a
 * preview request from the dialog fields and awaits the engine delegate `_preview`, over at most
 * four passes. A pass is re-run after the user settles extraction duplicate conflicts or agrees to
 * allow newly required download hosts; otherwise the loop stops. The result is kept in
 * `_lastPreview` with the settings key captured when the request was sent, then the status, guide
 * and scroll positions are updated. A generation counter drops answers that a newer operation has
 * superseded. The method returns true only when the engine reports the result as Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    internal sealed partial class WebsiteHelperDialog {
        // ---- 미리보기 (엔진에 시험을 묻고 결과를 보여 준다) ----
        private async System.Threading.Tasks.Task<bool> TestAsync() {
            // The AIMP button flag is read once and cleared, so it applies only to this test. An
            // "AimpPortable" choice that was not set by pressing that button falls back to an
            // empty installer choice.
            bool aimpPortablePressed = _aimpPortablePressed;
            _aimpPortablePressed = false;
            if (_installerChoice == "AimpPortable" && !aimpPortablePressed)
                _installerChoice = "";
            // Returns false without a status message while another operation runs, or when there
            // is no engine delegate or analysis.
            if (_busy || _preview == null || _analysisData == null) return false;
            // The analysed address no longer matches the current one, so the user is asked to
            // reanalyse before testing.
            if (!AnalysisAddressKept) {
                SetStatus(NextReanalyze);
                UpdateButtons();
                return false;
            }
            // GitHub and SourceForge addresses are not tested here; the status points the user to
            // the dedicated registration buttons.
            if (_analysisData.IsGitHub) {
                SetStatus("GitHub 저장소 주소입니다 · 'GitHub로 등록하기'를 쓰거나 공식 사이트의 다운로드 페이지를 분석하세요.");
                return false;
            }
            if (_analysisData.IsSourceForge) {
                SetStatus("SourceForge 프로젝트 주소입니다 · 'SourceForge로 등록하기'를 쓰세요.");
                return false;
            }
            // 버전 확인 전용(자체 버전 페이지): 시험에 쓸 버전 문구가 없으면 시험하지 않고 찾게 한다.
            bool verifyMode = _purposeNow == "VersionOnly";
            // In version-only mode with no statement chosen, statements are scanned first. The
            // scan address is the version page box, else the effective page URL, else the page
            // URL.
            if (verifyMode && VersionPageRuleValue.Length == 0) {
                string scanAs = (_versionPageUrl.Text ?? "").Trim();
                if (scanAs.Length == 0) scanAs = _analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl;
                if (!await FindVersionStatementsAsync(scanAs)) return false;
                // A recommendation alone is not applied: if nothing is recommended or the rule is
                // still empty, the test stops and reports how many candidates were found.
                if (_versionPage == null || _versionPage.Recommended < 0 || VersionPageRuleValue.Length == 0) {
                    SetStatus("버전 확인 전용: 버전 문구 " + (_versionPage == null ? 0 : _versionPage.Candidates.Count)
                        + "개를 찾았습니다 · 자동으로 고르지 않습니다 - 쓸 문구를 고른 뒤 '시험'을 누르세요.");
                    return false;
                }
            }
            // 고른 문구가 이전 분석의 채널과 다르면 시험 규칙과 어긋난다 - 지금 고른 파일로 다시 찾는다.
            if (_versionPage != null && VersionPageRuleValue.Length > 0 && _versionPageChannel != null
                && !string.Equals(_versionPageChannel, StatementsChannel(), StringComparison.Ordinal)) {
                // When the version page box is empty, the anchor is the previous version page URL,
                // then the effective page URL, then the page URL. When the box has text, null is
                // passed instead.
                string anchor = (_versionPageUrl.Text ?? "").Trim().Length == 0
                    ? (_versionPage.VersionPageUrl.Length > 0 ? _versionPage.VersionPageUrl
                       : (_analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl))
                    : null;
                if (!await FindVersionStatementsAsync(anchor)) return false;
                if (_versionPage == null || _versionPage.Recommended < 0 || VersionPageRuleValue.Length == 0) {
                    SetStatus("고른 파일의 채널이 버전 문구를 찾을 때와 달라 이 파일의 채널로 다시 찾았습니다("
                        + (_versionPage == null ? 0 : _versionPage.Candidates.Count) + "개) · 쓸 문구를 고른 뒤 '시험'을 누르세요.");
                    return false;
                }
            }
            // Version-only mode tests no file, so no download link is required.
            string href = verifyMode ? "" : CurrentHref();
            if (!verifyMode && href.Length == 0) {
                SetStatus("먼저 받을 파일을 고르세요.");
                return false;
            }
            // If the range is rejected, the collapsed range row is opened and focused so the
            // format hint sits next to the input.
            if (!RangeAccepted(_rangeInput.Text)) {
                if (!_rangeOpen) ToggleRange(true, false);
                SetStatus("버전 범위 형식이 올바르지 않습니다 · 예: 6 → 6 계열만 · 6.4 → 6.4 계열만 · 6~7 → 6 · 7 계열 · 비우면 제한 없음");
                _rangeInput.Focus();
                return false;
            }
            // A Custom version choice with an empty rule is rejected before anything is sent to
            // the engine.
            if (!verifyMode && VersionChoice == "Custom" && CustomRuleValue.Length == 0) {
                SetStatus("직접 입력한 버전 찾기 규칙이 비어 있습니다 · 규칙을 입력하거나 다른 버전 확인 방법을 고르세요.");
                return false;
            }
            // The candidate's Via link is sent only when a listed candidate is used. It is not
            // sent in verify mode or when a link was typed manually.
            var sel = (verifyMode || (_manualHref.Text ?? "").Trim().Length > 0) ? null : SelectedCandidate();
            string via = sel == null ? "" : sel.Via;
            // Marks the test as run and the shown result as current before the engine is called.
            _testedOnce = true;
            _resultOutdated = false;
            // `opToken` is closed with a tone matching the outcome (warning, error or success) on
            // each path that finishes the operation below.
            int opToken = _opStatus.Begin("설정 시험 중");
            WebsiteHelperPreview first = null;
            // Four passes cover repeated rounds of duplicate decisions and host allowances. If
            // every pass ends in `continue`, the loop ends with the last pass's result in `first`.
            for (int pass = 0; pass < 4; pass++) {
                // The request is rebuilt on every pass, so choices made in the previous pass
                // (duplicate handling, allowed hosts and host families, delete items) are sent.
                // DeleteItems is a fresh list, not the dialog's own list.
                var req = new WebsiteHelperPreviewRequest {
                    PageUrl = _analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl,
                    Href = href,
                    VersionChoice = VersionChoice,
                    CustomVersionRegex = VersionChoice == "Custom" ? CustomRuleValue : "",
                    ExtraHosts = string.Join(";", _extraHosts.ToArray()),
                    ViaHref = via,
                    Purpose = _purposeNow,
                    ArchivePasswordChoice = PasswordChoiceValue,
                    InstallerChoice = _installerChoice,
                    VersionPageUrl = (_versionPageUrl.Text ?? "").Trim(),
                    VersionPageRule = VersionPageRuleValue,
                    ExtraHostFamilies = string.Join(";", _extraHostFamilies.ToArray()),
                    ChannelChoice = _channelChoice,
                    ProductConfirmed = _productConfirmed,
                    ReleaseTypeChoice = _releaseTypeChoice,
                    VersionRange = RangeSent,
                    VersionBasisConfirmed = _versionBasisConfirmed,
                    ArchiveDuplicateChoice = _archiveDuplicateChoice,
                    DeleteItems = _deleteItemsNow == null ? null : new List<string>(_deleteItemsNow)
                };
                // The key is captured before the await, so `_lastPreviewKey` describes the
                // settings that produced the result, not settings changed meanwhile.
                string key = CurrentKey();
                var token = BeginOperation("시험하는 중... (링크 확인 · 저장 뒤 확인과 같은 실제 확인 · 다음 버전 모의 시험 · 설정 저장 안 함)");
                if (verifyMode)
                    ShowCenterBusy("버전 확인 중…", "찾은 버전과 확인 방법을 시험하고 있습니다 (파일은 받지 않음 · 저장 안 함).");
                else if (_installerChoice == "Extract")
                    ShowCenterBusy(_extractLabel + " 중…", "설치 파일을 격리된 폴더에 받아 풀어 볼 수 있는지 확인하고 있습니다 (설치 파일은 실행하지 않음 · 저장 안 함).");
                else if (_installerChoice == "AimpPortable")
                    ShowCenterBusy("AIMP 전용 패치 적용 시험 중…", "AIMP 공식 설치 파일을 받아 확인한 뒤 격리된 폴더에서 실행하고 있습니다 (설치 폴더는 바꾸지 않음 · 저장 안 함).");
                else if (_installerChoice == "DownloadOnly")
                    ShowCenterBusy("설치판 다운로드 시험 중…", "설치 파일을 받아 두는 설정을 시험하고 있습니다 (지금은 파일을 받지 않고 설정도 저장하지 않음).");
                else
                    ShowCenterBusy("시험 중…", "링크 확인 · 저장 뒤 확인과 같은 실제 확인 · 다음 버전 모의 시험을 하고 있습니다 (파일은 받지 않음).");
                // Each pass takes a new generation number. If the dialog is disposed or another
                // request bumps the counter during the await, this answer is dropped without
                // touching the UI.
                int gen = ++_answerGeneration;
                string ex = null;
                bool stopped = false;
                first = null;
                // Cancellation is recorded separately from other exceptions; only a failure's
                // message is kept for display.
                try { first = await _preview(req, new Progress<EngineProgress>(OnEngineProgress), token); }
                catch (OperationCanceledException) { stopped = true; }
                catch (Exception x) { ex = x.Message; }
                if (IsDisposed || gen != _answerGeneration) return false;
                EndOperation();
                // A stopped test clears the stored preview, so no stale result can be applied
                // afterwards.
                if (stopped || token.IsCancellationRequested) {
                    _lastPreview = null;
                    _lastPreviewKey = "";
                    _previewText.Text = "시험을 중지했습니다 (바뀐 설정 없음).";
                    SetStatus("시험을 중지했습니다 · 다시 '시험'을 누르면 처음부터 확인합니다.");
                    _opStatus.Finish(opToken, StatusTone.Warning, "설정 시험 중지됨");
                    UpdateButtons();
                    return false;
                }
                // A null result counts as a failure; the exception message is shown, or a fixed
                // text when the engine returned nothing.
                if (first == null) {
                    _lastPreview = null;
                    _lastPreviewKey = "";
                    _previewText.Text = "시험하지 못했습니다: " + (ex ?? "엔진이 결과를 반환하지 않았습니다.");
                    SetStatus("시험 실패: " + (ex ?? "엔진이 결과를 반환하지 않았습니다."));
                    // Connection-type failures (timeouts, refused or failed connections, HTTP 403,
                    // 406 or 429) add a guide offering to retry or open the page.
                    if (ex != null && Regex.IsMatch(ex, @"(?i)time ?out|시간|접속|연결|\b40[36]\b|\b429\b|거부"))
                        ShowGuide("사이트에 접속하지 못했거나, 응답이 없거나, 접근을 거부했습니다.\r\n"
                                  + "지금 할 수 있는 일: 잠시 뒤 다시 시도하거나, 브라우저에서 공식 페이지를 직접 확인하세요.",
                                  "RetryTest", "OpenPage");
                    _opStatus.Finish(opToken, StatusTone.Error, "설정 시험 실패");
                    UpdateButtons();
                    return false;
                }
                // Stored and shown before any follow-up, so a pass that is re-run still leaves its
                // latest result visible.
                _lastPreview = first;
                _lastPreviewKey = key;
                ShowPreview(first);
                // 풀기에 실패한 이름 중복 묶음은 처리 방법을 물어 그 선택으로 시험을 다시 돌린다.
                if (_installerChoice == "Extract" && first.ExtractOutcome == "ExtractFailed"
                    && first.ExtractConflictGroups.Count > 0) {
                    // When the `DuplicateDecisionPrompt` hook is set it replaces the modal dialog.
                    List<DuplicateFileDecision> decisions = DuplicateDecisionPrompt != null
                        ? DuplicateDecisionPrompt(first.ExtractConflictGroups)
                        : DuplicateFileChoiceDialog.Ask(this, _programName, first.File,
                            first.ExtractConflictGroups, false);
                    // The test is re-run only when every conflict group got a decision. A
                    // cancelled or partial answer falls through to host handling with this result.
                    if (decisions != null && decisions.Count == first.ExtractConflictGroups.Count) {
                        _archiveDuplicateChoice = DuplicateFileChoice.MergeLines(_archiveDuplicateChoice, decisions);
                        // 모두 제외한 묶음은 그 설치 경로를 지울 항목에 넣는다.
                        var decisionNotes = new List<string>();
                        foreach (var decision in decisions) {
                            if (decision.Exclude) {
                                if (_deleteItemsNow == null) _deleteItemsNow = new List<string>();
                                bool already = false;
                                foreach (var listed in _deleteItemsNow)
                                    if (string.Equals(listed.Replace('/', '\\').TrimEnd('\\'), decision.Group.InstallPath, StringComparison.OrdinalIgnoreCase)) already = true;
                                if (!already) {
                                    _deleteItemsNow.Add(decision.Group.InstallPath);
                                    // Paths added here are also tracked in `_deleteItemsAdded`,
                                    // apart from entries the user already had.
                                    _deleteItemsAdded.Add(decision.Group.InstallPath);
                                }
                                decisionNotes.Add(decision.Group.Path + " 모두 제외");
                            } else decisionNotes.Add(decision.Group.Path + " 후보 사용");
                        }
                        SetStatus("중복 파일 처리를 골랐습니다(" + string.Join(", ", decisionNotes.ToArray())
                            + ") · 그 선택으로 EXE 추출 시험을 다시 합니다.");
                        // Starts the next pass with the merged duplicate choice and delete list.
                        continue;
                    }
                } else if (_installerChoice == "Extract" && first.ExtractOutcome == "ExtractFailed" && first.ExtractConflictMembers.Count >= 2
                    && string.Equals(first.ExtractConflictArchiveType, "Nsis", StringComparison.OrdinalIgnoreCase)
                    && Regex.IsMatch(first.ExtractConflictPath ?? "", @"(?i)\.(?:png|jpe?g|gif|bmp|ico|svg|webp)$")
                    && first.ExtractConflictMembers.TrueForAll(m => (m.Sha256 ?? "").Length == 64)) {
                    string chosenArchive = "";
                    using (var chooser = new ArchiveDuplicateChoiceDialog(first.ExtractConflictPath, first.ExtractConflictMembers)) {
                        if (chooser.ShowDialog(this) == DialogResult.OK) chosenArchive = chooser.Chosen;
                    }
                    string merged = MergeArchiveChoice(_archiveDuplicateChoice, chosenArchive);
                    // Re-runs only when a member was chosen and the merged choice really changed
                    // (case-insensitively); repeating the same choice would not re-run the test.
                    // The status shows the text before '='.
                    if (chosenArchive.Length > 0 && !string.Equals(merged, _archiveDuplicateChoice, StringComparison.OrdinalIgnoreCase)) {
                        _archiveDuplicateChoice = merged;
                        SetStatus("압축 중복 항목을 골랐습니다(" + chosenArchive.Split('=')[0] + ") · 그 선택으로 EXE 추출 시험을 다시 합니다.");
                        continue;
                    }
                }
                // Hosts the engine needs that are not yet allowed, without duplicates.
                var added = new List<string>();
                foreach (string h in first.NeedsHosts)
                    if (!_extraHosts.Contains(h) && !added.Contains(h)) added.Add(h);
                // Pending hosts are replaced on each pass, so they always reflect the latest
                // result.
                _pendingHosts.Clear();
                _pendingHosts.AddRange(added);
                _pendingHostFile = first.File ?? "";
                // An unsafe-host reason is worked out only when there are new hosts to allow.
                _hostUnsafeReason = added.Count > 0 ? UnsafeHostReason(first) : "";
                // No new hosts means this result is final.
                if (added.Count == 0) break;
                string list = string.Join(", ", added.ToArray());
                if (!_hostRowOpen) ToggleHostRow(true, false);
                // 허용을 권하지 않는 서버는 허용을 묻지 않는다.
                if (_hostUnsafeReason.Length > 0) {
                    UpdateHostNote();
                    SetStatus("이 파일의 서버(" + list + ")는 허용을 권하지 않습니다: " + _hostUnsafeReason
                              + " · 다른 파일을 고르세요.");
                    break;
                }
                // 서버 말고도 확인할 것이 있으면 허용 안내에 붙여 보여 준다.
                List<string> otherBlockers = OtherBlockers(first);
                // A host on a site other than the page's gets an extra note asking the user to
                // confirm it is the official source.
                string offHost = first.Origin == "OtherSite" ? "\r\n\r\n이 호스트는 페이지와 다른 사이트입니다. 공식 배포처(프로그램 제작자가 쓰는 다운로드 서버)가 맞는지 확인하세요." : "";
                // Shows only the first other blocker plus a count: with three blockers, the first
                // is shown followed by " 외 2건".
                string otherNote = otherBlockers.Count > 0
                    ? "\r\n\r\n이 파일에는 서버 말고도 확인할 것이 있습니다: " + otherBlockers[0]
                      + (otherBlockers.Count > 1 ? " 외 " + (otherBlockers.Count - 1) + "건" : "")
                      + "\r\n서버를 허용해도 그 문제는 남습니다(허용만으로 적용할 수 있게 되지 않음)."
                    : "";
                // Declining leaves the suggested hosts in an empty host box and opens the guide,
                // and the test ends without applying.
                if (!Confirm("이 파일은 다음 호스트에서 받습니다: " + list + offHost + otherNote
                             + "\r\n\r\n다운로드를 허용할 서버에 추가하고 다시 시험할까요?\r\n(추가하지 않으면 이 파일로는 적용할 수 없습니다. 저장하기 전까지는 반영되지 않습니다.)")) {
                    if ((_hostInput.Text ?? "").Trim().Length == 0)
                        _hostInput.Text = string.Join("; ", added.ToArray());
                    UpdateHostNote();
                    SetStatus("다운로드 호스트(" + list + ")를 허용하지 않아 적용할 수 없습니다 · 아래 [이 서버 허용하고 다시 시험]으로 허용하거나 다른 파일을 고르세요.");
                    GuideAfterTest(first, list);
                    if (_guideShown) BringIntoView(_body, _guidePanel);
                    _opStatus.Finish(opToken, StatusTone.Warning, "설정 시험 · 다른 서버 허용 필요");
                    UpdateButtons();
                    return false;
                }
                // Allowed hosts build up across passes for the final status note, which is reset
                // after use.
                _hostAllowedNow = (_hostAllowedNow.Length > 0 ? _hostAllowedNow + ", " : "") + list;
                string offerFamily = first.FamilyOfferHost ?? "";
                string offerFamilyText = first.FamilyOffer ?? "";
                // A numbered-server family is offered only when its host is among the new hosts
                // and the family is not allowed yet. Accepting allows the family and keeps that
                // single host out of the exact list.
                if (offerFamilyText.Length > 0 && added.Contains(offerFamily) && !_extraHostFamilies.Contains(offerFamilyText)
                    && Confirm("이 파일의 서버(" + offerFamily + ")는 번호가 붙은 서버입니다. 다음 버전의 파일은 번호가 다른 서버에 있을 수 있습니다."
                    + "\r\n\r\n이 서버 하나만 허용하는 대신, 번호만 바뀌는 같은 서버 묶음(" + offerFamilyText + ")을 아래 조건으로 허용할까요?"
                    + "\r\n\r\n" + first.FamilyOfferScope + "\r\n\r\n예: 서버 묶음으로 허용 (" + offerFamily + "는 정확한 허용 목록에 넣지 않음)"
                    + "\r\n아니요: 이 서버(" + offerFamily + ")만 허용")) {
                    _extraHostFamilies.Add(offerFamilyText);
                    added.Remove(offerFamily);
                }
                // The accepted hosts leave the pending list, and the loop runs the next pass with
                // them allowed.
                _extraHosts.AddRange(added);
                foreach (var h in added) _pendingHosts.Remove(h);
                UpdateHostList();
            }
            string allowedNote = _hostAllowedNow.Length > 0 ? ("서버 " + _hostAllowedNow + "은(는) 허용됐습니다 · ") : "";
            _hostAllowedNow = "";
            UpdateHostNote();
            // Status priority: ready, then unsafe pending hosts, then the first blocker, then the
            // count of failed tests.
            if (first.Ready)
                SetStatus("시험 통과 (" + first.TestsPassed + "/" + first.Tests.Count + ") · "
                          + (first.File.Length > 0 ? first.File + " · " : "")
                          + "버전 " + first.Version + " (" + VersionLabelOf(first) + ") · '적용'을 누르면 편집 화면의 Website 세부 설정에 넣습니다 (저장 전).");
            else if (_pendingHosts.Count > 0 && _hostUnsafeReason.Length > 0)
                SetStatus("이 파일의 서버(" + string.Join(", ", _pendingHosts.ToArray()) + ")는 허용을 권하지 않습니다: " + _hostUnsafeReason
                          + " · 다른 파일을 고르세요.");
            else if (first.Blockers.Count > 0)
                SetStatus(allowedNote + (allowedNote.Length > 0 ? "남은 문제: " : "적용할 수 없습니다: ") + first.Blockers[0] + " · 이유를 확인하세요.");
            else
                SetStatus(allowedNote + "시험 실패 (" + first.TestsPassed + "/" + first.Tests.Count + " 통과) · 실패한 시험을 확인하세요.");
            GuideAfterTest(first, null);
            UpdateVersionResult();
            // The detail area scrolls to the provider button when it is shown, otherwise to the
            // preview text and status. The body then scrolls to the choice panel and to the
            // version result, download-only row and guide when visible.
            if (_detailProviderKind.Length > 0 && _detailProviderButton.Visible)
                BringIntoView(_detailHost, _detailProviderButton);
            else {
                BringIntoView(_detailHost, _previewText);
                if (_detailStatus.Visible)
                    ShowWhole(_detailHost, _detailStatus);
            }
            BringIntoView(_body, _choicePanel);
            if (_versionResult.Visible)
                BringIntoView(_body, _versionResult);
            if (_extractRowShown && _downloadOnly.Visible)
                BringIntoView(_body, _downloadOnly);
            if (_guideShown) BringIntoView(_body, _guidePanel);
            _opStatus.Finish(opToken, first.Ready ? StatusTone.Success : StatusTone.Warning,
                first.Ready ? "설정 시험 통과 · 적용 가능"
                : first.Blockers.Count > 0 ? "설정 시험 완료 · 적용할 수 없음" : "설정 시험 완료 · 실패한 시험 있음");
            UpdateButtons();
            // Only a Ready result lets the caller treat the test as passed.
            return first.Ready;
        }
    }
}

/*
 * Runs one page analysis for the website helper dialog. It checks the entered address, clears
 * every piece of state built from the previous analysis, and calls the engine with progress
 * reporting and a cancellation token. The engine call is the request-based AnalyzeWith delegate
 * when set, otherwise _analyze. Two checks after the await decide whether the answer still fits
 * the screen and its input: a generation counter and an input key taken before the call. Stale,
 * cancelled or failed answers end the operation without storing analysis data. A usable result
 * picks a row, sets status text and the final tone, and in version-only mode may continue straight
 * into TestAsync.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    internal sealed partial class WebsiteHelperDialog {
        public async System.Threading.Tasks.Task<bool> AnalyzeAsync() {
            // Returns false and does nothing while another operation runs or when _analyze is
            // null, even if AnalyzeWith is the delegate that would be used.
            if (_busy || _analyze == null)
                return false;
            var url = (_url.Text ?? "").Trim();
            if (url.Length == 0) {
                SetStatus("공식 페이지 주소를 입력하세요.");
                _url.Focus();
                return false;
            }
            System.Uri only;
            // Only absolute URIs that IsWebAddress accepts go on; an address without a scheme,
            // such as "example.org/download", fails TryCreate with UriKind.Absolute.
            if (!System.Uri.TryCreate(url, UriKind.Absolute, out only) || !IsWebAddress(only)) {
                SetStatus("https:// (HTTPS가 없는 사이트는 http://)로 시작하는 공식 페이지 주소만 분석합니다.");
                return false;
            }

            //   주소가 바뀌면 이전 분석은 더는 그 입력의 답이 아니므로 지운다.
            _analysisData = null;
            _lastPreview = null;
            _lastPreviewKey = "";
            _pendingHosts.Clear();
            _pendingHostFile = "";
            _hostUnsafeReason = "";
            _renameTo = "";
            _installerChoice = "";
            ResetDuplicateDecisions();
            _channelChoice = "";
            _productConfirmed = false; _versionBasisConfirmed = false;
            _releaseTypeChoice = ""; _releaseTypeRowShown = false;
            if (_passwordRowShown || _extractRowShown || _aimpRowShown) { _passwordRowShown = false; _extractRowShown = false; _aimpRowShown = false; }
            LayoutChoicePanel(); _gitHubRow.Visible = false; _gitHubShown = false;
            _entryRow.Visible = false;
            _entryShown = false;
            _nameRow.Visible = false; _nameShown = false;
            _detailProviderKind = "";
            _detailProviderId = "";
            _detailProviderRow.Visible = false;   //   대상 페이지가 SourceForge / GitHub이면 단계 2에서 보인다
            // Minimum sizes are recomputed after the rows above are hidden, so the detail and body
            // panels can shrink back.
            UpdateDetailMinimum();
            UpdateBodyMinimum();
            _list.Items.Clear();
            var versionOnly = _purposeNow == "VersionOnly";
            _previewText.Text = versionOnly ? "페이지에서 버전 정보를 찾고 있습니다." : "";
            _resultOutdated = false;
            DropPhraseRule();
            _testedOnce = false;
            HideGuide();
            var mark = _opStatus.Begin("페이지 분석 중");
            var token = BeginOperation("페이지를 분석하는 중... (온라인 확인 · 파일은 받지 않음 · 저장 안 함)");
            ShowCenterBusy("페이지 분석 중…", versionOnly
                ? "페이지에서 버전 정보를 확인하고 있습니다."
                : "페이지에서 버전과 다운로드 정보를 확인하고 있습니다.");
            // Every operation bumps the shared _answerGeneration. The value kept here is compared
            // after the await, so an answer that arrives after a newer analysis or version-page
            // read has started is dropped.
            var myGeneration = ++_answerGeneration;
            WebsiteHelperAnalysis analysis = null;
            string analyzeError = null;
            bool cancelled = false;
            //   분석 도중 버전이 적힌 다른 페이지 주소를 바꿔도 새 입력으로 다시 분석하지 않도록 지금 것을 붙잡아 둔다.
            var analyzedVersionPageUrl = versionOnly ? (_versionPageUrl.Text ?? "").Trim() : "";
            // The key combines the page address with the version page address, the latter only in
            // version-only mode. It is rebuilt from the current boxes after the await, and any
            // ordinal difference discards the result.
            var analyzedKey = AnalysisKey(url, analyzedVersionPageUrl);
            try {
                // The request form also carries purpose, version page, extra hosts and host
                // families joined with ';', and RangeSent. The fallback _analyze receives only the
                // URL.
                if (AnalyzeWith != null) {
                    analysis = await AnalyzeWith(new WebsiteHelperAnalyzeRequest {
                        PageUrl = url,
                        Purpose = _purposeNow,
                        VersionPageUrl = (_versionPageUrl.Text ?? "").Trim(),
                        ExtraHosts = string.Join(";", _extraHosts.ToArray()),
                        ExtraHostFamilies = string.Join(";", _extraHostFamilies.ToArray()),
                        VersionRange = RangeSent
                    }, new Progress<EngineProgress>(OnEngineProgress), token);
                } else analysis = await _analyze(url, new Progress<EngineProgress>(OnEngineProgress), token);
            } catch (OperationCanceledException) { cancelled = true; }
            catch (Exception ex) { analyzeError = ex.Message; }
            //   닫힌 화면에 적용하거나, 옛 분석으로 앱 설정을 바꾸는 일을 막는다.
            if (IsDisposed || myGeneration != _answerGeneration)
                return false;
            // The input-key check is skipped on cancellation, so a cancelled run always reaches
            // the stopped branch below instead of the discarded-result message.
            if (!cancelled) {
                if (!string.Equals(analyzedKey,
                    AnalysisKey((_url.Text ?? "").Trim(),
                        _purposeNow == "VersionOnly" ? (_versionPageUrl.Text ?? "").Trim() : ""),
                    StringComparison.Ordinal)) {
                    EndOperation();
                    HideCenterBusy();
                    SetStatus("분석하는 동안 주소 · 버전이 적힌 다른 페이지 · 목록이 바뀌어 이 분석 결과는 쓰지 않습니다 · 다시 '분석'을 누르세요.");
                    _opStatus.Finish(mark, StatusTone.Warning, "분석 결과 버림 · 입력이 바뀜");
                    UpdateButtons(); return false;
                }
            }
            // True only for a finished version-only run that returned a page analysis, with
            // _preview set and a recommended index inside the version page candidates. For
            // example, Recommended 2 with 3 candidates passes, while -1 or 3 does not. It keeps
            // the overlay up and decides whether TestAsync follows.
            var bringForward = versionOnly && !cancelled && !token.IsCancellationRequested && analysis != null && _preview != null
                && AnalysisIsPage(analysis) && analysis.VersionPage != null
                && analysis.VersionPage.Recommended >= 0 && analysis.VersionPage.Recommended < analysis.VersionPage.Candidates.Count;
            _keepCenter = bringForward;   //   EndOperation이 곧이어 띄우지 않도록 잠갔다 푼다
            EndOperation(); _keepCenter = false;
            // The token is checked too, so a stop requested after the engine already returned
            // still counts as stopped and leaves _analysisData null.
            if (cancelled || token.IsCancellationRequested) {
                _summary.Text = "분석을 중지했습니다.";
                SetStatus("분석을 중지했습니다 (바뀐 설정 없음) · 다시 '분석'을 누르면 처음부터 읽습니다.");
                _opStatus.Finish(mark, StatusTone.Warning, "페이지 분석 중지됨");
                UpdateButtons(); return false;
            }
            // A null result without an exception gets a generic reason; the guide offers Retry and
            // OpenPage actions.
            if (analysis == null) {
                var reason = analyzeError ?? "엔진이 결과를 반환하지 않았습니다.";
                _summary.Text = "페이지를 분석하지 못했습니다.";
                SetStatus("페이지 분석 실패: " + reason);
                ShowGuide(
                    "페이지를 분석하지 못했습니다." + (analyzeError != null ? " (" + analyzeError + ")" : "") + "\r\n" +
                    "지금 할 수 있는 일: 다시 시도하거나, 브라우저에서 공식 페이지를 직접 확인하세요.",
                    new[] { "Retry", "OpenPage" });
                _opStatus.Finish(mark, StatusTone.Error, "페이지 분석 실패");
                UpdateButtons(); return false;
            }
            // Stored only after the cancel and failure checks, so _analysisData is null on every
            // earlier return.
            _analysisData = analysis;
            //   HTTP를 HTTPS로 넘겨 받았거나 리디렉션이 끝난 주소를 입력칸에 반영한다 (실제로 다르면).
            if (analysis.HttpsCheck.Length > 0 && analysis.PageUrl.Length > 0
                    && !string.Equals(analysis.PageUrl, url, StringComparison.Ordinal))
                _url.Text = analysis.PageUrl;
            //   분석한 주소를 따로 써 둔다.
            _analyzedUrl = (_url.Text ?? "").Trim();
            _summary.Text = SummaryLine(analysis);
            ShowNameCheck(analysis);
            if (analysis.IsProviderPage || analysis.ProviderKind.Length > 0)
                ShowProviderRow(analysis);
            ShowRangeOf(analysis);
            ShowEntryRow(analysis);
            // GitHub and SourceForge pages stop here. The list is filled with no selection, and
            // the method returns true without the row choice, guide, scrolling and UpdateButtons
            // that follow.
            if (analysis.IsProviderPage) {
                SetStatus(analysis.IsGitHub
                    ? "GitHub 출처를 권장합니다 · 바꿀지 확인하세요 (Website 방식으로 쓰려면 공식 사이트의 다운로드 페이지 주소를 넣으세요)."
                    : "SourceForge 출처를 권장합니다 · 바꿀지 확인하세요 (받을 때마다 다른 미러로 넘어가 Website 방식으로는 받을 수 없습니다).");
                Populate(null);
                _opStatus.Finish(mark, StatusTone.Warning, "페이지 분석 완료 · " + (analysis.IsGitHub ? "GitHub" : "SourceForge") + " 출처 권장");
                return true;
            }
            WebsiteHelperCandidate selected = null;
            //   지금 설정의 시작 주소와 같은 행이 목록에 보이면 그 행을 먼저 고른다.
            WebsiteHelperCandidate byStart = null;
            // A row matches the current start address only on exact, case-sensitive Href equality,
            // and only if Shows lets it appear in the list.
            if (analysis.StartHref.Length > 0) {
                foreach (var c in analysis.Candidates) {
                    if (string.Equals(c.Href, analysis.StartHref, StringComparison.Ordinal) && Shows(c)) { byStart = c; break; }
                }
            }
            // Otherwise the first candidate flagged Recommended wins. With neither, selected stays
            // null and Populate gets no selection.
            if (byStart != null)
                selected = byStart;
            else
                foreach (var c in analysis.Candidates) {
                    if (c.Recommended) { selected = c; break; }
                }
            Populate(selected);
            var versionOnlyDone = _purposeNow == "VersionOnly";
            // Status precedence runs as follows: unavailable page, file address, version-only,
            // start-rule row, recommended row, then the zero-file cases for buttons and
            // intermediate pages. Each later branch is reached only when all earlier ones fail.
            if (string.Equals(analysis.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase)) {
                SetStatus("페이지 분석 실패: " + (analysis.Issues.Count > 0 ? analysis.Issues[0] : "페이지를 읽지 못했습니다."));
            }
            else if (string.Equals(analysis.Kind, "File", StringComparison.OrdinalIgnoreCase)) {
                SetStatus("페이지가 아니라 파일 주소입니다 · 파일 주소 대신 공식 페이지 주소를 넣으세요.");
            }
            else if (versionOnlyDone)
                SetStatus(bringForward
                    ? "페이지를 분석했습니다 · 찾은 버전 문구로 이어서 버전 확인 시험을 합니다 (파일은 받지 않음 · 저장 안 함)."
                    : VersionOnlyAnalysisStatus(analysis));
            else if (byStart != null)
                SetStatus("지금 설정의 규칙이 고르는 행('" + (byStart.FileName.Length > 0 ? byStart.FileName : byStart.Text) + "')을 골라 두었습니다 · 파일과 버전 근거를 보고 '시험'을 누르세요.");
            else if (selected != null)
                SetStatus("받을 파일로 '" + selected.FileName + "'을(를) 골라 두었습니다 · 파일과 버전 근거를 보고 '시험'을 누르세요.");
            else if (analysis.FileCount == 0 && HasButtonChoices(analysis))
                SetStatus("받을 파일은 다운로드 버튼을 눌러야 정해집니다 · 목록에서 버튼(설치판 / 휴대용 · 아키텍처)을 고르고 '시험'을 누르세요 - 이 버튼 하나만 눌러 실제 파일 주소를 확인합니다.");
            else if (analysis.FileCount == 0 && HasPageChoices(analysis))
                SetStatus("받을 파일은 중간 다운로드 페이지에 있습니다 · 목록에서 원하는 링크(에디션 · 형식)를 고르고 '시험'을 누르세요.");
            else if (analysis.FileCount == 0)
                SetStatus("받을 파일을 찾지 못했습니다 · 위의 이유를 확인하세요.");
            else
                SetStatus("권장할 파일이 없습니다 · 목록의 판단을 보고 받을 파일을 고르세요.");
            GuideAfterAnalysis();
            //   버전 확인만 쓰는 프로그램은 받을 파일이 없으므로 버전 결과까지 이어 보여 준다.
            UpdateVersionResult();
            //   목록이 보이도록 스크롤하고 목록을 강조한다.
            if (!versionOnlyDone && _list.Items.Count > 0)
                BringIntoView(_body, _list);
            if (!versionOnlyDone && _list.Items.Count > 0) PulseList();
            // The tone follows the same order. It is Error for Unavailable, and Warning for a file
            // address or for a download purpose with no row chosen. Every other case is Success,
            // including version-only runs without a selection.
            if (string.Equals(analysis.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase)) {
                _opStatus.Finish(mark, StatusTone.Error, "페이지 분석 실패");
            } else if (string.Equals(analysis.Kind, "File", StringComparison.OrdinalIgnoreCase)) {
                _opStatus.Finish(mark, StatusTone.Warning, "페이지 분석 완료 · 페이지 주소 필요");
            } else if (!versionOnlyDone && selected == null) {
                _opStatus.Finish(mark, StatusTone.Warning, "분석 완료 · 파일 선택 필요");
            } else {
                _opStatus.Finish(mark, StatusTone.Success, "페이지 분석 완료");
            }
            UpdateButtons();
            // Version-only results with a version page or its error are shown as statements.
            // TestAsync runs only if ShowAnalysedStatements continued here, bringForward held, and
            // the dialog is still open and current.
            if (versionOnlyDone && AnalysisIsPage(analysis) && (analysis.VersionPage != null || analysis.VersionPageError.Length > 0)) {
                var continuedHere = ShowAnalysedStatements(analysis);
                if (bringForward && continuedHere && !IsDisposed && myGeneration == _answerGeneration) {
                    _previewText.Text = "찾은 버전과 확인 방법을 시험하고 있습니다.";
                    // The overlay stays up for TestAsync, and true is returned only after the test
                    // finishes.
                    await TestAsync();   //   이미 읽은 문장만 쓴다 (다시 읽지 않음 · 파일은 받지 않음)
                    return true;
                }
            }
            //   이어서 시험하지 않으면 화면을 가리던 판독창을 걷는다.
            HideCenterBusy();
            return true;
        }
    }
}

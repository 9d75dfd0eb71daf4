/*
 * Reads a separate version page and lists the version statements found for the program, so the
 * user can pick one before testing. It checks the address, then calls the channel-aware analyzer
 * when the earlier analysis recorded a channel and that delegate exists, otherwise
 * VersionPageAnalyzer. It uses the same busy and generation pattern as page analysis, so a late
 * answer is ignored. The result replaces _versionPage, _versionPageChannel and the choice list,
 * and a null result reports failure or cancellation.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    internal sealed partial class WebsiteHelperDialog {
        public async System.Threading.Tasks.Task<bool> FindVersionStatementsAsync(string pageUrl = null) {
            if (_busy)
                return false;
            //   주소를 넘겨 받았는데 화면 주소 칸이 비어 있으면 칸을 읽어 온 주소로 고쳐 쓰지 않는다
            var fromAnalysis = pageUrl != null && (_versionPageUrl.Text ?? "").Trim().Length == 0;
            // A passed pageUrl is used even when the box holds a different address; only a null
            // argument falls back to the box text.
            pageUrl = pageUrl == null ? (_versionPageUrl.Text ?? "").Trim() : pageUrl.Trim();
            System.Uri only;
            if (pageUrl.Length == 0 || !System.Uri.TryCreate(pageUrl, UriKind.Absolute, out only) || !IsWebAddress(only)) {
                SetStatus("버전이 적힌 다른 페이지 주소는 https:// (HTTPS가 없는 사이트는 http://)로 시작하는 공식 페이지 주소여야 합니다.");
                return false;
            }
            if (VersionPageAnalyzer == null) {
                SetStatus("이 화면에서는 버전이 적힌 페이지를 읽을 수 없습니다.");
                return false;
            }
            var mark = _opStatus.Begin("버전 문구 찾는 중");
            var token = BeginOperation("버전 확인 페이지에서 " + (_programName.Length > 0 ? _programName : "프로그램") + "의 버전 문구를 찾는 중... (페이지를 읽기만 함)");
            ShowCenterBusy("버전 문구 찾는 중…", "버전이 적힌 페이지를 읽고 " + (_programName.Length > 0 ? _programName : "프로그램") + "의 버전 문구를 찾고 있습니다 (페이지를 읽기만 함).");
            // Bumping the shared counter also invalidates any page analysis still awaiting its
            // engine call.
            var myGeneration = ++_answerGeneration;
            WebsiteHelperVersionPage page = null;
            string readError = null;
            //   분석 때 읽은 문장의 채널 키 (없으면 일반 읽기)
            var channel = StatementsChannel();
            try {
                page = (channel.Length > 0 && VersionPageChannelAnalyzer != null)
                    ? await VersionPageChannelAnalyzer(pageUrl, string.Join(";", _extraHosts.ToArray()), channel,
                        new Progress<EngineProgress>(OnEngineProgress), token)
                    : await VersionPageAnalyzer(
                        pageUrl, string.Join(";", _extraHosts.ToArray()),
                        new Progress<EngineProgress>(OnEngineProgress), token);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { readError = ex.Message; }
            if (IsDisposed || myGeneration != _answerGeneration)
                return false;
            EndOperation();
            // After cancellation, any result or exception message is thrown away, so the outcome
            // is reported as a stop rather than an error.
            if (token.IsCancellationRequested) { page = null; readError = null; }
            //   읽어 온 주소가 다르면 칸에 그 주소를 반영한다.
            if (!fromAnalysis && page != null && page.VersionPageUrl.Length > 0
                    && !string.Equals(page.VersionPageUrl, pageUrl, StringComparison.Ordinal))
                _versionPageUrl.Text = page.VersionPageUrl;
            // The old choices and page are replaced before the null check, so a failed or stopped
            // read leaves no earlier statements selectable.
            _versionPageChoice.Items.Clear();
            _versionPage = page;
            _versionPageChannel = channel;
            if (page == null) {
                ShowVersionPageChoice(false);
                LayoutChoicePanel();
                SetStatus(readError != null
                    ? "버전 확인 페이지를 읽지 못했습니다: " + readError
                    : "버전 확인 페이지 읽기를 중지했습니다.");
                _opStatus.Finish(mark, readError != null ? StatusTone.Error : StatusTone.Warning,
                    readError != null ? "버전 문구 찾기 실패" : "버전 문구 찾기 중지됨");
                OnChoiceChanged();
                return false;
            }
            foreach (var statement in page.Candidates) _versionPageChoice.Items.Add(statement);
            ShowVersionPageChoice(page.Candidates.Count > 0);
            if (page.Candidates.Count > 0)
                _versionPageChoice.SelectedIndex = (page.Recommended >= 0 && page.Recommended < page.Candidates.Count) ? page.Recommended : 0;
            //   버전 확인 페이지 칸을 펼쳐 둔다.
            if (!_versionPageOpen)
                _versionPageOpen = true;
            LayoutChoicePanel();
            OnChoiceChanged();
            // Issues come before notes in the status text, joined with single spaces.
            var notes = new System.Collections.Generic.List<string>(page.Issues);
            notes.AddRange(page.Notes);
            SetStatus(page.Candidates.Count == 0
                ? "이 페이지에서 " + (_programName.Length > 0 ? _programName : "프로그램") + "의 버전 문구를 찾지 못했습니다."
                  + (notes.Count > 0 ? " " + string.Join(" ", notes.ToArray()) : "")
                : "버전 문구 " + page.Candidates.Count + "개를 찾았습니다 · 쓸 문구를 확인하고 '시험'을 누르세요."
                  + (notes.Count > 0 ? " " + string.Join(" ", notes.ToArray()) : ""));
            //   쓸 수 있는 버전 문구가 없으면 그 원인을 안내한다.
            if (!AnyUsableStatement(page)) {
                // The guide explains why nothing usable was found. The tone separates finding no
                // statements at all from finding statements that could not become a rule.
                ShowNoVersionGuide(page);
                _opStatus.Finish(mark, StatusTone.Warning,
                    page.Candidates.Count == 0 ? "버전 문구 찾기 완료 · 찾지 못함" : "버전 문구 찾기 완료 · 규칙을 만들지 못함");
            } else if (page.Recommended < 0) {
                _opStatus.Finish(mark, StatusTone.Warning, "버전 문구 찾기 완료 · 문구 선택 필요");
            } else {
                _opStatus.Finish(mark, StatusTone.Success, "버전 문구 찾기 완료");
            }
            // Returns true whenever any statement was found, even if none is usable or
            // recommended.
            return page.Candidates.Count > 0;
        }
    }
}

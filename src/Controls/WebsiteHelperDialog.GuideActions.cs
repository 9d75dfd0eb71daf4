/*
 * Routes the site helper's guide choices to actions that adjust the version rule and rerun an
 * unsaved test. RunGuideActionAsync records which choices were tried for the current guide choice,
 * then maps each action string to a focus change, a state reset or async work. UseSavedPhraseAsync
 * rebuilds a phrase rule from the remembered setting's phrase and hands over to PastePhraseAsync
 * when that fails. ApplyFileNameWayAsync switches reading to the file name, and PastePhraseAsync
 * opens the paste dialog and applies its rule. Each of the four methods returns early while _busy
 * is set, and successful paths end in TestAsync.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// 사이트 도우미 대화창 (사이트별 설정 만들기 · 도우미).
    /// 길잡이 선택지, 버전 문구 붙여넣기 · 기억된 문구 · 파일 이름 방식으로 버전 규칙을 맞추고
    /// 저장하지 않는 시험을 다시 돌립니다.
    /// </summary>
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// The emphasis and tried-list updates happen before dispatch, so an action string with no
        /// matching case still updates them but does nothing else.
        /// </summary>
        private async System.Threading.Tasks.Task RunGuideActionAsync(string action)
        {
            if (_busy || action == null) return;
            // 선택지를 고르면 그 선택지가 찜 → 큰 선택지 강조가 갱신됨
            if (_guideKind == GuideNoVersion)
            {
                // In the no-version guide the clicked action becomes the chosen alternative even
                // when the action itself then only moves focus.
                _alternativeChosen = action;
                UpdateEmphasis();
            }
            // 길잡이를 오가는 선택지는 시도한 목록에 싣지 않습니다
            if (_guideKind == "Causes" && action != "Others" && action != "Main" && action != "Details" && action != "Revert")
            {
                // The tried list belongs to one guide choice: when GuideChoiceFor() returns a
                // value other than the recorded one, the list is emptied and rebound, so tries
                // from an earlier cause do not carry over.
                if (!string.Equals(GuideChoiceFor(), _guideTriedFor, StringComparison.Ordinal))
                {
                    _guideTried.Clear();
                    _guideTriedFor = GuideChoiceFor();
                }
                if (!_guideTried.Contains(action)) _guideTried.Add(action);
            }
            switch (action)
            {
                case "VersionPage":       ToggleVersionPage(true, true); break;
                case "Method":            _versionChoice.Focus(); _versionChoice.DroppedDown = true; break;
                case "Link":              ToggleManualLink(true, true); break;
                case "Retry":             await AnalyzeAsync(); break;
                case "RetryTest":         await TestAsync(); break;
                case "OpenPage":          OpenPageInBrowser(); break;
                case "Host":              await TestAsync(); break;
                // Clears the installer, duplicate decisions, channel and both confirmations so the
                // next test starts from defaults for the newly picked file; no test runs until the
                // user picks one.
                case "OtherFile":         _installerChoice = ""; ResetDuplicateDecisions(); _channelChoice = ""; _productConfirmed = false;
                                          _versionBasisConfirmed = false;
                                          if (_list.CanFocus) _list.Focus(); SetStatus("목록에서 다른 파일을 고르세요."); break;
                case "ConfirmProduct":    _productConfirmed = true; await TestAsync(); break;
                // Does nothing when the guide offered no channel (empty string).
                case "UseChannel":        if (_guideChannel.Length > 0) { _channelChoice = _guideChannel; await TestAsync(); } break;
                case "GitHub":  SwitchToGitHub(); break;
                case "SourceForge":  SwitchToSourceForge(); break;
                case "FileNameWay":       await ApplyFileNameWayAsync(); break;
                case "PickStatement":     if (_versionPageChoiceShown && _versionPageChoice.CanFocus) { _versionPageChoice.Focus(); _versionPageChoice.DroppedDown = true; } break; // 텍스트를 고를 수 있는 선택 상자를 펼쳐 보여 줌
                case "Others":            ShowGuideWays(true); break;
                case "Main":              ShowGuideWays(false); break;  // 처음 길잡이로 돌아가기
                case "Details":           BringIntoView(_detailHost, _previewText); if (_previewText.CanFocus) _previewText.Focus();
                                          SetStatus("'선택한 파일 · 시험 결과'에 자세한 결과가 있습니다."); break;
                case "Revert":        RevertGuideSnapshot(); break;
                case "DownloadOnly":  await ChooseDownloadOnlyAsync(); break;
                case "Extract":
                    _installerChoice = "Extract";
                    await TestAsync();
                    break;
                case "FileNameField": ApplyForFileName(); break;
                case "SavedPhrase":   await UseSavedPhraseAsync(); break;
                case "PasswordChoice": if (_passwordChoice.CanFocus) { BringIntoView(_body, _passwordChoice); _passwordChoice.Focus(); _passwordChoice.DroppedDown = true; } break;
                case "BasisConfirm":
                    // The flag is set only after the user agrees; declining breaks out without
                    // testing.
                    if (!Confirm("버전을 읽는 근거를 바꿀까요?\r\n\r\n지금 설정과 다른 문구에서 버전을 읽게 됩니다. " +
                                 "업데이트 판정이 달라질 수 있습니다(예: 핫픽스 대신 기본 릴리스 번호). " +
                                 "편집 화면에서 저장하기 전까지는 반영되지 않습니다.")) break;
                    _versionBasisConfirmed = true;
                    await TestAsync();
                    break;
                case "Paste": await PastePhraseAsync(); break;
            }
        }

        // 기억된 설정의 버전 문구로 규칙을 다시 만들고 시험합니다 — 안 되면 붙여넣기 창으로 넘김
        private async System.Threading.Tasks.Task<bool> UseSavedPhraseAsync()
        {
            // Returns false with no status message when analysis data, the analyzer delegate or a
            // previous preview is missing.
            if (_busy || _analysisData == null || PhraseRuleAnalyzer == null || _lastPreview == null) return false;

            // The phrase comes only from the "SavedVersionDiffers" cause of the last preview; a
            // missing cause or empty phrase ends here.
            WebsiteHelperCause cause = _lastPreview.Cause("SavedVersionDiffers");
            if (cause == null || cause.Text("Phrase").Length == 0) return false;

            string phrase = cause.Text("Phrase");
            string savedPage = cause.Text("PageUrl");
            string pageUrl = _analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl;
            bool samePage = string.Equals(savedPage, pageUrl, StringComparison.OrdinalIgnoreCase)
                         || string.Equals(savedPage, _analysisData.PageUrl, StringComparison.OrdinalIgnoreCase);

            WebsiteHelperPhraseRequest request = new WebsiteHelperPhraseRequest();
            request.PageUrl = samePage ? pageUrl : savedPage;
            // For the same page the already-read text is reused; otherwise only the saved address
            // is sent, with no text.
            request.PlainText = samePage ? _analysisData.PlainText : "";
            request.Phrase = phrase;
            request.ExtraHosts = string.Join(";", _extraHosts.ToArray());

            int step = _opStatus.Begin("버전 문구로 규칙 만드는 중");
            System.Threading.CancellationToken token = BeginOperation("지금 설정과 같은 버전 문구로 규칙을 만드는 중... (페이지를 읽기만 함 · 저장 안 함)");
            // Bumping the generation marks this request as the newest; a later operation bumps it
            // again, so this answer is recognised as stale after the await and dropped.
            int answerGeneration = ++_answerGeneration;
            WebsiteHelperPhraseResult res = null;
            string error = null;
            try { res = await PhraseRuleAnalyzer(request, new Progress<EngineProgress>(OnEngineProgress), token); }
            catch (OperationCanceledException) { error = "중지함"; }
            catch (Exception ex) { error = ex.Message; }
            // 답을 기다리는 동안 창을 닫거나 다른 일이 시작됐으면 이 답은 버림
            if (IsDisposed || answerGeneration != _answerGeneration) return false;
            // EndOperation runs only after the stale check, so an outdated answer cannot end a
            // newer operation's busy state.
            EndOperation();
            if (res == null || !res.Ok)
            {
                _opStatus.Finish(step, StatusTone.Warning, "규칙을 바로 만들지 못함 · 문구 확인 필요");
                // The reason shown is the exception message first, else the analyzer's first
                // problem, else none.
                SetStatus("그 문구로 규칙을 바로 만들지 못했습니다" + (error != null ? " (" + error + ")" : res != null && res.Problems.Count > 0 ? " (" + res.Problems[0] + ")" : "") + " · 버전 문구 붙여넣기 창에서 확인하세요.");
                // The paste dialog opens prefilled with the phrase, and with the saved page
                // address only when it differs from the analysed page.
                return await PastePhraseAsync(phrase, samePage ? "" : savedPage);   // 사람에게 넘김
            }
            _opStatus.Finish(step, StatusTone.Success, "규칙 만들기 완료");
            // An empty other-page argument means the rule reads the analysed page itself.
            ApplyPhraseRule(res, samePage ? "" : savedPage);
            return await TestAsync();
        }

        // 사람의 지시대로 파일 이름에서 버전을 읽도록 맞춤
        private async System.Threading.Tasks.Task ApplyFileNameWayAsync()
        {
            if (_busy) return;
            // Taken before any field changes so "Revert" can restore the previous settings.
            SaveGuideSnapshot();   // 되돌리기용
            if (!_guideTried.Contains("FileNameWay")) _guideTried.Add("FileNameWay");
            if ((_versionPageUrl.Text ?? "").Trim().Length > 0) _versionPageUrl.Text = "";    // 버전 글 주소 칸은 비움
            if (_phraseRule != null) DropPhraseRule();            // 문구 설정은 없앰
            // Selects the second entry of the version method list only when it has at least two
            // entries and it is not already selected.
            if (_versionChoice.Items.Count > 1 && _versionChoice.SelectedIndex != 1) _versionChoice.SelectedIndex = 1;
            SetStatus("파일 이름에서 버전을 읽도록 바꿔 다시 시험합니다 (저장 · 적용은 하지 않음).");
            await TestAsync();
        }

        // 버전 문구 붙여넣기 창을 열고, 확인하면 규칙을 적용해 다시 시험합니다
        private async System.Threading.Tasks.Task<bool> PastePhraseAsync(string prefill = null, string otherPage = null)
        {
            if (_busy || _analysisData == null || PhraseRuleAnalyzer == null) return false;
            // When the analysed address was not kept, the user is told to reanalyse and no dialog
            // opens.
            if (!AnalysisAddressKept)
            {
                SetStatus(NextReanalyze);
                UpdateButtons();
                return false;
            }

            string pageUrl = _analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl;
            // The version page counts as shown here only when it was rendered, exists and did not
            // come from "B"; its text is used if non-empty, else the main page text.
            bool versionPageHere = _analysisData.VersionPageRendered && _analysisData.VersionPage != null
                                && !string.Equals(_analysisData.VersionPageFrom, "B", StringComparison.OrdinalIgnoreCase);
            string plainText = versionPageHere && _analysisData.VersionPage.PlainText.Length > 0 ? _analysisData.VersionPage.PlainText : _analysisData.PlainText;

            using (VersionPhraseDialog dlg = new VersionPhraseDialog(pageUrl, plainText, string.Join(";", _extraHosts.ToArray()),
                       _versionPageOpen ? (_versionPageUrl.Text ?? "").Trim() : "", PhraseRuleAnalyzer))
            {
                // Other-page text prefers this dialog's own rendered version page; otherwise a
                // rendered analysis version page that came from "B" is used.
                if (_versionPage != null && _versionPage.Rendered && _versionPage.PlainText.Length > 0)
                {
                    dlg.OtherPagePlainText = _versionPage.PlainText;
                    dlg.OtherPageTextUrl = _versionPage.VersionPageUrl;
                }
                else if (_analysisData.VersionPageRendered && _analysisData.VersionPage != null
                         && string.Equals(_analysisData.VersionPageFrom, "B", StringComparison.OrdinalIgnoreCase))
                {
                    dlg.OtherPagePlainText = _analysisData.VersionPage.PlainText;
                    dlg.OtherPageTextUrl = _analysisData.VersionPageUrlUsed;
                }
                // Rendering is requested if either source page was rendered.
                dlg.RenderPages = _analysisData.VersionPageRendered || (_versionPage != null && _versionPage.Rendered);
                if (prefill != null) dlg.PhraseText = prefill;
                if (!string.IsNullOrEmpty(otherPage)) dlg.OtherUrlText = otherPage;

                // When PhraseDialogOverride is set it replaces the modal ShowDialog call and
                // supplies the result.
                DialogResult result = PhraseDialogOverride != null ? PhraseDialogOverride(dlg) : dlg.ShowDialog(this);
                // Cancelling, or a missing or failed result, returns false and leaves the settings
                // untouched.
                if (result != DialogResult.OK || dlg.Result == null || !dlg.Result.Ok)
                {
                    SetStatus("버전 문구 붙여넣기를 닫았습니다 (바뀐 설정 없음).");
                    return false;
                }
                ApplyPhraseRule(dlg.Result, dlg.OtherPageUrl);
            }
            // Testing runs after the paste dialog has been disposed, using the rule applied above.
            return await TestAsync();
        }
    }
}

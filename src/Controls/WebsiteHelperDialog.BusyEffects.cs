/*
 * Runs the helper dialog's post-test guidance, pasted-phrase version rules, version-page statement
 * lists, busy-operation lifecycle and animated emphasis. After a test, GuideAfterTest picks at
 * most one guide message. The version helpers fill or clear the version choice boxes and then call
 * OnChoiceChanged. Each long task should start with BeginOperation, which creates the
 * CancellationTokenSource that StopOperation cancels, and finish with EndOperation. Breathing
 * buttons, the list-border pulse and the centered busy panel share one effects timer through
 * _breathing, _pulseStart and _centerBusy; RefreshFx starts or stops that timer, and
 * UpdateEmphasis recomputes the wanted buttons and next-step hint from the current state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // 웹사이트 시험 도우미. 주소를 넣으면 그 프로그램의 파일 주소와 최신 버전을 찾아 목록으로 보여 줍니다.
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// Picks the first matching case in a fixed order: no preview; a failed preview that has
        /// causes; declined hosts; a ready preview; a provider named in the blockers; an unchosen
        /// installer extraction; an intermediate page with no file; a missing or conflicting
        /// version. If none match, the guide is hidden. Because declined hosts are checked before
        /// Ready, even a ready preview shows the host guide when declinedHosts is non-empty.
        /// </summary>
        private void GuideAfterTest(WebsiteHelperPreview preview, string declinedHosts)
        {
            if (preview == null)
            {
                HideGuide();
                return;
            }
            // Read before the branches because two later cases use it; a null value means no other
            // source is offered, and the code checks for that before using it.
            string provider = ProviderAction();
            if (!preview.Ready && preview.Causes.Count > 0)
            {
                // When the preview reports causes, GuideByCauses decides the guide alone, and none
                // of the later checks run.
                GuideByCauses(preview);
                return;
            }
            if (!string.IsNullOrEmpty(declinedHosts))
            {
                ShowGuide("실제 파일은 다른 서버(" + declinedHosts + ")에서 제공합니다. 허용하지 않아 적용할 수 없습니다.\r\n지금 할 수 있는 일: 서버 이름을 확인하고 허용 여부를 다시 묻거나, 다른 파일을 고르세요.", new string[] { "Host", "OtherFile" });
                return;
            }
            if (preview.Ready)
            {
                // A passing preview shows a guide only when recommended settings were changed, so
                // the user can see and revert them; an unchanged pass just hides the guide.
                string changed = GuideChangedSettings();
                if (changed.Length > 0)
                {
                    ShowGuideOf(GuidePassed, "추천 방법으로 시험을 통과했습니다. 바꾼 설정: " + changed + ".\r\n원래 설정으로 돌아가려면 '이전 설정으로 되돌리기'를 누르세요 (되돌린 뒤 적용하려면 다시 시험해야 합니다).", new string[] { "Details", "Revert" });
                    return;
                }
                HideGuide();
                return;
            }
            // Joining the blockers lets one substring test search all of them, e.g. ["size
            // unknown", "served by X"] becomes "size unknown served by X", and a provider "x"
            // matches case-insensitively.
            string blockers = string.Join(" ", preview.Blockers.ToArray());
            if (provider != null && blockers.IndexOf(provider, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string message = "이 파일은 " + provider + " 출처로 받아야 합니다 (Website 방식으로는 받을 때마다 확인할 수 없음).\r\n지금 할 수 있는 일: '" + provider + "로 등록하기'로 출처를 바꾸거나, 다른 파일을 고르세요.";
                ShowGuide(message, new string[] { provider, "OtherFile" });
                return;
            }
            // Offered only while the user has not yet chosen extraction; AllowPurposeSwitch
            // selects the wording that also mentions registering in the installer list, and no
            // guide buttons are given.
            if (preview.ExtractOffered && !preview.ExtractChosen)
            {
                ShowGuide(AllowPurposeSwitch
                    ? "선택한 파일은 설치 프로그램입니다.\r\n지금 할 수 있는 일: 아래에서 설치판 다운로드 목록에 등록하거나, [" + _extractLabel + "]으로 풀어서 쓸 수 있는지 확인하거나(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다), 다른 파일을 고르세요."
                    : "선택한 파일은 설치 프로그램입니다.\r\n지금 할 수 있는 일: 아래 [" + _extractLabel + "]으로 풀어서 쓸 수 있는지 확인하거나(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다), 다른 파일을 고르세요. 설치 파일만 받으려면 '프로그램 추가'에서 등록할 목록을 '설치판 다운로드'로 골라 새로 등록하세요.",
                    new string[0]);
                return;
            }
            // The intermediate-page guide needs both this marker and either the not-found wording
            // or an empty file; otherwise control falls through to the version check.
            if (blockers.IndexOf("중간", StringComparison.Ordinal) >= 0)
            {
                if (blockers.IndexOf("찾지 못", StringComparison.Ordinal) >= 0 || preview.File.Length == 0)
                {
                    ShowGuide("다운로드 안내 화면까지 이동했지만, 실제 파일을 찾지 못했습니다.\r\n지금 할 수 있는 일: 사이트의 다운로드 버튼에서 복사한 링크를 붙여 넣으세요." + (provider != null ? " 확인된 다른 출처로 등록할 수도 있습니다." : ""),
                        provider != null ? new string[] { "Link", provider } : new string[] { "Link" });
                    return;
                }
            }
            // An empty version or any conflict hands the rest of the guidance to GuideForVersion.
            if (preview.Version.Length == 0 || preview.Conflicts.Count > 0)
            {
                GuideForVersion(preview);
                return;
            }
            HideGuide();
        }

        internal Task<bool> PastePhraseAsync()
        {
            // Convenience overload that forwards null for both arguments to the two-argument
            // version.
            return PastePhraseAsync(null, null);
        }

        /// <summary>
        /// Stores the pasted rule and shows it in one of two ways. With no other page address and a
        /// purpose other than VersionOnly, it becomes an extra item after the built-in version
        /// choices. Otherwise it becomes a one-statement version page bound to the page address.
        /// OnChoiceChanged runs last, so it sees the finished state.
        /// </summary>
        private void ApplyPhraseRule(WebsiteHelperPhraseResult rule, string otherPageUrl)
        {
            _phraseRule = rule;
            // Null becomes empty and the value is trimmed, so a blank address counts as no other
            // page.
            _phrasePageUrl = (otherPageUrl ?? "").Trim();
            bool usePhraseChoice = _phrasePageUrl.Length == 0 && _purposeNow != "VersionOnly";
            if (usePhraseChoice)
            {
                // _versionChoice holds the built-in values plus at most one phrase item; with 3
                // built-in values, the phrase item is added only when the count is exactly 3, so
                // pasting twice reuses it at index 3.
                if (_versionChoice.Items.Count == VersionChoiceValues.Length)
                {
                    _versionChoice.Items.Add(PhraseChoiceLabel);
                }
                _versionChoice.SelectedIndex = VersionChoiceValues.Length;
            }
            else
            {
                // Falls back from the pasted address to the analysed effective page address, then
                // to the analysed page address.
                string pageUrl = _phrasePageUrl.Length > 0
                    ? _phrasePageUrl
                    : _analysisData.EffectivePageUrl.Length > 0 ? _analysisData.EffectivePageUrl : _analysisData.PageUrl;
                // Written only when the trimmed text differs, so an equal address with extra
                // spaces is left as the user typed it.
                if (!string.Equals((_versionPageUrl.Text ?? "").Trim(), pageUrl, StringComparison.Ordinal))
                {
                    _versionPageUrl.Text = pageUrl;
                }
                ToggleVersionPage(true, false);
                // The statement is marked Ready and carries the rule, so AnyUsableStatement
                // accepts this page.
                WebsiteHelperVersionStatement statement = new WebsiteHelperVersionStatement
                {
                    Version = rule.Version,
                    Source = "Phrase",
                    Text = rule.Context,
                    Rule = rule.Rule,
                    Ready = true
                };
                // Recommended 0 points at the single statement added just below, which is also
                // selected at index 0.
                _versionPage = new WebsiteHelperVersionPage
                {
                    VersionPageUrl = pageUrl,
                    EffectiveUrl = rule.EffectiveUrl,
                    Recommended = 0
                };
                _versionPageChannel = null;
                _versionPage.Candidates.Add(statement);
                _versionPageChoice.Items.Clear();
                _versionPageChoice.Items.Add(statement);
                ShowVersionPageChoice(true);
                _versionPageChoice.SelectedIndex = 0;
                LayoutChoicePanel();
            }
            SetStatus("붙여 넣은 문구로 규칙을 만들었습니다 (" + rule.RuleLabel + " · 버전 " + rule.Version + ") · 이어서 시험합니다.");
            OnChoiceChanged();
        }

        /// <summary>
        /// Undoes ApplyPhraseRule's choice-list change: clears the stored rule and page, then
        /// removes the phrase item if present.
        /// </summary>
        private void DropPhraseRule()
        {
            _phraseRule = null;
            _phrasePageUrl = "";
            if (_versionChoice.Items.Count > VersionChoiceValues.Length)
            {
                // Selection moves to the first built-in choice before the item is removed, so it
                // ends on a known choice and not on whatever the combo box picks when its selected
                // item disappears.
                if (_versionChoice.SelectedIndex >= VersionChoiceValues.Length)
                {
                    _versionChoice.SelectedIndex = 0;
                }
                _versionChoice.Items.RemoveAt(VersionChoiceValues.Length);
            }
        }

        /// <summary>
        /// The pasted rule wins only when the phrase item is selected and a rule exists; in every
        /// other case the trimmed custom-regex text is returned, or empty when the box is null.
        /// </summary>
        private string CustomRuleValue
        {
            get
            {
                if (_versionChoice.SelectedIndex < VersionChoiceValues.Length || _phraseRule == null)
                {
                    return (_customRegex.Text ?? "").Trim();
                }
                return _phraseRule.Rule;
            }
        }

        internal int SelectedCandidateIndex
        {
            get
            {
                // Returns the candidate's own Index, not its row position; -1 means nothing is
                // selected.
                WebsiteHelperCandidate candidate = SelectedCandidate();
                return candidate != null ? candidate.Index : -1;
            }
        }

        /// <summary>
        /// Matches on the candidate Index stored in each row's Tag, skipping rows with other tags;
        /// selects, focuses and scrolls to the first match, and returns false when no row has that
        /// index.
        /// </summary>
        internal bool SelectCandidate(int index)
        {
            foreach (ListViewItem item in _list.Items)
            {
                WebsiteHelperCandidate candidate = item.Tag as WebsiteHelperCandidate;
                if (candidate != null && candidate.Index == index)
                {
                    item.Selected = true;
                    item.Focused = true;
                    item.EnsureVisible();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flattens every list row, all subitems included, into one string with cells separated by
        /// " | ".
        /// </summary>
        internal List<string> VisibleRowTexts()
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem item in _list.Items)
            {
                List<string> cells = new List<string>();
                foreach (ListViewItem.ListViewSubItem sub in item.SubItems)
                {
                    cells.Add(sub.Text);
                }
                rows.Add(string.Join(" | ", cells.ToArray()));
            }
            return rows;
        }

        /// <summary>
        /// The default hint is used until a version page is loaded and its choice box is shown;
        /// after that, the wording depends on whether a separate page address is typed.
        /// </summary>
        private string VersionPageHintNow()
        {
            if (_versionPage == null || !_versionPageChoiceShown)
            {
                return VersionPageHint;
            }
            if ((_versionPageUrl.Text ?? "").Trim().Length != 0)
            {
                return "아래는 이 주소의 버전 문구입니다 · 주소를 비우면 이 페이지(공식 페이지)에서 찾습니다.";
            }
            return "아래는 이 페이지(공식 페이지)의 버전 문구입니다 · 다른 페이지에서 읽으려면 그 주소를 넣으세요.";
        }

        /// <summary>
        /// Joins the address, version page, purpose and program name with newlines, and nulls
        /// become empty, so a change in any part gives a different key.
        /// </summary>
        private string AnalysisKey(string url, string versionPageUrl)
        {
            return (url ?? "") + "\n" + (versionPageUrl ?? "") + "\n" + _purposeNow + "\n" + _programName;
        }

        /// <summary>
        /// A null analysis, a provider page, or a Kind of Unavailable or File (ignoring case) is
        /// not treated as an ordinary page.
        /// </summary>
        private static bool AnalysisIsPage(WebsiteHelperAnalysis analysis)
        {
            return analysis != null
                && !analysis.IsProviderPage
                && !string.Equals(analysis.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(analysis.Kind, "File", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the status after a VersionOnly analysis. Page issues come before notes and are
        /// appended to each message. The message then depends on whether a version page exists,
        /// whether it has candidates, and whether any candidate has a usable rule.
        /// </summary>
        private string VersionOnlyAnalysisStatus(WebsiteHelperAnalysis analysis)
        {
            WebsiteHelperVersionPage page = analysis.VersionPage;
            if (page == null)
            {
                return "페이지를 분석했습니다 · 버전 확인 전용은 파일을 고르지 않습니다 - '시험'을 누르면 이 페이지에서 버전 문구를 찾아 확인합니다.";
            }
            List<string> notes = new List<string>(page.Issues);
            notes.AddRange(page.Notes);
            string extra = notes.Count > 0 ? " " + string.Join(" ", notes.ToArray()) : "";
            if (page.Candidates.Count == 0)
            {
                return "이 페이지에서 " + (_programName.Length > 0 ? _programName : "프로그램") + "의 버전 문구를 찾지 못했습니다." + extra;
            }
            if (!AnyUsableStatement(page))
            {
                return "버전 문구 " + page.Candidates.Count + "개를 찾았지만 다음 확인에서 다시 찾을 규칙을 만들지 못했습니다 · 보이는 버전 문구를 붙여넣거나 버전이 적힌 다른 페이지를 지정하세요." + extra;
            }
            return "버전 문구 " + page.Candidates.Count + "개를 찾았습니다 · 자동으로 고르지 않습니다 - 쓸 문구를 고른 뒤 '시험'을 누르세요." + extra;
        }

        /// <summary>
        /// Loads the analysed version statements into the choice box and returns true only when the
        /// analysis's recommended statement was selected. A failed read of the separate page
        /// (source "B") clears the list but keeps the typed address. A null page returns false and
        /// leaves the current choices untouched.
        /// </summary>
        private bool ShowAnalysedStatements(WebsiteHelperAnalysis analysis)
        {
            WebsiteHelperVersionPage page = analysis.VersionPage;
            if (string.Equals(analysis.VersionPageFrom, "B", StringComparison.OrdinalIgnoreCase) && analysis.VersionPageError.Length > 0)
            {
                _versionPage = null;
                _versionPageChoice.Items.Clear();
                ShowVersionPageChoice(false);
                if (!_versionPageOpen)
                {
                    // The section is opened so the user can see and correct the address that
                    // failed.
                    ToggleVersionPage(true, false);
                }
                LayoutChoicePanel();
                OnChoiceChanged();
                SetStatus("버전이 적힌 다른 페이지(" + (_versionPageUrl.Text ?? "").Trim() + ")를 읽지 못했습니다: " + analysis.VersionPageError + " · 주소는 그대로 둡니다 - 고치거나, 비우면 이 페이지에서 찾습니다.");
                UpdateButtons();
                return false;
            }
            if (page == null)
            {
                return false;
            }
            _versionPageChoice.Items.Clear();
            _versionPage = page;
            // Set to empty, unlike the null that ApplyPhraseRule sets for a pasted rule.
            _versionPageChannel = "";
            foreach (WebsiteHelperVersionStatement statement in page.Candidates)
            {
                _versionPageChoice.Items.Add(statement);
            }
            ShowVersionPageChoice(page.Candidates.Count > 0);
            // Only an in-range index is applied; with 3 candidates, a Recommended of -1 or 5
            // leaves nothing selected and the method returns false.
            bool recommended = page.Recommended >= 0 && page.Recommended < page.Candidates.Count;
            if (recommended)
            {
                _versionPageChoice.SelectedIndex = page.Recommended;
            }
            if (page.Candidates.Count > 0 && !_versionPageOpen)
            {
                ToggleVersionPage(true, false);
            }
            LayoutChoicePanel();
            OnChoiceChanged();
            // Found statements that cannot yield a rule still show a no-version guide, listing the
            // versions that were found.
            if (!AnyUsableStatement(page))
            {
                ShowNoVersionGuide(page);
            }
            UpdateButtons();
            return recommended;
        }

        /// <summary>
        /// A statement is usable only when it is Ready and has a non-empty Rule; a null page has
        /// none.
        /// </summary>
        private static bool AnyUsableStatement(WebsiteHelperVersionPage page)
        {
            if (page == null)
            {
                return false;
            }
            foreach (WebsiteHelperVersionStatement statement in page.Candidates)
            {
                if (statement.Ready && (statement.Rule ?? "").Length > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the distinct non-empty versions in first-seen order, e.g. "1.2", "1.2", "1.3"
        /// gives "1.2, 1.3". It then stores a next-step line in _noVersionLine for UpdateEmphasis
        /// and shows the matching guide. The VersionOnly wording has no choose-a-method step and
        /// offers two buttons instead of three.
        /// </summary>
        private void ShowNoVersionGuide(WebsiteHelperVersionPage page)
        {
            List<string> versions = new List<string>();
            if (page != null)
            {
                foreach (WebsiteHelperVersionStatement statement in page.Candidates)
                {
                    if ((statement.Version ?? "").Length > 0 && !versions.Contains(statement.Version))
                    {
                        versions.Add(statement.Version);
                    }
                }
            }
            string found = string.Join(", ", versions.ToArray());
            if (_purposeNow == "VersionOnly")
            {
                _noVersionLine = versions.Count == 0
                    ? NextNoVersionVersionOnly
                    : "이 페이지의 버전 문구(" + found + ")로는 다음 확인에서 버전을 다시 찾을 규칙을 만들지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하세요.";
                ShowGuideOf(GuideNoVersion, versions.Count == 0
                    ? "이 페이지에서 프로그램 버전을 찾지 못했습니다.\r\n지금 할 수 있는 일: 사이트에 적힌 버전 문구를 붙여 넣거나, 버전이 적힌 다른 페이지를 넣으세요."
                    : "이 페이지의 버전 문구(" + found + ")로는 다음 확인에서 버전을 다시 찾을 규칙을 만들지 못했습니다.\r\n지금 할 수 있는 일: 사이트에 적힌 버전 문구를 붙여 넣거나, 버전이 적힌 다른 페이지를 넣으세요.",
                    new string[] { "Paste", "VersionPage" });
                return;
            }
            _noVersionLine = versions.Count == 0
                ? NextNoVersion
                : "이 페이지의 버전 문구(" + found + ")로는 다음 확인에서 버전을 다시 찾을 규칙을 만들지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하거나, 버전 확인 방법을 선택하세요.";
            ShowGuideOf(GuideNoVersion, versions.Count == 0
                ? "이 페이지에서 프로그램 버전을 찾지 못했습니다.\r\n지금 할 수 있는 일: 사이트에 적힌 버전 문구를 붙여 넣거나, 버전이 적힌 다른 페이지를 넣거나, 버전 확인 방법을 고르세요."
                : "이 페이지의 버전 문구(" + found + ")로는 다음 확인에서 버전을 다시 찾을 규칙을 만들지 못했습니다.\r\n지금 할 수 있는 일: 사이트에 적힌 버전 문구를 붙여 넣거나, 버전이 적힌 다른 페이지를 넣거나, 버전 확인 방법을 고르세요.",
                new string[] { "Paste", "VersionPage", "Method" });
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, a candidate counts if it leads to a page, or
        /// if it is a choice that is not a file.
        /// </summary>
        private static bool HasPageChoices(WebsiteHelperAnalysis analysis)
        {
            foreach (WebsiteHelperCandidate candidate in analysis.Candidates)
            {
                if (candidate.LeadsToPage || candidate.IsChoice && !candidate.IsFile)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false as soon as any candidate leads to a page, even when a main clickable
        /// choice appeared earlier; true needs no page-leading candidate and at least one clickable
        /// main choice.
        /// </summary>
        private static bool HasButtonChoices(WebsiteHelperAnalysis analysis)
        {
            bool found = false;
            foreach (WebsiteHelperCandidate candidate in analysis.Candidates)
            {
                if (candidate.LeadsToPage)
                {
                    return false;
                }
                if (candidate.IsClick && candidate.IsChoice && candidate.Role == "Main")
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// The previous source is disposed and replaced, so each operation gets a fresh token. The
        /// start time, busy text and cleared progress feed ShowBusyStatus. The busy timer is
        /// started, and Stop replaces Analyze until EndOperation swaps them back.
        /// </summary>
        private CancellationToken BeginOperation(string text)
        {
            if (_stop != null)
            {
                _stop.Dispose();
            }
            _stop = new CancellationTokenSource();
            _busySince = DateTime.UtcNow;
            _busyText = text ?? "";
            _progressText = "";
            SetBusy(true, _busyText);
            _analyzeButton.Visible = false;
            _stopButton.Visible = true;
            _stopButton.Enabled = true;
            _busyTimer.Start();
            return _stop.Token;
        }

        /// <summary>
        /// Leaves _stop alive until the next BeginOperation or Dispose. The centered busy panel
        /// stays up when _keepCenter is set.
        /// </summary>
        private void EndOperation()
        {
            _busyTimer.Stop();
            _stopButton.Visible = false;
            _analyzeButton.Visible = true;
            if (!_keepCenter)
            {
                HideCenterBusy();
            }
            SetBusy(false, null);
        }

        /// <summary>
        /// Returns false when idle, when no operation has started, or when already cancelled, so
        /// repeated clicks do nothing. Otherwise it cancels, disables Stop and refreshes the status
        /// to say it is stopping.
        /// </summary>
        internal bool StopOperation()
        {
            if (!_busy || _stop == null || _stop.IsCancellationRequested)
            {
                return false;
            }
            _stop.Cancel();
            _stopButton.Enabled = false;
            _busyText = "중지하는 중...";
            if (_centerBusy != null && _centerBusy.Visible)
            {
                _centerBusy.Title = "중지하는 중…";
            }
            ShowBusyStatus();
            return true;
        }

        private void OnEngineProgress(EngineProgress progress)
        {
            if (progress == null || IsDisposed)
            {
                return;
            }
            string detail = (progress.Detail ?? "").Trim();
            // Long details are cut to 67 characters plus "...", e.g. a 100-character detail
            // becomes exactly 70 characters.
            if (detail.Length > 70)
            {
                detail = detail.Substring(0, 67) + "...";
            }
            _progressText = (progress.Status ?? "").Trim() + (detail.Length > 0 ? " (" + detail + ")" : "");
            ShowBusyStatus();
        }

        private void ShowBusyStatus()
        {
            if (!_busy || IsDisposed)
            {
                return;
            }
            // Elapsed time is truncated to whole seconds and clamped at zero, e.g. 12.7 s shows as
            // 12.
            int seconds = (int)Math.Max(0d, (DateTime.UtcNow - _busySince).TotalSeconds);
            string progress = _progressText.Length > 0 ? " · " + _progressText : "";
            SetStatus(_busyText + " · " + seconds + "초" + progress
                + (_stop != null && !_stop.IsCancellationRequested ? " · '중지'로 멈출 수 있습니다" : ""));
            if (_centerBusy != null && _centerBusy.Visible)
            {
                _centerBusy.Progress = seconds + "초" + progress;
            }
        }

        /// <summary>
        /// Cancels a running operation and stops the effects timer before the form goes away.
        /// _answerGeneration is bumped, so any value captured earlier no longer equals it.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (_busy && _stop != null && !_stop.IsCancellationRequested)
            {
                _stop.Cancel();
            }
            _answerGeneration++;
            if (_fxTimer != null)
            {
                _fxTimer.Stop();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Releases both timers and the token source when disposing managed resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _busyTimer.Stop();
                _busyTimer.Dispose();
                if (_fxTimer != null)
                {
                    _fxTimer.Stop();
                    _fxTimer.Dispose();
                }
                if (_stop != null)
                {
                    _stop.Dispose();
                    _stop = null;
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Title and detail are updated on every call, but placement, bringing to front and
        /// counting happen only when the panel turns visible. CenterShownCount therefore counts
        /// appearances, not updates.
        /// </summary>
        private void ShowCenterBusy(string title, string detail)
        {
            if (_centerBusy == null)
            {
                return;
            }
            _centerBusy.Title = title ?? "";
            _centerBusy.Detail = detail ?? "";
            _centerBusy.Progress = "";
            if (!_centerBusy.Visible)
            {
                PlaceCenterBusy();
                _centerBusy.Visible = true;
                _centerBusy.BringToFront();
                _centerShownCount++;
            }
            RefreshFx();
        }

        internal int CenterShownCount
        {
            get { return _centerShownCount; }
        }

        private void HideCenterBusy()
        {
            if (_centerBusy == null || !_centerBusy.Visible)
            {
                return;
            }
            _centerBusy.Visible = false;
            RefreshFx();
        }

        private void PlaceCenterBusy()
        {
            if (_centerBusy == null || _footer == null || _header == null || !IsHandleCreated)
            {
                return;
            }
            // The header's bounds are converted through screen coordinates into the form's client
            // space, so the panel starts 8 scaled units below the header wherever the header is
            // nested.
            int top = RectangleToClient(_header.RectangleToScreen(_header.ClientRectangle)).Bottom + Theme.S(8);
            int bottom = _footer.Top - Theme.S(8);
            // With Theme.S returning its argument, a 600-wide client, a header bottom of 80 and a
            // footer top of 500 give top 88 and bottom 492. The width is then 460, the height 108,
            // left (600-460)/2 = 70 and y 88+(404-108)/2 = 236.
            int width = Math.Max(Theme.S(200), Math.Min(Theme.S(460), ClientSize.Width - Theme.S(32)));
            int height = Math.Max(Theme.S(56), Math.Min(Theme.S(108), bottom - top));
            int left = Math.Max(Theme.S(8), (ClientSize.Width - width) / 2);
            int y = Math.Max(top, top + (bottom - top - height) / 2);
            _centerBusy.SetBounds(left, y, width, height);
        }

        /// <summary>
        /// High contrast forces static effects. Otherwise a system parameter is read with
        /// SystemParametersInfo, and a failed or throwing call counts as animations on, so effects
        /// are static only when the call reports them off.
        /// </summary>
        internal static bool StaticEffects
        {
            get
            {
                if (SystemInformation.HighContrast)
                {
                    return true;
                }
                bool animations = true;
                try
                {
                    if (!SystemParametersInfo(0x1042, 0, ref animations, 0))
                    {
                        animations = true;
                    }
                }
                catch
                {
                    animations = true;
                }
                return !animations;
            }
        }

        /// <summary>
        /// Effects animate only while the form is visible, not minimized, the active form and not
        /// in static mode.
        /// </summary>
        private bool FxCanRun
        {
            get
            {
                return !IsDisposed
                    && Visible
                    && WindowState != FormWindowState.Minimized
                    && Form.ActiveForm == this
                    && !StaticEffects;
            }
        }

        /// <summary>
        /// Something needs animating if any button breathes, a list pulse is running or the busy
        /// panel is shown.
        /// </summary>
        private bool FxWanted
        {
            get
            {
                return _breathing.Count > 0
                    || _pulseStart != DateTime.MinValue
                    || _centerBusy != null && _centerBusy.Visible;
            }
        }

        /// <summary>
        /// When effects are wanted and allowed, starts the timer and draws one frame at once.
        /// Otherwise it stops the timer and settles everything: breathing buttons rest at
        /// StillEmphasis, any pulse ends with no border emphasis, and the busy phase becomes -1.
        /// </summary>
        private void RefreshFx()
        {
            if (_fxTimer == null || IsDisposed)
            {
                return;
            }
            if (FxWanted && FxCanRun)
            {
                if (!_fxTimer.Enabled)
                {
                    _fxTimer.Start();
                }
                FxTick();
                return;
            }
            _fxTimer.Stop();
            foreach (FlatButton button in _breathing)
            {
                button.Emphasis = StillEmphasis;
            }
            if (_pulseStart != DateTime.MinValue)
            {
                _pulseStart = DateTime.MinValue;
                _listFrame.BorderEmphasis = 0f;
            }
            if (_centerBusy != null)
            {
                _centerBusy.Phase = -1f;
            }
        }

        private void FxTick()
        {
            if (_fxTimer == null || IsDisposed)
            {
                return;
            }
            // Hands off to RefreshFx, which only calls back into FxTick when both conditions hold,
            // so the two cannot loop.
            if (!FxWanted || !FxCanRun)
            {
                RefreshFx();
                return;
            }
            DateTime now = DateTime.UtcNow;
            double elapsed = (now - _fxStart).TotalSeconds;
            // Cosine breathing goes from 0 at _fxStart up to 1 at half of BreathSeconds and back
            // to 0 at a full period.
            float breath = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * elapsed / BreathSeconds));
            foreach (FlatButton button in _breathing)
            {
                button.Emphasis = breath;
            }
            if (_pulseStart != DateTime.MinValue)
            {
                // The pulse follows sin(pi*p) over PulseSeconds: 0 at the start, 1 at the
                // midpoint, and it is cleared once p reaches 1.
                double pulse = (now - _pulseStart).TotalSeconds / PulseSeconds;
                if (pulse >= 1d)
                {
                    _pulseStart = DateTime.MinValue;
                    _listFrame.BorderEmphasis = 0f;
                }
                else
                {
                    _listFrame.BorderEmphasis = (float)Math.Sin(Math.PI * pulse);
                }
            }
            if (_centerBusy != null && _centerBusy.Visible)
            {
                // The busy phase repeats every 1.2 s, e.g. 3.0 s elapsed gives 0.6/1.2 = 0.5.
                _centerBusy.Phase = (float)(elapsed % 1.2 / 1.2);
            }
            // Once the pulse ends and nothing else needs animating, the timer stops itself.
            if (!FxWanted)
            {
                _fxTimer.Stop();
            }
        }

        /// <summary>
        /// Compares the wanted buttons with the current ones as sets. An unchanged set returns
        /// early, so breathing is not restarted. Buttons dropped from the set are reset to 0.
        /// Resetting _fxStart restarts the breathing cycle and also shifts the busy-panel phase,
        /// which uses the same start time.
        /// </summary>
        private void SetBreathing(List<FlatButton> wanted)
        {
            bool same = wanted.Count == _breathing.Count;
            if (same)
            {
                foreach (FlatButton button in wanted)
                {
                    if (!_breathing.Contains(button))
                    {
                        same = false;
                        break;
                    }
                }
            }
            if (same)
            {
                return;
            }
            foreach (FlatButton button in _breathing)
            {
                if (!wanted.Contains(button))
                {
                    button.Emphasis = 0f;
                }
            }
            _breathing.Clear();
            _breathing.AddRange(wanted);
            _fxStart = DateTime.UtcNow;
            RefreshFx();
        }

        private void PulseList()
        {
            // In static mode, no pulse is started at all.
            if (_listFrame == null || StaticEffects)
            {
                return;
            }
            _pulseStart = DateTime.UtcNow;
            RefreshFx();
        }

        /// <summary>
        /// Decides which buttons breathe and which next-step hint shows, checking the cases in
        /// order. While busy, both stay empty and any breathing stops. The guard skips calls made
        /// before the hint label and last guide button exist.
        /// </summary>
        private void UpdateEmphasis()
        {
            if (_fxTimer == null || _testHint == null || _guideButtons[_guideButtons.Length - 1] == null)
            {
                return;
            }
            List<FlatButton> wanted = new List<FlatButton>();
            string next = "";
            bool versionOnly = _purposeNow == "VersionOnly";
            bool isPage = AnalysisIsPage(_analysisData);
            bool urlUnchanged = _analysisData == null || string.Equals((_url.Text ?? "").Trim(), _analyzedUrl, StringComparison.Ordinal);
            // A cached preview counts only if it was made for the current key, so stale results do
            // not drive the hint.
            WebsiteHelperPreview preview = _lastPreview != null && string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal) ? _lastPreview : null;
            if (!_busy)
            {
                // An address edited since the last analysis takes priority: only the reanalyze
                // hint shows.
                if (!urlUnchanged)
                {
                    next = NextReanalyze;
                }
                else if (_apply.Enabled)
                {
                    wanted.Add(_apply);
                    next = versionOnly ? NextApplyVersionOnly : NextApply;
                }
                else if (preview != null && _extractRowShown && preview.ExtractOffered && !preview.ExtractChosen && !preview.Ready && _purposeNow != "Installer")
                {
                    if (_downloadOnly.Enabled && AllowPurposeSwitch)
                    {
                        wanted.Add(_downloadOnly);
                    }
                    if (_extractTry.Enabled)
                    {
                        wanted.Add(_extractTry);
                    }
                    next = InstallerNextLine();
                }
                else if (_guideShown && _guideKind == GuideNoVersion)
                {
                    // Guide buttons breathe only until the user has picked an alternative; after
                    // that the hint describes the chosen path.
                    if (_alternativeChosen.Length == 0)
                    {
                        for (int i = 0; i < _guideButtons.Length; i++)
                        {
                            if (_guideActions[i] != null && _guideButtons[i].Enabled)
                            {
                                wanted.Add(_guideButtons[i]);
                            }
                        }
                    }
                    next = _alternativeChosen == "VersionPage"
                        ? "버전이 적힌 다른 페이지 주소를 넣고 [버전 문구 찾기]를 클릭하세요."
                        : _alternativeChosen == "Method"
                            ? "버전 확인 방법을 고른 뒤 [시험]을 클릭하세요."
                            : _noVersionLine.Length > 0
                                ? _noVersionLine
                                : versionOnly ? NextNoVersionVersionOnly : NextNoVersion;
                }
                else if (!_guideShown)
                {
                    if (isPage && _test.Enabled && preview == null && TestChoiceReady())
                    {
                        wanted.Add(_test);
                        next = _resultOutdated ? NextRetest : versionOnly ? NextTestVersionOnly : NextTestFile;
                    }
                    else if (isPage && versionOnly && _versionPageChoiceShown && VersionPageRuleValue.Length == 0)
                    {
                        next = NextPickStatement;
                    }
                    else if (isPage && !versionOnly && CurrentHref().Length == 0 && _list.Items.Count > 0)
                    {
                        next = NextPickFile;
                    }
                }
            }
            SetBreathing(wanted);
            SetNextAction(next);
        }

        private bool TestChoiceReady()
        {
            if (_purposeNow == "VersionOnly")
            {
                // In VersionOnly mode, the test is ready once a statement with a rule is picked,
                // or when no statement list is shown; other purposes need a chosen file, plus a
                // non-empty rule when the version choice is Custom.
                return VersionPageRuleValue.Length > 0 || !_versionPageChoiceShown;
            }
            if (CurrentHref().Length == 0)
            {
                return false;
            }
            return VersionChoice != "Custom" || CustomRuleValue.Length != 0;
        }

        private void SetNextAction(string text)
        {
            _nextAction = text ?? "";
            // An empty next action falls back to the default hint, or keeps the current label text
            // when there is no default.
            string hint = _nextAction.Length > 0
                ? _nextAction
                : _testHintDefault.Length > 0 ? _testHintDefault : _testHint.Text;
            // The label, tooltip and color are written only when they change; the accent color
            // marks a pending next step.
            if (_testHint.Text != hint)
            {
                _testHint.Text = hint;
                _helperTip.SetToolTip(_testHint, hint);
            }
            Color color = _nextAction.Length > 0 ? Theme.Accent : Theme.Muted;
            if (_testHint.ForeColor != color)
            {
                _testHint.ForeColor = color;
            }
        }

        /// <summary>
        /// Read-only views of the next-step text, breathing buttons, busy panel, list pulse and
        /// effects timer, for other code in the assembly.
        /// </summary>
        internal string NextActionText
        {
            get { return _nextAction; }
        }

        internal List<string> BreathingTexts
        {
            get
            {
                List<string> texts = new List<string>();
                foreach (FlatButton button in _breathing)
                {
                    texts.Add(button.Text);
                }
                return texts;
            }
        }

        internal bool CenterBusyShown
        {
            get { return _centerBusy != null && _centerBusy.Visible; }
        }

        internal string CenterBusyText
        {
            get
            {
                if (_centerBusy != null && _centerBusy.Visible)
                {
                    return _centerBusy.Title + " | " + _centerBusy.Detail;
                }
                return "";
            }
        }

        internal Rectangle CenterBusyBounds
        {
            get { return _centerBusy != null ? _centerBusy.Bounds : Rectangle.Empty; }
        }

        internal bool ListPulsing
        {
            get { return _pulseStart != DateTime.MinValue; }
        }

        internal bool EffectsTimerRunning
        {
            get { return _fxTimer != null && _fxTimer.Enabled; }
        }

        internal float ListBorderEmphasis
        {
            get { return _listFrame != null ? _listFrame.BorderEmphasis : 0f; }
        }

        private void ShowNameCheck(WebsiteHelperAnalysis analysis)
        {
            // The rename row appears only for Url or Mismatch checks with a non-empty suggested
            // name that differs from the current name, ignoring case.
            bool show = (analysis.NameCheckKind == "Url" || analysis.NameCheckKind == "Mismatch")
                && analysis.NameSuggested.Length > 0
                && !string.Equals(analysis.NameSuggested, _programName, StringComparison.OrdinalIgnoreCase);
            _nameShown = show;
            _nameRow.Visible = show;
            if (show)
            {
                UpdateNameRow();
            }
            UpdateBodyMinimum();
            _nameRow.PerformLayout();
        }

        /// <summary>
        /// Shows one of two states depending on whether a rename is pending. The switch button
        /// offers to keep the name, or to adopt a suggestion cut to 24 characters plus an ellipsis.
        /// FitWidth runs before layout so the row uses the new button width.
        /// </summary>
        private void UpdateNameRow()
        {
            if (_analysisData == null)
            {
                return;
            }
            string suggested = _analysisData.NameSuggested;
            _nameText.Text = _renameTo.Length > 0
                ? "적용하면 표시 이름을 '" + suggested + "'(으)로 바꿉니다 (지금 이름: '" + _programName + "')."
                : (_analysisData.NameMessage.Length > 0 ? _analysisData.NameMessage : "입력한 이름이 이 페이지의 프로그램과 다릅니다.") + " 페이지의 이름: '" + suggested + "'.";
            _nameSwitch.Text = _renameTo.Length > 0
                ? "이름 그대로 두기"
                : "'" + (suggested.Length > 24 ? suggested.Substring(0, 24) + "…" : suggested) + "'(으)로 바꾸기";
            _nameSwitch.FitWidth();
            _nameRow.PerformLayout();
        }
    }
}

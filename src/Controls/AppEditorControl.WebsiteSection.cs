/*
 * Drives the Scoop info panel and, mostly, the Website source section of the app editor. It writes
 * link-selector fields into the saved app dictionary, folds and unfolds detail rows, and builds
 * the preview and summary labels. It also maps a failure message to the field to fix and moves
 * focus to fields named by the config check. Detection results, the cached page text, the failure
 * text and field, and the fold and mode flags are shared fields read by several of these methods.
 * The usual flow is ShowWebsitePicker, then ApplyWebsiteSelection, SetWebsiteDetection,
 * UpdateWebsiteModeUi and the previews; while _loadingValues is set, LayoutColumns and layout on
 * resume are skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Refreshes the Scoop info panel from the current inputs, and does nothing until all five
        /// controls exist. The bucket is normalized before the repository is looked up, but
        /// Validate receives the raw bucket, repo and manifest texts.
        /// </summary>
        private void UpdateScoopInfo()
        {
            if (_scoopInfo == null || _scoopBucket == null || _scoopBucketRepo == null || _scoopManifest == null || _scoopArchitecture == null)
            {
                return;
            }
            string bucket = ScoopBuckets.NormalizeBucket(_scoopBucket.Text);
            bool known;
            // known comes back true when the repository is the bucket's default rather than one
            // typed by the user; it only adds the default-repository note to the text.
            string repo = ScoopBuckets.EffectiveRepository(bucket, _scoopBucketRepo.Text, out known);
            string manifest = (_scoopManifest.Text ?? "").Trim();
            // An empty repository shows the "unknown, repository required" placeholder; for a
            // known bucket with repo "a/b" the text is "a/b" followed by the default-repository
            // note.
            string repoText = repo.Length == 0 ? "(알 수 없음 · 저장소 지정 필요)" : repo + (known ? "  (Bucket 기본 저장소)" : "");
            // The architecture falls back to "x64" through ChoiceValue when the combo has no
            // usable choice.
            _scoopInfo.SetValues(
                manifest.Length == 0 ? "(비어 있음)" : manifest,
                bucket,
                ChoiceValue(_scoopArchitecture, "x64"),
                repoText,
                ScoopBuckets.Validate(_scoopBucket.Text, _scoopBucketRepo.Text, _scoopManifest.Text));
        }

        /// <summary>
        /// Stores the open flag, puts the advanced rows back at their fixed child positions and
        /// shows or hides them. It also relabels the toggle button and refits its width, all inside
        /// a layout suspension so the group lays out once.
        /// </summary>
        internal void SetScoopAdvancedOpen(bool open)
        {
            _scoopAdvancedOpen = open;
            _scoopGroup.SuspendLayout();
            try
            {
                // 고급 칸들을 제자리 순서로 돌린다.
                for (int i = 0; i < _scoopAdvancedRows.Count; i++)
                {
                    // Rows must sit at consecutive child indices from _scoopAdvancedStart, because
                    // child order sets layout order. With a start of 5, row 2 must be at index 7,
                    // and SetChildIndex runs only when a row has drifted.
                    if (_scoopGroup.Controls.GetChildIndex(_scoopAdvancedRows[i]) != _scoopAdvancedStart + i)
                    {
                        _scoopGroup.Controls.SetChildIndex(_scoopAdvancedRows[i], _scoopAdvancedStart + i);
                    }
                }
                foreach (Control row in _scoopAdvancedRows)
                {
                    row.Visible = open;
                }
                _scoopAdvancedToggle.Text = open ? "고급 설정 닫기" : "고급 설정 편집";
                _scoopAdvancedToggle.FitWidth();
            }
            finally
            {
                // While values are loading, layout is resumed without running it, and
                // LayoutColumns below is skipped too; the final layout is left to whoever finishes
                // loading.
                _scoopGroup.ResumeLayout(!_loadingValues);
            }
            if (!_loadingValues)
            {
                LayoutColumns();
            }
        }

        /// <summary>원본 종류가 Website인지.</summary>
        internal bool IsWebsiteSource
        {
            // Reads SourceType from the source app, trims it and compares it without case, so "
            // website " counts; a missing key gives "" and therefore false.
            get { return EngineData.String(_sourceApp, "SourceType", "").Trim().Equals("Website", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>Website 원본일 때 링크 선택 칸들을 결과에 쓴다. 원래 값이 없고 칸도 비어 있으면 쓰지 않는다.</summary>
        private void WriteWebsiteSelectorFields(IDictionary<string, object> app)
        {
            if (!IsWebsiteSource)
            {
                return;
            }
            // The version source defaults to "FileName"; only "PageText" switches on page-text
            // extraction below.
            string versionSource = ChoiceValue(_websiteVersionSource, "FileName");
            string linkText = (_websiteLinkText.Text ?? "").Trim();
            string queryName = (_websiteLinkQueryName.Text ?? "").Trim();
            string queryValue = (_websiteLinkQueryValue.Text ?? "").Trim();
            string hrefRegex = (_websiteHrefRegex.Text ?? "").Trim();
            string downloadFile = (_websiteDownloadFileName.Text ?? "").Trim();
            bool pageTextMode = versionSource == "PageText";
            // hadSelectorKeys is true if the original app already had any of the
            // WebsiteSelectorFields keys, even with empty values, so cleared boxes still overwrite
            // old values on save.
            bool hadSelectorKeys = false;
            foreach (string key in WebsiteSelectorFields)
            {
                if (_sourceApp.ContainsKey(key))
                {
                    hadSelectorKeys = true;
                    break;
                }
            }
            // Choosing PageText counts as touched on its own; typing only a version regex while in
            // FileName mode does not.
            bool touched = pageTextMode || linkText.Length > 0 || queryName.Length > 0 || queryValue.Length > 0 || hrefRegex.Length > 0 || downloadFile.Length > 0;
            // Neither old keys nor new input means the app is left without any Website selector
            // keys, rather than gaining a set of blank ones.
            if (!hadSelectorKeys && !touched)
            {
                return;
            }
            app["WebsiteVersionSource"] = versionSource;
            // The version regex is only kept in PageText mode; in FileName mode it is saved as ""
            // even if the box still holds text.
            app["WebsiteVersionRegex"] = pageTextMode ? (_websiteVersionRegex.Text ?? "").Trim() : "";
            app["WebsiteLinkText"] = linkText;
            app["WebsiteLinkQueryName"] = queryName;
            app["WebsiteLinkQueryValue"] = queryValue;
            app["WebsiteHrefRegex"] = hrefRegex;
            app["WebsiteDownloadFileName"] = downloadFile;
            // Extra fields are skipped when the dictionary is null, so values already in app stay
            // as they are.
            if (_websiteExtraFields != null)
            {
                foreach (string key in WebsiteExtraFieldNames)
                {
                    string value;
                    // A name missing from the dictionary is treated as an empty value.
                    if (!_websiteExtraFields.TryGetValue(key, out value))
                    {
                        value = "";
                    }
                    // Non-empty values are written; an empty value only blanks a key that app
                    // already has, so no new empty keys are added.
                    if ((value ?? "").Length > 0)
                    {
                        app[key] = value;
                    }
                    else if (app.ContainsKey(key))
                    {
                        app[key] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Gives the editing value of an extra Website field. Once _websiteExtraFields exists it is
        /// the only source, so a missing name or null value gives "". Before that, the value is
        /// read from the source app with "" as the default. After ApplyWebsiteSelection resets the
        /// dictionary, every name reads "".
        /// </summary>
        internal string WebsiteExtraField(string name)
        {
            if (_websiteExtraFields != null)
            {
                string value;
                return _websiteExtraFields.TryGetValue(name, out value) ? (value ?? "") : "";
            }
            return _sourceApp == null ? "" : EngineData.String(_sourceApp, name, "");
        }

        /// <summary>
        /// 버전 읽기 방식에 따라 버전 찾기 규칙 칸을 보이고 뺀다.
        /// </summary>
        private void UpdateWebsiteModeUi()
        {
            // Both controls must exist; before the section is built this does nothing.
            if (_websiteVersionSource == null || _websiteFileRegexHint == null)
            {
                return;
            }
            bool pageText = ChoiceValue(_websiteVersionSource, "FileName") == "PageText";
            // toggled records whether the PageText state actually changed, so columns are re-laid
            // out only when rows really appear or disappear.
            bool toggled = _websiteVersionRegexShown != pageText;
            // Must be set before ApplyWebsiteRowVisibility, which reads it to decide whether the
            // version-regex rows show.
            _websiteVersionRegexShown = pageText;
            ApplyWebsiteRowVisibility();
            // In PageText mode the file regex is described as an optional extra filter. Otherwise
            // it must match the whole file name and mark the version with a named group
            // (?<version>...).
            _websiteFileRegexHint.Text = pageText
                ? "선택 사항 · 고른 링크의 파일 이름(주소의 ?file= 같은 항목에 이름이 있으면 그 이름)을 한 번 더 걸러야 할 때만 씁니다."
                : "받을 파일 이름 전체와 맞아야 하는 정규식이며, 버전 부분을 (?<version>...)으로 표시해야 합니다. 링크 주소 끝의 파일 이름에 적용합니다(다른 링크 조건이 있으면 주소의 ?file= 같은 항목 이름을 먼저 씀).";
            UpdateWebsitePreview();
            UpdateWebsiteVersionRulePreview();
            if (toggled && !_loadingValues)
            {
                LayoutColumns();
            }
        }

        /// <summary>
        /// Builds the one-line Website preview from the detected version and file and a description
        /// of the link selector. The parts are joined with "  ·  ".
        /// </summary>
        private void UpdateWebsitePreview()
        {
            if (_websitePreview == null || _websiteLinkText == null)
            {
                return;
            }
            bool pageTextMode = ChoiceValue(_websiteVersionSource, "FileName") == "PageText";
            string selector = WebsiteSelectorBuilder.DescribeCurrent(
                _websiteLinkText.Text,
                _websiteLinkQueryName.Text,
                _websiteLinkQueryValue.Text,
                _websiteHrefRegex.Text,
                _websiteFileRegex.Text);
            // PageText mode alone counts as a selector. With nothing set, the preview names the
            // fallback of taking the file name from the URL path plus the file rule instead of the
            // DescribeCurrent text.
            bool selectorSet = pageTextMode
                || (_websiteLinkText.Text ?? "").Trim().Length > 0
                || (_websiteLinkQueryName.Text ?? "").Trim().Length > 0
                || (_websiteHrefRegex.Text ?? "").Trim().Length > 0
                || (_websiteDownloadFileName.Text ?? "").Trim().Length > 0
                || (_websiteLinkQueryValue.Text ?? "").Trim().Length > 0;
            var parts = new List<string>();
            // The detected version is listed only in FileName mode; in PageText mode the version
            // preview label shows it instead.
            if (!pageTextMode)
            {
                parts.Add("현재 감지 버전: " + (_websiteDetectedVersion.Length > 0 ? _websiteDetectedVersion : "(파일 찾기 테스트 후 표시)"));
            }
            parts.Add("감지 파일명: " + (_websiteDetectedFile.Length > 0 ? _websiteDetectedFile : "-"));
            parts.Add("링크 선택 방식: " + (selectorSet ? selector : "URL 경로 파일명 + 파일 규칙 (기존 방식)"));
            _websitePreview.Text = string.Join("  ·  ", parts.ToArray());
            // The summary is not refreshed during loading; it is rebuilt once loading finishes.
            if (!_loadingValues)
            {
                UpdateWebsiteSummary();
            }
        }

        /// <summary>페이지를 한 번 읽어 둔 뒤에는 버전 찾기 규칙을 고칠 때마다 네트워크를 다시 타지 않고 이 도구 안에서 곧바로 시험한다.</summary>
        private void UpdateWebsiteVersionRulePreview()
        {
            // All three controls must exist before the rule can be tried.
            if (_websiteVersionPreview == null || _websiteVersionRegex == null || _websitePageUrl == null)
            {
                return;
            }
            string pageUrl = (_websitePageUrl.Text ?? "").Trim();
            // Cached page text is only used while the page URL still equals, ignoring case, the
            // URL it was read from; otherwise Evaluate gets "" and reports NoPage.
            bool pageMatches = _websitePageText.Length > 0
                && string.Equals(pageUrl, _websitePageTextUrl, StringComparison.OrdinalIgnoreCase);
            VersionRulePreview preview = WebsiteVersionRulePreview.Evaluate(
                _websiteVersionRegex.Text,
                pageMatches ? _websitePageText : "");
            string line = WebsiteVersionRulePreview.Describe(preview);
            string versionPageAction = _purpose == "VersionOnly" ? "버전 확인 테스트" : "파일 찾기 테스트";
            // A cached page that no longer matches the URL gets a message asking for a reread with
            // the purpose's test button, instead of the generic NoPage text.
            if (!pageMatches && _websitePageText.Length > 0 && preview.State == VersionRulePreviewState.NoPage)
            {
                line = "현재 감지 버전: 페이지 주소가 바뀌었습니다 · " + versionPageAction + "로 새 페이지를 한 번 읽어 주세요";
            }
            else if (preview.State == VersionRulePreviewState.NoPage && _purpose == "VersionOnly")
            {
                line = "현재 감지 버전: 버전 확인 테스트 후 표시 (페이지를 한 번 읽어 두면, 규칙을 고칠 때마다 다시 요청하지 않고 바로 확인합니다)";
            }
            // Kept so the state properties below and ApplyWebsiteSelection's status message can
            // read the latest result.
            _websiteRulePreview = preview;
            bool found = preview.State == VersionRulePreviewState.Found;
            bool attention = preview.State == VersionRulePreviewState.Multiple
                || preview.State == VersionRulePreviewState.NotFound
                || preview.State == VersionRulePreviewState.Invalid
                || preview.State == VersionRulePreviewState.NoGroup;
            // Found is shown as success; Multiple, NotFound, Invalid and NoGroup as a warning; any
            // other state, such as NoPage, stays muted.
            _websiteVersionPreview.ForeColor = found ? Theme.Success : (attention ? Theme.Warning : Theme.Muted);
            // Only Found and Multiple get the bold font, because both carry a version worth
            // reading.
            _websiteVersionPreview.Font = found || preview.State == VersionRulePreviewState.Multiple
                ? Theme.Font(10f, FontStyle.Bold)
                : Theme.MetaFont;
            // When the text is unchanged, FitHeight is still called so the label height follows a
            // font switch between bold and the meta font.
            if (!string.Equals(_websiteVersionPreview.Text, line, StringComparison.Ordinal))
            {
                _websiteVersionPreview.Text = line;
            }
            else
            {
                _websiteVersionPreview.FitHeight();
            }
        }

        /// <summary>읽은 페이지 본문을 기억하고, 그 페이지 기준으로 버전 규칙 미리보기를 다시 돌린다.</summary>
        internal void SetWebsitePageText(string pageUrl, string pageText)
        {
            // The URL is trimmed here, and UpdateWebsiteVersionRulePreview compares it to the
            // trimmed page URL box.
            _websitePageTextUrl = (pageUrl ?? "").Trim();
            _websitePageText = pageText ?? "";
            // The preview runs right away below, so any pending timer run is stopped.
            _websiteRuleTimer.Stop();
            UpdateWebsiteVersionRulePreview();
        }

        internal string WebsiteVersionPreviewText { get { return _websiteVersionPreview.Text; } }
        /// <summary>
        /// Empty until a rule preview has been evaluated at least once.
        /// </summary>
        internal string WebsiteVersionPreviewState { get { return _websiteRulePreview == null ? "" : _websiteRulePreview.State.ToString(); } }
        internal Color WebsiteVersionPreviewColor { get { return _websiteVersionPreview.ForeColor; } }
        /// <summary>
        /// True while _websiteRuleTimer is running.
        /// </summary>
        internal bool WebsiteRulePreviewPending { get { return _websiteRuleTimer.Enabled; } }
        internal string WebsiteVersionRegexText { get { return _websiteVersionRegex.Text; } set { _websiteVersionRegex.Text = value ?? ""; } }

        /// <summary>
        /// Stores the detected version and file, trimmed, with the page URL they came from. It then
        /// refreshes the preview and summary.
        /// </summary>
        internal void SetWebsiteDetection(string version, string fileName)
        {
            _websiteDetectedVersion = (version ?? "").Trim();
            _websiteDetectedFile = (fileName ?? "").Trim();
            // 감지가 어떤 페이지에서 얻은 값인지 기록해, 페이지 주소가 바뀌면 이전 값이 남지 않게 한다.
            _websiteDetectionPage = (_websitePageUrl.Text ?? "").Trim();
            UpdateWebsitePreview();
            // Called directly because UpdateWebsitePreview skips the summary while values are
            // loading.
            UpdateWebsiteSummary();
        }

        /// <summary>세부 설정의 펼친/접힘 상태를 바꾼다. 접을 때 포커스가 그 안 칸에 남아 있으면 버튼으로 옮긴다.</summary>
        internal void SetWebsiteDetailsOpen(bool open)
        {
            // Repeating the current state does nothing, so no relayout or focus change happens.
            if (_websiteDetailsOpen == open)
            {
                return;
            }
            // Focus leaves the rows before they are hidden, moving to the toggle button.
            if (!open && _websiteFoldToggle != null && ContainsFocusIn(_websiteFoldRows))
            {
                _websiteFoldToggle.Focus();
            }
            _websiteDetailsOpen = open;
            UpdateWebsiteFoldUi();
            if (!_loadingValues)
            {
                LayoutColumns();
            }
        }

        /// <summary>세부 설정 토글. 펼칠 때 확인할 문제가 있으면 그 칸으로 간다.</summary>
        internal void ToggleWebsiteDetails()
        {
            // The failure field is opened only when unfolding, and only if there is a recorded
            // failure or the helper was declined.
            bool open = !_websiteDetailsOpen;
            SetWebsiteDetailsOpen(open);
            if (open && (_websiteFailureText.Length > 0 || _websiteHelperDeclined))
            {
                GoToWebsiteFailureField();
            }
        }

        /// <summary>
        /// Returns true if any non-null row contains the focused control; null entries are skipped.
        /// </summary>
        private static bool ContainsFocusIn(List<Control> rows)
        {
            foreach (Control row in rows)
            {
                if (row != null && row.ContainsFocus)
                {
                    return true;
                }
            }
            return false;
        }

        internal bool WebsiteDetailsOpen { get { return _websiteDetailsOpen; } }

        /// <summary>
        /// Applies the fold state to the group, the toggle text and width, row visibility and the
        /// summary in one layout pass. It does nothing before the group and toggle exist.
        /// </summary>
        private void UpdateWebsiteFoldUi()
        {
            if (_websiteGroup == null || _websiteFoldToggle == null)
            {
                return;
            }
            _websiteGroup.SuspendLayout();
            try
            {
                _websiteGroup.Folded = !_websiteDetailsOpen;
                _websiteFoldToggle.Text = _websiteDetailsOpen ? "세부 설정 접기 ▾" : "세부 설정 펼치기 ▸";
                _websiteFoldToggle.FitWidth();
                ApplyWebsiteRowVisibility();
                UpdateWebsiteSummary();
            }
            finally
            {
                // Layout is performed on resume only when not loading values.
                _websiteGroup.ResumeLayout(!_loadingValues);
            }
        }

        private void ApplyWebsiteRowVisibility()
        {
            // With no fold rows registered there is nothing to order or hide.
            if (_websiteFoldRows.Count == 0)
            {
                return;
            }
            // Despite its name, this flag is true for the VersionOnly purpose, where download rows
            // are hidden.
            bool versionPageText = _purpose == "VersionOnly";
            // 세부 설정 행들을 제자리 순서로 돌리고, 숨김으로 줄 자리를 비운다.
            if (_websiteFoldStart >= 0)
            {
                // Ordering is skipped when _websiteFoldStart is negative. Otherwise row i is kept
                // at child index _websiteFoldStart + i so the rows stack in their fixed order.
                for (int i = 0; i < _websiteFoldRows.Count; i++)
                {
                    if (_websiteGroup.Controls.GetChildIndex(_websiteFoldRows[i]) != _websiteFoldStart + i)
                    {
                        _websiteGroup.Controls.SetChildIndex(_websiteFoldRows[i], _websiteFoldStart + i);
                    }
                }
            }
            foreach (Control row in _websiteFoldRows)
            {
                // Every row is hidden while the details are folded; the checks below can only hide
                // more rows.
                bool visible = _websiteDetailsOpen;
                if (visible && _websiteVersionRegexRows.Contains(row))
                {
                    // 버전 찾기 규칙 행은 버전 읽기 방식이 "본문에서 추출"일 때만.
                    visible = _websiteVersionRegexShown;
                }
                if (visible && versionPageText && _websiteDownloadRows.Contains(row))
                {
                    // 버전 확인(VersionOnly)에서는 다운로드 행을 숨긴다.
                    visible = false;
                }
                row.Visible = visible;
            }
        }

        /// <summary>
        /// Rebuilds the Website summary label: page, detected version, selected file for
        /// non-VersionOnly, then a state line and an optional HTTP warning. It does nothing before
        /// the summary and page URL box exist.
        /// </summary>
        private void UpdateWebsiteSummary()
        {
            if (_websiteSummary == null || _websitePageUrl == null)
            {
                return;
            }
            bool versionPageText = _purpose == "VersionOnly";
            string page = (_websitePageUrl.Text ?? "").Trim();
            // Detection results count only while the page URL still equals, ignoring case, the
            // page they were detected on.
            bool detectionCurrent = _websiteDetectionPage.Length > 0
                && string.Equals(page, _websiteDetectionPage, StringComparison.OrdinalIgnoreCase);
            // Unlike the preview's check, this one counts the file regex but not the query name or
            // the download file name.
            bool selectorSet = (_websiteFileRegex.Text ?? "").Trim().Length > 0
                || (_websiteLinkText.Text ?? "").Trim().Length > 0
                || (_websiteHrefRegex.Text ?? "").Trim().Length > 0
                || (_websiteLinkQueryValue.Text ?? "").Trim().Length > 0;
            // A version rule exists if a version regex is typed, or in FileName mode when a
            // selector is set, since the version then comes from the selected file name.
            bool versionRuleSet = (_websiteVersionRegex.Text ?? "").Trim().Length > 0
                || (ChoiceValue(_websiteVersionSource, "FileName") == "FileName" && selectorSet);
            var parts = new List<string>();
            parts.Add("페이지: " + (page.Length > 0 ? page : "미입력"));
            parts.Add("감지 버전: " + (detectionCurrent && _websiteDetectedVersion.Length > 0
                ? _websiteDetectedVersion
                : (versionRuleSet ? "미확인 (규칙 있음 · 확인 전)" : "미확인")));
            if (!versionPageText)
            {
                parts.Add("선택 파일: " + (detectionCurrent && _websiteDetectedFile.Length > 0
                    ? _websiteDetectedFile
                    : (selectorSet ? "규칙 있음 · 확인 전" : "선택 전")));
            }
            string detailsHint = _websiteDetailsOpen
                ? "아래 세부 설정에서 표시된 항목을 확인하세요"
                : "직접 입력하려면 [세부 설정 펼치기]를 누르세요";
            // Priority for the state line: a recorded failure first, then a page change since
            // detection, then _websiteState.
            string state = _websiteFailureText.Length > 0
                ? "확인 필요: " + _websiteFailureText + " · " + detailsHint
                : (!detectionCurrent && _websiteDetectionPage.Length > 0
                    ? (versionPageText ? "페이지 주소가 바뀌었습니다 · Website 설정 도우미로 다시 확인하세요" : "페이지 주소가 바뀌었습니다 · 도우미나 파일 찾기 테스트로 다시 확인하세요")
                    : _websiteState);
            // The helper-declined hint is used only when nothing else filled the state line.
            if (state.Length == 0 && _websiteHelperDeclined)
            {
                state = "Website 설정 도우미를 닫았습니다 · 작성 중인 설정은 그대로입니다 · "
                    + "'Website 설정 도우미 열기'로 다시 열거나, "
                    + (_websiteDetailsOpen
                        ? "아래 세부 설정에서 직접 입력하세요"
                        : "직접 입력하려면 [세부 설정 펼치기]를 누르세요");
            }
            string text = string.Join("  ·  ", parts.ToArray()) + (state.Length > 0 ? "\r\n" + state : "");
            string versionPage = (_websiteVersionPageUrl.Text ?? "").Trim();
            if (page.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || versionPage.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                text += "\r\nHTTPS 사이트가 없어, 이 프로그램에 HTTP 페이지 접근도 허용합니다. HTTP는 링크 변조 여부에 대해 보장하지 않습니다.";
            }
            // Returns early when the text is unchanged, so color, height and layout stay as they
            // are.
            if (_websiteSummary.Text == text)
            {
                return;
            }
            int oldHeight = _websiteSummary.Height;
            _websiteSummary.Text = text;
            _websiteSummary.ForeColor = _websiteFailureText.Length > 0 ? Theme.Warning : Theme.Text;
            _websiteSummary.FitHeight();
            // Columns are re-laid out only when the label height changed and values are not
            // loading.
            if (_websiteSummary.Height != oldHeight && !_loadingValues)
            {
                LayoutColumns();
            }
        }

        /// <summary>
        /// Records a failure as short display text and the field most likely at fault, then
        /// refreshes the summary. A prefix before ": " is dropped when the colon sits at index 1 to
        /// 39, so "Check failed: no link" becomes "no link".
        /// </summary>
        private void NoteWebsiteFailure(string text)
        {
            string raw = text ?? "";
            string cleaned = raw;
            int colon = raw.IndexOf(": ", StringComparison.Ordinal);
            if (colon > 0 && colon < 40)
            {
                cleaned = raw.Substring(colon + 2);
            }
            // Text over 90 characters is cut to 89 plus an ellipsis, giving 90 in total.
            if (cleaned.Length > 90)
            {
                cleaned = cleaned.Substring(0, 89) + "…";
            }
            bool pageTextMode = ChoiceValue(_websiteVersionSource, "FileName") == "PageText";
            string field;
            // The field is chosen from the raw text, before trimming and cutting, by keyword
            // checks in order: host, server or allow words first, then version words, then link or
            // file words. Anything else points to the page URL.
            if (Regex.IsMatch(raw, "호스트|서버|허용"))
            {
                field = "WebsiteAllowedHosts";
            }
            else if (Regex.IsMatch(raw, "버전") && Regex.IsMatch(raw, "찾지 못|읽지 못|규칙|비교할 수 없"))
            {
                // A version problem points to the version regex in PageText mode and to the file
                // regex otherwise, since in FileName mode the version comes from the file name.
                field = pageTextMode ? "WebsiteVersionRegex" : "WebsiteFileRegex";
            }
            else if (Regex.IsMatch(raw, "링크|파일") && Regex.IsMatch(raw, "찾지 못|맞는|없습니다"))
            {
                // VersionOnly does not pick files, so a link or file problem there points to the
                // page URL.
                field = _purpose == "VersionOnly" ? "WebsitePageUrl" : "WebsiteFileRegex";
            }
            else
            {
                field = "WebsitePageUrl";
            }
            _websiteFailureField = field;
            _websiteFailureText = cleaned;
            UpdateWebsiteSummary();
        }

        /// <summary>세부 설정을 펼치고 이전 실패의 원인 칸으로 이동한다.</summary>
        internal void OpenWebsiteManualSettings()
        {
            SetWebsiteDetailsOpen(true);
            GoToWebsiteFailureField();
        }

        /// <summary>기록된 실패 칸으로 포커스를 옮기고 안내 문구를 보인다.</summary>
        private void GoToWebsiteFailureField()
        {
            // Moves focus to the recorded failure field and shows a guide for it in the status
            // bar. The status is set even when focus cannot move.
            bool versionPageText = _purpose == "VersionOnly";
            bool pageTextMode = ChoiceValue(_websiteVersionSource, "FileName") == "PageText";
            string target = _websiteFailureField;
            if (versionPageText)
            {
                // VersionOnly는 파일을 찾지도 내려받지도 않는다.
                if (target == "WebsiteAllowedHosts" || target == "WebsiteFileRegex")
                {
                    // Host and file-regex fields are not used in VersionOnly, so those failures
                    // are sent to the version rule instead.
                    target = "WebsiteVersionRegex";
                }
            }
            Control cell;
            string guide;
            switch (target)
            {
                case "WebsiteAllowedHosts":
                    cell = _websiteAllowedHosts;
                    guide = "다운로드를 허용할 서버: 실제 파일을 주는 서버 이름을 확인하세요 (정확한 이름만 · 와일드카드 안 됨).";
                    break;
                case "WebsiteVersionRegex":
                    if (pageTextMode)
                    {
                        cell = _websiteVersionRegex;
                        guide = "버전 찾기 규칙: 페이지에 적힌 버전 자리를 찾는 규칙입니다 · 도우미의 '버전 문구 붙여넣기'로 만들 수도 있습니다.";
                    }
                    else
                    {
                        // In FileName mode the version regex row is hidden, so the version source
                        // combo is focused with a hint to switch to page-text extraction.
                        cell = _websiteVersionSource;
                        guide = "버전 찾기 방식: 페이지에 적힌 버전을 읽으려면 '페이지 본문에서 추출'을 고르고 버전 찾기 규칙을 넣으세요.";
                    }
                    break;
                case "WebsiteFileRegex":
                    cell = _websiteFileRegex;
                    guide = "다운로드 파일 규칙: 받을 파일 이름과 맞는지 확인하세요 · 도우미에서 파일을 다시 고를 수도 있습니다.";
                    break;
                case "WebsiteDownloadFileName":
                    cell = _websiteDownloadFileName;
                    guide = "다운로드 할때 사용할 이름 (선택): 저장할 파일 이름을 입력해 주세요 (예: GPU_Caps_Viewer.7z · 확장자는 원래 파일과 같게).";
                    // The note is shown only if the download name box is still empty.
                    ShowDownloadNameNote(true);
                    break;
                default:
                    // Covers the page URL and any unknown or empty field name.
                    cell = _websitePageUrl;
                    guide = "다운로드 페이지 주소: https:// (HTTPS가 없는 사이트는 http://)로 시작하는 공식 페이지인지 확인하세요.";
                    break;
            }
            // Hidden or unfocusable cells are left alone; an ArgumentException from
            // ScrollControlIntoView is ignored, so a failed scroll does not stop the status
            // update.
            if (cell != null && cell.Visible && cell.CanFocus)
            {
                cell.Focus();
                try
                {
                    _scroll.ScrollControlIntoView(cell);
                }
                catch (ArgumentException)
                {
                }
            }
            SetStatus("세부 설정을 펼쳤습니다 · " + guide);
        }

        /// <summary>설정 점검 보고서의 결과 항목에서 해당 입력 칸으로 이동한다. 실제로 보이는 칸에 포커스와 스크롤을 맞추고 true.</summary>
        internal bool GoToConfigField(string key)
        {
            // A null key is treated as "" and falls through to the fallback status, returning
            // false.
            string fieldKey = key ?? "";
            if (IsWebsiteSource)
            {
                // For a Website source, these five keys go through the Website failure path. It
                // records the key, unfolds the details and returns true without checking that
                // focus moved.
                switch (fieldKey)
                {
                    case "WebsitePageUrl":
                    case "WebsiteFileRegex":
                    case "WebsiteAllowedHosts":
                    case "WebsiteVersionRegex":
                    case "WebsiteDownloadFileName":
                        _websiteFailureField = fieldKey;
                        OpenWebsiteManualSettings();
                        return true;
                }
            }
            Control cell;
            switch (fieldKey)
            {
                case "Name": cell = _name; break;
                case "InstallPath": cell = _installPath; break;
                case "AssetRegex": cell = _assetPattern; break;
                case "ExcludeRegex": cell = _excludeRegex; break;
                case "VersionRegex": cell = _versionRegex; break;
                case "VersionExePath": cell = _versionExePath; break;
                case "Repo": cell = _githubRepo; break;
                case "ProcessName": cell = _processName; break;
                case "VersionRange": cell = _versionRange; break;
                case "DownloadFolder": cell = _downloadFolder; break;
                case "WebsiteHrefRegex": cell = _websiteHrefRegex; break;
                case "WebsiteLinkText": cell = _websiteLinkText; break;
                case "WebsiteLinkQueryValue": cell = _websiteLinkQueryValue; break;
                case "WebsiteVersionPageUrl": cell = _websiteVersionPageUrl; break;
                case "SourceForgePath": cell = _sourceForgePath; break;
                case "SourceForgeFileRegex": cell = _sourceForgeFileRegex; break;
                case "SourceForgeFolderVersionRegex": cell = _sourceForgeFolderVersionRegex; break;
                case "FileHorsePageUrl": cell = _fileHorsePageUrl; break;
                case "FileHorseVersionRegex": cell = _fileHorseVersionRegex; break;
                case "FileHorseOfficialPageUrl": cell = _fileHorseOfficialPageUrl; break;
                case "FileHorseOfficialHrefRegex": cell = _fileHorseOfficialHrefRegex; break;
                case "FileHorseDownloadFileName": cell = _fileHorseDownloadFileName; break;
                case "ChocolateyPayloadPath": cell = _chocolateyPayloadPath; break;
                case "PortableAppsFilePrefix": cell = _portableAppsFilePrefix; break;
                default: cell = null; break;
            }
            // A hidden cell is first unfolded in the Website details if its key starts with
            // "Website", then in the extra options if still hidden.
            if (cell != null && !cell.Visible)
            {
                // 접혀 숨은 칸에는 포커스도 스크롤도 못 준다 — 펼쳐서 보여 준다.
                if (fieldKey.StartsWith("Website", StringComparison.Ordinal))
                {
                    SetWebsiteDetailsOpen(true);
                }
                if (!cell.Visible)
                {
                    SetExtraOptionsOpen(true);
                }
            }
            if (cell != null && cell.Visible && cell.CanFocus)
            {
                cell.Focus();
                try
                {
                    _scroll.ScrollControlIntoView(cell);
                }
                catch (ArgumentException)
                {
                }
                SetStatus("설정 점검 결과의 칸으로 왔습니다: " + fieldKey);
                return true;
            }
            // Keys with no single cell get a status naming the [More] section where they are
            // edited; other unknown keys point to the editor in general.
            string where = fieldKey == "PreserveItems" || fieldKey == "DeleteItems" ? "[더 보기]의 보존 · 삭제 항목 관리"
                : (fieldKey == "RenameOriginal" || fieldKey == "RenameTarget" ? "[더 보기]의 이름 바꾸기"
                : (fieldKey == "ExpectedFiles" ? "[더 보기]의 설치 뒤 확인 파일" : "편집기"));
            SetStatus("설정 점검 결과의 칸 " + fieldKey + "은(는) " + where + "에서 바꿉니다.");
            return false;
        }

        /// <summary>
        /// Shows the download name note only when asked and the download file name box is empty. It
        /// does nothing if the visibility would not change; otherwise the row's width is applied
        /// again and the row redrawn so it fits the note.
        /// </summary>
        private void ShowDownloadNameNote(bool show)
        {
            if (_downloadNameNote == null || _downloadNameRow == null)
            {
                return;
            }
            bool visible = show && (_websiteDownloadFileName.Text ?? "").Trim().Length == 0;
            if (_downloadNameNote.Visible == visible)
            {
                return;
            }
            _downloadNameNote.Visible = visible;
            _downloadNameRow.ApplyWidth(_downloadNameRow.Width);
            _downloadNameRow.Invalidate();
        }

        internal bool DownloadNameNoteShown { get { return _downloadNameNote != null && _downloadNameNote.Visible; } }
        internal string DownloadNameNoteText { get { return _downloadNameNote == null ? "" : _downloadNameNote.Text; } }
        internal string WebsiteSummaryText { get { return _websiteSummary.Text; } }
        /// <summary>
        /// Same condition that makes ToggleWebsiteDetails jump to the failure field.
        /// </summary>
        internal bool WebsiteManualOpenVisible { get { return _websiteFailureText.Length > 0 || _websiteHelperDeclined; } }
        internal string WebsiteFailureField { get { return _websiteFailureField; } }

        /// <summary>지금 보이는 세부 설정의 제목들(행 순서대로).</summary>
        internal List<string> VisibleWebsiteCaptions()
        {
            // Works out visibility from the fold, version-mode and purpose flags rather than each
            // row's Visible property, using the same rules as ApplyWebsiteRowVisibility. Rows that
            // are neither CaptionRow nor ChoiceRow add nothing.
            var result = new List<string>();
            foreach (Control row in _websiteFoldRows)
            {
                bool shown = _websiteDetailsOpen
                    && (!_websiteVersionRegexRows.Contains(row) || _websiteVersionRegexShown)
                    && (_purpose != "VersionOnly" || !_websiteDownloadRows.Contains(row));
                if (!shown)
                {
                    continue;
                }
                CaptionRow caption = row as CaptionRow;
                if (caption != null && caption.Caption != null)
                {
                    result.Add(caption.Caption.Text);
                }
                ChoiceRow choice = row as ChoiceRow;
                if (choice != null && choice.Caption != null)
                {
                    result.Add(choice.Caption.Text);
                }
            }
            return result;
        }

        // 보이는 세부 설정 행을 위에서부터 나열하고, 드롭다운 행은 제목과 콤보의 세로 중앙 좌표를 함께 적는다.
        internal List<string> WebsiteRowsAsLaidOut()
        {
            var controls = new List<Control>();
            // Only visible fold rows are kept, taken in child order before sorting by screen
            // position.
            foreach (Control control in _websiteGroup.Controls)
            {
                if (_websiteFoldRows.Contains(control) && control.Visible)
                {
                    controls.Add(control);
                }
            }
            // Sorting by Top gives top-to-bottom order; rows with equal Top may come out in any
            // order.
            controls.Sort(delegate(Control a, Control b) { return a.Top.CompareTo(b.Top); });
            var result = new List<string>();
            foreach (Control control in controls)
            {
                CaptionRow caption = control as CaptionRow;
                ChoiceRow choice = control as ChoiceRow;
                if (caption != null && caption.Caption != null)
                {
                    result.Add(caption.Caption.Text);
                }
                else if (choice != null && choice.Caption != null)
                {
                    // Example: caption "Mode" with Top 10 and Height 20 gives caption.y=20; with
                    // no combo the line ends "|combo.y=-1" and the combo text is "".
                    result.Add(choice.Caption.Text + "|" + (choice.Combo == null ? "" : choice.Combo.Text)
                        + "|caption.y=" + (choice.Caption.Top + choice.Caption.Height / 2)
                        + "|combo.y=" + (choice.Combo == null ? -1 : choice.Combo.Top + choice.Combo.Height / 2));
                }
                else if (control is TextBox)
                {
                    result.Add("[box]");
                }
            }
            return result;
        }

        /// <summary>웹 원본 링크 선택 창을 연다. 고른 결과를 적용해 돌려주고, 취소하면 null.</summary>
        internal WebsiteSelection ShowWebsitePicker(WebsitePickerData data, Func<WebsiteLinkCandidate, string, System.Threading.Tasks.Task<WebsiteLinkProbeResult>> probe)
        {
            // The page text is stored first, so the version rule preview already uses this page
            // while the picker is open.
            if (data != null)
            {
                SetWebsitePageText(data.PageUrl, data.PageText);
            }
            // When the override is set, no dialog is shown; a non-null result is applied just as a
            // dialog choice would be.
            if (PickerOverride != null)
            {
                WebsiteSelection injected = PickerOverride(data);
                if (injected != null)
                {
                    ApplyWebsiteSelection(injected);
                }
                return injected;
            }
            // The dialog starts from the current version source, version regex, file regex and
            // allowed hosts, and is disposed when the block ends.
            using (WebsiteLinkPickerDialog picker = new WebsiteLinkPickerDialog(
                data,
                probe,
                ChoiceValue(_websiteVersionSource, "FileName"),
                _websiteVersionRegex.Text,
                _websiteFileRegex.Text,
                _websiteAllowedHosts.Text))
            {
                DialogResult result = picker.ShowDialog(FindForm());
                // Cancel, or OK without a selection, returns null and leaves the fields unchanged;
                // only the page text stored above remains.
                if (result != DialogResult.OK || picker.Selection == null)
                {
                    return null;
                }
                ApplyWebsiteSelection(picker.Selection);
                return picker.Selection;
            }
        }

        /// <summary>고른 링크 후보로 작성 중인 값을 채운다.</summary>
        internal void ApplyWebsiteSelection(WebsiteSelection selection)
        {
            // Overwrites the Website boxes with the selection, merges hosts and then refreshes
            // detection, the mode UI, the rule preview and the download summary. A null selection
            // changes nothing.
            if (selection == null)
            {
                return;
            }
            SelectChoice(_websiteVersionSource, selection.VersionSource == "PageText"
                ? "PageText" : "FileName");
            // The version regex box keeps its old text unless the selection is PageText with a
            // non-empty regex; the other boxes are overwritten even with empty values.
            if (selection.VersionSource == "PageText" && selection.VersionRegex.Length > 0)
            {
                _websiteVersionRegex.Text = selection.VersionRegex;
            }
            _websiteFileRegex.Text = selection.FileRegex;
            _websiteLinkText.Text = selection.LinkText;
            _websiteLinkQueryName.Text = selection.QueryName;
            _websiteLinkQueryValue.Text = selection.QueryValue;
            _websiteHrefRegex.Text = selection.HrefRegex;
            _websiteDownloadFileName.Text = selection.DownloadFileName;
            // Resets the extra fields to an empty dictionary, so WebsiteExtraField returns "" for
            // every name afterwards.
            _websiteExtraFields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (selection.AddHosts.Count > 0)
            {
                // Hosts are only merged into the existing list, never replaced, and only when the
                // selection adds some.
                _websiteAllowedHosts.Text = WebsiteSelectorBuilder.MergeHosts(_websiteAllowedHosts.Text, selection.AddHosts);
            }
            SetWebsiteDetection(selection.Version, selection.FileName);
            UpdateWebsiteModeUi();
            // The preview is run immediately below, so the pending timer run is dropped and the
            // status message reads a fresh result.
            _websiteRuleTimer.Stop();
            UpdateWebsiteVersionRulePreview();
            UpdateDownloadFileSummary();
            string message = "링크 선택 규칙을 만들었습니다 (저장 전): " + selection.MethodSummary;
            // For PageText selections the message reports the version from the rule preview just
            // computed, flagging Multiple as needing a check.
            if (selection.VersionSource == "PageText" && selection.VersionRegex.Length > 0)
            {
                message += " · 현재 감지 버전: "
                    + (_websiteRulePreview.State == VersionRulePreviewState.Found
                        || _websiteRulePreview.State == VersionRulePreviewState.Multiple
                        ? _websiteRulePreview.Version
                            + (_websiteRulePreview.State == VersionRulePreviewState.Multiple ? " (여러 버전 일치 · 확인 필요)" : "")
                        : "찾지 못함 (버전 찾기 규칙을 확인하세요)");
            }
            if (selection.AddHosts.Count > 0)
            {
                message += " · 허용 호스트 추가: " + string.Join(", ", selection.AddHosts.ToArray());
            }
            if (selection.Notes.Count > 0)
            {
                message += " · " + string.Join(" / ", selection.Notes.ToArray());
            }
            SetStatus(message);
        }

        /// <summary>창을 띄우지 않고 선택 결과를 돌려주는 훅. null을 돌려주면 취소로 본다.</summary>
        internal Func<WebsitePickerData, WebsiteSelection> PickerOverride { get; set; }

        /// <summary>안내창 표시 훅.</summary>
        internal Func<WebsiteHelperDialog, DialogResult> WebsiteHelperShowOverride { get; set; }
    }
}

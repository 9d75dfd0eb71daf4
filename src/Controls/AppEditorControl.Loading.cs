/*
 * Loads one app's settings dictionary into the editor, tracks whether the user has changed it,
 * runs a cancellable "preparation" mode and decides whether saving is allowed. LoadApp copies the
 * dictionary into _sourceApp, fills every field through LoadValues, and then records a baseline
 * snapshot built from BuildApp. IsDirty compares later snapshots against that baseline. ReloadApp
 * reuses LoadApp but keeps the baseline and the load generation, so edits still count as changes.
 * SaveBlocker is the single validation source: UpdateSaveGate uses it for the button and hint, and
 * RequestSave uses it before raising SaveRequested. BeginPreparation and EndPreparation are meant
 * to be paired, and UpdateSaveGate reads the preparation state they set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using PortableManager.App.Infrastructure;
using PortableManager.App.Engine;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Does nothing while no app is loaded, so the button keeps its previous state. Otherwise
        /// it enables the button only when BuildCurrentSourceUrl gives a non-blank address, and it
        /// writes Enabled only when the value actually changes.
        /// </summary>
        void RefreshSourcePageButton()
        {
            if (_sourceApp == null) return;
            bool enable = !string.IsNullOrWhiteSpace(BuildCurrentSourceUrl());
            if (_openSourcePage.Enabled != enable) _openSourcePage.Enabled = enable;
        }
        ///<summary>회귀 시험용 — 출처 페이지 버튼이 현재 어떤 상태인지 본다.</summary>
        internal string SourcePageButtonText { get { return _openSourcePage.Text; } }
        internal bool SourcePageButtonEnabled { get { return _openSourcePage.Enabled; } }
        ///<summary>회귀 시험용 — 버튼이 노릴 주소를 따로 만들지 않는지 확인한다.</summary>
        internal string CurrentSourceUrl { get { return BuildCurrentSourceUrl(); } }
        /// <summary>
        /// A null assignment becomes an empty string, so Text is never set to null.
        /// </summary>
        public string EmptyText { get { return _emptyState.Text; } set { _emptyState.Text = value ?? ""; } }
        public string RuntimeRoot { get { return _runtimeRoot; } set { _runtimeRoot = value ?? ""; } }
        /// <summary>
        /// A null value falls back to the default save label. The button is resized to the new text
        /// and the footer is laid out again, because the button's width can change.
        /// </summary>
        public string SaveButtonText { get { return _save.Text; } set { _save.Text = value ?? "저장"; _save.FitWidth(); LayoutFooter(); } }
        /// <summary>폼이 잘못된 파일을 받지 않도록 실제 입력칸의 프로그램 이름을 빈칸 없이 제공한다.</summary>
        public string ProgramNameText { get { return (_name.Text ?? "").Trim(); } }
        ///<summary>넓은 화면에서 설정 칸이 두 열로 나뉘었는지 — 회귀 시험이 두 상태를 확인한다.</summary>
        internal bool TwoColumnLayout { get { return _twoColumns; } }
        ///<summary>폼이 미리 산출한 기본 설치 폴더를 칸에 넣어 준다 · 사용자 입력을 덮어쓰지 않게 폼 쪽에서만 부른다.</summary>
        public void SetInstallPath(string path) { _installPath.Text = path ?? ""; }
        public string InstallPathText { get { return (_installPath.Text ?? "").Trim(); } }
        /// <summary>불러오기 세대 — 폼의 비동기 작업이 컨트롤을 다시 채운 불러오기를 구분할 때 쓴다.</summary>
        internal int LoadGeneration { get { return _loadGeneration; } }
        /// <summary>불러온 뒤 변경됐는지.</summary>
        public bool IsDirty
        {
            get
            {
                // With no app loaded, nothing counts as changed. Otherwise the category text is
                // compared first and then the full settings snapshot, both ordinally, so even a
                // change in letter case counts as a change.
                if (_sourceApp == null) return false;
                if (!String.Equals(CategoryText, _baselineCategory, StringComparison.Ordinal)) return true;
                return !String.Equals(EditorSnapshot.Of(BuildApp(), ""), _baselineSettings, StringComparison.Ordinal);
            }
        }
        /// <summary>사용자 설정을 불러오거나 저장한 직후 — 그 상태가 변경이 아닌 기준이 된다.</summary>
        public void MarkClean()
        {
            // With nothing loaded, the baselines are simply emptied; IsDirty already returns false
            // in that case.
            if (_sourceApp == null)
            {
                _baselineSettings = "";
                _baselineCategory = "";
                _categoryBaselinePending = false;
                return;
            }
            // Takes the current field values as the new unchanged state and clears the pending
            // flag that LoadApp sets.
            _baselineSettings = EditorSnapshot.Of(BuildApp(), "");
            _baselineCategory = CategoryText;
            _categoryBaselinePending = false;
        }
        /// <summary>검사가 만든 값을 채운 직후 — 사용자 편집이 변경으로 남도록 기준과 세대를 유지한다.</summary>
        public void ReloadApp(IDictionary<string, object> app)
        {
            // A null app, or an editor with nothing loaded, goes through a plain LoadApp, which
            // resets the baseline and advances the generation. Otherwise the baseline, category,
            // pending flag and generation are saved, the app is loaded with _reloadingApp set, and
            // those values are put back. For example, generation 5 becomes 6 inside LoadApp and is
            // restored to 5, so async work tagged with 5 still matches.
            if (app == null || _sourceApp == null) { LoadApp(app); return; }
            var savedBaseline = _baselineSettings; var savedCategory = _baselineCategory;
            var savedPending = _categoryBaselinePending; var savedGeneration = _loadGeneration;
            _reloadingApp = true;
            // The flag is cleared in finally, so it drops even if LoadApp throws. While it is set,
            // LoadValues keeps per-session state such as the promote tree, the pre-release memory,
            // the website details and the extra-options fold.
            try { LoadApp(app); } finally { _reloadingApp = false; }
            _baselineSettings = savedBaseline; _baselineCategory = savedCategory;
            _categoryBaselinePending = savedPending; _loadGeneration = savedGeneration;
        }
        public void SetBusy(bool busy, string status)
        {
            // Disables the whole control, including every child, while busy, and shows the status
            // text.
            Enabled = !busy;
            SetStatus(status);
        }
        /// <summary>버튼 한 번으로 끊을 수 있는 준비 작업이 도는 동안 true다.</summary>
        internal bool IsPreparing { get { return _preparationCancel != null; } }
        /// <summary>
        /// 버튼 한 번으로 끊을 수 있는 준비 작업을 켠다 — 저장·견본·전환 같은 경로를 닫고, 취소 버튼과 Esc만 열린다.
        /// </summary>
        internal void BeginPreparation(string status, Action cancel)
        {
            // A callback is required because both CancelPreparation and LoadApp invoke it.
            if (cancel == null) throw new ArgumentNullException("cancel");
            // The verify state and the cancel tooltip are captured only on the first Begin. A
            // second Begin without an End would otherwise save the already-disabled state, and
            // EndPreparation would then restore it.
            if (_preparationCancel == null)
            {
                _verifyEnabledBefore = _verify.Enabled;
                _cancelToolTipBefore = _toolTip.GetToolTip(_cancel) ?? "";
            }
            _preparationCancel = cancel;
            // Settings input, verify and save are switched off. Only the relabelled cancel button
            // stays usable.
            _layout.Enabled = false;
            _verify.Enabled = false;
            _save.Enabled = false;
            _cancel.Text = PreparationCancelText;
            _cancel.FitWidth();
            _toolTip.SetToolTip(_cancel, "폴더 목록 준비만 멈추고 편집 화면으로 돌아갑니다. 편집 중인 설정은 그대로 남습니다. (Esc)");
            LayoutFooter();
            SetStatus(status);
        }
        /// <summary>
        /// 준비 작업을 끝낸다 — 취소 버튼 글·설명·켜진 요소를 원래대로 돌리고 저장 버튼은 “저장해도 되는지”로 다시 정한다.
        /// </summary>
        internal void EndPreparation(string status)
        {
            // Everything is restored only when preparation is active, so a repeated End changes
            // nothing except the status. _preparationCancel is cleared before UpdateSaveGate runs,
            // because the gate keeps the save button disabled while that field is set. Save is
            // recomputed from the blockers rather than restored.
            if (_preparationCancel != null)
            {
                _preparationCancel = null;
                _layout.Enabled = true;
                _verify.Enabled = _verifyEnabledBefore;
                _cancel.Text = "취소";
                _cancel.FitWidth();
                _toolTip.SetToolTip(_cancel, _cancelToolTipBefore);
                UpdateSaveGate();
                LayoutFooter();
            }
            // A null status leaves the current status text untouched. LoadApp relies on this.
            if (status != null) SetStatus(status);
        }
        /// <summary>진행 중인 준비 작업을 멈추게 한다 — 취소 누르기·Esc가 이 한 종류뿐이라 다른 버튼과 섞이지 않는다.</summary>
        internal bool CancelPreparation()
        {
            // Invokes the callback but does not end preparation itself. Returns false when no
            // preparation is running, so the caller can tell whether cancel or Esc was consumed.
            Action cancel = _preparationCancel;
            if (cancel == null) return false;
            cancel();
            return true;
        }
        internal string CancelButtonText { get { return _cancel.Text; } }
        internal bool CancelButtonEnabled { get { return _cancel.Enabled; } }
        internal bool SaveButtonEnabledNow { get { return _save.Enabled; } }
        /// <summary>준비 작업이 도는 동안 꺼진다.</summary>
        internal bool SettingsInputEnabled { get { return _layout.Enabled; } }
        internal void PressCancelButton() { _cancel.PerformClick(); }
        /// <summary>
        /// The tone is derived from the text itself, and the tooltip mirrors the full text, which
        /// may be cut off in the label.
        /// </summary>
        public void SetStatus(string status)
        {
            _status.Text = status ?? "";
            _status.Tone = StatusToneLabel.ToneOf(_status.Text);
            _toolTip.SetToolTip(_status, _status.Text);
            // Only for a loaded website source with a summary panel: statuses that start with one
            // of the website test or check prefixes update the website state. An error tone
            // records a failure. A success tone clears a recorded failure only when one exists,
            // and marks the state as passed but unsaved. Any other status leaves the website state
            // alone.
            if (_sourceApp != null && IsWebsiteSource && _websiteSummary != null)
            {
                var text = _status.Text; bool websiteTest = text.StartsWith("파일 찾기 테스트", StringComparison.Ordinal) || text.StartsWith("버전 확인 테스트", StringComparison.Ordinal) || text.StartsWith("확인 오류", StringComparison.Ordinal);
                if (websiteTest && _status.Tone == StatusTone.Error) NoteWebsiteFailure(text);
                else if (websiteTest && _status.Tone == StatusTone.Success && _websiteFailureText.Length > 0) { _websiteFailureField = ""; _websiteFailureText = ""; ShowDownloadNameNote(false); _websiteState = "테스트 통과 · 저장 전"; UpdateWebsiteSummary(); }
            }
        }
        /// <summary>
        /// Returns null when no app is loaded. Otherwise it copies only the requested names that
        /// exist in the loaded app, using case-insensitive keys; a name that repeats lands on the
        /// same key.
        /// </summary>
        public IDictionary<string, object> SourceValues(IEnumerable<string> names)
        {
            if (_sourceApp == null) return null;
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in names) { object value; if (_sourceApp.TryGetValue(name, out value)) values[name] = value; }
            return values;
        }
        internal string StatusTextValue { get { return _status.Text; } }
        internal StatusTone StatusToneValue { get { return _status.Tone; } }
        internal bool VerifyHighlighted { get { return _verify.Highlighted; } }
        public void LoadApp(IDictionary<string, object> app)
        {
            // The generation advances first, so async work started for the previous app can see
            // that the editor was refilled.
            _loadGeneration++;
            // Running preparation is ended with a null status before its captured callback is
            // invoked. Any exception from the callback is discarded so the load continues.
            if (_preparationCancel != null)
            {
                var cancel = _preparationCancel;
                EndPreparation(null);
                try { cancel(); } catch { }
            }
            // A null app clears the loaded data and baselines, hides the editor parts, shows the
            // empty-state label, resets scrolling and re-enables the control.
            if (app == null)
            {
                _sourceApp = null;
                _aggregatorSummary = null;
                _chocolateyAnalysis = null;
                _baselineSettings = "";
                _baselineCategory = "";
                _categoryBaselinePending = false;
                _layout.Visible = false;
                _scroll.Visible = false;
                _footer.Visible = false;
                _emptyState.Visible = true;
                _emptyState.BringToFront();
                _scroll.AutoScrollPosition = new Point(0, 0);
                Enabled = true;
                Invalidate(true);
                return;
            }
            // Entries are copied into a new case-insensitive dictionary, so later changes such as
            // SetPurpose edit only this copy. Input keys that differ only by case make this
            // constructor throw.
            _sourceApp = new Dictionary<string, object>(app, StringComparer.OrdinalIgnoreCase);
            // 값을 채우는 동안 배치를 멈춰 두고 끝난 뒤 한 번에 다시 배치한다.
            _layout.SuspendLayout(); _leftColumn.SuspendLayout(); _rightColumn.SuspendLayout();
            // The flag stays true only while fields are filled. The finally block clears it and
            // resumes layout in reverse order even if LoadValues throws; the real layout pass
            // happens later in LayoutColumns.
            _loadingValues = true;
            try { LoadValues(); }
            finally { _loadingValues = false; _rightColumn.ResumeLayout(false); _leftColumn.ResumeLayout(false); _layout.ResumeLayout(false); }
            _emptyState.Visible = false;
            _scroll.Visible = true;
            _footer.Visible = true;
            _layout.Visible = true;
            _scroll.BringToFront();
            Enabled = true;
            _scroll.AutoScrollPosition = new Point(0, 0);
            LayoutColumns();
            // The baseline is taken after every field is filled, so a freshly loaded app is not
            // dirty. The pending flag stays set until MarkClean.
            _baselineSettings = EditorSnapshot.Of(BuildApp(), "");
            _baselineCategory = CategoryText;
            _categoryBaselinePending = true;
        }
        /// <summary>
        /// The order matters here. The source type drives group visibility and install-mode choices
        /// before values are selected. The Chocolatey branch later overrides the install-mode
        /// selection. ApplyPurposeLayout needs _purpose to be already set. The source-page button
        /// is refreshed last, after every field it reads has been filled.
        /// </summary>
        void LoadValues()
        {
            string source = EngineData.String(_sourceApp, "SourceType", "");
            string providerId = ProviderId(_sourceApp, source);
            // Shows just the source, or "source · id" when the provider id is not empty.
            _providerSummary.Text = source + (providerId.Length == 0 ? "" : " · " + providerId);
            UpdateProviderGroupVisibility(source);
            _name.Text = EngineData.String(_sourceApp, "Name", "");
            String storedCategory = EngineData.String(_sourceApp, "Category", "미분류");
            SelectEditableChoice(_category, storedCategory);
            _installPath.Text = EngineData.String(_sourceApp, "InstallPath", "");
            // 이전 항목의 “인식” 결과는 버린다.
            _pendingExternal = null; _pendingExternalPath = "";
            UpdateRecognizeHint();
            // Choices are rebuilt for the source before the stored choice is selected, so that
            // choice can exist in the list.
            SetInstallModeChoices(IsChocolatey(source));
            _installModeLoadedChoice = InstallModeChoiceOf(_sourceApp);
            SelectChoice(_installMode, _installModeLoadedChoice);
            _assetPattern.Text = RuleText(_sourceApp, "AssetRegex", "*");
            _processName.Text = EngineData.String(_sourceApp, "ProcessName", "");
            _cleanInstall.Checked = EngineData.Boolean(_sourceApp, "CleanInstall", false);
            _moveDirUp.Checked = EngineData.Boolean(_sourceApp, "MoveDirUp", false);
            // 한 단계 위로 올리기 폴더 — 칸을 채운 뒤 이름이 있으면 짝꿍 체크를 켠다.
            string promote = EngineData.String(_sourceApp, "PromoteFolder", "");
            _promoteFolder.Text = promote;
            // The check follows the trimmed name: "  " leaves it unchecked but keeps the text as
            // stored.
            _promoteFolderCheck.Checked = promote.Trim().Length > 0;
            // 다시 불러오기가 아니면 “설치 후 위치 확인” 폴더 트리를 비운다.
            if (!_reloadingApp) { _promoteTree = null; _promoteTreeKey = ""; }
            ApplyPromoteFolderRows();
            UpdatePromoteFolderExample();
            _installerExtract.Checked = EngineData.Boolean(_sourceApp, "InstallerExtract", false);
            // The stored folder list is shown as one line joined with "; ".
            _createFolders.Text = string.Join("; ", ListValues(EngineData.List(_sourceApp, "CreateFolders")).ToArray());
            SelectArchivePasswordChoice(EngineData.String(_sourceApp, "ArchivePasswordMode", ""));
            // A stored password is never shown. The input starts empty and is enabled only in the
            // "Stored" mode.
            _archivePasswordInput.Text = "";
            _archivePasswordInput.Enabled = ChoiceValue(_archivePasswordMode, "") == "Stored";
            _downloadFolder.Text = EngineData.String(_sourceApp, "DownloadFolder", "");
            _installerNoVersion.Checked = EngineData.Boolean(_sourceApp, "InstallerNoVersion", false);
            _purpose = AppPurposes.Normalize(EngineData.String(_sourceApp, "Purpose", ""));
            _helperExpectedFiles = null; _helperDuplicateChoice = null;
            _preserveItems = PathListValues(EngineData.List(_sourceApp, "PreserveItems"));
            _deleteItems = PathListValues(EngineData.List(_sourceApp, "DeleteItems"));
            _renameOriginal = EngineData.String(_sourceApp, "RenameOriginal", "").Trim();
            _renameTarget = EngineData.String(_sourceApp, "RenameTarget", "").Trim();
            SelectChoice(_assetPatternMode, EngineData.String(_sourceApp, "AssetPatternMode", "Wildcard"));
            _excludeRegex.Text = EngineData.String(_sourceApp, "ExcludeRegex", "");
            _versionRegex.Text = EngineData.String(_sourceApp, "VersionRegex", "");
            _includePreRelease.Checked = EngineData.Boolean(_sourceApp, "IncludePreRelease", false);
            // 시험판 포함 여부를 용도별로 기억한다 — 새로 불러온 앱이면 이전 편집 화면의 기억을 지운다.
            if (!_reloadingApp) _preReleaseByPurpose.Clear();
            // Records the loaded purpose's pre-release value. On a reload, the values remembered
            // for other purposes survive because the clear above is skipped.
            _preReleaseByPurpose[_purpose ?? ""] = _includePreRelease.Checked;
            _selectHighestAssetVersion.Checked = EngineData.Boolean(_sourceApp, "SelectHighestAssetVersion", false);
            _allowDowngrade.Checked = EngineData.Boolean(_sourceApp, "AllowDowngrade", false);
            LoadProgramPatch(EngineData.String(_sourceApp, "PortablePrepare", ""));
            _useExeVersion.Checked = EngineData.Boolean(_sourceApp, "UseExeVersion", false);
            _versionExePath.Text = EngineData.String(_sourceApp, "VersionExePath", "");
            _versionRange.Text = EngineData.String(_sourceApp, "VersionRange", "");
            SelectChoice(_githubVersionSource, EngineData.String(_sourceApp, "GitHubVersionSource", "").Trim());
            _githubRepo.Text = EngineData.String(_sourceApp, "Repo", "");
            _wingetPackageId.Text = EngineData.String(_sourceApp, "WinGetPackageId", "");
            SelectChoice(_wingetArchitecture, EngineData.String(_sourceApp, "WinGetArchitecture", ""));
            SelectChoice(_wingetInstallerType, EngineData.String(_sourceApp, "WinGetInstallerType", ""));
            SelectChoice(_wingetScope, EngineData.String(_sourceApp, "WinGetScope", ""));
            _wingetLocale.Text = EngineData.String(_sourceApp, "WinGetLocale", "");
            _scoopBucket.Text = EngineData.String(_sourceApp, "ScoopBucket", "main");
            _scoopBucketRepo.Text = EngineData.String(_sourceApp, "ScoopBucketRepo", "");
            _scoopManifest.Text = EngineData.String(_sourceApp, "ScoopManifest", "");
            SelectChoice(_scoopArchitecture, EngineData.String(_sourceApp, "ScoopArchitecture", "x64"));
            UpdateScoopInfo();
            // The Scoop advanced section opens only for a Scoop source whose manifest field is
            // blank.
            SetScoopAdvancedOpen(source.Equals("Scoop", StringComparison.OrdinalIgnoreCase) && (_scoopManifest.Text ?? "").Trim().Length == 0);
            _portableAppsFolder.Text = EngineData.String(_sourceApp, "PortableAppsFolder", "");
            _portableAppsFilePrefix.Text = EngineData.String(_sourceApp, "PortableAppsFilePrefix", "");
            _portableAppsAllowOnlineInstaller.Checked = EngineData.Boolean(_sourceApp, "PortableAppsAllowOnlineInstaller", false);
            _sourceForgeProject.Text = EngineData.String(_sourceApp, "SourceForgeProject", "");
            _sourceForgePath.Text = EngineData.String(_sourceApp, "SourceForgePath", "");
            _sourceForgeFileRegex.Text = EngineData.String(_sourceApp, "SourceForgeFileRegex", "");
            _sourceForgeFolderVersionRegex.Text = EngineData.String(_sourceApp, "SourceForgeFolderVersionRegex", "");
            _websitePageUrl.Text = EngineData.String(_sourceApp, "WebsitePageUrl", "");
            _websiteVersionPageUrl.Text = EngineData.String(_sourceApp, "WebsiteVersionPageUrl", "");
            _websiteFileRegex.Text = EngineData.String(_sourceApp, "WebsiteFileRegex", "");
            _websiteAllowedHosts.Text = EngineData.String(_sourceApp, "WebsiteAllowedHosts", "");
            // Any stored value other than PageText (ignoring case and spaces) selects FileName.
            SelectChoice(_websiteVersionSource, EngineData.String(_sourceApp, "WebsiteVersionSource", "").Trim().Equals("PageText", StringComparison.OrdinalIgnoreCase) ? "PageText" : "FileName");
            _websiteVersionRegex.Text = EngineData.String(_sourceApp, "WebsiteVersionRegex", "");
            _websiteLinkText.Text = EngineData.String(_sourceApp, "WebsiteLinkText", "");
            _websiteLinkQueryName.Text = EngineData.String(_sourceApp, "WebsiteLinkQueryName", "");
            _websiteLinkQueryValue.Text = EngineData.String(_sourceApp, "WebsiteLinkQueryValue", "");
            _websiteHrefRegex.Text = EngineData.String(_sourceApp, "WebsiteHrefRegex", "");
            _websiteDownloadFileName.Text = EngineData.String(_sourceApp, "WebsiteDownloadFileName", "");
            // Website detection results and the rule timer are reset on every load. Details,
            // state, failure notes and the declined flag are reset only on a fresh load.
            _websiteExtraFields = null;
            _websiteDetectedVersion = ""; _websiteDetectedFile = ""; _websitePageText = ""; _websitePageTextUrl = "";
            _websiteRuleTimer.Stop();
            if (!_reloadingApp) { _websiteDetailsOpen = false; _websiteDetectionPage = ""; _websiteState = ""; _websiteFailureField = ""; _websiteFailureText = ""; ShowDownloadNameNote(false); _websiteHelperDeclined = false; }
            UpdateWebsiteModeUi(); UpdateWebsiteFoldUi();
            _fileHorsePageUrl.Text = EngineData.String(_sourceApp, "FileHorsePageUrl", "");
            _fileHorseVersionRegex.Text = EngineData.String(_sourceApp, "FileHorseVersionRegex", "");
            _fileHorseOfficialPageUrl.Text = EngineData.String(_sourceApp, "FileHorseOfficialPageUrl", "");
            _fileHorseOfficialHrefRegex.Text = EngineData.String(_sourceApp, "FileHorseOfficialHrefRegex", "");
            _fileHorseOfficialAllowedHosts.Text = EngineData.String(_sourceApp, "FileHorseOfficialAllowedHosts", "");
            _fileHorseDownloadFileName.Text = EngineData.String(_sourceApp, "FileHorseDownloadFileName", "");
            // 집계 사이트 카드를 지금 항목의 값으로 다시 채운다.
            RestoreAggregatorCard(source);
            _chocolateyPackageId.Text = EngineData.String(_sourceApp, "ChocolateyPackageId", "");
            _chocolateyPayloadPath.Text = EngineData.String(_sourceApp, "ChocolateyPayloadPath", "");
            _chocolateyPreferCliQuery.Checked = EngineData.Boolean(_sourceApp, "ChocolateyPreferCliQuery", true);
            string storedPayloadMode = EngineData.String(_sourceApp, "ChocolateyPayloadMode", InstallModeArchive);
            // Carried mode is "SingleFile" only when the normalized stored payload mode is exactly
            // that; anything else becomes InstallModeArchive.
            _payloadModeCarried = ChocolateyInstallMode.NormalizePayloadMode(storedPayloadMode) == "SingleFile" ? "SingleFile" : InstallModeArchive;
            _chocolateyStoredInstallMode = ChocolateyInstallMode.NormalizeInstallMode(EngineData.String(_sourceApp, "InstallMode", "Auto"));
            // An install mode that normalizes to empty is treated as "Auto".
            if (_chocolateyStoredInstallMode.Length == 0) _chocolateyStoredInstallMode = "Auto";
            _chocolateyStoredPayloadMode = ChocolateyInstallMode.NormalizePayloadMode(storedPayloadMode);
            _chocolateyStoredPayloadPath = (_chocolateyPayloadPath.Text ?? "").Trim();
            _chocolateyShownInstallMode = "";
            // For Chocolatey, the shown mode is derived from the stored install mode, payload mode
            // and payload path together, and it replaces the selection made earlier from
            // InstallModeChoiceOf.
            if (IsChocolatey(source)) { _chocolateyShownInstallMode = ChocolateyInstallMode.Displayed(_chocolateyStoredInstallMode, _chocolateyStoredPayloadMode, _chocolateyStoredPayloadPath); SelectChoice(_installMode, _chocolateyShownInstallMode); }
            UpdateManageButtons();
            if (!_reloadingApp) _extraOptionsOpen = false;
            _extractExtraHolding = false;
            UpdateExtractExtraState();
            ApplyPurposeLayout();
            SetStatus("");
            // 출처 페이지 버튼을 지금 값에 맞춘다.
            RefreshSourcePageButton();
        }
        /// <summary>
        /// An empty purpose shows the folder and install sections. "Installer" shows the download
        /// section. "VersionOnly" hides the download summary and the files group; this method only
        /// ever hides the files group and never shows it again.
        /// </summary>
        void ApplyPurposeLayout()
        {
            bool policy = _purpose.Length == 0;
            _folderSection.Visible = policy;
            _installSection.Visible = policy;
            ApplyExtraOptionsVisibility();
            _downloadSection.Visible = _purpose == "Installer";
            _downloadFileSummary.Visible = _purpose != "VersionOnly";
            UpdateDownloadFileSummary();
            // 버전 확인 용도에서는 파일을 받지 않으니 파일 칸을 숨긴다.
            if (_purpose == "VersionOnly") _filesGroup.Visible = false;
            ApplyWebsiteRowVisibility();
            UpdateWebsiteSummary();
            bool versionPurpose = _purpose == "VersionOnly";
            string testLabel = versionPurpose ? "버전 확인 테스트" : "파일 찾기 테스트";
            // The verify label, its minimum width and its tooltip change only when the label text
            // differs. The width is the bold-font text width plus Theme.S(2), so the button fits
            // the longer label.
            if (_verify.Text != testLabel) { _verify.Text = testLabel; _verify.MinTextWidth = TextRenderer.MeasureText(testLabel, Theme.BodyBoldFont, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(2); _verify.FitWidth(); _toolTip.SetToolTip(_verify, versionPurpose ? "저장하지 않고 출처에서 온라인 버전만 확인합니다. 메인 DB가 설정돼 있으면 그 DB의 현재 버전을 읽어 함께 보여 주고 비교합니다. (받을 파일은 고르지 않음 · Chocolatey는 버전을 읽으려고 패키지를 받을 수 있음 · 설정 저장 안 함)" : "저장하지 않고 다운로드 출처에서 최신 버전과 지금 설정에 맞는 받을 파일을 찾아봅니다. Website는 이어서 다운로드 링크 후보를 보여 주고, 하나를 고르면 링크 선택 규칙을 그 링크로 바꿉니다. (온라인 확인 · 설치·저장 안 함)"); LayoutFooter(); }
            // The gate is re-evaluated because several blockers depend on the purpose.
            UpdateSaveGate();
        }
        /// <summary>저장하기 전에 문제를 먼저 알려 준다. 켜졌지만 비어 있거나 바른 형식이 아닌 항목이 이런 문제다.</summary>
        internal string SaveBlocker()
        {
            // 버전 범위가 지금 파서가 읽는 형식이 아니면 “제한 적용됨”으로 보이다가 다운로드할 때 문제가 된다 — 저장하기 전에 막는다.
            if (_sourceApp != null && _versionRange != null && !WebsiteHelperDialog.RangeAccepted(_versionRange.Text)) return "버전 범위 형식이 올바르지 않습니다 · 예: 6 (6 계열만) · 6.4 · 6.x · 6~7 · 비우면 제한 없음.";
            // 한 단계 위로 올리기(정책 전용)도 저장에서 막는다 — 켜졌는데 이름이 비면 올리는 단계가 실패해 설치 전체가 막힌다.
            string promoteProblem;
            // Checked only for the empty (policy) purpose with the promote box ticked. Any
            // non-empty problem text from PromoteFolderProblem is returned as the blocker.
            if (_sourceApp != null && _promoteFolderCheck != null && _purpose.Length == 0 && _promoteFolderCheck.Checked) { promoteProblem = PromoteFolderProblem(_promoteFolder.Text); if (promoteProblem.Length > 0) return promoteProblem; }
            // The checks below apply only to website sources; every other loaded source passes
            // once the range and promote checks pass.
            if (_sourceApp == null || !IsWebsiteSource) return "";
            var page = (_websitePageUrl.Text ?? "").Trim();
            bool versionOnly = _purpose == "VersionOnly";
            bool pageTextVersion = ChoiceValue(_websiteVersionSource, "FileName") == "PageText";
            var fileRule = (_websiteFileRegex.Text ?? "").Trim();
            // 버전을 페이지 문구에서 읽으면 버전 찾기 규칙만, “버전은 파일 이름에 없음”이면 규칙 없이, 그 밖에는 파일·링크 규칙 중 하나에 버전 자리가 있어야 한다.
            bool hasVersion;
            // VersionOnly or a PageText version source needs a version group in the version rule.
            // An Installer with the no-version box ticked needs none. Otherwise any one of six
            // file or link rules, from the main fields or the extra steps, must have one. For
            // example, "app-(?<version>[\d.]+)\.zip" as the file rule is enough.
            if (versionOnly || pageTextVersion) hasVersion = HasVersionGroup(_websiteVersionRegex.Text);
            else if (_purpose == "Installer" && _installerNoVersion.Checked) hasVersion = true;
            else hasVersion = HasVersionGroup(fileRule) || HasVersionGroup(_websiteHrefRegex.Text)
                  || HasVersionGroup(WebsiteExtraValue("WebsiteStepFileRegex")) || HasVersionGroup(WebsiteExtraValue("WebsiteStepHrefRegex"))
                  || HasVersionGroup(WebsiteExtraValue("WebsiteStep2FileRegex")) || HasVersionGroup(WebsiteExtraValue("WebsiteStep2HrefRegex"));
            if (page.Length == 0) return hasVersion ? "공식 페이지 주소를 먼저 입력하세요." : "공식 페이지 주소와 버전 확인 방법을 먼저 설정하세요. Website 설정 도우미를 쓰거나 'Website 세부 설정'에서 직접 입력하세요.";
            System.Uri pageUri;
            if (page.Length > 4096 || !Uri.TryCreate(page, UriKind.Absolute, out pageUri) || !String.Equals(pageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) && !String.Equals(pageUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)) return "공식 페이지 주소는 https:// (HTTPS가 없는 사이트는 http://)로 시작하는 주소여야 합니다.";
            // With a valid page and a version source, nothing blocks. The remaining messages pick
            // the most specific missing piece by purpose, version source and file rule.
            if (hasVersion) return "";
            if (versionOnly) return "버전 확인 방법(페이지의 버전 문구)을 먼저 정하세요 · Website 설정 도우미로 고르거나 'Website 세부 설정'에서 '버전 찾기 규칙'을 입력하세요.";
            if (pageTextVersion) return "'버전 찾기 규칙'을 먼저 입력하세요 · Website 설정 도우미로 만들거나 'Website 세부 설정'에서 직접 입력하세요.";
            if (fileRule.Length <= 0) return "버전 확인 방법(받을 파일과 그 버전을 찾는 규칙)을 먼저 정하세요 · Website 설정 도우미를 쓰거나 'Website 세부 설정'에서 '다운로드 파일 규칙'을 입력하세요.";
            return "다운로드 파일 규칙에 버전 자리((?<version>...))가 없습니다 · 버전 확인 방법을 먼저 설정하세요.";
        }
        /// <summary>
        /// First a cheap ordinal text check for "(?&lt;version&gt;", then the pattern is compiled
        /// with a one-second match timeout to confirm a real group named "version". A blank
        /// pattern, one over 2048 characters, an invalid one such as "(?&lt;version&gt;\d+", or the
        /// (?'version') spelling all give false.
        /// </summary>
        static bool HasVersionGroup(string pattern)
        {
            string p = (pattern ?? "").Trim();
            if (p.Length == 0 || p.Length > 2048 || p.IndexOf("(?<version>", StringComparison.Ordinal) < 0) return false;
            try { return Array.IndexOf(new Regex(p, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)).GetGroupNames(), "version") >= 0; }
            catch (ArgumentException) { return false; }
        }
        ///<summary>Website 추가 단계 값 — 편집 중인 값이 있으면 그것을, 없으면 불러온 앱의 값을 읽는다.</summary>
        string WebsiteExtraValue(string field) { string value; return _websiteExtraFields != null && _websiteExtraFields.TryGetValue(field, out value) ? (value ?? "") : EngineData.String(_sourceApp, field, ""); }
        void UpdateSaveGate()
        {
            // Returns early while the save button or hint is not yet created.
            if (_save == null || _saveHint == null) return;
            string blocker = SaveBlocker();
            bool blocked = blocker.Length > 0;
            // Save is enabled only with no blocker and no preparation running.
            _save.Enabled = !blocked && _preparationCancel == null;
            if (_saveHint.Text != blocker) _saveHint.Text = blocker;
            _toolTip.SetToolTip(_saveHint, blocker);
            _toolTip.SetToolTip(_save, blocked ? blocker : SaveToolTip);
            // The hint is shown or hidden, and the footer laid out again, only when the blocked
            // state flips.
            if (blocked != _saveHintShown)
            {
                _saveHintShown = blocked;
                _saveHint.Visible = blocked;
                LayoutFooter();
            }
            // 상태 칸이 “저장되지 않았습니다”를 들고 있는데 막는 이유가 풀리면 그 문구와 경고 무늬를 거둔다 · 그대로 두면 두 줄이 서로 어긋났다.
            if (_status != null && (_status.Text ?? "").StartsWith(NotYetSavedPrefix, StringComparison.Ordinal))
            {
                // When blocked, the "not yet saved" status is rewritten with the current reason;
                // once unblocked, it is cleared.
                string withCurrentReason = blocked ? NotYetSavedPrefix + blocker : "";
                if (_status.Text != withCurrentReason) SetStatus(withCurrentReason);
            }
            // 막는 이유가 풀리면 “도우미에 맡길까요?” 보조 묻기를 다시 보일 수 있게 풀어 둔다.
            if (!blocked && _websiteHelperDeclined) { _websiteHelperDeclined = false; UpdateWebsiteSummary(); }
        }
        /// <summary>폼이 저장을 받는다 — 막힌 항목이 있으면 저장하지 않고 무엇을 먼저 확인해야 하는지 알려 준다.</summary>
        internal void RequestSave()
        {
            // Validation runs again at request time. When blocked, the gate is refreshed first and
            // then the reason goes into the status with the "not yet saved" prefix, so
            // UpdateSaveGate can later replace or clear it.
            string blocker = SaveBlocker();
            if (blocker.Length > 0) { UpdateSaveGate(); SetStatus(NotYetSavedPrefix + blocker); return; }
            Raise(SaveRequested);
        }
        internal string SaveHintText { get { return _saveHintShown ? _saveHint.Text : ""; } }
        internal bool SaveButtonEnabled { get { return _save.Enabled; } }
        internal bool WebsiteHelperButtonsOffered { get { return _websiteHelperDeclined; } }
        internal string Purpose { get { return _purpose; } }
        internal void SetPurpose(string purpose)
        {
            // Ignored with no app loaded, or when the normalized purpose is unchanged.
            if (_sourceApp == null) return;
            var normalized = AppPurposes.Normalize(purpose);
            if (normalized == _purpose) return;
            // 용도를 옮기기 전에 이 용도의 시험판 포함 체크값을 접어 두고, 새 용도의 값을 불러온다.
            _preReleaseByPurpose[_purpose ?? ""] = _includePreRelease.Checked;
            bool savedPre; if (!_preReleaseByPurpose.TryGetValue(normalized, out savedPre)) savedPre = false;
            bool wasLoading = _loadingValues; _loadingValues = true;
            try { _includePreRelease.Checked = savedPre; }
            finally { _loadingValues = wasLoading; }
            _preReleaseByPurpose[normalized] = savedPre;
            _purpose = normalized;
            // The empty purpose is stored by removing the key from the copied app rather than
            // storing an empty string.
            if (normalized.Length == 0) _sourceApp.Remove("Purpose");
            else _sourceApp["Purpose"] = normalized;
            // Any non-policy purpose clears the install path. Returning to policy with a blank
            // path asks the host for a default.
            if (normalized.Length > 0) _installPath.Text = "";
            else if ((_installPath.Text ?? "").Trim().Length == 0) Raise(DefaultInstallPathRequested);
            // “설치 파일 — 설치하지 않고 보관” 보관 폴더가 비어 있으면 기본 폴더를 넣는다.
            if (normalized == "Installer")
            {
                // A blank archive folder becomes "Installers"; a folder the user already typed is
                // kept.
                if ((_downloadFolder.Text ?? "").Trim().Length == 0) _downloadFolder.Text = "Installers";
            }
            UpdateProviderGroupVisibility(EngineData.String(_sourceApp, "SourceType", ""));
            ApplyPurposeLayout();
            SetStatus("등록할 목록: " + AppPurposes.ListLabel(normalized) + " (저장 전)");
        }
        void BrowseDownloadFolder()
        {
            // The dialog is owned by the containing form and is disposed after use. The field
            // changes only when the user confirms with OK.
            using (var dialog = new FolderBrowserDialog { Description = "설치 파일을 저장할 폴더를 고르세요.", ShowNewFolderButton = true })
                if (dialog.ShowDialog(FindForm()) == DialogResult.OK) _downloadFolder.Text = dialog.SelectedPath;
        }
        /// <summary>
        /// Null, empty or whitespace removes the field. Any other value is stored trimmed, so "  x
        /// " is stored as "x".
        /// </summary>
        static void SetOrRemove(IDictionary<string, object> app, string field, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) app.Remove(field);
            else app[field] = value.Trim();
        }
    }
}

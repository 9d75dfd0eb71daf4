/*
 * Connects the editor to the Website setup helper dialog and to switching the loaded entry's
 * source to GitHub or SourceForge before it is saved. The ShowWebsiteHelper overloads all lead to
 * the four-argument version, which fills a WebsiteHelperDialog from the current fields and shows
 * it. On OK it either rebuilds the entry with a new source through BuildApp and ReloadApp, or
 * copies the helper result into the Website fields. _loadGeneration is captured before the modal
 * dialog and before deferred steps and compared afterwards, so work for an entry that has since
 * been replaced is dropped. The file also keeps a pending "existing program recognition" record
 * tied to the install path it was made for, shows topics from runtime\help.json, and resolves the
 * install folder path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Adapter for callers whose analyze and preview delegates take only the request. Each
        /// delegate is wrapped into the progress-and-token signature, and those two extra arguments
        /// are ignored. A null delegate stays null instead of becoming a wrapper.
        /// </summary>
        internal bool ShowWebsiteHelper(
            Func<string, Task<WebsiteHelperAnalysis>> analyze,
            Func<WebsiteHelperPreviewRequest, Task<WebsiteHelperPreview>> preview)
        {
            return ShowWebsiteHelper(
                analyze == null ? (Func<string, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperAnalysis>>)null
                    : (url, p, t) => analyze(url),
                preview == null ? (Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperPreview>>)null
                    : (r, p, t) => preview(r));
        }
        /// <summary>
        /// Opens the helper with no version-page analyzer, so purpose switching depends on
        /// AllowPurposeChange alone.
        /// </summary>
        internal bool ShowWebsiteHelper(
            Func<string, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperAnalysis>> analyze,
            Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperPreview>> preview)
        {
            return ShowWebsiteHelper(analyze, preview, null, false);
        }

        /// <summary>
        /// When true, the dialog may offer a purpose switch, and ApplyWebsiteHelperResult applies a
        /// changed purpose and raises PurposeChanged.
        /// </summary>
        internal bool AllowPurposeChange { get; set; }
        /// <summary>
        /// Set for an entry that is not yet saved. It changes the recognition hint, and it decides
        /// whether closing the helper counts as declined.
        /// </summary>
        internal bool NewDraft { get; set; }

        // '기존 프로그램 인식' 결과를 저장 때 함께 기록하도록 보관한다(그때의 설치 경로와 함께)
        internal void SetPendingExternalInstall(IDictionary<string, object> record)
        {
            // The record is copied into a case-insensitive dictionary. Later key lookups therefore
            // ignore case, but a source holding two keys that differ only by case makes the
            // constructor throw.
            _pendingExternal = record == null ? null : new Dictionary<string, object>(record, StringComparer.OrdinalIgnoreCase);
            // Remembers the trimmed install path at recognition time; PendingExternalStillFits
            // compares against it. The path is blank when the record is cleared.
            _pendingExternalPath = record == null ? "" : (_installPath.Text ?? "").Trim();
            UpdateRecognizeHint();
        }

        internal IDictionary<string, object> PendingExternalInstall
        {
            get
            {
                // A path mismatch only hides the record and does not clear it. Typing the original
                // folder back makes the record available again.
                if (!PendingExternalStillFits()) return null;
                return _pendingExternal;
            }
        }

        /// <summary>
        /// Returns an empty string while the hint label does not exist.
        /// </summary>
        internal string RecognizeHintText { get { return _recognizeHint != null ? _recognizeHint.Text : ""; } }

        internal void SetRecognizeNote(string text)
        {
            // Null clears the label. The next UpdateRecognizeHint call replaces this text.
            if (_recognizeHint != null) _recognizeHint.Text = text ?? "";
        }

        // 인식 결과는 인식할 때와 같은 설치 경로일 때만 쓴다
        private bool PendingExternalStillFits()
        {
            if (_pendingExternal == null) return false;
            return string.Equals((_installPath.Text ?? "").Trim(), _pendingExternalPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Picks the hint in priority order. A pending record that fits the path is described. A
        /// pending record for another path gets a warning that it will not be used. A saved entry
        /// with no manager record but with an ExternalInstall dictionary shows that install's
        /// description. A new draft with an empty purpose gets a tip. Otherwise the hint is
        /// cleared.
        /// </summary>
        private void UpdateRecognizeHint()
        {
            if (_recognizeHint == null) return;
            object external = null;
            var text = "";
            if (PendingExternalStillFits())
                text = "저장하면 함께 기록: " + AppStates.ExternalDescription(_pendingExternal);
            else if (_pendingExternal != null)
                text = "설치 폴더를 바꿔 고른 인식 결과는 쓰지 않습니다. 이 폴더로 다시 '기존 프로그램 인식'을 하세요.";
            else if (!NewDraft && _sourceApp != null && !AppStates.HasManagerRecord(_sourceApp)
                && _sourceApp.TryGetValue("ExternalInstall", out external) && external is IDictionary<string, object>)
                text = AppStates.ExternalDescription((IDictionary<string, object>)external);
            else if (NewDraft && _purpose.Length == 0)
                text = "프로그램을 이 폴더에 미리 복사해 두었다면 '기존 프로그램 인식'으로 실행 파일의 버전을 읽어 설치 없이 등록할 수 있습니다.";
            // The text is assigned even when empty, so a hint from an earlier state does not
            // linger.
            _recognizeHint.Text = text;
        }

        /// <summary>
        /// This delegate and the next two are handed unchanged to each dialog that
        /// ShowWebsiteHelper opens.
        /// </summary>
        internal Func<WebsiteHelperPhraseRequest, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperPhraseResult>> PhraseRuleAnalyzer { get; set; }
        internal Func<WebsiteHelperAnalyzeRequest, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperAnalysis>> HelperAnalyzer { get; set; }
        internal Func<string, string, string, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperVersionPage>> HelperVersionPageForChannel { get; set; }

        /// <summary>
        /// Raised only from ApplyWebsiteHelperResult, after SetPurpose, when the helper picked a
        /// different purpose and AllowPurposeChange is on.
        /// </summary>
        internal event EventHandler PurposeChanged;

        internal bool ShowWebsiteHelper(
            Func<string, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperAnalysis>> analyze,
            Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperPreview>> preview,
            Func<string, string, IProgress<EngineProgress>, System.Threading.CancellationToken, Task<WebsiteHelperVersionPage>> versionPage,
            bool allowPurposeSwitch)
        {
            // Returns false without showing anything unless an entry is loaded and its source is
            // Website.
            if (_sourceApp == null || !IsWebsiteSource) return false;
            // The dialog is modal, so the entry may be replaced while it is open. This snapshot is
            // checked again once the dialog closes.
            var generation = _loadGeneration;
            // The dialog is seeded with the trimmed page URL and display name. The using block
            // disposes it on every return path, including the source switches.
            using (var dialog = new WebsiteHelperDialog((_websitePageUrl.Text ?? "").Trim(), (_name.Text ?? "").Trim(), analyze, preview))
            {
                dialog.VersionPageAnalyzer = versionPage;
                dialog.VersionPageChannelAnalyzer = HelperVersionPageForChannel;
                dialog.PhraseRuleAnalyzer = PhraseRuleAnalyzer;
                dialog.AnalyzeWith = HelperAnalyzer;
                dialog.Purpose = _purpose;
                // Either the editor-wide flag or this call's argument enables purpose switching.
                dialog.AllowPurposeSwitch = AllowPurposeChange || allowPurposeSwitch;
                // Only whether a stored password exists is passed, decided by a non-empty
                // ArchivePasswordProtected value. The password itself is not passed.
                dialog.HasStoredPassword = EngineData.String(_sourceApp, "ArchivePasswordProtected", "").Length > 0;
                dialog.VersionPageUrlText = (_websiteVersionPageUrl.Text ?? "").Trim();
                // The dialog gets its own copy of the list. The editor's list changes only through
                // DeleteItemsAdded when a result is applied.
                dialog.DeleteItems = new List<string>(_deleteItems);
                // Host families come first from the hidden extra fields, which hold an earlier
                // helper result that is not yet saved. Otherwise they come from the saved entry.
                dialog.SetAllowedHosts((_websiteAllowedHosts.Text ?? "").Trim(), _websiteExtraFields != null && _websiteExtraFields.ContainsKey("WebsiteAllowedHostFamilies") ? _websiteExtraFields["WebsiteAllowedHostFamilies"] : EngineData.String(_sourceApp, "WebsiteAllowedHostFamilies", ""));

                // When WebsiteHelperShowOverride is set, it supplies the dialog result, and the
                // dialog is not shown modally.
                var result = WebsiteHelperShowOverride != null
                    ? WebsiteHelperShowOverride(dialog)
                    : dialog.ShowDialog(FindForm());
                // If the entry was unloaded or reloaded while the dialog was open, the result is
                // discarded.
                if (_sourceApp == null || generation != _loadGeneration) return false;

                // Cancel, or OK with no result, changes no settings. A new draft that still has
                // save blockers is marked declined, its layout is redone unless values are
                // loading, and it gets a longer status that points to manual entry.
                if (result != DialogResult.OK || dialog.Result == null)
                {
                    _websiteHelperDeclined = NewDraft && SaveBlocker().Length > 0;
                    UpdateWebsiteSummary();
                    if (_websiteHelperDeclined && !_loadingValues) LayoutColumns();
                    SetStatus(_websiteHelperDeclined ? "Website 설정 도우미를 닫았습니다 (작성 중인 설정은 그대로) · 'Website 설정 도우미 열기'로 다시 열거나, " + (_websiteDetailsOpen ? "아래 세부 설정에서 직접 입력하세요." : "직접 입력하려면 [세부 설정 펼치기]를 누르세요.") : "Website 설정 도우미를 취소했습니다 (바뀐 설정 없음).");
                    return false;
                }
                // A GitHub repository wins over a SourceForge project, and both skip the Website
                // field copy. The switch method's return value becomes this method's result.
                if (dialog.Result.GitHubRepo.Length > 0)
                    return SwitchToGitHubSource(dialog.Result.GitHubRepo, dialog.Result.RenameTo, dialog.Result.GitHubAsset, dialog.Result.GitHubVersionSource);
                if (dialog.Result.SourceForgeProject.Length > 0)
                    return SwitchToSourceForgeSource(dialog.Result.SourceForgeProject, dialog.Result.RenameTo);
                ApplyWebsiteHelperOutcome(dialog.Result);
                return true;
            }
        }

        /// <summary>
        /// Applies the result, then optionally sends the user straight to the download file name
        /// field.
        /// </summary>
        internal void ApplyWebsiteHelperOutcome(WebsiteHelperResult result)
        {
            ApplyWebsiteHelperResult(result);
            if (result.OpenDownloadNameField)
            {
                // This must come after ApplyWebsiteHelperResult, because that method clears
                // _websiteFailureField and _websiteFailureText. Setting them first would have them
                // wiped.
                _websiteFailureField = "WebsiteDownloadFileName";
                _websiteFailureText = DownloadFileNameAsk;
                _websiteState = "도우미 결과 적용됨 · 저장할 파일 이름 입력 필요 (저장 전) · 이름을 넣은 뒤 [파일 찾기 테스트]나 도우미로 다시 확인하세요";
                UpdateWebsiteSummary();
                OpenWebsiteManualSettings();
            }
        }

        // 웹사이트 설정 도우미 결과를 적용한다(Website 출처). 저장 전 상태에서 설정 폼에 반영만 한다.
        internal void ApplyWebsiteHelperResult(WebsiteHelperResult result)
        {
            // Does nothing for a null result or for a loaded entry that is not a Website source.
            if (result == null || _sourceApp == null || !IsWebsiteSource) return;
            // The version regex is kept only for the "PageText" source, matched without regard to
            // case. Any other value selects FileName and clears the regex.
            var pageVersion = string.Equals(result.VersionSource, "PageText", StringComparison.OrdinalIgnoreCase);
            // An empty PageUrl keeps the URL already entered.
            if (result.PageUrl.Length > 0)
            {
                _websitePageUrl.Text = result.PageUrl;
            }
            SelectChoice(_websiteVersionSource, pageVersion ? "PageText" : "FileName");
            _websiteVersionRegex.Text = pageVersion ? result.VersionRegex : "";
            _websiteFileRegex.Text = result.FileRegex;
            // The link text and query fields are always cleared, because the result has no values
            // for them.
            _websiteLinkText.Text = "";
            _websiteLinkQueryName.Text = "";
            _websiteLinkQueryValue.Text = "";
            _websiteHrefRegex.Text = result.HrefRegex;
            _websiteDownloadFileName.Text = result.DownloadFileName;
            _websiteAllowedHosts.Text = result.AllowedHosts;
            // 도우미 결과 중 전용 칸이 없는 지표는 숨은 자리로 보관한다
            _websiteExtraFields = new Dictionary<string, string>(StringComparer.Ordinal);
            _websiteExtraFields["WebsiteLinkContext"] = result.LinkContext ?? "";
            _websiteExtraFields["WebsiteLinkChannel"] = result.LinkChannel ?? "";
            _websiteExtraFields["WebsiteLinkOwnWords"] = result.LinkOwnWords ?? "";
            _websiteExtraFields["WebsiteVersionScope"] = result.VersionScope ?? "";
            _websiteExtraFields["WebsiteStepHrefRegex"] = result.StepHrefRegex ?? "";
            _websiteExtraFields["WebsiteStepFileRegex"] = result.StepFileRegex ?? "";
            _websiteExtraFields["WebsiteLinkKind"] = result.LinkKind ?? "";
            _websiteExtraFields["WebsiteStepKind"] = result.StepKind ?? "";
            _websiteExtraFields["WebsiteRenderPage"] = result.RenderPage ? "True" : "";
            _websiteExtraFields["WebsiteVersionPageRender"] = result.VersionPageRender ? "True" : "";
            _websiteExtraFields["WebsiteStep2HrefRegex"] = result.Step2HrefRegex ?? "";
            _websiteExtraFields["WebsiteStep2FileRegex"] = result.Step2FileRegex ?? "";
            _websiteExtraFields["WebsiteStep2Kind"] = result.Step2Kind ?? "";
            _websiteExtraFields["WebsiteClickNextRegex"] = result.ClickNextRegex ?? "";
            _websiteExtraFields["WebsiteClickNext2Regex"] = result.ClickNext2Regex ?? "";
            _websiteExtraFields["WebsiteAllowedHostFamilies"] = result.AllowedHostFamilies ?? "";
            _websiteExtraFields["WebsiteProductAlias"] = result.ProductAlias ?? "";
            _websiteVersionPageUrl.Text = result.VersionPageUrl ?? "";
            _versionRange.Text = result.VersionRange ?? "";

            // The purpose is normalized before comparing. It is applied only with
            // AllowPurposeChange; otherwise the current purpose stays and the result's purpose is
            // ignored.
            var purpose = PortableManager.App.Infrastructure.AppPurposes.Normalize(result.Purpose);
            if (purpose != _purpose && AllowPurposeChange)
            {
                SetPurpose(purpose);
                // The handler is copied to a local before the null check, so a handler removed in
                // between does not cause a null call.
                var changed = PurposeChanged;
                if (changed != null) changed(this, EventArgs.Empty);
            }
            // These flags only choose which notes the status line gets further down.
            var dropsStaleAimpPatch = false;
            var dropsPatchForExtract = false;
            // Archive password, patch, install mode and delete items are applied only when the
            // purpose is empty, which the status text labels as program management.
            if (_purpose.Length == 0)
            {
                SelectArchivePasswordChoice(result.ArchivePasswordMode ?? "");
                // The password box is enabled only when the chosen mode is "Stored".
                _archivePasswordInput.Enabled = ChoiceValue(_archivePasswordMode, "") == "Stored";
                // When the result carries no password text, the text already typed is kept.
                if ((result.ArchivePasswordInput ?? "").Length > 0) _archivePasswordInput.Text = result.ArchivePasswordInput;
                // Three cases follow. The helper asked for the AIMP patch; the helper ran an
                // installer extraction; or neither happened while the AIMP patch is still
                // selected, in which case the stale patch is reset to none.
                if (string.Equals(result.PortablePrepare, ProgramPatchAimp, StringComparison.Ordinal))
                {
                    SelectChoice(_programPatch, ProgramPatchAimp);
                    ApplyProgramPatchState();
                    // Expected files are split on ';' and empty parts are dropped, so
                    // "a.exe;;b.dll" gives two names. In this branch an empty list leaves the
                    // earlier _helperExpectedFiles in place.
                    var expected = (result.ExpectedFiles ?? "")
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (expected.Length > 0) _helperExpectedFiles = expected;
                }
                else if (result.InstallerExtract)
                {
                    // An extraction result replaces any selected patch, and the status notes that.
                    if (ProgramPatchChoice.Length > 0) { SelectChoice(_programPatch, ""); ApplyProgramPatchState(); dropsPatchForExtract = true; }
                    // lessmsi takes priority over innounp; when neither is set, the plain archive
                    // mode is used.
                    SelectChoice(_installMode, result.UseLessmsi ? InstallModeLessmsi : result.UseInnounp ? InstallModeInnounp : InstallModeArchive);
                    _installerExtract.Checked = true;
                    // MoveDirUp is only ever turned on here, never off.
                    if (result.MoveDirUp) _moveDirUp.Checked = true;
                    var expected = (result.ExpectedFiles ?? "")
                        .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    // Unlike the AIMP branch, an empty list clears the expected files to null.
                    _helperExpectedFiles = expected.Length > 0 ? expected : null;
                }
                else if (string.Equals(ProgramPatchChoice, ProgramPatchAimp, StringComparison.Ordinal))
                {
                    SelectChoice(_programPatch, "");
                    ApplyProgramPatchState();
                    dropsStaleAimpPatch = true;
                }
                // A duplicate-handling choice is taken only when the result supplies one.
                if ((result.ArchiveDuplicateChoice ?? "").Length > 0) _helperDuplicateChoice = result.ArchiveDuplicateChoice;
                // Listed entries are normalized before the case-insensitive compare ('/' becomes
                // '\' and trailing '\' is trimmed), but the added item is not. "Docs/" therefore
                // matches an added "Docs" but not "Docs\". The list is searched again for each
                // item, so repeats within DeleteItemsAdded are added once.
                foreach (var add in result.DeleteItemsAdded)
                {
                    var alreadyListed = false;
                    foreach (var listed in _deleteItems)
                    {
                        if (string.Equals(listed.Replace('/', '\\').TrimEnd('\\'), add, StringComparison.OrdinalIgnoreCase))
                            alreadyListed = true;
                    }
                    if (!alreadyListed) _deleteItems.Add(add);
                }
                if (result.DeleteItemsAdded.Count > 0) UpdateManageButtons();
            }
            string renamedTo = "";
            // The name changes only when the trimmed value is non-blank and differs by ordinal
            // compare, so a change of letter case alone still renames. renamedTo feeds the status
            // note.
            if ((result.RenameTo ?? "").Trim().Length > 0)
            {
                if (!string.Equals((_name.Text ?? "").Trim(), result.RenameTo.Trim(), StringComparison.Ordinal))
                {
                    renamedTo = result.RenameTo.Trim();
                    _name.Text = renamedTo;
                }
            }
            // Failure markers from earlier tests are cleared, because the helper result passed its
            // own tests.
            _websiteFailureField = "";
            _websiteFailureText = "";
            ShowDownloadNameNote(false);
            // The state line shows the passed-test count and a label for the purpose:
            // "VersionOnly", "Installer", or anything else, including empty.
            _websiteState = "도우미 결과 적용됨 · 저장 전 (시험 " + result.TestsPassed + "개 통과) · '" + (_purpose == "VersionOnly" ? "버전 확인 전용" : _purpose == "Installer" ? "설치판 다운로드" : "프로그램 관리") + "' 목록에 저장하면 등록됩니다";
            SetWebsiteDetection(result.Version, result.File);
            UpdateWebsiteModeUi();
            // The pending rule timer is stopped and the preview is refreshed at once, so the
            // preview reflects the new fields right away.
            _websiteRuleTimer.Stop();
            UpdateWebsiteVersionRulePreview();
            UpdateDownloadFileSummary();
            // Each note is empty unless its case happened, so the status line only lists the
            // changes actually made.
            var headerPatchNote = string.Equals(result.PortablePrepare, ProgramPatchAimp, StringComparison.Ordinal)
                    && _purpose.Length == 0
                    ? " · 추가 옵션의 '일부 프로그램 전용 패치 적용'을 'AIMP 전용 패치 적용'(으)로 정했습니다(설치 방식 Auto)"
                    : "";
                var patchDropNote = dropsStaleAimpPatch
                    ? " · 고른 파일이 EXE가 아니어서 '일부 프로그램 전용 패치 적용'을 '없음'으로 되돌렸습니다(설치 방식 Auto)"
                    : "";
                var patchToOriginalNote = dropsPatchForExtract
                    ? " · EXE 추출 시험 결과를 쓰므로 '일부 프로그램 전용 패치 적용'을 '없음'으로 바꿨습니다"
                    : "";
                // This note names the install mode that was just selected in the extraction
                // branch.
                var inferredExtractNote = _purpose.Length == 0 && result.InstallerExtract
                    ? " · EXE 추출 시험 결과로 설치 방식을 '"
                      + InstallModeLabelOf(ChoiceValue(_installMode, "Auto"))
                      + "'(으)로 정하고 '압축해제시 추가 동작'을 켰습니다"
                    : "";
                SetStatus("Website 설정 도우미 결과를 적용했습니다 (저장 전): "
                    + result.File + " · 버전 " + result.Version
                    + (result.VersionFromLabel.Length > 0 ? " (" + result.VersionFromLabel + ")" : "")
                    + " · 시험 " + result.TestsPassed + "개 통과"
                    + (result.AllowedHosts.Length > 0 ? " · 허용 호스트: " + result.AllowedHosts.Replace(";", ", ") : "")
                    + headerPatchNote
                    + patchDropNote
                    + patchToOriginalNote
                    + inferredExtractNote
                    + (renamedTo.Length > 0 ? " · 표시 이름을 '" + renamedTo + "'(으)로 바꿨습니다" : ""));
                // The save gate is updated last, once every field holds the helper result.
                UpdateSaveGate();

        }

        // 지금 설정을 SourceForge 출처로 바꾼다(저장 전). 나머지 값은 그대로 둔다.
        internal bool SwitchToSourceForgeSource(string project)
        {
            // Switches without renaming.
            return SwitchToSourceForgeSource(project, "");
        }

        internal bool SwitchToSourceForgeSource(string project, string renameTo)
        {
            // Whitespace and then slashes are trimmed, so " /proj/ " becomes "proj". A blank
            // project, or no loaded entry, gives false.
            var p = (project ?? "").Trim().Trim('/');
            if (_sourceApp == null || p.Length == 0) return false;
            // The entry is rebuilt from the current fields and only its source keys are changed; a
            // null result aborts with false.
            var app = BuildApp();
            if (app == null) return false;
            app["SourceType"] = "SourceForge";
            app["SourceForgeProject"] = p;
            // The rename is applied after the reload, to the reloaded name field.
            ReloadApp(app);
            var note = ApplyAgreedName(renameTo);
            SetStatus("SourceForge 출처로 바꿨습니다 (저장 전): 프로젝트 " + p
                + (note.Length > 0 ? " · 표시 이름을 '" + note + "'(으)로 바꿨습니다" : "")
                + " · 프로젝트의 파일 목록을 읽어 받을 파일(판 · 형식)을 고르게 합니다.");
            // The download choice is offered later, and only if the entry is still a SourceForge
            // source by then.
            ContinueAfterSwitch(delegate { if (IsSourceForgeSource) OfferDownloadChoice(); });
            return true;
        }

        internal bool SwitchToGitHubSource(string repo)
        {
            return SwitchToGitHubSource(repo, "");
        }

        internal bool SwitchToGitHubSource(string repo, string renameTo)
        {
            return SwitchToGitHubSource(repo, renameTo, "", "");
        }

        /// <summary>
        /// Same steps as the SourceForge switch. In addition, the file the Website settings were
        /// downloading can be turned into a GitHub asset rule.
        /// </summary>
        internal bool SwitchToGitHubSource(string repo, string renameTo, string asset, string versionSource)
        {
            var r = (repo ?? "").Trim().Trim('/');
            if (_sourceApp == null || r.Length == 0) return false;
            var app = BuildApp();
            if (app == null) return false;
            app["SourceType"] = "GitHub";
            app["Repo"] = r;
            var a = (asset ?? "").Trim();
            // A wildcard is made only from a plain file name; an empty result means no asset rule
            // is carried over.
            var wildcard = a.Length > 0 ? AssetWildcardOf(a) : "";
            if (wildcard.Length > 0)
            {
                // 버전 번호 부분을 *로 바꾼 규칙을 파일 선택 규칙에 싣는다.
                app["AssetPatternMode"] = "Wildcard";
                app["AssetRegex"] = wildcard;
                // 버전 근거(고른 파일 이름 등)도 함께 옮긴다.
                SetOrRemove(app, "GitHubVersionSource", versionSource);
            }
            ReloadApp(app);
            var note = ApplyAgreedName(renameTo);
            // With a wildcard rule the user is pointed to the file test and no asset-list step is
            // scheduled. Without one, GitHubAssetsRequested is raised later.
            if (wildcard.Length > 0)
            {
                // "ReleaseNotes" and "FileName" get their own labels; any other value, including
                // empty, is described as the release tag.
                var what = string.Equals(versionSource, "ReleaseNotes", StringComparison.OrdinalIgnoreCase)
                    ? "릴리스 설명의 고른 파일 줄" : string.Equals(versionSource, "FileName", StringComparison.OrdinalIgnoreCase)
                    ? "고른 파일 이름" : "릴리스 태그";
                SetStatus("GitHub 출처로 바꿨습니다 (저장 전): " + r + (note.Length > 0 ? " · 표시 이름을 '" + note + "'(으)로 바꿨습니다" : "") + " · 지금 설정이 받던 파일(" + a + ")을 파일 선택 규칙 '" + wildcard + "'로, 버전 근거를 '" + what + "'(으)로 옮겼습니다 · [파일 찾기 테스트]로 확인한 뒤 저장하세요.");
                return true;
            }
            SetStatus("GitHub 출처로 바꿨습니다 (저장 전): " + r + (note.Length > 0 ? " · 표시 이름을 '" + note + "'(으)로 바꿨습니다" : "")
                + " · 최신 릴리스의 파일 목록에서 받을 파일을 고른 뒤 저장하세요.");
            // The asset list is requested later, and only if the entry is still a GitHub source by
            // then.
            ContinueAfterSwitch(delegate { if (string.Equals(EngineData.String(_sourceApp, "SourceType", ""), "GitHub", StringComparison.OrdinalIgnoreCase)) Raise(GitHubAssetsRequested); });
            return true;
        }

        // 파일 이름에서 버전 번호 부분을 와일드카드(*)로 바꾼 파일 선택 규칙
        internal static string AssetWildcardOf(string fileName)
        {
            var name = (fileName ?? "").Trim();
            // Names that already contain '*', '?' or a path separator give "", meaning no rule.
            if (name.Length == 0 || name.IndexOfAny(new[] { '*', '?', '/', '\\' }) >= 0) return "";
            // Replaces each dotted number of at least two parts, with an optional leading 'v',
            // that is not preceded by a digit or dot, not followed by a digit, and not at the very
            // end of the name. "tool-v1.2.3-win64.zip" becomes "tool-*-win64.zip"; "win64" and
            // "setup_10.zip" have no dotted number and stay unchanged.
            return Regex.Replace(name, @"(?<![0-9.])v?[0-9]+(?:\.[0-9]+)+(?![0-9])(?=.)", "*");
        }

        // 도우미가 정한 표시 이름을 적용한다. 바뀐 경우에만 그 이름을 돌려준다.
        private string ApplyAgreedName(string renameTo)
        {
            var name = (renameTo ?? "").Trim();
            // Returns "" when the name is blank or already equal by ordinal compare; otherwise it
            // sets the name and returns it.
            if (name.Length == 0 || string.Equals((_name.Text ?? "").Trim(), name, StringComparison.Ordinal)) return "";
            _name.Text = name;
            return name;
        }

        // 출처를 바꾼 뒤의 다음 단계는 같은 설정이 그대로 열려 있을 때만 잇는다
        private void ContinueAfterSwitch(MethodInvoker next)
        {
            // The generation is captured when the step is scheduled. The guarded delegate runs the
            // step only if the control is not disposed, an entry is loaded, and no reload happened
            // in between.
            var generation = _loadGeneration;
            MethodInvoker run = delegate
            {
                if (!IsDisposed && _sourceApp != null && generation == _loadGeneration) next();
            };
            // When set, the override receives the guarded delegate instead of having it posted to
            // the message loop.
            if (SwitchContinuationOverride != null)
            {
                SwitchContinuationOverride(run);
                return;
            }
            // BeginInvoke runs the step after the current handler finishes. Without a window
            // handle the step is skipped.
            if (IsHandleCreated) BeginInvoke(run);
        }

        internal Action<MethodInvoker> SwitchContinuationOverride { get; set; }

        internal string VersionRangeText
        {
            get { return _versionRange.Text; }
            set { _versionRange.Text = value ?? ""; }
        }

        internal string GitHubVersionSourceValue
        {
            get { return ChoiceValue(_githubVersionSource, ""); }
            set { SelectChoice(_githubVersionSource, value ?? ""); }
        }

        /// <summary>
        /// True only when the caption exists and the version regex row is wanted.
        /// </summary>
        internal bool GitHubVersionSourceShown { get { return _githubVersionSourceCaption != null && VersionRegexRowWanted; } }

        /// <summary>
        /// Builds a new list of the choice items' display strings on each read.
        /// </summary>
        internal List<string> GitHubVersionSourceTexts
        {
            get
            {
                var texts = new List<string>();
                foreach (var item in _githubVersionSource.Items) texts.Add(Convert.ToString(item));
                return texts;
            }
        }

        internal string WebsitePageUrlText
        {
            get { return _websitePageUrl.Text; }
            set { _websitePageUrl.Text = value ?? ""; }
        }

        internal string WebsiteFileRegexText { get { return _websiteFileRegex.Text; } }
        internal string WebsiteHrefRegexText { get { return _websiteHrefRegex.Text; } }
        internal string WebsiteDownloadFileNameText { get { return _websiteDownloadFileName.Text; } }
        internal string SourceTypeValue { get { return _sourceApp != null ? EngineData.String(_sourceApp, "SourceType", "") : ""; } }
        internal string GitHubRepoText { get { return _githubRepo.Text; } }
        internal bool WebsiteHelperVisible { get { return _websiteHelperShown; } }
        internal string WebsiteVersionSourceValue { get { return ChoiceValue(_websiteVersionSource, "FileName"); } }
        /// <summary>
        /// False when there are no version regex rows.
        /// </summary>
        internal bool WebsiteVersionRegexVisible { get { return _websiteVersionRegexRows.Count > 0 && _websiteVersionRegexRows[0].Visible; } }
        internal string WebsitePreviewText { get { return _websitePreview.Text; } }
        internal string WebsiteAllowedHostsText { get { return _websiteAllowedHosts.Text; } }
        internal string VerifyButtonText { get { return _verify.Text; } }

        internal string AssetPatternText
        {
            get { return _assetPattern.Text; }
            set { _assetPattern.Text = value ?? ""; }
        }

        private void ShowOptionHelp()
        {
            // Shows all four topics together in one help window.
            ShowSharedHelpTopics("install-mode", "apply-mode", "preserve-delete-rename", "process-version-backup");
        }

        // runtime\help.json에서 주어진 도움말 항목들을 읽어 한 창에 보여 준다
        private void ShowSharedHelpTopics(params string[] keys)
        {
            string title, content;
            try
            {
                // Help is looked up under the runtime root, or under the application folder when
                // no runtime root is set.
                var root = string.IsNullOrWhiteSpace(_runtimeRoot) ? AppDomain.CurrentDomain.BaseDirectory : _runtimeRoot;
                var path = Path.Combine(root, "runtime", "help.json");
                // MaxJsonLength is raised to the largest value so a large help file is not
                // rejected by the serializer's default limit.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                var help = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
                object items;
                // The file must have a top-level "Items" list. Otherwise an InvalidDataException
                // is thrown and caught below.
                if (help == null || !help.TryGetValue("Items", out items) || !(items is IList))
                    throw new InvalidDataException("도움말 항목을 읽을 수 없습니다.");
                var titles = new List<string>();
                var numbers = new List<string>();
                var sections = new List<string>();
                // Topics keep the order of the keys. The first item whose Key matches by ordinal
                // compare is used, and one missing key aborts the whole window.
                foreach (var key in keys)
                {
                    IDictionary<string, object> found = null;
                    foreach (var raw in (IList)items)
                    {
                        var item = raw as IDictionary<string, object>;
                        if (item != null && string.Equals(EngineData.String(item, "Key", ""), key, StringComparison.Ordinal))
                        {
                            found = item;
                            break;
                        }
                    }
                    if (found == null)
                        throw new InvalidDataException("연결된 도움말을 찾을 수 없습니다: " + key);
                    var itemTitle = EngineData.String(found, "Title", "");
                    var itemContent = EngineData.String(found, "Content", "");
                    titles.Add(itemTitle);
                    var number = EngineData.Int32(found, "Number", 0);
                    // Only positive numbers are collected, so a topic without a number prevents
                    // the numbered title.
                    if (number > 0) numbers.Add(number.ToString());
                    // A single topic shows its content alone; multiple topics each get a "##
                    // title" heading.
                    sections.Add(keys.Length == 1 ? itemContent : "## " + itemTitle + "\r\n\r\n" + itemContent);
                }
                // One key uses its own title. Several keys that all have numbers list them, so
                // numbers 3 and 4 give the generic title followed by "(3 / 4)". Otherwise the
                // generic title is used.
                title = keys.Length == 1 ? titles[0]
                    : numbers.Count == keys.Length ? "설정 옵션 도움말 (" + string.Join(" / ", numbers.ToArray()) + ")"
                    : "설정 옵션 도움말";
                content = string.Join("\r\n\r\n", sections.ToArray());
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing file, bad JSON or an unknown key, shows a message
                // and no help window.
                MessageBox.Show(FindForm(), "도움말을 열지 못했습니다. 실행 파일과 함께 제공된 runtime\\help.json을 확인해 주세요.\r\n" + ex.Message, "도움말", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // When set, the override receives the title and content in place of the help dialog.
            if (HelpWindowOverride != null)
            {
                HelpWindowOverride(title, content);
                return;
            }
            HelpTextDialog.ShowHelp(FindForm(), title, content);
        }

        /// <summary>
        /// Turns the install path text into a full folder path and throws on an empty path, or on a
        /// missing folder when requireExists is set.
        /// </summary>
        private string ResolveInstallRoot(bool requireExists)
        {
            var raw = (_installPath.Text ?? "").Trim();
            if (raw.Length == 0)
                throw new InvalidOperationException("설치 경로를 먼저 지정해주세요.");

            string root;
            if (Path.IsPathRooted(raw))
            {
                // GetFullPath normalizes rooted paths, which resolves "." and ".." segments.
                root = Path.GetFullPath(raw);
            }
            else
            {
                // 상대 경로는 런타임 루트(없으면 실행 파일이 든 폴더) 기준으로 푼다.
                var baseDir = string.IsNullOrWhiteSpace(_runtimeRoot) ? AppDomain.CurrentDomain.BaseDirectory : _runtimeRoot;
                // Forward slashes are converted before combining, so "apps/tool" resolves under
                // the base folder.
                root = Path.GetFullPath(Path.Combine(baseDir, raw.Replace('/', Path.DirectorySeparatorChar)));
            }

            // Trailing separators are removed, except where that would cut into the root, so a
            // drive root such as "D:\" keeps its separator.
            var trimmed = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // "D:\Apps\" trims to "D:\Apps". For "D:\" the trimmed "D:" is shorter than the
            // three-character root, so "D:\" is kept.
            if (trimmed.Length >= Path.GetPathRoot(root).Length) root = trimmed;
            // Existence is checked only when the caller asks for it, so a folder that is still to
            // be created can be resolved.
            if (requireExists && !Directory.Exists(root))
                throw new DirectoryNotFoundException("현재 설치 폴더가 존재하지 않습니다: " + root);
            return root;
        }
    }
}

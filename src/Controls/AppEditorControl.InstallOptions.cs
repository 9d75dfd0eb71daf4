/*
 * Builds the saved app dictionary from the editor controls and keeps the install-mode, patch,
 * extract, promote-folder and folded extra-options controls consistent with each other. BuildApp
 * copies _sourceApp and then overwrites or removes keys from the controls. The order of its
 * writers matters: WriteInstallModeChoice runs first, WriteChocolateyInstallMode may overwrite
 * InstallMode next, and WriteProgramPatch runs last so a patch always wins with Auto. An empty
 * _purpose enables the extra-option keys and rows. The hold flags for the extract option and the
 * cached promote-folder tree and its key are shared state across these methods.
 * UpdateDownloadFileSummary reuses BuildApp so its summary reflects unsaved edits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        public IDictionary<string, object> BuildApp()
        {
            // With no loaded app there is nothing to build, and callers such as
            // UpdateDownloadFileSummary must handle the null result.
            if (_sourceApp == null)
            {
                return null;
            }
            // Starts from a copy of every stored key so that keys the editor does not show survive
            // the round trip. The copy uses case-insensitive keys, so writing "Name" replaces a
            // stored "name" as well.
            var result = new Dictionary<string, object>(_sourceApp, StringComparer.OrdinalIgnoreCase);
            result["Name"] = (_name.Text ?? "").Trim();
            result["InstallPath"] = (_installPath.Text ?? "").Trim();
            // Only a new draft decides about ExternalInstall. For an existing app the copied value
            // is left exactly as loaded.
            if (NewDraft)
            {
                // The pending external install is kept only when _purpose is empty and
                // PendingExternalStillFits agrees. It is copied so that later changes to
                // _pendingExternal cannot reach the returned dictionary.
                if (_pendingExternal != null && _purpose.Length == 0 && PendingExternalStillFits())
                {
                    result["ExternalInstall"] = new Dictionary<string, object>(_pendingExternal);
                }
                else
                {
                    result.Remove("ExternalInstall");
                }
            }
            // Written early on purpose, because WriteChocolateyInstallMode and WriteProgramPatch
            // below may overwrite InstallMode and its flags.
            WriteInstallModeChoice(result, ChoiceValue(_installMode, "Auto"));
            // The stored shape depends on the line count. No lines saves "*", one line saves a
            // plain string, and two or more save a string array; for example "a.zip" and "b.zip"
            // become a two-element array.
            var pattern = Lines(_assetPattern.Text);
            if (pattern.Length == 0)
            {
                result["AssetRegex"] = "*";
            }
            else if (pattern.Length == 1)
            {
                result["AssetRegex"] = pattern[0];
            }
            else
            {
                result["AssetRegex"] = pattern;
            }
            result["ProcessName"] = (_processName.Text ?? "").Trim();
            // For a new draft, CleanInstall can be true only when _purpose is empty; otherwise it
            // simply follows the checkbox.
            result["CleanInstall"] = (!NewDraft || _purpose.Length == 0) && _cleanInstall.Checked;
            result["MoveDirUp"] = _moveDirUp.Checked;
            // Normalized first, so for example "bin/sub/" is saved as "bin\sub". The key is
            // written only when _purpose is empty, the checkbox is on and the normalized text is
            // not blank; in every other case a stored value is dropped.
            string promoteFolder = PromoteFolderValue(_promoteFolder.Text);
            if (_purpose.Length == 0 && _promoteFolderCheck.Checked && promoteFolder.Length > 0)
            {
                result["PromoteFolder"] = promoteFolder;
            }
            else
            {
                result.Remove("PromoteFolder");
            }
            result["PreserveItems"] = PathListArray(_preserveItems);
            result["DeleteItems"] = PathListArray(_deleteItems);
            result["RenameOriginal"] = (_renameOriginal ?? "").Trim();
            result["RenameTarget"] = (_renameTarget ?? "").Trim();
            // Null or empty helper files leave any stored ExpectedFiles untouched rather than
            // clearing it.
            if (_helperExpectedFiles != null && _helperExpectedFiles.Length > 0)
            {
                result["ExpectedFiles"] = _helperExpectedFiles;
            }
            // Three cases apply. A non-empty choice is written, an empty string removes the stored
            // key, and null leaves whatever the source app had.
            if (!string.IsNullOrEmpty(_helperDuplicateChoice))
            {
                result["ArchiveDuplicateChoice"] = _helperDuplicateChoice;
            }
            else if (_helperDuplicateChoice != null && result.ContainsKey("ArchiveDuplicateChoice"))
            {
                result.Remove("ArchiveDuplicateChoice");
            }
            result["AssetPatternMode"] = ChoiceValue(_assetPatternMode, "Wildcard");
            result["ExcludeRegex"] = (_excludeRegex.Text ?? "").Trim();
            result["VersionRegex"] = (_versionRegex.Text ?? "").Trim();
            result["IncludePreRelease"] = _includePreRelease.Checked;
            result["SelectHighestAssetVersion"] = _selectHighestAssetVersion.Checked;
            result["AllowDowngrade"] = _allowDowngrade.Checked;
            result["UseExeVersion"] = _useExeVersion.Checked;
            result["VersionExePath"] = (_versionExePath.Text ?? "").Trim();
            SetOrRemove(result, "VersionRange", _versionRange.Text);
            // When the version-regex row is not wanted, the stored GitHubVersionSource is neither
            // written nor removed.
            if (VersionRegexRowWanted)
            {
                SetOrRemove(result, "GitHubVersionSource", ChoiceValue(_githubVersionSource, ""));
            }
            result["Repo"] = (_githubRepo.Text ?? "").Trim();
            result["WinGetPackageId"] = (_wingetPackageId.Text ?? "").Trim();
            result["WinGetArchitecture"] = ChoiceValue(_wingetArchitecture, "");
            result["WinGetInstallerType"] = ChoiceValue(_wingetInstallerType, "");
            result["WinGetScope"] = ChoiceValue(_wingetScope, "");
            result["WinGetLocale"] = (_wingetLocale.Text ?? "").Trim();
            result["ScoopBucket"] = (_scoopBucket.Text ?? "").Trim();
            result["ScoopBucketRepo"] = (_scoopBucketRepo.Text ?? "").Trim();
            result["ScoopManifest"] = (_scoopManifest.Text ?? "").Trim();
            result["ScoopArchitecture"] = ChoiceValue(_scoopArchitecture, "x64");
            result["PortableAppsFolder"] = (_portableAppsFolder.Text ?? "").Trim();
            result["PortableAppsFilePrefix"] = (_portableAppsFilePrefix.Text ?? "").Trim();
            result["PortableAppsAllowOnlineInstaller"] = _portableAppsAllowOnlineInstaller.Checked;
            result["SourceForgeProject"] = (_sourceForgeProject.Text ?? "").Trim();
            result["SourceForgePath"] = (_sourceForgePath.Text ?? "").Trim();
            result["SourceForgeFileRegex"] = (_sourceForgeFileRegex.Text ?? "").Trim();
            result["SourceForgeFolderVersionRegex"] = (_sourceForgeFolderVersionRegex.Text ?? "").Trim();
            result["WebsitePageUrl"] = (_websitePageUrl.Text ?? "").Trim();
            result["WebsiteFileRegex"] = (_websiteFileRegex.Text ?? "").Trim();
            result["WebsiteAllowedHosts"] = (_websiteAllowedHosts.Text ?? "").Trim();
            WriteWebsiteSelectorFields(result);
            SetOrRemove(result, "WebsiteVersionPageUrl", _websiteVersionPageUrl.Text);
            // These keys belong only to an empty _purpose. For any other purpose the copied values
            // pass through unchanged.
            if (_purpose.Length == 0)
            {
                // Extracting an installer makes no sense for a single file, so SingleFile drops
                // the flag even if the box is still checked.
                if (_installerExtract.Checked && ChoiceValue(_installMode, "Auto") != "SingleFile")
                {
                    result["InstallerExtract"] = true;
                }
                else
                {
                    result.Remove("InstallerExtract");
                }
                // Entries are separated by semicolons, trimmed, and blank ones are dropped; for
                // example " a ; ;b" becomes ["a", "b"] and ";;" removes the key.
                string[] folders = (_createFolders.Text ?? "").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (folders.Length > 0)
                {
                    result["CreateFolders"] = folders;
                }
                else
                {
                    result.Remove("CreateFolders");
                }
                // Passing the "" default lets SetOrRemove drop the key when no password mode is
                // chosen.
                SetOrRemove(result, "ArchivePasswordMode", ChoiceValue(_archivePasswordMode, ""));
                string pwdInput = _archivePasswordInput.Text ?? "";
                // The password text is not trimmed and is kept only in "Stored" mode; any other
                // mode removes a previously stored input.
                if (pwdInput.Length > 0 && ChoiceValue(_archivePasswordMode, "") == "Stored")
                {
                    result["ArchivePasswordInput"] = pwdInput;
                }
                else
                {
                    result.Remove("ArchivePasswordInput");
                }
            }
            // DownloadFolder and InstallerNoVersion are maintained only for the "Installer"
            // purpose and are otherwise copied through as stored.
            if (_purpose == "Installer")
            {
                SetOrRemove(result, "DownloadFolder", _downloadFolder.Text);
                if (_installerNoVersion.Checked)
                {
                    result["InstallerNoVersion"] = true;
                }
                else
                {
                    result.Remove("InstallerNoVersion");
                }
            }
            result["FileHorsePageUrl"] = (_fileHorsePageUrl.Text ?? "").Trim();
            result["FileHorseVersionRegex"] = (_fileHorseVersionRegex.Text ?? "").Trim();
            result["FileHorseOfficialPageUrl"] = (_fileHorseOfficialPageUrl.Text ?? "").Trim();
            result["FileHorseOfficialHrefRegex"] = (_fileHorseOfficialHrefRegex.Text ?? "").Trim();
            result["FileHorseOfficialAllowedHosts"] = (_fileHorseOfficialAllowedHosts.Text ?? "").Trim();
            result["FileHorseDownloadFileName"] = (_fileHorseDownloadFileName.Text ?? "").Trim();
            result["ChocolateyPackageId"] = (_chocolateyPackageId.Text ?? "").Trim();
            result["ChocolateyPayloadPath"] = (_chocolateyPayloadPath.Text ?? "").Trim();
            // This carried value can be replaced just below by WriteChocolateyInstallMode when the
            // source type is Chocolatey.
            result["ChocolateyPayloadMode"] = _payloadModeCarried;
            result["ChocolateyPreferCliQuery"] = _chocolateyPreferCliQuery.Checked;
            // Chocolatey 출처는 설치 방식과 페이로드 방식을 함께 씁니다.
            if (IsChocolatey(EngineData.String(_sourceApp, "SourceType", "")))
            {
                WriteChocolateyInstallMode(result);
            }
            // 기타 설정(PortablePrepare)은 마지막에 씁니다.
            WriteProgramPatch(result);
            // The caller gets a new dictionary; _sourceApp itself is not modified by any step
            // above.
            return result;
        }

        private static bool IsChocolatey(string source)
        {
            return string.Equals(source, "Chocolatey", StringComparison.OrdinalIgnoreCase);
        }

        private void WriteChocolateyInstallMode(IDictionary<string, object> app)
        {
            // Chocolatey bypasses WriteInstallModeChoice and writes InstallMode here instead,
            // paired with a payload mode.
            string choice = ChoiceValue(_installMode, "Auto");
            string trimmedPath = (_chocolateyPayloadPath.Text ?? "").Trim();
            // 설치 방식과 페이로드 위치를 바꾸지 않았으면 불러온 저장값을 그대로 돌려보냅니다.
            bool unchanged = _chocolateyStoredPayloadMode.Length > 0
                && string.Equals(choice, _chocolateyShownInstallMode, StringComparison.Ordinal)
                && string.Equals(trimmedPath, _chocolateyStoredPayloadPath, StringComparison.Ordinal);
            // This is true only when a stored payload mode exists and both the shown install mode
            // and the trimmed payload path still equal what was loaded. The stored pair is then
            // returned unchanged, even when the stored mode is not one of the three Chocolatey
            // choices.
            if (unchanged)
            {
                app["InstallMode"] = _chocolateyStoredInstallMode;
                app["ChocolateyPayloadMode"] = _chocolateyStoredPayloadMode;
                return;
            }
            // 바뀌었으면 고른 방식과 위치로 페이로드 방식을 다시 정합니다.
            app["InstallMode"] = choice;
            app["ChocolateyPayloadMode"] = ChocolateyInstallMode.PayloadModeFor(choice, trimmedPath);
        }

        private void SetInstallModeChoices(bool chocolatey)
        {
            // Chocolatey offers three entries (Auto, archive, single file); other sources also get
            // the innounp and lessmsi entries, for five in total.
            int expected = chocolatey ? 3 : 5;
            // A matching count means the right list is already present, so the current selection
            // is kept. A rebuild always resets the selection to Auto.
            if (_installMode.Items.Count == expected)
            {
                return;
            }
            // BeginUpdate and EndUpdate wrap the clear and refill, and the finally block
            // guarantees EndUpdate even if an add throws.
            _installMode.BeginUpdate();
            try
            {
                _installMode.Items.Clear();
                _installMode.Items.Add(new EditorChoice("Auto", "Auto"));
                _installMode.Items.Add(new EditorChoice(InstallModeArchive, ArchiveLabel));
                if (!chocolatey)
                {
                    _installMode.Items.Add(new EditorChoice(InstallModeInnounp, InnounpLabel));
                    _installMode.Items.Add(new EditorChoice(InstallModeLessmsi, LessmsiLabel));
                }
                _installMode.Items.Add(new EditorChoice("SingleFile", "단일 파일"));
                _installMode.SelectedIndex = 0;
            }
            finally
            {
                _installMode.EndUpdate();
            }
        }

        // 화면 선택값은 InstallMode와 UseInnounp·UseLessmsi·ForceExtract를 함께 보고 정합니다.
        internal static string InstallModeChoiceOf(IDictionary<string, object> app)
        {
            // Precedence runs in this order: null app, empty normalized mode, a PortablePrepare
            // patch, SingleFile, UseInnounp, UseLessmsi, then ForceExtract with Auto. For example,
            // InstallMode "Auto" with ForceExtract true is shown as the archive choice.
            if (app == null)
            {
                return "Auto";
            }
            string mode = ChocolateyInstallMode.NormalizeInstallMode(EngineData.String(app, "InstallMode", "Auto"));
            if (mode.Length == 0)
            {
                mode = "Auto";
            }
            // 기타 설정이 있으면 설치 방식은 Auto로 보여 줍니다.
            if (EngineData.String(app, "PortablePrepare", "").Trim().Length > 0)
            {
                return "Auto";
            }
            // SingleFile is checked before the innounp and lessmsi flags, so stale flags on a
            // single-file app do not change its shown choice.
            if (mode == "SingleFile")
            {
                return mode;
            }
            if (EngineData.Boolean(app, "UseInnounp", false))
            {
                return InstallModeInnounp;
            }
            if (EngineData.Boolean(app, "UseLessmsi", false))
            {
                return InstallModeLessmsi;
            }
            // ForceExtract only upgrades Auto; any other stored mode falls through and is returned
            // as it stands.
            if (mode == "Auto" && EngineData.Boolean(app, "ForceExtract", false))
            {
                return InstallModeArchive;
            }
            return mode;
        }

        private void WriteInstallModeChoice(IDictionary<string, object> app, string choice)
        {
            // Chocolatey apps get their InstallMode from WriteChocolateyInstallMode later in
            // BuildApp.
            if (IsChocolatey(EngineData.String(_sourceApp, "SourceType", "")))
            {
                return;
            }
            // If the user kept the loaded choice and the stored keys exist, they are left alone,
            // so an equivalent stored combination such as Auto with ForceExtract true is not
            // rewritten.
            if (string.Equals(choice, _installModeLoadedChoice, StringComparison.Ordinal)
                && app.ContainsKey("InstallMode") && app.ContainsKey("UseInnounp") && app.ContainsKey("ForceExtract"))
            {
                return;
            }
            WriteInstallModeFields(app, choice);
        }

        // 선택값을 InstallMode·UseInnounp·UseLessmsi·ForceExtract에 함께 씁니다.
        internal static void WriteInstallModeFields(IDictionary<string, object> app, string choice)
        {
            // The innounp and lessmsi choices are not modes themselves. They store the
            // InstallModeArchive value plus a flag; for example, choosing innounp writes
            // InstallModeArchive, UseInnounp true and ForceExtract false.
            bool innounp = choice == InstallModeInnounp;
            bool lessmsi = choice == InstallModeLessmsi;
            // Any choice other than SingleFile or Auto is stored as InstallModeArchive.
            app["InstallMode"] = choice == "SingleFile" ? "SingleFile" : choice == "Auto" ? "Auto" : InstallModeArchive;
            app["UseInnounp"] = innounp;
            // UseLessmsi is created only when lessmsi is chosen; otherwise it is cleared only if
            // the key already exists, so apps without it stay without it.
            if (lessmsi || app.ContainsKey("UseLessmsi"))
            {
                app["UseLessmsi"] = lessmsi;
            }
            // ForceExtract is always cleared, because the archive choice is now expressed through
            // InstallMode instead.
            app["ForceExtract"] = false;
        }

        // 알 수 없는 패치 값은 목록에 따로 추가해 보존합니다.
        private void LoadProgramPatch(string stored)
        {
            // The list is rebuilt on every load. Everything after the first two entries is
            // removed, so an unknown value added by a previous load does not linger.
            string value = (stored ?? "").Trim();
            for (int index = _programPatch.Items.Count - 1; index >= 2; index--)
            {
                _programPatch.Items.RemoveAt(index);
            }
            _programPatchUnknown = "";
            _extractExtraHolding = false;
            // Any non-empty value other than ProgramPatchAimp gets its own entry, so it can be
            // selected, shown and saved back unchanged.
            if (value.Length > 0 && !string.Equals(value, ProgramPatchAimp, StringComparison.Ordinal))
            {
                _programPatchUnknown = value;
                _programPatch.Items.Add(new EditorChoice(value, "알 수 없는 패치 (" + value + ")"));
            }
            SelectChoice(_programPatch, value);
            ApplyProgramPatchState();
        }

        internal string ProgramPatchChoice
        {
            get
            {
                return _programPatch != null ? ChoiceValue(_programPatch, "") : "";
            }
        }

        internal void ChooseProgramPatch(string value)
        {
            SelectChoice(_programPatch, value ?? "");
        }

        private void ApplyProgramPatchState()
        {
            // This can run before the controls are created, so it returns quietly in that case.
            if (_programPatch == null || _installMode == null)
            {
                return;
            }
            bool patched = ProgramPatchChoice.Length > 0;
            // 기타 설정이 있으면 설치 방식을 Auto로 맞추고 잠급니다.
            if (patched && ChoiceValue(_installMode, "Auto") != "Auto")
            {
                SelectChoice(_installMode, "Auto");
            }
            // Enabled is assigned only when it actually needs to change.
            if (_installMode.Enabled == patched)
            {
                _installMode.Enabled = !patched;
            }
            UpdateExtractExtraState();
        }

        private void WriteProgramPatch(IDictionary<string, object> app)
        {
            string choice = ProgramPatchChoice;
            // Patches apply only when _purpose is empty; otherwise, or with no patch chosen, a
            // stored PortablePrepare is dropped.
            if (_purpose.Length != 0 || choice.Length == 0)
            {
                app.Remove("PortablePrepare");
                return;
            }
            // Because this runs last in BuildApp, it overrides the install-mode fields written
            // earlier. InstallerExtract is removed as well, matching the locked extract option.
            app["PortablePrepare"] = choice;
            // 패치는 Auto 설치 방식과 함께 저장합니다.
            app["InstallMode"] = "Auto";
            app["UseInnounp"] = false;
            if (app.ContainsKey("UseLessmsi"))
            {
                app["UseLessmsi"] = false;
            }
            app["ForceExtract"] = false;
            app.Remove("InstallerExtract");
        }

        internal static string InstallModeLabelOf(string choice)
        {
            // A null choice and any unknown choice both map to the "Auto" label.
            switch (choice ?? "")
            {
                case InstallModeArchive:
                    return ArchiveLabel;
                case InstallModeInnounp:
                    return InnounpLabel;
                case InstallModeLessmsi:
                    return LessmsiLabel;
                case "SingleFile":
                    return "단일 파일";
                default:
                    return "Auto";
            }
        }

        // 단일 파일이거나 기타 설정이 있으면 압축 풀기 옵션을 잠그고, 그동안의 값은 보관했다가 되돌립니다.
        private void UpdateExtractExtraState()
        {
            // The hold and restore logic keeps the user's extract choice while it is locked. For
            // example, with the box checked, switching to SingleFile stores true and unchecks and
            // disables it; switching back to Auto checks it again.
            if (_installerExtract == null || _installMode == null)
            {
                return;
            }
            bool patched = ProgramPatchChoice.Length > 0;
            string mode = ChoiceValue(_installMode, "Auto");
            // Either a single-file mode or any chosen patch locks the option.
            bool hidden = mode == "SingleFile" || patched;
            // 기타 설정이 있으면 폴더 선택을 막습니다.
            if (_choosePromoteFolder != null)
            {
                _choosePromoteFolder.Enabled = !patched;
            }
            // The _extractExtraHolding flag makes the save happen only once, so repeated calls
            // while locked do not overwrite the held value with the forced false. LoadProgramPatch
            // resets this flag, which discards a held value on load.
            if (hidden && !_extractExtraHolding)
            {
                _extractExtraHeld = _installerExtract.Checked;
                _extractExtraHolding = true;
                _installerExtract.Checked = false;
            }
            else if (!hidden && _extractExtraHolding)
            {
                _extractExtraHolding = false;
                _installerExtract.Checked = _extractExtraHeld;
            }
            // Enabled is written only when it differs from the target state.
            if (_installerExtract.Enabled == hidden)
            {
                _installerExtract.Enabled = !hidden;
            }
        }

        internal void SetExtraOptionsOpen(bool open)
        {
            // Repeating the same state does no work and skips the layout pass.
            if (_extraOptionsOpen == open)
            {
                return;
            }
            _extraOptionsOpen = open;
            ApplyExtraOptionsVisibility();
            // During value loading, the column layout is left for the loader to perform.
            if (!_loadingValues)
            {
                LayoutColumns();
            }
        }

        internal bool ExtraOptionsOpen
        {
            get { return _extraOptionsOpen; }
        }

        // 접힘 상태에 따라 행을 숨기거나 보이고, 자식 순서를 만든 순서대로 되돌립니다.
        private void ApplyExtraOptionsVisibility()
        {
            // The section and its divider lines are created elsewhere, so nothing happens until
            // they exist.
            if (_extraSection == null || _extraLineAfterPassword == null || _extraLineAfterFolders == null)
            {
                return;
            }
            // The whole section shows only for an empty _purpose; its rows also need the section
            // to be open.
            bool installer = _purpose.Length == 0;
            bool open = _extraOptionsOpen;
            _extraSection.SuspendLayout();
            try
            {
                _extraSection.Visible = installer;
                _extraSection.Folded = !open;
                foreach (Control row in _extraPasswordRows)
                {
                    row.Visible = open && installer;
                }
                foreach (Control row in _extraFolderRows)
                {
                    row.Visible = open && installer;
                }
                foreach (Control row in _extraDowngradeRows)
                {
                    row.Visible = open && installer;
                }
                foreach (Control row in _extraPatchRows)
                {
                    row.Visible = open && installer;
                }
                _extraLineAfterPassword.Visible = open && installer;
                _extraLineAfterFolders.Visible = open && installer;
                if (_extraLineAfterDowngrade != null)
                {
                    _extraLineAfterDowngrade.Visible = open && installer;
                }
                // Hiding and showing rows can disturb the child order, so each control is moved
                // back to its index in _extraBuiltOrder.
                for (int i = 0; i < _extraBuiltOrder.Count; i++)
                {
                    if (_extraSection.Controls.GetChildIndex(_extraBuiltOrder[i]) != i)
                    {
                        _extraSection.Controls.SetChildIndex(_extraBuiltOrder[i], i);
                    }
                }
                UpdateExtraOptionsTitle();
            }
            finally
            {
                // Layout is resumed without performing it while values are loading.
                _extraSection.ResumeLayout(!_loadingValues);
            }
        }

        // 접혀 있을 때 제목에 사용 중인 설정 수와 패치 이름을 남깁니다.
        private void UpdateExtraOptionsTitle()
        {
            // A folded section shows a count and an optional patch name. For example, a set
            // password mode plus an unknown patch gives "설정 2개 · 알 수 없는 패치"; an open section or a
            // zero count shows nothing.
            if (_extraSection == null)
            {
                return;
            }
            int count = ExtraOptionsInUse;
            string patch = _purpose.Length == 0 && _programPatch != null ? ProgramPatchChoice : "";
            string patchNote = patch.Length == 0
                ? "" : " · "
                    + (string.Equals(patch, ProgramPatchAimp, StringComparison.Ordinal)
                        ? ProgramPatchAimpLabel : "알 수 없는 패치");
            _extraSection.TitleNote = !_extraOptionsOpen && count > 0
                ? "설정 " + count + "개" + patchNote : "";
        }

        // 접혀 있어도 이 설정이 지금 값으로 정해져 있으면 접힌 제목에 남깁니다.
        internal int ExtraOptionsInUse
        {
            get
            {
                // Until the controls exist, the count is 0.
                if (_archivePasswordMode == null || _createFolders == null || _allowDowngrade == null)
                {
                    return 0;
                }
                // The count is between 0 and 4, and always 0 when _purpose is not empty.
                bool script = _purpose.Length == 0;
                int count = 0;
                if (script && ChoiceValue(_archivePasswordMode, "").Length > 0)
                {
                    count++;
                }
                // Text made only of semicolons and spaces does not count, which matches BuildApp
                // removing CreateFolders in that case.
                if (script && (_createFolders.Text ?? "").Replace(";", "").Trim().Length > 0)
                {
                    count++;
                }
                if (script && _allowDowngrade.Checked)
                {
                    count++;
                }
                if (script && _programPatch != null && ProgramPatchChoice.Length > 0)
                {
                    count++;
                }
                return count;
            }
        }

        // 제목 우측 보조 문구의 자동 검증 전용 접근자.
        internal string ExtraOptionsTitleNote
        {
            get { return _extraSection.TitleNote; }
        }

        // start 이후의 자식 컨트롤을 행 목록에 모읍니다.
        private static void CollectRows(FlowLayoutPanel section, int start, List<Control> rows)
        {
            // Rows are appended, and the list is not cleared first.
            for (int index = start; index < section.Controls.Count; index++)
            {
                rows.Add(section.Controls[index]);
            }
        }

        private void ApplyPromoteFolderRows()
        {
            // 올릴 폴더를 켰을 때만 관련 행을 보입니다.
            bool open = _promoteFolderCheck.Checked;
            // The flag is remembered for PromoteFolderRowsShown, which reports it only when the
            // row list is non-empty.
            _promoteRowsShown = open;
            foreach (Control row in _promoteFolderRows)
            {
                row.Visible = open;
            }
        }

        // 저장값 PromoteFolder입니다. /를 \로 바꾸고 끝의 \와 공백을 지웁니다.
        internal static string PromoteFolderValue(string text)
        {
            // Forward slashes become backslashes and only trailing whitespace is trimmed here; for
            // example "bin/sub/ " becomes "bin\sub".
            string value = (text ?? "").Replace('/', '\\').TrimEnd();
            // The loop strips repeated trailing separators, such as "bin\\ \", together with any
            // spaces between them.
            while (value.EndsWith("\\", StringComparison.Ordinal))
            {
                value = value.Substring(0, value.Length - 1).TrimEnd();
            }
            // A value that is only whitespace returns an empty string.
            return value.Trim().Length == 0 ? "" : value;
        }

        internal static string PromoteFolderProblem(string text)
        {
            // An empty return means the value is valid; otherwise the user-facing message is
            // returned.
            const string Problem = "올릴 폴더는 압축을 푼 폴더 안의 상대 경로여야 합니다"
                                   + "(예: bin · 드라이브 · 절대 경로 · .. · 특수 문자 불가).";
            // A blank value gets its own hint about picking or typing a folder instead of the
            // general rule message.
            string value = PromoteFolderValue(text);
            if (value.Length == 0)
            {
                return "올릴 폴더를 고르세요 · [폴더 선택]으로 배포 파일의 폴더 목록에서 고르거나"
                       + " bin처럼 압축을 푼 폴더 기준 경로를 입력하세요.";
            }
            // The value is rejected when it is longer than 512 characters, starts with a backslash
            // (rooted), or contains a colon or a wildcard or reserved character; "C:\x" fails on
            // the colon.
            if (value.Length > 512 || value.StartsWith("\\", StringComparison.Ordinal)
                || value.IndexOfAny(new[] { ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                return Problem;
            }
            foreach (char ch in value)
            {
                if (ch < ' ')
                {
                    return Problem;
                }
            }
            // At most 32 segments are allowed. Each must be non-blank, not "." or "..", and must
            // not end in a space or a dot, so "a\\b" with its empty middle segment is rejected.
            string[] segments = value.Split('\\');
            if (segments.Length > 32)
            {
                return Problem;
            }
            foreach (string segment in segments)
            {
                if (segment.Trim().Length == 0 || segment == "." || segment == ".."
                    || segment.EndsWith(" ", StringComparison.Ordinal)
                    || segment.EndsWith(".", StringComparison.Ordinal))
                {
                    return Problem;
                }
            }
            return "";
        }

        // 캐시된 배포 파일 목록으로 옮겨질 파일의 예를 보여 줍니다.
        private void UpdatePromoteFolderExample()
        {
            // When the label is absent, nothing updates.
            if (_promoteFolderExample == null)
            {
                return;
            }
            string folder = PromoteFolderValue(_promoteFolder.Text);
            string text = "";
            // Only a valid, non-empty folder gets an example; otherwise the label is cleared.
            if (folder.Length > 0 && PromoteFolderProblem(folder).Length == 0)
            {
                // The cached tree is used if it knows the folder, giving real file names from the
                // release.
                PromoteFolderEntry entry = _promoteTree == null ? null : _promoteTree.Find(folder);
                if (entry != null && entry.Sample.Count > 0)
                {
                    List<string> parts = new List<string>();
                    // Up to three sample files are shown. When the entry holds more than three
                    // files, the rest are counted; for example, Files = 5 adds " 외 2개".
                    for (int i = 0; i < entry.Sample.Count && i < 3; i++)
                    {
                        parts.Add(folder + "\\" + entry.Sample[i] + " → " + entry.Sample[i]);
                    }
                    text = "예: " + string.Join(", ", parts.ToArray())
                        + (entry.Files > 3 ? " 외 " + (entry.Files - 3) + "개" : "");
                }
                else
                {
                    text = "예: " + folder + "\\파일.exe → 파일.exe"
                        + " (폴더 안의 모든 파일과 하위 폴더를 함께 옮김)";
                }
            }
            // Text is assigned and the height refit only on a change.
            if (_promoteFolderExample.Text != text)
            {
                _promoteFolderExample.Text = text;
                _promoteFolderExample.FitHeight();
            }
        }

        // 키가 같을 때만 캐시된 폴더 목록을 돌려줍니다.
        internal PromoteFolderTree CachedPromoteTree(string key)
        {
            // A tree is reused only for an exact ordinal key match.
            if (_promoteTree == null || !string.Equals(_promoteTreeKey, key, StringComparison.Ordinal))
            {
                return null;
            }
            return _promoteTree;
        }

        internal void KeepPromoteTree(string key, PromoteFolderTree tree)
        {
            _promoteTree = tree;
            // A null key is stored as an empty string.
            _promoteTreeKey = key ?? "";
            UpdatePromoteFolderExample();
        }

        // 설정되어 있으면 폴더 선택 대화 상자를 띄우는 대신 이 처리를 부릅니다.
        internal static Func<PromoteFolderDialog, DialogResult> PromotePickerOverride { get; set; }

        internal DialogResult ShowPromoteFolderPicker(PromoteFolderTree tree)
        {
            // Cancel is returned without opening anything when there is no tree or no loaded app.
            if (tree == null || _sourceApp == null)
            {
                return DialogResult.Cancel;
            }
            // A tree that differs from the cached one is adopted with an empty key, so
            // CachedPromoteTree returns it only for the key "".
            if (!ReferenceEquals(_promoteTree, tree))
            {
                _promoteTree = tree;
                _promoteTreeKey = "";
            }
            // Unsaved helper results take priority over the stored ExpectedFiles list.
            List<string> knownFiles = new List<string>();
            if (_helperExpectedFiles != null)
            {
                knownFiles.AddRange(_helperExpectedFiles);
            }
            else
            {
                knownFiles.AddRange(ListValues(EngineData.List(_sourceApp, "ExpectedFiles")));
            }
            using (PromoteFolderDialog jdr = new PromoteFolderDialog(
                tree, PromoteFolderValue(_promoteFolder.Text), _versionExePath.Text, knownFiles))
            {
                // When the static override is set, it replaces the modal dialog for every editor
                // instance.
                DialogResult r = PromotePickerOverride != null
                    ? PromotePickerOverride(jdr) : jdr.ShowDialog(this.FindForm());
                // Retry asks the caller to reload the folder list, and no control is changed.
                if (r == DialogResult.Retry)
                {
                    SetStatus("배포 파일의 폴더 목록을 다시 확인합니다.");
                    return r;
                }
                // A non-OK result, or OK with neither a folder nor the move-up option, leaves
                // every control unchanged.
                if (r != DialogResult.OK || (string.IsNullOrEmpty(jdr.ChosenFolder) && !jdr.NewMoveDirUp))
                {
                    SetStatus("올릴 폴더를 바꾸지 않았습니다.");
                    return r;
                }
                List<string> also = new List<string>();
                // The move-up option is only ever turned on here and never turned off.
                if (jdr.NewMoveDirUp && !_moveDirUp.Checked)
                {
                    _moveDirUp.Checked = true;
                    also.Add("압축 해제 후 하위 폴더 1단 올리기 켬");
                }
                // Choosing no folder turns promotion off, and the status notes this only if
                // something was actually on or typed.
                if (string.IsNullOrEmpty(jdr.ChosenFolder))
                {
                    if (_promoteFolderCheck.Checked || (_promoteFolder.Text ?? "").Trim().Length > 0)
                    {
                        also.Add("올릴 폴더 끔");
                    }
                    _promoteFolderCheck.Checked = false;
                    _promoteFolder.Text = "";
                }
                else
                {
                    _promoteFolderCheck.Checked = true;
                    _promoteFolder.Text = jdr.ChosenFolder;
                }
                // Each accompanying change is applied to the controls and listed in the status;
                // nothing is saved until the user saves.
                if (jdr.NewVersionExePath != null)
                {
                    also.Add("버전 확인 EXE 상대경로 "
                             + (_versionExePath.Text ?? "").Trim() + " → " + jdr.NewVersionExePath);
                    _versionExePath.Text = jdr.NewVersionExePath;
                }
                // The new list replaces the helper files, which BuildApp then writes as
                // ExpectedFiles.
                if (jdr.NewExpectedFiles != null)
                {
                    _helperExpectedFiles = jdr.NewExpectedFiles;
                    also.Add("기대 파일 " + string.Join(", ", jdr.NewExpectedFiles));
                }
                UpdatePromoteFolderExample();
                SetStatus((string.IsNullOrEmpty(jdr.ChosenFolder)
                             ? "올릴 폴더 없이 1단 올리기로 배치" : "올릴 폴더: " + jdr.ChosenFolder)
                          + (also.Count > 0 ? " · 함께 바꾼 설정: " + string.Join(" · ", also.ToArray()) : "")
                          + " (저장 전)");
                return r;
            }
        }

        internal bool PromoteFolderOn
        {
            get { return _promoteFolderCheck.Checked; }
            set { _promoteFolderCheck.Checked = value; }
        }

        internal string PromoteFolderText
        {
            get { return _promoteFolder.Text; }
            set { _promoteFolder.Text = value; }
        }

        internal string PromoteFolderExampleText
        {
            get { return _promoteFolderExample.Text; }
        }

        internal bool PromoteFolderRowsShown
        {
            get { return _promoteFolderRows.Count > 0 && _promoteRowsShown; }
        }

        internal string VersionExePathText
        {
            get { return _versionExePath.Text; }
        }

        internal void PressPromoteFolderChoose()
        {
            _choosePromoteFolder.PerformClick();
        }

        private static Control AddSeparator(FlowLayoutPanel section)
        {
            // The height is at least one pixel after scaling.
            Panel line = new Panel
            {
                Width = Theme.S(430),
                Height = Math.Max(1, Theme.S(1)),
                Margin = Theme.P(0, 6, 0, 10),
                BackColor = Theme.Border,
                AccessibleName = "구분선",
                AccessibleRole = AccessibleRole.Separator,
                TabStop = false
            };
            section.Controls.Add(line);
            return line;
        }

        // 지금 설정(저장 전 수정 포함)으로 다운로드할 파일 조건을 요약해 보여 줍니다.
        private void UpdateDownloadFileSummary()
        {
            // Before the label is created, nothing updates.
            if (_downloadFileSummary == null)
            {
                return;
            }
            // BuildApp is reused so the summary includes unsaved edits. A null summary, from no
            // loaded app or from Describe, falls back to "decided at version check".
            DownloadFileCondition.Summary summary = _sourceApp == null ? null : DownloadFileCondition.Describe(BuildApp());
            string text = summary == null ? "다운로드 할 파일 : 버전 확인 시 결정" : summary.Text;
            if (_downloadFileSummary.Text != text)
            {
                _downloadFileSummary.Text = text;
            }
            // The tooltip is reset on every call so it always matches the current summary.
            _toolTip.SetToolTip(_downloadFileSummary, summary == null
                ? "지금 설정의 파일 선택 조건입니다(저장 전 수정 포함). 실제 파일 이름은 버전을 확인할 때 정해집니다."
                : summary.ToolTip);
        }

        internal string DownloadFileSummaryText
        {
            get { return _downloadFileSummary.Text; }
        }

        internal string DownloadFileSummaryToolTip
        {
            get { return _toolTip.GetToolTip(_downloadFileSummary); }
        }

        internal bool DownloadFileSummaryVisible
        {
            // The summary applies whenever an app is loaded, except for the "VersionOnly" purpose.
            get { return _purpose != "VersionOnly" && _sourceApp != null; }
        }

        internal bool ExtractExtraEnabled
        {
            get { return _installerExtract.Enabled; }
        }

        internal bool ExtractExtraChecked
        {
            get { return _installerExtract.Checked; }
            set { _installerExtract.Checked = value; }
        }

        internal string[] InstallModeChoiceLabels
        {
            get
            {
                List<string> labels = new List<string>();
                // Labels are returned in list order, using each item's string form.
                foreach (object item in _installMode.Items)
                {
                    labels.Add(Convert.ToString(item));
                }
                return labels.ToArray();
            }
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // A handled key is consumed here, before the focused child sees it.
            if (HandleEditorKey(keyData, FocusedLeaf()))
            {
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        internal bool HandleEditorKey(Keys keyData, Control focused)
        {
            // Keys pass through when no app is loaded, or when the editor is disabled or hidden.
            if (_sourceApp == null || !Enabled || !_layout.Visible)
            {
                return false;
            }
            // 준비 중에는 Esc로 준비를 취소하고 Enter는 가로채기만 합니다.
            if (_preparationCancel != null)
            {
                // While a preparation runs, Esc cancels it, Enter is swallowed so it cannot save,
                // and all other keys pass through.
                if (keyData == Keys.Escape)
                {
                    CancelPreparation();
                    return true;
                }
                return keyData == Keys.Enter;
            }
            if (keyData == Keys.Escape)
            {
                // 콤보 목록이 열려 있으면 Esc는 목록만 닫고 작성 화면은 닫지 않습니다.
                ComboBox droppedBox = focused as ComboBox;
                // Returning false lets the open combo box close its own list with Esc.
                if (droppedBox != null && droppedBox.DroppedDown)
                {
                    return false;
                }
                Raise(CancelRequested);
                return true;
            }
            if (keyData == Keys.Enter)
            {
                // Whether Enter saves depends on the focused control, as decided by EnterSaves.
                if (!EnterSaves(focused))
                {
                    return false;
                }
                RequestSave();
                return true;
            }
            return false;
        }

        // 작성 화면을 닫을 수 있는 상태일 때만 참입니다.
        internal bool CanCancel
        {
            get
            {
                return _sourceApp != null && Enabled && _layout.Visible;
            }
        }

        internal bool RequestCancel()
        {
            // A running preparation is cancelled first, and that alone counts as handling the
            // request.
            if (CancelPreparation())
            {
                return true;
            }
            if (!CanCancel)
            {
                return false;
            }
            Raise(CancelRequested);
            return true;
        }

        internal void SetProgramName(string value)
        {
            string text = value ?? "";
            // The text is assigned only when it differs.
            if (!string.Equals(_name.Text, text, StringComparison.Ordinal))
            {
                _name.Text = text;
            }
        }

        internal void FocusProgramName()
        {
            // A control that cannot take focus is skipped.
            if (_sourceApp == null || !_name.CanFocus)
            {
                return;
            }
            _name.Focus();
            // The caret moves to the end of the name without selecting anything, and the box is
            // scrolled into view.
            _name.SelectionStart = _name.TextLength;
            _name.SelectionLength = 0;
            _scroll.ScrollControlIntoView(_name);
        }

        internal bool MemoEnabled
        {
            get { return _memoEnabled; }
            set
            {
                // The columns are laid out again on every set, even when the value does not
                // change.
                _memoEnabled = value;
                LayoutColumns();
            }
        }
    }
}

/*
 * Runs the page's folder-change menus, registration deletion and list-order changes. The folder
 * submenus are built once and then relabelled and enabled again for the managed or installer list.
 * The folder prompts suggest the first folder that really exists. Their requests carry the row
 * indices together with the expected names, and for custom roots the IDs too, so the engine can
 * check the list has not shifted. Deletion tries the RegistrationRemoval fast path and falls back
 * to the engine's removeApps. Drags are shown at once, queued against the baseline in _orderBase,
 * and saved by one worker as a single moveAppOrder permutation. _operationCancellation and
 * _updateInProgress gate these actions against each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Builds two parent items, one for the default parent and one for the custom parent, each
        /// with a "path only" child and a "move" child. The child handlers pass false or true as
        /// the move flag to BatchChangeDefaultDirectoryAsync or ChangeToCustomRootAsync. The texts
        /// start in the managed-list wording and UpdateFolderMenuItems applies the right wording
        /// later.
        /// </summary>
        private FolderMenuItems CreateFolderMenuItems()
        {
            FolderMenuItems items = new FolderMenuItems();
            items.DefaultPathOnly = UiKit.MenuItem(FolderPathOnlyText, Glyph.Folder, async delegate
            {
                await BatchChangeDefaultDirectoryAsync(false);
            });
            items.DefaultPathMove = UiKit.MenuItem(FolderMoveText, Glyph.Folder, async delegate
            {
                await BatchChangeDefaultDirectoryAsync(true);
            });
            // The parent has no click handler of its own; it only opens its drop-down.
            items.DefaultPath = UiKit.MenuItem(ManagedDefaultParentText, Glyph.Folder, null);
            items.DefaultPath.DropDownItems.AddRange(new ToolStripItem[] { items.DefaultPathOnly, items.DefaultPathMove });

            items.CustomRootOnly = UiKit.MenuItem(FolderPathOnlyText, Glyph.Edit, async delegate
            {
                await ChangeToCustomRootAsync(false);
            });
            items.CustomRootMove = UiKit.MenuItem(FolderMoveText, Glyph.Folder, async delegate
            {
                await ChangeToCustomRootAsync(true);
            });
            items.CustomRoot = UiKit.MenuItem(ManagedCustomParentText, Glyph.Folder, null);
            items.CustomRoot.DropDownItems.AddRange(new ToolStripItem[] { items.CustomRootOnly, items.CustomRootMove });

            // Without this the child tooltips set in ApplyFolderMenuTexts would not be shown in
            // the drop-downs.
            items.DefaultPath.DropDown.ShowItemToolTips = true;
            items.CustomRoot.DropDown.ShowItemToolTips = true;
            ApplyFolderMenuTexts(items, false);
            return items;
        }

        /// <summary>
        /// Swaps the parent texts and the four child tooltips between the installer-list and
        /// managed-list wording. Every item in the set must already exist, or this throws.
        /// </summary>
        private static void ApplyFolderMenuTexts(FolderMenuItems items, bool installer)
        {
            items.DefaultPath.Text = installer ? InstallerDefaultParentText : ManagedDefaultParentText;
            items.CustomRoot.Text = installer ? InstallerCustomParentText : ManagedCustomParentText;
            items.DefaultPathOnly.ToolTipText = installer ? InstallerDefaultOnlyTip : ManagedDefaultOnlyTip;
            items.DefaultPathMove.ToolTipText = installer ? InstallerDefaultMoveTip : ManagedDefaultMoveTip;
            items.CustomRootOnly.ToolTipText = installer ? InstallerCustomOnlyTip : ManagedCustomOnlyTip;
            items.CustomRootMove.ToolTipText = installer ? InstallerCustomMoveTip : ManagedCustomMoveTip;
        }

        /// <summary>
        /// Relabels the items for the current list kind and then sets which ones can be used. The
        /// enabled flag passed in can only switch items off.
        /// </summary>
        private void UpdateFolderMenuItems(FolderMenuItems items, bool enabled)
        {
            ApplyFolderMenuTexts(items, IsInstallerList);
            // 설정 저장만 바꾸는 항목과 실제 폴더를 옮기는 항목은 따로 사용 가능 여부를 정합니다.
            bool pathOnlyEnabled = enabled && CanChangeSelectedFolders(false);
            bool moveEnabled = enabled && CanChangeSelectedFolders(true);
            items.DefaultPathOnly.Enabled = pathOnlyEnabled;
            items.DefaultPathMove.Enabled = moveEnabled;
            items.CustomRootOnly.Enabled = pathOnlyEnabled;
            items.CustomRootMove.Enabled = moveEnabled;
            // Each parent follows the path-only state, not the move state, so a parent stays open
            // while only its move child is greyed.
            items.DefaultPath.Enabled = pathOnlyEnabled;
            items.CustomRoot.Enabled = pathOnlyEnabled;
        }

        /// <summary>
        /// Resolves the BackupDir setting and creates the folder if it is missing. A blank setting
        /// falls back to "Backups", and a relative value is taken under the app base directory:
        /// "Backups" with a base of C:\App\ gives C:\App\Backups. Any failure in reading, resolving
        /// or creating logs the error and returns the base directory instead.
        /// </summary>
        private string GetBackupDialogDirectory()
        {
            try
            {
                string configured = _repository.GetSettingString("BackupDir", "Backups");
                if (string.IsNullOrWhiteSpace(configured))
                {
                    configured = "Backups";
                }
                string folder = Path.IsPathRooted(configured)
                    ? Path.GetFullPath(configured)
                    : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configured));
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
            catch (Exception ex)
            {
                // 저장 폴더를 준비하지 못하면 프로그램 폴더를 기본으로 엽니다.
                AppDiagnostics.LogException("BackupDialogDirectory", ex);
                return AppDomain.CurrentDomain.BaseDirectory;
            }
        }

        /// <summary>
        /// Sharing needs the menus to be idle and at least one row to be selected.
        /// </summary>
        private bool CanShareSelection()
        {
            return MenuIdle && _grid.SelectedCount > 0;
        }

        /// <summary>
        /// Switches the list tab to match the purpose: VersionOnly gives 1, Installer gives 2 and
        /// anything else gives 0. It then selects every given name it can find in that list.
        /// Unknown names are skipped. When nothing is found, the selection and the status text are
        /// left as they were.
        /// </summary>
        internal void ShowRegisteredPrograms(string purpose, IList<string> names)
        {
            string normalized = AppPurposes.Normalize(purpose);
            int listIndex = normalized == "VersionOnly" ? 1 : normalized == "Installer" ? 2 : 0;
            if (_listSwitch.SelectedIndex != listIndex)
            {
                _listSwitch.SelectedIndex = listIndex;
            }
            // Reloads before the lookups so FindByName searches the store's current contents.
            _store.Reload(false);
            List<AppItem> found = new List<AppItem>();
            if (names != null)
            {
                foreach (string name in names)
                {
                    AppItem item = _store.FindByName(name, normalized);
                    if (item != null)
                    {
                        found.Add(item);
                    }
                }
            }
            if (found.Count == 0)
            {
                return;
            }
            // SelectOnly drops the previous selection; the remaining matches are then added one by
            // one.
            _grid.SelectOnly(found[0], true);
            for (int index = 1; index < found.Count; index++)
            {
                _grid.SetSelected(found[index], true);
            }
            _status.Text = "불러와 등록한 프로그램 " + found.Count + "개를 선택했습니다.";
        }

        /// <summary>
        /// When set, this replaces the FolderBrowserDialog in both AskCustomRoot and
        /// AskInstallerFolder. It receives the seed folder and its result is returned unchanged.
        /// The dialog path returns the chosen folder, or null when the dialog is not confirmed.
        /// </summary>
        internal Func<string, string> CustomRootFolderPrompt { get; set; }

        internal Func<CustomRootPreview, bool> CustomRootPreviewPrompt { get; set; }

        internal CustomRootPreview LastCustomRootPreview { get; private set; }

        /// <summary>
        /// Asks for the common parent folder. The seed is the parent of the first row whose
        /// resolved install path has an existing parent. For example, D:\Portable\Apps\Tool\ trims
        /// to D:\Portable\Apps\Tool and gives D:\Portable\Apps. Rows with a blank path are skipped.
        /// </summary>
        private string AskCustomRoot(List<AppItem> rows, bool moveFiles)
        {
            // 선택한 항목 중 실제로 있는 첫 상위 폴더를 시작 폴더로 씁니다.
            // 찾지 못하면 비워 둡니다.
            string seed = "";
            try
            {
                foreach (AppItem row in rows)
                {
                    if (string.IsNullOrWhiteSpace(row.InstallPath))
                    {
                        continue;
                    }
                    // The trailing backslash is trimmed first; otherwise
                    // GetDirectoryName("C:\A\B\") returns C:\A\B, the folder itself rather than
                    // its parent.
                    string parent = Path.GetDirectoryName(ResolveRuntimePath(row.InstallPath).TrimEnd('\\'));
                    if (!string.IsNullOrEmpty(parent) && Directory.Exists(parent))
                    {
                        seed = parent;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // A path that cannot be resolved only loses the suggestion; the dialog still
                // opens, just without a preselected folder.
                seed = "";
            }
            if (CustomRootFolderPrompt != null)
            {
                return CustomRootFolderPrompt(seed);
            }
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "선택한 " + rows.Count + "개 프로그램을 둘 폴더를 고르세요. 각 프로그램의 마지막 폴더 이름은 그대로 유지됩니다" +
                    (moveFiles ? " (실제 폴더도 옮깁니다)." : " (설정의 경로만 바뀝니다).");
                dialog.ShowNewFolderButton = true;
                if (seed.Length > 0)
                {
                    dialog.SelectedPath = seed;
                }
                // Any result other than OK, including a closed dialog, returns null.
                return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// The arrays are parallel: position i of Indices, ExpectedNames and ExpectedIds describes
        /// the same row. Mode is "Move" when files move and "PathOnly" otherwise.
        /// </summary>
        private static void FillCustomRootRequest(EngineRequest request, List<int> indices, List<string> names,
            List<string> ids, string root, bool moveFiles)
        {
            // 실행 중에 목록 순서가 바뀔 수 있으므로 행 순서가 아니라 전송 시각의 이름과 ID를 같이 보냅니다.
            request.Data["Indices"] = indices.ToArray();
            request.Data["ExpectedNames"] = names.ToArray();
            request.Data["ExpectedIds"] = ids.ToArray();
            request.Data["Root"] = root;
            request.Data["Mode"] = moveFiles ? "Move" : "PathOnly";
        }

        /// <summary>
        /// Prepare and Release come in pairs, read-only here and change in the next pair. They act
        /// only when the engine implements IEngineChangeStandby. Prepare failures are logged and do
        /// not stop the caller. Release failures are ignored silently.
        /// </summary>
        private void PrepareReadOnlyEngine()
        {
            IEngineChangeStandby standby = _engine as IEngineChangeStandby;
            if (standby != null)
            {
                try
                {
                    standby.PrepareCheckStandby();
                }
                catch (Exception ex)
                {
                    AppDiagnostics.Log("PrepareCheckStandby failed: " + ex.Message);
                }
            }
        }

        private void ReleaseReadOnlyEngine()
        {
            IEngineChangeStandby standby = _engine as IEngineChangeStandby;
            if (standby != null)
            {
                try
                {
                    standby.ReleaseCheckStandby();
                }
                catch { }
            }
        }

        /// <summary>
        /// The action name is passed through to the standby unchanged.
        /// </summary>
        private void PrepareChangeEngine(string action)
        {
            IEngineChangeStandby standby = _engine as IEngineChangeStandby;
            if (standby != null)
            {
                try
                {
                    standby.PrepareChangeStandby(action);
                }
                catch (Exception ex)
                {
                    AppDiagnostics.Log("PrepareChangeStandby failed: " + ex.Message);
                }
            }
        }

        private void ReleaseChangeEngine()
        {
            IEngineChangeStandby standby = _engine as IEngineChangeStandby;
            if (standby != null)
            {
                try
                {
                    standby.ReleaseChangeStandby();
                }
                catch { }
            }
        }

        internal Func<InstallerFolderPreview, bool> InstallerFolderPreviewPrompt { get; set; }

        internal InstallerFolderPreview LastInstallerFolderPreview { get; private set; }

        internal Action<List<string>> InstallerFolderResultPresenter { get; set; }

        internal List<string> LastInstallerFolderResultLines { get; private set; }

        /// <summary>
        /// Asks for the installer download folder. The seed is the first row's DownloadFolder
        /// setting that is non-blank after trimming and resolves to an existing directory.
        /// </summary>
        private string AskInstallerFolder(List<AppItem> rows, bool moveFiles)
        {
            // 선택한 항목 중 실제로 있는 첫 설치 파일 저장 폴더를 시작 폴더로 씁니다.
            string seed = "";
            try
            {
                foreach (AppItem row in rows)
                {
                    string configured = EngineData.String(row.Raw, "DownloadFolder", "").Trim();
                    if (configured.Length == 0)
                    {
                        continue;
                    }
                    string resolved = ResolveRuntimePath(configured);
                    if (Directory.Exists(resolved))
                    {
                        seed = resolved;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                seed = "";
            }
            // This shares the CustomRootFolderPrompt hook, so one prompt set from outside answers
            // both folder questions.
            if (CustomRootFolderPrompt != null)
            {
                return CustomRootFolderPrompt(seed);
            }
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "선택한 " + rows.Count + "개 프로그램의 설치 파일을 저장할 폴더를 고르세요. 여러 프로그램이 같은 폴더를 써도 됩니다" +
                    (moveFiles ? " (이미 받은 설치 파일도 옮깁니다)." : " (다음 다운로드부터 이 폴더에 저장합니다).");
                dialog.ShowNewFolderButton = true;
                if (seed.Length > 0)
                {
                    dialog.SelectedPath = seed;
                }
                return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Unlike the custom-root request, this sends names but no IDs. Mode is "Custom" or
        /// "Default". A null target is sent as "" and MoveFiles is sent as a bool.
        /// </summary>
        private static void FillInstallerFolderRequest(EngineRequest request, List<int> indices, List<string> names,
            bool custom, string target, bool moveFiles)
        {
            // 계산한 뒤 목록 순서가 바뀔 수 있으므로 이름을 함께 보내 엔진이 확인합니다.
            request.Data["Indices"] = indices.ToArray();
            request.Data["ExpectedNames"] = names.ToArray();
            request.Data["Mode"] = custom ? "Custom" : "Default";
            request.Data["Target"] = target ?? "";
            request.Data["MoveFiles"] = moveFiles;
        }

        /// <summary>
        /// 설치 파일 이동/변경 결과를 요약한 문구. 옮겼으면 옮긴 파일, 이미 새 폴더에 있던 파일,
        /// 그대로 둔 파일을 나눠 적고 같은 이름의 파일이 있어 새 이름으로 저장한 파일도 표시합니다.
        /// 받은 기록만 있고 파일이 없는 항목도 알립니다.
        /// </summary>
        internal static List<string> InstallerFolderResultLines(IDictionary<string, object> data, bool moveFiles)
        {
            List<string> lines = new List<string>();
            lines.Add("설치 파일 저장 폴더: " + EngineData.String(data, "NewFolder", ""));
            List<string> moved = new List<string>();
            List<string> kept = new List<string>();
            // changed counts every item entry that is a dictionary, whether or not any of its
            // files moved. The path-only summary line reports this count.
            int same = 0, missing = 0, changed = 0;
            IList items = EngineData.List(data, "Items");
            if (items != null)
            {
                foreach (object raw in items)
                {
                    IDictionary<string, object> item = raw as IDictionary<string, object>;
                    if (item == null)
                    {
                        continue;
                    }
                    string name = EngineData.String(item, "Name", "");
                    changed++;
                    IList done = EngineData.List(item, "Moved");
                    if (done != null)
                    {
                        foreach (object r in done)
                        {
                            IDictionary<string, object> row = r as IDictionary<string, object>;
                            if (row == null)
                            {
                                continue;
                            }
                            if (EngineData.Boolean(row, "Same", false))
                            {
                                // 이미 새 폴더에 있던 파일은 옮긴 목록에 넣지 않고 따로 셉니다.
                                same++;
                                continue;
                            }
                            // Only file names are shown, not folders. For example, From
                            // D:\Old\a.exe and To D:\New\a_2.exe with Renamed set gives "a.exe →
                            // a_2.exe" followed by the renamed note. Without Renamed, only
                            // "a_2.exe" is shown.
                            string from = Path.GetFileName(EngineData.String(row, "From", ""));
                            string to = Path.GetFileName(EngineData.String(row, "To", ""));
                            moved.Add("· " + name + ": " + (EngineData.Boolean(row, "Renamed", false)
                                ? from + " → " + to + " (같은 이름의 파일이 있어 새 이름으로 저장)" : to));
                        }
                    }
                    IList left = EngineData.List(item, "Kept");
                    if (left != null)
                    {
                        foreach (object r in left)
                        {
                            IDictionary<string, object> row = r as IDictionary<string, object>;
                            if (row == null)
                            {
                                continue;
                            }
                            string why = EngineData.String(row, "Why", "");
                            // 이유는 파일을 옮기는 경우에만 붙입니다.
                            kept.Add("· " + name + ": " + EngineData.String(row, "File", "")
                                + (moveFiles && why.Length > 0 ? " - " + why : ""));
                        }
                    }
                    // A missing MissingCount counts as 0; the counts are added up over all items.
                    missing += EngineData.Int32(item, "MissingCount", 0);
                }
            }
            // Move mode lists up to 12 moved files and 8 kept files. Path-only mode gives counts
            // only, and its kept files are the ones already downloaded and left where they were.
            if (moveFiles)
            {
                if (moved.Count == 0)
                {
                    lines.Add("옮길 설치 파일이 없어 저장 폴더만 바꿨습니다.");
                }
                else
                {
                    lines.Add("옮긴 파일 " + moved.Count + "개");
                    AddLimitedLines(lines, moved, 12);
                }
                if (same > 0)
                {
                    lines.Add("이미 새 폴더에 있던 파일 " + same + "개는 그대로입니다.");
                }
                if (kept.Count > 0)
                {
                    lines.Add("그대로 둔 파일 " + kept.Count + "개");
                    AddLimitedLines(lines, kept, 8);
                }
            }
            else
            {
                lines.Add("저장 폴더를 바꾼 프로그램 " + changed + "개 · 다음 다운로드부터 이 폴더에 저장합니다.");
                if (kept.Count > 0)
                {
                    lines.Add("이미 받은 파일 " + kept.Count + "개는 그대로 두었습니다.");
                }
            }
            if (missing > 0)
            {
                lines.Add("받은 기록만 있고 파일이 없는 항목 " + missing + "개는 건너뛰었습니다.");
            }
            return lines;
        }

        /// <summary>
        /// Copies at most limit entries and then adds one "외 N개" line for the rest. For example, 15
        /// entries with a limit of 12 give 12 lines plus "· 외 3개". An empty list adds nothing.
        /// </summary>
        private static void AddLimitedLines(List<string> lines, List<string> items, int limit)
        {
            for (int index = 0; index < items.Count && index < limit; index++)
            {
                lines.Add(items[index]);
            }
            if (items.Count > limit)
            {
                lines.Add("· 외 " + (items.Count - limit) + "개");
            }
        }

        /// <summary>
        /// Lists the first 10 names and then a count of the rest: 13 rows give 10 names plus "· 외
        /// 3개". A null name shows as a bare "· ".
        /// </summary>
        internal static string DeleteConfirmationText(IList<AppItem> rows)
        {
            List<string> sample = new List<string>();
            for (int i = 0; i < rows.Count && i < 10; i++)
            {
                sample.Add("· " + rows[i].Name);
            }
            if (rows.Count > 10)
            {
                sample.Add("· 외 " + (rows.Count - 10) + "개");
            }
            return "선택한 " + rows.Count + "개 프로그램의 등록 설정을 삭제하시겠습니까?\r\n\r\n" + string.Join("\r\n", sample.ToArray())
                + "\r\n\r\n목록에서 등록만 지웁니다.\r\n설치된 실제 파일과 폴더는 삭제되지 않습니다.";
        }

        /// <summary>
        /// Removes the selected registrations from config.json after a confirmation. The C# fast
        /// path (RegistrationRemoval) does it when it can; the cases it hands over go to the
        /// engine's removeApps. Program folders are never touched.
        /// </summary>
        private async Task DeleteRegistrationAsync()
        {
            // OrderSaveBlocks and CanDeleteSelection are checked before anything is shown, so a
            // blocked delete never reaches the confirmation box.
            if (OrderSaveBlocks() || !CanDeleteSelection())
            {
                return;
            }
            List<AppItem> rows = SelectedRows();
            if (rows.Count == 0)
            {
                return;
            }
            if (MessageBox.Show(FindForm(), DeleteConfirmationText(rows), "등록 삭제",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            // Indices and names are built in one loop, so position i describes the same row in
            // each list.
            List<int> indices = new List<int>();
            List<string> names = new List<string>();
            // Null names and IDs become "" so the request arrays hold no nulls.
            List<string> ids = new List<string>();
            foreach (AppItem row in rows)
            {
                indices.Add(row.Index);
                names.Add(row.Name ?? "");
                ids.Add(row.EngineId ?? "");
            }
            // A non-null _operationCancellation is what OnReorderRequested checks to refuse drags
            // while this runs. The finally block disposes it, clears it, and turns the buttons
            // back on unless an update is running.
            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = "선택한 " + rows.Count + "개 프로그램의 등록 설정을 삭제하는 중...";
            bool removed = false;
            try
            {
                // The fast path is given the file path, indices and names, but not the IDs.
                // Refused or Busy stop here with a warning. UseEngine hands the work to
                // removeApps. Any other outcome counts as done, with fast.RemovedCount as the
                // count.
                RegistrationRemovalResult fast = RegistrationRemoval.TryRemove(_repository.FilePath, indices, names);
                AppDiagnostics.Log("REMOVE fast path: " + fast.Outcome + " " + fast.ElapsedMilliseconds + " ms " + fast.Note);
                int count = fast.RemovedCount;
                if (fast.Outcome == RegistrationRemovalOutcome.Refused || fast.Outcome == RegistrationRemovalOutcome.Busy)
                {
                    _status.Text = "등록 삭제 안 함: " + fast.Message.Replace("\r\n", " ");
                    MessageBox.Show(FindForm(), fast.Message, "등록 삭제", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning here still runs the finally block, and because removed stays false
                    // the editor is left open.
                    return;
                }
                if (fast.Outcome == RegistrationRemovalOutcome.UseEngine)
                {
                    EngineRequest request = new EngineRequest { Action = "removeApps" };
                    request.Data["Indices"] = indices.ToArray();
                    request.Data["ExpectedNames"] = names.ToArray();
                    request.Data["ExpectedIds"] = ids.ToArray();
                    EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                    if (!response.Success)
                    {
                        _status.Text = "등록 삭제 실패: " + response.Message;
                        MessageBox.Show(FindForm(), "등록 설정을 삭제하지 못했습니다.\r\n\r\n" + response.Message, "등록 삭제 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // If the engine does not report Removed, the number of selected rows is shown
                    // instead.
                    count = EngineData.Int32(response.Data, "Removed", rows.Count);
                }
                removed = true;
                // The store reloads only after a successful removal, so the list drops the removed
                // rows.
                _store.Reload(true);
                _status.Text = count + "개 프로그램의 등록 설정을 삭제했습니다. 설치된 파일과 폴더는 그대로입니다.";
            }
            catch (OperationCanceledException) { _status.Text = "등록 삭제가 취소되었습니다."; }
            catch (Exception error)
            {
                _status.Text = "등록 삭제 오류: " + error.Message;
                MessageBox.Show(FindForm(), "등록 설정을 삭제하지 못했습니다.\r\n\r\n" + error.Message, "등록 삭제 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
            // The editor of a deleted row has nothing left to save, so it is closed.
            if (removed && _editingRow != null && rows.Contains(_editingRow))
            {
                _editingRow = null;
                _editor.LoadApp(null);
                ShowInspectorDetails();
            }
        }

        /// <summary>
        /// Selects the rows in the current list that match the names, skipping names it cannot
        /// find. A null or empty list leaves the selection untouched.
        /// </summary>
        private void SelectRowsByNames(IList<string> names)
        {
            if (names == null || names.Count == 0)
            {
                return;
            }
            List<AppItem> found = new List<AppItem>();
            foreach (string name in names)
            {
                AppItem item = _store.FindByName(name, _listPurpose);
                if (item != null)
                {
                    found.Add(item);
                }
            }
            _grid.SelectMany(found);
        }

        /// <summary>
        /// Handles a drop. It does nothing while an update or operation runs. A category change is
        /// applied first and kept even if the row itself does not move.
        /// </summary>
        private void OnReorderRequested(LibraryReorderEventArgs e)
        {
            if (_updateInProgress || _operationCancellation != null || e.Moving == null)
            {
                return;
            }
            AppItem moving = e.Moving;
            string currentCategoryId = _categories.Resolve(moving).Id;
            bool categoryChanged = false;
            if (!string.IsNullOrEmpty(e.TargetCategoryId) && e.TargetCategoryId != currentCategoryId)
            {
                _categories.Assign(moving, e.TargetCategoryId);
                categoryChanged = true;
                CategoryInfo category = _categories.Get(e.TargetCategoryId);
                _status.Text = "분류 변경: " + moving.Name + " → " + (category == null ? "미분류" : category.Name);
            }
            // A drop on no row, or on the moved row itself, changes only the category; ApplyView
            // redraws in that case.
            if (e.Target == null || ReferenceEquals(e.Target, moving))
            {
                if (categoryChanged)
                {
                    ApplyView();
                }
                return;
            }
            // The target is the index after removing the moving row. For example, a row at 2
            // dropped after the row at 5 gives 6, then 5 because the removal shifts later rows up.
            // A row at 7 dropped before the row at 3 stays at 3.
            int targetIndex = e.Target.Index + (e.After ? 1 : 0);
            if (moving.Index < targetIndex)
            {
                targetIndex--;
            }
            if (targetIndex == moving.Index)
            {
                if (categoryChanged)
                {
                    ApplyView();
                }
                return;
            }
            // While a version check runs, the order is not changed, but the category change
            // already made is kept and shown.
            if (_checks.IsRunning)
            {
                _status.Text = "버전 확인이 끝난 뒤 목록 순서를 변경할 수 있습니다." + (categoryChanged ? " (분류는 변경됨)" : "");
                if (categoryChanged)
                {
                    ApplyView();
                }
                return;
            }
            MoveRowToIndexAsync(moving, targetIndex);
        }

        /// <summary>
        /// Returns the newest queued move by walking the queue, or null when the queue is empty.
        /// </summary>
        private OrderMove LastPendingMove()
        {
            OrderMove last = null;
            foreach (OrderMove move in _pendingOrderMoves)
            {
                last = move;
            }
            return last;
        }

        /// <summary>
        /// True while the worker is saving or moves wait for the debounce.
        /// </summary>
        public bool HasPendingOrderSave
        {
            get { return _orderSaveWorkerRunning || _pendingOrderMoves.Count > 0; }
        }

        /// <summary>
        /// Saves the queue now instead of waiting for the timer. It does nothing when the queue is
        /// empty or a worker runs, because a running worker starts again itself for anything still
        /// queued.
        /// </summary>
        public void FlushPendingOrderSave()
        {
            if (_pendingOrderMoves.Count == 0 || _orderSaveWorkerRunning)
            {
                return;
            }
            _orderSaveDebounce.Stop();
            StartOrderSaveWorker();
        }

        /// <summary>
        /// Queues one drag move and shows it at once. The save waits for the debounce timer, so a
        /// burst of drags ends in one moveAppOrder request.
        /// </summary>
        private void MoveRowToIndexAsync(AppItem moving, int targetIndex)
        {
            // The first move of a queue fixes the baseline that every queued index refers to.
            if (_pendingOrderMoves.Count == 0)
            {
                _orderBase = new List<AppItem>(_store.Items);
            }
            // The source is the row's place after the moves already queued, as the replay in
            // TryBuildQueuedOrder expects.
            _pendingOrderMoves.Enqueue(new OrderMove { SourceIndex = _store.Items.IndexOf(moving), TargetIndex = targetIndex, Name = moving.Name });
            // The move is applied to the store at once, so the next drag's IndexOf already sees
            // it, matching the replay in TryBuildQueuedOrder.
            ApplyOptimisticRowMove(moving, targetIndex);
            // Stopping and then starting restarts the interval, so each new drag pushes the save
            // back.
            _orderSaveDebounce.Stop();
            _orderSaveDebounce.Start();
        }

        /// <summary>
        /// Drains the queued moves into one moveAppOrder request. Only one worker runs at a time;
        /// moves queued while it saves start the next run when it ends.
        /// </summary>
        private async void StartOrderSaveWorker()
        {
            if (_orderSaveWorkerRunning || _pendingOrderMoves.Count == 0)
            {
                return;
            }
            // The flag is set before the first await, so calls from the timer or
            // FlushPendingOrderSave return early while this run saves.
            _orderSaveWorkerRunning = true;
            List<OrderMove> moves = new List<OrderMove>();
            // Everything queued so far goes into this run; drags made during the await wait in the
            // queue for the next run.
            while (_pendingOrderMoves.Count > 0)
            {
                moves.Add(_pendingOrderMoves.Dequeue());
            }
            string failure = null;
            try
            {
                string[] expectedKeys;
                int[] newOrder;
                List<AppItem> savedAfter;
                bool built = TryBuildQueuedOrder(moves, out expectedKeys, out newOrder, out savedAfter);
                // Moves dropped from here on start a new queue with the order they see.
                _orderBase = null;
                if (!built)
                {
                    failure = "옮긴 순서를 맞춰 보지 못했습니다";
                }
                else
                {
                    EngineRequest request = new EngineRequest { Action = "moveAppOrder" };
                    request.Data["ExpectedKeys"] = expectedKeys;
                    request.Data["NewOrder"] = newOrder;
                    // CancellationToken.None means this save cannot be stopped through
                    // _operationCancellation.
                    EngineResponse response = await _engine.ExecuteAsync(request, CancellationToken.None);
                    if (!response.Success)
                    {
                        failure = response.Message;
                    }
                }
            }
            catch (Exception error)
            {
                AppDiagnostics.LogException("OrderSave", error);
                failure = error.Message;
            }
            finally
            {
                // The flag is cleared before the checks below, so the follow-up
                // StartOrderSaveWorker call is not turned away.
                _orderSaveWorkerRunning = false;
            }
            // If the page was disposed during the await, nothing on it is touched.
            if (IsDisposed)
            {
                return;
            }
            if (failure != null)
            {
                // A refused save loses the queue: the list goes back to the saved order.
                _pendingOrderMoves.Clear();
                _orderBase = null;
                _store.Reload(true);
                _status.Text = "목록 순서를 저장하지 못했습니다: " + failure + " · 저장된 순서로 목록을 다시 읽었습니다. 필요하면 순서를 다시 바꿔 주세요.";
                return;
            }
            // Drags made during the save start a new run, which takes its baseline from the list
            // as it now stands.
            if (_pendingOrderMoves.Count > 0)
            {
                StartOrderSaveWorker();
                return;
            }
            // The store reloads from the saved data only once the queue is empty.
            _store.Reload(true);
            _status.Text = "목록 순서를 저장했습니다.";
        }

        /// <summary>
        /// Sorts the shown list by name inside each category, in the slots its rows already hold,
        /// and saves the new order through sortAppsByName.
        /// </summary>
        private async Task SortByNameAsync()
        {
            if (OrderSaveBlocks() || !CanSortByName())
            {
                return;
            }
            // The plan is built from the store order, the rows shown and each row's category ID.
            NameSortPlan plan = NameSortPlan.Build(_store.Items, AllRows(), CategoryIdOf);
            // When the order would not change, no request is sent and no cancellation source is
            // created.
            if (!plan.Changed)
            {
                _status.Text = "이미 이름순으로 정렬되어 있습니다.";
                return;
            }
            // This uses the same gating as deletion: drags are refused and the buttons are off
            // until the finally block runs.
            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = "목록을 분류별 이름순으로 정렬하는 중...";
            try
            {
                EngineRequest request = new EngineRequest { Action = "sortAppsByName" };
                request.Data["ExpectedKeys"] = plan.ExpectedKeys;
                request.Data["NewOrder"] = plan.NewOrder;
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "이름순 정렬 실패: " + response.Message;
                    MessageBox.Show(FindForm(), "목록을 이름순으로 정렬하지 못했습니다.\r\n\r\n" + response.Message, "이름순 정렬 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                _store.Reload(true);
                _status.Text = "목록을 분류별 이름순으로 정렬했습니다.";
            }
            catch (OperationCanceledException) { _status.Text = "이름순 정렬이 취소되었습니다."; }
            catch (Exception error) { _status.Text = "이름순 정렬 오류: " + error.Message; }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(!_updateInProgress);
            }
        }

        /// <summary>
        /// Replays the queued moves on a list of baseline indices. Each move must be in range, and
        /// the row found at its source must have the dragged name (trimmed, case-insensitive);
        /// otherwise the method returns false. For example, with [A,B,C,D], moving B from 1 to 3
        /// gives [0,2,3,1], and then moving D, now at 2, to 0 gives [3,0,2,1].
        /// </summary>
        private bool TryBuildQueuedOrder(List<OrderMove> moves, out string[] expectedKeys, out int[] newOrder, out List<AppItem> savedAfter)
        {
            // Without a recorded baseline, the current store order is used.
            List<AppItem> baseline = _orderBase ?? new List<AppItem>(_store.Items);
            int count = baseline.Count;
            expectedKeys = new string[count];
            newOrder = new int[count];
            savedAfter = null;
            List<int> order = new List<int>(count);
            for (int index = 0; index < count; index++)
            {
                order.Add(index);
            }
            foreach (OrderMove move in moves)
            {
                // TargetIndex may equal count - 1 because it refers to the list after removal,
                // where inserting at that position appends.
                if (move.SourceIndex < 0 || move.SourceIndex >= count || move.TargetIndex < 0 || move.TargetIndex >= count)
                {
                    return false;
                }
                int original = order[move.SourceIndex];
                if (!string.Equals((baseline[original].Name ?? "").Trim(), (move.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                order.RemoveAt(move.SourceIndex);
                order.Insert(move.TargetIndex, original);
            }
            bool[] used = new bool[count];
            savedAfter = new List<AppItem>(count);
            for (int index = 0; index < count; index++)
            {
                // ExpectedKeys describe the baseline order, so the engine can compare them with
                // what it holds before it applies NewOrder.
                expectedKeys[index] = NameSortPlan.OrderKey(baseline[index], index);
            }
            // newOrder[i] is the baseline index that ends up at position i. The used array ensures
            // every baseline row appears exactly once.
            for (int index = 0; index < count; index++)
            {
                int source = order[index];
                if (used[source])
                {
                    return false;
                }
                used[source] = true;
                newOrder[index] = source;
                savedAfter.Add(baseline[source]);
            }
            return true;
        }

        /// <summary>
        /// Moves the row in the store and makes it the only selected row.
        /// </summary>
        private void ApplyOptimisticRowMove(AppItem moving, int targetIndex)
        {
            _store.ApplyOptimisticMove(moving, targetIndex);
            _grid.SelectOnly(moving, true);
        }

        /// <summary>
        /// Layout is suspended while the pane, button and summary change, and resumed in finally
        /// even if a step throws. Closing the pane clears the row being edited and empties the
        /// editor. The method does nothing if the inspector is missing or disposed.
        /// </summary>
        private void SetEditorPaneVisible(bool visible)
        {
            if (_inspector == null || _inspector.IsDisposed)
            {
                return;
            }
            _body.SuspendLayout();
            try
            {
                _inspectorOpen = visible;
                _inspector.Visible = visible;
                _edit.Text = visible ? "설정 닫기" : "설정 열기";
                _edit.Checked = visible;
                AutoCollapseSummary();
                LayoutActionBar();
                if (visible)
                {
                    _editor.Enabled = true;
                    RefreshInspector();
                }
                else
                {
                    _editingRow = null;
                    _editor.LoadApp(null);
                    _inspector.ShowEditor(false, "");
                }
            }
            finally
            {
                _body.ResumeLayout(true);
            }
        }

        /// <summary>
        /// A blank or unknown name leaves the selection as it is.
        /// </summary>
        private void SelectRowByName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            AppItem item = _store.FindByName(name, _listPurpose);
            if (item != null)
            {
                _grid.SelectOnly(item, true);
            }
        }
    }
}

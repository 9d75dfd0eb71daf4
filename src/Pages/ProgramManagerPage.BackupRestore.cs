/*
 * Backs up selected programs' settings to a JSON file through the engine, restores such a file,
 * and batch-moves install paths to the default root. Each operation refuses to start while an
 * update runs or `_operationCancellation` is set, so that field acts as the page's busy flag. Once
 * a dialog is accepted, the code creates the token source and disables the action buttons, and a
 * finally block disposes it, clears it and re-enables them. Memo and category sidecar files are
 * written or read after the engine call, each in its own try block. A sidecar failure therefore
 * becomes a note in the result message and does not fail the operation.
 */
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Exports only the selected rows, passing each row's index and name to the engine as
        /// parallel arrays in selection order.
        /// </summary>
        private async System.Threading.Tasks.Task BackupSelectedAsync()
        {
            // Returns silently instead of queuing when another operation or update is active.
            if (_updateInProgress || _operationCancellation != null) return;
            var selected = SelectedRows();
            if (selected.Count == 0) { _status.Text = "백업할 프로그램을 하나 이상 선택해주세요."; return; }
            // The suggested file name follows the `yyyyMMdd_HHmm` pattern of local time, so two
            // backups made in the same minute get the same suggested name.
            using (var dialog = new SaveFileDialog { Filter = "프로그램 설정 백업 JSON (*.json)|*.json", DefaultExt = "json", AddExtension = true, RestoreDirectory = true, FileName = "AppSettings_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json" })
            {
                var initialDirectory = GetBackupDialogDirectory();
                // A remembered folder that no longer exists is ignored, and the dialog opens at
                // its own default location.
                if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory)) dialog.InitialDirectory = initialDirectory;
                // Cancelling the dialog returns before the token source exists, so there is
                // nothing for the finally block to undo.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                _operationCancellation = new System.Threading.CancellationTokenSource(); SetActionButtonsEnabled(false); _status.Text = "선택한 " + selected.Count + "개 프로그램 설정을 안전하게 백업 중...";
                try
                {
                    var request = new EngineRequest { Action = "exportAppSettings" };
                    var indices = new List<int>();
                    var names = new List<string>();
                    foreach (var item in selected)
                    {
                        indices.Add(item.Index);
                        names.Add(item.Name);
                    }
                    // `Indices[i]` and `ExpectedNames[i]` describe the same selected row.
                    request.Data["Indices"] = indices.ToArray();
                    request.Data["ExpectedNames"] = names.ToArray();
                    request.Data["OutputPath"] = dialog.FileName;
                    var response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                    if (!response.Success)
                    {
                        _status.Text = "설정 백업 실패: " + response.Message;
                        MessageBox.Show(FindForm(), "선택한 프로그램 설정을 백업하지 못했습니다.\r\n\r\n" + response.Message, "설정 백업 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // Falls back to the selection count and the chosen file name if the response
                    // omits them. The returned path is the one the sidecars are written beside.
                    int count = EngineData.Int32(response.Data, "Count", selected.Count); string path = EngineData.String(response.Data, "Path", dialog.FileName);
                    string memoNote = "";
                    // A memo sidecar write error is logged and reported in `memoNote`, but the
                    // backup still counts as complete.
                    try { int memoCount = _memos.WriteSidecar(path, selected); if (memoCount > 0) memoNote = "\r\n메모 " + memoCount + "개도 함께 저장했습니다: " + System.IO.Path.GetFileName(MemoStore.SidecarPath(path)); }
                    catch (Exception memoError) { AppDiagnostics.LogException("MemoSidecar.Write", memoError); memoNote = "\r\n(메모 파일은 저장하지 못했습니다: " + memoError.Message + ")"; }
                    string categoryNote = "";
                    try { int categoryCount = _categories.WriteSidecar(path, selected); if (categoryCount > 0) categoryNote = "\r\n분류 " + categoryCount + "개도 함께 저장했습니다: " + System.IO.Path.GetFileName(CategoryStore.SidecarPath(path)); }
                    catch (Exception categoryError) { AppDiagnostics.LogException("CategorySidecar.Write", categoryError); categoryNote = "\r\n(분류 파일은 저장하지 못했습니다: " + categoryError.Message + ")"; }
                    // The status bar is single-line, so each CRLF in the notes becomes " · ". For
                    // example, a memo note followed by a category note reads as "… · 메모 2개… · 분류
                    // 1개…".
                    _status.Text = count + "개 프로그램 설정 백업 완료: " + path + (memoNote + categoryNote).Replace("\r\n", " · ");
                    MessageBox.Show(FindForm(), count + "개의 프로그램 설정을 백업했습니다.\r\n\r\n" + path + memoNote + categoryNote, "설정 백업 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (OperationCanceledException) { _status.Text = "설정 백업이 취소되었습니다."; }
                catch (Exception error) { _status.Text = "설정 백업 오류: " + error.Message; MessageBox.Show(FindForm(), "선택한 프로그램 설정을 백업하지 못했습니다.\r\n\r\n" + error.Message, "설정 백업 오류", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { _operationCancellation.Dispose(); _operationCancellation = null; SetActionButtonsEnabled(true); }
            }
        }

        /// <summary>
        /// Also blocked while `OrderSaveBlocks()` is true, unlike backup.
        /// </summary>
        private async System.Threading.Tasks.Task ImportBackupAsync()
        {
            if (OrderSaveBlocks() || _updateInProgress || _operationCancellation != null) return;
            using (var dialog = new OpenFileDialog { Filter = "프로그램 설정 백업 JSON (*.json)|*.json", CheckFileExists = true, Multiselect = false, RestoreDirectory = true })
            {
                var initialDirectory = GetBackupDialogDirectory();
                if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory)) dialog.InitialDirectory = initialDirectory;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                // The user must confirm before any engine work starts. Answering No returns before
                // the token source is created.
                var confirm = MessageBox.Show(FindForm(), "선택한 백업 파일의 프로그램 등록 설정을 현재 목록 뒤에 추가합니다.\r\n동일한 프로그램 이름이나 겹치는 설치 폴더가 있으면 전체 복원을 취소합니다.\r\n\r\n복원을 진행할까요?", "프로그램 설정 복원", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (confirm != DialogResult.Yes) return;
                _operationCancellation = new System.Threading.CancellationTokenSource(); SetActionButtonsEnabled(false); _status.Text = "프로그램 설정 백업을 검증하고 복원 중...";
                try
                {
                    var request = new EngineRequest { Action = "importAppSettings" };
                    request.Data["InputPath"] = dialog.FileName;
                    var response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                    if (!response.Success)
                    {
                        _status.Text = "설정 복원 실패: " + response.Message;
                        MessageBox.Show(FindForm(), "백업한 프로그램 설정을 불러오지 못했습니다.\r\n\r\n" + response.Message, "설정 복원 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    int count = EngineData.Int32(response.Data, "Count", 0);
                    // Reloads the store after the engine has written the restored entries, so that
                    // `FindByName` in the loop below can find them. This must run before that
                    // loop.
                    _store.Reload(true);
                    string memoNote = "";
                    var imported = new List<RestoredProgram>();
                    try
                    {
                        // `Names`, `Purposes` and `Ids` are treated as parallel lists, and any of
                        // them may be null or shorter than `Names`.
                        var names = EngineData.List(response.Data, "Names"); var purposes = EngineData.List(response.Data, "Purposes"); var ids = EngineData.List(response.Data, "Ids");
                        if (names != null) for (int i = 0; i < names.Count; i++)
                        {
                            string name = Convert.ToString(names[i]);
                            // If no purpose is returned at this index, the current list's purpose
                            // is used.
                            string purpose = purposes != null && i < purposes.Count ? AppPurposes.Normalize(Convert.ToString(purposes[i])) : _listPurpose;
                            // Prefers the engine id of a store entry matching name and purpose,
                            // then the returned id at the same index, then an empty string.
                            var match = _store.FindByName(name, purpose); string id = match != null ? match.EngineId : ids != null && i < ids.Count ? Convert.ToString(ids[i]) : "";
                            // Entries with neither a store match nor an id are skipped. For
                            // example, with names `["A","B"]` and ids `["x"]`, an unmatched "B"
                            // gets `""` and is left out, so its memos and categories are not
                            // restored.
                            if (match == null && string.IsNullOrWhiteSpace(id)) continue; imported.Add(new RestoredProgram { Name = match != null ? match.Name : name, Purpose = purpose, EngineId = id });
                        }
                        // If the loop above throws, memos are not imported. `imported` keeps
                        // whatever was added before the error and is still passed to the category
                        // step.
                        int memoCount = _memos.ImportSidecar(dialog.FileName, imported);
                        if (memoCount > 0) memoNote = "\r\n함께 저장된 메모 " + memoCount + "개도 불러왔습니다.";
                    }
                    catch (Exception memoError) { AppDiagnostics.LogException("MemoSidecar.Import", memoError); memoNote = "\r\n(메모 파일은 불러오지 못했습니다: " + memoError.Message + ")"; }
                    string categoryNote = "";
                    try
                    {
                        // Runs even when the memo step failed, using the same `imported` list.
                        var report = _categories.ImportSidecar(dialog.FileName, imported);
                        // Checked in order: a backup with no category data, then a reason nothing
                        // was written, then the per-outcome counts.
                        if (report.NoInfo) categoryNote = "\r\n이 백업에는 분류 정보가 없어 분류는 복원하지 않았습니다(분류 없이 만든 백업이거나 1.3.5 이전 백업).";
                        else if (!string.IsNullOrEmpty(report.NotWritten)) categoryNote = "\r\n분류는 복원하지 않았습니다: " + report.NotWritten + ".";
                        else
                        {
                            if (report.Assigned > 0) categoryNote += "\r\n함께 저장된 분류를 " + report.Assigned + "개 프로그램에 되살렸습니다" + (report.Created > 0 ? "(이 PC에 없던 분류 " + report.Created + "개를 이름 · 색 · 순서대로 만듦)" : "") + ".";
                            if (report.Kept > 0) categoryNote += "\r\n이미 분류가 있는 프로그램 " + report.Kept + "개는 지금 분류를 그대로 두었습니다.";
                            // Missing and ambiguous categories are summed into one count, because
                            // both end up uncategorised.
                            if (report.Missing + report.Ambiguous > 0) categoryNote += "\r\n분류 " + (report.Missing + report.Ambiguous) + "개는 어느 프로그램의 것인지 정할 수 없어 미분류로 두었습니다.";
                        }
                    }
                    catch (Exception categoryError) { AppDiagnostics.LogException("CategorySidecar.Import", categoryError); categoryNote += "\r\n(분류 파일은 불러오지 못했습니다: " + categoryError.Message + ")"; }
                    // `count` comes from the engine response and is 0 when absent.
                    _status.Text = count + "개 프로그램 설정 복원 완료 · 캐시된 버전 정보는 초기화됨" + (memoNote + categoryNote).Replace("\r\n", " · ");
                    MessageBox.Show(FindForm(), count + "개의 프로그램 설정을 불러왔습니다.\r\n안전한 최신 버전 확인을 위해 캐시된 버전 정보는 초기화했습니다." + memoNote + categoryNote, "설정 복원 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (OperationCanceledException) { _status.Text = "설정 복원이 취소되었습니다."; }
                catch (Exception error) { _status.Text = "설정 복원 오류: " + error.Message; MessageBox.Show(FindForm(), "백업한 프로그램 설정을 불러오지 못했습니다.\r\n\r\n" + error.Message, "설정 복원 오류", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                finally { _operationCancellation.Dispose(); _operationCancellation = null; SetActionButtonsEnabled(true); }
            }
        }

        /// <summary>
        /// With `moveFiles` false, only the stored paths change; with true, the folders are moved
        /// as well.
        /// </summary>
        private async System.Threading.Tasks.Task BatchChangeDefaultDirectoryAsync(bool moveFiles)
        {
            if (_updateInProgress || _operationCancellation != null) return;
            // Installer lists are handed off entirely to `ChangeInstallerFolderAsync`, without the
            // selection check below.
            if (IsInstallerList) { await ChangeInstallerFolderAsync(false, moveFiles); return; }
            var selected = SelectedRows();
            if (selected.Count == 0) { _status.Text = "기본 설치 폴더로 변경할 프로그램을 하나 이상 선택해주세요."; return; }
            // Moving real folders requires `_realUpdatesAllowed`, while the path-only change is
            // allowed regardless.
            if (moveFiles && !_realUpdatesAllowed)
            {
                MessageBox.Show(FindForm(), "실제 폴더 이동은 현재 DEV 안전 잠금으로 차단되어 있습니다.\r\n경로만 변경을 사용해주세요.", "실제 폴더 이동 잠금", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string message = moveFiles
                ? "선택한 " + selected.Count + "개 프로그램의 경로를 기본 설치 폴더로 변경하고 실제 폴더도 이동할까요?"
                : "선택한 " + selected.Count + "개 프로그램의 설치 경로를 기본 설치 폴더 아래로 변경할까요?\r\n실제 파일은 이동하지 않습니다.";
            // Only the path-only mode prepares the change engine. The matching release in finally
            // runs even when the user answers No, because that return sits inside the try.
            if (!moveFiles) PrepareChangeEngine("batchDefaultPath");
            try
            {
                if (MessageBox.Show(FindForm(), message, moveFiles ? "실제 폴더 이동 확인" : "경로 변경 확인", MessageBoxButtons.YesNo, moveFiles ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes) return;
                // The selected rows are not passed here.
                await ChangeToDefaultRootAsync(moveFiles);
            }
            finally { if (!moveFiles) ReleaseChangeEngine(); }
        }
    }
}

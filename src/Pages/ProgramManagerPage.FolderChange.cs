/*
 * Changes where the selected program rows point: to the default install root, to a root the user
 * picks, or to the folder that holds downloaded installer files. Each handler copies the selected
 * rows into lists of index, name and engine id, then sends `EngineRequest` actions to `_engine`
 * under a shared `_operationCancellation` token. On success it reloads `_store` and reselects the
 * rows by name. The custom-root and installer-folder flows first send a preview request and ask
 * for confirmation through an injectable prompt delegate or a dialog. Only after that do they send
 * the real change. A non-null `_operationCancellation` works as a busy flag, and each `finally`
 * block disposes it and sets it back to null.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {

public sealed partial class ProgramManagerPage : UserControl, INavigationPage {

        // ─────────────────────────────────────────────────────── 기본 설치 폴더로 변경
        private async Task ChangeToDefaultRootAsync(bool moveFiles)
        {
            // Returns before touching any state when `OrderSaveBlocks` reports true.
            if (OrderSaveBlocks()) return;
            List<AppItem> rows = SelectedRows();
            // Returns silently on an empty selection, while an update runs, or while another
            // operation already holds the cancellation source.
            if (rows.Count == 0 || _updateInProgress || _operationCancellation != null) return;

            // From here on the token marks the page as busy. Only the `finally` block clears it,
            // so every early return must stay inside the `try`.
            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = moveFiles ? "기본 설치 폴더로 실제 이동을 준비 중..." : "기본 설치 폴더로 경로를 안전하게 변경 중...";
            try
            {
                EngineRequest request = new EngineRequest { Action = "batchDefaultPath" };
                List<int> indices = new List<int>();
                List<string> names = new List<string>();
                List<string> ids = new List<string>();
                // The three lists stay aligned by position, so entry i of each describes the same
                // row. For example, two selected rows give three arrays of length 2.
                foreach (AppItem item in rows)
                {
                    indices.Add(item.Index);
                    names.Add(item.Name);
                    // A null `EngineId` is sent as "" so the ids array keeps the same length as
                    // the other two.
                    ids.Add(item.EngineId ?? "");
                }
                request.Data["Indices"] = indices.ToArray();
                request.Data["ExpectedNames"] = names.ToArray();
                request.Data["ExpectedIds"] = ids.ToArray();
                // "Move" asks the engine to relocate the folders, while "PathOnly" changes only
                // the recorded path.
                request.Data["Mode"] = moveFiles ? "Move" : "PathOnly";

                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "기본 폴더 변경 실패: " + response.Message;
                    MessageBox.Show(FindForm(), "기본 설치 폴더로 변경하지 못했습니다.\r\n\r\n" + response.Message, "기본 폴더 변경 오류", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Falls back to the selection size when the response has no `ChangedCount`. Three
                // selected rows would then report 3 changed, and a missing `MoveCompletedCount`
                // reads as 0.
                int changedCount = EngineData.Int32(response.Data, "ChangedCount", rows.Count);
                int movedCount = EngineData.Int32(response.Data, "MoveCompletedCount", 0);
                bool recoveryRequired = EngineData.Boolean(response.Data, "RecoveryRequired", false);
                // Rows are reselected after the reload by the names captured before the request,
                // not by the old `AppItem` objects.
                _store.Reload(true);
                SelectRowsByNames(names);
                _status.Text = moveFiles
                    ? changedCount + "개 경로 변경 · " + movedCount + "개 실제 폴더 이동 완료"
                    : changedCount + "개 설치 경로를 기본 설치 폴더로 변경 완료";
                // The recovery note is appended to whichever success message was chosen above.
                if (recoveryRequired) _status.Text += " · 이동 저널 정리 필요";
            }
            catch (OperationCanceledException) { _status.Text = "기본 폴더 변경이 취소되었습니다."; }
            catch (Exception error) { _status.Text = "기본 폴더 변경 오류: " + error.Message; }
            finally
            {
                // Clears the row the context menu targeted, on success, failure and cancel alike.
                _contextTargetRow = null;
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(true);
            }
        }

        // ─────────────────────────────────────────────────────── 지정한 폴더로 변경
        private async Task ChangeToCustomRootAsync(bool moveFiles)
        {
            if (OrderSaveBlocks()) return;
            if (_updateInProgress || _operationCancellation != null) return;
            // On the installer list, the custom-folder action goes to the installer flow with
            // `custom` set to true. That flow does its own selection and lock checks.
            if (IsInstallerList)
            {
                await ChangeInstallerFolderAsync(true, moveFiles);
                return;
            }

            List<AppItem> rows = SelectedRows();
            if (rows.Count == 0)
            {
                _status.Text = "설치 폴더를 변경할 프로그램을 하나 이상 선택해주세요.";
                return;
            }
            // Only real moves are blocked by `_realUpdatesAllowed`; a path-only change still goes
            // ahead.
            if (moveFiles && !_realUpdatesAllowed)
            {
                MessageBox.Show(FindForm(), "실제 폴더 이동은 현재 DEV 안전 잠금으로 차단되어 있습니다.\r\n'설치 폴더를 ▸ 경로만 변경'을 사용해주세요.", "실제 폴더 이동 잠금", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Every exit after this call must release the read-only engine: the rethrow below, the
            // empty-root return, and the `finally` block.
            PrepareReadOnlyEngine();
            string root;
            try
            {
                root = AskCustomRoot(rows, moveFiles);
            }
            catch
            {
                ReleaseReadOnlyEngine();
                // The bare `throw` rethrows the dialog's exception with its stack intact, after
                // the engine is released.
                throw;
            }
            // An empty or whitespace root counts as the user cancelling the folder prompt.
            if (string.IsNullOrWhiteSpace(root))
            {
                ReleaseReadOnlyEngine();
                _status.Text = "설치 폴더 변경을 취소했습니다.";
                return;
            }

            List<int> indices = new List<int>();
            List<string> names = new List<string>();
            List<string> ids = new List<string>();
            foreach (AppItem item in rows)
            {
                indices.Add(item.Index);
                names.Add(item.Name);
                ids.Add(item.EngineId ?? "");
            }

            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = "새 설치 경로를 확인하는 중... (" + rows.Count + "개)";
            try
            {
                EngineRequest previewRequest = new EngineRequest { Action = "batchCustomRootPreview" };
                // The preview and the real change are filled by the same helper, so both carry
                // identical indices, names, ids, root and mode.
                FillCustomRootRequest(previewRequest, indices, names, ids, root, moveFiles);
                EngineResponse previewResponse = await _engine.ExecuteAsync(previewRequest, _operationCancellation.Token);
                if (!previewResponse.Success)
                {
                    _status.Text = "설치 폴더 확인 실패: " + previewResponse.Message;
                    MessageBox.Show(FindForm(), "새 설치 경로를 확인하지 못했습니다. 아무것도 바꾸지 않았습니다.\r\n\r\n" + previewResponse.Message, "설치 폴더 변경", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                CustomRootPreview preview = CustomRootPreview.From(EngineData.Dictionary(previewResponse.Data, "Preview"));
                // The preview is stored before the prompt, so it stays readable even when the user
                // cancels or the plan is blocked.
                LastCustomRootPreview = preview;
                // The change engine is prepared only for path-only changes whose preview can
                // apply. The `finally` block releases it in every case.
                if (!moveFiles && preview.CanApply) PrepareChangeEngine("batchCustomRoot");

                bool confirmed;
                // A non-null `CustomRootPreviewPrompt` delegate replaces the dialog, and its
                // return value is the confirmation.
                if (CustomRootPreviewPrompt != null)
                {
                    confirmed = CustomRootPreviewPrompt(preview);
                }
                else
                {
                    using (CustomRootPreviewDialog dialog = new CustomRootPreviewDialog(preview))
                    {
                        confirmed = dialog.ShowDialog(FindForm()) == DialogResult.OK;
                    }
                }
                // A confirmed preview is still not applied when `CanApply` is false. In that case
                // the status shows `BlockText`; otherwise the message reports a plain user cancel.
                if (!confirmed || !preview.CanApply)
                {
                    _status.Text = preview.CanApply
                        ? "설치 폴더 변경을 취소했습니다. 아무것도 바꾸지 않았습니다."
                        : "설치 폴더를 변경하지 않았습니다: " + preview.BlockText;
                    return;
                }

                _status.Text = moveFiles ? "설치 폴더를 변경하고 실제 폴더를 옮기는 중..." : "설치 경로를 안전하게 변경 중...";
                EngineRequest request = new EngineRequest { Action = "batchCustomRoot" };
                FillCustomRootRequest(request, indices, names, ids, root, moveFiles);
                // Sends the preview's `PlanKey` with the change, or "" when it is null.
                request.Data["ExpectedPlanKey"] = preview.PlanKey ?? "";
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "설치 폴더 변경 실패: " + response.Message;
                    MessageBox.Show(FindForm(), "설치 폴더를 변경하지 못했습니다.\r\n\r\n" + response.Message, "설치 폴더 변경 오류", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // When the engine omits `ChangedCount`, the preview's `ChangeCount` is used as the
                // fallback instead of the selection size.
                int changedCount = EngineData.Int32(response.Data, "ChangedCount", preview.ChangeCount);
                int movedCount = EngineData.Int32(response.Data, "MoveCompletedCount", 0);
                bool recoveryRequired = EngineData.Boolean(response.Data, "RecoveryRequired", false);
                _store.Reload(true);
                SelectRowsByNames(names);
                _status.Text = moveFiles
                    ? changedCount + "개 경로 변경 · " + movedCount + "개 실제 폴더 이동 완료 (" + root + ")"
                    : changedCount + "개 설치 경로를 " + root + " 아래로 변경 완료";
                if (recoveryRequired) _status.Text += " · 이동 저널 정리 필요";
            }
            catch (OperationCanceledException) { _status.Text = "설치 폴더 변경이 취소되었습니다."; }
            catch (Exception error) { _status.Text = "설치 폴더 변경 오류: " + error.Message; }
            finally
            {
                // Both engine releases run on every path through the `try`, including cancellation
                // and failure.
                ReleaseReadOnlyEngine();
                ReleaseChangeEngine();
                _contextTargetRow = null;
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(true);
            }
        }

        // ─────────────────────────────────────────────────────── 설치 파일 저장 폴더 변경
        private async Task ChangeInstallerFolderAsync(bool custom, bool moveFiles)
        {
            if (OrderSaveBlocks()) return;
            // Also returns when the page is not showing the installer list.
            if (_updateInProgress || _operationCancellation != null || !IsInstallerList) return;

            List<AppItem> rows = SelectedRows();
            if (rows.Count == 0)
            {
                _status.Text = "설치 파일 저장 폴더를 바꿀 프로그램을 하나 이상 선택해주세요.";
                return;
            }
            if (moveFiles && !_realUpdatesAllowed)
            {
                // The hint names the path-only menu entry that matches the chosen flow: custom
                // parent text or default parent text.
                MessageBox.Show(FindForm(), "설치 파일 이동은 현재 DEV 안전 잠금으로 차단되어 있습니다.\r\n'" + (custom ? InstallerCustomParentText : InstallerDefaultParentText) + " ▸ 경로만 변경'을 사용해주세요.", "설치 파일 이동 잠금", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // For the default flow, `folder` stays "" and no folder prompt is shown.
            string folder = "";
            if (custom)
            {
                folder = AskInstallerFolder(rows, moveFiles);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    _status.Text = "설치 파일 저장 폴더 변경을 취소했습니다.";
                    return;
                }
            }

            // Unlike the root changes, the installer requests carry no engine ids.
            List<int> indices = new List<int>();
            List<string> names = new List<string>();
            foreach (AppItem item in rows)
            {
                indices.Add(item.Index);
                names.Add(item.Name);
            }

            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = "설치 파일 저장 폴더를 확인하는 중... (" + rows.Count + "개)";
            try
            {
                EngineRequest previewRequest = new EngineRequest { Action = "installerFolderPreview" };
                FillInstallerFolderRequest(previewRequest, indices, names, custom, folder, moveFiles);
                EngineResponse previewResponse = await _engine.ExecuteAsync(previewRequest, _operationCancellation.Token);
                if (!previewResponse.Success)
                {
                    _status.Text = "설치 파일 저장 폴더 확인 실패: " + previewResponse.Message;
                    MessageBox.Show(FindForm(), "설치 파일 저장 폴더를 확인하지 못했습니다. 아무것도 바꾸지 않았습니다.\r\n\r\n" + previewResponse.Message, "설치 파일 저장 폴더 변경", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                // Builds the preview from the whole response data, plus the `custom` and
                // `moveFiles` flags of this run.
                InstallerFolderPreview preview = InstallerFolderPreview.From(previewResponse.Data, custom, moveFiles);
                // Stored before the prompt, like the custom-root preview.
                LastInstallerFolderPreview = preview;

                bool confirmed;
                if (InstallerFolderPreviewPrompt != null)
                {
                    confirmed = InstallerFolderPreviewPrompt(preview);
                }
                else
                {
                    using (InstallerFolderPreviewDialog dialog = new InstallerFolderPreviewDialog(preview))
                    {
                        confirmed = dialog.ShowDialog(FindForm()) == DialogResult.OK;
                    }
                }
                // Same rule as the root flow: only a confirmed preview with `CanApply` true
                // reaches the change request.
                if (!confirmed || !preview.CanApply)
                {
                    _status.Text = preview.CanApply
                        ? "설치 파일 저장 폴더 변경을 취소했습니다. 아무것도 바꾸지 않았습니다."
                        : "설치 파일 저장 폴더를 바꾸지 않았습니다: " + preview.BlockText;
                    return;
                }

                _status.Text = moveFiles ? "설치 파일 저장 폴더를 바꾸고 받은 파일을 옮기는 중..." : "설치 파일 저장 폴더를 바꾸는 중...";
                EngineRequest request = new EngineRequest { Action = "installerFolderChange" };
                FillInstallerFolderRequest(request, indices, names, custom, folder, moveFiles);
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "설치 파일 저장 폴더 변경 실패: " + response.Message;
                    MessageBox.Show(FindForm(), "설치 파일 저장 폴더를 바꾸지 못했습니다.\r\n\r\n" + response.Message, "설치 파일 저장 폴더 변경 오류", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }

                _store.Reload(true);
                SelectRowsByNames(names);
                // Result lines are built and stored in `LastInstallerFolderResultLines` whether or
                // not they are shown.
                List<string> resultLines = InstallerFolderResultLines(response.Data, moveFiles);
                LastInstallerFolderResultLines = resultLines;
                int movedCount = EngineData.Int32(response.Data, "MovedCount", 0);
                // Uses the preview's `NewFolder` when the response has no `NewFolder` value.
                string newFolder = EngineData.String(response.Data, "NewFolder", preview.NewFolder);
                // Three outcomes: path-only leaves downloaded files in place; a move with
                // `movedCount` above 0 reports the count; a move with `movedCount` 0 reports that
                // only the folder setting changed.
                _status.Text = !moveFiles
                    ? "설치 파일 저장 폴더 변경 완료: " + newFolder + " · 이미 받은 파일은 그대로 둠"
                    : movedCount > 0
                        ? "설치 파일 저장 폴더 변경 · 파일 " + movedCount + "개 이동 완료: " + newFolder
                        : "옮길 설치 파일이 없어 저장 폴더만 변경: " + newFolder;
                // Result lines are shown only after a move. `InstallerFolderResultPresenter`
                // replaces the message box, which joins the lines with CRLF.
                if (moveFiles)
                {
                    if (InstallerFolderResultPresenter != null)
                        InstallerFolderResultPresenter(resultLines);
                    else
                        MessageBox.Show(FindForm(), string.Join("\r\n", resultLines.ToArray()), "설치 파일 저장 폴더 변경", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (OperationCanceledException) { _status.Text = "설치 파일 저장 폴더 변경이 취소되었습니다."; }
            catch (Exception error) { _status.Text = "설치 파일 저장 폴더 변경 오류: " + error.Message; }
            finally
            {
                // Unlike the root flow, this cleanup releases no engine, because this method never
                // prepared one.
                _contextTargetRow = null;
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(true);
            }
        }
    }
}

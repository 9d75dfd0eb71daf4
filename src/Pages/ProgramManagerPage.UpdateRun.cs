/*
 * Runs an update batch for the selected program rows through the engine, follows it with a check
 * on the updated rows, and exports the selected rows' shareable settings. A non-null
 * _operationCancellation marks the page as busy, and both the update and the export set and clear
 * it. RunUpdateAsync saves each row's record key and version, streams a runUpdate request with
 * progress and confirmation callbacks, and turns a response, cancellation or failure into one
 * UpdateBatchResult for FinalizeUpdateOperation. It then awaits the pending check.
 * RunPostUpdateChecksAsync waits a bounded time for other work to finish, drops rows that no
 * longer resolve, and rewords check failures on rows whose update had finished.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// Runs the update job for the selected rows, then the check after the job.
        /// </summary>
        private async Task RunUpdateAsync(bool force)
        {
            if (OrderSaveBlocks()) return;
            List<AppItem> selectedRows = SelectedRows();
            if (selectedRows.Count == 0)
            {
                _status.Text = "먼저 프로그램을 하나 이상 선택해주세요.";
                return;
            }

            // Real updates stay locked unless they were explicitly allowed.
            if (!_realUpdatesAllowed)
            {
                _status.Text = string.IsNullOrWhiteSpace(_updateLockReason) ? "C# DEV 실제 업데이트 안전 잠금이 활성화되어 있습니다." : _updateLockReason;
                return;
            }

            // Another operation (an update or a settings export) owns the page while
            // _operationCancellation is set, and TryBegin is only tried when none does, so
            // returning here leaves every field untouched.
            if (_operationCancellation != null || !_updateTracker.TryBegin()) return;
            List<string> expectedNames = new List<string>();
            foreach (AppItem selectedRow in selectedRows) expectedNames.Add(selectedRow.Name);
            _lastBatchResult = null;
            _lastOperationWasInstaller = false;
            _operationCancellation = new CancellationTokenSource();
            _updateJobSequence = _store.NextResultSequence();
            _updateJobBefore = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (AppItem selectedRow in selectedRows)
            {
                // Remember each row's record key and version before the job starts.
                string identity = (selectedRow.EngineId ?? "").Trim();
                if (identity.Length > 0)
                    _updateJobBefore[identity] = (selectedRow.RecordKey ?? "") + "\u001E" + (selectedRow.CurrentVersion ?? "").Trim();
            }
            BeginUpdateUi(force, selectedRows);
            var progressMonitor = new System.Progress<EngineProgress>(UpdateProgressUi);
            bool resetRequested = false;
            UpdateBatchResult batchResult = null;
            try
            {
                // Keep the app's current directory pointed at its installation so
                // relative-path work resolves consistently.
                try { Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory; } catch { }
                // Send the row indices together with the expected names.
                EngineRequest request = new EngineRequest { Action = "runUpdate" };
                List<int> selectedIndices = new List<int>();
                foreach (AppItem selectedRow in selectedRows) selectedIndices.Add(selectedRow.Index);
                request.Data["Indices"] = selectedIndices.ToArray();
                request.Data["ExpectedNames"] = expectedNames.ToArray();
                request.Data["Force"] = force;
                // Set just before the engine call, so FinalizeUpdateOperation gets false only if
                // building the request threw first.
                resetRequested = true;
                EngineResponse response = await _engine.ExecuteStreamingAsync(request, progressMonitor, ConfirmInteraction, _operationCancellation.Token);
                batchResult = UpdateBatchResult.FromResponse(response, expectedNames, force);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException from the request or the streaming call ends up
                // here and is reported through FromCancelledBeforeStart.
                batchResult = UpdateBatchResult.FromCancelledBeforeStart(force);
            }
            catch (Exception exception)
            {
                AppDiagnostics.LogException("RunUpdateAsync", exception);
                batchResult = UpdateBatchResult.FromFailure(exception.Message, expectedNames, force);
            }
            finally
            {
                FinalizeUpdateOperation(batchResult, resetRequested);
            }

            // The pending list is taken and cleared before any await, so a later batch cannot
            // start the same checks again; the counter counts this check as running and is lowered
            // in the finally even if ShowUpdateResult throws.
            Task checksAfterUpdate = StartPostUpdateCheck(_postUpdatePending);
            _postUpdatePending = null;
            if (checksAfterUpdate != null) _postUpdateChecksRunning++;
            try
            {
                ShowUpdateResult(batchResult);
                if (checksAfterUpdate != null)
                {
                    try
                    {
                        await checksAfterUpdate;
                    }
                    catch (Exception exception)
                    {
                        // Check failures are only logged, so the update result that is already
                        // shown stays in place.
                        AppDiagnostics.LogException("RunUpdateAsync.PostUpdateCheck", exception);
                    }
                }
            }
            finally
            {
                if (checksAfterUpdate != null) _postUpdateChecksRunning--;
            }
        }

        /// <summary>
        /// Performs the timeout window, stale-row guard, and replacement check.
        /// </summary>
        private async Task RunPostUpdateChecksAsync(List<PendingPostCheck> pending)
        {
            // The stopwatch only runs while _checks.IsRunning, and the loop polls every 250 ms, so
            // time spent waiting on _updateInProgress alone never counts toward the 10-minute
            // limit.
            Stopwatch elapsed = new Stopwatch();
            while ((_checks.IsRunning || _updateInProgress) && elapsed.Elapsed.TotalMinutes < 10)
            {
                if (_checks.IsRunning) elapsed.Start(); else elapsed.Stop();
                await Task.Delay(250);
            }
            // Still busy after the limit, so every pending id is recorded as skipped and nothing
            // is checked.
            if (_checks.IsRunning || _updateInProgress)
            {
                var unfinishedIds = new List<string>();
                foreach (var item in pending) unfinishedIds.Add(item.Id);
                LastPostUpdateCheckSkipped = unfinishedIds;
                AppDiagnostics.Log("PostUpdateCheck: a version check ran over 10 minutes - the check after the job was not run for " + unfinishedIds.Count + " program(s)");
                return;
            }

            var checkRows = new List<AppItem>();
            var completedPost = new List<PendingPostCheck>();
            var driftedPostIds = new List<string>();
            foreach (var item in pending)
            {
                // An entry counts as drifted when its row no longer resolves or resolves to a row
                // already queued; checkRows and completedPost grow together, so they stay aligned
                // by index for the loop below.
                AppItem row = CurrentPostCheckRow(item);
                if (row == null || checkRows.Contains(row))
                {
                    driftedPostIds.Add(item.Id);
                    continue;
                }
                checkRows.Add(row);
                completedPost.Add(item);
            }
            // Null rather than an empty list when every entry was kept.
            LastPostUpdateCheckSkipped = driftedPostIds.Count > 0 ? driftedPostIds : null;
            if (checkRows.Count == 0) return;
            var postCheck = _checks.RunAsync(checkRows, false, true);
            // The sequence is read right after RunAsync starts; zero is taken to mean no check
            // started, so no row is reworded and Raise is not called.
            long postCheckToken = _checks.LastStartedSequence;
            await postCheck;
            if (postCheckToken == 0) return;
            for (int index = 0; index < checkRows.Count; index++)
            {
                AppItem row = checkRows[index];
                // Only rows that failed in this very check (ResultSequence equals the token)
                // qualify, and only if the id still finds the same row object and its RecordKey
                // matches the saved one (ordinal), so a row replaced in the meantime keeps its own
                // error.
                if (row.Status != AppStatus.Failed || row.ResultSequence != postCheckToken) continue;
                if (ReferenceEquals(FindRowById(completedPost[index].Id), row) &&
                    string.Equals(row.RecordKey ?? "", completedPost[index].RecordKey, StringComparison.Ordinal))
                {
                    string detail = string.IsNullOrWhiteSpace(row.CheckError) ? "" : " " + row.CheckError.Trim();
                    // The text says the install succeeded and only the follow-up status check
                    // failed, with the trimmed original error appended after a space.
                    row.CheckError = "업데이트는 완료했습니다(설치 성공). 이어서 한 상태 확인만 실패했습니다:" + detail;
                }
            }
            // Raised once after the loop, even when no row was reworded.
            _store.Raise(LibraryChange.Results);
        }

        /// <summary>
        /// Exports the shareable settings of the selected programs.
        /// </summary>
        private async Task ShareConfigActionAsync(bool toFile)
        {
            // Refuses while an update or another operation runs; the token source created below
            // then blocks RunUpdateAsync until the export finishes.
            if (_updateInProgress || _operationCancellation != null) return;

            List<AppItem> selectedRows = SelectedRows();
            if (selectedRows.Count == 0)
            {
                _status.Text = "공유할 프로그램을 하나 이상 선택해주세요.";
                return;
            }

            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _status.Text = "선택한 " + selectedRows.Count + "개 프로그램의 공유할 설정을 만드는 중... (저장 · 접속 안 함)";
            try
            {
                // The status line shows whatever text ExportAsync returns.
                _status.Text = await ProgramShareAction.ExportAsync(FindForm(), _engine, selectedRows, toFile, _operationCancellation.Token);
            }
            catch (OperationCanceledException)
            {
                _status.Text = "설정 공유가 취소되었습니다.";
            }
            catch (Exception exception)
            {
                _status.Text = "설정 공유 오류: " + exception.Message;
                // The status line gets the raw exception message, while the dialog shows it passed
                // through EngineMessage with a retry hint as the fallback.
                ProgramShareAction.Tell(FindForm(), "프로그램 설정 공유", "설정을 공유하지 못했습니다: " + ProgramShareCodec.EngineMessage(exception.Message, "다시 시도하세요."), MessageBoxIcon.Warning);
            }
            finally
            {
                // Disposing and clearing in the finally frees the page and re-enables the buttons
                // on every path, cancellation and failure included.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetActionButtonsEnabled(true);
            }
        }
    }
}

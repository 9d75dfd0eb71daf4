/*
 * Drives the page's user interface through the two long operations, installer downloads and update
 * batches. A Begin method disables actions and shows the progress panel in marquee mode with a
 * cancel button. Progress handlers apply engine reports only while _updateTracker is running. The
 * finalize step is gated by TryFinalize, disposes the cancellation source, re-enables actions,
 * optionally reloads, and paints the terminal state. That state is stored in the session so
 * RestoreLastOperation can rebuild the panel later. ConfirmInteraction answers engine prompts on
 * the UI thread, and the Can* helpers gate menu items on MenuIdle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage
    {
        /// <summary>
        /// When set, this replaces the built-in installer result dialog for the line list; see
        /// ShowInstallerDownloadResult.
        /// </summary>
        internal System.Action<List<string>> InstallerResultPresenter { get; set; }

        internal System.Action<PortableManager.App.Infrastructure.InstallerDownloadResult> InstallerDownloadResultPresenter { get; set; }

        /// <summary>
        /// Unlike BeginUpdateUi, this leaves the grid and editor enabled. The detail starts at zero
        /// done; for three rows it reads "선택 프로그램 3개 · 완료 0/3".
        /// </summary>
        void BeginInstallerDownloadUi(List<AppItem> rows)
        {
            SetActionButtonsEnabled(false);
            _progressPanel.Visible = true;
            _progressStatus.ForeColor = Theme.Text;
            _progressStatus.Text = "설치 파일 준비 중...";
            _progressDetail.Text = (rows.Count == 1 ? rows[0].Name : "선택 프로그램 " + rows.Count + "개") + " · 완료 0/" + rows.Count;
            _progressBar.BarColor = Theme.Accent;
            _progressBar.Value = 0;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _viewResult.Visible = false;
            _cancelUpdate.Visible = true;
            _cancelUpdate.Enabled = true;
            _cancelUpdate.Text = "취소";
            LayoutProgressPanel();
        }

        /// <summary>
        /// Reports that arrive after the tracker stops are ignored, so a late report cannot
        /// overwrite the finished panel. Each installerItem report is stored in reported under its
        /// Index.
        /// </summary>
        void InstallerDownloadProgressUi(EngineProgress progress, Dictionary<int, AppItem> byIndex, Dictionary<int, IDictionary<string, object>> reported)
        {
            if (progress == null || !_updateTracker.IsRunning) return;
            if (reported != null && string.Equals(progress.Kind, "installerItem", StringComparison.Ordinal) && progress.Item != null)
            {
                int idx = EngineData.Int32(progress.Item, "Index", -1);
                if (idx >= 0) reported[idx] = progress.Item;
            }
            // With Files 2 and FilesTotal 5 the detail starts "완료 2/5", and a negative Files shows
            // as 0. With FilesTotal 0 only the engine's detail text is shown.
            string done = progress.FilesTotal > 0 ? "완료 " + Math.Max(0, progress.Files) + "/" + progress.FilesTotal : "";
            _progressStatus.Text = progress.Status ?? "";
            string extra = progress.Detail ?? "";
            _progressDetail.Text = done.Length > 0 ? done + (extra.Length > 0 ? " · " + extra : "") : extra;
            bool transfer = string.Equals(progress.Kind, "installerTransfer", StringComparison.Ordinal);
            // Only installerTransfer reports with a percent of zero or more drive a determinate
            // bar; every other report switches back to marquee.
            if (transfer && progress.Percent >= 0)
            {
                if (_progressBar.Style != ProgressBarStyle.Continuous) _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = Math.Max(0, Math.Min(100, progress.Percent));
            }
            else if (_progressBar.Style != ProgressBarStyle.Marquee) _progressBar.Style = ProgressBarStyle.Marquee;
            _progressBar.Invalidate();
            AppItem row;
            // Success notes the received file and, if known, its version. A failure that was not a
            // cancellation notes the error. A cancelled item keeps its old note. The Results
            // change is raised in every case once the index maps to a row.
            if (string.Equals(progress.Kind, "installerItem", StringComparison.Ordinal) && progress.Item != null
                && byIndex.TryGetValue(EngineData.Int32(progress.Item, "Index", -1), out row))
            {
                if (EngineData.Boolean(progress.Item, "Success", false))
                {
                    string version = EngineData.String(progress.Item, "OnlineVersion", "");
                    row.CheckNote = "받은 파일: " + EngineData.String(progress.Item, "File", "") + (version.Length > 0 ? " (버전 " + version + ")" : "");
                }
                else if (!EngineData.Boolean(progress.Item, "Cancelled", false))
                    row.CheckNote = "받지 못함: " + EngineData.String(progress.Item, "Error", "");
                _store.Raise(LibraryChange.Results);
            }
            // A cancel request from either the engine or the tracker disables the button, so it
            // cannot be pressed twice.
            if (progress.CancelRequested || _updateTracker.CancelRequested)
            {
                _cancelUpdate.Enabled = false;
                _cancelUpdate.Text = "취소 중...";
            }
        }

        /// <summary>
        /// The state is chosen with cancellation first. For example, total 4, ok 2, failed 1,
        /// notRun 1 gives CompletedWithErrors and "받음 2/4 · 실패 1 · 시작 안 함 1" plus a fixed note that
        /// nothing was run. Failures with no successes give Failed.
        /// </summary>
        void FinalizeInstallerDownload(int total, int ok, int failed, int cancelled, int notRun, bool wasCancelled, List<string> lines, bool reload, InstallerDownloadResult result)
        {
            // Only the first finalize call proceeds; any repeat returns at once.
            if (!_updateTracker.TryFinalize()) return;
            _lastInstallerResult = result;
            // The field is cleared in finally, so MenuIdle and BusyForPageRebuild see the
            // operation as ended even if Dispose throws.
            try { if (_operationCancellation != null) _operationCancellation.Dispose(); } catch (Exception ex) { AppDiagnostics.LogException("FinalizeInstallerDownload.Cancellation", ex); }
            finally { _operationCancellation = null; }
            SetActionButtonsEnabled(true);
            if (reload)
            {
                // A reload failure is logged and finalizing goes on, so the buttons and panel
                // still reach their terminal state.
                try { _repository.Load(); RefreshPage(); _grid.Invalidate(); }
                catch (Exception ex) { AppDiagnostics.LogException("FinalizeInstallerDownload.Reload", ex); }
            }
            _lastInstallerLines = lines;
            UpdateTerminalState state = wasCancelled ? UpdateTerminalState.Cancelled : failed > 0 && ok > 0 ? UpdateTerminalState.CompletedWithErrors : failed > 0 ? UpdateTerminalState.Failed : UpdateTerminalState.Completed;
            string title = wasCancelled ? "설치 파일 받기를 취소했습니다" : failed > 0 && ok > 0 ? "설치 파일 받기 완료 (일부 실패)" : failed > 0 ? "설치 파일을 받지 못했습니다" : "설치 파일 받기 완료";
            var parts = new List<string> { "받음 " + ok + "/" + total };
            if (failed > 0) parts.Add("실패 " + failed);
            if (cancelled > 0) parts.Add("취소 " + cancelled);
            if (notRun > 0) parts.Add("시작 안 함 " + notRun);
            string summary = string.Join(" · ", parts.ToArray()) + " · 받은 파일은 실행하지 않았습니다";
            _progressBar.Style = ProgressBarStyle.Continuous;
            // The bar is filled only on a clean finish; otherwise it keeps its last value in the
            // terminal color.
            if (!wasCancelled && failed == 0) _progressBar.Value = 100;
            _progressBar.BarColor = TerminalColor(state);
            _progressPanel.Visible = true;
            _progressStatus.Text = title;
            _progressStatus.ForeColor = TerminalColor(state);
            _progressDetail.Text = summary;
            _status.Text = title + " · " + summary;
            _cancelUpdate.Enabled = false;
            _cancelUpdate.Visible = false;
            _cancelUpdate.Text = "취소";
            _viewResult.Visible = result != null || (lines != null && lines.Count > 0);
            _viewResult.Enabled = true;
            LayoutProgressPanel();
            RememberLastOperation("Installer", title, summary, state);
        }

        /// <summary>
        /// If either presenter is set, the built-in dialog is skipped, even when that presenter has
        /// nothing to receive. The dialog opens only when no presenter exists and result is
        /// non-null. A failure to open it goes to the status line.
        /// </summary>
        void ShowInstallerDownloadResult(InstallerDownloadResult result, List<string> lines)
        {
            bool handled = false;
            if (InstallerResultPresenter != null)
            {
                handled = true;
                if (lines != null && lines.Count > 0) InstallerResultPresenter(lines);
            }
            if (InstallerDownloadResultPresenter != null)
            {
                handled = true;
                if (result != null) InstallerDownloadResultPresenter(result);
            }
            if (handled || result == null) return;
            try
            {
                using (var dialog = new InstallerDownloadResultDialog(result, _engine))
                    dialog.ShowDialog(this.FindForm());
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("InstallerDownloadResultDialog", ex);
                _status.Text = "결과 창을 열지 못했습니다: " + ex.Message;
            }
        }

        /// <summary>
        /// Only the result matching kind is kept, and the others are nulled. A later restore
        /// therefore never mixes update and installer results. Without a session this does nothing.
        /// </summary>
        void RememberLastOperation(string kind, string title, string detail, UpdateTerminalState state)
        {
            if (_session == null) return;
            _session.LastOperationKind = kind;
            _session.LastUpdateResult = string.Equals(kind, "Update", StringComparison.Ordinal) ? _lastBatchResult : null;
            _session.LastInstallerResult = string.Equals(kind, "Installer", StringComparison.Ordinal) ? _lastInstallerResult : null;
            _session.LastInstallerLines = string.Equals(kind, "Installer", StringComparison.Ordinal) ? _lastInstallerLines : null;
            _session.LastPanelTitle = title ?? "";
            _session.LastPanelDetail = detail ?? "";
            _session.LastPanelState = state;
        }

        /// <summary>
        /// Rebuilds the terminal panel from the session without re-running anything. The bar is
        /// full only for Completed and empty for every other state, and the cancel button stays
        /// hidden.
        /// </summary>
        void RestoreLastOperation()
        {
            if (_session == null || string.IsNullOrEmpty(_session.LastOperationKind)) return;
            bool installer = string.Equals(_session.LastOperationKind, "Installer", StringComparison.Ordinal);
            _lastOperationWasInstaller = installer;
            _lastBatchResult = installer ? null : _session.LastUpdateResult;
            _lastInstallerResult = installer ? _session.LastInstallerResult : null;
            _lastInstallerLines = installer ? _session.LastInstallerLines : null;
            // View-result is offered for an installer run if it has a result object or any lines.
            // For an update run it needs a batch that reports results to show.
            bool hasResult = installer ? _lastInstallerResult != null || (_lastInstallerLines != null && _lastInstallerLines.Count > 0) : _lastBatchResult != null && _lastBatchResult.HasResultsToShow;
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = _session.LastPanelState == UpdateTerminalState.Completed ? 100 : 0;
            _progressBar.BarColor = TerminalColor(_session.LastPanelState);
            _progressStatus.Text = _session.LastPanelTitle ?? "";
            _progressStatus.ForeColor = TerminalColor(_session.LastPanelState);
            _progressDetail.Text = _session.LastPanelDetail ?? "";
            _cancelUpdate.Enabled = false;
            _cancelUpdate.Visible = false;
            _viewResult.Visible = hasResult;
            _viewResult.Enabled = true;
            _progressPanel.Visible = true;
            LayoutProgressPanel();
        }

        /// <summary>
        /// The grid and editor are disabled as well, so rows cannot be edited while an update runs.
        /// FinalizeUpdateOperation re-enables them.
        /// </summary>
        void BeginUpdateUi(bool force, List<AppItem> rows)
        {
            SetActionButtonsEnabled(false);
            _grid.Enabled = false;
            _editor.Enabled = false;
            _progressPanel.Visible = true;
            _progressStatus.ForeColor = Theme.Text;
            _progressStatus.Text = force ? "강제 업데이트 준비 중..." : "설치 / 업데이트 준비 중...";
            _progressDetail.Text = rows.Count == 1 ? rows[0].Name : "선택 프로그램 " + rows.Count + "개";
            _progressBar.Value = 0;
            _progressBar.Style = ProgressBarStyle.Marquee;
            _viewResult.Visible = false;
            _cancelUpdate.Visible = true;
            _cancelUpdate.Enabled = true;
            _cancelUpdate.Text = "취소";
            LayoutProgressPanel();
        }

        void FinalizeUpdateOperation(UpdateBatchResult batch, bool reloadConfig)
        {
            if (!_updateTracker.TryFinalize()) return;
            // A missing batch becomes a failure batch, so the steps below always have a title,
            // state and summary.
            if (batch == null) batch = UpdateBatchResult.FromFailure("업데이트 작업이 예기치 않게 종료되었습니다.", null, false);
            _lastBatchResult = batch;

            try
            {
                _progressBar.Style = ProgressBarStyle.Continuous;
                if (batch.RanToCompletion) _progressBar.Value = 100;
            }
            catch (Exception ex) { AppDiagnostics.LogException("FinalizeUpdateOperation.Progress", ex); }

            try { if (_operationCancellation != null) _operationCancellation.Dispose(); }
            catch (Exception ex) { AppDiagnostics.LogException("FinalizeUpdateOperation.Cancellation", ex); }
            finally { _operationCancellation = null; }

            _grid.Enabled = true;
            SetActionButtonsEnabled(true);
            if (reloadConfig)
            {
                try
                {
                    // The page is refreshed before ApplyPostUpdateStates, so FindRowById searches
                    // the reloaded rows.
                    RefreshPage();
                    List<PendingPostCheck> pending = ApplyPostUpdateStates(batch);
                    // A cancelled batch discards its queued checks.
                    _postUpdatePending = batch.State == UpdateTerminalState.Cancelled ? null : pending;
                    _icons.InvalidateAll();
                    _grid.Invalidate();
                }
                catch (Exception ex) { AppDiagnostics.LogException("FinalizeUpdateOperation.Reload", ex); }
            }
            // The editor comes back only if a row is still being edited.
            _editor.Enabled = _editingRow != null;

            ApplyTerminalDisplay(batch);
            RememberLastOperation("Update", batch.Title, batch.SummaryLine, batch.State);
            try
            {
                _currentJobId = NewJobId();
                // Each completion gets a new job id. Succeeded counts new installs, updates and
                // items that were already current.
                if (_sound != null) _sound.OperationCompleted("update:" + _currentJobId, batch.Force ? CompletionKind.ForcedUpdate : CompletionKind.Update, batch.Total, batch.NewInstallCount + batch.UpdatedCount + batch.UpToDateCount, batch.State == UpdateTerminalState.Cancelled, batch.State == UpdateTerminalState.Failed);
            }
            catch (Exception ex) { AppDiagnostics.LogException("FinalizeUpdateOperation.Sound", ex); }
        }

        void ApplyTerminalDisplay(UpdateBatchResult batch)
        {
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.BarColor = TerminalColor(batch.State);
            _progressPanel.Visible = true;
            _progressStatus.Text = batch.Title;
            _progressStatus.ForeColor = TerminalColor(batch.State);
            _progressDetail.Text = batch.SummaryLine;
            // The summary is appended to the status line only when the batch had items.
            _status.Text = batch.Title + (batch.Total > 0 ? " · " + batch.SummaryLine : "");
            _cancelUpdate.Enabled = false;
            _cancelUpdate.Visible = false;
            _cancelUpdate.Text = "취소";
            _viewResult.Visible = batch.HasResultsToShow;
            _viewResult.Enabled = true;
            LayoutProgressPanel();
        }

        /// <summary>
        /// Failed, and any state not listed, maps to the danger color.
        /// </summary>
        static System.Drawing.Color TerminalColor(UpdateTerminalState state)
        {
            switch (state)
            {
                case UpdateTerminalState.Completed:
                    return Theme.Success;
                case UpdateTerminalState.CompletedWithErrors:
                    return Theme.Warning;
                case UpdateTerminalState.Cancelled:
                    return Theme.Info;
                default:
                    return Theme.Danger;
            }
        }

        void ShowUpdateResult(UpdateBatchResult batch)
        {
            if (batch == null || !batch.HasResultsToShow) return;
            // Showing the result automatically is gated by the tracker, so a later call for the
            // same operation returns without opening anything.
            if (!_updateTracker.TryMarkResultShown()) return;
            OpenResultDialog(batch);
        }

        void ShowLastUpdateResult()
        {
            // The manual reopen path skips the tracker gate but is refused while an update runs.
            if (_lastBatchResult == null || !_lastBatchResult.HasResultsToShow || _updateInProgress) return;
            OpenResultDialog(_lastBatchResult);
        }

        void OpenResultDialog(UpdateBatchResult batch)
        {
            // A presenter fully replaces the built-in dialog.
            if (_resultPresenter != null)
            {
                _resultPresenter(batch);
                return;
            }
            try
            {
                using (var dialog = new UpdateResultDialog(batch, _engine))
                    dialog.ShowDialog(this.FindForm());
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("UpdateResultDialog", ex);
                _status.Text = "결과 창을 열지 못했습니다: " + ex.Message;
            }
        }

        void UpdateProgressUi(EngineProgress progress)
        {
            if (progress == null || !_updateTracker.IsRunning) return;
            _progressStatus.Text = progress.Status ?? "";
            _progressDetail.Text = progress.Detail ?? "";
            // A negative percent means no determinate progress, so the bar runs in marquee mode.
            if (progress.Percent < 0)
            {
                if (_progressBar.Style != ProgressBarStyle.Marquee) _progressBar.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                if (_progressBar.Style != ProgressBarStyle.Continuous) _progressBar.Style = ProgressBarStyle.Continuous;
                _progressBar.Value = Math.Max(0, Math.Min(100, progress.Percent));
            }
            _progressBar.Invalidate();
            // Once cancellation is requested, the button is disabled. During a commit it shows the
            // commit-specific label.
            if (progress.CancelRequested || _updateTracker.CancelRequested)
            {
                _cancelUpdate.Enabled = false;
                _cancelUpdate.Text = progress.CommitInProgress ? "반영 후 취소" : "취소 중...";
            }
            else if (progress.CommitInProgress)
            {
                _cancelUpdate.Enabled = true;
                _cancelUpdate.Text = "반영 후 취소";
            }
        }

        /// <summary>
        /// When set, these replace the built-in version and duplicate-file dialogs inside
        /// ConfirmInteraction.
        /// </summary>
        internal Func<EngineInteraction, bool> VersionDecisionPrompt { get; set; }

        internal Func<EngineInteraction, List<DuplicateFileGroup>, List<DuplicateFileDecision>> DuplicateDecisionPrompt { get; set; }

        /// <summary>
        /// Calls from a worker thread are marshalled with a synchronous Invoke, and the UI thread's
        /// answer is returned. For ArchiveDuplicateChoice, an empty group list or a decision count
        /// that differs from the group count means false. Otherwise the decisions are written to
        /// interaction.Answer as JSON. Any other kind becomes a Yes/No box with a default title.
        /// </summary>
        bool ConfirmInteraction(EngineInteraction interaction)
        {
            if (this.InvokeRequired) return (bool)this.Invoke(new Func<EngineInteraction, bool>(ConfirmInteraction), interaction);
            if (interaction != null && string.Equals(interaction.Kind, "VersionIncomparable", StringComparison.Ordinal))
            {
                if (VersionDecisionPrompt != null) return VersionDecisionPrompt(interaction);
                var data = interaction.Data ?? new Dictionary<string, object>();
                return VersionDecisionDialog.Ask(this.FindForm(), EngineData.String(data, "Name", ""), EngineData.String(data, "Current", ""), EngineData.String(data, "Release", ""), EngineData.String(data, "Reason", ""));
            }
            if (interaction != null && string.Equals(interaction.Kind, "ArchiveDuplicateChoice", StringComparison.Ordinal))
            {
                var data = interaction.Data ?? new Dictionary<string, object>();
                var groups = DuplicateFileChoice.FromJson(EngineData.String(data, "GroupsJson", ""));
                if (groups.Count == 0) return false;
                var decisions = DuplicateDecisionPrompt != null
                    ? DuplicateDecisionPrompt(interaction, groups)
                    : DuplicateFileChoiceDialog.Ask(this.FindForm(), EngineData.String(data, "Name", ""), EngineData.String(data, "FileName", ""), groups, true);
                if (decisions == null || decisions.Count != groups.Count) return false;
                interaction.Answer = DuplicateFileChoice.ToAnswerJson(decisions);
                return true;
            }
            return MessageBox.Show(this.FindForm(), interaction.Message ?? "", string.IsNullOrWhiteSpace(interaction.Title) ? "Portable Manager" : interaction.Title,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        void RequestSafeUpdateCancellation()
        {
            // Does nothing without a cancellation source or when the tracker refuses the request,
            // so repeated clicks send one cancel.
            if (_operationCancellation == null || !_updateTracker.TryRequestCancel()) return;
            _cancelUpdate.Enabled = false;
            _cancelUpdate.Text = "취소 중...";
            _progressDetail.Text = _lastOperationWasInstaller ? "받고 있는 파일을 멈추고 받다 만 파일은 지운 뒤 끝냅니다. 남은 항목은 받지 않습니다." : "현재 파일 작업을 안전하게 정리한 뒤 종료합니다. 설치 반영 중이면 반영 완료 직후 중단합니다.";
            // A source that was already disposed is ignored; the request has still been recorded
            // by the tracker.
            try { _operationCancellation.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// The update buttons also need no running check, real updates allowed, and a managed list.
        /// Installer download additionally needs a selection in the Installer list.
        /// ApplyUpdateCapabilityToButtons runs after these assignments, so anything it sets wins.
        /// </summary>
        void SetActionButtonsEnabled(bool enabled)
        {
            if (this.IsDisposed || this.Disposing) return;
            bool checking = _checks.IsRunning;
            _checkVersion.Enabled = enabled && !checking && _grid.SelectedCount > 0;
            _checkAllVersions.Enabled = enabled && !checking && _store.CountInList(_listPurpose) > 0;
            _edit.Enabled = enabled;
            _selectAll.Enabled = enabled;
            _grid.HeaderCheckEnabled = enabled;
            UpdateMoreMenuItems(enabled);
            _update.Enabled = enabled && !checking && _realUpdatesAllowed && IsManagedList;
            _forceUpdate.Enabled = enabled && !checking && _realUpdatesAllowed && IsManagedList;
            _downloadInstallers.Enabled = enabled && !checking && _realUpdatesAllowed && _grid.SelectedCount > 0 && _listPurpose == "Installer";
            ApplyUpdateCapabilityToButtons();
            RefreshInspector();
            if (_linkMode) UpdateLinkButtons();
        }

        /// <summary>
        /// Idle means no update, no live cancellation source, and no unsaved order change.
        /// </summary>
        bool MenuIdle { get { return !_updateInProgress && _operationCancellation == null && !HasPendingOrderSave; } }

        /// <summary>
        /// If an order save is pending, it is flushed and the user is asked to retry. Returning
        /// true tells the caller to stop.
        /// </summary>
        bool OrderSaveBlocks()
        {
            if (!HasPendingOrderSave) return false;
            FlushPendingOrderSave();
            _status.Text = "목록 순서를 저장하는 중입니다. 저장이 끝난 뒤 다시 시도하세요.";
            return true;
        }

        bool CanSortByName() { return MenuIdle && !_checks.IsRunning && _store.Items.Count > 1; }

        bool CanBackupSelection() { return MenuIdle && _grid.SelectedCount > 0; }

        bool CanRestoreSettings() { return MenuIdle && !_checks.IsRunning; }

        /// <summary>
        /// Moving files also requires real updates to be allowed, while changing folders without
        /// moving does not.
        /// </summary>
        bool CanChangeSelectedFolders(bool moveFiles)
        {
            return MenuIdle && !_checks.IsRunning && _grid.SelectedCount > 0
                && (IsManagedList || IsInstallerList)
                && (!moveFiles || _realUpdatesAllowed);
        }

        bool CanDeleteSelection() { return MenuIdle && !_checks.IsRunning && _grid.SelectedCount > 0; }

        /// <summary>
        /// Each item needs both the caller's enabled flag and its own Can* rule, so disabling
        /// actions always disables these menu items.
        /// </summary>
        void UpdateMoreMenuItems(bool enabled)
        {
            _sortByName.Enabled = enabled && CanSortByName();
            _backupSettings.Enabled = enabled && CanBackupSelection();
            _restoreSettings.Enabled = enabled && CanRestoreSettings();
            UpdateFolderMenuItems(_moreFolders, enabled);
            _manageCategories.Enabled = enabled && MenuIdle;
            _deleteRegistration.Enabled = enabled && CanDeleteSelection();
        }
    }
}

/*
 * Handles the page's batch actions: opening a list of links in the default browser, moving
 * selected rows between the active and inactive lists, and recording an existing install of the
 * program being edited through the engine. The link batch uses the _linkOpening flag and
 * _linkOpenCancel; the install recording uses _operationCancellation, which is non-null while it
 * runs, as its busy marker. Each action reports its result in _status or the editor status. Where
 * an override delegate is set, it replaces the message box, so the result can be checked without a
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;
using PortableManager.App.Engine;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Copies each non-null item before any await, so later changes to the caller's list or its
        /// items do not affect the batch being opened.
        /// </summary>
        private async Task OpenLinksAsync(List<LinkItem> items, string what)
        {
            // A second call while a batch is running does nothing. The flag is set only once there
            // is something to open, so an empty request leaves the buttons unchanged.
            if (_linkOpening) return;
            var snapshot = new List<LinkItem>();
            if (items != null)
                foreach (var it in items)
                    if (it != null) snapshot.Add(it.Copy());
            // A null list, or one holding only nulls, ends here with a status message and without
            // touching the busy flag.
            if (snapshot.Count == 0) { _status.Text = "열 링크가 없습니다."; return; }
            _linkOpening = true;
            // Refreshes the link buttons after the flag is set so they show the busy state during
            // the confirmation and the open.
            UpdateLinkButtons();
            try
            {
                // Asks for confirmation only when LinkOpener.NeedsConfirm says the count calls for
                // it.
                if (LinkOpener.NeedsConfirm(snapshot.Count))
                {
                    var confirm = LinkConfirmOverride;
                    // The default button is Button2, which is Cancel, so pressing Enter declines
                    // the batch.
                    var answer = confirm != null
                        ? confirm(snapshot.Count)
                        : MessageBox.Show(FindForm(), LinkOpener.ConfirmText(snapshot.Count), "링크 열기",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                    // Any answer other than OK, including closing the box, counts as a refusal.
                    // The return still passes through the finally block, which clears the flag.
                    if (answer != DialogResult.OK)
                    {
                        _status.Text = what + " " + snapshot.Count + "개를 열지 않았습니다.";
                        return;
                    }
                }
                _status.Text = what + " " + snapshot.Count + "개를 기본 브라우저에서 여는 중...";
                // Creates a fresh token source for each batch; the finally block disposes it and
                // clears the field.
                _linkOpenCancel = new CancellationTokenSource();
                var token = _linkOpenCancel.Token;
                // OpenAll runs on the thread pool and returns the links that failed; only their
                // count and text are used below.
                var failed = await Task.Run(() => LinkOpener.OpenAll(snapshot, token));
                // The page may be disposed while awaiting, so no status or dialog is touched
                // afterwards; the finally block still resets the state.
                if (IsDisposed) return;
                if (failed.Count == 0)
                {
                    _status.Text = what + " " + snapshot.Count + "개를 열었습니다.";
                }
                else
                {
                    // For example, 25 links with 3 failures reports 22 opened and 3 not opened.
                    _status.Text = what + " " + snapshot.Count + "개 중 " + (snapshot.Count - failed.Count)
                        + "개를 열었고 " + failed.Count + "개를 열지 못했습니다.";
                    var showFailures = LinkFailureOverride;
                    if (showFailures != null)
                    {
                        showFailures(failed);
                    }
                    else
                    {
                        // Lists at most 20 failures. With 27 failures, 20 are listed and a
                        // trailing line counts the remaining 7.
                        var sample = failed.GetRange(0, Math.Min(20, failed.Count));
                        MessageBox.Show(FindForm(),
                            "열지 못한 링크 " + failed.Count + "개:\r\n\r\n" + string.Join("\r\n", sample.ToArray())
                            + (failed.Count > 20 ? "\r\n… 외 " + (failed.Count - 20) + "개" : ""),
                            "링크 열기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            finally
            {
                if (_linkOpenCancel != null) { _linkOpenCancel.Dispose(); _linkOpenCancel = null; }
                _linkOpening = false;
                // The buttons are refreshed only if the control still exists.
                if (!IsDisposed) UpdateLinkButtons();
            }
        }

        /// <summary>
        /// Optional replacement for the warning box shown when activating fails in part or in
        /// whole. It receives the same text the status line shows.
        /// </summary>
        internal Action<string> InactiveFailureOverride { get; set; }

        private async void OnActivateSelectedClick(object sender, EventArgs e)
        {
            await ActivateSelectedAsync();
        }

        /// <summary>
        /// Sorts the selected rows of the inactive view into programs and links by looking up each
        /// Id in the two inactive maps. Rows found in neither map are ignored.
        /// </summary>
        private async Task ActivateSelectedAsync()
        {
            var rows = _inactiveView.SelectedItems;
            if (rows.Count == 0) return;
            // Refuses while another inactive change is running, and shows the busy text instead.
            if (!InactiveChangeIdle())
            {
                _status.Text = InactiveBusyText();
                return;
            }
            var programs = new List<AppItem>();
            var linkIds = new List<string>();
            foreach (var it in rows)
            {
                AppItem prog;
                LinkItem lnk;
                // Programs are checked first, so an Id present in both maps is treated as a
                // program.
                if (_inactivePrograms.TryGetValue(it.Id, out prog)) programs.Add(prog);
                else if (_inactiveLinks.TryGetValue(it.Id, out lnk)) linkIds.Add(lnk.Id);
            }
            var problems = new List<string>();
            var releasedCategories = new List<string>();
            var anyFailed = false;
            if (programs.Count > 0)
            {
                // Passing false restores the rows; a non-null result is the failure text.
                var failed = await SetInactiveWork(programs, false);
                if (failed != null)
                {
                    anyFailed = true;
                }
                var categoriesChanged = false;
                foreach (var row in programs)
                {
                    // After success, each row is looked up by key, falling back to the original
                    // row. After failure, it falls back to a name and purpose lookup, and rows
                    // still marked inactive are skipped because they were not restored.
                    var restored = failed == null
                        ? (_store.FindByKey(row.Key) ?? row)
                        : (_store.FindByKey(row.Key) ?? _store.FindByName(row.Name, row.Purpose));
                    if (restored == null || (failed != null && restored.IsInactive)) continue;
                    // Rows whose category no longer exists are released. Their names are collected
                    // for the message, and the categories are saved once after the loop.
                    if (_categories.ReleaseMissingCategory(restored))
                    {
                        categoriesChanged = true;
                        releasedCategories.Add(restored.Name);
                    }
                }
                if (categoriesChanged) _categories.Save();
                problems.Add(failed == null
                    ? "프로그램 " + programs.Count + "개를 원래 목록으로 되돌렸습니다" + TakeUncertainNote()
                    : "프로그램 " + programs.Count + "개는 활성화하지 못했습니다: " + failed);
            }
            if (linkIds.Count > 0)
            {
                try
                {
                    var releasedLinkCategories = new List<string>();
                    // Returns how many links were restored and fills in the link categories it
                    // released.
                    var n = _links.SetInactive(linkIds, false, _linkCategories, releasedLinkCategories);
                    releasedCategories.AddRange(releasedLinkCategories);
                    problems.Add("링크 " + n + "개를 링크 목록으로 되돌렸습니다");
                }
                catch (Exception ex)
                {
                    // A failure to save the links is reported alongside the program result rather
                    // than undoing the program result.
                    anyFailed = true;
                    problems.Add("링크 " + linkIds.Count + "개는 활성화하지 못했습니다(링크 목록 저장 실패: " + ex.Message + ")");
                }
            }
            var msg = string.Join(" · ", problems.ToArray());
            if (releasedCategories.Count > 0)
                msg += " · 원래 분류가 삭제되어 미분류로 둔 항목: " + string.Join(", ", releasedCategories.ToArray());
            // The note about no automatic checks, installs, downloads or link opening is added
            // only when everything succeeded.
            if (!anyFailed)
                msg += " (자동 확인 · 설치 · 다운로드 · 링크 열기 없음)";
            _status.Text = msg;
            if (anyFailed)
            {
                var showFailure = InactiveFailureOverride;
                if (showFailure != null)
                    showFailure(msg);
                else
                    MessageBox.Show(FindForm(), msg, ActivateMenuText, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // Rebuilds the list only while the page is showing the inactive view.
            if (_inactiveMode) ApplyInactiveView();
        }

        private async Task SetSelectedInactiveAsync()
        {
            if (OrderSaveBlocks())
                return;
            var rows = SelectedRows();
            if (rows.Count == 0) return;
            if (!InactiveChangeIdle())
            {
                _status.Text = InactiveBusyText();
                return;
            }
            // If the row open in the editor is part of the selection, the editor must be left
            // first; a refused leave cancels the whole move.
            if (_editingRow != null && rows.Contains(_editingRow))
            {
                if (!await TryLeaveEditorAsync()) return;
                // If the edit is still attached after leaving, the editor is cleared so it does
                // not keep showing a row that has moved to the inactive list.
                if (_editingRow != null)
                {
                    _editingRow = null;
                    _editor.LoadApp(null);
                    ShowInspectorDetails();
                }
            }
            var failed = await SetInactiveWork(rows, true);
            if (failed != null)
            {
                _status.Text = "비활성으로 옮기지 못했습니다: " + failed
                    + (IsPartlyChanged(failed) ? "" : " (바꾼 것 없음)");
                return;
            }
            _status.Text = rows.Count + "개 항목을 비활성으로 옮겼습니다. 비활성 탭에서 볼 수 있고 '활성화'로 되돌립니다(파일 · 설정은 그대로)." + TakeUncertainNote();
        }

        private async Task RecognizeExternalInstallNow()
        {
            if (OrderSaveBlocks()) return;
            var item = _editingRow;
            // Runs only for a managed row being edited while no update, other operation or check
            // is running. The status is set only when there is an edited row to show it.
            if (item == null || !item.IsManaged || _updateInProgress || _operationCancellation != null || _checks.IsRunning)
            {
                if (item != null)
                    _editor.SetStatus("다른 작업이 끝난 뒤 다시 하세요(바꾼 것 없음).");
                return;
            }
            // An unsaved install path in the editor blocks recognition, because the engine would
            // use the saved path.
            if (!string.Equals(_editor.InstallPathText,
                (item.InstallPath ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                _editor.SetStatus("설치 경로를 바꿨습니다. 먼저 설정을 저장한 뒤 기존 프로그램 인식을 하세요(바꾼 것 없음).");
                return;
            }
            // Phase one scans and asks the user to choose. The token source in the field marks the
            // page as busy, and the buttons stay disabled.
            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            RecognizeChoice choice;
            try
            {
                choice = await RecognizeInstallAction.ScanAndChooseAsync(
                    _editor, _engine, "확인하고 기록", _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose(); _operationCancellation = null; SetActionButtonsEnabled(!_updateInProgress);
            }
            // A null choice means no record is made. If the edited row changed during the scan,
            // the result is dropped.
            if (choice == null || !ReferenceEquals(item, _editingRow)) return;

            _operationCancellation = new CancellationTokenSource();
            SetActionButtonsEnabled(false);
            _editor.SetStatus("기존 프로그램 인식을 기록하는 중...");
            try
            {
                // Sends the index together with the expected name and engine id, so the engine can
                // compare them with the row it finds at that index.
                var req = new EngineRequest { Action = "applyExternalInstall" };
                req.Data["Index"] = item.Index;
                req.Data["ExpectedName"] = item.Name ?? "";
                req.Data["ExpectedId"] = item.EngineId ?? "";
                req.Data["ExePath"] = choice.ExePath;
                req.Data["Version"] = choice.Version;
                req.Data["Source"] = choice.Source;
                req.Data["Field"] = choice.Field;
                var resp = await _engine.ExecuteAsync(req, _operationCancellation.Token);
                if (!resp.Success)
                {
                    _editor.SetStatus("기존 프로그램 인식을 기록하지 못했습니다: "
                        + ProgramShareCodec.EngineMessage(resp.Message, "다시 시도하세요.") + " (바꾼 것 없음)");
                    return;
                }
                var record = EngineData.Dictionary(resp.Data, "ExternalInstall");
                // The store is reloaded only after the engine reports success, so the editor and
                // list read the new record.
                _store.Reload(true);
                _editor.SetRecognizeNote("기록함: " + AppStates.ExternalDescription(record));
                _editor.SetStatus("기존 프로그램 인식을 기록했습니다 - 현재 버전 " + choice.Version
                    + ". 다음 버전 확인에서 온라인 버전과 비교합니다(파일 · 메인 DB · 다른 설정은 바꾸지 않음).");
                _status.Text = "'" + item.Name + "' 기존 프로그램 인식 기록 · 현재 버전 " + choice.Version;
            }
            catch (OperationCanceledException) { _editor.SetStatus("기존 프로그램 인식 기록을 취소했습니다 (바꾼 것 없음)."); }
            catch (Exception ex) { _editor.SetStatus("기존 프로그램 인식을 기록하지 못했습니다: " + ex.Message); }
            finally
            {
                // As in phase one, the buttons come back only if no update started meanwhile.
                _operationCancellation.Dispose(); _operationCancellation = null; SetActionButtonsEnabled(!_updateInProgress);
            }
        }
    }
}

/*
 * Runs the page's long engine-backed actions: a website download-link test, saving an edited
 * existing program, starting a latest-version check, and a streamed installer download. The save,
 * check and download paths refuse to start while the shared _operationCancellation field is set.
 * The website test and the save create that field before calling the engine, and every path that
 * creates it disposes and clears it in a finally block. Engine results come back as
 * EngineResponse.Data and are read through EngineData helpers. They then update the editor, the
 * category and memo stores, the list store, the grid and the status text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Asks the engine for candidate download links without saving, reloads the editor with the
        /// engine's copy of the app, and opens the picker only after the busy state and buttons
        /// have been restored.
        /// </summary>
        private async Task TestWebsitePickerAsync(IDictionary<string, object> app, bool wasDirty, string requestedCategory)
        {
            // Unlike the save and download paths, this does not check for an operation already in
            // progress; it overwrites the field.
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "웹페이지의 다운로드 링크 후보를 분석하는 중... (온라인 확인 · 저장 안 함)");
            WebsitePickerData websiteResult = null;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which every editor call after the
                // await needs.
                EngineResponse response = await _engine.ExecuteAsync(WebsiteTestAction.CandidatesRequest(app), _operationCancellation.Token).ConfigureAwait(true);
                if (!response.Success)
                {
                    _editor.SetBusy(false, "파일 찾기 테스트 실패: " + response.Message);
                    return;
                }
                websiteResult = WebsitePickerData.From(response.Data);
                IDictionary<string, object> updatedApp = EngineData.Dictionary(response.Data, "App");
                if (updatedApp != null)
                {
                    // The engine's app is copied into a case-insensitive dictionary, so later key
                    // lookups ignore casing.
                    _editor.ReloadApp(new Dictionary<string, object>(updatedApp, StringComparer.OrdinalIgnoreCase));
                    _editor.SetCategoryChoices(CategoryNames(), requestedCategory);
                    // The editor is marked clean only when the user had no pending edits before
                    // the test; otherwise its dirty state is left as it is.
                    if (!wasDirty)
                    {
                        _editor.MarkClean();
                    }
                }
                _editor.SetWebsiteDetection(WebsiteTestAction.DetectedVersion(websiteResult), WebsiteTestAction.DetectedFile(websiteResult));
                _editor.SetBusy(false, WebsiteTestAction.Summary(websiteResult));
            }
            catch (OperationCanceledException)
            {
                _editor.SetBusy(false, "파일 찾기 테스트가 취소되었습니다.");
                return;
            }
            catch (Exception ex)
            {
                _editor.SetBusy(false, "확인 오류: " + ex.Message);
                return;
            }
            finally
            {
                // The finally block also runs for the early returns above, so the field is cleared
                // and the editor re-enabled on failure, cancellation and error alike; action
                // buttons stay off while an update is running.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _editor.Enabled = true;
                SetActionButtonsEnabled(!_updateInProgress);
            }

            // Reaching here means the engine call succeeded, but the parse may have produced
            // nothing, or editing may have ended while the request was running.
            if (websiteResult == null || _editingRow == null)
            {
                return;
            }
            string pageUrl = websiteResult.EffectivePageUrl;
            // The callback is read and cleared before it is invoked, so one assignment fires at
            // most once, even if the callback starts another test.
            Action ended = _testEnded;
            _testEnded = null;
            if (ended != null)
            {
                ended();
            }

            // The page URL is captured in a local, so each probe the picker starts uses this
            // result's effective URL.
            _editor.ShowWebsitePicker(websiteResult, (candidate, hosts) => WebsiteTestAction.ProbeAsync(_engine, pageUrl, candidate, hosts));
        }

        /// <summary>
        /// Returns true only after the engine confirmed the save and the list was reloaded. It
        /// returns false on any guard, on a null BuildApp, on an engine failure or on an exception.
        /// </summary>
        private async Task<bool> SaveExistingAppAsync()
        {
            if (OrderSaveBlocks())
            {
                return false;
            }
            if (_editingRow == null || _updateInProgress)
            {
                return false;
            }
            if (_operationCancellation != null)
            {
                _editor.SetStatus("다른 작업이 진행 중입니다. 작업이 끝난 뒤 저장해주세요.");
                return false;
            }

            IDictionary<string, object> app = _editor.BuildApp();
            if (app == null)
            {
                return false;
            }

            // The row's name, id and purpose are captured before the request, because the row is
            // cleared and the store reloaded after a successful save.
            bool saved = false;
            string categoryChoice = _editor.CategoryText;
            string previousName = _editingRow.Name;
            string previousId = _editingRow.EngineId;
            string previousPurpose = _editingRow.Purpose;
            _operationCancellation = new CancellationTokenSource();
            _editor.SetBusy(true, "안전 검증 및 저장 중...");
            try
            {
                EngineRequest request = new EngineRequest { Action = "saveExistingApp" };
                request.Data["App"] = app;
                request.Data["Index"] = _editingRow.Index;
                // Index and ExpectedName identify the edited row. Base is sent only when the
                // editor can supply source values for the engine record fields.
                request.Data["ExpectedName"] = _editingRow.Name;
                IDictionary<string, object> baseValues = _editor.SourceValues(EngineRecordFields);
                if (baseValues != null)
                {
                    request.Data["Base"] = baseValues;
                }
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token).ConfigureAwait(true);
                if (!response.Success)
                {
                    _editor.SetBusy(false, "저장 실패: " + response.Message);
                    return false;
                }

                IDictionary<string, object> savedApp = EngineData.Dictionary(response.Data, "App");
                // If the saved app lacks Name or Id, the row's current name and the previous id
                // are used instead.
                string savedName = EngineData.String(savedApp, "Name", _editingRow.Name);
                string savedId = EngineData.String(savedApp, "Id", previousId);
                // Category and memo entries are moved from the old name and id to the saved ones
                // before the reload, so the reloaded row can still be matched to them.
                _categories.RenameApp(previousName, previousId, savedName, savedId);
                _memos.RenameApp(previousName, previousId, savedName, savedId);
                _store.Reload(true);
                // The row is looked up again by its saved name within the same purpose, because
                // the reload replaces the previous item objects.
                AppItem listed = _store.FindByName(savedName, previousPurpose);
                if (listed != null)
                {
                    AssignCategoryByName(listed, categoryChoice);
                }
                // Clearing _editingRow here means the finally block does not re-enable the
                // now-empty editor after a successful save.
                _editingRow = null;
                _editor.LoadApp(null);
                ShowInspectorDetails();
                if (listed != null)
                {
                    _grid.SelectOnly(listed, true);
                }
                _status.Text = "설정 저장 완료: " + savedName;
                saved = true;
            }
            catch (Exception ex)
            {
                // This also catches cancellation; saved stays false and the error text is shown in
                // the editor.
                _editor.SetBusy(false, "저장 오류: " + ex.Message);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                if (_editingRow != null)
                {
                    _editor.Enabled = true;
                }
                if (!_updateInProgress)
                {
                    SetActionButtonsEnabled(true);
                }
            }
            return saved;
        }

        private async Task CheckLatestVersionsAsync(bool all)
        {
            // all chooses every listed row; otherwise only the grid selection is checked.
            List<AppItem> rows = all ? AllRows() : SelectedRows();
            if (rows.Count == 0)
            {
                _status.Text = all ? "등록된 프로그램이 없습니다." : "먼저 프로그램을 하나 이상 선택해주세요.";
                return;
            }
            // While another operation, an update or a check is running, this returns without any
            // status message.
            if (_operationCancellation != null || _updateInProgress || _checks.IsRunning)
            {
                return;
            }
            _status.Text = (all ? "전체 " : "선택 ") + rows.Count + "개 프로그램의 최신 버전을 확인 중...";
            await _checks.RunAsync(rows, all);
        }

        /// <summary>
        /// Downloads installers for the selected rows through one streaming engine request, tallies
        /// per-row outcomes, and finalizes the UI exactly once.
        /// </summary>
        private async Task DownloadInstallersAsync()
        {
            if (OrderSaveBlocks())
            {
                return;
            }
            // Runs only when the list shows installer entries; the purpose must match "Installer"
            // exactly.
            if (!string.Equals(_listPurpose, "Installer", StringComparison.Ordinal))
            {
                return;
            }
            List<AppItem> rows = SelectedRows();
            if (rows.Count == 0)
            {
                _status.Text = "먼저 설치판 다운로드 항목을 하나 이상 선택해주세요.";
                return;
            }
            if (!_realUpdatesAllowed)
            {
                _status.Text = string.IsNullOrWhiteSpace(_updateLockReason) ? "실제 다운로드 안전 잠금이 활성화되어 있습니다." : _updateLockReason;
                return;
            }
            // TryBegin comes last, so the update slot is claimed only after every other guard has
            // passed.
            if (_operationCancellation != null || _checks.IsRunning || !_updateTracker.TryBegin())
            {
                return;
            }

            _currentJobId = NewJobId();
            Stopwatch stopwatch = Stopwatch.StartNew();

            // 한 회차에 Begin과 Finalize가 반드시 한 번씩만 짝지어 동작
            _operationCancellation = new CancellationTokenSource();
            _lastOperationWasInstaller = true;
            _lastInstallerLines = null;
            _lastInstallerResult = null;
            BeginInstallerDownloadUi(rows);

            // byIndex lets progress callbacks map an engine index back to its row. reported
            // collects per-index result entries from both progress and the final results.
            Dictionary<int, AppItem> byIndex = new Dictionary<int, AppItem>();
            foreach (AppItem row in rows)
            {
                byIndex[row.Index] = row;
            }
            Dictionary<int, IDictionary<string, object>> reported = new Dictionary<int, IDictionary<string, object>>();
            // Progress<T> is created on the UI thread, so its callbacks are posted back there and
            // can update controls directly.
            Progress<EngineProgress> progress = new Progress<EngineProgress>(delegate(EngineProgress p)
            {
                InstallerDownloadProgressUi(p, byIndex, reported);
            });

            int succeeded = 0;
            int failed = 0;
            int cancelled = 0;
            int notRun = 0;
            bool cancelledByUser = false;
            string firstError = "";
            List<string> lines = new List<string>();
            bool sawProgress = false;

            // indices and expectedNames are parallel arrays in selection order.
            List<int> indices = new List<int>();
            List<string> expectedNames = new List<string>();
            foreach (AppItem row in rows)
            {
                indices.Add(row.Index);
                expectedNames.Add(row.Name);
            }

            InstallerDownloadResult result = null;

            try
            {
                EngineRequest request = new EngineRequest { Action = "downloadInstallerStream" };
                request.Data["Indices"] = indices.ToArray();
                request.Data["ExpectedNames"] = expectedNames.ToArray();
                sawProgress = true;
                EngineResponse response = await _engine.ExecuteStreamingAsync(request, progress, null, _operationCancellation.Token).ConfigureAwait(true);
                if (!response.Success)
                {
                    // A failed request counts every selected row as failed, and its message
                    // becomes the first error, with a fallback text when it is blank.
                    failed = rows.Count;
                    lines.Add(response.Message);
                    firstError = string.IsNullOrWhiteSpace(response.Message) ? "설치 파일 받기를 시작하지 못했습니다." : response.Message;
                }
                else
                {
                    IList results = EngineData.List(response.Data, "Results");
                    if (results != null)
                    {
                        foreach (object item in results)
                        {
                            IDictionary<string, object> entry = item as IDictionary<string, object>;
                            if (entry != null)
                            {
                                string resultName = EngineData.String(entry, "Name", "");
                                // An entry without an Index is still counted but is not stored in
                                // reported.
                                int resultIndex = EngineData.Int32(entry, "Index", -1);
                                if (resultIndex >= 0)
                                {
                                    reported[resultIndex] = entry;
                                }
                                // Success is tested before Cancelled; for example, three entries
                                // with one of each outcome give succeeded 1, cancelled 1, failed
                                // 1.
                                if (EngineData.Boolean(entry, "Success", false))
                                {
                                    succeeded++;
                                    lines.Add(resultName + ": " + EngineData.String(entry, "File", "") + (EngineData.Boolean(entry, "Renamed", false) ? " (같은 이름이 있어 새 이름으로 저장)" : ""));
                                }
                                else if (EngineData.Boolean(entry, "Cancelled", false))
                                {
                                    cancelled++;
                                    lines.Add(resultName + ": 취소함 (받던 파일은 지웠습니다)");
                                }
                                else
                                {
                                    failed++;
                                    lines.Add(resultName + ": " + EngineData.String(entry, "Error", "실패"));
                                }
                            }
                        }
                    }
                    notRun = EngineData.Int32(response.Data, "NotRun", 0);
                    cancelledByUser = EngineData.Boolean(response.Data, "Cancelled", false);
                }
            }
            catch (OperationCanceledException)
            {
                // On cancellation the counters stay as they were, and the finally block works out
                // how many rows never ran.
                cancelledByUser = true;
                lines.Add("사용자가 설치 파일 받기를 취소했습니다.");
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("DownloadInstallersAsync", ex);
                // An exception adds one failure rather than failing every row.
                failed++;
                lines.Add(ex.Message);
                firstError = ex.Message;
            }
            finally
            {
                // 시작 단계부터 전체가 안 돈 경우도 '확인 안 됨'이 0건으로 보이지 않게
                if (cancelledByUser && notRun == 0)
                {
                    // Example: 5 rows, 1 succeeded, 0 failed, 1 cancelled, cancelled by the user
                    // with NotRun 0, gives notRun = 3. Math.Max keeps the result from going
                    // negative.
                    notRun = Math.Max(0, rows.Count - succeeded - failed - cancelled);
                }
                stopwatch.Stop();

                // 결과·로그에 보낼 대표 항목을 먼저 완성
                try
                {
                    // If building the result throws, the error is logged, result stays null, and
                    // finalizing still goes ahead.
                    result = InstallerDownloadResult.Build(indices, expectedNames, reported,
                        cancelledByUser, firstError, stopwatch.ElapsedMilliseconds, _currentJobId);
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("DownloadInstallersAsync.Result", ex);
                }
                // This sits in the finally block, so each run that passed the guards finalizes
                // exactly once, whatever the outcome.
                FinalizeInstallerDownload(rows.Count, succeeded, failed, cancelled, notRun, cancelledByUser, lines, sawProgress, result);
            }

            // 클립보드·장시간 로그를 먹을 수 있는 작업은 UI 상태 반영(FinalizeInstallerDownload) 이후에
            if (_updateTracker.TryMarkResultShown())
            {
                ShowInstallerDownloadResult(result, lines);
            }
        }
    }
}

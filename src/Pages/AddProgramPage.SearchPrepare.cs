/*
 * Runs a provider search through the engine, turns a chosen search result into an editable program
 * draft, guards leaving that draft when it has unsaved edits, and lists a GitHub release's asset
 * names. While an operation runs, `_operationCancellation` holds its token source, and the entry
 * points that check it return early if it is already set. `_currentSearch` says which search run
 * may still publish its results. `_preparedApp` holds the current draft. Double-clicking a row
 * goes through `PrepareRowAsync`, which calls `VerifyAndPopulate`, which asks
 * `TryLeaveEditorAsync` before replacing an edited draft.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    public sealed partial class AddProgramPage : UserControl, INavigationPage {
        /// <summary>
        /// Exceptions are caught inside this method, because it is async void and an exception
        /// escaping it could not be observed by a caller.
        /// </summary>
        private async void RunProviderSearch(string provider, string query) {
            // Returns without any status message, so a second search started during another
            // operation is silently ignored.
            if (_operationCancellation != null) return; // 이미 다른 작업이 진행 중
            // Each run gets the next number from `_searchRunIds`; for example, after two earlier
            // searches this run gets Id 3.
            DropResultsOfAnotherSignIn();
            var run = new SearchRun {
                Id = ++_searchRunIds,
                Cancel = new CancellationTokenSource(),
                Query = query
            };
            // The finally block compares `_currentSearch` against this run object by reference, so
            // a newer search that replaces it makes this run's results be dropped.
            _currentSearch = run;
            _operationCancellation = run.Cancel;
            UpdateSearchButtonText();
            SetSearchStatus(ProviderTitle(provider) + " 검색 중: " + query, null);
            ShowBlockedGuide("", "");
            run.Operation = _opStatus.Begin("검색 중 · " + ProviderTitle(provider));
            // The operation handle is copied now, while this run still owns it, and is later
            // handed to `FinishProviderSearch`.
            int searchOperation = run.Operation;
            var results = new ScopeResults { Query = query };
            bool succeeded = false;
            bool cancelled = false;
            try {
                var request = new EngineRequest { Action = "searchProvider" };
                request.Data["Query"] = query;
                request.Data["Provider"] = provider;
                EngineResponse response = await _engine.ExecuteAsync(request, run.Cancel.Token);
                // A failed response still fills `results`; the return below runs the finally
                // block, so the failure text, notes and refusal flag are reported like a normal
                // result.
                if (!response.Success) {
                    List<string> notes;
                    string failure = SplitSearchFailure(response.Message, out notes);
                    results.Notes = notes;
                    results.Status = "검색 실패: " + ShortenSearchWarning(failure);
                    results.Blocked = IsRefusal(response.Message);
                    return;
                }
                results.Rows = ReadCandidates(response.Data);
                results.Notes = CollectSearchNotes(response.Data, null);
                results.Status = ProviderResultStatus(provider, results.Rows, query);
                succeeded = true;
            }
            catch (OperationCanceledException) {
                results.Status = "검색이 취소되었습니다.";
                cancelled = true;
            }
            catch (Exception exception) { results.Status = "검색 오류: " + exception.Message; }
            finally {
                // The token source is disposed for every outcome, but only a run that is still
                // current reports anything.
                run.Cancel.Dispose();
                if (ReferenceEquals(_currentSearch, run))
                    FinishProviderSearch(run, provider, query, results, succeeded, cancelled, searchOperation);
            }
        }

        private async Task VerifyAndPopulate() {
            SearchCandidate selected = CurrentCandidate();
            if (selected == null) { _searchStatus.Text = "먼저 검색 결과를 선택해주세요."; return; }
            if (_operationCancellation != null) return; // 이미 준비가 진행 중
            // Rows that `HandleSpecialRow` claims never reach the engine.
            if (HandleSpecialRow(selected)) return;
            // 수정한 설정이 있으면 확인부터 요청합니다.
            if (!await TryLeaveEditorAsync()) return;
            if (_operationCancellation != null) return; // 이미 준비가 진행 중
            // This token source also marks the page busy until the finally block clears it.
            _operationCancellation = new CancellationTokenSource();
            _searchStatus.Text = IsProviderSearchSource(selected.Provider)
                ? "페이지를 분석해 공식 다운로드 설정을 준비하는 중: " + selected.Provider + " · " + selected.Name + " (온라인 확인 · 저장 안 함)"
                : "선택 항목 검증 중: " + selected.Provider + " · " + selected.Name;
            int downloadOperation = _opStatus.Begin("선택 후보로 설정 준비 중");
            // The defaults mean that any early return or unexpected exception ends as an error.
            // Only the success path and cancellation replace them; the refusal path changes the
            // message but keeps the error tone.
            StatusTone finalTone = StatusTone.Error;
            string finalMessage = "설정 준비 실패";
            try {
                var request = new EngineRequest { Action = "prepareCandidate" };
                request.Data["Candidate"] = selected.Raw;
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                if (!response.Success) {
                    // Chocolatey details are read only for that error code. If `From` yields null,
                    // the generic failure text below is used.
                    var rejection = EngineData.String(response.Data, "ErrorCode", "") ==
                        "CHOCOLATEY_UNSUPPORTED"
                            ? ChocolateyAnalysis.From(
                                EngineData.Dictionary(response.Data, "Chocolatey"))
                            : null;
                    if (rejection != null) {
                        // An empty name means no alternative, so the hint is left off.
                        string portable = ChocolateyPortableAlternative(selected, rejection.PackageId);
                        _searchStatus.Text = "설정 준비 결과: " + rejection.StatusLine() +
                            (portable.Length > 0
                                 ? " · 같은 검색 결과의 '" + portable + "' 패키지를 확인해 보세요."
                                 : "");
                        finalMessage = "설정 준비 실패 · 이 패키지는 쓸 수 없음";
                        ChocolateyNotice.Show(FindForm(), rejection, portable);
                        return;
                    }
                    _searchStatus.Text = "설정 준비 실패: " + response.Message;
                    return;
                }
                IDictionary<string, object> app = EngineData.Dictionary(response.Data, "App");
                if (app == null) { _searchStatus.Text = "엔진이 프로그램 설정을 반환하지 않았습니다."; return; }
                // Copied with case-insensitive keys, so later lookups in the draft ignore key
                // casing.
                _preparedApp = new Dictionary<string, object>(app, StringComparer.OrdinalIgnoreCase);
                LoadPreparedIntoEditor(false, "필요한 값만 확인한 뒤 추가하세요.");
                _preparedFromManual = false;
                // 엔진이 자동 구성한 결과가 있으면 요약을 보여 주고 필요하면 다운로드 선택을 요청합니다.
                IDictionary<string, object> auto = EngineData.Dictionary(response.Data, "AutoConfig");
                if (auto != null) {
                    var summary = AggregatorAutoSummary.From(auto);
                    _editor.SetAggregatorAutoConfig(summary);
                    _editor.SetStatus(summary.StatusText(_editor.VerifyButtonText));
                    if (summary.NeedsChoice) _editor.OfferDownloadChoice();
                }
                ChocolateyAnalysis choco = ChocolateyAnalysis.From(
                    EngineData.Dictionary(response.Data, "Chocolatey"));
                if (choco != null) {
                    _editor.SetChocolateyAnalysis(choco);
                    if (choco.NeedsChoice) _editor.OfferChocolateyChoice();
                }
                string onlineNotice = PortableAppsOnlineNotice(
                    EngineData.Dictionary(response.Data, "PortableApps"));
                if (onlineNotice.Length > 0) _editor.SetStatus(onlineNotice);
                // Status text priority is: Chocolatey analysis, then the online notice, then the
                // plain completion text.
                _searchStatus.Text = choco != null
                    ? "설정 준비 완료 · Chocolatey 패키지 분석: " + choco.StatusLabel +
                        " · 오른쪽에서 확인 후 추가하세요."
                    : onlineNotice.Length > 0
                        ? "설정 준비 완료 · " + onlineNotice
                        : "설정 준비 완료 · 오른쪽에서 확인 후 추가하세요.";
                // Tone priority is: the online notice gives a warning; otherwise a warning the
                // editor already shows, for example one set by the auto-config or Chocolatey
                // steps, is kept; otherwise success.
                if (onlineNotice.Length > 0) {
                    finalTone = StatusTone.Warning;
                    finalMessage = "설정 준비 완료 · 온라인 설치형 확인 필요";
                }
                else if (_editor.StatusToneValue == StatusTone.Warning) {
                    finalTone = StatusTone.Warning;
                    finalMessage = "설정 준비 완료 · 파일 선택 필요";
                }
                else { finalTone = StatusTone.Success; finalMessage = "설정 준비 완료"; }
            }
            catch (OperationCanceledException) {
                _searchStatus.Text = "설정 준비가 취소되었습니다.";
                finalTone = StatusTone.Warning; finalMessage = "설정 준비 취소됨";
            }
            catch (Exception exception) { _searchStatus.Text = "설정 준비 오류: " + exception.Message; }
            finally {
                // Clearing the field here on every path is what lets the next search or
                // preparation start.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _opStatus.Finish(downloadOperation, finalTone, finalMessage);
            }
        }

        // 결과를 더블클릭하면 그 줄을 골라 설정을 준비하고, autoCreate이면 준비된 설정을 바로 추가합니다.
        private async Task PrepareRowAsync(SearchCandidate row, bool autoCreate) {
            // Expander and no-result rows act on the single click (CellClick), not here.
            if (row == null || row.Kind != SearchRowKind.Candidate) return;
            // Finds the grid row bound to this exact candidate object by reference.
            int index = -1;
            for (int i = 0; i < _results.Rows.Count; i++) {
                if (ReferenceEquals(_results.Rows[i].DataBoundItem, row)) { index = i; break; }
            }
            // The row may have left the grid when streamed results were rebound.
            if (index < 0) return;
            // Moves the grid selection to this row before preparation reads the current candidate.
            _results.CurrentCell = _results.Rows[index].Cells[0];
            // The draft reference is captured so it can be compared after preparation to see
            // whether a new one was made.
            IDictionary<string, object> before = _preparedApp;
            await VerifyAndPopulate();
            // Only a draft this preparation made is added; a failed or refused preparation can
            // leave an earlier draft open, and that one is never added unasked.
            if (autoCreate && _preparedApp != null && !ReferenceEquals(_preparedApp, before)) await AddPreparedAppAsync();
        }

        /// <summary>
        /// Returns true when the current draft may be left or replaced, and false when the caller
        /// should stop.
        /// </summary>
        internal async Task<bool> TryLeaveEditorAsync() {
            if (_preparedApp == null) return true;
            if (_editor.IsPreparing) {
                // 진행 중인 준비 작업은 취소만 요청하고 끝날 때까지 잠시 기다립니다.
                _editor.CancelPreparation();
                // Polls at most 50 times, 20 ms apart, which is about one second, then continues
                // whether or not the preparation has finished.
                for (int waited = 0; waited < 50 && _operationCancellation != null; waited++)
                    await Task.Delay(20);
            }
            if (!_editor.Enabled) {
                // 편집기가 잠긴 동안에는 나가기나 새 선택을 받지 않습니다.
                _searchStatus.Text = "진행 중인 설정 작업이 끝난 뒤 닫을 수 있습니다.";
                return false;
            }
            if (!_editor.IsDirty) return true;
            // Returns false while a prompt is already open, so a second click cannot open another
            // one.
            if (_leavePromptOpen) return false; // 중복 클릭 방지
            string name = _editor.ProgramNameText;
            // The flag is reset in finally, so it is cleared even if the prompt throws.
            _leavePromptOpen = true;
            UnsavedChoice choice;
            try {
                // When the `UnsavedPrompt` hook is set, it replaces the dialog.
                choice = UnsavedPrompt != null
                    ? UnsavedPrompt(name)
                    : UnsavedChangesDialog.Ask(FindForm(), name, "프로그램 추가", "추가 취소");
            }
            finally { _leavePromptOpen = false; }
            // 버리기는 준비된 설정을 저장하지 않고 닫습니다.
            if (choice == UnsavedChoice.Discard) {
                _searchStatus.Text = "수정한 추가 설정을 저장하지 않고 닫았습니다.";
                return true;
            }
            if (choice == UnsavedChoice.KeepEditing) {
                _searchStatus.Text = "추가 설정 편집을 계속합니다.";
                if (_editor.CanFocus) _editor.Focus();
                return false;
            }
            // Any other choice adds the draft, and the result of that add decides whether leaving
            // may go on.
            return await AddPreparedAppAsync();
        }

        /// <summary>
        /// Runs without cancellation. A failed response becomes an `InvalidOperationException`
        /// carrying the engine message, and a missing "Assets" list gives an empty result.
        /// </summary>
        private async Task<IList<string>> GetGitHubReleaseAssetsAsync(IDictionary<string, object> app) {
            var request = new EngineRequest { Action = "getGitHubReleaseAssets" };
            request.Data["App"] = app;
            EngineResponse response = await _engine.ExecuteAsync(request, CancellationToken.None);
            if (!response.Success) throw new InvalidOperationException(response.Message);
            var names = new List<string>();
            IList assets = EngineData.List(response.Data, "Assets");
            if (assets != null) {
                foreach (object value in assets) {
                    string name = EngineData.String(value as IDictionary<string, object>, "Name", "");
                    // Blank or missing names are skipped, so the result holds only usable asset
                    // names.
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(name);
                }
            }
            return names;
        }
    }
}

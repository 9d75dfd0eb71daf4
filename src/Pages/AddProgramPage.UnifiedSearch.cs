/*
 * Runs the page's long tasks (an extraction trial, folder-list preparation, importing shared
 * settings and a unified streaming search) one at a time. Each task claims the shared
 * _operationCancellation token, opens an _opStatus operation and awaits the engine. Its finally
 * block disposes and clears the token and closes the status, which lets the next task start.
 * Unified search also streams each provider's results into a partial result set, then caches the
 * combined rows and one segment per provider under the query key. A reusable layout closure
 * arranges the link-entry panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class AddProgramPage : UserControl, INavigationPage
    {
        /// <summary>
        /// The handler does nothing unless a prepared app exists and no other task holds the shared
        /// token. Because it is async void, an exception from the trial is not caught here, but
        /// finally still releases the token and closes the status.
        /// </summary>
        private async void OnExtractionTrialRequested(object sender, ExtractionTrialEventArgs e)
        {
            if (_preparedApp == null || _operationCancellation != null)
                return;
            _operationCancellation = new CancellationTokenSource();
            int op = _opStatus.Begin("추출 시도 중");
            try
            {
                await ProviderSwitchAction.RunExtractionTrialAsync(
                    _editor, _engine, e, _operationCancellation.Token);
            }
            finally
            {
                // Disposing and then nulling the token reopens the page for work; if the field
                // stayed set, every guard that checks _operationCancellation would refuse from
                // then on.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                FinishEditorStatus(op, "추출 시도", null);
            }
        }

        /// <summary>
        /// Follows the same claim, await and release pattern as the extraction trial, and is
        /// blocked by the same shared token.
        /// </summary>
        private async void PrepareFolderList()
        {
            if (_preparedApp == null || _operationCancellation != null)
                return;
            _operationCancellation = new CancellationTokenSource();
            int op = _opStatus.Begin("폴더 목록 준비 중");
            try
            {
                await PromoteFolderAction.RunAsync(
                    _editor, _engine, _operationCancellation.Token);
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                FinishEditorStatus(op, "폴더 목록 준비", null);
            }
        }

        private async void CancelPreparedEditor()
        {
            // _preparedApp is read only after TryLeaveEditorAsync finishes, so the state at the
            // moment of closing decides whether the editor is closed.
            if (!await TryLeaveEditorAsync() || _preparedApp == null) return;
            ClosePreparedEditor("추가 작업을 취소했습니다.");
        }

        /// <summary>
        /// Returns one closure that lays out the panel and can be attached to several resize or
        /// layout events. The laying flag drops calls that layout itself triggers through
        /// SetBounds. extraPasses allows exactly one follow-up pass when the client width changed
        /// during the pass, for example because a scrollbar appeared.
        /// </summary>
        private Action CreateLinkPanelLayout(
            Panel panel, ThemedLabel nameLabel, ThemedLabel versionLabel, ThemedLabel urlLabel)
        {
            bool laying = false;
            int extraPasses = 0;
            Action layout = null;
            layout = () =>
            {
                if (laying || panel.IsDisposed) return;
                laying = true;
                int startWidth = panel.ClientSize.Width;
                bool widthChanged = false;
                try
                {
                    int x = panel.Padding.Left;
                    int top = Theme.S(10);
                    // Places every control for the given content width and returns the content
                    // height in unscrolled coordinates. y starts shifted by AutoScrollPosition.Y,
                    // which is zero or negative, so that locations are in scrolled client space;
                    // the return value adds that shift back.
                    Func<int, int> place = width =>
                    {
                        int y = top + panel.AutoScrollPosition.Y;
                        Control[][] rows =
                        {
                            new Control[] { nameLabel, _linkName },
                            new Control[] { versionLabel, _linkVersion },
                            new Control[] { urlLabel, _linkUrl },
                        };
                        foreach (Control[] row in rows)
                        {
                            row[0].Location = new Point(x, y);
                            // Each field sits Theme.S(24) below its label, and each row advances
                            // by S(24) plus the field height plus S(16). If S returned its input
                            // and a field were 23 high, each row would take 63.
                            row[1].SetBounds(x, y + Theme.S(24), width, row[1].Height);
                            y += Theme.S(24) + row[1].Height + Theme.S(16);
                        }
                        _linkAdd.FitWidth();
                        _linkAdd.Location = new Point(x, y);
                        _linkShowList.FitWidth();
                        // The list button goes beside the add button only if it fits inside x +
                        // width after an S(8) gap; otherwise it goes on its own line under the add
                        // button.
                        bool sideBySide = _linkAdd.Right + Theme.S(8) + _linkShowList.Width <= x + width;
                        _linkShowList.Location = sideBySide
                            ? new Point(_linkAdd.Right + Theme.S(8), y)
                            : new Point(x, _linkAdd.Bottom + Theme.S(8));
                        // A hidden list button does not push the status label down.
                        int bottom = _linkShowList.Visible
                            ? Math.Max(_linkAdd.Bottom, _linkShowList.Bottom)
                            : _linkAdd.Bottom;
                        // The status label is at least S(24) tall and grows to fit its wrapped
                        // text at the current width.
                        int statusHeight = Math.Max(Theme.S(24),
                            _linkStatus.GetPreferredSize(new Size(width, 0)).Height);
                        _linkStatus.SetBounds(x, bottom + Theme.S(14), width, statusHeight);
                        return _linkStatus.Bottom - panel.AutoScrollPosition.Y + panel.Padding.Bottom;
                    };
                    // The width never drops below S(160), even in a very narrow panel.
                    int contentWidth = Math.Max(Theme.S(160),
                        panel.ClientSize.Width - panel.Padding.Horizontal);
                    int contentHeight = place(contentWidth);
                    // When the content overflows and no vertical scrollbar is showing yet, the
                    // second pass narrows everything by the scrollbar width ahead of time so the
                    // fields are not clipped once the scrollbar appears. The height from this
                    // second pass is not used.
                    if (contentHeight > panel.ClientSize.Height && !panel.VerticalScroll.Visible)
                        place(Math.Max(Theme.S(160),
                            contentWidth - SystemInformation.VerticalScrollBarWidth));
                    widthChanged = panel.ClientSize.Width != startWidth;
                }
                finally
                {
                    laying = false;
                }
                // During the nested call extraPasses is 1, so that call cannot start another pass,
                // and a width that keeps changing cannot recurse without end.
                if (widthChanged && extraPasses == 0)
                {
                    extraPasses++;
                    try { layout(); }
                    finally { extraPasses--; }
                }
            };
            return layout;
        }

        /// <summary>
        /// Refuses to start while any other task holds the token. Otherwise it reads the text from
        /// a file or from the clipboard and hands it to ProgramShareAction.ImportAsync.
        /// </summary>
        private async Task ImportSharedSettingsAsync(bool fromFile)
        {
            if (_operationCancellation != null)
            {
                _importStatus.Text = "다른 작업이 진행 중입니다. 작업이 끝난 뒤 다시 시도하세요.";
                return;
            }
            string text;
            if (fromFile)
            {
                string error;
                text = ProgramShareAction.ReadFile(FindForm(), out error);
                // A non-empty error means reading failed. Empty text with no error means the file
                // dialog was dismissed.
                if (error.Length > 0)
                {
                    _importStatus.Text = error;
                    ProgramShareAction.Tell(FindForm(), "프로그램 설정 불러오기", error,
                        MessageBoxIcon.Exclamation);
                    return;
                }
                if (text.Length == 0)
                {
                    _importStatus.Text = "파일을 고르지 않았습니다.";
                    return;
                }
            }
            else
            {
                text = ProgramShareAction.ReadClipboard();
                // Only null counts as a clipboard failure; an empty string goes on to the import
                // step.
                if (text == null)
                {
                    _importStatus.Text = "클립보드를 읽지 못했습니다. 잠시 뒤 다시 시도하세요.";
                    ProgramShareAction.Tell(FindForm(), "프로그램 설정 불러오기", _importStatus.Text,
                        MessageBoxIcon.Exclamation);
                    return;
                }
            }
            _operationCancellation = new CancellationTokenSource();
            int op = _opStatus.Begin("설정 데이터 확인 중");
            // Both import buttons stay disabled until finally, so a second import cannot start
            // while the token is held.
            _importPaste.Enabled = false;
            _importFile.Enabled = false;
            _importStatus.Text = "설정 데이터를 확인하는 중... (저장 · 접속 안 함)";
            // If finishNote stays empty, finally falls back to a generic closing label for the
            // status.
            string finishNote = "";
            bool registered = false;
            try
            {
                try
                {
                    ShareImportOutcome outcome = await ProgramShareAction.ImportAsync(
                        FindForm(), _engine, text, _operationCancellation.Token);
                    // A null outcome means nothing was registered. The early return still runs
                    // finally, where registered is false and the tone is Warning.
                    if (outcome == null)
                    {
                        finishNote = "등록하지 않았습니다.";
                        _importStatus.Text = finishNote;
                        return;
                    }
                    finishNote = outcome.Message;
                    _importStatus.Text = outcome.Message;
                    if (outcome.Registered.Count == 0) return;
                    registered = true;
                    // The repository is reloaded before ProgramAdded fires, so listeners see the
                    // new entries.
                    _repository.Load();
                    ProgramAdded?.Invoke(this, EventArgs.Empty);
                    ProgramShareAction.Tell(FindForm(), "프로그램 설정 불러오기",
                        outcome.Message + "\r\n\r\n확인을 누르면 목록에서 새 항목을 보여 줍니다. 등록한 프로그램은 [버전 확인] · [파일 찾기 테스트] · [설치/업데이트]로 평소처럼 씁니다.",
                        MessageBoxIcon.Asterisk);
                    // Copying the event to a local keeps the null check and the call on the same
                    // delegate.
                    Action<string, IList<string>> imported = ProgramsImported;
                    if (imported != null)
                    {
                        // Reports the first registered pair's Value together with the keys of
                        // every pair sharing that Value. For pairs (a,X), (b,Y), (c,X) the call is
                        // imported("X", [a, c]).
                        string first = outcome.Registered[0].Value;
                        var ids = new List<string>();
                        foreach (KeyValuePair<string, string> pair in outcome.Registered)
                            if (pair.Value == first) ids.Add(pair.Key);
                        imported(first, ids);
                    }
                }
                catch (OperationCanceledException)
                {
                    finishNote = "불러오기를 취소했습니다. 아무것도 등록하지 않았습니다.";
                    _importStatus.Text = finishNote;
                }
                catch (Exception ex)
                {
                    // EngineMessage turns the exception text into a user message, with a retry
                    // hint as the fallback.
                    finishNote = "불러오기 오류: "
                        + ProgramShareCodec.EngineMessage(ex.Message, "다시 시도하세요.");
                    _importStatus.Text = finishNote;
                }
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _importPaste.Enabled = true;
                _importFile.Enabled = true;
                // The tone is Success only when at least one program was registered.
                _opStatus.Finish(op, registered ? StatusTone.Success : StatusTone.Warning,
                    finishNote.Length == 0 ? "설정 데이터 확인 종료" : finishNote);
            }
        }

        /// <summary>
        /// Each run gets a higher Id and its own token, which is stored as both _currentSearch and
        /// _operationCancellation. Because of this, finally can tell whether a newer run has
        /// replaced this one.
        /// </summary>
        private async void PromoteProgressSearch(string query)
        {
            if (_operationCancellation != null) return;
            DropResultsOfAnotherSignIn();
            var partial = new ScopeResults { Query = query };
            var run = new SearchRun
            {
                Id = ++_searchRunIds,
                Cancel = new CancellationTokenSource(),
                Query = query,
                Unified = true,
                Partial = partial,
            };
            _currentSearch = run;
            _operationCancellation = run.Cancel;
            UpdateSearchButtonText();
            _expandedGroups.Clear();
            _expandedQuery = QueryKey(query);
            // The visible list is cleared only when the panel shows the unified view (no scope and
            // no tab) for the same query key. The list is then bound to the partial set that
            // streamed provider results fill in.
            if (_searchPanel.Visible && _searchScope.Length == 0 && _unifiedTab.Length == 0
                && string.Equals(QueryKey(_query.Text), QueryKey(query), StringComparison.Ordinal))
            {
                BindResults(new List<SearchCandidate>());
                _shownPartial = partial;
            }
            SetSearchStatus("통합 검색 중: " + query, null);
            ShowBlockedGuide("", "");
            run.Operation = _opStatus.Begin("검색 중 · 통합 검색");
            int op = run.Operation;
            var combined = new ScopeResults { Query = query };
            var segments = new Dictionary<string, ScopeResults>(StringComparer.OrdinalIgnoreCase);
            bool canceled = false;
            try
            {
                var request = new EngineRequest { Action = "searchPrograms" };
                request.Data["Query"] = query;
                request.Data["Stream"] = true;
                // Progress<T> captures the synchronization context when it is created, so
                // OnSearchProviderEnded runs on the UI thread.
                Action<EngineProgress> onProgress = p =>
                    OnSearchProviderEnded(run, partial, p);
                var progress = new Progress<EngineProgress>(onProgress);
                EngineResponse response = null;
                bool streamed = false;
                try
                {
                    response = await _engine.ExecuteStreamingAsync(
                        request, progress, e => false, run.Cancel.Token);
                    streamed = true;
                }
                catch (NotSupportedException) { }
                // If the engine throws NotSupportedException for streaming, the same request is
                // sent again without the Stream flag as a single ordinary call.
                if (!streamed)
                {
                    request.Data.Remove("Stream");
                    response = await _engine.ExecuteAsync(request, run.Cancel.Token);
                }
                if (!response.Success)
                {
                    List<string> sdiag;
                    // SplitSearchFailure separates the diagnostics from the main message. A
                    // message starting with the no-results prefix is shown as an empty result
                    // rather than a failure.
                    string smsg = SplitSearchFailure(response.Message, out sdiag);
                    combined.Notes = sdiag;
                    combined.Status = smsg.StartsWith("통합 검색 결과가 없습니다", StringComparison.Ordinal)
                        ? "검색 결과 없음 ('" + query + "')"
                        : "검색 실패: " + ShortenSearchWarning(smsg);
                }
                else
                {
                    combined.Rows = ReadCandidates(response.Data);
                    combined.Notes = CollectSearchNotes(response.Data, null);
                    combined.Providers = ReadProviderStatuses(response.Data, combined.Rows);
                    foreach (var status in combined.Providers)
                    {
                        string provider = status.Provider;
                        // Each provider's segment holds the combined rows whose provider matches,
                        // ignoring case. A failed provider keeps its note, and Blocked is set when
                        // it refused.
                        var segment = new ScopeResults
                        {
                            Query = query,
                            Rows = combined.Rows.FindAll(c => string.Equals(
                                c.Provider, provider, StringComparison.OrdinalIgnoreCase)),
                        };
                        if (status.Ok)
                            segment.Status = ProviderResultStatus(
                                provider, segment.Rows, query);
                        else
                        {
                            segment.Status = "검색 실패: "
                                + ShortenSearchWarning(status.Note);
                            segment.Blocked = status.Refused;
                        }
                        // Segments are keyed without regard to case, so a later status for the
                        // same provider replaces an earlier one.
                        segments[provider] = segment;
                    }
                    bool anyAnswered = combined.Providers.Exists(s => s.Ok);
                    // Any rows mean a result count. Zero rows with at least one provider and none
                    // answering means failure. Zero rows with no providers listed, or with some
                    // provider answering, means no results.
                    if (combined.Rows.Count > 0)
                        combined.Status = "검색 결과 " + combined.Rows.Count + "개 ('" + query + "')";
                    else if (!anyAnswered && combined.Providers.Count > 0)
                        // every attempted source unavailable, not a real answer
                        combined.Status = "검색 실패: 모든 출처에서 결과를 가져오지 못했습니다 ('"
                            + query + "')";
                    else
                        combined.Status = "검색 결과 없음 ('" + query + "')";
                }
            }
            catch (OperationCanceledException)
            {
                combined.Status = "검색이 취소되었습니다.";
                canceled = true;
            }
            catch (Exception ex)
            {
                combined.Status = "검색 오류: " + ex.Message;
            }
            finally
            {
                run.Cancel.Dispose();
                // A run that has been replaced by a newer one only disposes its token and leaves
                // the state, the status, the cache and the display to the newer run.
                if (ReferenceEquals(_currentSearch, run))
                {
                    _currentSearch = null;
                    // The shared token is cleared only if it still belongs to this run.
                    if (ReferenceEquals(_operationCancellation, run.Cancel))
                        _operationCancellation = null;
                    UpdateSearchButtonText();
                    FinishSearchStatus(op, combined.Status, combined.Rows.Count);
                    string qKey = QueryKey(query);
                    // a cancelled search leaves the session cache untouched
                    if (!canceled)
                    {
                        // The combined result is cached under an empty scope, and each segment
                        // under its provider name, for the same query key.
                        _resultCache[CacheKey(qKey, "")] = combined;
                        foreach (KeyValuePair<string, ScopeResults> segment in segments)
                            _resultCache[CacheKey(qKey, segment.Key)] = segment.Value;
                    }
                    if (_expandedQuery != qKey)
                    {
                        _expandedGroups.Clear();
                        _expandedQuery = qKey;
                    }
                    if (_searchPanel.Visible)
                    {
                        // If a tab was chosen while the run was going and no tab search is
                        // pending, the filter strip goes back to its first item and the unified
                        // view.
                        if (_searchScope.Length == 0 && _unifiedTab.Length > 0
                            && !_pendingTabSearch)
                        {
                            _filterStrip.Select(0, false);
                            _unifiedTab = "";
                            UpdateSearchButtonText();
                        }
                        ShowCurrentResults(run.ShownRows, run.PickedRow);
                    }
                    // This is called even when the search panel is hidden, once this run has
                    // released the token.
                    RunPendingTabSearch();
                }
            }
        }
    }
}

/*
 * Turns the engine's search replies, which are string-keyed dictionaries, into SearchCandidate
 * rows and ProviderStatus entries, and shows them while a unified search is running and when a
 * one-provider search ends. A search run is only applied while it is still _currentSearch;
 * CancelCurrentSearch and FinishProviderSearch clear that field and release _operationCancellation
 * only when it is the run's own token. Finished results go into _resultCache under a
 * query-and-provider key, and a provider's result is also merged into the unified entry stored
 * under an empty provider. The rest lays out the panes, the name column, the manual and import
 * panels and the purpose row, and moves the prepared app into and out of the editor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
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
        /// Reads the "Rows" list of a reply into candidates. A missing list gives an empty list,
        /// and items that are not dictionaries are skipped. Missing fields fall back to defaults:
        /// empty strings, false, and 0 for the scores, except SourceConfidence, which defaults to
        /// 1. Edition comes from the "VariantLabel" key, and Raw keeps the whole row dictionary.
        /// </summary>
        private static List<SearchCandidate> ReadCandidates(IDictionary<string, object> responseData)
        {
            List<SearchCandidate> rows = new List<SearchCandidate>();
            IList found = EngineData.List(responseData, "Rows");
            if (found == null) return rows;
            foreach (object item in found)
            {
                IDictionary<string, object> row = item as IDictionary<string, object>;
                if (row == null) continue;
                rows.Add(new SearchCandidate
                {
                    Provider = EngineData.String(row, "Provider", ""),
                    Name = EngineData.String(row, "Name", ""),
                    Id = EngineData.String(row, "Id", ""),
                    Version = EngineData.String(row, "Version", ""),
                    MatchLabel = EngineData.String(row, "MatchLabel", ""),
                    SourceUrl = EngineData.String(row, "SourceUrl", ""),
                    Edition = EngineData.String(row, "VariantLabel", ""),
                    VariantChild = EngineData.Boolean(row, "VariantChild", false),
                    Score = EngineData.Int32(row, "Score", 0),
                    MatchScore = EngineData.Int32(row, "MatchScore", 0),
                    SourceConfidence = EngineData.Int32(row, "SourceConfidence", 1),
                    ProviderRank = EngineData.Int32(row, "ProviderRank", 0),
                    Details = SourceForgeDetails(row),
                    Raw = row
                });
            }
            return rows;
        }

        /// <summary>
        /// Builds the extra detail text for SourceForge rows only; a null row or any other provider
        /// (compared case-insensitively) gives an empty string. Sections are joined with CRLF: the
        /// trimmed summary if it is not empty, then a stats line, then a mirror note when "Mirror"
        /// is true.
        /// </summary>
        internal static string SourceForgeDetails(IDictionary<string, object> data)
        {
            if (data == null || !string.Equals(EngineData.String(data, "Provider", ""), "SourceForge", StringComparison.OrdinalIgnoreCase)) return "";
            List<string> sections = new List<string>();
            string summary = EngineData.String(data, "Summary", "").Trim();
            if (summary.Length > 0) sections.Add(summary);
            List<string> stats = new List<string>();
            string update = EngineData.String(data, "LastUpdate", "").Trim();
            if (update.Length > 0) stats.Add("최근 업데이트 " + update);
            int downloads = EngineData.Int32(data, "WeeklyDownloads", 0);
            // The weekly download count is always added, even when it is 0, so the stats line is
            // never empty. N0 with the invariant culture puts commas between thousands, so 1234567
            // shows as "1,234,567".
            stats.Add("이번 주 다운로드 " + downloads.ToString("N0", CultureInfo.InvariantCulture));
            sections.Add(string.Join(" · ", stats.ToArray()));
            if (EngineData.Boolean(data, "Mirror", false)) sections.Add("미러 프로젝트(다른 곳의 원본을 복제) · 원본 출처(GitHub 등)가 있으면 그쪽을 권장합니다");
            return string.Join("\r\n", sections.ToArray());
        }

                /// <summary>
                /// Picks the pill's tone from how the status text starts: the cancel prefix gives
                /// Warning, the failure or error prefixes give Error (with the refusal wording when
                /// IsRefusal matches), and anything else, including a null status, counts as
                /// success with the row count, or with "no results" when the count is 0.
                /// </summary>
                private void FinishSearchStatus(int operation, string status, int rows)
        {
            string text = status ?? "";
            if (text.StartsWith("검색이 취소", StringComparison.Ordinal)) _opStatus.Finish(operation, StatusTone.Warning, "검색 취소됨");
            else if (text.StartsWith("검색 실패", StringComparison.Ordinal) || text.StartsWith("검색 오류", StringComparison.Ordinal)) _opStatus.Finish(operation, StatusTone.Error, IsRefusal(text) ? "검색 실패 · 사이트가 자동 조회를 거부함" : "검색 실패");
            else _opStatus.Finish(operation, StatusTone.Success, rows > 0 ? "검색 완료 · " + rows + "개" : "검색 완료 · 결과 없음");
        }

        // 토스트는 검색 패널의 표 위에 겹쳐 뜹니다. 크기가 제각각이라도 가운데에 놓입니다.
        internal OperationStatusPill OperationStatus { get { return _opStatus; } }
        /// <summary>
        /// The toast is placed in _body.Bounds, which is in the coordinates of _body's parent.
        /// Math.Max(0, …) pins the toast to the body's top-left corner when it is larger than the
        /// body. For example, a body at left 10 and 800 wide with a 200-wide toast gives x = 10 +
        /// 300 = 310. Location is written only when it changes.
        /// </summary>
        private void PlaceOperationToast()
        {
            if (_opStatus == null || _body == null) return;
            // 토스트는 본문 안에서 가운데에 놓이고, 보일 때는 맨 앞으로 올라옵니다.
            Rectangle inside = _body.Bounds;
            Point spot = new Point(inside.Left + Math.Max(0, (inside.Width - _opStatus.Width) / 2), inside.Top + Math.Max(0, (inside.Height - _opStatus.Height) / 2));
            if (_opStatus.Location != spot) _opStatus.Location = spot;
            if (_opStatus.Visible) _opStatus.BringToFront();
        }
        private void ResetOperationForNewTarget()
        {
            // Resets the pill only when no operation is running. While _operationCancellation is
            // set, the running operation's progress text stays.
            if (_opStatus != null && _operationCancellation == null) _opStatus.Reset();
        }
        internal string OperationStatusText { get { return _opStatus.Text; } }

        /// <summary>
        /// Rows whose Edition is "정식" are counted as bundles of related WinGet versions. For
        /// example, 3 rows with one such row give a count of 3 plus a note about 1 bundle. The
        /// retry hint is added only when there are no rows.
        /// </summary>
        private static string ProviderResultStatus(string provider, List<SearchCandidate> rows, string query)
        {
            int editions = 0;
            foreach (SearchCandidate row in rows) if (row.Edition == "정식") editions++;
            string note = editions > 0 ? " · WinGet 관련 버전 묶음 " + editions + "개(정식 · Beta 등은 서로 다른 Package ID)" : "";
            string hint = rows.Count == 0 ? " · 검색어를 바꿔 다시 검색해 보세요" : "";
            return ProviderTitle(provider) + " 검색 결과 " + rows.Count + "개 ('" + query + "')" + note + hint;
        }

                /// <summary>
                /// _currentSearch is cleared before the token is cancelled, so that late progress
                /// callbacks fail the ReferenceEquals check in OnSearchProviderEnded and draw
                /// nothing. A token source that is already disposed throws ObjectDisposedException
                /// on Cancel, and that is ignored. A queued tab search is dropped. The longer
                /// status text is used only when partial rows were drawn and the grid still has
                /// rows.
                /// </summary>
                private void CancelCurrentSearch()
        {
            SearchRun run = _currentSearch;
            if (run == null) return;

            _currentSearch = null;
            if (ReferenceEquals(_operationCancellation, run.Cancel)) _operationCancellation = null;
            try { run.Cancel.Cancel(); }
            catch (ObjectDisposedException) { }
            _pendingTabSearch = false;
            UpdateSearchButtonText();
            _opStatus.Finish(run.Operation, StatusTone.Warning, "검색 취소됨");
            // 취소는 입력칸에 두지 않고 상태에 적는다. 입력칸은 사용자의 말을 담는 곳이고,
            // 결과가 없는데 취소 문장이 그곳에 있으면 듣지 않은 말처럼 보인다.
            SetSearchStatus(run.ShownRows && _results.Rows.Count > 0
                    ? "검색이 취소되었습니다. 끝난 출처의 결과만 보입니다(저장하지 않음) - 다시 검색하면 모든 출처를 찾습니다."
                    : "검색이 취소되었습니다.",
                null);
        }

        /// <summary>
        /// Handles one provider's end-of-search event for a unified run. The event is ignored once
        /// the run is no longer current, when its kind is not "searchProvider", or when the
        /// provider is blank. It is also ignored when that provider has already been recorded, so
        /// the first report wins. The provider's rows and status are added to partial, and the
        /// status text and pill are updated. The grid is redrawn only while this query is still the
        /// one on screen.
        /// </summary>
        private void OnSearchProviderEnded(SearchRun run, ScopeResults partial, EngineProgress p)
        {
            if (p == null || IsDisposed || !ReferenceEquals(_currentSearch, run)) return;
            if (!string.Equals(p.Kind, "searchProvider", StringComparison.OrdinalIgnoreCase) || p.Item == null) return;
            string provider = EngineData.String(p.Item, "Provider", "");
            if (provider.Length == 0 || partial.Providers.Exists(delegate(ProviderStatus s) { return string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase); })) return;

            List<SearchCandidate> batch = ReadCandidates(p.Item);
            partial.Rows.AddRange(batch);
            partial.Providers.Add(new ProviderStatus { Provider = provider, Count = batch.Count, Ok = EngineData.Boolean(p.Item, "Ok", true), Refused = EngineData.Boolean(p.Item, "Refused", false), Note = EngineData.String(p.Item, "Note", "") });

            // When the event has no Done or Total, done falls back to the number of providers
            // recorded so far and total to SearchProviders.Length. For example, after 2 of 5
            // providers have reported, the text reads "2/5" and the three providers not yet in
            // partial.Providers are listed as still searching.
            int done = EngineData.Int32(p.Item, "Done", partial.Providers.Count);
            int total = EngineData.Int32(p.Item, "Total", SearchProviders.Length);
            List<string> waiting = new List<string>();
            if (done < total) foreach (string name in SearchProviders) if (!partial.Providers.Exists(delegate(ProviderStatus s) { return string.Equals(s.Provider, name, StringComparison.OrdinalIgnoreCase); })) waiting.Add(ProviderTitle(name));
            partial.Status = "통합 검색 중 · 출처 " + done + "/" + total + " 끝 · 지금까지 " + partial.Rows.Count + "개 ('" + run.Query + "')" + (waiting.Count > 0 ? " · 찾는 중: " + string.Join(", ", waiting.ToArray()) : "");
            _opStatus.Progress(run.Operation, "검색 중 · 출처 " + done + "/" + total);

            // 아직 이 화면에 그릴 수 있는 검색일 때만 그립니다.
            if (!_searchPanel.Visible || _searchScope.Length > 0 || !string.Equals(QueryKey(_query.Text), QueryKey(run.Query), StringComparison.Ordinal)) return;
            // With a single provider tab selected, only that provider's event refreshes the view,
            // through ShowCurrentResults. The grouped partial view is not bound here.
            if (_unifiedTab.Length > 0)
            {
                if (string.Equals(_unifiedTab, provider, StringComparison.OrdinalIgnoreCase)) ShowCurrentResults();
                return;
            }

            string freshQuery = QueryKey(run.Query);
            // Expanded groups belong to one query key, so a different query starts with every
            // group collapsed.
            if (_expandedQuery != freshQuery) { _expandedGroups.Clear(); _expandedQuery = freshQuery; }
            BindResultsKeepingPlace(BuildGroupedView(partial), run.PickedRow);
            _shownPartial = partial;
            run.ShownRows = true;
            SetSearchStatus(partial.Status, null);
        }

        /// <summary>
        /// Rebinding replaces the grid rows, so the picked item and the item at the top of the view
        /// are captured first. Afterwards they are found again by SameResultRow, not by index. The
        /// position a candidate has in view is used as its grid row index, and the bounds check
        /// guards against a mismatch.
        /// </summary>
        private void BindResultsKeepingPlace(List<SearchCandidate> view, bool keepPick)
        {
            // 새로 그릴 때 고른 항목과 본 위치도 가려지지 않게 합니다.
            SearchCandidate picked = keepPick && _results.CurrentRow != null ? _results.CurrentRow.DataBoundItem as SearchCandidate : null;
            int topIndex = _results.FirstDisplayedScrollingRowIndex;
            SearchCandidate top = topIndex >= 0 && topIndex < _results.Rows.Count ? _results.Rows[topIndex].DataBoundItem as SearchCandidate : null;

            BindResults(view);
            if (picked != null)
            {
                int row = view.FindIndex(delegate(SearchCandidate c) { return SameResultRow(c, picked); });
                if (row >= 0 && row < _results.Rows.Count)
                {
                    _results.ClearSelection();
                    _results.Rows[row].Selected = true;
                    _results.CurrentCell = _results.Rows[row].Cells[0];
                }
            }
            // Nothing needs restoring when the grid had no scroll index, or when it was at the top
            // with no pick. With a pick, setting CurrentCell may have scrolled the grid, so the
            // old top is restored even when it was 0.
            if (topIndex < 0 || (topIndex == 0 && picked == null)) return;
            int topRow = top == null ? -1 : view.FindIndex(delegate(SearchCandidate c) { return SameResultRow(c, top); });
            // If the old top item is gone, the same index is reused, capped at the last row. For
            // example, a top index of 7 in a new view of 5 rows gives row 4. Setting the scroll
            // index can throw InvalidOperationException, and that is ignored.
            if (topRow < 0) topRow = Math.Min(topIndex, _results.Rows.Count - 1);
            if (topRow >= 0 && topRow < _results.Rows.Count) { try { _results.FirstDisplayedScrollingRowIndex = topRow; } catch (InvalidOperationException) { } }
        }

        /// <summary>
        /// Row identity is Kind, Provider and GroupProvider compared case-insensitively, plus Id
        /// compared case-sensitively. Version and scores are not compared, so a row whose details
        /// changed still matches.
        /// </summary>
        private static bool SameResultRow(SearchCandidate a, SearchCandidate b)
        {
            return a.Kind == b.Kind && string.Equals(a.Provider, b.Provider, StringComparison.OrdinalIgnoreCase) && string.Equals(a.Id, b.Id, StringComparison.Ordinal) && string.Equals(a.GroupProvider, b.GroupProvider, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds a fingerprint of the GitHub token settings, with the token values reduced to
        /// ShortHash. When it differs from the last recorded fingerprint, the cached results and
        /// group expansion are dropped. On the first call _resultAuth is null, so the fingerprint
        /// is only recorded.
        /// </summary>
        private void DropResultsOfAnotherSignIn()
        {
            string auth = _repository.GetSettingString("GitHubTokenEnv", "") + "|" + ShortHash(_repository.GetSettingString("GitHubTokenProtected", "")) + "|" + ShortHash(_repository.GetSettingString("GitHubToken", "")) + "|" + _repository.GetSettingString("GitHubTokenStorage", "") + "|" + _repository.GetSettingString("GitHubTokenFile", "");
            if (_resultAuth != null && !string.Equals(_resultAuth, auth, StringComparison.Ordinal))
            {
                _resultCache.Clear();
                _expandedGroups.Clear();
                _expandedQuery = "";
            }
            _resultAuth = auth;
        }

        /// <summary>
        /// Returns the first 8 bytes of the SHA-256 of the value's UTF-8 bytes as 16 uppercase hex
        /// digits, with the dashes that BitConverter puts between bytes removed. Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string ShortHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            using (System.Security.Cryptography.SHA256 hash = System.Security.Cryptography.SHA256.Create())
            {
                byte[] digest = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));
                return BitConverter.ToString(digest, 0, 8).Replace("-", "");
            }
        }

        /// <summary>
        /// When the reply has a "Providers" list it is used as it is, and an empty list gives no
        /// statuses. Without that list, statuses are built for each known provider from its row
        /// count and the first warning starting with "Provider:". A provider with no rows and no
        /// such warning gets no entry.
        /// </summary>
        private static List<ProviderStatus> ReadProviderStatuses(IDictionary<string, object> data, List<SearchCandidate> rows)
        {
            List<ProviderStatus> statuses = new List<ProviderStatus>();
            IList found = EngineData.List(data, "Providers");
            if (found != null)
            {
                foreach (object item in found)
                {
                    IDictionary<string, object> row = item as IDictionary<string, object>;
                    if (row != null) statuses.Add(new ProviderStatus { Provider = EngineData.String(row, "Provider", ""), Count = EngineData.Int32(row, "Count", 0), Ok = EngineData.Boolean(row, "Ok", true), Refused = EngineData.Boolean(row, "Refused", false), Note = EngineData.String(row, "Note", "") });
                }
                return statuses;
            }

            IList warnings = EngineData.List(data, "Warnings");
            foreach (string provider in SearchProviders)
            {
                int count = rows.FindAll(delegate(SearchCandidate c) { return string.Equals(c.Provider, provider, StringComparison.OrdinalIgnoreCase); }).Count;
                string note = "";
                if (warnings != null) foreach (object item in warnings)
                {
                    string text = Convert.ToString(item) ?? "";
                    // The note is the text after the first colon. For example, "GitHub: rate
                    // limited" with no GitHub rows gives Ok false and the note "rate limited", and
                    // Refused is set from IsRefusal. When the provider has rows, the note is found
                    // but not used.
                    if (text.TrimStart().StartsWith(provider + ":", StringComparison.OrdinalIgnoreCase)) { note = text.Substring(text.IndexOf(':') + 1).Trim(); break; }
                }
                if (count > 0) statuses.Add(new ProviderStatus { Provider = provider, Count = count });
                else if (note.Length > 0) statuses.Add(new ProviderStatus { Provider = provider, Ok = false, Refused = IsRefusal(note), Note = note });
            }
            return statuses;
        }

        /// <summary>
        /// Ends a one-provider search the same way cancelling does for the run fields, then reports
        /// the outcome on the pill. A cancelled search is not cached.
        /// </summary>
        private void FinishProviderSearch(SearchRun run, string provider, string query, ScopeResults stored, bool ok, bool cancelled, int operation)
        {
            _currentSearch = null;
            if (ReferenceEquals(_operationCancellation, run.Cancel)) _operationCancellation = null;
            UpdateSearchButtonText();
            FinishSearchStatus(operation, stored.Status, stored.Rows.Count);
            string key = QueryKey(query);
            if (cancelled) { if (_searchPanel.Visible) ShowCurrentResults(); RunPendingTabSearch(); return; }
            // The provider's result is stored under its own key. If a unified result for the same
            // query is cached under the empty provider, that provider's status in it is updated or
            // added.
            _resultCache[CacheKey(key, provider)] = stored;
            ScopeResults cached;
            if (_resultCache.TryGetValue(CacheKey(key, ""), out cached))
            {
                ProviderStatus mine = cached.Providers.Find(delegate(ProviderStatus s) { return string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase); });
                if (mine == null)
                {
                    mine = new ProviderStatus { Provider = provider };
                    cached.Providers.Add(mine);
                }
                mine.Ok = ok;
                mine.Count = stored.Rows.Count;
                mine.Refused = stored.Blocked;
                mine.Note = ok ? "" : stored.Status;
                // Only a successful search replaces the provider's rows in the unified entry. A
                // failed one keeps the old rows and puts its status text in the note. The unified
                // status text is rewritten only when rows remain.
                if (ok)
                {
                    cached.Rows.RemoveAll(delegate(SearchCandidate c) { return string.Equals(c.Provider, provider, StringComparison.OrdinalIgnoreCase); });
                    cached.Rows.AddRange(stored.Rows);
                    cached.Status = cached.Rows.Count > 0 ? "검색 결과 " + cached.Rows.Count + "개 ('" + cached.Query + "')" : cached.Status;
                }
            }
            if (_searchPanel.Visible) ShowCurrentResults();
            RunPendingTabSearch();
        }

        /// <summary>
        /// Collects warnings for display, all of them when onlyProvider is null, otherwise only
        /// those starting with "onlyProvider:". Blank items are skipped. Each note is shortened,
        /// then cut to 240 characters (237 plus "..."), and duplicates are checked after cutting.
        /// Collection stops at 12 notes.
        /// </summary>
        internal static List<string> CollectSearchNotes(IDictionary<string, object> data, string onlyProvider)
        {
            List<string> notes = new List<string>();
            IList warnings = EngineData.List(data, "Warnings");
            if (warnings == null) return notes;
            foreach (object item in warnings)
            {
                string text = item == null ? "" : Convert.ToString(item);
                if (string.IsNullOrWhiteSpace(text)) continue;
                if (onlyProvider != null && !text.TrimStart().StartsWith(onlyProvider + ":", StringComparison.OrdinalIgnoreCase)) continue;
                text = ShortenSearchWarning(text);
                if (text.Length > 240) text = text.Substring(0, 237) + "...";
                if (!notes.Contains(text)) notes.Add(text);
                if (notes.Count >= 12) break;
            }
            return notes;
        }

        /// <summary>
        /// Splits a failure message into a main sentence and notes. The first non-blank line starts
        /// main, and later lines are appended with a space until the line starting "검색 중 참고". After
        /// that line only "- " lines become notes, shortened, capped at 240 characters and
        /// de-duplicated; other lines are dropped. For example, "A\nB\n검색 중 참고\n- x\n- x" gives
        /// main "A B" and one note. Null input gives empty results.
        /// </summary>
        internal static string SplitSearchFailure(string message, out List<string> notes)
        {
            notes = new List<string>();
            string main = "";
            bool inList = false;
            string clean = (message ?? "").Replace("\r", "");
            foreach (string raw in clean.Split('\n'))
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                if (main.Length == 0) main = s;
                else if (s.StartsWith("검색 중 참고", StringComparison.Ordinal)) inList = true;
                else if (inList && s.StartsWith("- ", StringComparison.Ordinal)) { string note = ShortenSearchWarning(s.Substring(2)); if (note.Length > 240) note = note.Substring(0, 237) + "..."; if (!notes.Contains(note)) notes.Add(note); }
                else if (!inList) main += " " + s;
            }
            return main;
        }

        private void SetEditingLayout(bool editing)
        {
            // Layout runs only when the mode actually changes.
            if (_editingLayout == editing) return;
            _editingLayout = editing;
            LayoutPanes();
        }

        // 제목 문장이 길면 넘치는 글자는 제목칸 폭 안에서 줄을 바꾸고, 그만큼 제목칸을 높입니다.
        // 짧으면 제목칸 높이는 기본 높이로 돌아갑니다.
        private void FitEditorTitle()
        {
            if (_editorTitle == null || _editorTitle.Width <= 0) return;
            // Math.Max(1, …) keeps the measuring width positive when padding is as wide as the
            // control.
            int inner = Math.Max(1, _editorTitle.Width - _editorTitle.Padding.Horizontal);
            Size measured = TextRenderer.MeasureText(_editorTitle.Text ?? "", _editorTitle.Font, new Size(inner, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // The height is the top padding plus the wrapped text height plus S(10), and never
            // less than S(52). A one-line title stays at S(52), and a wrapped title grows the box.
            int want = Math.Max(Theme.S(52), _editorTitle.Padding.Top + measured.Height + Theme.S(10));
            if (_editorTitle.Height != want) _editorTitle.Height = want;
        }

        /// <summary>
        /// The left pane is hidden while editing. The right pane is shown while editing or in
        /// manual mode, and its Visible property is written only when that state changes. The
        /// middle width is then picked from three cases, each with a floor.
        /// </summary>
        private void LayoutPanes()
        {
            if (_body == null || _leftPane == null || _middlePane == null) return;
            int clientWidth = _body.ClientSize.Width - _body.Padding.Horizontal;
            _leftPane.Visible = !_editingLayout;
            bool wantRight = _editingLayout || _manualModeShown;
            if (_rightPane != null && _rightPaneShown != wantRight)
            {
                _rightPaneShown = wantRight;
                _rightPane.Visible = wantRight;
            }
            if (_editingLayout)
            {
                // While editing, the middle pane takes whatever is left after S(800), kept between
                // S(380) and S(520). If S(n) returns n, a client width of 1200 gives 400.
                _middlePane.Width = Math.Max(Theme.S(380), Math.Min(Theme.S(520), clientWidth - Theme.S(800)));
            }
            else if (!wantRight)
            {
                // 오른쪽 설정 화면이 닫혀 있으면 가운데가 남은 폭 전체를 씁니다.
                _middlePane.Width = Math.Max(Theme.S(440), clientWidth - _leftPane.Width);
            }
            else
            {
                // With the settings pane open, the middle pane takes the width left of S(500)
                // beyond the left pane, kept between S(440) and S(720).
                _middlePane.Width = Math.Max(Theme.S(440), Math.Min(Theme.S(720), clientWidth - _leftPane.Width - Theme.S(500)));
            }

            // 설정 중에는 가운데 칸이 좁으므로 버전 열을 숨깁니다.
            foreach (DataGridViewColumn col in _results.Columns)
            {
                // The version column is found by its header text, so it is only hidden or shown
                // while that header matches.
                if (col.HeaderText == "버전") col.Visible = !_editingLayout;
            }
            FitNameColumn();
        }

        /// <summary>
        /// Sums the widths of visible columns that are neither the name column nor Fill columns.
        /// The name column then gets two fifths of the rest, after the vertical scroll bar width is
        /// taken off, and never less than its MinimumWidth. For example, a client width of 1000,
        /// fixed columns of 300 and a 17-pixel scroll bar give 683 * 2 / 5 = 273.
        /// </summary>
        private void FitNameColumn()
        {
            if (_nameColumn == null || _results == null) return;
            int fixedWidth = 0;
            foreach (DataGridViewColumn col in _results.Columns)
            {
                if (!col.Visible || ReferenceEquals(col, _nameColumn) || col.AutoSizeMode == DataGridViewAutoSizeColumnMode.Fill) continue;
                fixedWidth += col.Width;
            }
            int available = _results.ClientSize.Width - fixedWidth - SystemInformation.VerticalScrollBarWidth;
            int want = Math.Max(_nameColumn.MinimumWidth, available * 2 / 5);
            if (_nameColumn.Width != want) _nameColumn.Width = want;
        }

        // 직접 추가 화면: 칸들을 위에서부터 쌓고, 안내 글은 폭에 맞춰 줄을 바꾼 높이로 둡니다.
        private void LayoutManual()
        {
            // _manualLaying also tells the guide's TextChanged handler not to queue another pass.
            if (_manualLaying || _manualPanel.IsDisposed) return;
            // The try/finally clears the flag even if stacking throws, so later layout passes are
            // not blocked.
            _manualLaying = true;
            try
            {
                // _backToSearch is skipped by the stacking so that the line below can place it.
                StackModePanel(_manualPanel, _backToSearch);
                // The back-to-search button keeps its place right of the create button, as
                // ShowManualMode put it.
                _backToSearch.Location = new Point(_manualCreate.Right + Theme.S(12), _manualCreate.Top);
            }
            finally { _manualLaying = false; }
        }

        // 불러오기 화면: 붙여 넣기 단추 아래에 파일 단추를 세로로 두고, 상태 글은 그 아래에서 줄을 바꿉니다.
        private void LayoutImport()
        {
            // The same re-entry guard as in the manual layout. Passing no skip control stacks
            // every child.
            if (_importLaying || _importPanel.IsDisposed) return;
            _importLaying = true;
            try { StackModePanel(_importPanel, null); }
            finally { _importLaying = false; }
        }

        /// <summary>
        /// Stacks the children of a mode panel from the top in the order they were added, at the
        /// constructor's left edge S(20). Text boxes and labels that do not size themselves take
        /// the inner width, and such a label is as tall as its wrapped text (at least S(24)).
        /// Buttons and self-sizing captions keep their size. A caption starts a new group S(20)
        /// below, and its field follows S(6) under it; other rows are S(12) apart. skip is placed
        /// by the caller.
        /// </summary>
        private static void StackModePanel(Panel panel, Control skip)
        {
            int x = Theme.S(20);
            // The inner width leaves S(20) on each side and never drops below S(160).
            int width = Math.Max(Theme.S(160), panel.ClientSize.Width - Theme.S(40));
            // AutoScrollPosition.Y is zero or negative, so rows keep their place when scrolled.
            int y = Theme.S(8) + panel.AutoScrollPosition.Y;
            Control previous = null;
            foreach (Control child in panel.Controls)
            {
                if (ReferenceEquals(child, skip)) continue;
                ThemedLabel label = child as ThemedLabel;
                bool caption = label != null && label.Role == "caption";
                if (previous != null)
                {
                    ThemedLabel above = previous as ThemedLabel;
                    // A caption always starts S(20) below the previous control, even below another
                    // caption. A control right under a caption follows at S(6), and any other pair
                    // is S(12) apart.
                    y = previous.Bottom + (caption ? Theme.S(20) : above != null && above.Role == "caption" ? Theme.S(6) : Theme.S(12));
                }
                if (child is TextBox)
                {
                    // Text boxes are stretched to the inner width but keep their own height.
                    child.SetBounds(x, y, width, child.Height);
                }
                else if (label != null && !label.AutoSize)
                {
                    string text = label.Text ?? "";
                    // Empty text is measured as a space, so the label keeps one line of height.
                    int wanted = TextRenderer.MeasureText(text.Length == 0 ? " " : text, label.Font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
                    label.SetBounds(x, y, width, Math.Max(Theme.S(24), wanted + Theme.S(4)));
                }
                else
                {
                    // Buttons and self-sizing labels are only moved, never resized.
                    child.Location = new Point(x, y);
                }
                previous = child;
            }
        }

        // 등록할 목록: 한 줄에 들어가면 전환 단추를, 좁으면 세로로 쌓은 선택 단추를 보입니다.
        private void LayoutPurposeStack()
        {
            // Puts the purpose caption at the left of an S(44) line and decides between the
            // one-line switch and the stacked chips. The row's height changes to fit the chips
            // when they are used.
            if (_purposeRow == null || _purposeSwitch == null || _purposeStack == null || _purposeRow.Controls.Count == 0) return;
            // The caption is the row's first child; the constructor adds it before the switch.
            Control caption = _purposeRow.Controls[0];
            int pad = Theme.S(16);
            int line = Theme.S(44);
            caption.Location = new Point(pad, (line - caption.Height) / 2);
            int left = caption.Right + Theme.S(12);
            // Stacking is chosen when the switch's measured width is more than the room right of
            // the caption, less the right pad.
            bool stacked = _purposeSwitch.MeasureWidth(false) > _purposeRow.ClientSize.Width - left - pad;
            int height = line;
            if (!stacked)
            {
                _purposeSwitch.Location = new Point(left, (line - _purposeSwitch.Height) / 2);
            }
            else
            {
                // One chip per line under the caption, as wide as the row allows.
                int width = Math.Max(Theme.S(120), _purposeRow.ClientSize.Width - pad * 2);
                int y = 0;
                foreach (FlatButton chip in _purposeStackButtons)
                {
                    chip.SetBounds(0, y, width, chip.Height);
                    y = chip.Bottom + Theme.S(4);
                }
                // The stack height drops the S(4) gap after the last chip, and Math.Max keeps it
                // at zero when there are no chips. The row then grows to S(8) below the stack.
                _purposeStack.SetBounds(pad, caption.Bottom + Theme.S(8), width, Math.Max(0, y - Theme.S(4)));
                height = _purposeStack.Bottom + Theme.S(8);
            }
            // Visibility is written only when it differs, so repeated layout passes do not toggle
            // the controls.
            if (_purposeSwitch.Visible == stacked) _purposeSwitch.Visible = !stacked;
            if (_purposeStack.Visible != stacked) _purposeStack.Visible = stacked;
            // Changing the height raises Resize again; that pass finds the same layout and stops.
            if (_purposeRow.Height != height) _purposeRow.Height = height;
        }

        internal bool EditingLayoutActive { get { return _editingLayout; } }
        internal int NameColumnWidth { get { return _nameColumn.Width; } }

        internal bool SettingsPaneShown { get { return _rightPaneShown; } }
        internal int MiddlePaneWidth { get { return _middlePane.Width; } }
        /// <summary>
        /// Reports 0 while the settings pane is hidden, whatever width the pane has kept.
        /// </summary>
        internal int RightPaneWidth { get { return _rightPaneShown ? _rightPane.Width : 0; } }

        internal int FilterStripRows
        {
            // A collapsed filter strip reports 0 rows.
            get { return !_filterStrip.Collapsed ? _filterStrip.Rows : 0; }
        }

        /// <summary>
        /// Index 2 maps to "Installer", 1 to "VersionOnly", and any other index to the empty
        /// default. An unchanged value returns early, so the editor is not told again and the
        /// status pill is not reset.
        /// </summary>
        private void OnPurposeSwitchChanged()
        {
            string mapped = _purposeSwitch.SelectedIndex == 2 ? "Installer" : (_purposeSwitch.SelectedIndex == 1 ? "VersionOnly" : "");
            if (mapped == _purpose) return;
            _purpose = mapped;

            // 준비된 편집기가 있으면 고른 용도를 편집기에도 알립니다.
            if (_preparedApp != null) _editor.SetPurpose(mapped);
            ResetOperationForNewTarget();
        }

        internal string Purpose
        {
            get { return _purpose; }
            // The setter never writes _purpose itself. It moves the switch to the index that
            // OnPurposeSwitchChanged maps back: VersionOnly to 1, Installer to 2, and anything
            // else to 0.
            set
            {
                string normalized = AppPurposes.Normalize(value);
                _purposeSwitch.SelectedIndex = normalized == "VersionOnly" ? 1 : (normalized == "Installer" ? 2 : 0);
            }
        }

        /// <summary>
        /// Expects _preparedApp to be set, since it is indexed without a check. A chosen purpose
        /// overwrites the prepared data and clears InstallPath, and an Installer with a blank
        /// DownloadFolder gets "Installers". With no purpose chosen, the Purpose key is removed.
        /// The editor flags are set before LoadApp, and the install path the editor shows right
        /// after loading is kept in _generatedInstallPath.
        /// </summary>
        private void LoadPreparedIntoEditor(bool advanced, string status)
        {
            SetEditingLayout(true);
            // 사용자가 용도 토글에서 고른 값은 준비된 앱 데이터보다 우선합니다.
            if (_purpose.Length > 0)
            {
                _preparedApp["Purpose"] = _purpose;
                _preparedApp["InstallPath"] = "";
                if (_purpose == "Installer" && string.IsNullOrWhiteSpace(EngineData.String(_preparedApp, "DownloadFolder", ""))) _preparedApp["DownloadFolder"] = "Installers";
            }
            else _preparedApp.Remove("Purpose");

            _editor.AllowPurposeChange = true;
            _editor.NewDraft = true;
            _editor.LoadApp(_preparedApp);
            _generatedInstallPath = _editor.InstallPathText;
            // Category choices are offered only when a category source exists, with "미분류" as the
            // fallback name.
            if (_categories != null)
            {
                List<string> categories = new List<string>();
                foreach (CategoryInfo category in _categories.Categories) categories.Add(category.Name);
                _editor.SetCategoryChoices(categories, "미분류");
            }
            _editor.SaveButtonText = "프로그램 추가";
            _editor.SetStatus(status);
            _editorTitle.Text = "설정 확인 및 추가 · " + EngineData.String(_preparedApp, "Name", "");
        }

        /// <summary>
        /// Clears every piece of prepared-app state and empties the editor before leaving the
        /// editing layout. The given status goes to the search status text.
        /// </summary>
        private void ClosePreparedEditor(string status)
        {
            _preparedApp = null;
            _preparedFromManual = false;
            _generatedInstallPath = "";
            _editor.LoadApp(null);
            SetEditingLayout(false);
            _editorTitle.Text = "설정 확인 및 추가";
            _searchStatus.Text = status;
            ResetOperationForNewTarget();
        }

        internal Func<string, UnsavedChoice> UnsavedPrompt { get; set; }

        /// <summary>
        /// Editor changes count as unsaved only while a prepared app is loaded.
        /// </summary>
        internal bool HasUnsavedEditorChanges { get { return _preparedApp != null && _editor.IsDirty; } }

        /// <summary>
        /// Returns a PortableApps notice for a folder reply, or an empty string for null. The
        /// online-only case takes precedence and falls back to FileName when there is no online
        /// file name. The newer-online case needs an online file name. Every other case gives no
        /// notice.
        /// </summary>
        internal static string PortableAppsOnlineNotice(IDictionary<string, object> folder)
        {
            if (folder == null) return "";
            string fileName = EngineData.String(folder, "FileName", "");
            string version = EngineData.String(folder, "Version", "");
            string onlineFileName = EngineData.String(folder, "OnlineFileName", "");
            string onlineVersion = EngineData.String(folder, "OnlineVersion", "");
            if (EngineData.Boolean(folder, "OnlineOnly", false))
                return "PortableApps: 이 폴더에는 온라인 설치형 패키지(" + (onlineFileName.Length > 0 ? onlineFileName : fileName) + ")만 있습니다. 버전 확인에 쓰려면 세부 설정의 '온라인 설치형 패키지 허용'을 직접 켜세요(켜기 전에는 이 패키지로 확인하지 않음). 온라인 설치형은 설치 중에 프로그램을 따로 받으므로 이 프로그램은 설치하지 않습니다 - 확인하세요.";
            if (EngineData.Boolean(folder, "OnlineNewer", false) && onlineFileName.Length > 0)
                return "PortableApps: 일반 패키지 " + version + "(" + fileName + ")보다 새 온라인 설치형 " + onlineVersion + "(" + onlineFileName + ")이 있습니다. 기본은 일반 패키지로 확인합니다 - '온라인 설치형 패키지 허용'을 켜면 둘을 같은 기준(제품 버전 → 패키지 Rev)으로 비교합니다(온라인 설치형은 설치하지 않음). 확인하세요.";
            return "";
        }
    }
}

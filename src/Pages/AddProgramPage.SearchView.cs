/*
 * Runs the search-results side of the add-program page. It reacts to filter-tab changes and runs a
 * search at once or defers it while another operation holds the cancellation token. It groups
 * combined results by provider into a ranked list with preview limits, expander rows and no-result
 * rows, and reacts to clicks on those rows. It also drives the status line and its info chip, the
 * blocked-provider guide, the owner-drawn source list, and the link from the editor's program name
 * to the install path and manual name. Many internal members only read or poke live controls so a
 * verification run can check the layout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    public sealed partial class AddProgramPage : UserControl, INavigationPage {
        /// <summary>
        /// Stores the new tab key after dropping results from another sign-in. When the query is
        /// non-empty and this query/tab pair has no cached results, it either searches at once or,
        /// if an operation is already running, raises _pendingTabSearch for RunPendingTabSearch. In
        /// that running case control still falls through to ShowCurrentResults.
        /// </summary>
        private void OnUnifiedTabChanged() {
            DropResultsOfAnotherSignIn();
            _unifiedTab = _filterStrip.SelectedKey;
            UpdateSearchButtonText();
            string query = (_query.Text ?? "").Trim();
            if (query.Length > 0 && CachedResults(query, _unifiedTab) == null) {
                // Fresh results arrive shortly; until then keep what is on screen instead of flashing empty.
                if (_operationCancellation == null) {
                    _pendingTabSearch = false;
                    // An empty tab key is the all-providers tab, which goes through
                    // PromoteProgressSearch instead of a single provider search.
                    if (_unifiedTab.Length == 0) { PromoteProgressSearch(query); return; }
                    RunProviderSearch(_unifiedTab, query);
                    return;
                } else {
                    _pendingTabSearch = true;
                }
            }
            ShowCurrentResults();
        }
        /// <summary>
        /// Consumes the deferred tab search at most once: the flag is cleared before any check, so
        /// a request that no longer applies is dropped, not retried later.
        /// </summary>
        private void RunPendingTabSearch() {
            if (!_pendingTabSearch) { return; }
            _pendingTabSearch = false;
            // Does nothing while the search panel is hidden, while a scoped search is set, or
            // while another operation still holds the cancellation token.
            if (!_searchPanel.Visible || _searchScope.Length > 0 || _operationCancellation != null) { return; }
            string query = (_query.Text ?? "").Trim();
            // An empty query or a cache hit for the current tab needs no new search.
            if (query.Length == 0 || CachedResults(query, _unifiedTab) != null) { return; }
            if (_unifiedTab.Length == 0) { PromoteProgressSearch(query); return; }
            RunProviderSearch(_unifiedTab, query);
        }
        /// <summary>
        /// Builds the grid rows for the combined results. Rows are bucketed by provider,
        /// case-insensitively, in first-seen order. Each bucket keeps the smallest score, match,
        /// confidence and rank seen, so lower values rank higher. Buckets are then sorted, cut to a
        /// preview with an expander row, and followed by no-result rows for providers that answered
        /// with nothing.
        /// </summary>
        private List<SearchCandidate> BuildGroupedView(ScopeResults unified) {
            List<ResultGroup> groups = new List<ResultGroup>();
            Dictionary<string, ResultGroup> byProvider = new Dictionary<string, ResultGroup>(StringComparer.OrdinalIgnoreCase);
            foreach (SearchCandidate item in unified.Rows) {
                ResultGroup group;
                // A null provider is keyed and stored as "", so such rows share one group.
                if (!byProvider.TryGetValue(item.Provider ?? "", out group)) {
                    // Order is the provider's position in SearchProviders; a provider not found
                    // there gets SearchProviders.Length, e.g. 3 with three known providers, so it
                    // sorts after all of them.
                    group = new ResultGroup { Provider = item.Provider ?? "", Order = Array.IndexOf(SearchProviders, item.Provider) < 0 ? SearchProviders.Length : Array.IndexOf(SearchProviders, item.Provider) };
                    byProvider[group.Provider] = group;
                    groups.Add(group);
                }
                group.Rows.Add(item);
                if (item.Score < group.BestScore) { group.BestScore = item.Score; }
                if (item.MatchScore < group.BestMatch) { group.BestMatch = item.MatchScore; }
                if (item.SourceConfidence < group.BestConfidence) { group.BestConfidence = item.SourceConfidence; }
                if (item.ProviderRank < group.Rank) { group.Rank = item.ProviderRank; }
            }
            // Ascending comparison on best score, then best match, best confidence, provider rank,
            // and finally the fixed provider order as the last tie-breaker.
            groups.Sort(delegate(ResultGroup a, ResultGroup b) {
                int order = a.BestScore.CompareTo(b.BestScore);
                if (order == 0) { order = a.BestMatch.CompareTo(b.BestMatch); }
                if (order == 0) { order = a.BestConfidence.CompareTo(b.BestConfidence); }
                if (order == 0) { order = a.Rank.CompareTo(b.Rank); }
                if (order == 0) { order = a.Order.CompareTo(b.Order); }
                return order;
            });
            List<SearchCandidate> view = new List<SearchCandidate>();
            foreach (ResultGroup group in groups) {
                // Counts only non-variant rows toward the preview. The cut falls on the first
                // primary row past GroupPreviewRows, so variant children stay with their parent.
                // Example with a limit of 3 and rows A, A-child, B, C, D: the count reaches 4 at D
                // (index 4), giving visibleBest 4 and hidden 1.
                bool expanded = _expandedGroups.Contains(group.Provider);
                int visibleBest = group.Rows.Count;
                int shown = 0;
                for (int index = 0; index < group.Rows.Count; index++) {
                    if (!group.Rows[index].VariantChild) { shown++; }
                    if (shown > GroupPreviewRows) { visibleBest = index; break; }
                }
                // hidden is taken before expansion overrides visibleBest. An expanded group
                // therefore still gets its expander row with the same count, which lets it be
                // collapsed again.
                int hidden = group.Rows.Count - visibleBest;
                if (expanded) { visibleBest = group.Rows.Count; }
                for (int index = 0; index < visibleBest; index++) { view.Add(group.Rows[index]); }
                if (hidden > 0) {
                    // Expander rows carry empty Id, Name and Version and use GroupProvider to name
                    // the group they toggle.
                    view.Add(new SearchCandidate { Kind = SearchRowKind.Expander, Provider = group.Provider, GroupProvider = group.Provider, HiddenCount = hidden, Expanded = expanded, Id = "", Name = "", Version = "" });
                }
            }
            // Adds a no-result row, in SearchProviders order, for each provider whose status is OK
            // with a zero count and that produced no rows at all.
            foreach (string provider in SearchProviders) {
                ProviderStatus status = unified.Providers.Find(delegate(ProviderStatus s) { return string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase); });
                if (status != null && status.Ok && status.Count == 0 && !byProvider.ContainsKey(provider)) {
                    view.Add(new SearchCandidate { Kind = SearchRowKind.NoResult, Provider = provider, GroupProvider = provider, Id = "", Name = "", Version = "" });
                }
            }
            return view;
        }
        /// <summary>
        /// Returns false for null or ordinary candidate rows so the caller handles them as picks.
        /// Expander rows toggle their group and rebuild the grid. No-result rows switch the source
        /// list to that provider's own search.
        /// </summary>
        private bool HandleSpecialRow(SearchCandidate row) {
            if (row == null || row.Kind == SearchRowKind.Candidate) { return false; }
            if (row.Kind == SearchRowKind.Expander) {
                // HashSet-style toggle: Remove fails when the group was collapsed, so it is added,
                // which expands it.
                if (!_expandedGroups.Remove(row.GroupProvider)) { _expandedGroups.Add(row.GroupProvider); }
                // The partial results on screen are reused only when their query key matches the
                // box text; otherwise the all-providers cache entry ("") for that text is used.
                // With neither, the click is still reported as handled.
                ScopeResults unified = _shownPartial != null && string.Equals(QueryKey(_shownPartial.Query), QueryKey(_query.Text), StringComparison.Ordinal) ? _shownPartial : CachedResults(_query.Text, "");
                if (unified == null) { return true; }
                // The scroll position is read before BindResults, which rebinds the grid and moves
                // the selection to row 0.
                int scroll = _results.FirstDisplayedScrollingRowIndex;
                List<SearchCandidate> grouped = BuildGroupedView(unified);
                BindResults(grouped);
                int target = grouped.FindIndex(delegate(SearchCandidate c) { return c.Kind == SearchRowKind.Expander && string.Equals(c.GroupProvider, row.GroupProvider, StringComparison.OrdinalIgnoreCase); });
                if (target >= 0 && target < _results.Rows.Count) {
                    _results.CurrentCell = _results.Rows[target].Cells[1];
                    // Restores the old scroll but never past the expander, so the row just clicked
                    // stays in view; e.g. old scroll 12 and expander at 8 gives 8.
                    if (scroll >= 0 && scroll < _results.Rows.Count) { _results.FirstDisplayedScrollingRowIndex = Math.Min(scroll, target); }
                }
            } else {
                SearchInProvider(row.GroupProvider);
            }
            return true;
        }
        /// <summary>
        /// Selects the provider's entry in the source list. Re-selecting the current item would
        /// raise no change event, so OnSourceChanged is called directly in that case. The query
        /// text is then focused and fully selected for retyping.
        /// </summary>
        private void SearchInProvider(string provider) {
            SourceOption option = FindOption(provider);
            if (option == null) { return; }
            if (_sources.SelectedItem == option) { OnSourceChanged(); } else { _sources.SelectedItem = option; }
            if (_query.CanFocus) { _query.Focus(); _query.SelectAll(); }
        }
        // Reporting accessors so screenshot verification can read the live layout.
        internal string UnifiedTab { get { return _unifiedTab; } }
        internal bool FilterStripVisible { get { return _filterStrip.Visible; } }
        internal bool FilterStripCollapsed { get { return _filterStrip.Collapsed; } }
        internal string FilterStripCollapsedText { get { return _filterStrip.CollapsedText; } }
        internal string FilterChipText(string provider) { return _filterStrip.ChipText(_filterStrip.IndexOf(provider)); }
        internal bool FilterChipCaution(string provider) { return _filterStrip.ChipCaution(_filterStrip.IndexOf(provider)); }
        internal string FilterChipTip(string provider) { return _filterStrip.ChipTip(_filterStrip.IndexOf(provider)); }
        internal void SelectFilterTab(string provider) { _filterStrip.SelectedIndex = _filterStrip.IndexOf(provider); }
        internal int CachedEntryCount { get { return _resultCache.Count; } }
        internal bool HasCachedResults(string query, string provider) { return CachedResults(query, provider) != null; }
        /// <summary>
        /// Returns "" for an index outside the grid or a bound item that is not a SearchCandidate;
        /// otherwise the row kind's enum name.
        /// </summary>
        internal string ResultKind(int index) {
            if (index < 0 || index >= _results.Rows.Count) { return ""; }
            SearchCandidate row = _results.Rows[index].DataBoundItem as SearchCandidate;
            return row == null ? "" : row.Kind.ToString();
        }
        /// <summary>
        /// Runs the same path as a click on the row, so it returns true only for expander and
        /// no-result rows.
        /// </summary>
        internal bool ClickResultRow(int index) {
            if (index < 0 || index >= _results.Rows.Count) { return false; }
            return HandleSpecialRow(_results.Rows[index].DataBoundItem as SearchCandidate);
        }
        /// <summary>
        /// A null status becomes empty text. The notes count alone decides whether the info chip
        /// shows, and a missing or empty list hides it and clears its tooltip.
        /// </summary>
        private void SetSearchStatus(string status, IList<string> notes) {
            _searchStatus.Text = status ?? "";
            int count = notes == null ? 0 : notes.Count;
            _searchInfoShown = count > 0;
            if (count == 0) {
                if (_searchInfo.Visible) { _searchInfo.Visible = false; }
                UpdateStatusPadding();
                _searchTip.SetToolTip(_searchInfo, "");
                return;
            }
            // Full and short chip labels are kept in fields for UpdateStatusPadding. The count
            // appears only above one note: three notes add " 3", a single note adds nothing.
            _searchInfoFull = "ⓘ 일부 출처 정보" + (count > 1 ? " " + count : "");
            _searchInfoShort = "ⓘ" + (count > 1 ? " " + count : "");
            _searchTip.SetToolTip(_searchInfo, SearchNotesTooltip(notes));
            // Visible is written only when it changes, so a repeated call with the same state does
            // not toggle the control.
            if (!_searchInfo.Visible) { _searchInfo.Visible = true; }
            UpdateStatusPadding();
        }
        // Shared wording for the status chip and the filter chips so both read the same.
        internal static string SearchNotesTooltip(IList<string> notes) {
            // Starts with the shared title and adds each note on its own CRLF line prefixed with
            // "- "; null notes yield the title alone.
            System.Text.StringBuilder tip = new System.Text.StringBuilder(SearchNotesTitle);
            if (notes != null) { foreach (string note in notes) { tip.Append("\r\n- ").Append(note); } }
            return tip.ToString();
        }
        internal bool SearchInfoVisible { get { return _searchInfo.Visible; } }
        internal string SearchInfoText { get { return _searchInfo.Text; } }
        internal string SearchInfoTooltip { get { return _searchTip.GetToolTip(_searchInfo) ?? ""; } }
        internal Rectangle SearchInfoBounds { get { return _searchInfo.Bounds; } }
        internal Rectangle SearchStatusBounds { get { return _searchStatus.Bounds; } }
        // True when the status text fits its single line without ellipsizing (before any ⓘ shortening).
        internal bool SearchStatusFitsOneLine { get {
            Size client = _searchStatus.ClientSize;
            // Usable width is the client width minus horizontal padding. Size.Empty measures the
            // text on one unbounded line, so the result is whether that single line fits.
            int width = client.Width - _searchStatus.Padding.Horizontal;
            return TextRenderer.MeasureText(_searchStatus.Text ?? "", _searchStatus.Font, Size.Empty, TextFormatFlags.NoPrefix).Width <= width;
        } }
        // Esc on the wizard shell: step editing back on the editor's own rules (never the generic cancel button,
        // which would jump to the managed list), then let the shell step back otherwise.
        internal bool TryShellCancel() { return CanShellCancel && _editor.RequestCancel(); }
        /// <summary>
        /// Shell cancel applies only while a prepared app is open in the editor and the editor
        /// itself allows cancelling.
        /// </summary>
        internal bool CanShellCancel { get { return _preparedApp != null && _editor.CanCancel; } }
        // The middle description grows to its text's real height when it needs a second line, and the hint
        // card grows with it instead of clipping or pushing the buttons apart.
        private void FitMiddleDescription() {
            Control host = _middleDescription.Parent;
            if (host == null || host.Width <= 0) { return; }
            // The label spans the host minus a scaled 40 margin, but never narrower than a scaled
            // 80.
            int width = Math.Max(Theme.S(80), host.Width - Theme.S(40));
            int oneLine = Theme.S(24);
            string text = _middleDescription.Text ?? "";
            // A single glyph measures the font's one-line height, the unit for the wrap test.
            Size probe = TextRenderer.MeasureText("가", _middleDescription.Font, Size.Empty, TextFormatFlags.NoPrefix);
            int lineHeight = probe.Height;
            int wanted = TextRenderer.MeasureText(text.Length == 0 ? " " : text, _middleDescription.Font, new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height;
            // Text needing more than 1.5 lines gets exactly two lines plus a scaled 6 gap,
            // otherwise the fixed one-line height. With a 16-pixel line, wanted 32 exceeds 24 and
            // gives 38 when S(6) is 6. Longer text still gets only two lines.
            int descHeight = wanted > lineHeight + lineHeight / 2 ? lineHeight * 2 + Theme.S(6) : oneLine;
            if (_middleDescription.Width != width || _middleDescription.Height != descHeight) {
                _middleDescription.Size = new Size(width, descHeight);
            }
            // The host card grows by exactly what the description gained over one line: base 84
            // plus (38 − 24) = 98 in the same scaled units.
            int hostHeight = Theme.S(84) + Math.Max(0, descHeight - oneLine);
            if (host.Height != hostHeight) { host.Height = hostHeight; }
        }
        internal bool MiddleDescriptionTwoLines { get { return _middleDescription.Height > Theme.S(24); } }
        private void UpdatePreparedTitle() {
            if (_preparedApp == null) { return; }
            string name = _editor.ProgramNameText;
            // Without a program name the title is the plain heading; otherwise the name follows a
            // middle-dot separator.
            _editorTitle.Text = name.Length == 0 ? "설정 확인 및 추가" : "설정 확인 및 추가 · " + name;
        }
        internal string GeneratedInstallPath { get { return _generatedInstallPath; } }
        // The editor's construction-time install path is a default the operator never chose, so while the shown
        // path is exactly that unedited default it follows a program-name change. Once the install path box has been
        // touched (pick, typing, Detect, Reset) it is an operator choice and the name no longer moves it.
        private void FollowNameWithInstallPath() {
            // An empty _generatedInstallPath means the path no longer follows the name, so nothing
            // is recomputed.
            if (_preparedApp == null || _generatedInstallPath.Length == 0) { return; }
            string current = _editor.InstallPathText;
            // Any difference from the remembered default, ignoring case, ends the link for good by
            // clearing the remembered value.
            if (!string.Equals(current, _generatedInstallPath, StringComparison.OrdinalIgnoreCase)) { _generatedInstallPath = ""; return; }
            // While the editor has a purpose set, the path is left alone, but the link is kept for
            // later name changes.
            if (_editor.Purpose.Length > 0) { return; }
            string name = _editor.ProgramNameText;
            string next;
            bool unsafeRow;
            string detail;
            // Computes the new default from the runtime root, the DefaultAppDir setting (falling
            // back to "Apps") and the name. An empty name or a failed computation leaves the path
            // as it is.
            if (name.Length == 0 || !DefaultInstallPath.TryCompute(_editor.RuntimeRoot, _repository.GetSettingString("DefaultAppDir", "Apps"), name, out next, out unsafeRow, out detail)) { return; }
            if (string.Equals(next, current, StringComparison.Ordinal)) { return; }
            _editor.SetInstallPath(next);
            _generatedInstallPath = _editor.InstallPathText;
        }
        // Linked mirror: manual name tracks the editor's program-name box, and the window title follows it. The
        // program name box stays the only editable name source; the manual box reads as a mirror of it.
        private void OnEditorNameChanged() {
            // Title and install path follow every name change. The manual-name copy runs only for
            // apps prepared from the manual entry, and not while a copy is already in progress.
            if (_preparedApp == null) { return; }
            UpdatePreparedTitle();
            FollowNameWithInstallPath();
            if (_syncingName || !_preparedFromManual) { return; }
            // _syncingName is raised around the copy and always lowered in finally, even if
            // setting the text throws. The text is written only when it differs.
            _syncingName = true;
            try {
                string value = _editor.ProgramNameBox.Text ?? "";
                if (!string.Equals(_manualName.Text, value, StringComparison.Ordinal)) { _manualName.Text = value; }
            } finally { _syncingName = false; }
        }
        /// <summary>
        /// Search entries are skipped; Value is matched ignoring case, and null is returned when no
        /// source entry matches.
        /// </summary>
        private SourceOption FindOption(string value) { foreach (object raw in _sources.Items) { SourceOption option = raw as SourceOption; if (option != null && !option.IsSearch && string.Equals(option.Value, value, StringComparison.OrdinalIgnoreCase)) { return option; } } return null; }
        /// <summary>
        /// Falls back to the scope string itself, or "" for null, when no non-search option has
        /// that value.
        /// </summary>
        private static string ProviderTitle(string scope) {
            foreach (SourceOption option in SourceOptions) { if (!option.IsSearch && string.Equals(option.Value, scope, StringComparison.OrdinalIgnoreCase)) { return option.Title; } }
            return scope ?? "";
        }
        // Provider refusals name their status by HTTP code ("... HTTP 403 Forbidden"); detection keys on
        // the number so the exact wording above or below it can change without breaking the guide.
        internal static bool IsRefusal(string message) { return System.Text.RegularExpressions.Regex.IsMatch(message ?? "", @"HTTP 40[36]\b"); }
        // A per-provider line already says which source failed, so drop the repeated "Name: " prefix some
        // providers put in their message and compact the refusal phrasing into a fixed width.
        internal static string ShortenSearchWarning(string text) {
            // Line breaks become spaces so the warning fits on one line.
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            int separator = value.IndexOf(": ", StringComparison.Ordinal);
            // Only a "Name: " head within the first 40 characters is checked. Example: "Foo: Foo
            // search failed" has the separator at 3, and rest starts with "Foo ", so the result is
            // "Foo search failed".
            if (separator > 0 && separator < 40) {
                string head = value.Substring(0, separator).Trim();
                string rest = value.Substring(separator + 2).TrimStart();
                if (head.Length > 0 && rest.StartsWith(head + " ", StringComparison.OrdinalIgnoreCase)) { value = rest; }
            }
            // The last step swaps one fixed Korean refusal phrase for a shorter form.
            return value.Replace("조회가 거부되었습니다(", "조회 거부(");
        }
        /// <summary>
        /// A non-empty scope shows the guide with that provider's title in place of the results
        /// grid; an empty scope clears _blockedScope and restores the grid. Visibility is written
        /// only on change.
        /// </summary>
        private void ShowBlockedGuide(string scope, string query) {
            bool show = !String.IsNullOrEmpty(scope);
            _blockedScope = show ? scope : "";
            if (show) { _blockedGuide.ShowFor(ProviderTitle(scope)); }
            if (_blockedGuide.Visible != show) { _blockedGuide.Visible = show; }
            if (_gridFrame.Visible == show) { _gridFrame.Visible = !show; }
        }
        /// <summary>
        /// Same selection pattern as SearchInProvider, but focus goes to the manual name box with
        /// the caret at its end, and only when the manual panel is showing.
        /// </summary>
        private void SelectSourceValue(string value) {
            SourceOption option = FindOption(value);
            if (option == null) { return; }
            if (_sources.SelectedItem == option) { OnSourceChanged(); } else { _sources.SelectedItem = option; }
            if (_manualPanel.Visible && _manualName.CanFocus) { _manualName.Focus(); _manualName.SelectionStart = _manualName.TextLength; }
        }
        /// <summary>
        /// Switches to the WinGet search without the normal source-change path.
        /// _suppressSourceChange is raised only for the selection assignment and reset in finally.
        /// Search mode is then shown directly, the query copied over, and a search started when it
        /// is non-empty.
        /// </summary>
        private void SearchWinGetInstead(string query) {
            SourceOption option = FindOption("WinGet");
            if (option == null) { return; }
            _suppressSourceChange = true;
            try { _sources.SelectedItem = option; } finally { _suppressSourceChange = false; }
            ShowSearchMode(option);
            _query.Text = query ?? "";
            if ((query ?? "").Length > 0) { BeginSearch(); }
        }
        // The editor hides the source list, so point back at the real list instead of just naming it.
        private void FocusSourceList() {
            // When the list can take focus, it is focused and a navigation hint shown. Otherwise
            // the status explains that the list is hidden during editing.
            if (_leftPane.Visible && _sources.CanFocus) { _sources.Focus(); _searchStatus.Text = "왼쪽 목록에서 다른 출처를 고르세요 · ↑↓ 이동"; return; }
            _searchStatus.Text = "설정 편집 중에는 출처 목록이 숨겨집니다. 취소(Esc)한 뒤 다른 출처를 고르세요.";
        }
        /// <summary>
        /// When set, it replaces the shell open so a verification run can capture URLs without
        /// launching a browser.
        /// </summary>
        internal System.Action<string> BrowserOpener { get; set; }
        internal string LastOpenedUrl { get; private set; }
        // Opens the provider's own site for the typed query. Providers without a search URL do nothing.
        private void OpenProviderSite(string scope, string query) {
            // Only two named providers have a site URL. An empty query opens the provider's
            // landing page; otherwise the trimmed query is escaped with Uri.EscapeDataString.
            string text = (query ?? "").Trim();
            string url;
            if (String.Equals(scope, "FileHorse", StringComparison.OrdinalIgnoreCase)) {
                url = text.Length == 0 ? "https://www.filehorse.com/" : "https://www.filehorse.com/search?q=" + Uri.EscapeDataString(text);
            } else if (String.Equals(scope, "SourceForge", StringComparison.OrdinalIgnoreCase)) {
                url = text.Length == 0 ? "https://sourceforge.net/directory/" : "https://sourceforge.net/directory/?q=" + Uri.EscapeDataString(text);
            } else { return; }
            // Recorded before the open attempt, so it holds the URL even when opening throws. Any
            // exception is reported in the status line.
            LastOpenedUrl = url;
            try {
                if (BrowserOpener != null) { BrowserOpener(url); } else { LogFolderOpener.ShellOpen(url); }
                _searchStatus.Text = "브라우저에서 열었습니다: " + url;
            } catch (Exception ex) { _searchStatus.Text = "브라우저를 열지 못했습니다: " + ex.Message; }
        }
        internal bool BlockedGuideVisible { get { return _blockedGuide.Visible; } }
        internal string BlockedGuideText { get { return _blockedGuide.SummaryText; } }
        // The one-line hint under the title. Read-only here: the verification script checks the exact wording the
        // operator sees instead of re-deriving it.
        internal string MiddleDescriptionText { get { return _middleDescription.Text; } }
        internal Color MiddleDescriptionColor { get { return _middleDescription.ForeColor; } }
        internal string SearchStatusText { get { return _searchStatus.Text; } }
        /// <summary>
        /// Titles of every SourceOption in the list, in list order; other item types are skipped.
        /// </summary>
        internal string[] SourceListTitles() { List<string> titles = new List<string>(); foreach (object raw in _sources.Items) { SourceOption option = raw as SourceOption; if (option != null) { titles.Add(option.Title); } } return titles.ToArray(); }
        // Reproduces clicking a guide button even when the guide sits off-screen in a headless run.
        internal void ClickBlockedGuide(string which) { if (which == "site") { _blockedGuide.OpenSite.PerformClick(); } else if (which == "website") { _blockedGuide.UseWebsite.PerformClick(); } else if (which == "winget") { _blockedGuide.SearchWinGet.PerformClick(); } else if (which == "other") { _blockedGuide.OtherSource.PerformClick(); } }
        private void BindResults(List<SearchCandidate> candidates) {
            // With nothing new and an empty grid, the rebind is skipped and only the edition
            // column is hidden.
            if (candidates.Count == 0 && _results.Rows.Count == 0) { _editionColumn.Visible = false; return; }
            // Setting DataSource to null first makes the grid drop the old binding before the new
            // list is attached. Styling and name-column fitting run after binding.
            _results.DataSource = null;
            _results.DataSource = candidates;
            Theme.StyleGrid(_results);
            bool hasEdition = false;
            // The edition column shows only when at least one candidate has a non-empty edition.
            foreach (SearchCandidate candidate in candidates) { if (!String.IsNullOrEmpty(candidate.Edition)) { hasEdition = true; break; } }
            _editionColumn.Visible = hasEdition;
            FitNameColumn();
            // The first row is selected and made current, so a fresh result set always starts at
            // the top.
            if (_results.Rows.Count > 0) { _results.Rows[0].Selected = true; _results.CurrentCell = _results.Rows[0].Cells[0]; }
        }
        internal string SearchScope { get { return _searchScope; } }
        internal string SearchButtonText { get { return _search.Text; } }
        internal bool EditionColumnVisible { get { return _editionColumn.Visible; } }
        internal int ResultCount { get { return _results.Rows.Count; } }
        internal string ResultSummary(int index) {
            if (index < 0 || index >= _results.Rows.Count) { return ""; }
            SearchCandidate row = _results.Rows[index].DataBoundItem as SearchCandidate;
            // Pipe-joined provider, display name, id, edition and match text; "" for an
            // out-of-range index or a non-candidate item.
            return row == null ? "" : row.Provider + "|" + row.DisplayName + "|" + row.Id + "|" + row.Edition + "|" + row.DisplayMatch;
        }
        internal string ResultDetails(int index) {
            if (index < 0 || index >= _results.Rows.Count) { return ""; }
            SearchCandidate row = _results.Rows[index].DataBoundItem as SearchCandidate;
            return row != null && !String.IsNullOrEmpty(row.Details) ? row.Details : "";
        }
        /// <summary>
        /// Out-of-range indexes are ignored. Otherwise the row is selected and its first cell made
        /// current, the same as BindResults does for row 0.
        /// </summary>
        internal void SelectResult(int index) {
            if (index < 0 || index >= _results.Rows.Count) { return; }
            _results.Rows[index].Selected = true;
            _results.CurrentCell = _results.Rows[index].Cells[0];
        }
        /// <summary>
        /// _settingManualName is raised while the seed is written. _manualNameEdited is reset, so
        /// seeded text never counts as an operator edit.
        /// </summary>
        private void SetManualNameSeed(string value) { _settingManualName = true; try { _manualName.Text = value ?? ""; _manualNameEdited = false; } finally { _settingManualName = false; } }
        internal string ManualNameText { get { return _manualName.Text; } }
        internal bool ManualNameEdited { get { return _manualNameEdited; } }
        internal string EditorTitleText { get { return _editorTitle.Text; } }
        internal bool PreparedOpen { get { return _preparedApp != null; } }
        // Whether the prepared editor still follows the manual program-name field.
        internal bool NameLinked { get { return _preparedFromManual && _preparedApp != null; } }
        /// <summary>
        /// Owner-draws one source entry: background and selection rail, dividers, a tinted badge
        /// with glyph or initial, the title, and a description on one or two lines. An index below
        /// 0 means there is no item to paint.
        /// </summary>
        private void DrawSource(object sender, DrawItemEventArgs e) {
            if (e.Index < 0) { return; }
            SourceOption option = (SourceOption)_sources.Items[e.Index];
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Graphics g = e.Graphics;
            Rectangle row = e.Bounds;
            using (SolidBrush fill = new SolidBrush(selected ? Theme.Selection : Theme.Card)) { g.FillRectangle(fill, row); }
            // The accent rail is inset by a scaled 8 at top and bottom and is a scaled 3 wide.
            if (selected) { using (SolidBrush rail = new SolidBrush(Theme.Accent)) { g.FillRectangle(rail, row.Left, row.Top + Theme.S(8), Theme.S(3), row.Height - Theme.S(16)); } }
            // Three wizard paths (search / import file / publisher link) sit above WinGet, so the divider moves with them.
            if (e.Index <= Math.Max(DefaultSourceIndex, WebsiteSourceIndex) || e.Index == ImportSourceIndex - 1 || e.Index == LinkSourceIndex - 1) { using (Pen divider = new Pen(Theme.StrongBorder)) { g.DrawLine(divider, row.Left + Theme.S(14), row.Bottom - 1, row.Right - Theme.S(14), row.Bottom - 1); } }
            Rectangle badge = new Rectangle(row.Left + Theme.S(16), row.Top + (row.Height - Theme.S(30)) / 2, Theme.S(30), Theme.S(30));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One accent family for search, file import and publisher link (not three colours); provider logos stay per source.
            Color logo = option.IsSearch || option.IsImport || option.IsLink ? Theme.Accent : UiKit.SourceColor(option.Value);
            // The badge is a rounded fill blending the card colour toward the logo colour, 22 in
            // dark theme and 14 in light.
            Theme.FillRound(g, Theme.Blend(Theme.Card, logo, Theme.IsDark ? 22 : 14), badge, Theme.Sf(7));
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            if (option.IsSearch || option.IsImport || option.IsLink) { Glyph glyph = option.IsLink ? Glyph.External : option.IsImport ? Glyph.Restore : Glyph.Search; Glyphs.Draw(g, glyph, new RectangleF(badge.Left + Theme.S(7), badge.Top + Theme.S(7), Theme.S(16), Theme.S(16)), logo, Theme.Sf(1.7f)); }
            else { TextRenderer.DrawText(g, option.Title.Substring(0, 1), Theme.BodyBoldFont, badge, Theme.IsDark ? Theme.Blend(logo, Color.White, 30) : Theme.Blend(logo, Color.Black, 30), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter); }
            int left = badge.Right + Theme.S(12);
            Rectangle descBounds = SourceDescriptionBounds(row, left);
            // A description too wide for one line moves the title up (scaled 5 instead of 12) and
            // gets a 34-high word-wrapped box instead of a 20-high single line.
            bool wrapDescription = SourceDescriptionNeedsTwoLines(option.Description, descBounds.Width);
            int titleTop = wrapDescription ? row.Top + Theme.S(5) : row.Top + Theme.S(12);
            Font titleFont = selected ? Theme.BodyBoldFont : Theme.BodyFont;
            Rectangle title = new Rectangle(left, titleTop, row.Right - left - Theme.S(8), Theme.S(22));
            TextRenderer.DrawText(g, option.Title, titleFont, title, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (wrapDescription) {
                Rectangle desc = new Rectangle(left, row.Top + Theme.S(27), descBounds.Width, Theme.S(34));
                TextRenderer.DrawText(g, option.Description, SourceDescriptionFont, desc, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            } else {
                Rectangle desc = new Rectangle(left, row.Top + Theme.S(34), descBounds.Width, Theme.S(20));
                TextRenderer.DrawText(g, option.Description, SourceDescriptionFont, desc, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
        private static Font SourceDescriptionFont { get { return Theme.Font(9f); } }
        /// <summary>
        /// Warning colour pulled toward the text colour, 18 in dark theme and 28 in light.
        /// </summary>
        internal static Color CautionColor { get { return Theme.Blend(Theme.Warning, Theme.Text, Theme.IsDark ? 18 : 28); } }
        private static Rectangle SourceDescriptionBounds(Rectangle item, int textLeft) { return new Rectangle(textLeft, item.Top, Math.Max(1, item.Right - textLeft - Theme.S(8)), item.Height); }
        /// <summary>
        /// Measures on one unbounded line, so the answer is whether the description overflows the
        /// given width.
        /// </summary>
        private static bool SourceDescriptionNeedsTwoLines(string text, int width) { return TextRenderer.MeasureText(text ?? "", SourceDescriptionFont, Size.Empty, TextFormatFlags.NoPrefix).Width > width; }
        /// <summary>
        /// Uses the same left offset as DrawSource (16 + 30 + 12, scaled) and the 34-high two-line
        /// box. It is true only if every description fits within two wrapped lines. Before the list
        /// has a client width, the pane width minus 2 is used.
        /// </summary>
        internal bool AllSourceDescriptionsFit() { int contentWidth = _sources.ClientSize.Width > 0 ? _sources.ClientSize.Width : _leftPane.Width - Theme.S(2); int descLeft = Theme.S(16) + Theme.S(30) + Theme.S(12); int descWidth = Math.Max(1, contentWidth - descLeft - Theme.S(8)); foreach (SourceOption option in SourceOptions) { Size wanted = TextRenderer.MeasureText(option.Description, SourceDescriptionFont, new Size(descWidth, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak); if (wanted.Height > Theme.S(34)) { return false; } } return true; }
        /// <summary>
        /// One "Value=Description" string per source option, in SourceOptions order.
        /// </summary>
        internal static string[] SourceDescriptions() { List<string> values = new List<string>(); foreach (SourceOption option in SourceOptions) { values.Add(option.Value + "=" + option.Description); } return values.ToArray(); }
        private void BeginSearch() {
            // Ignore a second click/Enter only while an operation is truly in flight; the token is the real source of truth.
            if (_operationCancellation != null) { return; }
            string query = (_query.Text ?? "").Trim();
            // A blank query only shows a prompt in the status line and refocuses the box; no
            // search starts.
            if (query.Length == 0) { SetSearchStatus("찾을 프로그램 이름을 입력해주세요.", null); _query.Focus(); return; }
            // A new search resets the edited flag so the next seeded manual name is not treated as
            // an operator edit.
            _manualNameEdited = false;
            // Search what is on screen: the by-name search of the selected source, or all of them in one pass.
            string provider = CurrentSearchProvider;
            if (provider.Length == 0) { PromoteProgressSearch(query); return; }
            RunProviderSearch(provider, query);
        }
    }
}

/*
 * Keeps the program manager page's batch summary, selection buttons and primary button in step
 * with the status counts in `_store`. It selects rows by check result, restores and saves view
 * state, shows and edits memos, routes keyboard shortcuts and type-to-search, and opens the
 * settings editor for a row. `UpdateBatchSummary` is the common refresh, called again by methods
 * that change results or update capability. `RestoreViewState` raises `_restoringState` so that
 * `SaveViewState` ignores the control changes the restore itself fires. The memo view and search
 * popup keep small fields (`_memoClosedOutsideTick`, `_searchPopupOpen`, `_searchPopupClosingKey`)
 * that carry state from one key or click event to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>Program management: list panel + overlay editor panel, settings search, batch check/update.</summary>
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Reads per-status counts for the current list purpose from `_store`, pushes them to the
        /// summary panel, then sets the enabled state and text of the selection buttons and the
        /// primary button, and finally raises ActionableCountChanged.
        /// </summary>
        private void UpdateBatchSummary()
        {
            // Without a summary panel there is nothing to fill, so the call does nothing.
            if (_summary == null) { return; }
            int listCount = _store.CountInList(_listPurpose);
            int updateCount = _store.Count(AppStatus.UpdateAvailable, _listPurpose);
            int installCount = _store.Count(AppStatus.InstallNeeded, _listPurpose);
            int latestCount = _store.Count(AppStatus.Latest, _listPurpose);
            int failedCount = _store.Count(AppStatus.Failed, _listPurpose);
            // The "never checked" figure groups Unchecked, Cancelled and Checking, and NeedsCheck
            // is added below; e.g. 3 unchecked, 1 cancelled, 0 checking and 2 needing a check give
            // 6.
            int neverCount = _store.Count(AppStatus.Unchecked, _listPurpose) + _store.Count(AppStatus.Cancelled, _listPurpose)
                             + _store.Count(AppStatus.Checking, _listPurpose);
            int noVersionCount = _store.Count(AppStatus.NoVersion, _listPurpose);
            // Every row that is not Unchecked counts as checked, including Failed, Cancelled and
            // Checking rows; the figure only gates the clear-results button.
            int checkedCount = listCount - _store.Count(AppStatus.Unchecked, _listPurpose);
            int reinstallCount = _store.Count(AppStatus.Reapply, _listPurpose) + _store.Count(AppStatus.Repair, _listPurpose);
            neverCount += _store.Count(AppStatus.NeedsCheck, _listPurpose);
            // Unlike the other counts this uses an empty purpose instead of `_listPurpose`, and it
            // is the value handed to ActionableCountChanged at the end.
            int actionableCount = _store.Count(AppStatus.UpdateAvailable, "") + _store.Count(AppStatus.InstallNeeded, "")
                                  + _store.Count(AppStatus.Reapply, "") + _store.Count(AppStatus.Repair, "");
            // Taken before updateCount is zeroed for other lists, so a VersionOnly list with 4
            // UpdateAvailable rows still reports 4 to the summary while candidates below becomes
            // 0.
            int otherActionableCount = updateCount;
            if (!IsManagedList)
            {
                // Updates/installs only exist for programs the manager owns.
                updateCount = 0;
                installCount = 0;
                reinstallCount = 0;
            }
            bool otherListMode = !IsManagedList;
            _summary.OtherListMode = otherListMode;
            _summary.UpdateStats(listCount, IsManagedList ? updateCount : otherActionableCount, installCount, latestCount,
                failedCount, neverCount, noVersionCount, _grid.SelectedCount, reinstallCount);
            int scopeTotal;
            int scopeActionable;
            // Row counts for the currently shown status view feed the summary's filter rows.
            SummaryRowsOf(ShownStatusView, out scopeTotal, out scopeActionable);
            _summary.ShowFilterRows(scopeTotal, scopeActionable);
            _summary.UpdateCheckState(_checks.IsRunning, _checks.Completed, _checks.Total, _checks.Label,
                _store.LastCheckCompleted, _checks.IsRunning ? "" : _checks.LastSummary);
            // Batch actions may start only when no update, cancellable operation or version check
            // is running.
            bool canStart = !_updateInProgress && _operationCancellation == null && !_checks.IsRunning;
            int candidates = updateCount + installCount + reinstallCount;
            _selectUpdateCandidates.Enabled = canStart && candidates > 0;
            _selectErrors.Enabled = canStart && failedCount > 0;
            _clearCheckResults.Enabled = canStart && checkedCount > 0;
            // The count suffix is added only when there is at least one candidate.
            _selectUpdateCandidates.Text = "업데이트/설치 대상 선택" + (candidates > 0 ? " (" + candidates + ")" : "");
            // Selected actionable rows are counted only on the managed list; elsewhere this stays
            // 0, so the primary button never offers a selected update there.
            int selActionable = 0;
            if (IsManagedList)
            {
                foreach (AppItem r in _grid.SelectedItems)
                {
                    if (AppStatusInfo.IsActionable(r.Status)) { selActionable++; }
                }
            }

            // Branches are tried in priority order: running check, installer selection, selected
            // actionable rows, candidates, then a whole-list check. With 2 candidates and nothing
            // selected the button offers to select them; once selected it offers the update of
            // those 2, now also gated on `_realUpdatesAllowed`.
            FlatButton primary = _summary.PrimaryButton;
            if (_checks.IsRunning)
            {
                primary.Text = "버전 확인 중...";
                primary.Icon = Glyph.Refresh;
                primary.Enabled = false;
            }
            else if (_listPurpose == "Installer" && _grid.SelectedCount > 0)
            {
                primary.Text = "설치 파일 받기 (" + _grid.SelectedCount + ")";
                primary.Icon = Glyph.Download;
                primary.Enabled = canStart && _realUpdatesAllowed;
            }
            else if (selActionable > 0)
            {
                primary.Text = "선택 업데이트 (" + selActionable + ")";
                primary.Icon = Glyph.Download;
                primary.Enabled = canStart && _realUpdatesAllowed;
            }
            else if (candidates > 0)
            {
                primary.Text = "업데이트 대상 선택 (" + candidates + ")";
                primary.Icon = Glyph.ArrowUp;
                primary.Enabled = canStart;
            }
            else
            {
                primary.Text = IsManagedList ? "전체 업데이트 확인" : "전체 버전 확인";
                primary.Icon = Glyph.Refresh;
                primary.Enabled = canStart && listCount > 0;
            }
            // The candidates link is hidden on other lists and whenever the primary button itself
            // already offers to select the candidates.
            _summary.CandidatesVisible = IsManagedList && !(selActionable == 0 && candidates > 0 && !_checks.IsRunning);
            // The event is copied to a local first so the null check and the call see the same
            // delegate.
            Action<int> reinstall = ActionableCountChanged;
            if (reinstall != null) { reinstall(actionableCount); }
        }

        /// <summary>
        /// With actionable true, selects rows whose status is actionable; otherwise selects Failed
        /// rows. Inactive rows and rows of another purpose (ordinal comparison) are skipped, and
        /// nothing happens during an update.
        /// </summary>
        private void SelectRowsByCheckStatus(bool actionable)
        {
            if (_updateInProgress) { return; }
            List<AppItem> matches = new List<AppItem>();
            foreach (AppItem row in _store.Items)
            {
                if (row.IsInactive || !string.Equals(row.Purpose, _listPurpose, StringComparison.Ordinal)) { continue; }
                bool match = actionable ? AppStatusInfo.IsActionable(row.Status) : row.Status == AppStatus.Failed;
                if (!match) { continue; }
                matches.Add(row);
            }
            // When a status, category or search filter could hide matches, the view is switched to
            // the matching status view and the other filters are cleared, so the selection lands
            // on visible rows.
            if (_statusFilter.SelectedIndex != 0 || _categoryFilterId.Length > 0 || _search.Query.Length > 0)
            {
                SetStatusView(actionable ? ProgramManagerPage.StatusView.UpdateWork : ProgramManagerPage.StatusView.Failed);
                if (_categoryFilterId.Length > 0) { SetCategoryFilter(""); }
                _search.Query = "";
                ApplyView();
            }
            // Selection happens after ApplyView so it applies to the rebuilt view.
            _grid.SelectMany(matches);
            // The breakdown is shown only when reapply or repair rows are present; e.g. 3 updates
            // and 1 repair give "4" with the split, while 4 plain updates give just the total.
            int update = 0, install = 0, reinstall = 0, repair = 0;
            foreach (AppItem row in matches)
            {
                if (row.Status == AppStatus.UpdateAvailable) { update++; }
                else if (row.Status == AppStatus.InstallNeeded) { install++; }
                else if (row.Status == AppStatus.Reapply) { reinstall++; }
                else if (row.Status == AppStatus.Repair) { repair++; }
            }
            _status.Text = actionable
                ? "업데이트/설치 대상 " + matches.Count + "개를 선택했습니다." + (reinstall + repair > 0
                    ? " (새 버전 " + update + " · 새 설치 " + install + " · 같은 버전 재적용 " + reinstall + " · 복구 " + repair + ")" : "")
                : "오류 항목 " + matches.Count + "개를 선택했습니다.";
        }

        private void ClearVersionCheckResults()
        {
            // Clearing is refused while any update, operation or check runs, since those write
            // results.
            if (_updateInProgress || _operationCancellation != null || _checks.IsRunning) { return; }
            _store.ClearResults(_listPurpose);
            // Counts change after clearing, so the summary and buttons are refreshed.
            UpdateBatchSummary();
            _status.Text = "버전 확인 결과를 지웠습니다.";
        }

        /// <summary>
        /// Persistent UI settings come from `_uiState`; status view, search, category and link
        /// category come from `_session` only when `_session.ViewFiltersKept` is set, and otherwise
        /// fall back to defaults.
        /// </summary>
        private void RestoreViewState()
        {
            bool viewKept = _session.ViewFiltersKept;
            // While set, SaveViewState returns early; the finally clears it even if a step throws.
            _restoringState = true;
            try
            {
                // Only a saved "Grid" (any case) picks index 1; any other value gives the list
                // view.
                _viewSwitch.SelectedIndex = string.Equals(_uiState.GetString("ViewMode", "List"), "Grid", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                _grid.Mode = _viewSwitch.SelectedIndex == 1 ? LibraryViewMode.Grid : LibraryViewMode.List;
                // Enum.IsDefined guards against a stored number that names no StatusView member,
                // falling back to All.
                StatusView view = viewKept && Enum.IsDefined(typeof(StatusView), _session.StatusView)
                    ? (StatusView)_session.StatusView : StatusView.All;
                _statusView = view;
                // The flag is up only for this one index assignment and is cleared in finally even
                // if the setter throws.
                _settingStatusView = true;
                try { _statusFilter.SelectedIndex = TopIndexOf(view); }
                finally { _settingStatusView = false; }
                _search.Query = viewKept ? (_session.SearchQuery ?? "") : "";
                string savedPurpose = AppPurposes.Normalize(_uiState.GetString("ListPurpose", ""));
                // Normalized purposes map to tabs VersionOnly → 1, Installer → 2, anything else →
                // 0; the link and inactive tabs are applied further down and override this.
                _listSwitch.SelectedIndex = savedPurpose == "VersionOnly" ? 1 : (savedPurpose == "Installer" ? 2 : 0);
                OnListChanged();
                _sortMode = _uiState.GetString("Sort", "Order");
                SetSortMode(_sortMode);
                string savedCategory = viewKept ? (_session.CategoryFilter ?? "") : "";
                // A saved category that no longer exists falls back to no category filter.
                if (_categories.Get(savedCategory) == null) { savedCategory = ""; }
                SetCategoryFilter(savedCategory);
                _summary.Collapsed = _uiState.GetBool("SummaryCollapsed", false);
                int[] savedWidths = _uiState.GetIntArray("ListColumnWidths");
                // An empty array means nothing was saved, and the grid keeps its current widths.
                if (savedWidths.Length > 0) { _grid.SetColumnWidths(savedWidths); }
                // Only "Name" is kept as is; any other stored value becomes "Order".
                _linkSortMode = _uiState.GetString("LinkSort", "Order") == "Name" ? "Name" : "Order";
                _linkCategoryFilterId = viewKept ? (_session.LinkCategoryFilter ?? "") : "";
                // The saved link category is checked only when link categories exist; an unknown
                // one becomes empty.
                if (_linkCategories != null && _linkCategories.Get(_linkCategoryFilterId) == null) { _linkCategoryFilterId = ""; }
                // The raw saved value, not the normalized one, is compared with LinkListPurpose.
                if (string.Equals(_uiState.GetString("ListPurpose", ""), LinkListPurpose, StringComparison.Ordinal))
                {
                    _listSwitch.SelectedIndex = 3;
                }
                _inactiveSortMode = _uiState.GetString("InactiveSort", "Order") == "Name" ? "Name" : "Order";
                if (string.Equals(_uiState.GetString("ListPurpose", ""), InactiveListPurpose, StringComparison.Ordinal))
                {
                    _listSwitch.SelectedIndex = InactiveTabIndex;
                }
            }
            finally
            {
                _restoringState = false;
            }
            // Later restores in the same session keep the filters the user had.
            _session.ViewFiltersKept = true;
            KeepViewFilters();
        }

        private void SaveViewState()
        {
            // Skipped while restoring, so values set partway through a restore are not written
            // back.
            if (_restoringState || _uiState == null) { return; }
            _uiState.Set("ViewMode", _viewSwitch.SelectedIndex == 1 ? "Grid" : "List");
            _uiState.Set("StatusFilter", _statusFilter.SelectedIndex);
            _uiState.Set("Sort", _sortMode);
            _uiState.Set("CategoryFilter", _categoryFilterId);
            // The inactive and link markers take precedence over `_listPurpose`, matching the
            // order RestoreViewState checks them.
            _uiState.Set("ListPurpose", _inactiveMode ? InactiveListPurpose : (_linkMode ? LinkListPurpose : _listPurpose));
        }

        public int[] GetGridColumnWidths()
        {
            // An empty array stands for no usable widths: before layout activation, without a
            // handle, or when the grid is narrower than 320 pixels.
            if (!_gridLayoutActivated || !_grid.IsHandleCreated || _grid.ClientSize.Width < 320) { return new int[0]; }
            return _grid.GetColumnWidths();
        }

        private void RestoreSavedColumnWidths()
        {
            int[] savedWidths = _repository.GetSettingIntArray("ManagerGridColumnWidths");
            // The repository widths are a fallback, used only when `_uiState` has none and the
            // column count matches; e.g. 5 saved widths for 6 columns are ignored.
            if (_uiState.GetIntArray("ListColumnWidths").Length == 0 && savedWidths.Length == _grid.GetColumnWidths().Length)
            {
                _grid.SetColumnWidths(savedWidths);
            }
        }

        public void RequestSafeCancellation()
        {
            RequestSafeUpdateCancellation();
        }

        /// <summary>Cancels the manage editor when the shell's Esc targets it; false when it
        /// cannot be cancelled here.</summary>
        internal bool TryShellCancel()
        {
            // The editor is asked only when every condition of CanShellCancel holds; its own
            // answer is returned.
            if (!CanShellCancel) { return false; }
            return _editor.RequestCancel();
        }

        internal bool CanShellCancel
        {
            get
            {
                // Needs program mode, no update running, an open editing inspector with a row, and
                // an editor that reports it can cancel.
                return !_linkMode && !_updateInProgress
                    && _editingRow != null && _inspector != null && _inspector.Editing && _editor.CanCancel;
            }
        }

        /// <summary>Row behind the memo view space: the unsaved editing row while the editor
        /// is open, otherwise the inspected row. Null when nothing memoable is showing.</summary>
        internal AppItem MemoTargetRow()
        {
            if (_linkMode || !_inspectorOpen || _inspector == null) { return null; }
            // While editing, the unsaved row is used even if the inspector's item differs.
            if (_inspector.Editing) { return _editingRow; }
            return _inspector.Item;
        }

        /// <summary>Wheel-click memo sequence: close an open memo view, swallow the click that
        /// itself closed one, or show the memo of the editing or inspected row. True when the
        /// click did anything.</summary>
        internal bool ShowMemoOnMiddleClick()
        {
            // A wheel-click while a memo view is open simply closes it.
            if (_memoView != null && !_memoView.IsDisposed)
            {
                _memoView.Close();
                return true;
            }
            // The stored tick marks a close by deactivation within the last 500 ms; TickCount
            // subtraction in int still gives the elapsed time across wraparound.
            if (_memoClosedOutsideTick != 0
                && Environment.TickCount - _memoClosedOutsideTick < 500)
            {
                // This wheel-click is the one that closed the view by tearing focus away.
                _memoClosedOutsideTick = 0;
                return true;
            }
            AppItem row = MemoTargetRow();
            if (row == null) { return false; }
            string memo = _memos.Get(row.EngineId, row.Name);
            // A blank or whitespace memo shows a hint in the status bar instead of a window, and
            // still counts as handled.
            if (memo.Trim().Length == 0)
            {
                _status.Text = "'" + row.Name + "' 메모 없음 · 설정 편집의 '메모' 버튼으로 작성할 수 있습니다.";
                return true;
            }
            ShowMemoView(row, memo);
            return true;
        }

        private void ShowMemoView(AppItem row, string memo)
        {
            Form host = FindForm();
            MemoViewWindow view = new MemoViewWindow(row.Name, memo);
            // Name and purpose are captured now so the edit request can find the live row later.
            string name = row.Name;
            string memoPurpose = row.Purpose;
            view.EditRequested += delegate
            {
                // Prefer the live grid row so a save lands on the instance the grid shows.
                EditMemo(_store.FindByName(name, memoPurpose) ?? row);
            };
            view.FormClosed += delegate
            {
                // Only the current view is forgotten; a newer view may already have replaced this
                // one.
                if (ReferenceEquals(_memoView, view)) { _memoView = null; }
                // OR-ing 1 keeps the stored tick non-zero, since 0 means no recent close; a
                // TickCount of exactly 0 is stored as 1.
                _memoClosedOutsideTick = view.ClosedByDeactivation ? (Environment.TickCount | 1) : 0;
            };
            // Cleared before showing, so an older close cannot swallow the next wheel-click.
            _memoClosedOutsideTick = 0;
            _memoView = view;
            view.PlaceOver(host);
            // The view is owned by the host form when there is one.
            if (host != null) { view.Show(host); } else { view.Show(); }
            _status.Text = "메모: " + row.Name + " · Esc · 휠 클릭 · 바깥 클릭으로 닫기";
        }

        /// <summary>Test seams: when set, the prompt replaces the modal memo edit dialog.</summary>
        internal Func<string, string, string> MemoEditPrompt { get; set; }
        /// <summary>
        /// Exposes the currently open memo view, or null.
        /// </summary>
        internal MemoViewWindow OpenMemoView { get { return _memoView; } }
        internal MemoStore Memos { get { return _memos; } }

        /// <summary>
        /// Reads the current memo, lets the test prompt or the modal dialog edit it, and treats a
        /// null result as cancel.
        /// </summary>
        private void EditMemo(AppItem row)
        {
            if (row == null) { return; }
            string current = _memos.Get(row.EngineId, row.Name);
            string edited = MemoEditPrompt != null ? MemoEditPrompt(row.Name, current) : MemoEditDialog.Edit(FindForm(), row.Name, current);
            if (edited == null)
            {
                _status.Text = "메모 편집을 취소했습니다.";
                return;
            }
            bool saved = _memos.Set(row.EngineId, row.Name, edited);
            // The memo is read back after saving, so an edit that leaves no memo is reported as
            // cleared.
            bool hasMemo = _memos.Has(row.EngineId, row.Name);
            // Keep an open editor's memo control in step when the memo of its row changed.
            if (ReferenceEquals(row, _editingRow) || (_editingRow != null
                && string.Equals(_editingRow.Name, row.Name, StringComparison.OrdinalIgnoreCase)))
            {
                _editor.SetMemoState(hasMemo);
            }
            RefreshInspector();
            _status.Text = !saved ? "메모를 저장하지 못했습니다: " + _memos.FilePath
                : (hasMemo ? "메모를 저장했습니다: " + row.Name + " · 상세 정보가 열려 있을 때 마우스 휠 클릭으로 보기"
                    : "메모를 지웠습니다: " + row.Name);
        }

        /// <summary>
        /// Ctrl+F wins first, then type-to-search, then link-mode handling, then the program-list
        /// shortcuts.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.F)) { FocusSearch(); return true; }
            if (SearchPopupKey(ref msg, keyData)) { return true; }
            if (_linkMode)
            {
                // In link mode F5 and the view-switch shortcuts are swallowed without effect;
                // Ctrl+E edits the first selected link, and does nothing in inactive mode.
                if (keyData == Keys.F5 || keyData == (Keys.F5 | Keys.Shift)) { return true; }
                if (keyData == (Keys.Control | Keys.D1) || keyData == (Keys.Control | Keys.D2)) { return true; }
                if (keyData == (Keys.E | Keys.Control) && _inactiveMode) { return true; }
                if (keyData == (Keys.E | Keys.Control))
                {
                    if (_linkView.SelectedCount > 0) { EditLink(_linkView.SelectedItems[0]); }
                    return true;
                }
            }
            if (keyData == (Keys.Control | Keys.D1)) { _viewSwitch.SelectedIndex = 0; return true; }
            if (keyData == (Keys.Control | Keys.D2)) { _viewSwitch.SelectedIndex = 1; return true; }
            // F5 acts only when its button is enabled; otherwise the key falls through to the base
            // handler.
            if (keyData == Keys.F5 && _checkVersion.Enabled) { _checkVersion.PerformClick(); return true; }
            if (keyData == (Keys.F5 | Keys.Shift) && _checkAllVersions.Enabled) { _checkAllVersions.PerformClick(); return true; }
            if (keyData == (Keys.E | Keys.Control)) { BeginEditSelected(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>Type-to-search: a character typed while the shown list has focus opens the
        /// search popup with that character. Letters on the program list stay the list's own
        /// jump to a name (AppLibraryView.OnKeyPress). True when the key was used here.</summary>
        private bool SearchPopupKey(ref Message msg, Keys keyData)
        {
            const int WM_KEYDOWN = 0x0100;
            // Only key-down messages can open the popup.
            if (msg.Msg != WM_KEYDOWN) { return false; }
            // Bit 30 of lParam marks an auto-repeat. Holding the key that closed the popup (Enter,
            // Tab, Esc) must not go on to act on the list, so its repeats are swallowed.
            bool repeat = ((long)msg.LParam & 0x40000000L) != 0;
            // Once a key closed the popup, its own auto-repeats are swallowed; the first other key
            // ends this.
            if (_searchPopupClosingKey != Keys.None)
            {
                if (repeat && keyData == _searchPopupClosingKey) { return true; }
                _searchPopupClosingKey = Keys.None;
            }
            // Ctrl and Alt combinations stay with the shortcuts.
            if (_searchPopupOpen || (keyData & (Keys.Control | Keys.Alt)) != 0) { return false; }
            // The target list is the inactive view, else the link view, else the program grid.
            Control list = _inactiveMode ? (Control)_inactiveView : _linkMode ? (Control)_linkView : _grid;
            if (list == null || !list.Visible || !list.ContainsFocus) { return false; }
            Keys key = keyData & Keys.KeyCode;
            bool shift = (keyData & Keys.Shift) != 0;
            string typed;
            if (key >= Keys.A && key <= Keys.Z)
            {
                if (list == _grid) { return false; }
                // Letters are built lowercase and uppercased when Shift is held, so Shift+B gives
                // "B"; shifted top-row digits are skipped, keypad digits are not.
                typed = ((char)('a' + (key - Keys.A))).ToString();
            }
            else if (key >= Keys.D0 && key <= Keys.D9 && !shift) { typed = ((char)('0' + (key - Keys.D0))).ToString(); }
            else if (key >= Keys.NumPad0 && key <= Keys.NumPad9) { typed = ((char)('0' + (key - Keys.NumPad0))).ToString(); }
            // An IME composing Hangul reports ProcessKey, which no list handles: the popup opens
            // empty and the typing goes on there.
            else if (key == Keys.ProcessKey) { typed = ""; }
            else { return false; }
            if (shift) { typed = typed.ToUpperInvariant(); }
            // Set before the deferred call, so keys arriving before the popup appears do not open
            // a second one; ShowSearchPopup clears it.
            _searchPopupOpen = true;
            // Opened after this key message has been handled, not from inside it.
            BeginInvoke((MethodInvoker)delegate { ShowSearchPopup(list, typed); });
            return true;
        }

        private void ShowSearchPopup(Control list, string typed)
        {
            try
            {
                if (IsDisposed) { return; }
                // The popup runs modally; the finally below resets `_searchPopupOpen` even on
                // early return or failure.
                using (SearchPopupForm popup = new SearchPopupForm(typed))
                {
                    // Small lists filter as the text changes. A long list filters once per burst
                    // of edits: one pending filter reads the text as it stands when it runs.
                    Action<string> edited = delegate(string text)
                    {
                        // With immediate search each edit filters at once; otherwise
                        // `_liveSearchWaiting` lets only one deferred filter be pending.
                        if (_search.ImmediateSearch) { ApplyPopupQuery(text); return; }
                        if (_liveSearchWaiting) { return; }
                        _liveSearchWaiting = true;
                        BeginInvoke((MethodInvoker)delegate
                        {
                            _liveSearchWaiting = false;
                            if (!popup.IsDisposed) { ApplyPopupQuery(popup.Input.Text ?? ""); }
                        });
                    };
                    popup.TextEdited += edited;
                    // The typed character came with the popup, before any edit: it filters at once.
                    if (typed.Length > 0) { edited(typed); }
                    // Confirming applies the final text right away, without the deferral.
                    popup.Confirmed += delegate(string text) { ApplyPopupQuery(text); };
                    // The popup selects its text when shown; the typed character is kept with the
                    // caret after it, so the next key adds to it.
                    popup.Shown += delegate { popup.Input.SelectionStart = popup.Input.TextLength; popup.Input.SelectionLength = 0; };
                    popup.StartPosition = FormStartPosition.Manual;
                    // Right-aligned under the search box with a scaled 4-pixel gap, then clamped
                    // to the working area; e.g. with a right edge of 1920, width 400 and at.X
                    // 1700, X becomes 1520.
                    Point at = _search.PointToScreen(new Point(_search.Width - popup.Width, _search.Height + Theme.S(4)));
                    Rectangle screen = Screen.FromControl(this).WorkingArea;
                    popup.Location = new Point(Math.Max(screen.Left, Math.Min(at.X, screen.Right - popup.Width)), Math.Max(screen.Top, Math.Min(at.Y, screen.Bottom - popup.Height)));
                    popup.ShowDialog(FindForm());
                    // Remembered so SearchPopupKey can swallow repeats of the closing key.
                    _searchPopupClosingKey = popup.ClosedByKey;
                }
                // Focus returns to the list the popup was opened from, if it can still take it.
                if (!IsDisposed && list.Visible && list.CanFocus) { list.Focus(); }
            }
            finally
            {
                _searchPopupOpen = false;
            }
        }

        private void ApplyPopupQuery(string text)
        {
            // The trimmed text is compared with the current query, so an unchanged query does not
            // rebuild the view.
            if (IsDisposed || string.Equals(_search.Query, (text ?? "").Trim(), StringComparison.Ordinal)) { return; }
            _search.Query = text;
            ApplyView();
        }

        private void ApplyUpdateCapabilityToButtons()
        {
            // Install and update require idle state and `_realUpdatesAllowed`; the labels show the
            // DEV lock otherwise.
            bool idle = !_updateInProgress && _operationCancellation == null && !_checks.IsRunning;
            bool canStart = idle && _realUpdatesAllowed;
            _update.Enabled = canStart;
            _forceUpdate.Enabled = canStart;
            _update.Text = _realUpdatesAllowed ? "설치 / 업데이트" : "설치 / 업데이트 (DEV 잠금)";
            _forceUpdate.Text = _realUpdatesAllowed ? ForceUpdateText : "강제 설치 (DEV 잠금)";
            // Labels change width, so the bar is laid out again before the summary refresh.
            LayoutActionBar();
            UpdateBatchSummary();
        }

        /// <summary>
        /// With no selection this toggles the pane. A lone selected row already shown in the open
        /// inspector closes it, and a lone row already being edited gets focus. Otherwise any open
        /// editor must be left first, and a refused leave stops here.
        /// </summary>
        private async void ToggleEditorForSelection()
        {
            AppItem row = SelectedRow();
            if (row == null) { SetEditorPaneVisible(!_inspectorOpen); return; }
            bool deselected = _grid.IsSelected(row)
                && _grid.SelectedItems.Count == 1
                && _inspectorOpen
                && _inspector != null
                && ReferenceEquals(_inspector.Item, row);
            if (deselected)
            {
                SetEditorPaneVisible(false);
                return;
            }
            bool sameEdit = _inspector != null
                && _inspector.Editing
                && ReferenceEquals(_editingRow, row)
                && _grid.IsSelected(row)
                && _grid.SelectedItems.Count == 1;
            if (sameEdit)
            {
                _editor.Focus();
                return;
            }
            if (_inspector != null && _inspector.Editing && !await TryLeaveEditorAsync()) { return; }
            BeginEditRow(row);
        }

        private void BeginEditSelected()
        {
            BeginEditRow(SelectedRow());
        }

        /// <summary>
        /// Refused during an update or operation. A dirty draft for the same row just regains
        /// focus; for another row the asynchronous leave runs first.
        /// </summary>
        private void BeginEditRow(AppItem row)
        {
            if (_updateInProgress || _operationCancellation != null) { return; }
            if (row == null) { _status.Text = "먼저 프로그램을 선택해주세요."; return; }
            if (_editingRow != null && _editor.IsDirty)
            {
                if (ReferenceEquals(_editingRow, row))
                {
                    _editor.Focus();
                    return;
                }
                BeginEditRowAfterLeave(row);
                return;
            }
            OpenEditorForRow(row);
        }

        private async void BeginEditRowAfterLeave(AppItem row)
        {
            if (!await TryLeaveEditorAsync()) { return; }
            // Anything may have changed during the await, so disposal and running operations are
            // checked again.
            if (IsDisposed || _updateInProgress || _operationCancellation != null) { return; }
            AppItem current = SelectedRow();
            // Rows are compared by instance, not by name: duplicate names are valid catalog data.
            if (!ReferenceEquals(current, row)) { return; }
            OpenEditorForRow(row);
        }

        private void OpenEditorForRow(AppItem row)
        {
            // Ensures the edited row is the selection before the editor opens.
            if (!_grid.IsSelected(row)) { _grid.SelectOnly(row, true); }
            if (_opStatus != null && _operationCancellation == null)
            {
                _opStatus.Reset();
            }
            _editingRow = row;
            SetEditorPaneVisible(true);
            _inspector.ShowEditor(true, "설정 편집 · " + row.Name);
            // The editor gets a new case-insensitive dictionary of the row's entries instead of
            // `row.Raw` itself.
            _editor.LoadApp(new Dictionary<string, object>(row.Raw, StringComparer.OrdinalIgnoreCase));
            // CategoryInfo.Name, not the stored raw label. The editor indexes choices by exact
            // choice value, and a hand-placed document can store a differently-cased label.
            _editor.SetCategoryChoices(CategoryNames(), _categories.Resolve(row).Name);
            _editor.SaveButtonText = "설정 저장";
            _editor.SetStatus("현재 프로그램 설정 · Enter 저장 · Esc 취소");
            _editor.SetMemoState(_memos.Has(row.EngineId, row.Name));
            _status.Text = "설정 수정: " + row.Name;
        }

        /// <summary>Test seam for the unsaved-changes prompt; the parameter is the dirty draft's name.</summary>
        internal Func<string, UnsavedChoice> UnsavedPrompt { get; set; }

        /// <summary>True while the editor holds a dirty draft that must be resolved before the
        /// window may close.</summary>
        internal bool HasUnsavedEditorChanges
        {
            // A dirty editor counts only while a row is being edited.
            get { return _editingRow != null && _editor.IsDirty; }
        }

        private List<string> CategoryNames()
        {
            List<string> names = new List<string>();
            foreach (CategoryInfo c in _categories.Categories) { names.Add(c.Name); }
            return names;
        }

        private void ApplyInspectorWidth()
        {
            if (_inspector == null || _inspector.IsDisposed) { return; }
            // Not editing: the scaled 484 minimum. Editing: the smaller of 70% of the parent and
            // the parent minus a 320 list, but never below 484. At scale 1 with parent 1200 that
            // is 840; with parent 700 it stays 484.
            int minW = Theme.S(484);
            int width = minW;
            if (_inspector.Editing)
            {
                int parentW = _inspector.Parent != null ? _inspector.Parent.ClientSize.Width : Width;
                int listMinW = Theme.S(320);
                int maxW = (int)(parentW * 0.70);
                width = Math.Max(minW, Math.Min(maxW, parentW - listMinW));
            }
            if (_inspector.Width != width) { _inspector.Width = width; }
        }

        internal OperationStatusPill OperationStatus
        {
            get { return _opStatus; }
        }

        private void PlaceOperationToast()
        {
            if (_opStatus == null || _body == null) { return; }
            Rectangle area = _body.Bounds;
            // Centred in the body, with negative offsets clamped to 0 when the pill is larger than
            // the body.
            Point location = new Point(area.Left + Math.Max(0, (area.Width - _opStatus.Width) / 2),
                area.Top + Math.Max(0, (area.Height - _opStatus.Height) / 2));
            if (_opStatus.Location != location) { _opStatus.Location = location; }
            if (_opStatus.Visible) { _opStatus.BringToFront(); }
        }

        private void AssignCategoryByName(AppItem row, string categoryName)
        {
            // Blank names are ignored.
            string name = (categoryName ?? "").Trim();
            if (name.Length == 0) { return; }
            CategoryInfo category = _categories.FindByName(name);
            try
            {
                if (category == null)
                {
                    // A new category takes the palette colour at the category count modulo palette
                    // length, so colours cycle.
                    category = _categories.Add(name, Theme.CategoryPalette[_categories.Categories.Count % Theme.CategoryPalette.Length]);
                }
                // Assigned only when the row's resolved category differs.
                if (_categories.Resolve(row).Id != category.Id) { _categories.Assign(row, category.Id); }
            }
            catch (ArgumentException exception)
            {
                // A rejected name or assignment shows its message in the status bar instead of
                // throwing.
                _status.Text = exception.Message;
            }
        }

        private int NewJobId()
        {
            // Without a session the tracker's operation count serves as the id.
            if (_session == null) { return _updateTracker.OperationCount; }
            return _session.NextOperationId();
        }
    }
}

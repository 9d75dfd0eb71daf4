/*
 * Turns the store's items into the rows shown on the program list page, and fits the header and
 * the action bar to the window width. RefreshPage, store changes and check progress all lead into
 * ApplyView. ApplyView filters items by list purpose, category, search words and status view,
 * counts each status bucket and list tab, sorts the rows and hands them to the grid. The chosen
 * status view lives in _statusView and is kept in step with the status filter's top index through
 * SetStatusView, TopIndexOf and ViewOfTopIndex, and KeepViewFilters copies it to the session. The
 * layout methods measure the buttons and pick the first arrangement that fits, and a cached key
 * lets an unchanged action bar skip relayout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Program list page with header filters, list switching and a batch action bar.
    /// </summary>
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Builds a space-joined notice from the load state of the category and memo stores. Each
        /// store adds at most one sentence, and a load failure takes precedence over a newer file
        /// format. The result is an empty string when neither applies, and RefreshPage then falls
        /// through to its other status texts.
        /// </summary>
        private string StoreLoadNotice()
        {
            List<string> parts = new List<string>();
            if (_categories.LoadFailed) parts.Add("분류 파일(ui_categories.json)을 읽지 못해 기본 분류로 보여줍니다. 파일은 그대로 두었고, 분류를 바꾸면 원래 파일을 .damaged- 사본으로 남긴 뒤 저장합니다.");
            else if (_categories.NewerFormat) parts.Add("분류 파일이 더 새 버전 형식이라 읽기만 하고 저장하지 않습니다.");
            if (_memos.LoadFailed) parts.Add("메모 파일(ui_memos.json)을 읽지 못해 메모를 보여주지 못합니다. 파일은 그대로 두었고, 새 메모를 저장하면 원래 파일을 .damaged- 사본으로 남깁니다.");
            else if (_memos.NewerFormat) parts.Add("메모 파일이 더 새 버전 형식이라 읽기만 하고 저장하지 않습니다.");
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Re-reads the store and brings every part of the page up to date. The view is rebuilt
        /// here only when no reload change was reported.
        /// </summary>
        public void RefreshPage()
        {
            // 대량 작업 중에는 목록을 다시 읽지 않는다.
            if (_updateInProgress) return;
            _gridLayoutActivated = true;
            // 저장하지 않은 순서 변경이 있으면 다시 읽지 않는다.
            bool changed = !HasPendingOrderSave && _store.Reload(false);
            if (!changed) ApplyView();
            if (_editingRow != null)
            {
                // The row being edited is looked up again by name and purpose, because a reload
                // can replace item objects. If no item matches, the editor is emptied and the
                // inspector goes back to details.
                AppItem actual = _store.FindByName(_editingRow.Name, _editingRow.Purpose);
                if (actual == null) { _editingRow = null; _editor.LoadApp(null); ShowInspectorDetails(); }
                else _editingRow = actual;
            }
            // The load notice is built only on the first refresh, since the flag is set even when
            // the notice is empty. Later refreshes never show it again.
            string notice = _storeNoticeShown ? "" : StoreLoadNotice();
            _storeNoticeShown = true;
            // Status text priority is the load notice, then the empty-store message, then the
            // default hint. The hint is shown only when the status is blank, so any existing
            // message is kept.
            if (notice.Length > 0) _status.Text = notice;
            else if (_store.Items.Count == 0) _status.Text = "등록된 프로그램이 없습니다.";
            else if (string.IsNullOrWhiteSpace(_status.Text))
                _status.Text = "여러 항목을 선택해 한 번에 버전을 확인할 수 있습니다. 프로그램 관리에서는 업데이트, 설치판 다운로드에서는 설치 파일 받기도 한 번에 할 수 있습니다.";
            UpdateBatchSummary();
            UpdateMoreMenuItems(MenuIdle);
            RefreshMainDbPresence();
            if (_session.DbDisplayOn && DbButtonShown) StartDbRead(false);
            // The update capability is checked once per page. Later refreshes only reapply the
            // stored result to the buttons.
            if (!_updateCapabilityChecked)
            {
                _updateCapabilityChecked = true;
                RefreshUpdateCapability();
            }
            else ApplyUpdateCapabilityToButtons();
            // Collects each distinct item key into both a set and a list. The sorted list joined
            // by newlines forms a signature, so the icon cache is pruned only when the set of keys
            // differs from the last prune. For example, keys b, a, b give the signature "a\nb".
            HashSet<string> liveIconKeys = new HashSet<string>(StringComparer.Ordinal);
            List<string> liveKeyList = new List<string>();
            foreach (AppItem item in _store.Items)
            {
                string key = item.Key;
                if (liveIconKeys.Add(key)) liveKeyList.Add(key);
            }
            liveKeyList.Sort(StringComparer.Ordinal);
            string signature = string.Join("\n", liveKeyList.ToArray());
            if (!string.Equals(signature, _prunedIconKeys, StringComparison.Ordinal))
            {
                _icons.PruneTo(liveIconKeys);
                _prunedIconKeys = signature;
            }
        }

        public void FocusSearch()
        {
            // Selecting all the existing text lets typing replace the whole query.
            _search.InnerTextBox.Focus();
            _search.InnerTextBox.SelectAll();
        }

        // 변경 종류별로 화면을 새로 고친다.
        private void OnStoreChanged(LibraryChange change)
        {
            // A results-only change redraws the grid, summary and inspector without rebuilding
            // rows. It reapplies the view only when a status filter other than index 0 is selected
            // and no check is running, so the row set does not shift while checks are still
            // reporting.
            if (change == LibraryChange.Results)
            {
                _grid.Invalidate();
                UpdateBatchSummary();
                RefreshInspector();
                if (_statusFilter.SelectedIndex != 0 && !_checks.IsRunning) ApplyView();
                return;
            }
            // Every other kind of change rebuilds the filtered rows.
            ApplyView();
        }

        private void OnCheckStateChanged()
        {
            // Action buttons are enabled only when no cancellable operation exists and no update
            // is running.
            SetActionButtonsEnabled(_operationCancellation == null && !_updateInProgress);
            UpdateBatchSummary();
            // 확인은 켜 둔 목록 종류가 아니라 실제로 확인하는 프로그램의 것으로 보여 준다.
            bool otherList = !string.Equals(AppPurposes.Normalize(_checks.RunPurpose), _listPurpose, StringComparison.Ordinal);
            string listLabel = otherList ? "[" + AppPurposes.ListLabel(_checks.RunPurpose) + " 목록] " : "";
            // A finished check shows its summary and reapplies the view so status filters pick up
            // the new results. A running check shows completed over total. When it is not running
            // and has no summary, the status is left unchanged.
            if (!_checks.IsRunning && !string.IsNullOrEmpty(_checks.LastSummary))
            {
                _status.Text = listLabel + _checks.LastSummary + (_checks.LastErrorCount > 0 && !otherList ? " · [오류만 선택]으로 바로 확인할 수 있습니다." : "");
                ApplyView();
            }
            else if (_checks.IsRunning) _status.Text = listLabel + _checks.Label + " 중... " + _checks.Completed + " / " + _checks.Total + " · 다른 화면으로 이동해도 계속 확인합니다.";
        }

        /// <summary>
        /// Rebuilds the grid rows and every count from the current filters. It returns at once if
        /// the grid does not exist yet.
        /// </summary>
        private void ApplyView()
        {
            if (_grid == null) return;
            // A category filter whose category no longer exists is reset to all and the view state
            // is saved. The button label is touched only in the normal list mode, because link and
            // inactive modes use that button differently.
            if (_categoryFilterId.Length > 0 && _categories.Get(_categoryFilterId) == null)
            {
                _categoryFilterId = "";
                if (!_linkMode && !_inactiveMode)
                {
                    _categoryFilterButton.Text = "분류: 전체";
                    _categoryFilterButton.Checked = false;
                    _categoryFilterButton.FitWidth();
                }
                SaveViewState();
            }
            else if (_categoryFilterId.Length > 0 && !_linkMode && !_inactiveMode)
            {
                // Keeps the button label in step with a renamed category. FitWidth runs only when
                // the text actually changed.
                string activeFilterLabel = "분류: " + _categories.Get(_categoryFilterId).Name;
                if (!string.Equals(_categoryFilterButton.Text, activeFilterLabel, StringComparison.Ordinal))
                {
                    _categoryFilterButton.Text = activeFilterLabel;
                    _categoryFilterButton.FitWidth();
                }
            }
            // Session filters are stored before the mode branches, so link and inactive modes save
            // them too.
            KeepViewFilters();
            if (_inactiveMode) { ApplyInactiveView(); return; }
            if (_linkMode) { ApplyLinkView(); return; }
            List<AppItem> items = _store.Items;
            string query = _search == null ? "" : _search.Query;
            int filterIndex = _statusFilter.SelectedIndex;
            // Immediate search is turned on only when the store holds at most ImmediateSearchLimit
            // items.
            _search.ImmediateSearch = items.Count <= ImmediateSearchLimit;

            // 한 프로그램의 분류는 이번 화면 갱신 동안 한 번만 계산한다.
            _viewCategories = new Dictionary<AppItem, CategoryInfo>();
            // Maps each category id to its position in _categories.Categories, which CategoryRank
            // reads while sorting.
            _viewCategoryRank = new Dictionary<string, int>(StringComparer.Ordinal);
            List<CategoryInfo> visibleCategories = _categories.Categories;
            for (int c = 0; c < visibleCategories.Count; c++) _viewCategoryRank[visibleCategories[c].Id] = c;

            List<AppItem> rows = new List<AppItem>();
            // Index 0 counts every matching row, and indexes 1 to 4 are the StatusBucket values.
            int[] counts = new int[5];        // 전체·새 버전·최신·오류·미확인
            int[] listCounts = new int[3];    // General·VersionOnly·Installer — 분류/필터 적용 전
            // The inactive count starts from the link store's inactive items, and store items
            // flagged inactive are added in the loop.
            int purposeTotal = 0, inactiveCount = _links == null ? 0 : _links.InactiveItems.Count;
            foreach (AppItem item in items)
            {
                // Inactive items are skipped before any list, status or purpose counting.
                if (item.IsInactive) { inactiveCount++; continue; }
                string purpose = item.Purpose;
                // List tab counts cover every active item, whatever its category, search or
                // status. Any purpose other than VersionOnly or Installer is counted as index 0.
                listCounts[purpose == "VersionOnly" ? 1 : purpose == "Installer" ? 2 : 0]++;
                if (!string.Equals(purpose, _listPurpose, StringComparison.Ordinal)) continue;
                purposeTotal++;
                // Categories are resolved only for items of the shown purpose, and they are cached
                // for the sort below.
                CategoryInfo category = _categories.Resolve(item);
                _viewCategories[item] = category;
                // Status counts are taken after the category and search filters but before the
                // status view. Each status tab therefore shows how many rows it would hold if
                // selected.
                if (_categoryFilterId.Length > 0 && category.Id != _categoryFilterId) continue;
                if (!MatchesSearch(item, category, query)) continue;
                int bucket = StatusBucket(item.Status);
                counts[0]++;
                counts[bucket]++;
                if (MatchesStatusView(item.Status, bucket)) rows.Add(item);
            }
            // Rows are grouped by category only when no category filter is set. With a filter, a
            // category column is shown instead.
            bool groupByCategory = _categoryFilterId.Length == 0;
            rows.Sort(CompareRowsForDisplay);
            // The caches are cleared after sorting, so any later call to CategoryRank falls back
            // to resolving through _categories.
            _viewCategories = null;
            _viewCategoryRank = null;
            // Status filter item i shows counts[i], which relies on the filter's items being
            // ordered like the buckets.
            for (int i = 0; i < _statusFilter.Count; i++) _statusFilter.SetCount(i, counts[i]);
            for (int i = 0; i < _listSwitch.Count && i < listCounts.Length; i++)
                _listSwitch.SetCount(i, listCounts[i]);
            // Tab 3 shows the active link count and the inactive tab shows inactiveCount,
            // overwriting nothing from listCounts beyond its three entries.
            if (_listSwitch.Count > 3 && _links != null) _listSwitch.SetCount(3, _links.ActiveCount);
            if (_listSwitch.Count > InactiveTabIndex) _listSwitch.SetCount(InactiveTabIndex, inactiveCount);
            // 순서 정렬이고 검색·필터가 걸려 있지 않을 때만 끌어서 순서를 바꿀 수 있다.
            _grid.AllowReorder = _sortMode == "Order" && query.Length == 0 && filterIndex == 0;
            _grid.ShowCategoryColumn = !groupByCategory;
            // Separates a list that is empty from one whose items are all filtered out. Only the
            // second case gets the filtered text and a description of the current conditions.
            _grid.EmptyText = purposeTotal > 0 && rows.Count == 0 ? FilteredEmptyText : (_listEmptyText ?? _grid.EmptyText);
            _grid.EmptyCondition = purposeTotal > 0 && rows.Count == 0 ? EmptyConditionPrefix + CurrentConditionText() : null;
            _grid.SetItems(rows, groupByCategory);
            LayoutHeader();
            // Shows the plain total when nothing is hidden, otherwise shown over total. For
            // example, 3 of 10 rows reads "3 / 10개".
            _countLabel.Text = rows.Count == purposeTotal ? purposeTotal + "개" : rows.Count + " / " + purposeTotal + "개";
            UpdateBatchSummary();
            RefreshInspector();
        }

        /// <summary>
        /// Maps a status to a count index. The four action statuses share 1, and any status not
        /// listed (including unchecked) falls to 4. These numbers match TopIndexOf, and
        /// MatchesStatusView depends on that match.
        /// </summary>
        private static int StatusBucket(AppStatus status)
        {
            switch (status)
            {
                case AppStatus.UpdateAvailable: case AppStatus.InstallNeeded:
                case AppStatus.Reapply: case AppStatus.Repair: return 1;
                case AppStatus.Latest: return 2;
                case AppStatus.Failed: return 3;
                default: return 4;
            }
        }

        // 빈 칸으로 나눈 모든 단어가 어느 한 항목에라도 들어 있어야 한다(공백만이면 전체를 보인다)
        private static bool MatchesSearch(AppItem item, CategoryInfo category, string query)
        {
            // An empty query matches everything.
            if (string.IsNullOrEmpty(query)) return true;
            // Splits on spaces only, so a whitespace-only query yields no terms and the loop
            // passes every item. Each term must appear in at least one field, but different terms
            // may hit different fields. For example, "zip 1.2" matches a name containing zip whose
            // version contains 1.2.
            string[] terms = query.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string term in terms)
            {
                if (!Contains(item.Name, term) && !Contains(item.SourceType, term)
                    && !Contains(item.SourceId, term) && !Contains(item.InstallPath, term)
                    && !Contains(category == null ? "" : category.Name, term)
                    && !Contains(item.CurrentVersion, term)
                    && !Contains(AppStatusInfo.Label(item.Status), term))
                    return false;
            }
            return true;
        }

        private static bool Contains(string text, string term)
        {
            // A null field acts as empty text. Matching ignores case using the current culture.
            return (text ?? "").IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Orders rows by category rank first when no category filter is set, then by the sort
        /// mode, with Order as the final tie-break. Under the "Order" mode compare stays 0, so only
        /// Order decides within a category.
        /// </summary>
        private int CompareRowsForDisplay(AppItem left, AppItem right)
        {
            if (_categoryFilterId.Length == 0)
            {
                int categoryCompare = CategoryRank(left).CompareTo(CategoryRank(right));
                if (categoryCompare != 0) return categoryCompare;
            }
            int compare = 0;
            if (_sortMode == "Name") compare = string.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
            else if (_sortMode == "Status") compare = AppStatusInfo.Rank(left.Status).CompareTo(AppStatusInfo.Rank(right.Status));
            return compare == 0 ? left.Order.CompareTo(right.Order) : compare;
        }

        /// <summary>
        /// Uses the category and rank cached by ApplyView when they exist. Otherwise it resolves
        /// the item and asks _categories for the category's order, so it also works outside
        /// ApplyView.
        /// </summary>
        private int CategoryRank(AppItem row)
        {
            CategoryInfo category;
            if (_viewCategories == null || !_viewCategories.TryGetValue(row, out category))
                category = _categories.Resolve(row);
            int rank;
            if (_viewCategoryRank != null && _viewCategoryRank.TryGetValue(category.Id, out rank))
                return rank;
            return _categories.OrderOf(category.Id);
        }

        private void ApplyStatusFilterFromSummary(AppStatus? status)
        {
            // 관리 목록에서는 '업데이트 가능'으로, 확인만 하는 목록에서는 '새 버전 있음'으로 좁힌다.
            StatusView view = StatusView.All;
            // A null status clears the filter to All. Any status not named below maps to
            // Unchecked.
            if (status.HasValue)
            {
                switch (status.Value)
                {
                    // SetStatusView remaps the narrow managed-only views to UpdateWork on
                    // non-managed lists, so only UpdateWork survives there.
                    case AppStatus.UpdateAvailable: view = IsManagedList ? StatusView.NewVersion : StatusView.UpdateWork; break;
                    case AppStatus.InstallNeeded: view = StatusView.InstallNeeded; break;
                    case AppStatus.Reapply:
                    case AppStatus.Repair: view = StatusView.SameVersionWork; break;
                    case AppStatus.Latest: view = StatusView.Latest; break;
                    case AppStatus.Failed: view = StatusView.Failed; break;
                    default: view = StatusView.Unchecked; break;
                }
            }
            SetStatusView(view);
        }

        // 확인만 하는 목록에서는 관리 목록 전용 보기를 '업데이트 대상 전체'로 보인다.
        internal StatusView CurrentStatusView { get { return _statusView; } }
        internal StatusView ShownStatusView
        {
            get { return !IsManagedList && IsManagedOnlyView(_statusView) ? StatusView.UpdateWork : _statusView; }
        }

        /// <summary>
        /// Points the status filter and _statusView at a view. When the top index differs, it only
        /// stores the view and changes SelectedIndex. _settingStatusView is raised during that
        /// change and lowered in finally, even if a handler throws.
        /// </summary>
        private void SetStatusView(StatusView view)
        {
            if (!IsManagedList && IsManagedOnlyView(view)) view = StatusView.UpdateWork;
            int index = TopIndexOf(view);
            if (_statusFilter.SelectedIndex != index)
            {
                _statusView = view;
                _settingStatusView = true;
                try { _statusFilter.SelectedIndex = index; }
                finally { _settingStatusView = false; }
                return;
            }
            // When the index is unchanged, a different view under the same index still needs a
            // save and a rebuild. For example, NewVersion and InstallNeeded both sit at index 1.
            if (view == _statusView) return;
            _statusView = view;
            SaveViewState();
            ApplyView();
        }

        private static bool IsManagedOnlyView(StatusView view)
        {
            return view == StatusView.NewVersion || view == StatusView.InstallNeeded || view == StatusView.SameVersionWork;
        }

        /// <summary>
        /// All update-related views share top index 1. This numbering matches StatusBucket.
        /// </summary>
        internal static int TopIndexOf(StatusView view)
        {
            switch (view)
            {
                case StatusView.All: return 0;
                case StatusView.UpdateWork: case StatusView.NewVersion:
                case StatusView.InstallNeeded: case StatusView.SameVersionWork: return 1;
                case StatusView.Latest: return 2;
                case StatusView.Failed: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Index 1 maps back to the broad UpdateWork view. Index 0 and any out-of-range index give
        /// All, so TopIndexOf(ViewOfTopIndex(i)) equals i for 0 to 4.
        /// </summary>
        private static StatusView ViewOfTopIndex(int index)
        {
            switch (index)
            {
                case 1: return StatusView.UpdateWork;
                case 2: return StatusView.Latest;
                case 3: return StatusView.Failed;
                case 4: return StatusView.Unchecked;
                default: return StatusView.All;
            }
        }

        private bool MatchesStatusView(AppStatus status, int bucket)
        {
            // Narrow views compare the exact status. Broad views compare the bucket with the
            // view's top index. For example, Failed has index 3 and StatusBucket(Failed) is 3.
            StatusView view = ShownStatusView;
            switch (view)
            {
                case StatusView.All: return true;
                case StatusView.NewVersion: return status == AppStatus.UpdateAvailable;
                case StatusView.InstallNeeded: return status == AppStatus.InstallNeeded;
                case StatusView.SameVersionWork: return status == AppStatus.Reapply || status == AppStatus.Repair;
                default: return bucket == TopIndexOf(view);
            }
        }

        internal string StatusViewName(StatusView view)
        {
            switch (view)
            {
                // UpdateWork is named differently depending on whether the list is managed.
                case StatusView.UpdateWork: return IsManagedList ? "업데이트 대상 전체" : "새 버전 있음";
                case StatusView.NewVersion: return "업데이트 가능";
                case StatusView.InstallNeeded: return "새 설치 필요";
                case StatusView.SameVersionWork: return "재적용 · 복구 필요";
                case StatusView.Latest: return "최신";
                case StatusView.Failed: return "오류";
                case StatusView.Unchecked: return "미확인";
                default: return "전체 프로그램";
            }
        }

        internal string CurrentConditionText()
        {
            // Joins the non-default conditions with " · ". The query is cut to 80 characters plus
            // an ellipsis, and with no conditions the name of All is returned.
            List<string> parts = new List<string>();
            StatusView view = ShownStatusView;
            if (view != StatusView.All) parts.Add(StatusViewName(view));
            if (_categoryFilterId.Length > 0)
            {
                CategoryInfo category = _categories.Get(_categoryFilterId);
                if (category != null) parts.Add("분류: " + category.Name);
            }
            string query = _search == null ? "" : _search.Query;
            if (query.Length > 0)
            {
                string shown = query.Length > 80 ? query.Substring(0, 80) + "…" : query;
                parts.Add("검색: \"" + shown + "\"");
            }
            return parts.Count == 0 ? StatusViewName(StatusView.All) : string.Join(" · ", parts.ToArray());
        }

        private void SummaryRowsOf(StatusView view, out int first, out int last)
        {
            switch (view)
            {
                // On managed lists UpdateWork spans summary rows 1 to 3, and on other lists only
                // row 1. All gives 0 to 0.
                case StatusView.UpdateWork: first = 1; last = IsManagedList ? 3 : 1; break;
                case StatusView.NewVersion: first = last = 1; break;
                case StatusView.InstallNeeded: first = last = 2; break;
                case StatusView.SameVersionWork: first = last = 3; break;
                case StatusView.Latest: first = last = 4; break;
                case StatusView.Failed: first = last = 5; break;
                case StatusView.Unchecked: first = last = 6; break;
                default: first = last = 0; break;
            }
        }

        /// <summary>현재 보기(상태·분류·검색)를 세션에 보관한다.</summary>
        private void KeepViewFilters()
        {
            // Nothing is stored while state is being restored, when the session does not keep
            // filters, or before the search box exists. The search query is stored only in the
            // normal list mode.
            if (_restoringState || !_session.ViewFiltersKept || _search == null) return;
            _session.StatusView = (int)_statusView;
            _session.CategoryFilter = _categoryFilterId;
            _session.LinkCategoryFilter = _linkCategoryFilterId;
            if (!_linkMode && !_inactiveMode) _session.SearchQuery = _search.Query;
        }

        /// <summary>
        /// Places the title and count on the left, then the list switch, category button and status
        /// filter, and the search box at the right edge.
        /// </summary>
        private void LayoutHeader()
        {
            if (_header == null) return;
            int pad = Theme.S(20);
            int height = _header.Height;
            _title.Location = new Point(pad, (height - _title.Height) / 2);
            _countLabel.Location = new Point(_title.Right + Theme.S(8), _title.Bottom - _countLabel.Height - Theme.S(4));
            int right = _header.Width - pad;
            int gap = Theme.S(12);
            int searchMin = Theme.S(160);
            int leftLimit = Math.Max(_countLabel.Right + Theme.S(20), Theme.S(210));
            int categoryFull = _categoryFilterButton.MeasureWidth(_categoryFilterButton.Text, false);
            int categoryIcon = _categoryFilterButton.MeasureWidth(_categoryFilterButton.Text, true);
            int listFull = _listSwitch.MeasureWidth(false);
            int listIcon = _listSwitch.MeasureWidth(true);
            int statusMinNeed = Theme.S(220);
            int statusLimit = right - statusMinNeed - Theme.S(24);
            // categoryLimitFull is the room left for the list switch after the full category
            // button and the status filter's minimum. categoryLimitIcon instead reserves only the
            // search minimum, and searchIconLimit does the same with an icon-only category button.
            int categoryLimitFull = statusLimit - leftLimit - gap - categoryFull;
            int categoryLimitIcon = right - searchMin - Theme.S(24) - leftLimit - gap - categoryFull;
            int searchIconLimit = right - searchMin - Theme.S(24) - leftLimit - gap - categoryIcon;
            // 창이 좁으면 목록 전환의 폭을 줄이고, 그래도 모자라면 분류 단추를 아이콘으로 접는다.
            bool categoryIconOnly = false;
            int listMax = 0;
            // For example, with S returning its argument, a header width of 1000, leftLimit 210
            // and categoryFull 100: statusLimit is 980-220-24 = 736 and categoryLimitFull is
            // 736-210-12-100 = 414. A listFull of 380 then takes the first branch and MaxWidth is
            // 0.
            if (listFull <= categoryLimitFull) listMax = 0;
            else if (listIcon <= categoryLimitIcon) listMax = Math.Max(1, categoryLimitIcon);
            else
            {
                categoryIconOnly = true;
                listMax = Math.Max(Theme.S(120), searchIconLimit);
            }
            _listSwitch.MaxWidth = listMax;
            if (_categoryFilterButton.IconOnly != categoryIconOnly)
                _categoryFilterButton.IconOnly = categoryIconOnly;
            _categoryFilterButton.FitWidth();
            _listSwitch.Location = new Point(leftLimit, (height - _listSwitch.Height) / 2);
            int categoryLeft = _listSwitch.Right + gap;
            _categoryFilterButton.Location = new Point(categoryLeft, (height - _categoryFilterButton.Height) / 2);
            int statusLeft = _categoryFilterButton.Right + Theme.S(10);
            _statusFilter.Location = new Point(statusLeft, (height - _statusFilter.Height) / 2);
            // The search width is clamped between 220 and 360 scaled, from the room right of the
            // status filter. If that would overlap the category button, it shrinks to the room
            // right of that button, but never below searchMin.
            int width = Math.Max(Theme.S(220), Math.Min(Theme.S(360), right - _statusFilter.Right - Theme.S(24)));
            if (right - width < _categoryFilterButton.Right + Theme.S(24))
                width = Math.Max(searchMin, right - _categoryFilterButton.Right - Theme.S(24));
            _search.Width = width;
            _search.Location = new Point(right - width, (height - _search.Height) / 2);
            // The status filter is hidden in link mode, or when its right edge comes within 16
            // scaled of the search box.
            _statusFilter.Visible = !_linkMode && !(_statusFilter.Right > _search.Left - Theme.S(16));
        }

        // 작업 줄에 버튼이 모두 들어가는 첫 배치 단계를 고른다.
        private void LayoutActionBar()
        {
            // Inactive and link modes use their own layouts and always relayout. The normal mode
            // relayouts only when its key changed.
            if (_actionBar == null || _more == null) return;
            if (_inactiveMode) { LayoutInactiveActionBar(); ApplyBarTips(); return; }
            if (_linkMode) { LayoutLinkActionBar(); ApplyBarTips(); return; }
            string key = ActionBarLayoutKey();
            if (string.Equals(key, _actionBarLayoutKey, StringComparison.Ordinal)) return;
            // Tries levels from 0 upward and applies the first that fits. If none fits, the last
            // level is used.
            int level = ActionBarLevel.Last;
            for (int i = 0; i < ActionBarLevel.Last; i++)
                if (TryLayoutActionBar(i)) { level = i; break; }
            ApplyActionBarLayout(level);
            // The key is rebuilt after applying because the layout can change button text or
            // icon-only state, which are part of the key.
            _actionBarLayoutKey = ActionBarLayoutKey();
            _actionBar.Invalidate();
        }

        /// <summary>
        /// Collects every input that affects the normal action bar: sizes, inspector state,
        /// selection text, view switch width, UI scale, list purpose, DB button presence, and each
        /// button's text, icon-only state and height.
        /// </summary>
        private string ActionBarLayoutKey()
        {
            System.Text.StringBuilder key = new System.Text.StringBuilder(160);
            key.Append(_actionBar.Width).Append('|').Append(_actionBar.Height).Append('|')
                .Append(_inspectorOpen).Append('|').Append(_selectionInfo.Text).Append('|')
                .Append(_viewSwitch.Width).Append('|').Append(Theme.UiScale).Append('|')
                .Append(_listPurpose).Append('|').Append(DbButtonShown ? "db" : "-");
            FlatButton[] all = new FlatButton[]
            {
                _selectAll, _checkVersion, _checkAllVersions, _update, _forceUpdate,
                _dbVersionToggle, _downloadInstallers, _edit, _more, _sortButton
            };
            for (int i = 0; i < all.Length; i++)
            {
                FlatButton b = all[i];
                key.Append('|').Append(b.Text).Append(b.IconOnly ? "#" : "").Append(b.Height);
            }
            return key.ToString();
        }

        private PortableManager.App.Controls.FlatButton[] ListActionButtons()
        {
            // Managed lists get the update buttons, Installer lists get the download button, and
            // other lists only the check buttons. The DB toggle is added where DbButtonShown
            // holds.
            if (IsManagedList)
            {
                return DbButtonShown
                    ? new[] { _checkVersion, _checkAllVersions, _update, _forceUpdate, _dbVersionToggle }
                    : new[] { _checkVersion, _checkAllVersions, _update, _forceUpdate };
            }
            if (_listPurpose == "Installer")
                return new[] { _checkVersion, _checkAllVersions, _downloadInstallers };
            return DbButtonShown ? new[] { _checkVersion, _checkAllVersions, _dbVersionToggle }
                                 : new[] { _checkVersion, _checkAllVersions };
        }

        /// <summary>버전만 확인하는 목록(VersionOnly) 여부</summary>
        private bool IsVersionOnlyList { get { return string.Equals(_listPurpose, "VersionOnly", StringComparison.Ordinal); } }

        /// <summary>주 DB를 보여 줄 목록 — 관리 프로그램과 버전만 확인</summary>
        private bool IsDbDisplayList { get { return IsManagedList || IsVersionOnlyList; } }

        /// <summary>DB 버전 단추를 보이는지 — DB를 보여 주는 목록이고 주 DB가 있을 때</summary>
        internal bool DbButtonShown { get { return IsDbDisplayList && _session.MainDbPresent; } }

        /// <summary>
        /// Tight levels use 6 instead of 8 between action buttons.
        /// </summary>
        private int ActionGap(int level) { return Theme.S(ActionBarLevel.Tight(level) ? 6 : 8); }

        /// <summary>
        /// Tight levels use 10 instead of 14 before the view switch.
        /// </summary>
        private int ViewGap(int level) { return Theme.S(ActionBarLevel.Tight(level) ? 10 : 14); }

        /// <summary>이 단계의 배치로 버튼이 모두 들어가는지 잰다 — 마지막 단계는 늘 통과</summary>
        private bool TryLayoutActionBar(int level)
        {
            // Adds up the left group's widths into x, then works leftward from the right edge
            // through more, edit, view switch and sort. The level fits when x ends at least 12
            // scaled before the sort button.
            int pad = Theme.S(20);
            int gap = ActionGap(level);
            int x = pad;
            int selectAllWidth = _selectAll.MeasureWidth(_selectAll.Text, ActionBarLevel.MainIcon(level));
            x += selectAllWidth + Theme.S(6);
            if (!ActionBarLevel.InfoHidden(level))
            {
                x += SelectionInfoWidth() + Theme.S(12);
            }
            else
            {
                // 선택 개수는 숨겨도 선택 칸의 호흡을 남긴다.
                x += Theme.S(8);
            }
            int checkVersionWidth = _checkVersion.MeasureWidth(_checkVersion.Text, ActionBarLevel.CheckIcon(level));
            x += checkVersionWidth + gap;
            int checkAllWidth = _checkAllVersions.MeasureWidth(_checkAllVersions.Text, ActionBarLevel.MainIcon(level));
            x += checkAllWidth + gap;
            if (IsManagedList)
            {
                int updateWidth = _update.MeasureWidth(_update.Text, ActionBarLevel.MainIcon(level));
                x += updateWidth + gap;
                // The force-update button and the DB toggle are always measured with full text at
                // every level.
                x += _forceUpdate.MeasureWidth(_forceUpdate.Text, false) + gap;
            }
            else if (_listPurpose == "Installer")
            {
                int downloadWidth = _downloadInstallers.MeasureWidth(_downloadInstallers.Text, ActionBarLevel.MainIcon(level));
                x += downloadWidth + gap;
            }
            if (DbButtonShown)
            {
                x += _dbVersionToggle.MeasureWidth(_dbVersionToggle.Text, false) + gap;
            }
            int limit = _actionBar.Width - pad;
            int moreWidth = _more.MeasureWidth(_more.Text, ActionBarLevel.AuxIcon(level));
            // The edit button is measured with the text for its current inspector state.
            int editWidth = _edit.MeasureWidth(_inspectorOpen ? "패널 닫기" : "설정 열기", ActionBarLevel.AuxIcon(level));
            int moreRight = limit - moreWidth;
            int editRight = moreRight - Theme.S(6) - editWidth;
            int viewRight = editRight - ViewGap(level) - _viewSwitch.Width;
            int sortLeft = viewRight - Theme.S(6) - _sortButton.MeasureWidth(_sortButton.Text, ActionBarLevel.SortIcon(level));
            return x <= sortLeft - Theme.S(12) || level >= ActionBarLevel.Last;
        }

        private int MeasureSelectionInfo()
        {
            // Re-measures the selection text only when it changed since the last call.
            string text = _selectionInfo.Text ?? "";
            if (!string.Equals(text, _selectionInfoMeasuredText, StringComparison.Ordinal))
            {
                _selectionInfoMeasuredWidth = TextRenderer.MeasureText(text, Theme.MetaFont).Width;
                _selectionInfoMeasuredText = text;
            }
            return _selectionInfoMeasuredWidth;
        }

        /// <summary>선택 개수 칸은 세 자리 수를 기준으로 잡아 폭이 움찔거리지 않게 한다.</summary>
        private int SelectionInfoWidth()
        {
            // The sample width is re-measured only when the font object changes. Taking the larger
            // of the sample and the actual text keeps the width steady up to three digits while
            // still fitting longer text.
            Font font = Theme.MetaFont;
            if (!object.ReferenceEquals(font, _selectionInfoWidestFont))
            {
                _selectionInfoWidest = TextRenderer.MeasureText("888개 선택됨", font).Width;
                _selectionInfoWidestFont = font;
            }
            return Math.Max(_selectionInfoWidest, MeasureSelectionInfo()) + Theme.S(4);
        }

        /// <summary>아이콘만 보이는 버튼은 툴팁 앞에 버튼 글자를 붙인다.</summary>
        private void SetBarTip(FlatButton button, string tip)
        {
            // Stores the tip for each button so it can be recombined when the button changes to or
            // from icon-only. A null tip is stored as empty.
            if (_barTips == null) _barTips = new Dictionary<FlatButton, string>();
            _barTips[button] = tip ?? "";
            ApplyBarTip(button);
        }

        private void ApplyBarTip(FlatButton button)
        {
            string tip;
            if (_barTips == null || !_barTips.TryGetValue(button, out tip)) return;
            string label = button.Text ?? "";
            // Icon-only buttons get their label on the first tip line, unless the tip already
            // starts with that label.
            string combined = (button.IconOnly && label.Length > 0 && !tip.StartsWith(label, StringComparison.Ordinal))
                ? label + "\r\n" + tip : tip;
            // The tooltip is set only when the combined text differs from the current one.
            if (!string.Equals(_toolTip.GetToolTip(button), combined, StringComparison.Ordinal))
                _toolTip.SetToolTip(button, combined);
        }
    }
}

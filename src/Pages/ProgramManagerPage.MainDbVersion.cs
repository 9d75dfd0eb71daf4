/*
 * Lays out the page's action bar and progress panel, fills the category, sort and assign-category
 * menus, and switches the grid between the list kinds offered by the list selector. It also runs
 * the optional display of current versions taken from a main DB file. That display's state lives
 * in _session: DbDisplayOn, DbSnapshot, MainDbPresent, and two sequence counters that let only the
 * newest background answer through. RefreshMainDbPresence and StartDbRead each run a Task and
 * continue on the UI thread through the captured synchronization context. They feed
 * ApplyMainDbPresence and ApplyDbDisplay, and ApplyDbDisplay alone hands the snapshot to the grid
 * and the inspector. Selection and list changes end in LayoutActionBar, SetActionButtonsEnabled
 * and RefreshInspector.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Places the left group from the left margin rightwards (select-all, selection count, list
        /// action buttons), then the right group from the right margin leftwards (more, edit, view
        /// switch, sort). level decides which buttons collapse to icons through ActionBarLevel.
        /// </summary>
        void ApplyActionBarLayout(int level)
        {
            // Centres a button of _update's height in the bar, then lifts it by S(2); for example
            // a bar 48 high with 32-high buttons at scale 1 gives (48 - 32) / 2 - 2 = 6.
            int margin = Theme.S(20), gap = ActionGap(level), top = (_actionBar.Height - _update.Height) / 2 - Theme.S(2);
            int x = margin;
            _checkVersion.IconOnly = ActionBarLevel.CheckIcon(level);
            _checkAllVersions.IconOnly = ActionBarLevel.MainIcon(level);
            _forceUpdate.IconOnly = false;
            _update.IconOnly = ActionBarLevel.MainIcon(level);
            _downloadInstallers.IconOnly = ActionBarLevel.MainIcon(level);
            // Update and force update belong only to the managed list, and installer download only
            // to the "Installer" purpose.
            _update.Visible = IsManagedList;
            _forceUpdate.Visible = IsManagedList;
            _dbVersionToggle.IconOnly = false;
            _dbVersionToggle.Visible = DbButtonShown;
            _downloadInstallers.Visible = _listPurpose == "Installer";
            _edit.IconOnly = ActionBarLevel.AuxIcon(level);
            _more.IconOnly = ActionBarLevel.AuxIcon(level);
            _selectAll.IconOnly = ActionBarLevel.MainIcon(level);
            bool info = !ActionBarLevel.InfoHidden(level);
            _selectionInfo.Visible = info;
            _edit.Text = _inspectorOpen ? "패널 닫기" : "설정 열기";
            // FitWidth runs after IconOnly is set above, because the width depends on it, and each
            // next x starts from the Right of the control just placed.
            _selectAll.FitWidth(); _selectAll.Location = new Point(x, top); x = _selectAll.Right + Theme.S(6);
            if (info)
            {
                _selectionInfo.AutoSize = false;
                _selectionInfo.Size = new Size(SelectionInfoWidth(), _update.Height);
                _selectionInfo.TextAlign = ContentAlignment.MiddleLeft;
                _selectionInfo.Location = new Point(x, top);
                x = _selectionInfo.Right + Theme.S(12);
            }
            else x += Theme.S(8);
            // Each list action button is sized and placed after the previous one, separated by the
            // level's gap.
            foreach (FlatButton b in ListActionButtons())
            {
                b.FitWidth(); b.Location = new Point(x, top); x = b.Right + gap;
            }
            // In the right group each control is placed against the Left of the one placed before
            // it, so this order has to stay: more, edit, view switch, sort.
            int right = _actionBar.Width - margin;
            _more.FitWidth(); _more.Location = new Point(right - _more.Width, top);
            _edit.FitWidth(); _edit.Location = new Point(_more.Left - Theme.S(6) - _edit.Width, top);
            // The view switch is centred vertically against the button height, since its own
            // height can differ.
            _viewSwitch.Location = new Point(_edit.Left - ViewGap(level) - _viewSwitch.Width, top + (_update.Height - _viewSwitch.Height) / 2);
            _sortButton.IconOnly = ActionBarLevel.SortIcon(level);
            _sortButton.FitWidth();
            _sortButton.Location = new Point(_viewSwitch.Left - Theme.S(6) - _sortButton.Width, top);
            // Tips are applied last, after every bar button's IconOnly state for this level is
            // set.
            ApplyBarTips();
        }

        void ApplyBarTips()
        {
            foreach (FlatButton b in new[] { _selectAll, _checkVersion, _checkAllVersions, _update,
                _downloadInstallers, _edit, _more, _sortButton }) ApplyBarTip(b);
        }

        internal bool ShowStatusStrip
        {
            get { return _statusStrip.Visible; }
            set { _statusStrip.Visible = value; }
        }

        void LayoutProgressPanel()
        {
            int margin = Theme.S(20), buttonWidth = Theme.S(140);
            // Progress texts and bar take the panel width less both margins and the button column,
            // never under S(260); at scale 1 a width of 800 gives 620, and a width of 400 gives
            // 220, which is raised to 260.
            int barWidth = Math.Max(Theme.S(260), _progressPanel.ClientSize.Width - margin * 2 - buttonWidth);
            _progressStatus.SetBounds(margin, Theme.S(12), barWidth, Theme.S(24));
            _progressDetail.SetBounds(margin, Theme.S(38), barWidth, Theme.S(20));
            _progressBar.SetBounds(margin, Theme.S(66), barWidth, Theme.S(8));
            // Cancel sits at the right edge but is never pushed left of the margin.
            _cancelUpdate.Location = new Point(
                Math.Max(margin, _progressPanel.ClientSize.Width - _cancelUpdate.Width - margin),
                Theme.S(28));
            // The result button takes the same spot as cancel.
            _viewResult.Location = _cancelUpdate.Location;
        }

        /// <summary>
        /// Forces the summary collapsed when the page is narrower than S(1180) or the inspector is
        /// open, otherwise restores the user's saved choice. Skipped while restoring state or
        /// before the summary exists.
        /// </summary>
        void AutoCollapseSummary()
        {
            if (_summary == null || _restoringState) return;
            // A width of 0, before the first layout, does not count as narrow.
            bool narrow = Width > 0 && Width < Theme.S(1180);
            bool collapse = narrow || _inspectorOpen;
            bool saved = _uiState.GetBool("SummaryCollapsed", false);
            // The flag is raised only around this assignment; the finally lowers it even if
            // setting Collapsed throws.
            _summaryAutoCollapsed = true;
            try { _summary.Collapsed = collapse ? true : saved; }
            finally { _summaryAutoCollapsed = false; }
        }

        /// <summary>
        /// Rebuilt on every open so the per-category counts (over all store items) and the check
        /// mark reflect the current data. Inactive mode returns with no menu, and link mode shows
        /// its own menu.
        /// </summary>
        void ShowCategoryMenu()
        {
            if (_inactiveMode) return; // 비활성 목록에는 분류 그룹화가 없다
            if (_linkMode) { ShowLinkCategoryMenu(); return; }
            _categoryMenu.Items.Clear();
            ToolStripMenuItem all = UiKit.MenuItem("전체 분류 (그룹으로 보기)", Glyph.Library, delegate { SetCategoryFilter(""); });
            all.Checked = _categoryFilterId.Length == 0;
            _categoryMenu.Items.Add(all);
            _categoryMenu.Items.Add(new ToolStripSeparator());
            foreach (CategoryInfo category in _categories.Categories)
            {
                // Each menu item's delegate captures its own category id.
                string id = category.Id;
                int count = _categories.CountAssigned(id, _store.Items);
                ToolStripMenuItem item = new ToolStripMenuItem(category.Name + "   " + count,
                    UiKit.ColorSwatch(category.Color, Theme.S(16)),
                    delegate { SetCategoryFilter(id); });
                item.Checked = _categoryFilterId == id;
                _categoryMenu.Items.Add(item);
            }
            _categoryMenu.Items.Add(new ToolStripSeparator());
            _categoryMenu.Items.Add(UiKit.MenuItem("분류 및 색상 관리...", Glyph.Palette,
                delegate { ManageCategories(); }));
            UiKit.StyleMenu(_categoryMenu);
            _categoryMenu.Show(_categoryFilterButton, new Point(0, _categoryFilterButton.Height + Theme.S(2)));
        }

        /// <summary>
        /// A null id becomes "", and an id that no longer resolves to a category also falls back to
        /// "" (all categories). The choice is saved and the view reapplied.
        /// </summary>
        void SetCategoryFilter(string id)
        {
            _categoryFilterId = id ?? "";
            CategoryInfo category = _categoryFilterId.Length == 0 ? null : _categories.Get(_categoryFilterId);
            if (category == null) _categoryFilterId = "";
            _categoryFilterButton.Text = category == null ? "분류: 전체" : "분류: " + category.Name;
            _categoryFilterButton.Checked = category != null;
            _categoryFilterButton.FitWidth();
            SaveViewState();
            ApplyView();
        }

        void ShowSortMenu()
        {
            // Inactive and link lists have their own sort menus.
            if (_inactiveMode) { ShowInactiveSortMenu(); return; }
            if (_linkMode) { ShowLinkSortMenu(); return; }
            _sortMenu.Items.Clear();
            // Each row pairs the stored mode key with its menu label.
            string[,] modes = { { "Order", "목록 순서 (드래그로 변경)" }, { "Name", "이름" }, { "Status", "상태 (업데이트 우선)" } };
            for (int i = 0; i < modes.GetLength(0); i++)
            {
                string mode = modes[i, 0];
                ToolStripMenuItem item = new ToolStripMenuItem(modes[i, 1], null,
                    delegate { SetSortMode(mode); });
                item.Checked = _sortMode == mode;
                _sortMenu.Items.Add(item);
            }
            UiKit.StyleMenu(_sortMenu);
            _sortMenu.Show(_sortButton, new Point(0, _sortButton.Height + Theme.S(2)));
        }

        /// <summary>
        /// Any value other than "Name" or "Status", including null, becomes "Order". The header is
        /// laid out again because the button text width changes.
        /// </summary>
        void SetSortMode(string mode)
        {
            _sortMode = mode == "Name" || mode == "Status" ? mode : "Order";
            _sortButton.Text = "정렬: " + (_sortMode == "Name" ? "이름" : _sortMode == "Status" ? "상태" : "목록 순서");
            LayoutHeader();
            SaveViewState();
            ApplyView();
        }

        void ManageCategories()
        {
            // The dialog edits _categories directly; after it closes the filter is cleared if its
            // category was deleted.
            using (CategoryManagerDialog dialog = new CategoryManagerDialog(_categories, _store.Items))
            {
                dialog.ShowDialog(FindForm());
            }
            if (_categoryFilterId.Length > 0 && _categories.Get(_categoryFilterId) == null) SetCategoryFilter("");
            ApplyView();
            // A failed save is only reported on the status line.
            if (_categories.LastSaveFailed) _status.Text = "분류 정보를 저장하지 못했습니다. runtime 폴더 쓰기 권한을 확인하세요.";
        }

        /// <summary>분류 지정 메뉴의 항목을 채운다. 항목 하나만 선택돼 있으면 그 분류에 체크 표시를 한다.</summary>
        void BuildAssignCategoryItems(ToolStripItemCollection items)
        {
            items.Clear();
            List<AppItem> rows = SelectedRows();
            // A current category is taken only when exactly one row is selected; with zero or
            // several rows the check mark does not come from any row.
            string currentId = rows.Count == 1 ? _categories.Resolve(rows[0]).Id : "";
            foreach (CategoryInfo category in _categories.Categories)
            {
                string id = category.Id;
                ToolStripMenuItem item = new ToolStripMenuItem(category.Name,
                    UiKit.ColorSwatch(category.Color, Theme.S(16)),
                    delegate { AssignCategory(SelectedRows(), id); });
                item.Checked = id == currentId;
                items.Add(item);
            }
            items.Add(new ToolStripSeparator());
            items.Add(UiKit.MenuItem("새 분류 만들기...", Glyph.Add, delegate
            {
                using (InputDialog dialog = new InputDialog("분류 추가", "새 분류 이름", ""))
                {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Value.Length == 0) return;
                    try
                    {
                        // New colours cycle through the palette by the current category count;
                        // with 7 categories and a palette of 6 the new one gets index 1. Add's
                        // ArgumentException goes to the status line.
                        CategoryInfo added = _categories.Add(dialog.Value, Theme.CategoryPalette[_categories.Categories.Count % Theme.CategoryPalette.Length]);
                        AssignCategory(SelectedRows(), added.Id);
                    }
                    catch (ArgumentException ex) { _status.Text = ex.Message; }
                }
            }));
            items.Add(UiKit.MenuItem("분류 및 색상 관리...", Glyph.Palette, delegate { ManageCategories(); }));
        }

        /// <summary>
        /// 분류 지정 메뉴를 팝업으로 띄운다. 항목을 고르면 바로 분류를 지정하고, 메뉴가 닫히면 정리한다.
        /// </summary>
        void ShowAssignCategoryMenu(Control anchor, Point location)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            BuildAssignCategoryItems(menu.Items);
            UiKit.StyleMenu(menu);
            // Disposal is posted with BeginInvoke so the menu is not disposed inside its own
            // Closed handler.
            menu.Closed += delegate { BeginInvoke((MethodInvoker)delegate { menu.Dispose(); }); };
            menu.Show(anchor, location);
        }

        void AssignCategory(List<AppItem> rows, string categoryId)
        {
            // An empty selection changes nothing and leaves the status line alone.
            if (rows.Count == 0) return;
            _categories.AssignMany(rows, categoryId);
            CategoryInfo category = _categories.Get(categoryId);
            _status.Text = rows.Count + "개 프로그램 분류 변경 · " + (category == null ? "미분류" : category.Name);
        }

        void OnSelectionChanged()
        {
            // Select-all shows checked only when at least one item exists and all are selected.
            int selected = _grid.SelectedCount;
            _selectionInfo.Text = selected == 0 ? "선택 없음" : selected + "개 선택됨";
            _selectAll.Checked = selected > 0 && selected == _grid.ItemCount;
            // Inactive items are left out of the total.
            int total = _store.Items.Count - _store.InactiveItems().Count; // 비활성 항목은 세지 않는다
            _statusRight.Text = selected > 0 ? selected + "개 선택 · 전체 " + total + "개" : "전체 " + total + "개";
            LayoutActionBar();
            // Action buttons are enabled only when no operation cancellation is held and no update
            // is running.
            SetActionButtonsEnabled(_operationCancellation == null && !_updateInProgress);
            UpdateBatchSummary();
            if (_inspectorOpen && !_inspector.Editing) RefreshInspector();
        }

        /// <summary>
        /// Selector index 0 is the managed list (purpose ""), 1 "VersionOnly", 2 "Installer", 3
        /// links, 4 inactive.
        /// </summary>
        void OnListChanged()
        {
            // 목록 선택기의 index 3은 링크 목록, index 4는 비활성 목록이다.
            int requested = _listSwitch.SelectedIndex;
            if (requested == 3 || requested == 4)
            {
                // 이 목록들에는 DB 버전 표시가 없다.
                if (_session.DbDisplayOn && StatusIsDbText()) _status.Text = DbNotHereText;
            }
            if (requested == 4)
            {
                EnterInactiveMode();
                return;
            }
            // Coming out of inactive mode straight into links, the link view is applied here and
            // the method returns.
            if (_inactiveMode)
            {
                LeaveInactiveMode();
                if (requested == 3)
                {
                    if (!_restoringState && _uiState != null) _uiState.Set("ListPurpose", LinkListPurpose);
                    ApplyLinkView();
                    LayoutHeader();
                    LayoutActionBar();
                    return;
                }
            }
            if (requested == 3)
            {
                EnterLinkMode();
                return;
            }
            bool wasLinkMode = _linkMode;
            if (_linkMode) ExitLinkMode();
            string target = requested == 2 ? "Installer" : requested == 1 ? "VersionOnly" : "";
            // Same purpose as before: after leaving link mode the view, scroll place and buttons
            // are restored; in every case only the DB status text is refreshed.
            if (string.Equals(target, _listPurpose, StringComparison.Ordinal))
            {
                if (wasLinkMode)
                {
                    if (!_restoringState && _uiState != null) _uiState.Set("ListPurpose", target);
                    ApplyView();
                    _grid.RestoreScrollAnchor(_session.GetAnchor(target));
                    LayoutActionBar();
                    SetActionButtonsEnabled(_operationCancellation == null && !_updateInProgress);
                }
                TellDbStatusForList();
                return; // 목록 유형이 바뀌지 않았다
            }
            // The outgoing list's scroll place is saved under its old purpose before _listPurpose
            // changes, so each list keeps its own place; skipped while restoring.
            if (!_restoringState) _session.SetAnchor(_listPurpose, _grid.CaptureScrollAnchor());
            _listPurpose = target;
            _grid.ClearSelection();
            _grid.EmptyText = target == "VersionOnly" ? "버전 확인 전용 항목이 없습니다.\r\n'프로그램 추가'에서 등록할 목록을 '버전 확인 전용'으로 골라 등록하세요."
                : target == "Installer" ? "설치판 다운로드 항목이 없습니다.\r\n'프로그램 추가'에서 등록할 목록을 '설치판 다운로드'로 골라 등록하세요."
                : "등록된 프로그램이 없습니다.\r\n'프로그램 추가'에서 새 프로그램을 등록하세요.";
            _listEmptyText = _grid.EmptyText;
            if (!_restoringState && _uiState != null) _uiState.Set("ListPurpose", target);
            // Cleared, as also done when the DB button appears or disappears, before the bar is
            // laid out again.
            _actionBarLayoutKey = null;
            _grid.ManagedList = IsManagedList;
            _grid.VersionOnlyList = IsVersionOnlyList;
            _grid.InstallerList = IsInstallerList;
            // Pushes the new list's flags and DB delegate to the grid without a status message.
            ApplyDbDisplay(false);
            TellDbStatusForList();
            if (IsDbDisplayList)
            {
                RefreshMainDbPresence();
                // tellList is true, so the read only overwrites the status line when it already
                // shows DB text.
                if (_session.DbDisplayOn && DbButtonShown) StartDbRead(false, true);
            }
            ApplyView();
            _grid.RestoreScrollAnchor(_session.GetAnchor(target));
            LayoutActionBar();
            SetActionButtonsEnabled(_operationCancellation == null && !_updateInProgress);
        }

        internal void RememberListPlace()
        {
            // Saves the current list's scroll place under its purpose for GetAnchor to restore.
            _session.SetAnchor(_listPurpose, _grid.CaptureScrollAnchor());
        }

        // 메인 DB 버전을 읽는 중인지.
        internal bool DbDisplayBusy { get { return _dbReadPending; } }

        internal ListSessionState Session
        {
            get { return _session; }
        }

        string MainDbSetting()
        {
            // A missing or blank setting comes back as "".
            return (_repository.GetSettingString("MainDbPath", "") ?? "").Trim();
        }

        string ProgramRoot()
        {
            // Returns the parent of the repository file's folder; for "C:\P\data\x.db" that is
            // "C:\P". If the folder has no parent, the folder itself is used.
            string dataDir = Path.GetDirectoryName(_repository.FilePath) ?? "";
            return Path.GetDirectoryName(dataDir) ?? dataDir;
        }

        /// <summary>
        /// 메인 DB 버전 표시를 켜거나 끈다. 표시 버튼이 보일 때만 켤 수 있다.
        /// 끄면 진행 중인 읽기의 결과는 버린다.
        /// </summary>
        internal void SetDbDisplay(bool on)
        {
            // Turning on is refused while the DB button is hidden.
            if (on && !DbButtonShown) on = false;
            _session.DbDisplayOn = on;
            _dbVersionToggle.Checked = on;
            _dbVersionToggle.AccessibleDescription = on ? "켜짐" : "꺼짐";
            if (on)
            {
                RefreshMainDbPresence();
                // Checked again because RefreshMainDbPresence answers at once, and may turn the
                // display off, when the setting is empty.
                if (_session.DbDisplayOn) StartDbRead(true);
            }
            else
            {
                // 회차를 넘겨 진행 중인 읽기의 결과를 버린다.
                _session.DbReadSequence += 1;
                // Clearing pending here is what ends the wait once the display is off, since the
                // discarded continuation no longer does.
                _dbReadPending = false;
                ApplyDbDisplay(false);
                _status.Text = DbOffText;
            }
        }

        void StartDbRead(bool force) { StartDbRead(force, false); }

        // 지금 상태 줄이 메인 DB 관련 문구인지.
        bool StatusIsDbText()
        {
            string text = _status.Text ?? "";
            // DB messages are recognised only by these two prefixes.
            return text.StartsWith("메인 DB", StringComparison.Ordinal) || text.StartsWith("설정에 메인 DB", StringComparison.Ordinal);
        }

        // 상태 줄에 DB 문구가 떠 있으면 현재 목록에 맞게 고친다.
        void TellDbStatusForList()
        {
            // Only a DB message already on the status line is rewritten; other status text is left
            // alone.
            if (!_session.DbDisplayOn || !StatusIsDbText()) return;
            if (!IsDbDisplayList)
            {
                _status.Text = DbNotHereText;
                return;
            }
            MainDbSnapshot snapshot = _session.DbSnapshot;
            // A stored snapshot is shown again only if it was read for the current setting.
            if (DbButtonShown && snapshot != null && string.Equals(snapshot.Setting, MainDbSetting(), StringComparison.Ordinal))
                ApplyDbDisplay(true);
        }

        /// <summary>
        /// 메인 DB의 현재 버전을 백그라운드에서 읽고, 결과를 UI 쓰레드에서 표시에 반영한다.
        /// 그사이 표시가 꺼졌거나 더 새 읽기가 시작됐으면 결과를 버린다.
        /// </summary>
        void StartDbRead(bool force, bool tellList)
        {
            string setting = MainDbSetting();
            string root = ProgramRoot();
            MainDbSnapshot previous = _session.DbSnapshot;
            bool sameSetting = previous != null && string.Equals(previous.Setting, setting, StringComparison.Ordinal);
            // Clearing here means the interim display below shows empty values rather than
            // versions from the previous file.
            if (!sameSetting) _session.DbSnapshot = null;            // 지정을 바꿨으면 이전 파일의 버전을 섞지 않는다
            // This read owns the new sequence number; any later read or turning the display off
            // makes its result stale.
            int sequence = ++_session.DbReadSequence;
            _dbReadPending = true;
            // Shows the interim state while the read runs: the kept snapshot when the setting is
            // the same, empty values otherwise.
            ApplyDbDisplay(false);
            // The reading message appears only for forced reads or a new setting, never in link or
            // inactive mode, and with tellList only when DB text is already showing.
            if ((force || !sameSetting) && !_linkMode && !_inactiveMode && (!tellList || StatusIsDbText()))
                _status.Text = "메인 DB의 현재 버전을 읽는 중...";

            Task<MainDbSnapshot> task = Task.Run(delegate
            {
                // With the same setting and no reported change the previous snapshot object is
                // returned as is, skipping a full read.
                return force || !sameSetting || MainDbReader.HasChanged(previous) ? MainDbReader.Read(setting, root) : previous;
            });
            task.ContinueWith(delegate(Task<MainDbSnapshot> read)
            {
                // Results are dropped if the page is gone, a newer read started, the display was
                // turned off, or the file was reported absent.
                if (IsDisposed || sequence != _session.DbReadSequence || !_session.DbDisplayOn || !_session.MainDbPresent) return;
                _dbReadPending = false;
                // A faulted or cancelled read is handled as no snapshot.
                MainDbSnapshot snapshot = read.Status == TaskStatus.RanToCompletion ? read.Result : null;
                if (snapshot != null && !string.Equals(snapshot.Setting, MainDbSetting(), StringComparison.Ordinal))
                {
                    // The setting changed during the read, so a new unforced read is started for
                    // it.
                    StartDbRead(false, tellList);                     // 읽는 동안 지정이 바뀌었다
                    return;
                }
                if (snapshot == null)
                {
                    _session.DbSnapshot = null;
                    ApplyDbDisplay(!tellList || StatusIsDbText());
                    return;
                }
                // Reference equality means the previous snapshot was reused without reading.
                bool unchanged = object.ReferenceEquals(snapshot, previous);
                _session.DbSnapshot = snapshot;
                // With force and tellList false, a reused snapshot updates the display silently,
                // while a freshly read one reports on the status line.
                ApplyDbDisplay(force || (tellList ? StatusIsDbText() : !unchanged));
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// 목록의 현재 버전 표시를 메인 DB 값으로 바꾸거나 원래대로 돌린다(표시만 바꾼다 — 갱신 기준은 그대로다).
        /// tell이면 상태 줄에 결과를 알린다.
        /// </summary>
        void ApplyDbDisplay(bool tell)
        {
            _grid.ManagedList = IsManagedList;
            _grid.VersionOnlyList = IsVersionOnlyList;
            _dbVersionToggle.Checked = _session.DbDisplayOn;
            _dbVersionToggle.AccessibleDescription = _session.DbDisplayOn ? "켜짐" : "꺼짐";
            // A null delegate lets the grid show its own current version.
            if (!_session.DbDisplayOn || !DbButtonShown) _grid.ManagedCurrentFromDb = null;
            else
            {
                MainDbSnapshot snapshot = _session.DbSnapshot;
                // A missing or failed snapshot maps every item to "".
                if (snapshot == null || !snapshot.Ok) _grid.ManagedCurrentFromDb = item => "";
                else _grid.ManagedCurrentFromDb = item => snapshot.Lookup(item.Name).Version;
                // Results are announced only when asked, once no read is pending, and outside link
                // and inactive modes.
                if (tell && !_dbReadPending && !_linkMode && !_inactiveMode)
                {
                    if (snapshot == null) _status.Text = "메인 DB를 읽지 못해 DB 버전을 표시하지 않습니다.";
                    else if (!snapshot.Configured)
                        _status.Text = "설정에 메인 DB가 연결되어 있지 않아 DB 버전을 표시하지 않습니다(설정 › 외부 프로그램 › 메인 DB).";
                    else if (!snapshot.Ok)
                        _status.Text = "메인 DB를 읽지 못해 DB 버전을 표시하지 않습니다: " + ShortReason(snapshot.Error);
                    else
                    {
                        // Counts active items of the list shown (IsManaged items in the managed
                        // list, "VersionOnly" purpose items otherwise) and how many have a
                        // non-empty DB version; 9 of 12 gives "9 / 12".
                        int matched = 0, total = 0;
                        foreach (AppItem item in _store.Items)
                        {
                            if (item.IsInactive) continue;
                            if (IsManagedList ? !item.IsManaged : !string.Equals(item.Purpose, "VersionOnly", StringComparison.Ordinal)) continue;
                            total++;
                            MainDbValue value = snapshot.Lookup(item.Name);
                            if (value.Version.Length > 0) matched++;
                        }
                        _status.Text = "메인 DB 버전 표시 중 · 이름이 같은 " + matched + " / " + total +
                            (IsManagedList ? "개 · 설치·업데이트 기준은 설정 파일의 버전입니다." : "개 · 새 버전 비교는 버전 확인의 결과로 합니다(표시만 바뀜).");
                    }
                }
            }
            // The inspector's DB fields follow the grid's new delegate.
            RefreshInspector();
        }

        /// <summary>설정의 메인 DB 파일이 있는지 백그라운드에서 확인한다. 가장 마지막 확인의 답만 반영한다.</summary>
        internal void RefreshMainDbPresence()
        {
            if (IsDisposed) return;
            string setting = MainDbSetting();
            string root = ProgramRoot();
            // The counter is raised before the empty check, so a pending check for an earlier
            // setting is dropped even when no new task starts.
            int sequence = ++_session.MainDbPresenceSequence;
            if (setting.Length == 0)
            {
                // An empty setting is answered at once as absent, without a background task.
                ApplyMainDbPresence(false, setting);
                return;
            }
            Task<bool> task = Task.Run(() => MainDbReader.FileExists(setting, root));
            task.ContinueWith(delegate(Task<bool> done)
            {
                if (IsDisposed || sequence != _session.MainDbPresenceSequence) return;
                // The answer is ignored if the setting changed while the check ran; a faulted
                // check counts as absent.
                if (!string.Equals(setting, MainDbSetting(), StringComparison.Ordinal)) return;
                ApplyMainDbPresence(done.Status == TaskStatus.RanToCompletion && done.Result, setting);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        internal bool MainDbPresenceBusy
        {
            // True while the newest request has no answer; ApplyMainDbPresence records the
            // answered sequence.
            get { return _mainDbPresenceAnswered != _session.MainDbPresenceSequence; }
        }

        void ApplyMainDbPresence(bool present, string setting)
        {
            _mainDbPresenceAnswered = _session.MainDbPresenceSequence;
            bool settingChanged = !string.Equals(_session.MainDbPresenceSetting ?? "", setting, StringComparison.Ordinal);
            bool buttonWasShown = DbButtonShown;
            // The state counts as unchanged only with the same setting and presence, and never
            // while the file is absent but the display is on.
            bool unchanged = !settingChanged && present == _session.MainDbPresent && (present || !_session.DbDisplayOn);
            _session.MainDbPresent = present;
            _session.MainDbPresenceSetting = setting;
            // A missing file turns the display off and makes any pending read stale.
            if (!present && _session.DbDisplayOn)
            {
                // 파일이 없으면 표시를 끄고 진행 중인 읽기의 결과를 버린다.
                _session.DbDisplayOn = false;
                _session.DbReadSequence += 1;
                _session.DbSnapshot = null;
                _dbReadPending = false;
                _status.Text = setting.Length == 0
                    ? "설정에 메인 DB가 없어 메인 DB 버전 표시를 껐습니다. 현재 버전을 원래대로 표시합니다."
                    : "메인 DB 파일을 찾을 수 없어 메인 DB 버전 표시를 껐습니다. 현재 버전을 원래대로 표시합니다.";
            }
            else if (present && settingChanged && _session.DbSnapshot != null &&
                !string.Equals(_session.DbSnapshot.Setting, setting, StringComparison.Ordinal))
            {
                _session.DbSnapshot = null;
                if (_session.DbDisplayOn && DbButtonShown) StartDbRead(false);
            }
            // The bar is laid out again only when the DB button's visibility answer changed.
            if (buttonWasShown != DbButtonShown)
            {
                _actionBarLayoutKey = null;
                LayoutActionBar();
            }
            if (!unchanged) ApplyDbDisplay(false);
        }

        /// <summary>오류 사유의 첫 줄만, 최대 160자로 줄인다.</summary>
        internal static string ShortReason(string reason)
        {
            // Null becomes "", and only the first line is kept.
            string text = (reason ?? "").Trim();
            int lineEnd = text.IndexOfAny(new[] { '\r', '\n' });
            if (lineEnd >= 0) text = text.Substring(0, lineEnd).TrimEnd();
            if (text.Length <= 160) return text;
            // Longer text keeps 159 characters plus an ellipsis, 160 in all; a 200-character line
            // is cut at 159.
            return text.Substring(0, 159).TrimEnd() + "…";
        }

        internal string ListPurpose
        {
            get { return _listPurpose; }
        }

        void ToggleSelectAll()
        {
            if (_inactiveMode) { ToggleSelectAllInactive(); return; }
            if (_linkMode) { ToggleSelectAllLinks(); return; }
            // A full selection is cleared; with an empty grid the ItemCount > 0 test sends it to
            // SelectAll instead.
            if (_grid.SelectedCount == _grid.ItemCount && _grid.ItemCount > 0)
            {
                _grid.ClearSelection();
                return;
            }
            _grid.SelectAll();
        }

        void OnItemActivated(LibraryItemEventArgs e)
        {
            // Activation is ignored while an update runs; "folder" and "source" parts open those
            // targets, any other part edits the row.
            if (_updateInProgress) return;
            AppItem row = e.Item;
            if (e.Part == "folder") { OpenInstallFolder(row); return; }
            if (e.Part == "source") { OpenSourcePage(row); return; }
            BeginEditRow(row);
        }

        void ShowContextMenu(LibraryItemEventArgs e)
        {
            // The clicked row is stored for the menu's handlers, and list-specific items are shown
            // or renamed before the menu opens.
            _contextTargetRow = e.Item;
            _ctxUpdate.Visible = IsManagedList;
            _ctxForceUpdate.Visible = IsManagedList;
            _ctxDownloadInstallers.Visible = string.Equals(_listPurpose, "Installer", StringComparison.Ordinal);
            _ctxOpenFolder.Text = IsInstallerList ? "저장 폴더 열기" : "설치 폴더 열기";
            _managerMenu.Show(_grid, e.Location);
        }

        void RefreshInspector()
        {
            // Skipped while the inspector is editing, so its contents are not replaced under the
            // user.
            if (_inspector == null || !_inspectorOpen || _inspector.Editing) return;
            AppItem row = SelectedRow();
            _inspector.MemoPreview = row == null ? "" : _memos.Get(row.EngineId, row.Name);
            bool fromDb;
            // The DB current version goes to the inspector only for rows the view gives DB display
            // and only while the grid has a DB delegate.
            bool showsDb = row != null && AppLibraryView.TakesDbDisplay(row) && _grid.ManagedCurrentFromDb != null;
            _inspector.ManagedDbCurrent = showsDb ? _grid.CurrentVersionShown(row, out fromDb) : null;
            MainDbSnapshot snapshot = _session.DbSnapshot;
            // The reason is blank while a read is pending, and a missing snapshot gets a general
            // read-failure text.
            _inspector.ManagedDbReason = !showsDb || _dbReadPending ? ""
                : snapshot == null ? "메인 DB를 읽지 못했습니다." : ShortReason(snapshot.Lookup(row.Name).Reason);
            _inspector.ShowItem(row, row == null ? null : _categories.Resolve(row),
                row == null ? null : _icons.Get(row, _store.ResolveRuntimePath(row.InstallPath)), _grid.SelectedCount);
            bool idle = !_updateInProgress && _operationCancellation == null;
            _inspector.EditButton.Enabled = idle && row != null;
            _inspector.CheckButton.Enabled = idle && row != null && !_checks.IsRunning;
            // Updating also needs real updates allowed, and checking and updating both wait for
            // running checks.
            _inspector.UpdateButton.Enabled = idle && row != null && _realUpdatesAllowed && !_checks.IsRunning;
            _inspector.OpenFolderButton.Enabled = row != null && !string.IsNullOrWhiteSpace(row.FolderShown);
            _inspector.OpenSourceButton.Enabled = row != null && !string.IsNullOrWhiteSpace(BuildSourceUrl(row));
            _inspector.CategoryButton.Enabled = row != null;
        }

        void ShowInspectorDetails()
        {
            // The editor is closed first, since RefreshInspector returns early while
            // _inspector.Editing is true.
            _inspector.ShowEditor(false, "");
            RefreshInspector();
        }
    }
}

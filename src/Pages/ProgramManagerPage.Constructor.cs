/*
 * Builds the program manager page: a header with list, status and category filters and search, an
 * action bar, the library grid, an inspector that hosts the config editor, a summary panel, a
 * progress panel, a status strip and a row context menu. Services come from the caller or, when
 * null, are created from the folder that holds the config file. Each control event is forwarded to
 * a method elsewhere in this partial class, and each service subscription is undone on Disposed.
 * Fields are set first, then the controls are built, then the saved view, column widths, DB
 * display and scroll position are restored, and layout runs last.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // Program manager: the library list + editor.
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Every service parameter after the engine may be null, and a null one is created here.
        /// The session falls back to a new ListSessionState, so later reads of _session need no
        /// null check.
        /// </summary>
        internal ProgramManagerPage(
            ConfigRepository repository,
            IUpdaterEngine engine,
            AppLibraryStore? store,
            VersionCheckService? checks,
            CategoryStore? categories,
            IconCache? icons,
            UiStateStore? uiState,
            ListSessionState? session,
            CompletionSoundService? sound)
        {
            _repository = repository;
            _engine = engine;
            _session = session ?? new ListSessionState();
            _sound = sound;
            // The page's own tool tip, update tracker, order-save queue and inactive-tab lookups
            // exist before any control or handler below reads them.
            _toolTip = UiKit.CreateToolTip();
            _updateTracker = new UpdateOperationTracker();
            _pendingOrderMoves = new Queue<OrderMove>();
            _inactivePrograms = new Dictionary<string, AppItem>();
            _inactiveLinks = new Dictionary<string, LinkItem>();
            // The view starts on the managed list with no filter and no query; the handlers that
            // run while RestoreViewState picks the saved view read these before it sets them.
            _listPurpose = "";
            _categoryFilterId = "";
            _linkCategoryFilterId = "";
            _linkQuery = "";
            _inactiveQuery = "";
            // Ownership follows the store argument alone: with no store passed in, the page
            // disposes the icon cache and UI state store together with itself.
            _ownsServices = store is null;

            // Example: with the repository at D:\Portable\Data\apps.json, dataDir is
            // D:\Portable\Data. A path with no parent gives null, so "" is used instead.
            string dataDir = Path.GetDirectoryName(_repository.FilePath) ?? "";
            _store = store ?? new AppLibraryStore(repository);
            // The check service is built on _store rather than the store argument, so a store
            // created on the line above is the one shared by checks and the page.
            _checks = checks ?? new VersionCheckService(engine, _store);
            _categories = categories ?? new CategoryStore(dataDir);
            _icons = icons ?? new IconCache(dataDir);
            _uiState = uiState ?? new UiStateStore(dataDir);
            // The memo store is always created here and never taken from the caller.
            _memos = new MemoStore(dataDir);

            // Check dispatch is held back while the list order is still being saved.
            Func<bool> dispatchBlocked = () => _orderSaveWorkerRunning || _pendingOrderMoves.Count > 0;
            // The delegate is kept in a field so that Disposed can tell whether the check service
            // still holds this page's delegate.
            _dispatchBlocked = dispatchBlocked;
            _checks.DispatchBlocked = _dispatchBlocked;

            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = Padding.Empty;

            // The tool tip is always disposed, the icon cache and UI state store only when the
            // page owns them, and an open memo window is closed.
            Disposed += (_, _) =>
            {
                _toolTip.Dispose();
                if (_ownsServices)
                {
                    _icons.Dispose();
                    _uiState.Dispose();
                }
                if (_memoView is not null && !_memoView.IsDisposed) _memoView.Close();
            };

            _header = new Panel { Dock = DockStyle.Top, Height = Theme.S(64), BackColor = Theme.Background };
            _title = new ThemedLabel { Text = "프로그램", Role = "title", AutoSize = true };
            _countLabel = new ThemedLabel { Text = "", Role = "muted", AutoSize = true };

            _categoryMenu = new ContextMenuStrip();
            _categoryFilterButton = new FlatButton("분류: 전체", ButtonVariant.Secondary, Glyph.Tag)
            {
                DropArrow = true,
                MinTextWidth = Theme.S(110),
            };
            // FitWidth runs after MinTextWidth is set, so the computed width is never narrower
            // than that minimum.
            _categoryFilterButton.FitWidth();
            _categoryFilterButton.Click += (_, _) => ShowCategoryMenu();
            _toolTip.SetToolTip(_categoryFilterButton, "분류별로 보기 · 분류 추가/색상/이름 변경은 '분류 및 색상 관리'");

            // Segment order sets the indexes that ViewOfTopIndex and TopIndexOf translate, so
            // adding or reordering segments changes that mapping.
            _statusFilter = new SegmentedControl { ShowCounts = true };
            _statusFilter.AddSegment("전체", Glyph.None, "모든 프로그램");
            _statusFilter.AddSegment("업데이트", Glyph.ArrowUp,
                "업데이트 가능 · 새 설치 필요 · 재적용 · 복구 필요 항목을 함께 보여 줍니다(업데이트 대상 전체). 버전 확인 전용 · 설치판 다운로드에서는 '새 버전 있음' 항목입니다.");
            _statusFilter.AddSegment("최신", Glyph.Check,
                "최신 버전인 항목입니다. 설치판 다운로드에서 비교할 현재 버전(메인 DB)이 없으면 온라인 버전만 확인한 항목도 여기에 셉니다.");
            _statusFilter.AddSegment("오류", Glyph.Error,
                "버전 확인 실패");
            _statusFilter.AddSegment("미확인", Glyph.Dot,
                "아직 확인하지 않았거나, 버전을 읽지 못했거나 비교하지 못한 항목입니다.");
            _statusFilter.SelectedIndexChanged += (_, _) =>
            {
                // Settings applied straight out of a saved view were already kept
                // with the click; everything else takes the toggle it shows.
                if (!_settingStatusView) _statusView = ViewOfTopIndex(_statusFilter.SelectedIndex);
                // Every index change persists the view before re-filtering the list.
                SaveViewState();
                ApplyView();
            };

            // Clicking the update segment while a narrower status from it is shown
            // goes back to the whole update work. (A repeat click raises no index
            // change, hence the mouse-down hook.)
            _statusFilter.MouseDown += (_, e) =>
            {
                // Only a left press inside the control counts. Example: with a width of 300, X =
                // 299 or a negative X is ignored.
                if (e.Button != MouseButtons.Left || e.X < 0 || e.X >= _statusFilter.Width - 1) return;
                if (_statusFilter.SelectedIndex == TopIndexOf(StatusView.UpdateWork)
                    && _statusView != StatusView.UpdateWork) SetStatusView(StatusView.UpdateWork);
            };

            // Segments are managed, version-only, installer, link and inactive, in that order.
            // Every switch goes through OnListChanged.
            _listSwitch = new SegmentedControl { ShowCounts = true };
            _listSwitch.AddSegment("프로그램 관리", Glyph.None,
                "설치하고 업데이트하는 프로그램", "관리");
            _listSwitch.AddSegment("버전 확인 전용", Glyph.None,
                "다운로드 없이 최신 버전만 확인합니다. 메인 DB의 현재 버전과 비교하며 DB는 읽기만 합니다.", "버전 확인");
            _listSwitch.AddSegment("설치판 다운로드", Glyph.None,
                "설치하지 않고 버전 확인과 설치 파일 저장만 합니다. 받은 설치 파일은 실행하지 않습니다.", "설치판");
            _listSwitch.AddSegment("링크", Glyph.None,
                "링크만 등록한 항목입니다. 이름 · 버전 · 링크만 있고, 버전 확인이나 설치는 하지 않습니다.", "링크");
            _listSwitch.AddSegment(InactiveMenuText, Glyph.None, InactiveTabTip, InactiveMenuText);
            _listSwitch.SelectedIndexChanged += (_, _) => OnListChanged();

            _sortMenu = new ContextMenuStrip();
            _sortButton = new FlatButton("정렬: 목록 순서", ButtonVariant.Ghost, Glyph.Sort)
            {
                DropArrow = true,
            };
            _sortButton.Click += (_, _) => ShowSortMenu();
            SetBarTip(_sortButton,
                "목록을 보여 주는 순서만 바꿉니다(저장된 목록 순서는 그대로). " +
                "끌어서 순서를 바꾸려면 '목록 순서'를 고르고 검색어와 상태 필터를 비우세요. 업데이트는 항상 이름순으로 진행됩니다.");

            _viewSwitch = new SegmentedControl();
            _viewSwitch.AddSegment("", Glyph.List, "목록 보기 (Ctrl+1)");
            _viewSwitch.AddSegment("", Glyph.Grid, "그리드 보기 (Ctrl+2)");
            _viewSwitch.SelectedIndexChanged += (_, _) =>
            {
                // Keep the viewport position across the mode switch.
                var anchor = _grid?.CaptureScrollAnchor();
                // The grid is assigned further down, and this handler relies on it existing by the
                // time the view index changes.
                _grid.Mode = _viewSwitch.SelectedIndex == 1 ? LibraryViewMode.Grid : LibraryViewMode.List;
                if (anchor is not null) _grid.RestoreScrollAnchor(anchor);
                SaveViewState();
            };

            _search = new SearchBox { Cue = "프로그램 · 출처 · ID · 설치 폴더 · 분류 검색", Width = Theme.S(320) };
            _search.SearchChanged += (_, _) => ApplyView();
            // The sort button and view switch are not header controls; they go into the action bar
            // below.
            _header.Controls.AddRange(new Control[] { _title, _countLabel, _listSwitch, _categoryFilterButton, _statusFilter, _search });
            _header.Resize += (_, _) => LayoutHeader();

            _actionBar = new Panel { Dock = DockStyle.Top, Height = Theme.S(52), BackColor = Theme.Background };
            _selectAll = new FlatButton("전체 선택", ButtonVariant.Toolbar, Glyph.Check);
            _selectAll.Click += (_, _) => ToggleSelectAll();
            SetBarTip(_selectAll, "지금 목록에 보이는 항목을 모두 선택합니다. 모두 선택된 상태에서 누르면 선택을 풉니다.");

            _selectionInfo = new ThemedLabel { Role = "muted", AutoSize = true, Text = "" };

            _checkVersion = new FlatButton("선택 버전 확인", ButtonVariant.Secondary, Glyph.Refresh);
            _checkVersion.Click += async (_, _) => await CheckLatestVersionsAsync(false);
            SetBarTip(_checkVersion, "선택한 프로그램의 최신 버전을 확인합니다. (F5)");

            _checkAllVersions = new FlatButton("전체 버전 확인", ButtonVariant.Secondary, Glyph.Refresh);
            _checkAllVersions.Click += async (_, _) => await CheckLatestVersionsAsync(true);
            // This button checks the whole current list regardless of search and filters, while
            // the button above checks only the selection.
            SetBarTip(_checkAllVersions, "지금 보고 있는 목록의 모든 항목(검색 · 필터와 관계없이)의 최신 버전을 확인합니다. 다른 화면으로 이동해도 계속 진행됩니다. (Shift+F5)");

            _update = new FlatButton("설치 / 업데이트", ButtonVariant.Primary, Glyph.Download);
            _update.Click += async (_, _) => await RunUpdateAsync(false);
            SetBarTip(_update, "선택한 프로그램을 설치하거나 최신 버전으로 업데이트합니다.");

            _forceUpdate = new FlatButton(ForceUpdateText, ButtonVariant.Secondary, Glyph.Force);
            _forceUpdate.Click += async (_, _) => await RunUpdateAsync(true);
            _toolTip.SetToolTip(_forceUpdate, "이미 최신이어도 다시 내려받아 설치합니다.");

            // Shows or hides the main DB's current versions in the list.
            _dbVersionToggle = new FlatButton(DbVersionToggleText, ButtonVariant.Secondary, Glyph.Portable)
            {
                IconOnly = false,
            };
            _dbVersionToggle.AccessibleName = DbVersionToggleText;
            // The toggle flips the session flag through SetDbDisplay, so the DB display state
            // lives in the session rather than in the button.
            _dbVersionToggle.Click += (_, _) => SetDbDisplay(!_session.DbDisplayOn);
            _toolTip.SetToolTip(_dbVersionToggle, DbVersionToggleTip);

            // The installer download button starts hidden.
            _downloadInstallers = new FlatButton("설치 파일 받기", ButtonVariant.Primary, Glyph.Download) { Visible = false };
            _downloadInstallers.Click += async (_, _) => await DownloadInstallersAsync();
            SetBarTip(_downloadInstallers, "선택한 항목의 설치 파일을 저장 폴더로 받습니다. 같은 이름의 파일은 덮어쓰지 않고 '이름 (2)'로 저장하며, 받은 파일은 실행하지 않습니다.");

            _edit = new FlatButton("설정 열기", ButtonVariant.Toolbar, Glyph.PanelRight);
            _edit.Click += (_, _) => ToggleEditorForSelection();
            SetBarTip(_edit, "오른쪽에 선택한 프로그램의 상세 정보 패널을 열거나 닫습니다. 설정을 고치려면 패널의 [설정 편집]을 누르세요(Ctrl+E · 더블클릭).");

            _moreMenu = new ContextMenuStrip();
            _sortByName = UiKit.MenuItem("이름순 정렬", Glyph.Sort, async (_, _) => await SortByNameAsync());
            _backupSettings = UiKit.MenuItem("선택 프로그램 설정 백업...", Glyph.Check, async (_, _) => await BackupSelectedAsync());
            _restoreSettings = UiKit.MenuItem("프로그램 설정 복원...", Glyph.Restore, async (_, _) => await ImportBackupAsync());
            // CreateFolderMenuItems runs again for the context menu, because a ToolStripItem can
            // belong to only one strip and adding it to a second strip moves it.
            _moreFolders = CreateFolderMenuItems();
            _manageCategories = UiKit.MenuItem("분류 및 색상 관리", Glyph.Tag, (_, _) => ManageCategories());
            _deleteRegistration = UiKit.MenuItem("삭제", Glyph.Trash, async (_, _) => await DeleteRegistrationAsync());
            _moreMenu.Items.AddRange(new ToolStripItem[]
            {
                _sortByName,
                new ToolStripSeparator(),
                _backupSettings,
                _restoreSettings,
                new ToolStripSeparator(),
                _moreFolders.DefaultPath,
                _moreFolders.CustomRoot,
                _manageCategories,
                new ToolStripSeparator(),
                _deleteRegistration,
            });
            // Item enabled states are recomputed each time the menu is about to open, rather than
            // kept current all the time.
            _moreMenu.Opening += (_, _) => UpdateMoreMenuItems(true);

            _more = new FlatButton("더 보기", ButtonVariant.Toolbar, Glyph.MoreHorizontal)
            {
                DropArrow = true,
            };
            _more.Click += (_, _) =>
            {
                // Inactive-list rule: these menu items act on a registration, and
                // an inactive one is operated from its own tab (one place, not two).
                if (_inactiveMode) return;
                // In the link list the button opens the link menu instead of this one.
                if (_linkMode)
                {
                    ShowLinkMoreMenu();
                    return;
                }
                UiKit.StyleMenu(_moreMenu);
                // The menu opens just below the button, with a gap of two scaled pixels.
                _moreMenu.Show(_more, new Point(0, _more.Height + Theme.S(2)));
            };
            SetBarTip(_more, "이름순 정렬 · 백업/복원 · 설치 폴더 · 분류 및 색상 관리 · 삭제");

            _actionBar.Controls.AddRange(new Control[]
            {
                _selectAll, _selectionInfo, _checkVersion, _checkAllVersions, _update, _forceUpdate,
                _dbVersionToggle, _downloadInstallers, _sortButton, _viewSwitch, _edit, _more,
            });
            _actionBar.Resize += (_, _) => LayoutActionBar();
            // Draws a one-pixel border line along the bottom edge of the action bar.
            _actionBar.Paint += (s, e) =>
            {
                using var pen = new Pen(Theme.Border);
                e.Graphics.DrawLine(pen, 0, _actionBar.Height - 1, _actionBar.Width, _actionBar.Height - 1);
            };

            // The grid gets each item's category and icon through these resolvers. The icon lookup
            // passes the install path after the store resolves it to a runtime path.
            _grid = new AppLibraryView
            {
                Dock = DockStyle.Fill,
                CategoryResolver = item => _categories.Resolve(item),
                IconProvider = item => _icons.Get(item, _store.ResolveRuntimePath(item.InstallPath)),
                EmptyText = "등록된 프로그램이 없습니다.\r\n" + "'프로그램 추가'에서 새 프로그램을 등록하세요.",
            };
            _listEmptyText = _grid.EmptyText;
            _grid.MemoMarkProvider = item => _memos.HasForDisplay(item.EngineId, item.Name);
            // Memo changes may be raised off the UI thread, so a repaint is marshalled with
            // BeginInvoke when needed. A disposed grid is skipped so no invoke is made on a dead
            // handle.
            _memos.Changed += (_, _) =>
            {
                if (_grid.IsDisposed) return;
                if (_grid.InvokeRequired) _grid.BeginInvoke(new Action(_grid.Invalidate));
                else _grid.Invalidate();
            };
            _grid.SelectionChanged += (_, _) => OnSelectionChanged();
            // The header check box selects all only in the managed kinds of list, not in the link
            // or inactive list.
            _grid.HeaderCheckClicked += (_, _) =>
            {
                // A link has nothing to check, so its header box is not a way in.
                if (!_inactiveMode && !_linkMode) ToggleSelectAll();
            };
            _grid.ItemActivated += (s, e) => OnItemActivated(e);
            _grid.ContextMenuRequested += (_, e) => ShowContextMenu(e);
            _grid.ReorderRequested += (_, e) => OnReorderRequested(e);
            // Column widths are written to the UI state store on every change, under the same key
            // that RestoreSavedColumnWidths reads.
            _grid.ColumnWidthsChanged += (_, _) => _uiState.Set("ListColumnWidths", _grid.GetColumnWidths());

            // The config editor lives in the inspector panel's editor host.
            _editor = new AppEditorControl
            {
                Enabled = true,
                SaveButtonText = "설정 저장",
                RuntimeRoot = Path.GetDirectoryName(Path.GetDirectoryName(_repository.FilePath)),
                Dock = DockStyle.Fill,
            };
            _editor.VerifyRequested += async (_, _) => await VerifyEditedAppAsync();
            _editor.GitHubAssetsRequested += async (_, _) => await RequestGitHubAssetsAsync();
            _editor.SaveRequested += async (_, _) => await SaveExistingAppAsync();
            _editor.DefaultInstallPathRequested += async (_, _) => await RequestDefaultInstallPathAsync();
            _editor.RecognizeInstallRequested += async (_, _) => await RecognizeExternalInstallNow();
            // The release file fetcher is a delegate the editor calls and awaits, not an event, so
            // the editor receives the assets directly.
            _editor.ReleaseFileFetcher = LoadGitHubReleaseAssetsAsync;
            _editor.AggregatorAutoFillRequested += OnEditorAggregatorAutoFillClicked;
            _editor.ChocolateyAnalyzeRequested += OnEditorChocolateyAnalyzeClicked;
            _editor.SourceForgeFilesRequested += OnEditorSourceForgeFilesRequested;
            _editor.ExtractionTrialRequested += OnEditorExtractionTrialRequested;
            _editor.PromoteFolderTreeRequested += OnEditorPromoteFolderClicked;
            _editor.WebsiteHelperRequested += (_, _) =>
            {
                // Does nothing without an edited row, while another operation holds a cancellation
                // source, or during an update. The source is created for the synchronous helper
                // run, then disposed and cleared in finally, so the next operation can start even
                // if the helper throws.
                if (_editingRow is null || _operationCancellation is not null || _updateInProgress) return;
                _operationCancellation = new CancellationTokenSource();
                try { WebsiteHelperAction.Run(_editor, _engine, _operationCancellation.Token); }
                finally
                {
                    _operationCancellation.Dispose();
                    _operationCancellation = null;
                    // Action buttons are re-enabled unless an update is still running.
                    SetActionButtonsEnabled(!_updateInProgress);
                }
            };
            _editor.CancelRequested += OnEditorCloseClicked;
            _editor.MemoEnabled = true;
            _editor.MemoRequested += (_, _) => EditMemo(_editingRow);
            _editor.ProgramNameChanged += (_, _) =>
            {
                if (_editingRow is null || _inspector is null || !_inspector.Editing) return;
                string name = _editor.ProgramNameText;
                // The inspector title follows the typed name and falls back to the row's stored
                // name while the name box is empty.
                _inspector.ShowEditor(editing: true, "설정 편집 · " + (name.Length == 0 ? _editingRow.Name : name));
            };

            _inspector = new InspectorPanel
            {
                Dock = DockStyle.Right,
                Visible = false,
            };
            // The inspector width is recomputed whenever it switches between viewing and editing.
            _inspector.EditingChanged += (_, _) => ApplyInspectorWidth();
            _inspector.EditorHost.Controls.Add(_editor);
            _inspector.CloseRequested += OnEditorPaneHideClicked;
            _inspector.BackRequested += OnInspectorCancelEditClicked;
            _inspector.EditButton.Click += (_, _) => BeginEditSelected();
            _inspector.CheckButton.Click += async (_, _) => await CheckLatestVersionsAsync(false);
            _inspector.UpdateButton.Click += OnInspectorSecondaryActionClicked;
            _inspector.OpenFolderButton.Click += (_, _) => OpenInstallFolder(SelectedRow());
            _inspector.OpenSourceButton.Click += (_, _) => OpenSourcePage(SelectedRow());
            _inspector.CategoryButton.Click += (_, _) => ShowAssignCategoryMenu(_inspector.CategoryButton, new Point(0, _inspector.CategoryButton.Height));

            _summary = new SummaryPanel { Dock = DockStyle.Right };
            // The summary panel's buttons are also held in page fields, so the page can enable or
            // disable them directly.
            _selectUpdateCandidates = _summary.SelectCandidatesButton;
            _selectErrors = _summary.SelectErrorsButton;
            _clearCheckResults = _summary.ClearResultsButton;
            // The flag picks the set: true selects update candidates and false selects rows whose
            // check failed.
            _selectUpdateCandidates.Click += (_, _) => SelectRowsByCheckStatus(true);
            _selectErrors.Click += (_, _) => SelectRowsByCheckStatus(false);
            _clearCheckResults.Click += (_, _) => ClearVersionCheckResults();
            _summary.CancelCheckButton.Click += (_, _) => _checks.Cancel();
            _summary.PrimaryButton.Click += async (_, _) => await RunDefaultActionAsync();
            _summary.StatusFilterRequested += status => ApplyStatusFilterFromSummary(status);
            _summary.CollapsedChanged += (_, _) =>
            {
                // Only a collapse the user makes is saved. A change made while restoring state or
                // by the automatic collapse on resize is not written.
                if (!_restoringState && !_summaryAutoCollapsed) _uiState.Set("SummaryCollapsed", _summary.Collapsed);
            };

            _progressPanel = new Surface
            {
                Dock = DockStyle.Bottom,
                Height = Theme.S(92),
                Visible = false,
                BorderSides = AnchorStyles.Top,
            };
            _progressStatus = new Label
            {
                AutoSize = false,
                Font = Theme.Font(11.0f, FontStyle.Bold),
                ForeColor = Theme.Text,
                BackColor = Color.Transparent,
                UseMnemonic = false, // '&' is part of product names, not a mnemonic
            };
            _progressDetail = new Label
            {
                AutoSize = false,
                Font = Theme.MetaFont,
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                UseMnemonic = false,
            };
            _progressBar = new ModernProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                Height = Theme.S(8),
            };
            // Cancelling goes through RequestSafeUpdateCancellation rather than cancelling a token
            // directly.
            _cancelUpdate = new FlatButton("취소", ButtonVariant.Danger, Glyph.Stop);
            _cancelUpdate.Width = Theme.S(120);
            _cancelUpdate.Click += (_, _) => RequestSafeUpdateCancellation();

            _viewResult = new FlatButton("결과 보기", ButtonVariant.Secondary, Glyph.Info)
            {
                Visible = false,
            };
            _viewResult.Width = Theme.S(120);
            _viewResult.Click += (_, _) =>
            {
                // After an installer download, its stored result is shown only when no update is
                // running. Otherwise the last update result is shown.
                if (_lastOperationWasInstaller)
                {
                    if (!_updateInProgress) ShowInstallerDownloadResult(_lastInstallerResult, _lastInstallerLines);
                }
                else ShowLastUpdateResult();
            };

            _progressPanel.Controls.AddRange(new Control[] { _progressStatus, _progressDetail, _progressBar, _cancelUpdate, _viewResult });
            _progressPanel.Resize += (_, _) => LayoutProgressPanel();

            // Bottom status strip: status message on the left, right-aligned details on the right.
            _statusStrip = new Surface
            {
                Dock = DockStyle.Bottom,
                Height = Theme.S(30),
                BorderSides = AnchorStyles.Top,
                UseAltBackground = true,
            };
            _status = new ThemedLabel
            {
                Role = "meta",
                AutoSize = false,
                AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _statusRight = new ThemedLabel
            {
                Role = "meta",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleRight,
            };
            // Each change to the left status text is also raised through StatusMessage to whoever
            // listens.
            _status.TextChanged += (_, _) => StatusMessage?.Invoke(_status.Text);
            _statusStrip.Controls.Add(_status);
            _statusStrip.Controls.Add(_statusRight);
            // The right label has a fixed scaled width of 360 and the left label takes the rest,
            // with a minimum of 40. Example at scale 1 with a 1000-wide strip: the right label
            // starts at 626 and the left label is 598 wide.
            _statusStrip.Resize += (_, _) =>
            {
                int pad = Theme.S(14);
                int rightWidth = Theme.S(360);
                _statusRight.SetBounds(_statusStrip.Width - rightWidth - pad, 1, rightWidth, _statusStrip.Height - 1);
                _status.SetBounds(pad, 1, Math.Max(40, _statusRight.Left - pad * 2), _statusStrip.Height - 1);
            };

            _managerMenu = new ContextMenuStrip();
            // Context items act on the row the menu was opened for, falling back to the current
            // selection. The target is cleared when the menu closes.
            _ctxEdit = UiKit.MenuItem("업데이트 설정 수정", Glyph.Settings, (_, _) => BeginEditRow(_contextTargetRow ?? SelectedRow()));
            _ctxOpenFolder = UiKit.MenuItem("설치 폴더 열기", Glyph.Folder, (_, _) => OpenInstallFolder(_contextTargetRow ?? SelectedRow()));
            _ctxOpenSource = UiKit.MenuItem("원본 페이지 열기", Glyph.External, (_, _) => OpenSourcePage(_contextTargetRow ?? SelectedRow()));
            _ctxCheckVersion = UiKit.MenuItem("선택 버전 확인", Glyph.Refresh, async (_, _) => await CheckLatestVersionsAsync(false));
            _ctxDownloadInstallers = UiKit.MenuItem("설치 파일 받기", Glyph.Download, async (_, _) => await DownloadInstallersAsync());
            _ctxUpdate = UiKit.MenuItem("프로그램 설치 / 업데이트", Glyph.Download, async (_, _) => await RunUpdateAsync(false));
            _ctxForceUpdate = UiKit.MenuItem("강제 설치 / 업데이트", Glyph.Force, async (_, _) => await RunUpdateAsync(true));
            // The category item has no click action; its submenu is rebuilt each time the menu
            // opens.
            _ctxCategory = UiKit.MenuItem("분류 변경", Glyph.Tag, null);
            _ctxSortByName = UiKit.MenuItem("이름순 정렬", Glyph.Sort, async (_, _) => await SortByNameAsync());
            _ctxFolders = CreateFolderMenuItems();
            _ctxDeleteRegistration = UiKit.MenuItem("삭제", Glyph.Trash, async (_, _) => await DeleteRegistrationAsync());
            _ctxShareClipboard = UiKit.MenuItem(ShareClipboardText, Glyph.Check, async (_, _) => await ShareConfigActionAsync(false));
            _ctxShareFile = UiKit.MenuItem(ShareFileText, Glyph.Download, async (_, _) => await ShareConfigActionAsync(true));
            _ctxShare = UiKit.MenuItem(ShareMenuText, Glyph.External, null);
            _ctxShare.DropDownItems.AddRange(new ToolStripItem[] { _ctxShareClipboard, _ctxShareFile });
            _ctxInactive = UiKit.MenuItem(InactiveMenuText, Glyph.Portable, async (_, _) => await SetSelectedInactiveAsync());
            _managerMenu.Items.AddRange(new ToolStripItem[]
            {
                _ctxEdit,
                _ctxOpenFolder,
                _ctxOpenSource,
                new ToolStripSeparator(),
                _ctxCheckVersion,
                _ctxDownloadInstallers,
                _ctxUpdate,
                _ctxForceUpdate,
                new ToolStripSeparator(),
                _ctxCategory,
                _ctxSortByName,
                new ToolStripSeparator(),
                _ctxFolders.DefaultPath,
                _ctxFolders.CustomRoot,
                new ToolStripSeparator(),
                _ctxDeleteRegistration,
                new ToolStripSeparator(),
                _ctxShare,
                new ToolStripSeparator(),
                _ctxInactive,
            });
            _managerMenu.Opening += (object? sender, System.ComponentModel.CancelEventArgs e) =>
            {
                // The menu does not open without a target row or with nothing selected.
                if (_contextTargetRow is null || _grid.SelectedCount == 0)
                {
                    e.Cancel = true;
                    return;
                }
                // Most items need the page to be idle. Version checks also need no check running,
                // and downloads and updates further need _realUpdatesAllowed.
                bool idle = MenuIdle;
                bool checking = _checks.IsRunning;
                _ctxEdit.Enabled = idle;
                _ctxOpenFolder.Enabled = idle;
                // Open-source is enabled only when a non-blank source URL can be built for the
                // target row.
                _ctxOpenSource.Enabled = idle && !string.IsNullOrWhiteSpace(BuildSourceUrl(_contextTargetRow));
                _ctxCheckVersion.Enabled = idle && !checking;
                _ctxDownloadInstallers.Enabled = idle && !checking&& _realUpdatesAllowed;
                _ctxUpdate.Enabled = idle && !checking&& _realUpdatesAllowed;
                _ctxForceUpdate.Enabled = idle && !checking&& _realUpdatesAllowed;
                _ctxSortByName.Enabled = CanSortByName();
                UpdateFolderMenuItems(_ctxFolders, enabled: true);
                _ctxDeleteRegistration.Enabled = CanDeleteSelection();
                bool shareable = CanShareSelection();
                _ctxShare.Enabled = shareable;
                _ctxShareClipboard.Enabled = shareable;
                _ctxShareFile.Enabled = shareable;
                _ctxInactive.Enabled = InactiveChangeIdle();
                BuildAssignCategoryItems(_ctxCategory.DropDownItems);
                UiKit.StyleMenu(_managerMenu);
            };
            _managerMenu.Closed += (_, _) => _contextTargetRow = null;

            // WinForms docks children in reverse order of addition, so the fill grid, added first,
            // is laid out last and takes only the space left by the inspector, summary and
            // progress panels.
            _body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background };
            _body.Controls.Add(_grid);
            _body.Controls.Add(_inspector);
            _body.Controls.Add(_summary);
            _body.Controls.Add(_progressPanel);
            // The links and inactive tabs add their own controls to this body.
            InitLinks(dataDir, _body);
            InitInactive(_body);
            _body.Resize += (_, _) =>
            {
                // A body resize first lets the summary collapse to fit, then recomputes the
                // inspector width.
                AutoCollapseSummary();
                ApplyInspectorWidth();
            };

            // By the same reverse order, the status strip is docked to the bottom first, then the
            // header to the top, then the action bar below the header, and the body fills what
            // remains.
            Controls.Add(_body);
            Controls.Add(_actionBar);
            Controls.Add(_header);
            Controls.Add(_statusStrip);
            // The operation status chip floats over the work area.
            _opStatus = new OperationStatusPill { Floating = true };
            Controls.Add(_opStatus);
            _opStatus.PlacementNeeded += (_, _) => PlaceOperationToast();
            _body.Resize += (_, _) => PlaceOperationToast();

            // Each tick stops the timer before starting the save worker, so one burst of reorders
            // leads to one worker start after 250 ms of quiet.
            _orderSaveDebounce = new System.Windows.Forms.Timer { Interval = 250 };
            _orderSaveDebounce.Tick += (_, _) =>
            {
                _orderSaveDebounce.Stop();
                StartOrderSaveWorker();
            };
            Disposed += (_, _) => _orderSaveDebounce.Dispose();

            // These handlers are kept in locals so that Disposed can remove the exact same
            // delegate instances.
            EventHandler checkStateHandler = (_, _) => OnCheckStateChanged();
            EventHandler categoriesHandler = (_, _) => ApplyView();
            Action<string> iconHandler = _ =>
            {
                _grid.Invalidate();
                RefreshInspector();
            };
            _store.Changed += OnStoreChanged;
            _checks.StateChanged += checkStateHandler;
            _categories.Changed += categoriesHandler;
            _icons.IconReady += iconHandler;
            Disposed += (_, _) =>
            {
                _store.Changed -= OnStoreChanged;
                _checks.StateChanged -= checkStateHandler;
                _categories.Changed -= categoriesHandler;
                _icons.IconReady -= iconHandler;
                // DispatchBlocked is cleared only while it still holds this page's delegate, so
                // one set by another page on a shared service stays in place.
                if (_checks.DispatchBlocked == _dispatchBlocked) _checks.DispatchBlocked = null;
            };

            // The saved view is restored only after every control and handler exists, because
            // restoring raises the same events that user changes do.
            RestoreViewState();
            RestoreSavedColumnWidths();
            // The grid's list-kind flags are set after the restore, because the restore chooses
            // which list is shown.
            _grid.ManagedList = IsManagedList;
            _grid.VersionOnlyList = IsVersionOnlyList;
            _grid.InstallerList = IsInstallerList;
            _dbVersionToggle.Checked = _session.DbDisplayOn;
            ApplyDbDisplay(false);
            // The DB read starts only when the session has display on and the DB button is shown.
            if (_session.DbDisplayOn && DbButtonShown) StartDbRead(false);
            // Ask once whether the main DB is present.
            RefreshMainDbPresence();

            // Return to the saved scroll anchor once the grid has been laid out.
            var rebuiltPlace = _session.GetAnchor(_listPurpose);
            if (rebuiltPlace is not null)
            {
                EventHandler? placeOnce = null;
                placeOnce = (_, _) =>
                {
                    if (_grid.Height <= 0 || _grid.Width <= 0) return;
                    _grid.SizeChanged -= placeOnce;
                    _grid.RestoreScrollAnchor(rebuiltPlace);
                };
                _grid.SizeChanged += placeOnce;
            }

            // The theme is applied after the whole control tree is built, so every control added
            // above is styled. The last operation is restored before the first layout pass.
            Theme.ApplyControlTree(this);
            RestoreLastOperation();
            LayoutProgressPanel();
            LayoutHeader();
            LayoutActionBar();
        }
    }
}

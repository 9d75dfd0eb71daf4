/*
 * Builds the whole add-program page in one constructor. The page has three panes: a left list of
 * discovery sources, a middle pane, and a right pane with the configuration editor and purpose
 * switch. The middle pane stacks search, manual-entry, import and link panels in the same space.
 * Most behaviour is wired to event handlers and methods in the other parts of this partial class.
 * Those handlers share page fields such as `_currentSearch`, `_searchSecondClick`,
 * `_settingManualName` and `_preparedApp`. Controls are created and docked first, and the default
 * source is selected near the end. The selection handler therefore runs only once every pane it
 * may touch exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Workflow page for adding programs: choose a discovery source, search or prepare a target, edit the
    /// resulting configuration, and save it.
    /// </summary>
    public sealed partial class AddProgramPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Both dependencies are stored before any control is built, because the editor initializer
        /// further down reads `_repository.FilePath`.
        /// </summary>
        public AddProgramPage(ConfigRepository repository, IUpdaterEngine engine)
        {
            _repository = repository;
            _engine = engine;
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = Padding.Empty;

            // The header is created here but added to the page only after `_body`, so it docks
            // above the body.
            var header = new PageHeader("프로그램 추가", "찾는 방법을 고르고 → 후보를 준비한 뒤 → 오른쪽에서 설정을 확인하고 추가합니다.");
            // The floating pill is positioned by `PlaceOperationToast`, both on body resize and
            // when it raises `PlacementNeeded`.
            _opStatus = new OperationStatusPill { Floating = true };

            // Left: discovery sources
            _leftPane = new Surface { Dock = DockStyle.Left, Width = Theme.S(280), Padding = Theme.P(1) };
            // The title docks Top and the list docks Fill. The list is added to the pane before
            // the title so the title takes the top strip and the list fills the rest.
            var leftTitle = new ThemedLabel { Text = "찾는 방법", Role = "section", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(52), Padding = Theme.P(16, 14, 0, 0) };
            _sources = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Theme.S(64),
                BackColor = Theme.Card
            };
            // Items keep the order of `SourceOptions`, so `DefaultSourceIndex` refers to a
            // position in this sequence.
            foreach (SourceOption source in SourceOptions) _sources.Items.Add(source);
            // With `OwnerDrawFixed`, nothing appears for an item unless `DrawSource` paints it,
            // and every row is the fixed `ItemHeight`.
            _sources.DrawItem += DrawSource;
            // This also fires for the programmatic pre-selection at the end of the constructor,
            // not only for user clicks.
            _sources.SelectedIndexChanged += delegate { OnSourceChanged(); };
            // Native ToolTip over the source items (hover text). The OwnerDraw ListBox has no per-item
            // tooltip support, so track the item under the cursor and re-tip only when it changes.
            _sourceTip = UiKit.CreateToolTip();
            Disposed += delegate { _sourceTip.Dispose(); };
            // `_currentSearch` is cleared before cancelling, so nothing still running after
            // teardown sees a live search.
            Disposed += delegate
            {
                SearchRun live = _currentSearch;
                _currentSearch = null;
                if (live != null)
                {
                    try
                    {
                        // The worker may be disposing this token at this exact moment; a disposed token has
                        // no observers left, so there is nothing to cancel and no reason to fail teardown.
                        live.Cancel.Cancel();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            };
            // `SetToolTip` runs only when the hovered index changes. If the pointer stays on item
            // 2, `IsFromPoint` returns 2 again and the handler exits early. Over empty space the
            // index is -1, `opt` is null, and the tip text becomes empty.
            _sources.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                int index = _sources.IndexFromPoint(e.Location);
                if (index == _sourceTipIndex) return;
                _sourceTipIndex = index;
                var opt = index >= 0 && index < _sources.Items.Count ? _sources.Items[index] as SourceOption : null;
                _sourceTip.SetToolTip(_sources, opt == null ? "" : opt.Title + " · " + opt.Description);
            };
            // Resetting to -1 means the next `MouseMove` always differs from the stored index, so
            // re-entering the same item sets its tip again.
            _sources.MouseLeave += delegate { _sourceTipIndex = -1; };
            Theme.ApplyNativeTheme(_sources);

            _leftPane.Controls.Add(_sources);
            _leftPane.Controls.Add(leftTitle);

            // Middle: search / manual / link
            _middlePane = new Surface { Dock = DockStyle.Left, Width = Theme.S(560), Padding = Theme.P(1), BorderSides = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right };

            // The description label has a fixed height, and its width is set by
            // `FitMiddleDescription` whenever the header size, text or font changes.
            var middleHeader = new Panel { Dock = DockStyle.Top, Height = Theme.S(84), BackColor = Theme.Card };
            _middleTitle = new ThemedLabel { Role = "section", AutoSize = true, Location = new Point(Theme.S(20), Theme.S(14)) };
            _middleDescription = new ThemedLabel { Role = "muted", AutoSize = false, AutoEllipsis = true, Location = new Point(Theme.S(20), Theme.S(46)), Height = Theme.S(24) };
            middleHeader.Controls.Add(_middleTitle);
            middleHeader.Controls.Add(_middleDescription);
            middleHeader.Resize += delegate { FitMiddleDescription(); };
            _middleDescription.TextChanged += delegate { FitMiddleDescription(); };
            _middleDescription.FontChanged += delegate { FitMiddleDescription(); };

            _searchPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.P(20, 4, 20, 16) };
            var searchRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(44), BackColor = Theme.Card };
            // The query box has no location or width here; the `searchRow.Resize` handler below
            // places and sizes it.
            _query = new TextBox { Font = Theme.Font(11), BorderStyle = BorderStyle.FixedSingle };
            // Enter starts a search. `SuppressKeyPress` keeps the key from reaching the text box
            // as input.
            _query.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                BeginSearch();
            };
            UiKit.SetCue(_query, "예: 7-Zip, notepad++, sumatrapdf");
            _search = new FlatButton("통합 검색", ButtonVariant.Primary, Glyph.Search);
            // Only a left-button press with a click count of 2 or more sets the flag, so a plain
            // single click never gets absorbed.
            _search.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left && e.Clicks >= 2) _searchSecondClick = true;
            };
            // BeginInvoke defers past the second click's Click, so that Click is still absorbed. MouseUp's
            // reset covers the case where no Click arrives at all (e.g. released outside the button).
            _search.MouseUp += delegate
            {
                if (_searchSecondClick && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { _searchSecondClick = false; });
            };
            // The button toggles. With no search running it starts one and returns focus to the
            // query, but only if `BeginSearch` actually set `_currentSearch`. With a search
            // running it cancels it. The flag is read and cleared first, so exactly one `Click` is
            // swallowed per double click.
            _search.Click += delegate
            {
                bool absorb = _searchSecondClick;
                _searchSecondClick = false;
                if (absorb) return;
                if (_currentSearch == null)
                {
                    BeginSearch();
                    if (_currentSearch != null && _query.CanFocus) _query.Focus();
                    return;
                }
                CancelCurrentSearch();
            };
            searchRow.Controls.Add(_query);
            searchRow.Controls.Add(_search);
            // The button is right-aligned and the query fills the space to its left, with a scaled
            // minimum. Example in unscaled units: a 500-wide row and a 100-wide button give button
            // left 400 and query width max(120, 392) = 392.
            searchRow.Resize += delegate
            {
                _search.Left = searchRow.ClientSize.Width - _search.Width;
                _search.Top = (searchRow.ClientSize.Height - _search.Height) / 2;
                _query.Width = Math.Max(Theme.S(120), _search.Left - Theme.S(8));
                _query.Top = (searchRow.ClientSize.Height - _query.Height) / 2;
            };

            // `UseMnemonic` is off so an `&` in a status message shows literally instead of
            // becoming an access key.
            _searchStatus = new Label
            {
                Dock = DockStyle.Top, Height = Theme.S(34), TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Theme.Card, AutoEllipsis = true,
                UseMnemonic = false, Text = UnifiedSearchIdleStatus
            };
            _searchTip = UiKit.CreateToolTip();
            Disposed += delegate { _searchTip.Dispose(); };
            // The info label is a child docked Right inside the status label and starts hidden.
            // `QueueStatusPadding` is re-queued on every status text change and resize.
            _searchInfo = new Label
            {
                Dock = DockStyle.Right, AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
                Font = Theme.MetaFont, ForeColor = CautionColor, BackColor = Theme.Card,
                UseMnemonic = false, Cursor = Cursors.Help, Visible = false
            };
            _searchStatus.Controls.Add(_searchInfo);
            // Every status text is mirrored into a tooltip, so a message cut off by `AutoEllipsis`
            // can still be read in full.
            _searchStatus.TextChanged += delegate
            {
                _searchTip.SetToolTip(_searchStatus, _searchStatus.Text ?? "");
                QueueStatusPadding();
            };
            _searchStatus.Resize += delegate { QueueStatusPadding(); };

            // With `AutoGenerateColumns` off, only the columns added below are shown, each bound
            // through its `DataPropertyName`.
            _results = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                AutoGenerateColumns = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false
            };
            // Column order matters. Index 0 is the provider column, which `CellFormatting`
            // colours, and index 1 is the name column, which the tooltip and special-row painting
            // handlers address by index.
            _results.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "출처", DataPropertyName = "Provider", Width = Theme.S(104) });
            // `FitNameColumn` adjusts this width on every grid resize, and `MinimumWidth` is its
            // floor.
            _nameColumn = new DataGridViewTextBoxColumn { HeaderText = "프로그램", DataPropertyName = "DisplayName", Width = Theme.S(136), MinimumWidth = Theme.S(136) };
            _results.Columns.Add(_nameColumn);
            // The edition column starts hidden and is shown elsewhere in the class.
            _editionColumn = new DataGridViewTextBoxColumn
            {
                Name = "Edition", HeaderText = "구분", DataPropertyName = "Edition", Width = Theme.S(62), Visible = false,
                ToolTipText = "같은 제작사의 관련 WinGet 패키지(정식 / Beta / Alpha / Lite 등)는 서로 다른 Package ID입니다. 고른 ID 그대로 확인·다운로드합니다."
            };
            _results.Columns.Add(_editionColumn);
            // The ID / 저장소 column is a link column; clicking it opens the candidate's source page.
            var sourceLink = new DataGridViewLinkColumn
            {
                Name = "SourceLink", HeaderText = "ID / 저장소 (클릭)", DataPropertyName = "Id", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                ToolTipText = "클릭하면 이 후보의 원본 페이지를 브라우저에서 엽니다."
            };
            // Mono applies these two to the grid's rows as they are set, so they are set once the
            // column is in the grid (set earlier, they throw there).
            _results.Columns.Add(sourceLink);
            sourceLink.LinkBehavior = LinkBehavior.HoverUnderline;
            sourceLink.TrackVisitedState = false;
            // Version column; the match column after it carries its own explanatory header
            // tooltip.
            _results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "버전", DataPropertyName = "Version", Width = Theme.S(82)
            });
            _results.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "이름 일치", DataPropertyName = "DisplayMatch", Width = Theme.S(100),
                ToolTipText = "검색어와 프로그램 이름이 얼마나 맞는지입니다(정확 · 높음 · 보통 · 관련). 이름이 같아도 베타 · 플러그인 · 32비트 · ARM용처럼 검색어에 없는 표시가 붙었거나 포크 · 보관된 저장소이면 '정확'보다 낮게 보입니다. 실제로 등록할 수 있는지는 후보를 고른 뒤 설정 준비에서 확인합니다."
            });
            // Header text does not wrap, so header height stays fixed at the styled value.
            _results.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            // Styling is applied after the columns are added, so the theme covers all of them.
            Theme.StyleGrid(_results);
            _results.Resize += delegate { FitNameColumn(); };
            // In column 0 the provider colour is blended 30 toward white on dark themes and toward
            // black on light ones, and the badge font is used. In other columns, expander rows
            // take the accent colour and no-result rows the muted colour.
            _results.CellFormatting += delegate(object sender, DataGridViewCellFormattingEventArgs e)
            {
                if (e.RowIndex < 0) return;
                var candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
                if (candidate == null) return;
                if (e.ColumnIndex == 0)
                {
                    e.CellStyle.ForeColor = Theme.IsDark
                        ? Theme.Blend(UiKit.SourceColor(candidate.Provider), Color.White, 30)
                        : Theme.Blend(UiKit.SourceColor(candidate.Provider), Color.Black, 30);
                    e.CellStyle.Font = Theme.BadgeFont;
                }
                else if (candidate.Kind == SearchRowKind.Expander)
                {
                    e.CellStyle.ForeColor = Theme.Accent;
                }
                else if (candidate.Kind == SearchRowKind.NoResult)
                {
                    e.CellStyle.ForeColor = Theme.Muted;
                }
            };
            // A tooltip is supplied only on the name column (index 1), only for real candidate
            // rows, and only when `Details` is non-empty. The name and details are joined with a
            // line break.
            _results.CellToolTipTextNeeded += delegate(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count) return;
                if (e.ColumnIndex != 1) return;
                var candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
                if (candidate != null && candidate.Kind == SearchRowKind.Candidate && !string.IsNullOrEmpty(candidate.Details))
                    e.ToolTipText = candidate.Name + "\r\n" + candidate.Details;
            };
            // For expander and no-result rows, every cell from column 1 to the right draws the
            // same label text, laid out from the first cell to the row's right edge. Each cell is
            // clipped to its own bounds, so the cells together show one continuous line. Example:
            // first cell left 104, pad 6, row right 600 gives text x 110 and width 600 - 104 - 12
            // = 484. Column 0 still paints normally.
            _results.CellPainting += delegate(object sender, DataGridViewCellPaintingEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 1) return;
                var candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
                if (candidate == null || candidate.Kind == SearchRowKind.Candidate) return;
                bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
                e.PaintBackground(e.CellBounds, selected);
                // A special row's label may extend over the next few columns, but it must remain inside the
                // bounds of the result table rather than painting above the page header or footer.
                Rectangle firstCell = _results.GetCellDisplayRectangle(1, e.RowIndex, false);
                Rectangle rowBounds = _results.GetRowDisplayRectangle(e.RowIndex, false);
                int pad = Theme.S(6);
                Rectangle textBounds = new Rectangle(
                    firstCell.Left + pad, e.CellBounds.Top,
                    Math.Max(0, rowBounds.Right - firstCell.Left - pad * 2), e.CellBounds.Height);
                Font font = e.CellStyle.Font ?? _results.Font;
                Color color = selected ? e.CellStyle.SelectionForeColor : e.CellStyle.ForeColor;
                // The previous clip region is saved and put back in `finally`, so later painting
                // by the grid is not restricted to this cell.
                Region saved = e.Graphics.Clip;
                try
                {
                    e.Graphics.SetClip(e.CellBounds);
                    TextRenderer.DrawText(e.Graphics, candidate.DisplayName, font, textBounds, color,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.PreserveGraphicsClipping);
                }
                finally
                {
                    e.Graphics.Clip = saved;
                    saved.Dispose();
                }
                // `Handled` stops the grid from also painting the cell's bound value over the
                // custom text.
                e.Handled = true;
            };
            // Only clicks on the column named `SourceLink` open a page, and expander or no-result
            // rows are ignored.
            _results.CellContentClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                var col = _results.Columns[e.ColumnIndex];
                if (col == null || !string.Equals(col.Name, "SourceLink", StringComparison.Ordinal)) return;
                var candidate = _results.Rows[e.RowIndex].DataBoundItem as SearchCandidate;
                if (candidate != null && candidate.Kind != SearchRowKind.Candidate) return;
                OpenCandidateSource(candidate);
            };
            // Any mouse press or key press in the grid during a running search sets `PickedRow` on
            // that search run; with no search running nothing is recorded.
            _results.CellMouseDown += delegate { if (_currentSearch != null) _currentSearch.PickedRow = true; };
            _results.KeyDown += delegate { if (_currentSearch != null) _currentSearch.PickedRow = true; };
            // Every row's item goes to `HandleSpecialRow`, candidates included, and that method
            // decides what a special row does.
            _results.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count) return;
                HandleSpecialRow(_results.Rows[e.RowIndex].DataBoundItem as SearchCandidate);
            };
            // The row index is checked against the row count before the bound item is read,
            // because rows may change between the click and the event.
            _results.CellDoubleClick += async delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _results.Rows.Count) return;
                // A double-click prepares and creates in one step, while the prepare button only
                // prepares.
                await PrepareRowAsync(_results.Rows[e.RowIndex].DataBoundItem as SearchCandidate, autoCreate: true);
            };
            var resultsFrame = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            resultsFrame.Controls.Add(_results);
            // `_gridFrame` keeps the frame that hosts the grid; the blocked guide below fills the
            // same area and starts hidden.
            _gridFrame = resultsFrame;

            // The guide offers four ways out of a blocked search: open the provider site for
            // `_blockedScope` with the query, switch to the Website source, run a WinGet search
            // with the trimmed query (null becomes empty), or focus the source list.
            _blockedGuide = new BlockedSearchGuide { Dock = DockStyle.Fill, Visible = false };
            _blockedGuide.OpenSite.Click += delegate { OpenProviderSite(_blockedScope, _query.Text); };
            _blockedGuide.UseWebsite.Click += delegate { SelectSourceValue("Website"); };
            _blockedGuide.SearchWinGet.Click += delegate { SearchWinGetInstead((_query.Text ?? "").Trim()); };
            _blockedGuide.OtherSource.Click += delegate { FocusSourceList(); };

            // The footer lays out right to left: prepare button, then the hint 12 to its left,
            // then the manual button 8 further left. Example: width 500, prepare 180, hint 140,
            // manual 150 gives lefts of 320, 168 and 320 - 12 - 140 - 8 - 150 = 10.
            var searchFooter = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(56), BackColor = Theme.Card };
            _prepare = new FlatButton("선택 후보로 설정 준비", ButtonVariant.Primary, Glyph.ChevronRight);
            _prepare.Click += async delegate { await VerifyAndPopulate(); };
            var prepareHint = new ThemedLabel { Role = "muted", AutoSize = true, Text = "더블클릭해도 준비됩니다" };
            _prepareHint = prepareHint;
            // This button starts hidden and, when clicked, switches to manual mode only if the
            // selected source is not a search source.
            _manualFromSearch = new FlatButton("검색 없이 직접 입력", ButtonVariant.Secondary, Glyph.Edit) { Visible = false };
            _manualFromSearch.Click += delegate
            {
                SourceOption source = SelectedSource;
                if (source != null && !source.IsSearch) ShowManualMode(source);
            };
            searchFooter.Controls.Add(_prepare);
            searchFooter.Controls.Add(prepareHint);
            searchFooter.Controls.Add(_manualFromSearch);
            searchFooter.Resize += delegate
            {
                _prepare.Left = searchFooter.ClientSize.Width - _prepare.Width;
                _prepare.Top = (searchFooter.ClientSize.Height - _prepare.Height) / 2;
                prepareHint.Left = _prepare.Left - Theme.S(12) - prepareHint.Width;
                prepareHint.Top = (searchFooter.ClientSize.Height - prepareHint.Height) / 2;
                _manualFromSearch.Left = _prepare.Left - Theme.S(12) - prepareHint.Width - Theme.S(8) - _manualFromSearch.Width;
                _manualFromSearch.Top = (searchFooter.ClientSize.Height - _manualFromSearch.Height) / 2;
            };

            // The first chip has an empty key and acts as "all". One chip is added per entry in
            // `SearchProviders`, in that order.
            _filterStrip = new ProviderFilterStrip { Dock = DockStyle.Top, BackColor = Theme.Card, CautionColor = CautionColor };
            _filterStrip.AddChip("", "전체");
            foreach (string provider in SearchProviders) _filterStrip.AddChip(provider, provider);
            _filterStrip.SelectedIndexChanged += delegate { OnUnifiedTabChanged(); };
            // The Fill controls are added first and the Top controls last, so docking puts
            // `searchRow` at the very top, then the filter strip, then the status line. The footer
            // takes the bottom, and the grid frame and guide fill the rest.
            _searchPanel.Controls.Add(resultsFrame);
            _searchPanel.Controls.Add(_blockedGuide);
            _searchPanel.Controls.Add(searchFooter);
            _searchPanel.Controls.Add(_searchStatus);
            _searchPanel.Controls.Add(_filterStrip);
            _searchPanel.Controls.Add(searchRow);
            resultsFrame.SizeChanged += delegate { QueueFitFilterStrip(); };
            _filterStrip.VisibleChanged += delegate
            {
                QueueFitFilterStrip();
                QueueStatusPadding();
            };
            _filterStrip.SizeChanged += delegate
            {
                // The strip can end up hosted inside the status label. Only then do its size
                // changes affect the status padding.
                if (_filterStrip.Parent == _searchStatus) QueueStatusPadding();
            };

            // Controls in the manual panel use absolute positions, and `AutoScroll` lets them
            // scroll when the panel is shorter than its content.
            _manualPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.P(20, 4, 20, 16), Visible = false, AutoScroll = true };
            var nameCaption = new ThemedLabel { Text = "프로그램 이름", Role = "caption", AutoSize = true, Location = new Point(Theme.S(20), Theme.S(8)) };
            _manualName = new TextBox { Font = Theme.Font(11), BorderStyle = BorderStyle.FixedSingle, Location = new Point(Theme.S(20), Theme.S(36)) };
            UiKit.SetCue(_manualName, "목록에 표시할 프로그램 이름");
            // While `_settingManualName` is set, text changes are not counted as user edits and
            // are not pushed into the editor.
            _manualName.TextChanged += delegate
            {
                // Only a real user edit marks the name as the user's; programmatic fills run while
                // _settingManualName is held.
                if (!_settingManualName) _manualNameEdited = true;
                // Edits of an already prepared target carry the new name back to the prepared configuration.
                if (!_settingManualName && !_syncingName && _preparedFromManual && _preparedApp != null)
                {
                    // `_syncingName` is held while the name goes into the editor, so a
                    // `TextChanged` re-entered during `SetProgramName` skips this block instead of
                    // looping.
                    _syncingName = true;
                    try { _editor.SetProgramName(_manualName.Text); } finally { _syncingName = false; }
                    UpdatePreparedTitle();
                }
            };
            // Enter in the name box does the same as the create button.
            _manualName.KeyDown += async delegate(object sender, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Return) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                await ManualCreateClick(null, EventArgs.Empty);
            };
            _manualCreate = new FlatButton("설정 만들기", ButtonVariant.Primary, Glyph.ChevronRight) { Location = new Point(Theme.S(20), Theme.S(84)) };
            _manualCreate.Click += async delegate { await ManualCreateClick(null, EventArgs.Empty); };
            var guideCaption = new ThemedLabel { Text = "다음 단계", Role = "caption", AutoSize = true, Location = new Point(Theme.S(20), Theme.S(144)) };
            // `LayoutManual` sets this label's width and wrapped height; the fixed height here
            // only applies until the first layout.
            _manualGuide = new ThemedLabel { Role = "body", AutoSize = false, Location = new Point(Theme.S(20), Theme.S(172)), Height = Theme.S(160) };
            // The back button starts hidden and, when clicked, returns to search for whichever
            // source is currently selected.
            _backToSearch = new FlatButton("← 검색으로", ButtonVariant.Ghost, Glyph.Search) { Visible = false };
            _backToSearch.Click += delegate
            {
                SourceOption source = SelectedSource;
                if (source != null) ShowSearchMode(source);
            };
            _manualPanel.Controls.AddRange(new Control[] { nameCaption, _manualName, _manualCreate, guideCaption, _manualGuide, _backToSearch });
            // The Dock=Fill panel is only sized once it is shown, so re-run the deferred layout whenever it
            // is resized while visible.
            _manualPanel.Resize += delegate { if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutManual(); }); };
            _manualPanel.ClientSizeChanged += delegate { if (_manualPanel.Visible && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutManual(); }); };
            // Re-measure the label's wrap height when the text itself changes.
            _manualGuide.TextChanged += delegate
            {
                // `_manualLaying` keeps text changes made during a layout pass from queuing
                // another pass. Visibility is checked again when the deferred call runs, because
                // the panel may have been hidden in the meantime.
                if (_manualPanel.Visible && !_manualLaying && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { if (_manualPanel.Visible) LayoutManual(); });
            };
            // A font change alters both label heights and wrapping width, but no resize/text event.
            _manualPanel.FontChanged += delegate { if (_manualPanel.Visible && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutManual(); }); };

            // Direct import of a share payload someone else sent; nothing is saved until the user confirms.
            _importPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.P(20, 4, 20, 16), Visible = false, AutoScroll = true };
            var importGuide = new ThemedLabel
            {
                Role = "body", AutoSize = false, Location = new Point(Theme.S(20), Theme.S(8)), Height = Theme.S(72),
                Text = "다른 사람이 '이 프로그램의 설정 공유'로 보낸 설정 데이터(클립보드의 텍스트 또는 .pmshare 파일)를 확인한 뒤 등록합니다. 확인 창에서 등록을 누르기 전에는 아무것도 저장하지 않습니다."
            };
            // The same import method serves both buttons: `false` reads the clipboard text and
            // `true` a file.
            _importPaste = new FlatButton(ImportPasteText, ButtonVariant.Primary, Glyph.Backup) { Location = new Point(Theme.S(20), Theme.S(92)) };
            _importPaste.Click += async delegate { await ImportSharedSettingsAsync(false); };
            _importFile = new FlatButton(ImportFileText, ButtonVariant.Secondary, Glyph.Folder) { Location = new Point(Theme.S(20), Theme.S(140)) };
            _importFile.Click += async delegate { await ImportSharedSettingsAsync(true); };
            // `LayoutImport` adjusts this status label. Its `TextChanged` is guarded by
            // `_importLaying` in the same way the manual guide is guarded by `_manualLaying`.
            _importStatus = new ThemedLabel { Role = "muted", AutoSize = false, AutoEllipsis = false, Location = new Point(Theme.S(20), Theme.S(196)), Height = Theme.S(72) };
            _importPanel.Controls.AddRange(new Control[] { importGuide, _importPaste, _importFile, _importStatus });
            // Same as the manual panel: re-run the deferred layout whenever the panel resizes, changes size
            // or font while visible.
            _importPanel.Resize += delegate { if (IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutImport(); }); };
            _importPanel.ClientSizeChanged += delegate { if (_importPanel.Visible && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutImport(); }); };
            _importStatus.TextChanged += delegate { if (_importPanel.Visible && !_importLaying && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { if (_importPanel.Visible) LayoutImport(); }); };
            _importPanel.FontChanged += delegate { if (_importPanel.Visible && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { LayoutImport(); }); };

            // The link panel is built by a separate method and joins the other middle panels in
            // the same Fill area.
            _linkPanel = BuildLinkPanel();

            // The four Fill panels go in first and the header last, so the header docks at the top
            // and whichever panel is visible fills below it.
            _middlePane.Controls.Add(_searchPanel);
            _middlePane.Controls.Add(_manualPanel);
            _middlePane.Controls.Add(_importPanel);
            _middlePane.Controls.Add(_linkPanel);
            _middlePane.Controls.Add(middleHeader);

            // Right: final editor
            _rightPane = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1), BorderSides = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right };

            // `FitEditorTitle` runs on any change of the title's text, size or font.
            _editorTitle = new ThemedLabel { Text = "설정 확인 및 추가", Role = "section", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(52), Padding = Theme.P(16, 14, 0, 0) };
            _editorTitle.TextChanged += delegate { FitEditorTitle(); };
            _editorTitle.SizeChanged += delegate { FitEditorTitle(); };
            _editorTitle.FontChanged += delegate { FitEditorTitle(); };

            // The editor starts disabled and shows `EmptyText` until something is prepared.
            _editor = new AppEditorControl
            {
                Enabled = false,
                SaveButtonText = "프로그램 추가",
                RuntimeRoot = Path.GetDirectoryName(Path.GetDirectoryName(_repository.FilePath)),
                Dock = DockStyle.Fill,
                EmptyText = "왼쪽에서 후보를 준비하거나 직접 추가 설정을 만들면\r\n" +
                            "여기에서 설정을 확인하고 프로그램을 추가합니다."
            };
            // Each editor request is routed back to a page method; the async delegates await that
            // method so its work finishes inside the handler.
            _editor.ProgramNameChanged += delegate { OnEditorNameChanged(); };
            _editor.VerifyRequested += async delegate { await TestEditorClicked(null, EventArgs.Empty); };
            _editor.GitHubAssetsRequested += async delegate { await GenerateGitHubClicked(null, EventArgs.Empty); };
            _editor.SaveRequested += async delegate { await AddPreparedAppAsync(); };
            _editor.DefaultInstallPathRequested += async delegate { await ApplyDefaultInstallPathAsync(); };
            _editor.RecognizeInstallRequested += Btn_RecognizeInstall_Click;
            // The editor calls this page method when it needs a GitHub release's file list,
            // instead of fetching the list itself.
            _editor.ReleaseFileFetcher = GetGitHubReleaseAssetsAsync;
            _editor.AggregatorAutoFillRequested += Editor_AggregatorAutoFill;
            _editor.ChocolateyAnalyzeRequested += Editor_ChocolateyAnalyze;
            _editor.SourceForgeFilesRequested += Editor_SourceForgeFiles;
            _editor.ExtractionTrialRequested += OnExtractionTrialRequested;
            _editor.PromoteFolderTreeRequested += delegate { PrepareFolderList(); };
            _editor.WebsiteHelperRequested += delegate { OpenWebsiteHelper(); };
            _editor.CancelRequested += delegate { CancelPreparedEditor(); };

            _purposeRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(44), BackColor = Theme.Card };
            var purposeCaption = new ThemedLabel { Text = "등록할 목록", Role = "caption", AutoSize = true };
            _purposeSwitch = new SegmentedControl();
            // The segment order fixes the indexes: 0 is manage, 1 is version-only and 2 is
            // installer. The `PurposeChanged` handler below uses the same mapping.
            _purposeSwitch.AddSegment("프로그램 관리", Glyph.None, "설치하고 업데이트합니다 (설치 폴더 필요)", "관리");
            _purposeSwitch.AddSegment("버전 확인 전용", Glyph.None, "다운로드 없이 최신 버전만 확인합니다. 메인 DB의 현재 버전과 비교하며 DB는 읽기만 합니다.", "버전 확인");
            _purposeSwitch.AddSegment("설치판 다운로드", Glyph.None, "설치 없이 버전 확인과 설치 파일 저장만 합니다. 받은 설치 파일은 실행하지 않습니다.", "설치판");
            // The page purpose is updated first and the stacked buttons are synced after, so the
            // stack reflects the new index.
            _purposeSwitch.SelectedIndexChanged += delegate
            {
                OnPurposeSwitchChanged();
                SyncPurposeStack();
            };
            // Stacked choice buttons mirroring the purpose switch; each one selects the matching segment.
            _purposeStack = new Panel { BackColor = Theme.Card, Visible = false };
            string[] purposeStackNames = PurposeStackNames;
            string[] purposeStackValues = { "관리", "버전 확인", "설치판" };
            string[] purposeStackTips = {
                "설치하고 업데이트합니다 (설치 폴더 필요)",
                "다운로드 없이 최신 버전만 확인합니다. 메인 DB의 현재 버전과 비교하며 DB는 읽기만 합니다.",
                "설치 없이 버전 확인과 설치 파일 저장만 합니다. 받은 설치 파일은 실행하지 않습니다."
            };
            // Exactly three buttons are made, matching the three segments and the three-entry
            // name, value and tip arrays.
            _purposeStackButtons = new FlatButton[3];
            for (int i = 0; i < 3; i++)
            {
                // `choice` is copied on each pass because the `for` variable is shared across
                // iterations. Without the copy, every click handler would see the final value 3.
                int choice = i;
                var chip = new FlatButton(purposeStackNames[i], ButtonVariant.Secondary, Glyph.None)
                {
                    Font = Theme.MetaFont,
                    Height = Theme.S(30),
                    Margin = Padding.Empty,
                    Tag = purposeStackValues[i]
                };
                // The index is set only when it differs, so clicking the already selected choice
                // raises no change event.
                chip.Click += delegate { if (_purposeSwitch.SelectedIndex != choice) _purposeSwitch.SelectedIndex = choice; };
                // These tips use the page's source-list `ToolTip` instance rather than a new one.
                _sourceTip.SetToolTip(chip, purposeStackNames[i] + " - " + purposeStackTips[i]);
                _purposeStackButtons[i] = chip;
                _purposeStack.Controls.Add(chip);
            }
            _purposeRow.Controls.AddRange(new Control[] { purposeCaption, _purposeSwitch, _purposeStack });
            _purposeRow.Resize += delegate { LayoutPurposeStack(); };
            // The editor can change Purpose on its own; keep the switch in sync with it.
            _editor.PurposeChanged += delegate
            {
                // The editor's purpose maps back to a segment: `VersionOnly` to 1, `Installer` to
                // 2, and anything else, including null, to 0.
                string p = _editor.Purpose;
                _purpose = p;
                _purposeSwitch.SelectedIndex = p == "VersionOnly" ? 1 : p == "Installer" ? 2 : 0;
            };
            _rightPane.Controls.Add(_editor);
            _rightPane.Controls.Add(_purposeRow);
            _rightPane.Controls.Add(_editorTitle);

            // The right pane (Fill) is added first and the left pane last. Docking then puts the
            // left pane at the far left, the middle pane next to it, and the right pane in the
            // remaining width.
            _body = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = Theme.P(24, 16, 24, 20) };
            _body.Controls.Add(_rightPane);
            _body.Controls.Add(_middlePane);
            _body.Controls.Add(_leftPane);
            // Pane widths and the floating pill position are recalculated together on every body
            // resize.
            _body.Resize += delegate
            {
                LayoutPanes();
                PlaceOperationToast();
            };

            Controls.Add(_body);
            // Added after _body so Dock=Top resolves above it (docked controls next to DockStyle.Fill _body).
            Controls.Add(header);
            // The pill is added last, after the docked controls, and is positioned only through
            // `PlaceOperationToast`.
            Controls.Add(_opStatus);
            _opStatus.PlacementNeeded += delegate { PlaceOperationToast(); };
            // When the page is hidden the pill is reset, except while an operation is busy, so a
            // running operation keeps its status.
            VisibleChanged += delegate
            {
                if (Visible || _opStatus.Phase == OperationPhase.Busy) return;
                _opStatus.Reset();
            };

            // Pre-select the default source.
            _sources.SelectedIndex = DefaultSourceIndex;
            // Each time the page becomes visible, `RefreshPage` is queued. The deferred call
            // checks again that the page is neither disposed nor hidden before refreshing.
            VisibleChanged += delegate { if (Visible && IsHandleCreated) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed && Visible) RefreshPage(); }); };
        }
    }
}

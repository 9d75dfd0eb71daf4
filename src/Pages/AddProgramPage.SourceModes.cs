/*
 * Switches the add-program page's middle area among four panels (search, manual edit, importing
 * shared settings, link entry) according to the selected source. It also handles link registration
 * and shows search results from a cache or a running unified search. OnSourceChanged resets the
 * current operation and hands off to one Show…Mode method. That method turns panel visibility and
 * the matching mode flags on or off together inside a suspended layout, then sets the middle title
 * and description and moves focus. The search view picks its rows in ShowCurrentResults. The
 * provider filter strip is moved between the search panel and the status row to fit the space, and
 * BeginInvoke calls guarded by flags merge repeated layout requests into one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>프로그램 등록 화면. 왼쪽의 출처 버튼 · 가운데의 선택한 방법 · 오른쪽의 단계별 안내로 구성합니다.</summary>
    public sealed partial class AddProgramPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Chains to the two-argument constructor first, so everything that constructor sets up
        /// runs before the category store is assigned.
        /// </summary>
        internal AddProgramPage(ConfigRepository repository, IUpdaterEngine engine,
                                CategoryStore categories)
            : this(repository, engine)
        {
            _categories = categories;
        }

        /// <summary>
        /// Focuses the input of whichever panel is visible, checked in the order link, import,
        /// search, then manual. A box that already has focus is left alone, so the caret in a field
        /// the user is typing in does not move.
        /// </summary>
        public void RefreshPage()
        {
            // Only the link panel is null-checked here; the other branches assume their panels
            // exist.
            if (_linkPanel != null && _linkPanel.Visible)
            {
                // 사용자가 입력하던 칸은 그대로 둡니다.
                if (!_linkName.Focused && !_linkVersion.Focused && !_linkUrl.Focused && _linkName.CanFocus)
                {
                    _linkName.Focus();
                }
            }
            else if (_importPanel.Visible)
            {
                if (!_importPaste.Focused && _importPaste.CanFocus)
                {
                    _importPaste.Focus();
                }
            }
            else if (_searchPanel.Visible)
            {
                if (!_query.Focused) { _query.Focus(); }
            }
            else if (!_manualName.Focused)
            {
                _manualName.Focus();
            }
        }

        /// <summary>선택된 출처 항목.</summary>
        private SourceOption SelectedSource
        {
            // Returns null when nothing is selected or the selected item is not a SourceOption.
            get { return _sources.SelectedItem as SourceOption; }
        }

        /// <summary>출처가 외부 검색 출처인지 판별합니다.</summary>
        internal static bool IsProviderSearchSource(string value)
        {
            // Compares the value with each entry in SearchProviders, ignoring case; a value that
            // matches none, including null, gives false.
            foreach (string provider in SearchProviders)
            {
                if (string.Equals(value, provider, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }

        /// <summary>출처별 검색 화면의 설명 글.</summary>
        private static string ProviderSearchDescription(string provider)
        {
            // A null provider becomes an empty string and falls through to the default text built
            // from ProviderTitle.
            switch ((provider ?? "").ToLowerInvariant())
            {
                case "github": return "GitHub 저장소를 이름으로 찾아 고르면 GitHub 설정을 자동으로 준비합니다. owner/repo를 몰라도 됩니다.";
                case "winget": return "WinGet 패키지를 이름으로 찾아 고르면 WinGet 설정을 자동으로 준비합니다. 프로그램 ID(패키지 ID)를 몰라도 됩니다.";
                case "scoop": return "Scoop 버킷에서 이름으로 찾아 고르면 Bucket · manifest가 자동으로 정해집니다.";
                case "portableapps": return "PortableApps.com 패키지를 이름으로 찾아 고르면 폴더 · 파일 이름 접두어가 자동으로 정해집니다.";
                case "chocolatey": return "Chocolatey 패키지를 이름으로 찾아 고르면 프로그램 ID가 정해지고 패키지 안에서 쓸 파일을 찾아 줍니다. 쓸 만한 파일이 여럿이면 직접 고릅니다.";
                case "sourceforge": return "SourceForge 프로젝트를 이름으로 찾아 고르면 권장 릴리스 폴더에서 받을 파일 규칙을 준비합니다. 파일이 여럿이면 후보를 보여줍니다.";
                default: return ProviderTitle(provider) + "에서 찾은 뒤 후보를 고르면 공식 다운로드 설정을 자동으로 준비합니다.";
            }
        }

        /// <summary>
        /// _suppressSourceChange lets code change the selection without switching panels or
        /// resetting the operation.
        /// </summary>
        private void OnSourceChanged()
        {
            if (_suppressSourceChange) { return; }
            SourceOption option = SelectedSource;
            if (option == null) { return; }
            ResetOperationForNewTarget();
            if (option.IsLink)
            {
                ShowLinkMode(option);
                return;
            }
            if (option.IsImport)
            {
                ShowImportMode(option);
                return;
            }
            // Precedence: link, then import, then search. An option whose value names a search
            // provider opens the search view even without IsSearch, and manual mode is only the
            // fallback.
            if (option.IsSearch || IsProviderSearchSource(option.Value))
            {
                ShowSearchMode(option);
                return;
            }
            ShowManualMode(option);
        }

        // ---------- 타인이 공유한 설정 불러오기 ----------

        /// <summary>불러오기 화면을 보여 줍니다.</summary>
        private void ShowImportMode(SourceOption option)
        {
            // Suspending layout means the four visibility changes and LayoutPanes produce a single
            // layout pass, and the finally block resumes it even if LayoutPanes throws.
            if (_body != null) { _body.SuspendLayout(); }
            try
            {
                _searchPanel.Visible = false;
                _manualPanel.Visible = false;
                _importPanel.Visible = true;
                _linkPanel.Visible = false;
                _linkModeShown = false;
                // The mode flags are kept in step with panel visibility; LinkPanelShown and
                // ImportPanelShown report these flags, not Visible.
                _importModeShown = true;
                _manualModeShown = false;
                LayoutPanes();
            }
            finally { if (_body != null) { _body.ResumeLayout(true); } }
            _middleTitle.Text = option.Title;
            _middleDescription.ForeColor = Theme.Muted;
            _middleDescription.Text = "다른 사람이 공유한 프로그램 설정을 확인한 뒤 등록합니다 · 새 다운로드 출처가 아닙니다";
            // Focus is requested after layout resumes, and only when CanFocus allows it, so a
            // hidden or disabled box is not targeted.
            if (_importPaste.CanFocus) { _importPaste.Focus(); }
        }

        /// <summary>링크 입력 패널이 보이는지.</summary>
        internal bool LinkPanelShown
        {
            get { return _linkModeShown; }
        }

        /// <summary>
        /// Raised by the "링크 목록 보기" button created in BuildLinkPanel.
        /// </summary>
        public event EventHandler LinkListRequested;

        private Panel BuildLinkPanel()
        {
            // The panel starts hidden; ShowLinkMode makes it visible. AutoScroll lets the fields
            // scroll when the page is shorter than the laid-out content.
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.P(20, 4, 20, 16), Visible = false, AutoScroll = true };
            ThemedLabel nameLabel = new ThemedLabel { Text = "이름 (필수)", Role = "caption", AutoSize = true };
            ThemedLabel versionLabel = new ThemedLabel { Text = "버전 (선택 · 적은 그대로 보여 주기만 합니다)", Role = "caption", AutoSize = true };
            ThemedLabel urlLabel = new ThemedLabel { Text = "링크 (필수 · http:// 또는 https://로 시작하는 주소)", Role = "caption", AutoSize = true };
            // The MaxLength limits come from LinkStore, so the boxes cannot take more text than
            // the store's limits allow.
            _linkName = new TextBox { Font = Theme.Font(11F), BorderStyle = BorderStyle.FixedSingle, MaxLength = LinkStore.MaxNameLength };
            _linkVersion = new LinkVersionTextBox { Font = Theme.Font(11F), BorderStyle = BorderStyle.FixedSingle, MaxLength = LinkStore.MaxVersionLength };
            _linkUrl = new TextBox { Font = Theme.Font(11F), BorderStyle = BorderStyle.FixedSingle, MaxLength = LinkStore.MaxUrlLength };
            // 어떤 입력인지 알려 줍니다 — 입력칸 안의 회색 글자는 값이 아니므로 레이블 문구를 그대로 적는 일을 막습니다.
            UiKit.SetCue(_linkName, "예: 사용 설명서");
            UiKit.SetCue(_linkVersion, "예: 2026-11 판 (비워 둬도 됩니다)");
            UiKit.SetCue(_linkUrl, "예: https://example.com/guide");
            _linkAdd = new FlatButton("링크 등록", ButtonVariant.Primary, Glyph.Add);
            // Both the button and the Enter key route to AddLinkFromPanel, which guards against
            // re-entry.
            _linkAdd.Click += delegate { AddLinkFromPanel(); };
            _linkShowList = new FlatButton("링크 목록 보기", ButtonVariant.Secondary, Glyph.List) { Visible = false };
            // The handler is copied to a local before the null check, so it cannot become null
            // between the check and the call.
            _linkShowList.Click += delegate { EventHandler requested = LinkListRequested; if (requested != null) { requested(this, EventArgs.Empty); } };
            _linkStatus = new ThemedLabel { Role = "muted", AutoSize = false, Text = "이름과 링크를 넣고 [링크 등록]을 누르세요. 등록 · 편집 · 저장할 때 그 사이트에 접속하지 않습니다." };
            KeyEventHandler enterAdd = delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress stops the Enter key from reaching the single-line box, which
                // would otherwise beep.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; e.Handled = true; AddLinkFromPanel(); }
            };
            _linkName.KeyDown += enterAdd;
            _linkVersion.KeyDown += enterAdd;
            _linkUrl.KeyDown += enterAdd;
            panel.Controls.AddRange(new Control[] { nameLabel, _linkName, versionLabel, _linkVersion, urlLabel, _linkUrl, _linkAdd, _linkShowList, _linkStatus });
            // The layout closure is created once. It reruns on resize, on client size change, when
            // the status text changes (the label is not AutoSize, so its height depends on the
            // text), when the list button appears, and on font change.
            Action layout = CreateLinkPanelLayout(panel, nameLabel, versionLabel, urlLabel);
            panel.Resize += delegate { layout(); };
            panel.ClientSizeChanged += delegate { layout(); };
            _linkStatus.TextChanged += delegate { layout(); };
            _linkShowList.VisibleChanged += delegate { layout(); };
            // 가로와 세로가 서로의 크기를 바꾸므로 ClientSizeChanged 한 가지만으로는 끝나지 않습니다.
            panel.FontChanged += delegate { layout(); };
            return panel;
        }

        private void ShowLinkMode(SourceOption option)
        {
            if (_body != null) { _body.SuspendLayout(); }
            try
            {
                _searchPanel.Visible = false;
                _manualPanel.Visible = false;
                _importPanel.Visible = false;
                _linkPanel.Visible = true;
                _linkModeShown = true;
                _importModeShown = false;
                _manualModeShown = false;
                LayoutPanes();
            }
            finally { if (_body != null) { _body.ResumeLayout(true); } }
            _middleTitle.Text = LinkModeTitle;
            _middleDescription.ForeColor = Theme.Muted;
            _middleDescription.Text = LinkModeDescription;
            if (_linkName.CanFocus) { _linkName.Focus(); }
        }

        /// <summary>화면이 보이지 않게 되면 '방금 등록한 링크' 목록을 비웁니다. 보이지 않게 될 때만 정리합니다.</summary>
        private void HookForgetAddedLinks()
        {
            // AddLinkFromPanel calls this on every successful add, and the flag ensures the
            // VisibleChanged handler is attached only once.
            if (_forgetAddedLinksHooked) { return; }
            _forgetAddedLinksHooked = true;
            VisibleChanged += delegate
            {
                if (!Visible) { _linksAddedSinceShown.Clear(); }
            };
        }

        /// <summary>
        /// Returns a copy and then clears the list, so each added link id is handed out only once.
        /// </summary>
        internal System.Collections.Generic.IList<string> TakeAddedLinkIds()
        {
            var taken = new List<string>(_linksAddedSinceShown);
            _linksAddedSinceShown.Clear();
            return taken;
        }

        internal void ShowLinkEntry()
        {
            // Returns quietly when no option has LinkSourceValue.
            SourceOption option = FindOption(LinkSourceValue);
            if (option == null) { return; }
            // Assigning an option that is already selected would not change the selection, so in
            // that case ShowLinkMode is called directly, and only when the link panel is not
            // already showing.
            if (!object.ReferenceEquals(_sources.SelectedItem, option)) { _sources.SelectedItem = option; }
            else if (!_linkModeShown) { ShowLinkMode(option); }
            if (_linkName.CanFocus) { _linkName.Focus(); }
        }

        private void SetLinkStatus(string text, bool error)
        {
            // Null text becomes empty; error chooses the Danger colour and otherwise the Muted
            // colour.
            _linkStatus.Text = text ?? "";
            _linkStatus.ForeColor = error ? Theme.Danger : Theme.Muted;
        }

        /// <summary>단추와 Enter로 들어오는 입력을 직렬화합니다: 빠르게 두 번 눌러도 두 번 적지 않습니다.</summary>
        internal void AddLinkFromPanel()
        {
            // The flag plus the disabled button keep a double click, or Enter pressed during an
            // add, from storing the same link twice. The finally block always clears both.
            if (_linkAdding) { return; }
            _linkAdding = true;
            _linkAdd.Enabled = false;
            try
            {
                // The store lives in the directory of the configuration file; when
                // GetDirectoryName returns null, an empty path is passed.
                LinkStore store = LinkStore.For(Path.GetDirectoryName(_repository.FilePath) ?? "");
                LinkItem added = store.Add(_linkName.Text, _linkVersion.Text, _linkUrl.Text);
                HookForgetAddedLinks();
                _linksAddedSinceShown.Add(added.Id);
                // The fields are cleared only after store.Add returns. On an exception the typed
                // values stay so the user can correct them.
                _linkName.Text = "";
                _linkVersion.Text = "";
                _linkUrl.Text = "";
                // The version part is added only when it is non-empty. For example, name "Guide"
                // with an empty version and 3 stored links gives "등록했습니다: Guide · 링크 목록 3개. …".
                SetLinkStatus("등록했습니다: " + added.Name + (added.Version.Length > 0 ? " (" + added.Version + ")" : "") + " · 링크 목록 " + store.Count + "개. 이어서 다른 링크를 등록할 수 있습니다.", false);
                _linkShowList.Visible = true;
                if (_linkName.CanFocus) { _linkName.Focus(); }
            }
            catch (ArgumentException exception)
            {
                // An ArgumentException message is shown as-is, so validation messages thrown by
                // LinkStore.Add reach the user unchanged.
                SetLinkStatus(exception.Message, true);
            }
            catch (Exception exception)
            {
                // Any other failure is reported as a save failure, with the note that the list
                // itself is unchanged.
                SetLinkStatus("링크 목록을 저장하지 못했습니다(목록은 그대로입니다): " + exception.Message, true);
            }
            finally
            {
                _linkAdding = false;
                _linkAdd.Enabled = true;
            }
        }

        public event Action<string, IList<string>> ProgramsImported;

        /// <summary>테스트가 값으로 확인하는 현재 상태.</summary>
        internal bool ImportPanelShown { get { return _importModeShown; } }
        internal string ImportStatusText { get { return _importStatus.Text; } }
        internal string[] ImportButtonTexts()
        {
            return new string[] { _importPaste.Text, _importFile.Text };
        }
        // 파일 버튼이 붙여 넣기 버튼 아래에 세로로 놓였는지 확인합니다.
        internal bool ImportButtonsStacked { get { return _importFile.Top > _importPaste.Bottom && Math.Abs(_importFile.Left - _importPaste.Left) <= Theme.S(2); } }

        /// <summary>
        /// Runs the same import path as the buttons and returns its task so the caller can await
        /// the result.
        /// </summary>
        internal Task PressImportAsync(bool fromFile) { return ImportSharedSettingsAsync(fromFile); }

        /// <summary>통합 검색과 개별 출처 검색에 공유하는 공통 화면.</summary>
        private void ShowSearchMode(SourceOption option)
        {
            // A unified-search option gives an empty provider; an empty _searchScope is how every
            // other method recognises unified scope.
            string provider = option.IsSearch ? "" : option.Value;
            _searchPanel.Visible = true;
            _manualPanel.Visible = false;
            _importPanel.Visible = false;
            _linkPanel.Visible = false;
            _linkModeShown = false;
            _importModeShown = false;
            _manualModeShown = false;
            _searchScope = provider;
            _middleDescription.ForeColor = Theme.Muted;
            if (_body != null) { _body.SuspendLayout(); }
            _searchPanel.SuspendLayout();
            try
            {
                LayoutPanes();
                bool unifiedPane = provider.Length == 0;
                // The filter strip appears only in the unified view. Comparing before assigning
                // avoids a redundant visibility change and the relayout it would cause.
                if (_filterStrip.Visible != unifiedPane) { _filterStrip.Visible = unifiedPane; }
                if (provider.Length == 0)
                {
                    _middleTitle.Text = "통합 검색";
                    _middleDescription.Text = "이름으로 찾은 뒤 후보를 골라 설정을 자동 준비합니다. 가장 쉬운 방법입니다.";
                }
                else
                {
                    // The provider value is remembered so switching to manual editing keeps the
                    // same source.
                    _manualProviderValue = option.Value;
                    _middleTitle.Text = option.Title + " 검색";
                    _middleDescription.Text = ProviderSearchDescription(option.Value);
                    // The manual name is seeded from the query unless the user has edited it and
                    // left something non-blank.
                    if (!_manualNameEdited || string.IsNullOrWhiteSpace(_manualName.Text))
                    {
                        SetManualNameSeed((_query.Text ?? "").Trim());
                    }
                }
                UpdateSearchButtonText();
                // The button that switches to manual editing appears only for a single provider,
                // and the preparation hint only in the unified view.
                _manualFromSearch.Visible = provider.Length > 0;
                _prepareHint.Visible = provider.Length == 0;
                ShowCurrentResults();
            }
            finally { if (_body != null) { _body.ResumeLayout(true); } _searchPanel.ResumeLayout(true); }
            _query.Focus();
        }

        /// <summary>단추의 문구를 상태에 맞춥니다.</summary>
        private void UpdateSearchButtonText()
        {
            string provider = CurrentSearchProvider;
            // While a search is running (_currentSearch not null) the button cancels it. Otherwise
            // the label reads "통합 검색" or the provider title followed by " 검색".
            string text = _currentSearch != null ? "검색 취소" :
                          provider.Length == 0 ? "통합 검색" : ProviderTitle(provider) + " 검색";
            if (_search.Text != text)
            {
                // FitWidth runs only when the text changes, but the row is always re-laid out
                // because the parent width may have changed.
                _search.Text = text;
                FlatButton button = _search as FlatButton;
                if (button != null) { button.FitWidth(); }
            }
            LayoutSearchRow(_search.Parent);
        }

        private string CurrentSearchProvider
        {
            // In unified scope the active filter tab decides the provider, and an empty tab means
            // all sources.
            get { return _searchScope.Length == 0 ? _unifiedTab : _searchScope; }
        }

        /// <summary>직접 편집 화면. 출처마다 설명과 파일 찾기를 시험하는 안내 글이 달라지므로 여기서만 다시 만듭니다.</summary>
        private void ShowManualMode(SourceOption option)
        {
            if (_body != null) { _body.SuspendLayout(); }
            try
            {
                _searchPanel.Visible = false;
                _manualPanel.Visible = true;
                _importPanel.Visible = false;
                _linkPanel.Visible = false;
                _linkModeShown = false;
                _importModeShown = false;
                _manualModeShown = true;
                LayoutPanes();
            }
            finally { if (_body != null) { _body.ResumeLayout(true); } }
            _manualProviderValue = option.Value;
            _middleTitle.Text = "직접 추가 · " + option.Title;
            _middleDescription.ForeColor = Theme.Muted;
            _middleDescription.Text = option.Description + " · 자동 검색으로 찾기 어려운 프로그램용 고급 방법";
            _manualGuide.Text = option.Guide + "\r\n\r\n그 다음 오른쪽 아래 '파일 찾기 테스트'(목록 · 출처에 따라 '버전 확인 테스트')로 결과를 확인(저장 안 함)한 뒤 '프로그램 추가'를 누르세요.";
            bool fromSearch = IsProviderSearchSource(option.Value);
            _backToSearch.Visible = fromSearch;
            if (fromSearch)
            {
                _backToSearch.Text = "← " + option.Title + " 검색으로";
                _backToSearch.FitWidth();
                // The back button sits to the right of the create button, on the same top edge,
                // with a Theme.S(12) gap.
                _backToSearch.Location = new Point(_manualCreate.Right + Theme.S(12), _manualCreate.Top);
            }
            // Same seeding rule as in the provider search view: a name the user typed survives a
            // change of source.
            if (!_manualNameEdited || string.IsNullOrWhiteSpace(_manualName.Text))
            {
                SetManualNameSeed((_query.Text ?? "").Trim());
            }
            _manualName.Focus();
            _manualName.SelectAll();
        }

        /// <summary>검색 입력줄. 단추는 오른쪽 끝에 두고 검색어 칸이 그 앞까지 이어지게 합니다.</summary>
        private void LayoutSearchRow(Control searchRow)
        {
            if (searchRow == null) { return; }
            // The button's right edge meets the row's right edge. For example, a 600-wide row with
            // a 120-wide button puts the button at 480, and the query box gets width 470, but
            // never less than Theme.S(100).
            _search.Location = new Point(searchRow.Width - _search.Width, Theme.S(2));
            _query.SetBounds(0, Theme.S(4), Math.Max(Theme.S(100), _search.Left - Theme.S(10)), _query.Height);
        }

        internal static string QueryKey(string query)
        {
            // Trims, collapses whitespace runs to one space and lowercases, so "  Foo   Bar " and
            // "foo bar" share a key.
            return Regex.Replace((query ?? "").Trim(), "\\s+", " ").ToLowerInvariant();
        }

        private static string CacheKey(string queryKey, string provider)
        {
            return queryKey + "\u001F" + (provider ?? "").ToLowerInvariant();
        }

        private ScopeResults CachedResults(string query, string provider)
        {
            ScopeResults result;
            // Returns null when nothing is cached for this query and provider.
            return _resultCache.TryGetValue(CacheKey(QueryKey(query), provider), out result) ? result : null;
        }

        private void ShowCurrentResults() { ShowCurrentResults(false, false); }

        private void ShowCurrentResults(bool keepPlace, bool keepPick)
        {
            // Clears results from another sign-in before anything reads the cache, and resets
            // _shownPartial so it is set only when partial rows are actually bound below.
            DropResultsOfAnotherSignIn();
            _shownPartial = null;
            string query = (_query.Text ?? "").Trim();
            // 통합 검색이 도는 동안은 지금까지 모인 결과를 보입니다.
            ScopeResults partial = _searchScope.Length == 0 && query.Length > 0 ? RunningPartial(query) : null;
            {
                // The "all sources" tab shows grouped rows: live partial results first, then an
                // idle or "press Enter" message when nothing is cached, then the cached grouped
                // view. Any other case falls through to the single-provider branch below.
                if (_searchScope.Length == 0)
                {
                    ScopeResults unified = query.Length == 0 ? null : CachedResults(query, "");
                    UpdateFilterStrip(query);
                    if (_unifiedTab.Length == 0)
                    {
                        string key = QueryKey(query);
                        if (partial != null)
                        {
                            // Expanded groups are remembered per normalized query and forgotten
                            // when the query key changes.
                            if (_expandedQuery != key) { _expandedGroups.Clear(); _expandedQuery = key; }
                            // _currentSearch is non-null here because RunningPartial returned its
                            // partial result; the row the user picked is kept while rows arrive.
                            BindResultsKeepingPlace(BuildGroupedView(partial), _currentSearch.PickedRow);
                            _shownPartial = partial;
                            if (partial.Rows.Count > 0) { _currentSearch.ShownRows = true; }
                            // Before any provider has reported, the status just says the unified
                            // search is running for the query.
                            SetSearchStatus(partial.Providers.Count > 0 ? partial.Status : "통합 검색 중: " + query, null);
                            ShowBlockedGuide("", "");
                            return;
                        }
                        if (unified == null)
                        {
                            BindResults(new List<SearchCandidate>());
                            SetSearchStatus(query.Length == 0 ? UnifiedSearchIdleStatus :
                                            "Enter를 누르면 모든 출처에서 '" + query + "'을(를) 검색합니다.", null);
                            ShowBlockedGuide("", "");
                            return;
                        }
                        if (_expandedQuery != key) { _expandedGroups.Clear(); _expandedQuery = key; }
                        if (keepPlace) { BindResultsKeepingPlace(BuildGroupedView(unified), keepPick); }
                        else { BindResults(BuildGroupedView(unified)); }
                        SetSearchStatus(unified.Status, unified.Notes);
                        ShowBlockedGuide("", "");
                        return;
                    }
                }
                string provider = CurrentSearchProvider;
                ScopeResults cached = query.Length == 0 ? null : CachedResults(query, provider);
                if (cached != null)
                {
                    BindResults(cached.Rows);
                    SetSearchStatus(cached.Status, cached.Notes);
                    // The blocked-provider guide appears only when the cached result is marked
                    // blocked, and it gets the provider and the cached query.
                    ShowBlockedGuide(cached.Blocked ? provider : "", cached.Query);
                    return;
                }
                else if (partial != null)
                {
                    // For a provider tab during a unified run, rows are shown only after that
                    // provider has reported a status. The message says it is still searching,
                    // gives its result count, or shows its shortened warning.
                    ProviderStatus status = partial.Providers.Find(delegate(ProviderStatus s) { return string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase); });
                    List<SearchCandidate> rows = status != null
                        ? partial.Rows.FindAll(delegate(SearchCandidate c) { return string.Equals(c.Provider, provider, StringComparison.OrdinalIgnoreCase); })
                        : new List<SearchCandidate>();
                    BindResultsKeepingPlace(rows, _currentSearch.PickedRow);
                    SetSearchStatus(status == null ? "통합 검색 중 · " + ProviderTitle(provider) + "은(는) 아직 찾는 중입니다 ('" + query + "')" :
                        status.Ok ? "통합 검색 중 · " + ProviderTitle(provider) + " 결과 " + status.Count + "개 ('" + query + "') · 다른 출처를 찾는 중" :
                        "통합 검색 중 · " + ProviderTitle(provider) + ": " + ShortenSearchWarning(status.Note), null);
                    ShowBlockedGuide("", "");
                    return;
                }
                else
                {
                    // No cache and no running search: an empty table and the provider's search
                    // hint.
                    BindResults(new List<SearchCandidate>());
                    SetSearchStatus(string.Format(ProviderSearchHintFormat, ProviderTitle(provider)), null);
                }
            }
            ShowBlockedGuide("", "");
        }

        private ScopeResults RunningPartial(string query)
        {
            SearchRun run = _currentSearch;
            // Returns the run's partial result only for a unified run whose normalized query
            // equals this one; otherwise null.
            if (run == null || !run.Unified || run.Partial == null ||
                !string.Equals(QueryKey(query), QueryKey(run.Query), StringComparison.Ordinal))
            {
                return null;
            }
            return run.Partial;
        }

        private void UpdateFilterStrip(string query)
        {
            ScopeResults unifiedResults = query.Length == 0 ? null : CachedResults(query, "");
            _filterStrip.BeginUpdate();
            try
            {
                foreach (string provider in SearchProviders)
                {
                    // The per-provider cache supplies the count when present, while a failure is
                    // judged from the unified run's provider status when there is one.
                    ScopeResults scopeResults = query.Length == 0 ? null : CachedResults(query, provider);
                    ProviderStatus status = unifiedResults == null ? null : unifiedResults.Providers.Find(delegate(ProviderStatus s) { return string.Equals(s.Provider, provider, StringComparison.OrdinalIgnoreCase); });
                    if (scopeResults == null && status == null)
                    {
                        // A count of -1 shows no number; this is used for providers with no data
                        // yet and for failed ones.
                        _filterStrip.SetState(provider, -1, false, "");
                        continue;
                    }
                    // Without a unified status, a provider-only result counts as failed when it
                    // has no rows and its status begins with "검색 실패".
                    bool failed = status != null ? !status.Ok : scopeResults.Rows.Count == 0 && scopeResults.Status.StartsWith("검색 실패", StringComparison.Ordinal);
                    int count = scopeResults != null ? scopeResults.Rows.Count : status.Count;
                    string tip = failed ? ProviderTitle(provider) + ": " + ShortenSearchWarning(status != null ? status.Note : scopeResults.Status) :
                                 ProviderTitle(provider) + " 결과 " + count + "개 · 누르면 이 출처의 결과만 봅니다";
                    _filterStrip.SetState(provider, failed ? -1 : count, failed, tip);
                }
                // The empty-key tab is the "all sources" tab; its tip mentions the
                // GroupPreviewRows limit only once unified results exist.
                _filterStrip.SetState("", -1, false, unifiedResults == null ? "모든 출처의 대표 결과" : "모든 출처의 대표 결과 · 출처마다 " + GroupPreviewRows + "개씩 보이고, 나머지는 '다른 결과 N개 보기'를 누르면 보입니다");
            }
            finally { _filterStrip.EndUpdate(); }
            FitFilterStrip();
        }

        /// <summary>결과 표에 최소 세 줄이 보이지 않으면 출처 줄을 상태 줄 안으로 접어 넣습니다.</summary>
        private void FitFilterStrip()
        {
            // _placingFilterStrip stops re-entry when PlaceFilterStrip's own layout calls raise
            // the resize events that lead back here.
            if (_filterStrip == null || _gridFrame == null || _placingFilterStrip || !_filterStrip.Visible || !_gridFrame.Visible) { return; }
            // When the strip is docked above the grid, its height counts as available, because
            // folding it gives that space back to the grid.
            int available = _gridFrame.Height + (_filterStrip.Parent == _searchPanel ? _filterStrip.Height : 0);
            int rowHeight = Math.Max(_results.RowTemplate.Height, _results.Rows.Count > 0 ? _results.Rows[0].Height : 0);
            // Worked example: header 30, row 24, scroll bar 17, vertical padding 8 and
            // Theme.S(4)=4 need 30+72+17+8+4 = 131 pixels.
            int needed = _results.ColumnHeadersHeight + rowHeight * 3 + SystemInformation.HorizontalScrollBarHeight + _gridFrame.Padding.Vertical + Theme.S(4);
            // The strip folds when the space left after the expanded strip, at the search panel's
            // display width, cannot show three rows.
            bool fold = available - _filterStrip.ExpandedHeightFor(_searchPanel.DisplayRectangle.Width) < needed;
            // The strip is moved only when its collapsed state or its parent disagrees with the
            // decision, which avoids needless reparenting.
            if (_filterStrip.Collapsed != fold || (_filterStrip.Parent == _searchStatus) != fold)
            {
                PlaceFilterStrip(fold);
            }
        }

        private void QueueFitFilterStrip()
        {
            if (_fitFilterStripQueued) { return; }
            // Before the handle exists, BeginInvoke cannot be used, so the fit runs at once.
            if (!IsHandleCreated)
            {
                FitFilterStrip();
                return;
            }
            _fitFilterStripQueued = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                // The flag is cleared before the work runs, so a request made during the fit can
                // queue a new pass. The IsDisposed check skips a callback that arrives after
                // disposal.
                _fitFilterStripQueued = false;
                if (!IsDisposed) { FitFilterStrip(); }
            }));
        }

        private void PlaceFilterStrip(bool folded)
        {
            _placingFilterStrip = true;
            try
            {
                if (folded)
                {
                    // Folded, the strip docks left inside the status row.
                    _filterStrip.Dock = DockStyle.Left;
                    _filterStrip.Collapsed = true;
                    if (_filterStrip.Parent != _searchStatus) { _searchStatus.Controls.Add(_filterStrip); }
                }
                else
                {
                    _filterStrip.Collapsed = false;
                    _filterStrip.Dock = DockStyle.Top;
                    if (_filterStrip.Parent != _searchPanel)
                    {
                        _searchPanel.Controls.Add(_filterStrip);
                        // Unfolded, it goes back into the search panel just after the status row
                        // in the child order, which WinForms uses as docking order, so it returns
                        // to the same place.
                        _searchPanel.Controls.SetChildIndex(_filterStrip, _searchPanel.Controls.IndexOf(_searchStatus) + 1);
                    }
                }
                // The status padding depends on where the strip now sits, so it is recomputed
                // before both containers are laid out.
                UpdateStatusPadding();
                _searchStatus.PerformLayout();
                _searchPanel.PerformLayout();
            }
            finally { _placingFilterStrip = false; }
        }

        /// <summary>
        /// Uses the same coalescing pattern as QueueFitFilterStrip.
        /// </summary>
        private void QueueStatusPadding()
        {
            if (_statusPaddingQueued) { return; }
            if (!IsHandleCreated)
            {
                UpdateStatusPadding();
                return;
            }
            _statusPaddingQueued = true;
            BeginInvoke(new MethodInvoker(delegate
            {
                _statusPaddingQueued = false;
                if (!IsDisposed) { UpdateStatusPadding(); }
            }));
        }

        /// <summary>상태 줄의 여백을 접힌 출처 줄과 안내 글 폭에 맞춥니다. 자리가 모자라면 짧은 안내 글을 씁니다.</summary>
        private void UpdateStatusPadding()
        {
            if (_searchStatus == null || _searchInfo == null) { return; }
            // Left padding leaves room for the folded strip, but only in unified scope, where the
            // strip is shown.
            int left = _filterStrip != null && _filterStrip.Parent == _searchStatus && _searchScope.Length == 0 ? _filterStrip.Width + Theme.S(8) : 0;
            if (_searchInfoShown && _searchInfoFull.Length > 0)
            {
                int infoWidth = TextRenderer.MeasureText(_searchInfoFull, _searchInfo.Font, Size.Empty, TextFormatFlags.NoPrefix).Width + Theme.S(6);
                int statusWidth = TextRenderer.MeasureText(_searchStatus.Text ?? "", _searchStatus.Font, Size.Empty, TextFormatFlags.NoPrefix).Width;
                // The full info text is used only if the status text still fits beside it. For
                // example, with client width 700, no left padding, an info width of 200 and
                // Theme.S(8)=8, the status may be at most 492 wide.
                string info = statusWidth <= _searchStatus.ClientSize.Width - left - infoWidth - Theme.S(8) ? _searchInfoFull : _searchInfoShort;
                if (_searchInfo.Text != info)
                {
                    _searchInfo.Text = info;
                    _searchInfo.Width = TextRenderer.MeasureText(info, _searchInfo.Font, Size.Empty, TextFormatFlags.NoPrefix).Width + Theme.S(6);
                }
            }
            // Right padding leaves room for the info label only while it is shown.
            int right = _searchInfoShown ? _searchInfo.Width + Theme.S(8) : 0;
            // Padding is assigned only on change, since each assignment makes the status row lay
            // out again.
            if (_searchStatus.Padding.Left != left || _searchStatus.Padding.Right != right)
            {
                _searchStatus.Padding = new Padding(left, 0, right, 0);
            }
        }
    }
}

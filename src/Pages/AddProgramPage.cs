/*
 * A WinForms page for adding programs, built as three panes (left, middle, right). It supports
 * several ways of adding: a unified search across providers with a filterable, cached result grid;
 * a manual entry form; a share-data import; and a link-only form. The fields hold the shared state
 * of all these modes. This includes the cancellation source of the running operation, the current
 * search run and its cached or partial results, the prepared app dictionary, and layout
 * re-entrancy flags. The static index properties scan SourceOptions by flag, so the source list
 * can be reordered without changing index constants.
 */
namespace PortableManager.App.Pages
{
    public sealed partial class AddProgramPage : System.Windows.Forms.UserControl, INavigationPage
    {
        public string PageTitle { get { return "프로그램 추가"; } }

        public event System.EventHandler ProgramAdded;

        private const string UnifiedSearchIdleStatus = "프로그램 이름을 입력하고 Enter · GitHub / WinGet / Scoop / PortableApps / SourceForge / Chocolatey / FileHorse";
        internal const int GroupPreviewRows = 3;
        internal const string SearchNotesTitle = "일부 출처 정보";
        /// <summary>
        /// The format has a single {0} placeholder, so string.Format callers must pass exactly the
        /// provider name as the one argument.
        /// </summary>
        internal const string ProviderSearchHintFormat = "{0}에서 찾을 프로그램 이름을 검색하여 결과를 고르면, 다운로드 설정을 자동으로 준비합니다";
        internal const string AlternativeSourcesNote = "같은 프로그램이 WinGet / Scoop / GitHub / 공식 Website에 있으면 해당 출처를 우선 권장합니다.";

        private readonly Engine.IUpdaterEngine _engine;
        private readonly Infrastructure.ConfigRepository _repository;
        private Infrastructure.CategoryStore _categories;
        private readonly System.Windows.Forms.ListBox _sources;
        private readonly System.Windows.Forms.Panel _searchPanel;
        private readonly System.Windows.Forms.Panel _manualPanel;
        private readonly System.Windows.Forms.Panel _importPanel;
        private readonly Controls.FlatButton _importPaste;
        private readonly Controls.FlatButton _importFile;
        private readonly Controls.ThemedLabel _importStatus;
        private readonly Controls.ThemedLabel _middleTitle;
        private readonly Controls.ThemedLabel _middleDescription;
        private readonly System.Windows.Forms.TextBox _query;
        private readonly System.Windows.Forms.Button _search;
        private readonly System.Windows.Forms.DataGridView _results;
        private readonly System.Windows.Forms.Label _searchStatus;
        private readonly System.Windows.Forms.Button _prepare;
        private readonly Controls.ThemedLabel _manualGuide;
        private readonly System.Windows.Forms.TextBox _manualName;
        private readonly System.Windows.Forms.Button _manualCreate;
        private string _manualProviderValue;
        private readonly Controls.AppEditorControl _editor;
        private readonly Controls.ThemedLabel _editorTitle;
        private readonly System.Windows.Forms.Panel _purposeRow;
        private readonly Controls.SegmentedControl _purposeSwitch;
        private readonly System.Windows.Forms.Panel _purposeStack;
        private readonly Controls.FlatButton[] _purposeStackButtons;
        private string _purpose = "";
        private readonly Controls.Surface _leftPane;
        private readonly Controls.Surface _middlePane;
        private readonly Controls.Surface _rightPane;
        private readonly System.Windows.Forms.Panel _body;
        private bool _editingLayout;
        private bool _manualLaying;
        private bool _importLaying;
        private bool _manualModeShown;
        private bool _rightPaneShown;
        /// <summary>
        /// BusyForPageRebuild reports busy whenever this is non-null. Code that ends an operation
        /// must therefore set it back to null, or the page keeps reporting busy.
        /// </summary>
        private System.Threading.CancellationTokenSource _operationCancellation;
        private SearchRun _currentSearch;
        private bool _searchSecondClick;
        /// <summary>
        /// Holds the partial results currently displayed, separate from _currentSearch, which
        /// tracks the run itself.
        /// </summary>
        private ScopeResults _shownPartial;
        private int _searchRunIds;
        private string _resultAuth;
        private System.Collections.Generic.IDictionary<string, object> _preparedApp;
        private readonly Controls.OperationStatusPill _opStatus;
        private readonly System.Windows.Forms.ToolTip _sourceTip;
        private int _sourceTipIndex;
        private bool _manualNameEdited;
        private bool _settingManualName;
        private string _searchScope = "";
        private readonly Controls.FlatButton _manualFromSearch;
        private readonly Controls.FlatButton _backToSearch;
        private readonly Controls.ThemedLabel _prepareHint;
        private readonly System.Windows.Forms.DataGridViewTextBoxColumn _editionColumn;
        private readonly System.Windows.Forms.DataGridViewTextBoxColumn _nameColumn;
        /// <summary>
        /// Uses the default case-sensitive string comparer, unlike _expandedGroups. Scope keys that
        /// differ only in letter case are cached as separate entries.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, ScopeResults> _resultCache = new System.Collections.Generic.Dictionary<string, ScopeResults>();
        private readonly Controls.ProviderFilterStrip _filterStrip;
        private string _unifiedTab = "";
        /// <summary>
        /// Compared with OrdinalIgnoreCase, so group keys that differ only in case count as one
        /// expanded group.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _expandedGroups = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private string _expandedQuery;
        private readonly System.Windows.Forms.Label _searchInfo;
        private readonly System.Windows.Forms.ToolTip _searchTip;
        private readonly BlockedSearchGuide _blockedGuide;
        private readonly Controls.Surface _gridFrame;
        private string _blockedScope;

        internal const string LinkSourceValue = "LinkOnly";
        internal const string LinkModeTitle = "링크만 등록";
        internal const string LinkModeDescription = "단순히 링크만 열어 볼 항목들을 등록합니다";

        internal const string ImportSourceValue = "ShareImport";
        internal const string ImportPasteText = "클립보드의 설정 데이터 붙여넣기";
        internal const string ImportFileText = "파일에서 불러오기";

        private bool _suppressSourceChange;
        private bool _preparedFromManual;
        private bool _syncingName;
        private System.Windows.Forms.Panel _linkPanel;
        private System.Windows.Forms.TextBox _linkName;
        private System.Windows.Forms.TextBox _linkVersion;
        private System.Windows.Forms.TextBox _linkUrl;
        private Controls.FlatButton _linkAdd;
        private Controls.FlatButton _linkShowList;
        private Controls.ThemedLabel _linkStatus;
        private bool _linkModeShown;
        private bool _linkAdding;
        /// <summary>
        /// Collects entries added while the link mode is shown. _forgetAddedLinksHooked records
        /// whether the handler that clears it has already been attached, which avoids attaching it
        /// twice.
        /// </summary>
        private readonly System.Collections.Generic.List<string> _linksAddedSinceShown = new System.Collections.Generic.List<string>();
        private bool _forgetAddedLinksHooked;
        private bool _importModeShown;
        private bool _placingFilterStrip;
        private bool _fitFilterStripQueued;
        private bool _searchInfoShown;
        private string _searchInfoFull;
        private string _searchInfoShort;
        private bool _statusPaddingQueued;
        private bool _pendingTabSearch;
        private string _generatedInstallPath = "";
        private bool _leavePromptOpen;

        /// <summary>
        /// Mirrors the segmented control onto the stacked button column. Only the button whose
        /// position equals SelectedIndex is checked, and every other button is unchecked. If
        /// SelectedIndex is -1 or past the array end, all buttons end up unchecked. It returns
        /// early when the stacked buttons were never created.
        /// </summary>
        private void SyncPurposeStack()
        {
            if (_purposeStackButtons == null) { return; }
            for (int i = 0; i < _purposeStackButtons.Length; i++)
            {
                _purposeStackButtons[i].Checked = i == _purposeSwitch.SelectedIndex;
            }
        }

        /// <summary>
        /// False when the stack panel does not exist. WinForms Visible also reads false when any
        /// parent control is hidden, so this reports actual display rather than only the panel's
        /// own flag.
        /// </summary>
        internal bool PurposeStacked { get { return _purposeStack != null && _purposeStack.Visible; } }

        /// <summary>
        /// Joins the stacked button texts in array order with a pipe. For example, buttons "A" and
        /// "B" give "A|B". It returns an empty string when the stack was never built.
        /// </summary>
        internal string PurposeStackTexts
        {
            get
            {
                if (_purposeStackButtons == null) { return ""; }
                System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>();
                foreach (Controls.FlatButton button in _purposeStackButtons)
                {
                    texts.Add(button.Text);
                }
                return string.Join("|", texts.ToArray());
            }
        }

        internal bool BusyForPageRebuild { get { return _operationCancellation != null; } }

        /// <summary>
        /// Returns the index of the first source option flagged as link-only, scanning on every
        /// read. It returns -1 when none exists, so callers must check for -1 before indexing.
        /// </summary>
        private static int LinkSourceIndex
        {
            get
            {
                for (int i = 0; i < SourceOptions.Length; i++)
                {
                    if (SourceOptions[i].IsLink) { return i; }
                }
                return -1;
            }
        }

        /// <summary>
        /// Same scan as LinkSourceIndex but for the import option. It also returns -1 when absent.
        /// </summary>
        private static int ImportSourceIndex
        {
            get
            {
                for (int i = 0; i < SourceOptions.Length; i++)
                {
                    if (SourceOptions[i].IsImport) { return i; }
                }
                return -1;
            }
        }

        /// <summary>
        /// Returns the first option flagged as search. Unlike the link and import lookups, it falls
        /// back to 0 instead of -1, so the result is a valid index whenever SourceOptions is
        /// non-empty.
        /// </summary>
        private static int DefaultSourceIndex
        {
            get
            {
                for (int i = 0; i < SourceOptions.Length; i++)
                {
                    if (SourceOptions[i].IsSearch) { return i; }
                }
                return 0;
            }
        }

        /// <summary>
        /// Matches Value against "Website" with ordinal, case-sensitive equality. Without a match
        /// it falls back to DefaultSourceIndex. For example, if no option has that exact value, the
        /// first search option's index is returned, or 0 if there is no search option.
        /// </summary>
        private static int WebsiteSourceIndex
        {
            get
            {
                for (int i = 0; i < SourceOptions.Length; i++)
                {
                    if (SourceOptions[i].Value == "Website") { return i; }
                }
                return DefaultSourceIndex;
            }
        }
    }
}

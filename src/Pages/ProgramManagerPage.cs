/*
 * Declares part of a navigation page: a WinForms user control that lists programs and links and
 * runs version checks, updates, installer downloads and folder moves on them. The fields hold the
 * shared services, the header, action bar, status strip and progress panel controls, and the state
 * those operations share: list mode, filters, search text, pending order moves, last results and
 * the inactive-tab data. The static constructor fills fixed lookup tables once per type, before
 * any instance exists. Whether an update is in progress is always read live from one tracker, and
 * the current list is identified only by the _listPurpose string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Message for a list that has rows but shows none because the search, category or status
        /// filters hide them all; it tells the user that changing those filters brings the rows
        /// back.
        /// </summary>
        internal const string FilteredEmptyText = "조건에 맞는 프로그램이 없습니다.\r\n검색어 · 분류 · 상태 필터를 바꾸면 이 목록의 프로그램이 다시 보입니다.";
        /// <summary>
        /// Text placed before the description of the conditions currently in force when the list
        /// shows nothing.
        /// </summary>
        internal const string EmptyConditionPrefix = "표시중인 조건 : ";
        internal const string ShareMenuText = "이 프로그램의 설정 공유";
        internal const string ShareClipboardText = "설정을 클립보드로 복사";
        internal const string ShareFileText = "설정을 파일로 내보내기";
        /// <summary>
        /// Tooltip for the main-DB version toggle: the version column then comes from the main DB
        /// JSON file linked in settings, not from the version stored in each program's settings.
        /// </summary>
        internal const string DbVersionToggleTip = "설정 파일에 저장된 현재 버전이 아닌, 설정에서 연결한 메인DB.json 파일의 버전을 표시합니다";
        internal const string DbVersionToggleText = "메인 DB 버전 표시";
        internal const string ForceUpdateText = "강제 설치";
        internal const int ImmediateSearchLimit = 400;
        internal const string DbOffText = "현재 버전을 원래 표시로 되돌렸습니다.";
        /// <summary>
        /// Notice for lists where the main-DB version view does not apply; it says only the
        /// program-management and version-check lists use it and that this list keeps its usual
        /// version.
        /// </summary>
        const string DbNotHereText = "메인 DB 버전 표시는 프로그램 관리 · 버전 확인 전용 목록에만 적용됩니다. 이 목록은 원래 버전을 표시합니다.";
        internal const string FolderPathOnlyText = "경로만 변경";
        internal const string FolderMoveText = "경로 변경 후 파일까지 이동";
        /// <summary>
        /// Each of these tooltips pairs a target (managed install path or installer save folder)
        /// with a choice (default or picked folder) and a mode (change the path only, or also move
        /// files). They state what the user is promised, such as closing running programs first or
        /// rolling moved folders back on failure, so they must stay in step with what the move code
        /// does.
        /// </summary>
        internal const string ManagedDefaultOnlyTip = "설정의 설치 경로만 '기본 설치 폴더\\프로그램 이름'으로 바꿉니다. 실제 파일은 옮기지 않습니다.";
        internal const string ManagedDefaultMoveTip = "설치 경로를 '기본 설치 폴더\\프로그램 이름'으로 바꾸고 실제 폴더도 그곳으로 옮깁니다. 실행 중인 프로그램은 먼저 닫고, 옮길 곳에 파일이 있으면 옮기지 않으며, 실패하면 이미 옮긴 폴더도 되돌립니다.";
        internal const string ManagedCustomOnlyTip = "고른 폴더 아래로 설정의 설치 경로만 바꿉니다. 각 프로그램의 마지막 폴더 이름은 그대로입니다(실제 파일은 그대로).";
        internal const string ManagedCustomMoveTip = "고른 폴더 아래로 설치 경로를 바꾸고 실제 폴더도 옮깁니다(각 프로그램의 마지막 폴더 이름은 그대로). 적용 전에 모든 프로그램을 확인해 보여 주며, 실행 중인 프로그램은 먼저 닫습니다.";
        internal const string InstallerDefaultOnlyTip = "다음 다운로드부터 설치 파일을 기본 저장 폴더(Installers)에 저장합니다. 이미 받은 파일은 그대로 둡니다.";
        internal const string InstallerDefaultMoveTip = "설치 파일 저장 폴더를 기본 저장 폴더(Installers)로 바꾸고, 이 프로그램이 받은 것으로 확인된 설치 파일도 옮깁니다. 적용 전에 옮길 파일을 보여줍니다.";
        internal const string InstallerCustomOnlyTip = "다음 다운로드부터 설치 파일을 고른 폴더에 저장합니다. 이미 받은 파일은 그대로 둡니다.";
        internal const string InstallerCustomMoveTip = "설치 파일 저장 폴더를 고른 폴더로 바꾸고, 이 프로그램이 받은 것으로 확인된 설치 파일도 옮깁니다. 적용 전에 옮길 파일을 보여줍니다.";
        /// <summary>
        /// Short texts naming the parent folder in each of the four cases, default or picked, for
        /// install folders and installer save folders.
        /// </summary>
        internal const string ManagedDefaultParentText = "기본 설치 폴더로";
        internal const string ManagedCustomParentText = "설치 폴더를";
        internal const string InstallerDefaultParentText = "기본 저장 폴더로";
        internal const string InstallerCustomParentText = "저장 폴더를";
        /// <summary>
        /// Purpose string of the link list; the same value is also the fourth id in
        /// InactiveGroupIds, so links form their own group in the inactive tab.
        /// </summary>
        internal const string LinkListPurpose = "Links";
        internal const string LinkOpenSelectedText = "선택된 항목의 링크 열기";
        internal const string LinkOpenAllText = "전체 항목 링크 열기";
        internal const string LinkRegisterText = "링크 등록";
        internal const string LinkCopyVersionText = "버전 복사";
        internal const string SearchPopupTitle = "검색";
        internal const string SearchPopupOkText = "확인";
        /// <summary>
        /// Position of the inactive tab; InactiveListPurpose below is that tab's purpose string.
        /// </summary>
        internal const int InactiveTabIndex = 4;
        internal const string InactiveListPurpose = "Inactive";
        internal const string InactiveMenuText = "비활성";
        internal const string ActivateMenuText = "활성화";
        /// <summary>
        /// Tooltip for the inactive tab: the tab is read-only, runs no checks, installs, downloads
        /// or link opening, and its items return to their lists through the context menu's activate
        /// item.
        /// </summary>
        internal const string InactiveTabTip = "비활성으로 옮긴 프로그램과 링크입니다. 읽기 전용으로만 보여 주며 버전 확인 · 설치 · 다운로드 · 링크 열기는 하지 않습니다. 오른쪽 클릭 메뉴의 '활성화'로 원래 목록에 되돌립니다.";
        const string M = "M";
        const string V = "V";
        const string I = "I";
        /// <summary>
        /// Alternation of parameter-name shapes built from words such as token, secret, password,
        /// session, signature and many "...key", "...code" and vendor header forms. Its letter
        /// classes are lowercase only, so mixed-case input matches only if it is lowercased first
        /// or the pattern runs case-insensitively.
        /// </summary>
        const string SignInNamePattern = "(?:[a-z0-9_.%-]*(?:token|secret|signature|credential|passw(?:or)?d|passcode|pass[_.-]?phrase|session|sessid|jwt|hmac|ticket|nonce|verifier)(?:[_.-][a-z0-9_.%-]*|id|s)?|(?:[a-z0-9_.%-]*[_.-])?(?:x-)?(?:api|access|auth|secret|private|client|app|resource|license|sas|signing|download|dl|product|serial|subscription|user|aws|awsaccess|account|shared|sharedaccess|storage|master|consumer|oauth|enc|encryption|decryption|merchant|partner|licence|activation|registration|reg|cd|unlock|developer|dev|admin|service|customer|priv)[_-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|[a-z0-9_.%-]*(?:secret|private|access|api|signing|encryption|pass|session|token|login|install|secure|licen[cs]e)[_.-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|(?:access|activation|licen[cs]e|unlock|verification)[_-]?code|(?:x-)?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|key-pair-id|(?:[a-z0-9_.-]*[_.-])?sig|(?:o?auth[_-]?)?code|auth|authorization|pwd|pw|pass|torrent[_-]?pass|(?:x-)?sign|sid|t?otp|hdnts|hdnea|verify|x-goog-[a-z-]+|x-amz-[a-z-]+)";

        /// <summary>
        /// Services the page works through; the public constructor supplies only repository and
        /// engine, and the rest arrive through the longer overloads.
        /// </summary>
        readonly ConfigRepository _repository;
        readonly IUpdaterEngine _engine;
        readonly AppLibraryStore _store;
        readonly VersionCheckService _checks;
        readonly CategoryStore _categories;
        readonly IconCache _icons;
        readonly UiStateStore _uiState;
        readonly bool _ownsServices;
        readonly AppLibraryView _grid;
        readonly InspectorPanel _inspector;
        readonly SummaryPanel _summary;
        readonly AppEditorControl _editor;
        readonly ToolTip _toolTip;
        readonly Panel _header;
        readonly ThemedLabel _title;
        readonly ThemedLabel _countLabel;
        readonly FlatButton _categoryFilterButton;
        readonly SegmentedControl _statusFilter;
        readonly FlatButton _sortButton;
        readonly SegmentedControl _viewSwitch;
        readonly SearchBox _search;
        readonly ContextMenuStrip _categoryMenu;
        readonly ContextMenuStrip _sortMenu;
        readonly SegmentedControl _listSwitch;
        /// <summary>
        /// Purpose of the list on screen: an empty string marks the managed list and "Installer"
        /// the installer list, as IsManagedList and IsInstallerList test. It must hold a string
        /// before either is read, because IsManagedList reads Length directly.
        /// </summary>
        string _listPurpose;
        string _listEmptyText;
        StatusView _statusView;
        bool _settingStatusView;
        readonly Panel _actionBar;
        readonly FlatButton _selectAll;
        readonly ThemedLabel _selectionInfo;
        readonly FlatButton _checkVersion;
        readonly FlatButton _checkAllVersions;
        readonly FlatButton _update;
        readonly FlatButton _forceUpdate;
        readonly FlatButton _downloadInstallers;
        readonly FlatButton _edit;
        readonly FlatButton _more;
        readonly ContextMenuStrip _moreMenu;
        readonly ToolStripMenuItem _sortByName;
        readonly ToolStripMenuItem _backupSettings;
        readonly ToolStripMenuItem _restoreSettings;
        readonly FolderMenuItems _moreFolders;
        readonly ToolStripMenuItem _manageCategories;
        readonly ToolStripMenuItem _deleteRegistration;
        readonly FlatButton _selectUpdateCandidates;
        readonly FlatButton _selectErrors;
        readonly FlatButton _clearCheckResults;
        readonly Surface _statusStrip;
        readonly ThemedLabel _status;
        readonly ThemedLabel _statusRight;
        readonly ContextMenuStrip _managerMenu;
        readonly ToolStripMenuItem _ctxEdit;
        readonly ToolStripMenuItem _ctxOpenFolder;
        readonly ToolStripMenuItem _ctxOpenSource;
        readonly ToolStripMenuItem _ctxCheckVersion;
        readonly ToolStripMenuItem _ctxDownloadInstallers;
        readonly ToolStripMenuItem _ctxUpdate;
        readonly ToolStripMenuItem _ctxForceUpdate;
        readonly ToolStripMenuItem _ctxCategory;
        readonly ToolStripMenuItem _ctxSortByName;
        readonly FolderMenuItems _ctxFolders;
        readonly ToolStripMenuItem _ctxDeleteRegistration;
        readonly ToolStripMenuItem _ctxShare;
        readonly ToolStripMenuItem _ctxShareClipboard;
        readonly ToolStripMenuItem _ctxShareFile;
        readonly Panel _body;
        readonly OperationStatusPill _opStatus;
        readonly Surface _progressPanel;
        readonly System.Windows.Forms.Label _progressStatus;
        readonly System.Windows.Forms.Label _progressDetail;
        readonly ModernProgressBar _progressBar;
        readonly FlatButton _cancelUpdate;
        readonly FlatButton _viewResult;
        CancellationTokenSource _operationCancellation;
        AppItem _editingRow;
        AppItem _contextTargetRow;
        /// <summary>
        /// Sole source of the running state: _updateInProgress, HasActiveUpdate and
        /// HasActiveInstallerDownload all read its IsRunning, so no separate flag can drift out of
        /// step.
        /// </summary>
        readonly UpdateOperationTracker _updateTracker;
        UpdateBatchResult _lastBatchResult;
        Action<UpdateBatchResult> _resultPresenter;
        bool _gridLayoutActivated;
        bool _updateCapabilityChecked;
        bool _realUpdatesAllowed;
        string _updateLockReason;
        /// <summary>
        /// Order changes wait in this queue together with a worker-running flag and a debounce
        /// timer; a System.Windows.Forms.Timer raises Tick on the UI thread, so its handler may
        /// touch the controls.
        /// </summary>
        readonly Queue<OrderMove> _pendingOrderMoves;
        bool _orderSaveWorkerRunning;
        readonly System.Windows.Forms.Timer _orderSaveDebounce;
        bool _inspectorOpen;
        readonly MemoStore _memos;
        MemoViewWindow _memoView;
        int _memoClosedOutsideTick;
        bool _summaryAutoCollapsed;
        string _categoryFilterId;
        string _sortMode;
        bool _restoringState;
        string _actionBarLayoutKey;
        Dictionary<AppItem, CategoryInfo> _viewCategories;
        Dictionary<string, int> _viewCategoryRank;
        string _prunedIconKeys;
        /// <summary>
        /// Predicate held for the page's lifetime that reports whether dispatching work is blocked.
        /// </summary>
        readonly Func<bool> _dispatchBlocked;
        readonly ListSessionState _session;
        readonly CompletionSoundService _sound;
        readonly FlatButton _dbVersionToggle;
        bool _dbReadPending;
        /// <summary>
        /// Raised with a count and with a status text for listeners outside the page.
        /// </summary>
        public event Action<int> ActionableCountChanged;
        public event Action<string> StatusMessage;
        bool _storeNoticeShown;
        string _selectionInfoMeasuredText;
        int _selectionInfoMeasuredWidth;
        Font _selectionInfoWidestFont;
        int _selectionInfoWidest;
        Dictionary<FlatButton, string> _barTips;
        int _mainDbPresenceAnswered;
        bool _leavePromptOpen;
        Action _testEnded;
        /// <summary>
        /// Assigned once in the static constructor; see the list there.
        /// </summary>
        static readonly string[] EngineRecordFields;
        List<string> _lastInstallerLines;
        /// <summary>
        /// Combined with the tracker in HasActiveInstallerDownload: a download counts as active
        /// only while an operation runs and this flag marks the last one started as an installer
        /// download.
        /// </summary>
        bool _lastOperationWasInstaller;
        InstallerDownloadResult _lastInstallerResult;
        int _currentJobId;
        int _postUpdateChecksRunning;
        List<PendingPostCheck> _postUpdatePending;
        long _updateJobSequence;
        Dictionary<string, string> _updateJobBefore;
        List<AppItem> _orderBase;
        EventHandler _hookedHandler;
        FlatButton _linkRegister;
        bool _linkMode;
        LinkStore _links;
        CategoryStore _linkCategories;
        LinkListView _linkView;
        FlatButton _linkOpenSelected;
        FlatButton _linkOpenAll;
        ContextMenuStrip _linkMenu;
        ContextMenuStrip _linkMoreMenu;
        string _linkCategoryFilterId;
        string _linkSortMode;
        string _linkQuery;
        string _programQuery;
        bool _linkOpening;
        bool _inspectorShownBeforeLinks;
        bool _summaryShownBeforeLinks;
        string _programCue;
        CancellationTokenSource _linkOpenCancel;
        bool _searchPopupOpen;
        Keys _searchPopupClosingKey;
        bool _liveSearchWaiting;
        bool _inactiveMode;
        LinkListView _inactiveView;
        Surface _inactiveDetail;
        TextBox _inactiveDetailText;
        ContextMenuStrip _inactiveMenu;
        ToolStripMenuItem _ctxInactive;
        string _inactiveQuery;
        string _inactiveSortMode;
        /// <summary>
        /// Inactive programs and links, each kept in a dictionary keyed by string.
        /// </summary>
        readonly Dictionary<string, AppItem> _inactivePrograms;
        readonly Dictionary<string, LinkItem> _inactiveLinks;
        /// <summary>
        /// Parallel to InactiveGroupNames and InactiveGroupColors: the same index gives a group's
        /// id, caption and color, so all three must keep the same length and order.
        /// </summary>
        internal static readonly string[] InactiveGroupIds;
        static readonly string[] InactiveGroupNames;
        static readonly Color[] InactiveGroupColors;
        List<CategoryInfo> _inactiveGroups;

        /// <summary>
        /// One-element arrays naming a single source; the static constructor passes them as the
        /// sources argument of the setting fields.
        /// </summary>
        static readonly string[] Gh, Wg, Sc, Pa, Sf, Ws, Fh, Ch;
        #region 매핑
        /// <summary>
        /// Each map is a two-column table: column 0 holds the value as stored in settings and
        /// column 1 the label shown for it.
        /// </summary>
        static readonly string[,] WinGetTypeMap;
        static readonly string[,] WinGetScopeMap;
        static readonly string[,] AssetModeMap;
        static readonly string[,] GitHubVersionSourceMap;
        static readonly string[,] WebsiteVersionSourceMap;
        static readonly string[,] LinkKindMap;
        static readonly string[,] ChannelMap;
        static readonly string[,] ScopeMap;
        static readonly string[,] PasswordModeMap;
        static readonly string[,] PatchMap;

        /// <summary>
        /// Field lists for the read-only settings text, one array per editor section: source
        /// settings, extra Website helper keys, version rules, install management and installer
        /// download.
        /// </summary>
        static readonly SettingField[] SourceFields;

        static readonly SettingField[] WebsiteHelperFields;

        static readonly SettingField[] VersionFields;

        static readonly SettingField[] ManageFields;

        static readonly SettingField[] InstallerFields;

        string _uncertainChangeNote;
        #endregion

        /// <summary>
        /// Builds the fixed tables: the inactive tab's groups and the read-only settings view of
        /// InactiveSettingsText. Captions and choice texts are the editor's own (AppEditorControl),
        /// so a stored setting reads the same here as where it is edited. A map turns a stored
        /// choice value into its label; a blank value is never listed.
        /// </summary>
        static ProgramManagerPage()
        {
            // Index order is the inactive list's group order and the purpose mapping of
            // ApplyInactiveView: managed, version-only, installer, then links.
            InactiveGroupIds = new[] { "Manage", AppPurposes.VersionOnly, AppPurposes.Installer, LinkListPurpose };
            // Captions in the same order as the ids: the three program lists take their labels
            // from AppPurposes.ListLabel, and links get a fixed caption.
            InactiveGroupNames = new[] { AppPurposes.ListLabel(AppPurposes.Manage), AppPurposes.ListLabel(AppPurposes.VersionOnly), AppPurposes.ListLabel(AppPurposes.Installer), "링크" };
            // The first four palette colors, one per group; the palette must have at least four
            // entries or this throws and the type fails to initialize.
            InactiveGroupColors = new[] { Theme.CategoryPalette[0], Theme.CategoryPalette[1], Theme.CategoryPalette[2], Theme.CategoryPalette[3] };
            // The fields the engine owns (the engine keeps the same list): saveExistingApp sends their loaded
            // values as Base, and the stored value wins wherever an update changed it meanwhile.
            EngineRecordFields = new[] { "Id", "CurrentVersion", "LastTransactionId", "LastUpdateUtc", "ReleaseId", "AssetFingerprint", "SelectorFingerprint", "SelectorChange", "ETag", "SourceVersion", "RollbackPath", "InstalledManifest", "ExternalInstall", "Inactive", "InactiveUtc", "LegacyVersionCapture", "ArchivePasswordProtected", "LastDownloadVersion" };

            // Each array holds the source name that the matching fields in SourceFields belong to.
            Gh = new[] { "GitHub" };
            Wg = new[] { "WinGet" };
            Sc = new[] { "Scoop" };
            Pa = new[] { "PortableApps" };
            Sf = new[] { "SourceForge" };
            Ws = new[] { "Website" };
            Fh = new[] { "FileHorse" };
            Ch = new[] { "Chocolatey" };

            // Example: a stored installer type "nullsoft" reads through row 4 as "NSIS", and
            // "machine" in WinGetScopeMap reads as "컴퓨터".
            WinGetTypeMap = new[,] { { "zip", "ZIP" }, { "inno", "Inno Setup" }, { "wix", "WiX" }, { "msi", "MSI" }, { "nullsoft", "NSIS" }, { "exe", "EXE" }, { "burn", "Burn" }, { "msix", "MSIX" }, { "portable", "Portable" } };
            WinGetScopeMap = new[,] { { "user", "사용자" }, { "machine", "컴퓨터" } };
            AssetModeMap = new[,] { { "Wildcard", "와일드카드 (쉬운 방식 · 권장)" }, { "Regex", "정규식" } };
            GitHubVersionSourceMap = new[,] { { "FileName", "고른 파일 이름" }, { "ReleaseNotes", "릴리스 설명의 고른 파일 줄" } };
            WebsiteVersionSourceMap = new[,] { { "FileName", "파일명에서 추출 (기존 방식)" }, { "PageText", "페이지 본문에서 추출" } };
            LinkKindMap = new[,] { { "Click", "다운로드 버튼을 눌러 파일 주소 확인" }, { "Form", "다운로드 폼 제출" } };
            // ChannelMap and ScopeMap each have a single row, so only "Stable" and "Link" have
            // labels in them.
            ChannelMap = new[,] { { "Stable", "안정판만" } };
            ScopeMap = new[,] { { "Link", "고른 링크의 자리(행 · 묶음 · 구역)" } };
            PasswordModeMap = new[,] { { "Page", "공식 페이지의 공개 암호 사용" }, { "Stored", "직접 입력한 암호 (이 PC에 보호 저장)" } };
            // Built from the editor's own constants, so the patch value and its label match what
            // AppEditorControl shows.
            PatchMap = new[,] { { AppEditorControl.ProgramPatchAimp, AppEditorControl.ProgramPatchAimpLabel } };

            // Grouped by source in the order GitHub, WinGet, Scoop, PortableApps, SourceForge,
            // Website, FileHorse, Chocolatey, and each entry names its source through the
            // one-element arrays above.
            SourceFields = new[]
            {
                F("Repo", "GitHub 저장소", sources: Gh),
                F("IncludePreRelease", "프리릴리스 포함", kind: "b", sources: Gh),
                F("AssetPatternMode", "파일 선택 규칙 방식", M + I, sources: Gh, map: AssetModeMap),
                F("AssetRegex", "파일 선택 규칙", M + I, "lines", Gh),
                F("ExcludeRegex", "제외할 파일 규칙", M + I, sources: Gh),
                F("SelectHighestAssetVersion", "여러 파일 중 파일명 버전이 가장 높은 항목 선택", M + I, "b", Gh),
                F("WinGetPackageId", "프로그램 ID", sources: Wg),
                F("WinGetArchitecture", "아키텍처", sources: Wg),
                F("WinGetInstallerType", "설치 파일 형식", sources: Wg, map: WinGetTypeMap),
                F("WinGetScope", "설치 범위", sources: Wg, map: WinGetScopeMap),
                F("WinGetLocale", "언어/로캘", sources: Wg),
                F("ScoopBucket", "Bucket", sources: Sc),
                F("ScoopBucketRepo", "Bucket 저장소", sources: Sc),
                F("ScoopManifest", "Scoop 패키지 이름 (manifest)", sources: Sc),
                F("ScoopArchitecture", "아키텍처", sources: Sc),
                F("PortableAppsFolder", "프로그램 폴더 이름", sources: Pa),
                F("PortableAppsFilePrefix", "파일 이름 접두어", sources: Pa),
                F("PortableAppsAllowOnlineInstaller", "온라인 설치형 패키지 허용", kind: "b", sources: Pa),
                F("SourceForgeProject", "프로젝트 주소 또는 ID", sources: Sf),
                F("SourceForgePath", "프로젝트 하위 경로", sources: Sf),
                F("SourceForgeFileRegex", "다운로드 파일 규칙", sources: Sf),
                F("SourceForgeFolderVersionRegex", "폴더 버전 읽기 규칙", sources: Sf),
                F("WebsitePageUrl", "다운로드 페이지 주소", sources: Ws),
                F("WebsiteVersionPageUrl", "버전 확인 페이지 주소 (선택)", sources: Ws),
                F("WebsiteVersionSource", "버전 찾기 방식", sources: Ws, map: WebsiteVersionSourceMap),
                F("WebsiteVersionRegex", "버전 찾기 규칙", sources: Ws),
                F("WebsiteFileRegex", "다운로드 파일 규칙", M + I, sources: Ws),
                F("WebsiteLinkText", "다운로드 링크의 글자", M + I, sources: Ws),
                F("WebsiteLinkQueryName", "주소의 항목 이름", M + I, sources: Ws),
                F("WebsiteLinkQueryValue", "주소 항목의 값 조건", M + I, sources: Ws),
                F("WebsiteHrefRegex", "다운로드 주소 조건 (고급)", M + I, sources: Ws),
                F("WebsiteDownloadFileName", AppEditorControl.DownloadFileNameCaption, M + I, sources: Ws),
                F("WebsiteAllowedHosts", "다운로드를 허용할 서버", M + I, sources: Ws),
                F("FileHorsePageUrl", "FileHorse 페이지 주소", sources: Fh),
                F("FileHorseVersionRegex", "FileHorse 버전 읽기 규칙", sources: Fh),
                F("FileHorseOfficialPageUrl", "공식 다운로드 페이지", sources: Fh),
                F("FileHorseOfficialHrefRegex", "공식 다운로드 링크 규칙", sources: Fh),
                F("FileHorseOfficialAllowedHosts", "공식 다운로드 허용 호스트", sources: Fh),
                F("FileHorseDownloadFileName", "저장할 파일 이름", sources: Fh),
                F("ChocolateyPackageId", "프로그램 ID", sources: Ch),
                F("ChocolateyPayloadPath", "패키지 내부 파일 경로", sources: Ch),
                F("ChocolateyPreferCliQuery", "설치된 Chocolatey CLI가 있으면 메타데이터 조회에 우선 사용", kind: "b", sources: Ch),
            };

            // The keys the Website helper writes that have no field in the editor
            // (AppEditorControl.WebsiteExtraFieldNames), captioned as the helper's preview names them.
            WebsiteHelperFields = new[]
            {
                F("WebsiteLinkContext", "링크 연결 단어"),
                F("WebsiteLinkChannel", "채널", map: ChannelMap),
                F("WebsiteVersionScope", "버전 읽는 곳", map: ScopeMap),
                F("WebsiteLinkOwnWords", "링크 자체의 단어"),
                F("WebsiteLinkKind", "다운로드 링크 방식", map: LinkKindMap),
                F("WebsiteRenderPage", "다운로드 페이지를 브라우저로 그려서 읽기", kind: "b"),
                F("WebsiteVersionPageRender", "버전 확인 페이지를 브라우저로 그려서 읽기", kind: "b"),
                F("WebsiteStepHrefRegex", "중간 페이지의 링크 규칙"),
                F("WebsiteStepFileRegex", "중간 페이지의 파일 규칙"),
                F("WebsiteStepKind", "중간 페이지의 링크 방식", map: LinkKindMap),
                F("WebsiteStep2HrefRegex", "두 번째 중간 페이지의 링크 규칙"),
                F("WebsiteStep2FileRegex", "두 번째 중간 페이지의 파일 규칙"),
                F("WebsiteStep2Kind", "두 번째 중간 페이지의 링크 방식", map: LinkKindMap),
                F("WebsiteClickNextRegex", "다음 페이지 버튼 규칙"),
                F("WebsiteClickNext2Regex", "그다음 페이지 버튼 규칙"),
                F("WebsiteAllowedHostFamilies", "번호가 바뀌는 서버 묶음 (동의함)"),
                F("WebsiteProductAlias", "제품의 다른 이름"),
            };

            // The editor's "버전 규칙" section.
            VersionFields = new[]
            {
                F("VersionRange", "버전 범위"),
                F("GitHubVersionSource", "버전 근거", map: GitHubVersionSourceMap),
                F("VersionRegex", "버전 읽기 규칙"),
                F("UseExeVersion", "exe 내부 버전 사용", kind: "b"),
                F("VersionExePath", "버전 확인 EXE 상대경로"),
            };

            // The editor's "설치 폴더", "설치 동작" and "추가 옵션" sections; the install mode and
            // the rename pair are written by InactiveSettingsText itself.
            ManageFields = new[]
            {
                F("InstallPath", "설치 경로"),
                F("InstallerExtract", AppEditorControl.ExtractExtraCaption, kind: "b"),
                F("CleanInstall", "클린 설치", kind: "b"),
                F("PreserveItems", "보존할 폴더/파일", kind: "l"),
                F("DeleteItems", "삭제할 폴더/파일", kind: "l"),
                F("ArchiveDuplicateChoice", "중복 파일 처리 설정", kind: "lines"),
                F("MoveDirUp", "압축 해제 후 하위 폴더 1단 올리기", kind: "b"),
                F("PromoteFolder", "올릴 폴더"),
                F("ExpectedFiles", "설치 뒤 확인 파일", kind: "l"),
                F("ArchivePasswordMode", "압축 파일 암호", map: PasswordModeMap),
                F("CreateFolders", "필요 폴더 생성"),
                F("AllowDowngrade", "낮은 버전 설치 허용", kind: "b"),
                F("PortablePrepare", AppEditorControl.ProgramPatchCaption, map: PatchMap),
            };

            // The editor's "설치판 다운로드" section.
            InstallerFields = new[]
            {
                F("DownloadFolder", "다운로드 저장 폴더"),
                F("InstallerNoVersion", "버전 없이 파일만 받기", kind: "b"),
            };
        }

        /// <summary>
        /// Imports user32 GetFocus, which returns the handle of the window that has keyboard focus
        /// if it belongs to the calling thread's message queue, and a null handle otherwise.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        static extern IntPtr GetFocusedHandle();

        /// <summary>
        /// Title for navigation; it is the same whichever list or tab is showing.
        /// </summary>
        public string PageTitle
        {
            get
            {
                return "프로그램";
            }
        }

        /// <summary>
        /// True whenever the tracker runs anything, installer downloads included, so it is always
        /// true when HasActiveInstallerDownload is.
        /// </summary>
        public bool HasActiveUpdate
        {
            get
            {
                return _updateInProgress;
            }
        }

        /// <summary>
        /// Narrows HasActiveUpdate to the case where the running operation was started as an
        /// installer download.
        /// </summary>
        public bool HasActiveInstallerDownload
        {
            get
            {
                return _updateInProgress && _lastOperationWasInstaller;
            }
        }

        /// <summary>
        /// True only for an empty purpose string, which is how the managed list is marked.
        /// </summary>
        private bool IsManagedList
        {
            get
            {
                return _listPurpose.Length == 0;
            }
        }

        /// <summary>
        /// Ordinal and case-sensitive comparison: only the exact string "Installer" counts, so
        /// "installer" would not match.
        /// </summary>
        private bool IsInstallerList
        {
            get
            {
                return string.Equals(_listPurpose, "Installer", StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Property with a field-style name; every read asks the tracker again, so there is no
        /// stored value to reset.
        /// </summary>
        private bool _updateInProgress
        {
            get
            {
                return _updateTracker.IsRunning;
            }
        }

        /// <summary>
        /// Settable source of the engine's capability response, held here so the capability query
        /// can be supplied from outside the page.
        /// </summary>
        internal Func<Task<EngineResponse>> CapabilitySource { get; set; }

        /// <summary>
        /// Public entry point: it takes only the repository and engine and passes null for store,
        /// checks, categories, icons and UI state to the longer overload.
        /// </summary>
        public ProgramManagerPage(ConfigRepository repository, IUpdaterEngine engine) : this(repository, engine, null, null, null, null, null)
        {
        }

        /// <summary>
        /// Forwards its seven arguments to the nine-argument overload, adding null for the last
        /// two.
        /// </summary>
        internal ProgramManagerPage(ConfigRepository repository, IUpdaterEngine engine, AppLibraryStore store, VersionCheckService checks, CategoryStore categories, IconCache icons, UiStateStore uiState) : this(repository, engine, store, checks, categories, icons, uiState, null, null)
        {
        }
    }
}

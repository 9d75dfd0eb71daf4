/*
 * Builds a resizable helper window for one program's official web page and connects each of its
 * controls to handlers. The window does no fetching itself: page analysis and file previews go
 * through the two delegates passed to the constructor, and the optional ones (version page,
 * channel, phrase rule and the analyze request) go through settable properties. The constructor
 * first fills every string field with an empty string and creates the lists. It then builds all
 * the controls, wires their events only after every control exists, and last sets the first combo
 * selections and runs the layout updates. The other members here handle state that callers set and
 * read around the dialog: the list of items to delete (copied on the way in and out), the archive
 * duplicate choices merged one key at a time, the purpose that drives the layout, and the
 * next-step text for installer files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        private const int CustomChoiceIndex = 5;
        internal const string PhraseChoiceLabel = "붙여넣은 문구로 만든 규칙";
        internal const string VersionMethodHint = "보통 자동으로 찾습니다. 잘못된 버전이 선택됐을 때 바꾸세요.";
        /// <summary>
        /// The text shows the .NET named-group syntax (?&lt;version&gt;...), which tells the user
        /// how to mark the part of a custom rule that holds the version number.
        /// </summary>
        internal const string CustomRuleTip = "페이지의 버전 문구에서 버전 숫자를 찾는 규칙을 직접 적는 고급 칸입니다. 보통은 '버전 문구 붙여넣기'로 사이트의 문구를 붙여 넣으면 규칙이 만들어지므로 이 칸은 비워 두세요. 직접 적을 때는 버전 숫자 자리를 (?<version>...)으로 표시합니다.";
        internal const string VersionOnlyMethodHint = "버전 확인 전용은 페이지에 적힌 버전 문구로 버전을 읽습니다(파일 이름 · 링크 글자로는 읽지 않음). 쓸 문구는 아래 목록에서 고르고, 맞는 문구가 없으면 버전 문구를 붙여넣거나 버전이 적힌 다른 페이지를 지정하세요.";
        internal const string ManualLinkHint = "목록에 없는 파일은 사이트 다운로드 버튼의 링크 주소를 복사해 넣으세요(이 페이지에 있는 링크만 적용할 수 있음).";
        internal const string VersionPageHint = "현재 페이지에 버전이 없으면 소식·업데이트 내역 페이지 주소를 넣으세요.";
        internal const string ChangedNeedsTest = "설정이 바뀌어 다시 확인이 필요합니다";
        internal const string HttpNotice = "HTTPS 사이트가 없어, 이 프로그램에 HTTP 페이지 접근도 허용합니다. HTTP는 링크 변조 여부에 대해 보장하지 않습니다.";
        private const string HostBlockerPrefix = "허용하지 않은 다운로드 호스트";
        /// <summary>
        /// The same text appears under the range box, so the example matches the input the range
        /// row accepts: "6" keeps only the 6 series, "6.4" only 6.4, "6~7" both the 6 and 7 series,
        /// and an empty box sets no limit.
        /// </summary>
        internal const string RangeExample = "예: 6 → 6 계열만 · 6.4 → 6.4 계열만 · 6~7 → 6 · 7 계열 · 비우면 제한 없음";
        /// <summary>
        /// These two guide keys are plain ASCII identifiers. Unlike the Korean constants around
        /// them, they are never shown to the user.
        /// </summary>
        private const string GuideNoVersion = "NoVersion";
        private const string GuidePassed = "Passed";
        // 호흡 주기(초).
        internal const double BreathSeconds = 2.4;
        /// <summary>
        /// Both periods are in seconds. With the effects timer ticking every 40 ms, one 2.4 s
        /// breath spans 60 ticks and one 0.8 s pulse spans 20 ticks.
        /// </summary>
        internal const double PulseSeconds = 0.8;
        // 쉬운 사용자 흐름의 다음 행동.
        internal const string NextPickFile = "받을 파일을 목록에서 고른 뒤 [시험]을 클릭하세요.";
        /// <summary>
        /// The next-action lines are internal, so other classes can refer to the exact wording that
        /// guides the simple flow.
        /// </summary>
        internal const string NextTestFile = "선택한 파일을 확인하려면 [시험]을 클릭하세요.";
        internal const string NextTestVersionOnly = "고른 버전 문구로 확인하려면 [시험]을 클릭하세요.";
        internal const string NextPickStatement = "쓸 버전 문구를 목록에서 고른 뒤 [시험]을 클릭하세요.";
        internal const string NextRetest = "설정이 바뀌었습니다. [시험]을 다시 클릭하세요.";
        internal const string NextReanalyze = "주소가 바뀌었습니다. [분석]을 다시 클릭하세요.";
        /// <summary>
        /// This fixed text always names both installer buttons. InstallerNextLine builds a similar
        /// line from the current extract label and also covers the case where the purpose switch is
        /// not allowed.
        /// </summary>
        internal const string NextInstaller = "설치 파일입니다. 파일만 받으려면 [설치판 다운로드 목록에 등록], 풀어서 사용할 수 있는지 확인하려면 [EXE 추출 가능 여부 확인]을 클릭하세요.";
        /// <summary>
        /// The text has no final period, so it can be reused: the extract button's tooltip appends
        /// one.
        /// </summary>
        internal const string ExtractTrialEffect = "확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다";
        internal const string NextApply = "확인이 끝났습니다. [적용]을 클릭하면 이 설정을 편집 화면의 Website 세부 설정에 넣습니다. 편집 화면에서 저장해야 반영됩니다.";
        internal const string NextApplyVersionOnly = "버전 확인이 끝났습니다. [적용]을 클릭하세요.";
        internal const string NextNoVersion = "이 페이지에서 프로그램 버전을 찾지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하거나, 버전 확인 방법을 선택하세요.";
        internal const string NextNoVersionVersionOnly = "이 페이지에서 프로그램 버전을 찾지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하세요.";
        private const float StillEmphasis = 0.7f;
        /// <summary>
        /// The analyze delegate receives the page address, a progress sink and a cancellation
        /// token. The dialog reports its result and does no network work itself.
        /// </summary>
        private readonly Func<string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperAnalysis>> _analyze;
        /// <summary>
        /// The preview delegate takes a request object instead of a bare address, so the file,
        /// version method and other choices travel to it together.
        /// </summary>
        private readonly Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPreview>> _preview;
        private readonly TextBox _url;
        private readonly FlatButton _analyzeButton;
        private readonly FlatButton _stopButton;
        /// <summary>
        /// Ticks once per second and raises OnBusyStatusClick. It is not started here.
        /// </summary>
        private readonly System.Windows.Forms.Timer _busyTimer;
        /// <summary>
        /// The constructor does not create this, so it stays null until a busy operation sets one.
        /// </summary>
        private CancellationTokenSource _stop;
        private DateTime _busySince;
        private string _busyText;
        private string _progressText;
        private readonly string _programName;
        private string _renameTo;
        private readonly Panel _nameRow;
        private readonly Label _nameText;
        private readonly FlatButton _nameSwitch;
        private bool _nameShown;
        private readonly Label _summary;
        private readonly Panel _gitHubRow;
        private readonly Label _gitHubText;
        private readonly FlatButton _gitHubSwitch;
        private readonly CheckBox _allLinks;
        private readonly ListView _list;
        private readonly ComboBox _versionChoice;
        private readonly CheckBox _advanced;
        private readonly Label _customLabel;
        private readonly TextBox _customRegex;
        private readonly TextBox _manualHref;
        private readonly FlatButton _test;
        private readonly TextBox _previewText;
        private readonly StatusToneLabel _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _cancel;
        private readonly SplitContainer _split;
        private readonly Panel _choicePanel;
        private readonly Label _choiceLabel;
        private readonly Label _manualLabel;
        /// <summary>
        /// The extra allowed hosts and their families start empty and are filled only through the
        /// dialog.
        /// </summary>
        private readonly List<string> _extraHosts;
        private readonly List<string> _extraHostFamilies;
        private readonly FlatButton _openHostRow;
        private readonly Label _hostLabel;
        private readonly TextBox _hostInput;
        private readonly FlatButton _hostAllow;
        private readonly Label _hostNote;
        private readonly Label _hostListLabel;
        private readonly ComboBox _hostRemoveChoice;
        private readonly FlatButton _hostRemove;
        private bool _hostRowOpen;
        private readonly List<string> _pendingHosts;
        private string _pendingHostFile;
        private string _hostAllowedNow;
        private string _hostUnsafeReason;
        /// <summary>
        /// The analysis, the last preview and its key are not set by the constructor. The two
        /// objects start null and the key starts empty.
        /// </summary>
        private WebsiteHelperAnalysis _analysisData;
        private WebsiteHelperPreview _lastPreview;
        private string _lastPreviewKey;
        private readonly Label _versionPageLabel;
        private readonly TextBox _versionPageUrl;
        private readonly FlatButton _versionPageFind;
        private readonly ComboBox _versionPageChoice;
        private WebsiteHelperVersionPage _versionPage;
        private string _versionPageChannel;
        private readonly Label _passwordLabel;
        private readonly ComboBox _passwordChoice;
        private readonly TextBox _passwordInput;
        private readonly Label _extractText;
        private readonly FlatButton _downloadOnly;
        private readonly FlatButton _extractTry;
        private readonly FlatButton _aimpPortableTry;
        private readonly Label _aimpPortableText;
        private bool _aimpRowShown;
        private readonly FlatButton _otherFile;
        private string _installerChoice;
        private bool _aimpPortablePressed;
        private string _archiveDuplicateChoice;
        /// <summary>
        /// Holds the caller's list of items to delete. Null means the caller supplied none, and
        /// ResetDuplicateDecisions then leaves it alone.
        /// </summary>
        private List<string> _deleteItemsNow;
        /// <summary>
        /// Records only the entries this dialog appended to _deleteItemsNow, so a reset can take
        /// them back out without touching the caller's own entries.
        /// </summary>
        private readonly List<string> _deleteItemsAdded;
        private string _channelChoice;
        private string _guideChannel;
        private bool _productConfirmed;
        private string _purposeNow;
        private bool _passwordRowShown;
        private bool _extractRowShown;
        private string _releaseTypeChoice;
        private bool _versionBasisConfirmed;
        private bool _releaseTypeRowShown;
        private bool _settingReleaseType;
        private readonly Label _releaseTypeLabel;
        private readonly ComboBox _releaseTypeCombo;
        private readonly Label _releaseTypeHint;
        private readonly FlatButton _openRange;
        private readonly Label _rangeLabel;
        private readonly TextBox _rangeInput;
        private readonly Label _rangeHint;
        private bool _rangeOpen;
        private bool _rangeTouched;
        private bool _settingRange;
        private string _rangeFrom;
        private readonly Panel _entryRow;
        private readonly Label _entryText;
        private readonly FlatButton _entryButton;
        private bool _entryShown;
        private readonly HelperStepStrip _steps;
        private readonly Label _choiceHint;
        private readonly Label _versionResult;
        private readonly FlatButton _pastePhrase;
        private readonly FlatButton _openVersionPage;
        private readonly FlatButton _openManualLink;
        private readonly Label _versionPageHint;
        private readonly Label _manualHint;
        private readonly Label _testHint;
        private readonly Panel _guidePanel;
        private readonly Label _guideText;
        /// <summary>
        /// The four guide buttons and _guideActions share one index: button i runs action i.
        /// </summary>
        private readonly FlatButton[] _guideButtons;
        private readonly string[] _guideActions;
        private string _guideMainText;
        private string[] _guideMainActions;
        private readonly List<string> _guideOtherWays;
        private readonly List<string> _guideTried;
        private string _guideTriedFor;
        private GuideSnapshot _guideSnapshot;
        private readonly OperationStatusPill _opStatus;
        private readonly SplitContainer _mainSplit;
        private readonly Panel _detailHost;
        private readonly Label _detailTitle;
        private readonly Label _detailStatus;
        private readonly Panel _detailProviderRow;
        private readonly Label _detailProviderText;
        private readonly FlatButton _detailProviderButton;
        private string _detailProviderKind;
        private string _detailProviderId;
        private bool _mainSplitMoved;
        private bool _mainSplitDragging;
        private bool _applyingMainSplit;
        private bool _splitDragging;
        private readonly System.Windows.Forms.ToolTip _helperTip;
        private bool _versionPageOpen;
        private bool _manualOpen;
        private bool _guideShown;
        private bool _testedOnce;
        private WebsiteHelperPhraseResult _phraseRule;
        private string _phrasePageUrl;
        private bool _busy;
        private bool _populating;
        private readonly HelperBusyPanel _centerBusy;
        private readonly System.Windows.Forms.Timer _fxTimer;
        private readonly List<FlatButton> _breathing;
        private readonly Surface _listFrame;
        private readonly Panel _footer;
        private DateTime _fxStart;
        private DateTime _pulseStart;
        private bool _keepCenter;
        private string _guideKind;
        private string _alternativeChosen;
        private bool _resultOutdated;
        private string _analyzedUrl;
        private string _nextAction;
        private string _testHintDefault;
        private string _extractLabel;
        private readonly Panel _body;
        private readonly Panel _header;
        private readonly ThemedLabel _urlLabel;
        private readonly Panel _summaryPanel;
        private readonly Panel _filterRow;
        private bool _gitHubShown;
        private bool _splitMoved;
        private bool _applyingSplit;
        private string _noVersionLine;
        private int _answerGeneration;
        private int _centerShownCount;
        private bool _versionPageChoiceShown;

        /// <summary>
        /// Builds the helper window: the address row on top, the work area (steps, summary,
        /// provider / name / filter / entry rows, then the file list over the version choice area)
        /// beside the result area, and the status and buttons at the bottom. Nothing is requested
        /// until '분석' is pressed.
        /// </summary>
        public WebsiteHelperDialog(string pageUrl, string programName,
            Func<string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperAnalysis>> analyze,
            Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPreview>> preview)
        {
            // Both delegates are stored as given. The other delegates are properties the caller
            // may set after construction.
            _analyze = analyze;
            _preview = preview;
            // A null program name becomes empty, so the title test below can read Length directly.
            _programName = programName ?? "";
            // Every string field starts empty rather than null, so later comparisons and
            // concatenations need no null checks.
            _renameTo = "";
            _purposeNow = "";
            _installerChoice = "";
            _archiveDuplicateChoice = "";
            _channelChoice = "";
            _guideChannel = "";
            _releaseTypeChoice = "";
            _rangeFrom = "";
            _pendingHostFile = "";
            _hostAllowedNow = "";
            _hostUnsafeReason = "";
            _lastPreviewKey = "";
            _detailProviderKind = "";
            _detailProviderId = "";
            _phrasePageUrl = "";
            _guideKind = "";
            _guideTriedFor = "";
            _alternativeChosen = "";
            _analyzedUrl = "";
            _nextAction = "";
            _testHintDefault = "";
            _noVersionLine = "";
            _busyText = "";
            _progressText = "";
            // Set before the extract button is built further down, so the button text and the text
            // from InstallerNextLine use the same label.
            _extractLabel = "EXE 추출 가능 여부 확인";
            _extraHosts = new List<string>();
            _extraHostFamilies = new List<string>();
            _pendingHosts = new List<string>();
            _deleteItemsAdded = new List<string>();
            _guideOtherWays = new List<string>();
            _guideTried = new List<string>();
            _breathing = new List<FlatButton>();

            // For a program named "Demo" the title becomes "Website 설정 도우미 · Demo". With an empty
            // name, neither the separator nor a name is added.
            Text = "Website 설정 도우미" + (_programName.Length > 0 ? " · " + _programName : "");
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1200, 780);
            MinimumSize = Theme.S(760, 560);
            _helperTip = UiKit.CreateToolTip();
            // The header and footer Resize lambdas capture this value, so both edges use the same
            // margin.
            int pad = Theme.S(16);

            // ── address row
            _header = new Panel { Dock = DockStyle.Top, Height = Theme.S(56), BackColor = Theme.Background };
            _urlLabel = new ThemedLabel { Text = "공식 페이지 주소", Role = "strong", AutoSize = true, UseMnemonic = false };
            // A null address becomes empty, and surrounding spaces are trimmed before the box
            // shows it.
            _url = new TextBox { Font = Theme.BodyFont, Text = (pageUrl ?? "").Trim() };
            _analyzeButton = new FlatButton("분석", ButtonVariant.Primary, Glyph.Search);
            _helperTip.SetToolTip(_analyzeButton, "페이지와 링크를 읽기만 합니다 (온라인 확인 · 파일은 받지 않음 · 저장 안 함).");
            // Takes the same right-aligned slot as the analyze button (see the header Resize
            // handler) and starts hidden.
            _stopButton = new FlatButton("중지", ButtonVariant.Secondary, Glyph.Stop) { Visible = false };
            _header.Controls.AddRange(new Control[] { _urlLabel, _url, _analyzeButton, _stopButton });
            // Taking pad as 16 and Theme.S(8) as 8: in a 1200-wide header, an 80-wide analyze
            // button lands at x=1104. If the label ends at x=130, the address box starts at 138
            // and is 1104-8-130-8 = 958 wide, so it ends 8 short of the button.
            _header.Resize += delegate
            {
                int y = (_header.Height - _analyzeButton.Height) / 2;
                _analyzeButton.Location = new Point(_header.ClientSize.Width - pad - _analyzeButton.Width, y);
                _stopButton.Location = new Point(_header.ClientSize.Width - pad - _stopButton.Width, y);
                // Uses whichever button starts further left, so the box clears the wider of the
                // two, even the hidden one.
                int buttonLeft = Math.Min(_analyzeButton.Left, _stopButton.Left);
                _urlLabel.Location = new Point(pad, (_header.Height - _urlLabel.Height) / 2);
                // When space runs short, the Theme.S(120) floor wins over the gap to the buttons.
                _url.SetBounds(_urlLabel.Right + Theme.S(8), (_header.Height - _url.Height) / 2,
                    Math.Max(Theme.S(120), buttonLeft - Theme.S(8) - _urlLabel.Right - Theme.S(8)), _url.Height);
            };

            // ── work area (left or top): steps, summary and the optional rows above the list
            _steps = new HelperStepStrip { Dock = DockStyle.Top };
            _summaryPanel = new Panel { Dock = DockStyle.Top, Height = Theme.S(54), Padding = Theme.P(16, 4, 16, 4), BackColor = Theme.Background };
            _summary = new Label
            {
                Dock = DockStyle.Fill, AutoSize = false, AutoEllipsis = true, UseMnemonic = false,
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent
            };
            _summaryPanel.Controls.Add(_summary);

            // The GitHub, name and entry rows start hidden. Their child controls are placed by the
            // Layout handlers wired below, not by docking.
            _gitHubRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(52), Visible = false, BackColor = Theme.Background };
            _gitHubText = NewRowText();
            _gitHubSwitch = new FlatButton("GitHub로 등록하기", ButtonVariant.Secondary, Glyph.External);
            _gitHubRow.Controls.AddRange(new Control[] { _gitHubText, _gitHubSwitch });

            _nameRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(48), Visible = false, BackColor = Theme.Background };
            _nameText = NewRowText();
            _nameSwitch = new FlatButton("이름 바꾸기", ButtonVariant.Secondary, Glyph.Edit);
            _nameRow.Controls.AddRange(new Control[] { _nameText, _nameSwitch });

            _filterRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(32), Padding = Theme.P(16, 4, 16, 0), BackColor = Theme.Background };
            // Toggling this box is wired to List_SelectedIndexChanged, so showing all links runs
            // the same handler as a list change.
            _allLinks = new CheckBox
            {
                Text = "모든 링크 보기 (받을 파일이 아닌 링크 · 광고 · 다른 사이트 포함)", AutoSize = true,
                ForeColor = Theme.Text, Font = Theme.MetaFont, BackColor = Color.Transparent, Location = new Point(pad, Theme.S(6))
            };
            _filterRow.Controls.Add(_allLinks);

            _entryRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(52), Visible = false, BackColor = Theme.Background };
            _entryText = NewRowText();
            _entryButton = new FlatButton("그 페이지에서 분석", ButtonVariant.Secondary, Glyph.Refresh);
            _entryRow.Controls.AddRange(new Control[] { _entryText, _entryButton });

            // ── file list over the version choice area
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false,
                MultiSelect = false, ShowItemToolTips = true, BorderStyle = BorderStyle.None,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            Theme.ApplyNativeTheme(_list);
            // ListView subitems map to columns by index, so rows must fill their subitems in this
            // column order.
            _list.Columns.Add("판단", Theme.S(120));
            _list.Columns.Add("파일", Theme.S(220));
            _list.Columns.Add("종류", Theme.S(180));
            _list.Columns.Add("채널", Theme.S(70));
            _list.Columns.Add("버전", Theme.S(90));
            _list.Columns.Add("호스트", Theme.S(120));
            _list.Columns.Add("링크", Theme.S(220));
            _list.Columns.Add("근거", Theme.S(200));
            _list.Columns.Add("확인", Theme.S(120));
            // The one-pixel padding lets the surface show as a thin frame around the borderless
            // list.
            _listFrame = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            _listFrame.Controls.Add(_list);

            // The choice panel has a fixed starting height and places its children by hand in
            // ChoicePanel_Resize. Captions size themselves, and hints are sized with SetBounds.
            _choicePanel = new Panel { Dock = DockStyle.Top, Height = Theme.S(200), BackColor = Theme.Background };
            // Hidden at start and drawn through GuidePanel_Paint. It is positioned by the choice
            // panel's own layout code.
            _guidePanel = new Panel { Visible = false, BackColor = Theme.Background };
            _guideText = new Label { AutoSize = false, UseMnemonic = false, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
            _guidePanel.Controls.Add(_guideText);
            // The action array is sized from the button array, so the two can never differ in
            // length.
            _guideButtons = new FlatButton[4];
            _guideActions = new string[_guideButtons.Length];
            for (int i = 0; i < _guideButtons.Length; i++)
            {
                // Each guide button starts with no text, no glyph and hidden. It is visible only
                // once an action is given to it.
                _guideButtons[i] = new FlatButton("", ButtonVariant.Secondary, Glyph.None) { Visible = false };
                _guidePanel.Controls.Add(_guideButtons[i]);
            }
            _choiceLabel = NewCaption("버전 확인 방법");
            _versionChoice = NewChoice(VersionChoiceLabels);
            _helperTip.SetToolTip(_versionChoice, VersionMethodHint);
            _advanced = new CheckBox { Text = "고급", AutoSize = true, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
            _choiceHint = NewHint(VersionMethodHint);
            _customLabel = NewCaption("버전 찾기 규칙");
            // Hidden at start. The Advanced checkbox is wired to Advanced_CheckedChanged below.
            _customRegex = new TextBox { Font = Theme.BodyFont, Visible = false };
            _helperTip.SetToolTip(_customRegex, CustomRuleTip);
            _versionResult = NewHint("");
            _releaseTypeLabel = NewCaption("배포 구분");
            // Two release-type options. This combo's handler is paired with the
            // _settingReleaseType flag.
            _releaseTypeCombo = NewChoice(new[] { "지금 설정과 같은 구분", "구분 없이 가장 최신" });
            _releaseTypeHint = NewHint("");
            _pastePhrase = new FlatButton("버전 문구 붙여넣기", ButtonVariant.Secondary, Glyph.Edit);
            _openVersionPage = new FlatButton("버전이 적힌 다른 페이지 ▸", ButtonVariant.Ghost, Glyph.None);
            _openManualLink = new FlatButton("다운로드 링크 붙여넣기 ▸", ButtonVariant.Ghost, Glyph.None);
            _openHostRow = new FlatButton("다운로드 서버 허용 ▸", ButtonVariant.Ghost, Glyph.None);
            _openRange = new FlatButton("버전 범위 ▸", ButtonVariant.Ghost, Glyph.None);
            _rangeLabel = NewCaption("버전 범위");
            _rangeInput = new TextBox { Font = Theme.BodyFont };
            UiKit.SetCue(_rangeInput, "예: 6 · 6.4 · 6~7");
            _rangeHint = NewHint(RangeExample);
            _versionPageLabel = NewCaption("버전 페이지");
            _versionPageUrl = new TextBox { Font = Theme.BodyFont };
            UiKit.SetCue(_versionPageUrl, "https://공식 사이트의 소식 · 업데이트 내역 페이지");
            _versionPageFind = new FlatButton("버전 문구 찾기", ButtonVariant.Secondary, Glyph.Search);
            _versionPageHint = NewHint(VersionPageHint);
            _versionPageChoice = NewChoice(new string[0]);
            _versionPageChoice.Visible = false;
            _passwordLabel = NewCaption("압축 파일 암호");
            // Index 0, "no password", is selected at the end of the constructor, so the combo
            // never starts with no selection.
            _passwordChoice = NewChoice(new[] { "암호 없음", "공식 페이지의 공개 암호 사용", "직접 입력 (이 PC에 보호 저장)" });
            _passwordInput = new TextBox { Font = Theme.BodyFont, UseSystemPasswordChar = true };
            UiKit.SetCue(_passwordInput, "새로 정하거나 바꿀 때만 입력");
            _extractText = NewHint("");
            _downloadOnly = new FlatButton("설치판 다운로드 목록에 등록", ButtonVariant.Secondary, Glyph.Download);
            // Built from _extractLabel, which was set near the top of the constructor.
            _extractTry = new FlatButton(_extractLabel, ButtonVariant.Secondary, Glyph.Search);
            _helperTip.SetToolTip(_extractTry, ExtractTrialEffect + ".");
            _otherFile = new FlatButton("다른 파일 선택", ButtonVariant.Ghost, Glyph.List);
            _aimpPortableText = NewHint("AIMP 공식 설치 파일입니다. 'AIMP 전용 패치 적용'은 이 설치 파일을 격리된 임시 폴더에서 포터블로 실행해 만든 결과를 씁니다 (시험 · 업데이트 때만 실행).");
            _aimpPortableTry = new FlatButton("AIMP 전용 패치 적용 시험", ButtonVariant.Secondary, Glyph.Search);
            _hostLabel = NewCaption("허용할 서버");
            _hostInput = new TextBox { Font = Theme.BodyFont };
            UiKit.SetCue(_hostInput, "예: dl.example.com 또는 파일 주소 전체");
            _hostAllow = new FlatButton("이 서버 허용하고 다시 시험", ButtonVariant.Secondary, Glyph.Check);
            _hostNote = NewHint("");
            _hostListLabel = NewHint("");
            _hostRemoveChoice = NewChoice(new string[0]);
            _hostRemove = new FlatButton("허용 목록에서 빼기", ButtonVariant.Secondary, Glyph.Trash);
            _manualLabel = NewCaption("다운로드 링크");
            _manualHref = new TextBox { Font = Theme.BodyFont };
            UiKit.SetCue(_manualHref, "https://사이트의 다운로드 버튼에서 복사한 링크 주소");
            _manualHint = NewHint(ManualLinkHint);
            _testHint = NewHint("");
            // All choice-area controls live in one panel. ApplyPurposeLayout, called at the end of
            // the constructor and on every Purpose change, decides which of them show.
            _choicePanel.Controls.AddRange(new Control[]
            {
                _guidePanel, _choiceLabel, _versionChoice, _advanced, _choiceHint, _customLabel, _customRegex,
                _versionResult, _releaseTypeLabel, _releaseTypeCombo, _releaseTypeHint,
                _pastePhrase, _openVersionPage, _openManualLink, _openHostRow, _openRange,
                _rangeLabel, _rangeInput, _rangeHint,
                _versionPageLabel, _versionPageUrl, _versionPageFind, _versionPageHint, _versionPageChoice,
                _passwordLabel, _passwordChoice, _passwordInput,
                _extractText, _downloadOnly, _extractTry, _otherFile, _aimpPortableText, _aimpPortableTry,
                _hostLabel, _hostInput, _hostAllow, _hostNote, _hostListLabel, _hostRemoveChoice, _hostRemove,
                _manualLabel, _manualHref, _manualHint, _testHint
            });

            // Horizontal orientation stacks the panels: the file list in Panel1 on top and the
            // choice area in Panel2 below. SplitterMoving and SplitterMoved are wired to track
            // drags.
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, BackColor = Theme.Background };
            _split.Panel1.Padding = Theme.P(16, 0, 16, 4);
            _split.Panel1.Controls.Add(_listFrame);
            _split.Panel2.Padding = Theme.P(16, 0, 16, 0);
            _split.Panel2.Controls.Add(_choicePanel);

            // The body scrolls on its own when the window is smaller than its minimum (see
            // UpdateBodyMinimum). Docking lays out the last-added control first, so the Fill split
            // goes in first and the rows above it in reverse order.
            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            _body.Controls.Add(_split);
            _body.Controls.Add(_entryRow);
            _body.Controls.Add(_filterRow);
            _body.Controls.Add(_nameRow);
            _body.Controls.Add(_gitHubRow);
            _body.Controls.Add(_summaryPanel);
            _body.Controls.Add(_steps);

            // ── result area (right or bottom)
            _detailHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = Theme.P(12, 8, 16, 8), BackColor = Theme.Background };
            _detailTitle = new Label
            {
                Text = "선택한 파일 · 시험 결과", Dock = DockStyle.Top, Height = Theme.S(30), AutoSize = false,
                UseMnemonic = false, ForeColor = Theme.Text, Font = Theme.BodyBoldFont, BackColor = Color.Transparent
            };
            _detailProviderRow = new Panel { Dock = DockStyle.Top, Height = Theme.S(96), Visible = false, BackColor = Theme.Background };
            _detailProviderText = new Label { AutoSize = false, UseMnemonic = false, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
            _detailProviderButton = new FlatButton("GitHub로 등록하기", ButtonVariant.Secondary, Glyph.External);
            _detailProviderRow.Controls.AddRange(new Control[] { _detailProviderText, _detailProviderButton });
            _detailStatus = new Label
            {
                Dock = DockStyle.Top, AutoSize = false, Visible = false, UseMnemonic = false,
                Padding = Theme.P(0, 2, 0, 6), ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent
            };
            _previewText = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont
            };
            // Docking lays out the last-added control first, so the title sits at the top, then
            // the provider row, then the status line, and the preview box fills what is left.
            _detailHost.Controls.Add(_previewText);
            _detailHost.Controls.Add(_detailStatus);
            _detailHost.Controls.Add(_detailProviderRow);
            _detailHost.Controls.Add(_detailTitle);

            // The split's back colour is the border colour while both panels use the background
            // colour, so only the splitter strip shows the border tone. With the default vertical
            // orientation, the work area sits on the left and the result area on the right.
            _mainSplit = new SplitContainer { Dock = DockStyle.Fill, BackColor = Theme.Border };
            _mainSplit.Panel1.BackColor = Theme.Background;
            _mainSplit.Panel2.BackColor = Theme.Background;
            _mainSplit.Panel1.Controls.Add(_body);
            _mainSplit.Panel2.Controls.Add(_detailHost);

            // ── status and buttons
            _footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _opStatus = new OperationStatusPill { BackColor = Theme.Background };
            _status = new StatusToneLabel
            {
                AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted, Font = Theme.MetaFont
            };
            _test = new FlatButton("시험", ButtonVariant.Secondary, Glyph.Check);
            _helperTip.SetToolTip(_test, "고른 파일과 버전 확인 방법으로 링크 확인 · 저장 뒤 확인과 같은 실제 확인 · 다음 버전 모의 시험을 합니다 (저장 안 함).");
            // The Apply button starts disabled, and nothing in the constructor enables it.
            _apply = new FlatButton("적용", ButtonVariant.Primary, Glyph.Check) { Enabled = false };
            _helperTip.SetToolTip(_apply, "시험을 통과한 설정을 편집 화면의 Website 세부 설정에 넣습니다 (편집 화면에서 저장해야 반영됨).");
            // A button with DialogResult.Cancel closes a modally shown form with that result.
            // CancelButton below also maps the Escape key to it.
            _cancel = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _footer.Controls.AddRange(new Control[] { _opStatus, _status, _test, _apply, _cancel });
            // Lays out from right to left. With pad 16, gap 8 and 90-wide buttons in a 1000-wide
            // footer: Close at 894, Apply at 796, Test at 698. The pill is min(240, (698-16)/3 =
            // 227) = 227 wide, so the status text starts at 251 and is 698-8-243-8 = 439 wide.
            _footer.Resize += delegate
            {
                int gap = Theme.S(8);
                int y = (_footer.Height - _apply.Height) / 2;
                _cancel.Location = new Point(_footer.ClientSize.Width - pad - _cancel.Width, y);
                _apply.Location = new Point(_cancel.Left - gap - _apply.Width, y);
                _test.Location = new Point(_apply.Left - gap - _test.Width, y);
                // Math.Max(0, …) keeps the pill width from going negative when the Test button
                // reaches the left margin.
                int pillWidth = Math.Min(Theme.S(240), Math.Max(0, (_test.Left - pad) / 3));
                _opStatus.SetBounds(pad, y, pillWidth, _apply.Height);
                _status.SetBounds(_opStatus.Right + gap, 0, Math.Max(0, _test.Left - gap - _opStatus.Right - gap), _footer.Height);
            };

            // Shown over the work area while the helper reads pages (see ShowCenterBusy).
            _centerBusy = new HelperBusyPanel { Visible = false };
            // Neither timer is started here. The busy timer ticks every second and the effects
            // timer every 40 ms.
            _busyTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            _fxTimer = new System.Windows.Forms.Timer { Interval = 40 };

            // The Fill split goes in first, so the header and footer take their strips before it.
            Controls.Add(_mainSplit);
            Controls.Add(_header);
            Controls.Add(_footer);
            Controls.Add(_centerBusy);
            // Pressing Escape now clicks Close.
            CancelButton = _cancel;

            // ── wiring (after every control exists, so no handler sees a half-built window)
            _url.TextChanged += OnInputChanged;
            // Only the key event is passed on. The handler decides which keys matter.
            _url.KeyDown += delegate (object sender, KeyEventArgs e) { KeyUrlAsync(e); };
            // The await inside the async handler resumes on the UI thread through the WinForms
            // synchronization context, so AnalyzeAsync can touch controls after each awaited step.
            _analyzeButton.Click += async delegate { await AnalyzeAsync(); };
            _stopButton.Click += OnStopClick;
            _busyTimer.Tick += OnBusyStatusClick;
            _fxTimer.Tick += FxTimer_Tick;
            _steps.StepClicked += Steps_StepClick;
            _gitHubRow.Layout += OnGitHubRowLayout;
            _gitHubSwitch.Click += OnProviderSwitchClick;
            _nameRow.Layout += OnNameRowLayout;
            _nameSwitch.Click += OnRenameClick;
            _allLinks.CheckedChanged += List_SelectedIndexChanged;
            _entryRow.Layout += EntryRow_Layout;
            _entryButton.Click += async delegate { await AutoAnalyzeAsync(); };
            _list.SelectedIndexChanged += CandidateChoice_Changed;
            _split.SplitterMoving += Split_SplitterMoving;
            _split.SplitterMoved += Split_SplitterMoved;
            _mainSplit.SplitterMoving += MainSplit_SplitterMoving;
            _mainSplit.SplitterMoved += MainSplit_SplitterMoved;
            _choicePanel.Resize += ChoicePanel_Resize;
            _guidePanel.Paint += GuidePanel_Paint;
            // Wires each guide button's Click to ClickGuideAsync with that button's own index.
            for (int i = 0; i < _guideButtons.Length; i++)
            {
                // A C# for-loop variable is shared by every iteration. Without this copy, every
                // button's lambda would see the final value 4 instead of its own index.
                int index = i;
                _guideButtons[i].Click += async delegate { await ClickGuideAsync(index); };
            }
            _versionChoice.SelectedIndexChanged += VersionChoice_SelectedIndexChanged;
            _advanced.CheckedChanged += Advanced_CheckedChanged;
            _customRegex.TextChanged += ChoiceInput_Changed;
            _customRegex.KeyDown += delegate (object sender, KeyEventArgs e) { KeyTestAsync(e); };
            _releaseTypeCombo.SelectedIndexChanged += ReleaseType_SelectedIndexChanged;
            _pastePhrase.Click += delegate { PasteNowAsync(); };
            _openVersionPage.Click += VersionPageToggle_Click;
            _openManualLink.Click += ManualToggle_Click;
            _openHostRow.Click += HostToggle_Click;
            _openRange.Click += RangeClick;
            _rangeInput.TextChanged += RangeChanged;
            _versionPageUrl.TextChanged += VersionPageUrl_TextChanged;
            _versionPageFind.Click += delegate { FindVersionsNowAsync(); };
            _versionPageChoice.SelectedIndexChanged += Choice_Changed;
            _passwordChoice.SelectedIndexChanged += PasswordChoice_SelectedIndexChanged;
            _downloadOnly.Click += delegate { TestDownloadOnlyApiAsync(); };
            _extractTry.Click += delegate { UseExtractAsync(); };
            _otherFile.Click += PickOtherFile_Click;
            _aimpPortableTry.Click += delegate { UseAimpSetupAsync(); };
            _hostInput.TextChanged += HostInput_TextChanged;
            _hostInput.KeyDown += delegate (object sender, KeyEventArgs e) { KeyReportAsync(e); };
            _hostAllow.Click += delegate { AllowAndRetestAsync(); };
            _hostRemove.Click += RemoveHost_Click;
            _manualHref.TextChanged += ManualHref_TextChanged;
            _manualHref.KeyDown += delegate (object sender, KeyEventArgs e) { KeyTestAsync(e); };
            _detailProviderRow.Paint += DetailProviderRow_Paint;
            _detailProviderRow.Resize += DetailProviderRow_Resize;
            _detailProviderButton.Click += DetailProvider_Click;
            _test.Click += TestClick;
            _apply.Click += Apply_Click;
            Activated += FxRefresh_Activated;
            Deactivate += FxRefresh_Deactivate;
            VisibleChanged += FxRefresh_VisibleChanged;
            Disposed += Dialog_Disposed;

            // These selections are made after the handlers are wired, so changing SelectedIndex
            // from -1 raises SelectedIndexChanged and the starting state goes through the same
            // handlers as a user's choice.
            _versionChoice.SelectedIndex = 0;
            _passwordChoice.SelectedIndex = 0;
            // The hint, host note, host list and purpose layout are brought in line with the empty
            // starting state before the window is first shown.
            UpdateRangeHint();
            UpdateHostNote();
            UpdateHostList();
            ApplyPurposeLayout();
        }

        /// <summary>
        /// A fixed-size, single-line row label that cuts long text with an ellipsis. The row Layout
        /// handlers size it.
        /// </summary>
        private static Label NewRowText()
        {
            return new Label { AutoSize = false, AutoEllipsis = true, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
        }

        /// <summary>A caption the choice area places by its Location, so it sizes itself.</summary>
        private static Label NewCaption(string text)
        {
            return new Label { Text = text, AutoSize = true, UseMnemonic = false, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
        }

        /// <summary>A wrapped note the choice area sizes with SetBounds.</summary>
        private static Label NewHint(string text)
        {
            return new Label { Text = text ?? "", AutoSize = false, UseMnemonic = false, ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent };
        }

        /// <summary>
        /// DropDownList lets the user pick only the listed items and never type free text.
        /// </summary>
        private static ComboBox NewChoice(string[] items)
        {
            ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont };
            box.Items.AddRange(items);
            return box;
        }

        /// <summary>
        /// The bool is passed by reference, so a call reads or writes a single flag. SetLastError
        /// lets Marshal.GetLastWin32Error report a failed call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfo(int action, int param, ref bool value, int winIni);

        /// <summary>
        /// Undoes only the duplicate decisions this dialog made. Example: if the caller set
        /// ["a.txt"] and the dialog added "B.ini", the live list is ["a.txt", "b.ini"]; after the
        /// reset it is ["a.txt"] and the added record is empty.
        /// </summary>
        private void ResetDuplicateDecisions()
        {
            _archiveDuplicateChoice = "";
            // A null live list means the caller gave none, so there is nothing to strip, and the
            // added record is still cleared.
            if (_deleteItemsNow != null)
            {
                foreach (string added in _deleteItemsAdded)
                {
                    string current = added;
                    // Matching ignores case, so every entry equal to an added item in any casing
                    // is removed.
                    _deleteItemsNow.RemoveAll(item => string.Equals(item, current, StringComparison.OrdinalIgnoreCase));
                }
            }
            // Cleared even when the live list is null, so a later reset never removes stale names.
            _deleteItemsAdded.Clear();
        }

        /// <summary>
        /// Both directions copy the list, so neither the caller nor the dialog can change the
        /// other's list afterward. Null passes through as null.
        /// </summary>
        internal List<string> DeleteItems
        {
            get { return _deleteItemsNow != null ? new List<string>(_deleteItemsNow) : null; }
            set { _deleteItemsNow = value == null ? null : new List<string>(value); }
        }

        /// <summary>
        /// Maps the found duplicate groups to one decision per group. It is null unless the caller
        /// sets it.
        /// </summary>
        internal Func<List<DuplicateFileGroup>, List<DuplicateFileDecision>> DuplicateDecisionPrompt { get; set; }

        /// <summary>
        /// Merges one "key=value" choice into text that holds one choice per entry. Example:
        /// existing "a/b.zip=1;c.zip=2" and picked "A\B.zip=3" give "c.zip=2\nA\B.zip=3". The first
        /// entry is dropped because its key, with '/' treated as '\', matches the picked key when
        /// case is ignored.
        /// </summary>
        private static string MergeArchiveChoice(string existing, string picked)
        {
            // An empty pick returns the existing text unchanged, with its original separators, and
            // turns null into empty.
            if (string.IsNullOrEmpty(picked))
                return existing ?? "";

            int pickedEquals = picked.LastIndexOf('=');
            // The key is everything before the last '=', so a key may itself contain '='. With no
            // '=', or '=' only at position 0, the whole pick is the key.
            string pickedKey = pickedEquals > 0 ? picked.Substring(0, pickedEquals).Trim() : picked;
            var kept = new List<string>();
            // Entries may be separated by newline, carriage return or ';'. The result always joins
            // with '\n'.
            foreach (string raw in (existing ?? "").Split(new[] { '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                int equals = line.LastIndexOf('=');
                // RemoveEmptyEntries keeps entries made only of spaces, so they are dropped here
                // once trimming leaves them empty.
                if (line.Length == 0)
                    continue;
                // An entry with no '=' past position 0 never counts as the same key, so it is
                // always kept.
                bool sameKey = equals > 0
                    && string.Equals(line.Substring(0, equals).Trim().Replace('/', '\\'), pickedKey.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
                if (!sameKey)
                    kept.Add(line);
            }
            // The picked choice always goes last, after the entries that were kept.
            kept.Add(picked);
            return string.Join("\n", kept.ToArray());
        }

        internal Func<string, string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperVersionPage>> VersionPageAnalyzer { get; set; }

        internal Func<string, string, string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperVersionPage>> VersionPageChannelAnalyzer { get; set; }

        /// <summary>
        /// Read-only from outside. It is empty until the dialog records a channel.
        /// </summary>
        internal string ChannelChoiceValue
        {
            get { return _channelChoice; }
        }

        internal Func<WebsiteHelperAnalyzeRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperAnalysis>> AnalyzeWith { get; set; }

        internal Func<WebsiteHelperPhraseRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPhraseResult>> PhraseRuleAnalyzer { get; set; }

        /// <summary>
        /// The getter returns the normalized value and is empty until something is assigned.
        /// </summary>
        internal string Purpose
        {
            get { return _purposeNow; }
            set
            {
                // The value is normalized before it is stored, and the layout is rebuilt at once,
                // so the choice area matches the new purpose without another call.
                _purposeNow = AppPurposes.Normalize(value);
                ApplyPurposeLayout();
            }
        }

        internal Func<VersionPhraseDialog, DialogResult> PhraseDialogOverride { get; set; }

        internal bool AllowPurposeSwitch { get; set; }

        internal bool HasStoredPassword { get; set; }

        /// <summary>
        /// The getter returns the box text as typed. Only values assigned through the setter are
        /// trimmed.
        /// </summary>
        internal string VersionPageUrlText
        {
            get { return _versionPageUrl.Text; }
            // Null becomes empty. Assigning Text raises TextChanged, so VersionPageUrl_TextChanged
            // runs just as it does for typing.
            set { _versionPageUrl.Text = (value ?? "").Trim(); }
        }

        /// <summary>
        /// Builds the installer hint around the current extract label in brackets, so the hint
        /// names the button as it is labelled now.
        /// </summary>
        internal string InstallerNextLine()
        {
            string extractButton = "[" + _extractLabel + "]";
            // Without the purpose switch the download-only button is not offered, so the text
            // points the user to registering the program again under the installer download list.
            if (!AllowPurposeSwitch)
                return "설치 파일입니다. 풀어서 사용할 수 있는지 확인하려면 " + extractButton + "을 클릭하세요(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다). 설치 파일만 받으려면 '프로그램 추가'에서 등록할 목록을 '설치판 다운로드'로 골라 새로 등록하세요.";
            // With the switch allowed, both buttons are named, followed by the same
            // isolated-temporary-folder note as ExtractTrialEffect.
            return "설치 파일입니다. 파일만 받으려면 [설치판 다운로드 목록에 등록], 풀어서 사용할 수 있는지 확인하려면 " + extractButton + "을 클릭하세요(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다).";
        }
    }
}

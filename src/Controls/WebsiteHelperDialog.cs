using System;
using System.Collections.Generic;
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
        internal const string CustomRuleTip = "페이지의 버전 문구에서 버전 숫자를 찾는 규칙을 직접 적는 고급 칸입니다. 보통은 '버전 문구 붙여넣기'로 사이트의 문구를 붙여 넣으면 규칙이 만들어지므로 이 칸은 비워 두세요. 직접 적을 때는 버전 숫자 자리를 (?<version>...)으로 표시합니다.";
        internal const string VersionOnlyMethodHint = "버전 확인 전용은 페이지에 적힌 버전 문구로 버전을 읽습니다(파일 이름 · 링크 글자로는 읽지 않음). 쓸 문구는 아래 목록에서 고르고, 맞는 문구가 없으면 버전 문구를 붙여넣거나 버전이 적힌 다른 페이지를 지정하세요.";
        internal const string ManualLinkHint = "목록에 없는 파일은 사이트 다운로드 버튼의 링크 주소를 복사해 넣으세요(이 페이지에 있는 링크만 적용할 수 있음).";
        internal const string VersionPageHint = "현재 페이지에 버전이 없으면 소식·업데이트 내역 페이지 주소를 넣으세요.";
        internal const string ChangedNeedsTest = "설정이 바뀌어 다시 확인이 필요합니다";
        internal const string HttpNotice = "HTTPS 사이트가 없어, 이 프로그램에 HTTP 페이지 접근도 허용합니다. HTTP는 링크 변조 여부에 대해 보장하지 않습니다.";
        private const string HostBlockerPrefix = "허용하지 않은 다운로드 호스트";
        internal const string RangeExample = "예: 6 → 6 계열만 · 6.4 → 6.4 계열만 · 6~7 → 6 · 7 계열 · 비우면 제한 없음";
        private const string GuideNoVersion = "NoVersion";
        private const string GuidePassed = "Passed";
        // 호흡 주기(초).
        internal const double BreathSeconds = 2.4;
        internal const double PulseSeconds = 0.8;
        // 쉬운 사용자 흐름의 다음 행동.
        internal const string NextPickFile = "받을 파일을 목록에서 고른 뒤 [시험]을 클릭하세요.";
        internal const string NextTestFile = "선택한 파일을 확인하려면 [시험]을 클릭하세요.";
        internal const string NextTestVersionOnly = "고른 버전 문구로 확인하려면 [시험]을 클릭하세요.";
        internal const string NextPickStatement = "쓸 버전 문구를 목록에서 고른 뒤 [시험]을 클릭하세요.";
        internal const string NextRetest = "설정이 바뀌었습니다. [시험]을 다시 클릭하세요.";
        internal const string NextReanalyze = "주소가 바뀌었습니다. [분석]을 다시 클릭하세요.";
        internal const string NextInstaller = "설치 파일입니다. 파일만 받으려면 [설치판 다운로드 목록에 등록], 풀어서 사용할 수 있는지 확인하려면 [EXE 추출 가능 여부 확인]을 클릭하세요.";
        internal const string ExtractTrialEffect = "확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다";
        internal const string NextApply = "확인이 끝났습니다. [적용]을 클릭하면 이 설정을 편집 화면의 Website 세부 설정에 넣습니다. 편집 화면에서 저장해야 반영됩니다.";
        internal const string NextApplyVersionOnly = "버전 확인이 끝났습니다. [적용]을 클릭하세요.";
        internal const string NextNoVersion = "이 페이지에서 프로그램 버전을 찾지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하거나, 버전 확인 방법을 선택하세요.";
        internal const string NextNoVersionVersionOnly = "이 페이지에서 프로그램 버전을 찾지 못했습니다. 보이는 버전 문구를 붙여넣거나, 버전이 적힌 다른 페이지를 지정하세요.";
        private const float StillEmphasis = 0.7f;
        private readonly Func<string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperAnalysis>> _analyze;
        private readonly Func<WebsiteHelperPreviewRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPreview>> _preview;
        private readonly TextBox _url;
        private readonly FlatButton _analyzeButton;
        private readonly FlatButton _stopButton;
        private readonly System.Windows.Forms.Timer _busyTimer;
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
        private List<string> _deleteItemsNow;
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
        /// The ref bool matches calls whose result is a single BOOL. SetLastError lets a failed
        /// call be read through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo", SetLastError = true)]
        private static extern bool SystemParametersInfo(int action, int param, ref bool value, int winIni);

        /// <summary>
        /// Undoes only the delete items this dialog added. Entries that were already in the
        /// caller's list stay. The archive choice is cleared as well.
        /// </summary>
        private void ResetDuplicateDecisions()
        {
            _archiveDuplicateChoice = "";
            // A null list means no delete items were given. In that case there is nothing to
            // remove, but the added record is still cleared.
            if (_deleteItemsNow != null)
            {
                foreach (string added in _deleteItemsAdded)
                {
                    string current = added;
                    // The comparison ignores case and removes every equal entry. A caller entry
                    // that differs only in case from an added one is removed too.
                    _deleteItemsNow.RemoveAll(item => string.Equals(item, current, StringComparison.OrdinalIgnoreCase));
                }
            }
            _deleteItemsAdded.Clear();
        }

        /// <summary>
        /// Copies in both directions, so the caller and the dialog never share a list. Null is kept
        /// distinct from an empty list.
        /// </summary>
        internal List<string> DeleteItems
        {
            get { return _deleteItemsNow != null ? new List<string>(_deleteItemsNow) : null; }
            set { _deleteItemsNow = value == null ? null : new List<string>(value); }
        }

        internal Func<List<DuplicateFileGroup>, List<DuplicateFileDecision>> DuplicateDecisionPrompt { get; set; }

        /// <summary>
        /// Merges one "key=value" archive choice into a list of such lines. A line whose key
        /// matches the picked key is replaced, with keys compared case-insensitively and '/'
        /// treated the same as '\'. The picked entry always goes last. Example: existing
        /// "a/b.exe=x;c=y" and picked "a\b.exe=z" give "c=y\na\b.exe=z". Input may be split by
        /// newlines or ';', but output is always joined with "\n".
        /// </summary>
        private static string MergeArchiveChoice(string existing, string picked)
        {
            // An empty pick leaves the existing text as it is, with null turned into "".
            if (string.IsNullOrEmpty(picked))
                return existing ?? "";

            // The key is split at the last '=', so a key that itself contains '=' stays whole.
            // Without an '=' after the first character, the whole picked string is the key and it
            // is not trimmed.
            int pickedEquals = picked.LastIndexOf('=');
            string pickedKey = pickedEquals > 0 ? picked.Substring(0, pickedEquals).Trim() : picked;
            var kept = new List<string>();
            foreach (string raw in (existing ?? "").Split(new[] { '\n', '\r', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                int equals = line.LastIndexOf('=');
                // Whitespace-only entries survive RemoveEmptyEntries and are only dropped here,
                // after trimming.
                if (line.Length == 0)
                    continue;
                // Existing lines with no '=' or a leading '=' never match, so they are always
                // kept.
                bool sameKey = equals > 0
                    && string.Equals(line.Substring(0, equals).Trim().Replace('/', '\\'), pickedKey.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase);
                if (!sameKey)
                    kept.Add(line);
            }
            kept.Add(picked);
            return string.Join("\n", kept.ToArray());
        }

        /// <summary>
        /// Optional hook with a second string argument. Callers must allow it to be null.
        /// </summary>
        internal Func<string, string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperVersionPage>> VersionPageAnalyzer { get; set; }

        internal Func<string, string, string, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperVersionPage>> VersionPageChannelAnalyzer { get; set; }

        /// <summary>
        /// Read-only view of the channel the user picked. It is set only inside the dialog.
        /// </summary>
        internal string ChannelChoiceValue
        {
            get { return _channelChoice; }
        }

        internal Func<WebsiteHelperAnalyzeRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperAnalysis>> AnalyzeWith { get; set; }

        internal Func<WebsiteHelperPhraseRequest, IProgress<EngineProgress>, CancellationToken, Task<WebsiteHelperPhraseResult>> PhraseRuleAnalyzer { get; set; }

        /// <summary>
        /// Each set normalizes the value and redoes the layout at once, even when the value is
        /// unchanged.
        /// </summary>
        internal string Purpose
        {
            get { return _purposeNow; }
            set
            {
                _purposeNow = AppPurposes.Normalize(value);
                ApplyPurposeLayout();
            }
        }

        internal Func<VersionPhraseDialog, DialogResult> PhraseDialogOverride { get; set; }

        internal bool AllowPurposeSwitch { get; set; }

        internal bool HasStoredPassword { get; set; }

        internal string VersionPageUrlText
        {
            get { return _versionPageUrl.Text; }
            // Null is stored as an empty string, and surrounding spaces are removed.
            set { _versionPageUrl.Text = (value ?? "").Trim(); }
        }

        /// <summary>
        /// Builds the next-step line for an installer. The button name comes from _extractLabel so
        /// the text matches the button's caption. Without a purpose switch, the line offers no
        /// register button and sends the user to add the program again under the installer list
        /// instead.
        /// </summary>
        internal string InstallerNextLine()
        {
            string extractButton = "[" + _extractLabel + "]";
            if (!AllowPurposeSwitch)
                return "설치 파일입니다. 풀어서 사용할 수 있는지 확인하려면 " + extractButton + "을 클릭하세요(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다). 설치 파일만 받으려면 '프로그램 추가'에서 등록할 목록을 '설치판 다운로드'로 골라 새로 등록하세요.";
            return "설치 파일입니다. 파일만 받으려면 [설치판 다운로드 목록에 등록], 풀어서 사용할 수 있는지 확인하려면 " + extractButton + "을 클릭하세요(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다).";
        }
    }
}

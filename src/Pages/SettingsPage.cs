/*
 * Shows and edits the application's settings as a scrolling form of titled groups, then sends the
 * edits to the engine as one "saveSettings" request. RefreshPage fills every field from
 * ConfigRepository, and SaveSettingsAsync reads them back into a dictionary for the engine.
 * _operationCancellation is the shared busy marker: save, token deletion, token check, reload,
 * refresh and the status query each return early while it is set. Stored-token state comes from
 * engine answers through SetTokenStatus into the status label and TokenAuthPanel, and TokenStamp
 * lets a later refresh notice that the token settings changed on disk. Layout is done by hand:
 * LayoutColumns asks StackGroups to size each column, and each SettingsGroup sizes its rows. Rows
 * whose main control implements IFittedRowPart measure their wrapped text with WrapWords, so their
 * height matches what is painted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Implements INavigationPage through PageTitle and the parameterless RefreshPage.
    /// </summary>
    public sealed class SettingsPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Fallback for LessmsiPath when the setting is absent. The path is relative, so Browse
        /// resolves it against the parent of the runtime folder.
        /// </summary>
        internal const string DefaultLessmsiPath = @"Unpack\lessmsi\lessmsi.exe";
        /// <summary>
        /// Captions also serve as lookup keys for GetSettingDescription and GetSettingHelpText.
        /// Keeping this text in a constant makes the row caption and the switch case labels always
        /// match.
        /// </summary>
        internal const string NewCleanDefaultCaption = "설치 동작시 클린 설치";
        internal const string NewCleanDefaultNote = "새 프로그램 등록 시 적용되며, 기존 프로그램의 개별 설정은 유지합니다.";
        internal const string CompletionSoundLimitTip =
            "버전 확인시 10개 이상일때만, 설치 / 업데이트 시 5개 이상일때만 재생";
        /// <summary>
        /// Used as the storage row's caption and as a case label in both help lookups, so the
        /// description and help text follow any change to this text.
        /// </summary>
        internal const string TokenStorageCaption = "토큰 저장 방식";
        /// <summary>
        /// Caption of the check panel row and the key for that row's description and help text.
        /// </summary>
        internal const string TokenAuthCaption = "GitHub API 인증";
        internal const string TokenStorageWindowsLabel = "Windows 보호 저장(기본)";
        internal const string TokenStoragePortableLabel = "포터블 저장(암호화 안 함)";
        internal const string TokenStorageWindowsNote =
            "현재 Windows 사용자만 읽을 수 있게 암호화합니다. 다른 PC나 다른 계정에서는 토큰을 다시 등록해야 합니다.";
        internal const string TokenStoragePortableNote =
            "토큰은 암호화되지 않으며, 이 폴더나 백업 파일에 접근할 수 있는 사람이 읽을 수 있습니다.";
        /// <summary>
        /// CheckTokenAsync swaps the check button between this text and TokenCheckCancelText while
        /// a check runs, so the same button acts as the cancel control.
        /// </summary>
        internal const string TokenCheckText = "인증 및 조회 한도 확인";
        internal const string TokenCheckCancelText = "확인 취소";
        // Opened in the default browser.
        internal const string HomepageUrl = "https://www.portable-manager.example";
        /// <summary>
        /// Label of the button that resets the backup field to DefaultBackupDir.
        /// </summary>
        internal const string BackupDefaultButtonText = "기본값";
        /// <summary>
        /// A relative folder name: BackupDirectory resolves it against the parent of
        /// RuntimeDirectory, and SavedBackupDir falls back to it when the stored value is blank.
        /// </summary>
        internal const string DefaultBackupDir = "Backups";
        // Wrap measurement and painting use the same pixel measure.
        private const TextFormatFlags FittedWrap = TextFormatFlags.NoPrefix
            | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        /// <summary>
        /// Source of every value shown. Its FilePath also defines RuntimeDirectory, which is the
        /// base for relative backup and browse paths.
        /// </summary>
        private readonly ConfigRepository _repository;
        /// <summary>
        /// Runs the page's engine actions: settingsStatus, saveSettings, clearStoredToken and the
        /// streaming githubAuthCheck.
        /// </summary>
        private readonly IUpdaterEngine _engine;
        private readonly ToolTip _toolTip;
        private readonly TextBox _defaultAppDir;
        private readonly TextBox _mainDbPath;
        private readonly TextBox _sevenZip;
        private readonly TextBox _bandizip;
        private readonly TextBox _innounp;
        private readonly TextBox _lessmsi;
        private readonly ComboBox _folderMethod;
        private readonly TextBox _totalCommander;
        private readonly ComboBox _theme;
        private readonly ComboBox _applyMode;
        private readonly Label _applyModeNote;
        private readonly ComboBox _newCleanDefault;
        private readonly CheckBox _makeVersionFolder;
        private readonly TextBox _githubToken;
        private readonly CheckBox _showToken;
        private readonly CheckBox _completionSound;
        private readonly CheckBox _completionSoundLimit;
        private readonly Label _tokenStatus;
        private readonly Button _clearToken;
        private readonly ComboBox _tokenStorage;
        private readonly FittedNote _tokenStorageNote;
        private readonly FlatButton _checkToken;
        private readonly TokenAuthPanel _tokenAuth;
        /// <summary>
        /// Storage mode as last read from the repository. A save sends GitHubTokenStorage only when
        /// the choice differs from it or a new token was typed, and the delete confirmation wording
        /// depends on it.
        /// </summary>
        private string _loadedTokenStorage = "Windows";
        /// <summary>
        /// Last token status dictionary. BeforeCheck reuses it when a check is cancelled or a
        /// refresh resets the panel. It is null after a failed status query, which makes
        /// BeforeCheck show the not-known view.
        /// </summary>
        private IDictionary<string, object> _tokenInfo;
        /// <summary>
        /// TokenStamp value captured when the status was last set. RefreshPage compares it with the
        /// current stamp to detect token settings changed on disk.
        /// </summary>
        private string _tokenStamp = "";
        /// <summary>
        /// True only while CheckTokenAsync runs. It keeps the check button enabled during the busy
        /// state so a second press can cancel.
        /// </summary>
        private bool _checkingToken;
        private bool _tokenAnswerShown;   // the user read a real answer; errors never carry one
        /// <summary>
        /// Incremented when each check starts. LoadTokenStatusAsync snapshots it, so a status
        /// answer that arrives after a check knows not to overwrite that check's result.
        /// </summary>
        private int _tokenChecks;
        private bool _skipCheckClick;     // the second press of a double click is one answer, not two
        /// <summary>
        /// Re-runs LayoutColumns when a row's content height changes, such as after new token text.
        /// It is set early in the constructor and checks disposal before laying out.
        /// </summary>
        private Action _relayout;
        private readonly Button _save;
        private readonly Button _reload;
        private readonly Button _openLogs;
        private readonly Button _settingsCheck;
        private readonly HomepageLink _homepage;
        private readonly Label _status;
        private readonly Control _versionBadge;
        private readonly Panel _columns;
        private readonly Panel _leftColumn;
        private readonly Panel _rightColumn;
        private readonly TextBox _backupPath;
        private readonly FlatButton _backupDefault;
        // The backup directory as last loaded or saved; a save only sends BackupDir
        // when the field differs from it.
        private string _loadedBackupDir = "";
        private readonly FlatButton _openBackups;
        private readonly ThemeSwatchPreview _themePreview;
        private readonly Label _categorySummary;
        private readonly FlatButton _manageCategories;
        private CategoryStore _categories;
        private AppLibraryStore _library;
        /// <summary>
        /// Non-null while a save, token deletion or token check runs. It is both the cancel source
        /// and the busy flag that the other actions test before starting.
        /// </summary>
        private CancellationTokenSource _operationCancellation;
        /// <summary>
        /// Stops a second log-folder request while one is pending. This request does not set the
        /// shared busy marker.
        /// </summary>
        private bool _openingLogs;
        /// <summary>
        /// Prevents overlapping settingsStatus queries when refreshes come quickly.
        /// </summary>
        private bool _tokenStatusLoading;
        /// <summary>
        /// Re-entrancy guard: viewport.PerformLayout can raise Resize, for example when a scrollbar
        /// appears, which calls LayoutColumns again. The inner call sizes the columns but does not
        /// re-run the viewport layout.
        /// </summary>
        private bool _rangeFollowing;
        /// <summary>
        /// Becomes true after any successful status answer and false after a failed query, so the
        /// next RefreshPage queries again.
        /// </summary>
        private bool _tokenStatusKnown;
        /// <summary>
        /// Shared by all instances and only ever increases. Only the relative order of the values
        /// matters, because StackGroups sorts by them.
        /// </summary>
        private static int _groupSequence;
        /// <summary>
        /// Raised by the settings-check button. The page only forwards the press; subscribers
        /// decide what happens.
        /// </summary>
        internal event Action SettingsCheckRequested;
        internal Control HomepageLinkControl {
            get { return _homepage; }
        }
        internal Control VersionBadge {
            get { return _versionBadge; }
        }
        /// <summary>
        /// Covers only the actions that use _operationCancellation. A pending status query or
        /// log-folder open does not make it true.
        /// </summary>
        internal bool BusyForPageRebuild {
            get { return _operationCancellation != null; }
        }
        /// <summary>
        /// Rewrites the status only while it still begins with the save-complete text, so an error
        /// or a later message is never replaced by the deferred-theme note.
        /// </summary>
        internal void TellThemeHeld() {
            if (_status != null && !_status.IsDisposed
                && _status.Text.StartsWith("설정 저장 완료", StringComparison.Ordinal))
                _status.Text = "설정 저장 완료 · 테마는 진행 중인 작업이 끝난 뒤 화면을 바꾸면 적용";
        }
        public string PageTitle { get { return "설정"; } }
        public event Action<string> ThemeChanged;
        public event Action<string> ThemePreviewRequested;
        public event Action ThemePreviewEnded;
        /// <summary>
        /// When set, replaces the delete-confirmation MessageBox; returning true confirms. Being
        /// static, it affects every instance.
        /// </summary>
        internal static Func<string, bool> TokenDeleteConfirmOverride = null;
        /// <summary>
        /// When set, replaces the shell open of the homepage. It is invoked on a thread-pool thread
        /// inside Task.Run.
        /// </summary>
        internal static Action<string> HomepageOpenOverride = null;
        /// <summary>
        /// Chains to the main constructor first, so _categorySummary and _manageCategories exist
        /// before the store is hooked up.
        /// </summary>
        internal SettingsPage(ConfigRepository repository, IUpdaterEngine engine, CategoryStore categories, AppLibraryStore library) : this(repository, engine)
        {
            _categories = categories;
            _library = library;
            if (_categories != null)
            {
                // Keeps the summary in step with edits made elsewhere. The handler is removed on
                // Disposed so the store stops calling into a disposed page.
                EventHandler changed = delegate { UpdateCategorySummary(); };
                _categories.Changed += changed;
                Disposed += delegate { _categories.Changed -= changed; };
            }
            // Runs even with a null store, which shows the fallback text and disables the manage
            // button.
            UpdateCategorySummary();
        }
        public SettingsPage(ConfigRepository repository, IUpdaterEngine engine)
        {
            _repository = repository;
            _engine = engine;
            _toolTip = CreateToolTip();
            // The tooltip is not a child control, so it is disposed explicitly together with the
            // page.
            Disposed += delegate { _toolTip.Dispose(); };
            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = Padding.Empty;

            var header = new PageHeader("설정", "[설정 저장]을 누르면 값이 올바른지 확인한 뒤 저장합니다. ?에 마우스를 올리면 설명을 볼 수 있습니다.");
            header.ShowBadge(AppVersion.Label);
            _versionBadge = header.Badge;
            var footer = new Surface { Dock = DockStyle.Bottom, Height = Theme.S(64), BorderSides = AnchorStyles.Top, UseAltBackground = true };
            _save = new FlatButton("설정 저장", ButtonVariant.Primary, Glyph.Check);
            // Async event handler. SaveSettingsAsync catches its own errors and reports them in
            // the status label.
            _save.Click += async delegate
            {
                await SaveSettingsAsync();
            };
            _reload = new FlatButton("다시 읽기", ButtonVariant.Secondary, Glyph.Refresh);
            _reload.Click += delegate { ReloadFromDisk(); };
            _toolTip.SetToolTip(_reload, "설정 파일에 저장된 값을 다시 읽어 화면에 채웁니다. 저장하지 않은 입력(새 토큰 칸 포함)은 묻지 않고 사라집니다.");
            _openLogs = new FlatButton("로그 폴더 열기", ButtonVariant.Secondary, Glyph.Folder);
            _openLogs.Click += async delegate { await OpenLogFolderAsync(); };
            _settingsCheck = new FlatButton("설정 점검", ButtonVariant.Secondary, Glyph.Check);
            _settingsCheck.Click += delegate { SettingsCheckRequested?.Invoke(); };
            _toolTip.SetToolTip(_settingsCheck, "등록한 프로그램의 설정에서 다음 버전을 찾지 못하게 할 수 있는 부분을 찾습니다(창을 연 뒤 [점검 시작]을 누를 때만 확인합니다).");
            _status = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, AutoEllipsis = true };
            _homepage = new HomepageLink(HomepageUrl);
            _homepage.LinkClicked += delegate { OpenHomepage(); };
            _toolTip.SetToolTip(_homepage, "기본 웹브라우저로 " + HomepageUrl + " 주소를 엽니다. 작성 중인 설정값은 그대로 남습니다(저장하지 않음).");
            footer.Controls.AddRange(new Control[] { _save, _reload, _openLogs, _settingsCheck, _homepage, _status });
            // Places the buttons left to right with scaled 8-pixel gaps, then the link 16 pixels
            // further on, and gives the status label the rest. At 100% scaling with the footer
            // 1200 wide and the link ending at 700, the status gets 1200 - 700 - 40 = 460 pixels,
            // never less than 40.
            Action layoutFooter = () =>
            {
                int buttonTop = (footer.Height - _save.Height) / 2;
                _save.Location = new Point(Theme.S(24), buttonTop);
                _reload.Location = new Point(_save.Right + Theme.S(8), buttonTop);
                _openLogs.Location = new Point(_reload.Right + Theme.S(8), buttonTop);
                _settingsCheck.Location = new Point(_openLogs.Right + Theme.S(8), buttonTop);
                _homepage.Location = new Point(
                    _settingsCheck.Right + Theme.S(16),
                    (footer.Height - _homepage.Height) / 2);
                _status.SetBounds(_homepage.Right + Theme.S(18), 0, Math.Max(40, footer.Width - _homepage.Right - Theme.S(40)), footer.Height);
            };
            footer.Resize += (s, e2) => layoutFooter();
            // The link resizes itself when its text or font changes, so the footer is re-flowed
            // then as well.
            _homepage.SizeChanged += delegate { layoutFooter(); };
            // _columns is a plain panel whose bounds LayoutColumns sets by hand. The viewport's
            // AutoScroll derives the scroll range from those bounds.
            var viewport = new SteadyScrollPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            _columns = new Panel { BackColor = Theme.Background, Location = new Point(0, 0) };
            _leftColumn = new Panel { BackColor = Theme.Background };
            _rightColumn = new Panel { BackColor = Theme.Background };
            _columns.Controls.Add(_leftColumn);
            _columns.Controls.Add(_rightColumn);
            viewport.Controls.Add(_columns);
            viewport.Resize += delegate { LayoutColumns(viewport); };
            _relayout = () =>
            {
                if (!IsDisposed && !viewport.IsDisposed) LayoutColumns(viewport);
            };
            // Each time the page is shown it scrolls back to the top. BeginInvoke delays this
            // until pending layout has run, and a handle must exist before BeginInvoke can be
            // used.
            VisibleChanged += delegate
            {
                if (!Visible || IsDisposed || !IsHandleCreated) return;
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) viewport.AutoScrollPosition = Point.Empty; });
            };
            // Covers the first showing, when the handle is created after visibility has already
            // been set.
            HandleCreated += delegate
            {
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) viewport.AutoScrollPosition = Point.Empty; });
            };
            // Groups are stacked by creation order within their column, not by which column is
            // filled first. The left column gets basic, install, external and then categories; the
            // right gets display, archive and GitHub.
            var basic = CreateSettingsGroup("기본 동작", Glyph.Settings, _leftColumn);
            _defaultAppDir = AddTextRow(basic, 0, "기본 설치 폴더", BrowseMode.Folder);
            _folderMethod = AddChoiceRow(basic, 1, "폴더 열기 방식",
                new SettingChoice("Explorer", "Windows 탐색기"),
                new SettingChoice("TC_Running", "실행 중인 Total Commander"),
                new SettingChoice("TC_New", "새 Total Commander"));

            var install = CreateSettingsGroup("설치 및 업데이트", Glyph.Download, _leftColumn);
            _applyMode = AddChoiceRow(install, 0, "설치 반영 방식",
                new SettingChoice("Direct", "빠른 덮어쓰기"),
                new SettingChoice("Safe", "안전 교체 및 자동 복구"),
                new SettingChoice("DirectClean", "빠른 덮어쓰기 (클린 설치 시에도 적용)"));
            // Warning-colored note that stays empty unless DirectClean is chosen (see
            // UpdateApplyModeNote).
            _applyModeNote = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Warning,
                Font = Theme.MetaFont,
                BackColor = Color.Transparent,
                UseMnemonic = false,
                Text = ""
            };
            var applyNotePanel = new Panel { Height = Theme.S(46), BackColor = Color.Transparent };
            applyNotePanel.Controls.Add(_applyModeNote);
            // A caption-less row. The panel is neither a fitted part nor a label, so LayoutRows
            // uses its own 46-pixel height inside the default row height.
            install.AddControlRow(null, applyNotePanel, null);
            _applyMode.SelectedIndexChanged += delegate { UpdateApplyModeNote(); };
            // Widened once the handle exists, so the drop-down list can show the longest label,
            // which may be wider than the box.
            _applyMode.HandleCreated += delegate { FitChoiceDropDown(_applyMode); };
            _newCleanDefault = AddChoiceRow(install, 0, NewCleanDefaultCaption,
                new SettingChoice("1", "적용을 기본값으로 적용"),
                new SettingChoice("0", "해제를 기본값으로 적용"));
            _newCleanDefault.HandleCreated += delegate { FitChoiceDropDown(_newCleanDefault); };
            // Selects "0" (off) until RefreshPage loads the stored value. AddChoiceRow had already
            // selected the first item, "1".
            _newCleanDefault.SelectedIndex = 1;
            var newCleanNotePanel = new Panel { Height = Theme.S(46), BackColor = Color.Transparent };
            newCleanNotePanel.Controls.Add(new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Theme.Muted,
                Font = Theme.MetaFont,
                BackColor = Color.Transparent,
                UseMnemonic = false,
                Text = NewCleanDefaultNote
            });
            install.AddControlRow(null, newCleanNotePanel, null);
            _makeVersionFolder = new CheckBox { Text = "설치 폴더에 버전 표시 폴더 만들기", AutoSize = true, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent, UseMnemonic = false };
            _toolTip.SetToolTip(_makeVersionFolder, GetSettingHelpText("버전을 폴더로 만들어주기"));
            install.AddControlRow(CreateCaptionWithHelp("버전을 폴더로 만들어주기"), _makeVersionFolder, null);
            // Read-only: only the default button changes the text, and RefreshPage reloads it.
            _backupPath = new TextBox { Font = Theme.BodyFont, BorderStyle = BorderStyle.FixedSingle, ReadOnly = true, BackColor = Theme.ControlBack, ForeColor = Theme.Text };
            // The tooltip always shows the absolute folder that a relative entry resolves to.
            _backupPath.TextChanged += delegate { _toolTip.SetToolTip(_backupPath, BackupDirectory(_backupPath.Text)); };
            _backupDefault = new FlatButton(BackupDefaultButtonText, ButtonVariant.Secondary, Glyph.None) { Height = Theme.S(32) };
            _toolTip.SetToolTip(_backupDefault, "백업 위치를 기본값 Backups(Portable Manager 폴더 안)로 바꿉니다. [설정 저장]을 눌러야 저장됩니다.");
            // Changes only the field. The next save sends BackupDir because the field now differs
            // from _loadedBackupDir, unless the default was already loaded.
            _backupDefault.Click += delegate
            {
                _backupPath.Text = DefaultBackupDir;
                _status.Text = "백업 위치를 기본값(Backups)으로 바꿨습니다. [설정 저장]을 누르면 저장됩니다.";
            };
            _openBackups = new FlatButton("", ButtonVariant.Secondary, Glyph.Folder) { IconOnly = true, Size = Theme.S(38, 32) };
            _toolTip.SetToolTip(_openBackups, "백업 폴더 열기");
            // Opens the folder resolved from the current field, which may not be saved yet.
            _openBackups.Click += delegate { OpenBackupFolder(); };
            // The two buttons share the row's single action slot inside their own container.
            var backupButtons = new BackupButtonsPanel(_backupDefault, _openBackups);
            install.AddControlRow(CreateCaptionWithHelp("백업 위치"), _backupPath, backupButtons);
            var external = CreateSettingsGroup("외부 프로그램", Glyph.External, _leftColumn);
            _totalCommander = AddTextRow(external, 0, "Total Commander", BrowseMode.Exe);
            _mainDbPath = AddTextRow(external, 1, "메인 DB", BrowseMode.Json);

            var display = CreateSettingsGroup("테마 / 화면", Glyph.Palette, _rightColumn);
            var themeChoices = new List<SettingChoice>();
            // Lists every id in Theme.ThemeIds, labeled with Theme.ThemeLabel.
            foreach (string id in Theme.ThemeIds) themeChoices.Add(new SettingChoice(id, Theme.ThemeLabel(id)));
            _theme = AddChoiceRow(display, 0, "테마", themeChoices.ToArray());
            _themePreview = new ThemeSwatchPreview { Size = Theme.S(104, 26) };
            // Only the swatch follows the selection; the application theme changes only through
            // the save flow.
            _theme.SelectedIndexChanged += delegate { _themePreview.ThemeId = ChoiceValue(_theme, "Normal"); };
            // Index 0 is the theme row, so the preview becomes that row's extra control.
            // LayoutRows then caps the combo's width so both fit.
            display.SetRowExtra(0, _themePreview);
            var archive = CreateSettingsGroup("압축 도구", Glyph.Backup, _rightColumn);
            _bandizip = AddTextRow(archive, 0, "Bandizip", BrowseMode.Exe);
            _sevenZip = AddTextRow(archive, 1, "7-Zip", BrowseMode.Exe);
            _innounp = AddTextRow(archive, 2, "innounp", BrowseMode.Exe);
            _lessmsi = AddTextRow(archive, 3, "lessmsi", BrowseMode.Exe);
            var github = CreateSettingsGroup("GitHub", Glyph.Engine, _rightColumn);
            // First row of the GitHub group: SetRowExtra(0, …) below attaches the show box to it.
            _githubToken = AddPasswordRow(github, 0, "새 토큰");
            _showToken = new CheckBox { Text = "표시", AutoSize = true, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent };
            // Toggles masking of the text being typed only; the stored token is never loaded into
            // this field.
            _showToken.CheckedChanged += delegate { _githubToken.UseSystemPasswordChar = !_showToken.Checked; };
            _toolTip.SetToolTip(_showToken, "체크하면 지금 입력 중인 GitHub 토큰을 화면에 표시합니다. 저장된 토큰 자체를 읽어 보여주는 기능은 아닙니다.");
            github.SetRowExtra(0, _showToken);
            _tokenStorage = AddChoiceRow(github, 1, TokenStorageCaption,
                new SettingChoice("Windows", TokenStorageWindowsLabel),
                new SettingChoice("Portable", TokenStoragePortableLabel));
            _tokenStorage.HandleCreated += delegate { FitChoiceDropDown(_tokenStorage); };
            _tokenStorageNote = new FittedNote();
            github.AddControlRow(null, _tokenStorageNote, null);
            // Switching the storage choice updates the note immediately; nothing is stored until a
            // save.
            _tokenStorage.SelectedIndexChanged += delegate { UpdateTokenStorageNote(); };
            // Gives the note its first text so the first layout measures a real height.
            UpdateTokenStorageNote();
            // Placeholder text until the first status answer or failure replaces it.
            _tokenStatus = new FittedLabel { ForeColor = Theme.Muted, Font = Theme.BodyFont, Text = "저장 토큰 확인 중..." };
            // Disabled until a status answer reports a stored token. SetTokenStatus keeps that
            // flag in Tag so SetBusy can restore the enabled state.
            _clearToken = new FlatButton("저장 토큰 삭제", ButtonVariant.Danger, Glyph.Trash) { Enabled = false };
            _clearToken.Click += async delegate
            {
                await ClearStoredTokenAsync();
            };
            github.AddControlRow(CreateCaptionWithHelp("저장된 토큰"), _tokenStatus, _clearToken);
            _checkToken = new FlatButton(TokenCheckText, ButtonVariant.Secondary, Glyph.Refresh);
            _toolTip.SetToolTip(_checkToken, "버전 확인에 쓰는 토큰으로 GitHub에 한 번 물어 인증 결과와 남은 조회 횟수를 보여 줍니다. 토큰이 없으면 비인증 한도를 확인합니다. 설정은 바꾸지 않습니다.");
            // The second press of a double click arrives with Clicks of 2 or more. Marking it
            // makes the Click that follows be ignored, so one double click does not start a check
            // and then cancel it.
            _checkToken.MouseDown += (sender, e) =>
               {
                   _skipCheckClick = e.Button == MouseButtons.Left && e.Clicks >= 2;
               };
            // Clearing the mark on leave and on key presses means a stale flag cannot swallow a
            // later single click or a keyboard activation.
            _checkToken.MouseLeave += delegate { _skipCheckClick = false; };
            _checkToken.KeyDown += (sender, e) =>
              {
                  _skipCheckClick = false;
              };
            _checkToken.Click += async delegate
            {
                if (_skipCheckClick)
                {
                    _skipCheckClick = false;
                    return;
                }
                await CheckTokenAsync();
            };
            // The panel hosts the check button above the result title and detail, and lays out all
            // three in FitHeight.
            _tokenAuth = new TokenAuthPanel(_checkToken);
            github.AddControlRow(CreateCaptionWithHelp(TokenAuthCaption), _tokenAuth, null);
            // A rule between the token rows above and the sound rows below.
            github.AddSeparatorRow();
            // Defaults to on before RefreshPage, matching the default of 1 read for
            // CompletionSound.
            _completionSound = new CheckBox { Text = "확인 및 업데이트시 완료 소리 재생", AutoSize = true, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent, UseMnemonic = false, Checked = true };
            _toolTip.SetToolTip(_completionSound, GetSettingHelpText("완료 소리"));
            _completionSoundLimit = new CheckBox { Text = "일정 갯수 이상시에만 재생", AutoSize = true, ForeColor = Theme.Text, Font = Theme.BodyFont, BackColor = Color.Transparent, UseMnemonic = false };
            _toolTip.SetToolTip(_completionSoundLimit, CompletionSoundLimitTip);
            // The count limit only means something when sound is on, so it is disabled otherwise.
            // RefreshPage sets the same rule directly.
            _completionSound.CheckedChanged += delegate { _completionSoundLimit.Enabled = _completionSound.Checked; };
            github.AddControlRow(CreateCaptionWithHelp("완료 소리"), _completionSound, null);
            github.AddControlRow(null, _completionSoundLimit, null);
            // Created last, but its sequence places it after the external group in the left
            // column.
            var categories = CreateSettingsGroup("카테고리", Glyph.Tag, _leftColumn);
            _categorySummary = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Theme.Muted, Font = Theme.BodyFont, BackColor = Color.Transparent, UseMnemonic = false };
            _manageCategories = new FlatButton("분류 및 색상 관리", ButtonVariant.Secondary, Glyph.Palette);
            _toolTip.SetToolTip(_manageCategories, "분류 및 색상 관리 창을 엽니다. 분류를 추가 · 삭제하고 이름 · 순서 · 색상을 바꾸거나 기본색으로 되돌릴 수 있으며, 변경 내용은 바로 저장됩니다.");
            _manageCategories.Click += delegate { ShowCategoryManager(); };
            categories.AddControlRow(CreateCaptionWithHelp("분류 및 색상"), _categorySummary, _manageCategories);
            // Fill-docked controls take the space left after the others. The header and footer,
            // added later, are docked first, so the viewport fills what remains between them.
            Controls.Add(viewport);
            Controls.Add(footer);
            Controls.Add(header);
        }

        /// <summary>
        /// Uses two columns when the viewport is at least 1000 scaled pixels wide. Otherwise one
        /// column at least 460 wide, which may scroll sideways.
        /// </summary>
        private void LayoutColumns(Panel viewport)
        {
            int gap = Theme.S(24);
            int inset = Theme.S(20);
            int available = viewport.ClientSize.Width;
            bool twoColumn = available >= Theme.S(1000);
            int width = twoColumn ? available : Math.Max(Theme.S(460), available);
            // Two columns at 100% scaling and width 1200: (1200 - 48 - 20) / 2 = 566 each, left at
            // x 24, right at 24 + 566 + 20 = 610. One column at width 800: 800 - 48 = 752.
            int half = twoColumn ? (width - gap * 2 - inset) / 2 : width - gap * 2;
            int leftHeight = StackGroups(_leftColumn, half);
            int rightHeight = StackGroups(_rightColumn, half);
            _leftColumn.SetBounds(gap, Theme.S(14), half, leftHeight);
            // In one-column mode the right groups go directly under the left ones, 12 scaled
            // pixels apart.
            if (twoColumn) _rightColumn.SetBounds(gap + half + inset, Theme.S(14), half, rightHeight);
            else _rightColumn.SetBounds(gap, Theme.S(14) + leftHeight + Theme.S(12), half, rightHeight);
            int contentHeight = twoColumn ? Math.Max(leftHeight, rightHeight)
                : leftHeight + Theme.S(12) + rightHeight;
            // AutoScrollPosition is negated: the container's location is the
            // viewport's current scroll offset.
            _columns.SetBounds(0, viewport.AutoScrollPosition.Y, width, contentHeight + Theme.S(28));
            // Only the outermost call re-lays out the viewport, which recomputes its scroll range
            // from the new _columns bounds.
            if (_rangeFollowing) return;
            _rangeFollowing = true;
            try
            {
                viewport.PerformLayout();
            }
            finally
            {
                _rangeFollowing = false;
            }
        }

        // Stacks the column's groups in creation order and returns the column height.
        private static int StackGroups(Panel column, int width)
        {
            int y = 0;
            var groups = new List<SettingsGroup>();
            foreach (Control child in column.Controls)
                if (child is SettingsGroup) groups.Add((SettingsGroup)child);
            // Sorting by Sequence fixes the visual order to creation order, whatever order the
            // Controls collection holds.
            groups.Sort(delegate(SettingsGroup a, SettingsGroup b) { return a.Sequence.CompareTo(b.Sequence); });
            foreach (SettingsGroup group in groups)
            {
                // Each group lays out its rows at this width and reports its own height.
                int groupHeight = group.LayoutRows(width);
                group.SetBounds(0, y, width, groupHeight);
                y += groupHeight + Theme.S(12);
            }
            // Removes the gap added after the last group. An empty column yields 0.
            return Math.Max(0, y - Theme.S(12));
        }

        /// <summary>
        /// A plain refresh queries the engine only if the status is unknown or the stored token
        /// settings changed.
        /// </summary>
        public void RefreshPage() { RefreshPage(false); }

        // The explicit reread always asks the engine for the token status again.
        private void ReloadFromDisk()
        {
            if (_operationCancellation != null) return;
            // Loads the file before RefreshPage also calls Refresh. Unsaved edits, including a
            // typed token, are replaced without asking.
            _repository.Load();
            RefreshPage(true);
        }

        /// <summary>
        /// Copies every stored setting into its control, with a default for each missing key, then
        /// decides whether the token status needs a new query.
        /// </summary>
        private void RefreshPage(bool queryTokenStatus)
        {
            if (_operationCancellation != null) return; // never disturb an active save/migration
            _repository.Refresh();
            // Text settings use their defaults only when the key is missing. The default install
            // folder is the relative Apps; lessmsi uses DefaultLessmsiPath.
            _defaultAppDir.Text = _repository.GetSettingString("DefaultAppDir", "Apps");
            _mainDbPath.Text = _repository.GetSettingString("MainDbPath", "");
            _sevenZip.Text = _repository.GetSettingString("7ZipPath", "");
            _bandizip.Text = _repository.GetSettingString("BandizipPath", "");
            _innounp.Text = _repository.GetSettingString("InnounpPath", "");
            _lessmsi.Text = _repository.GetSettingString("LessmsiPath", DefaultLessmsiPath);
            _totalCommander.Text = _repository.GetSettingString("TotalCommanderPath", "");
            SelectChoice(_folderMethod, _repository.GetSettingString("FolderOpenMethod", "Explorer"));
            // The theme shown comes from UiThemePreference.Resolve, given the runtime folder and
            // the stored Theme value.
            SelectChoice(_theme, UiThemePreference.Resolve(RuntimeDirectory, _repository.GetSettingString("Theme", "Normal")));
            _themePreview.ThemeId = ChoiceValue(_theme, "Normal");
            // SelectChoice falls back to the first item for unknown values, so an unrecognized
            // mode shows as Direct.
            SelectChoice(_applyMode, _repository.GetSettingString("InstallApplyMode", "Direct"));
            UpdateApplyModeNote();
            // Only a stored 1 counts as on; any other number selects "0".
            SelectChoice(_newCleanDefault, _repository.GetSettingInt("NewProgramCleanInstall", 0) == 1 ? "1" : "0");
            _makeVersionFolder.Checked = _repository.GetSettingInt("MakeVersionFolder", 0) == 1;
            _completionSound.Checked = _repository.GetSettingInt("CompletionSound", 1) == 1;
            // Stored as a number but read as a flag: 1 means play only above the count thresholds.
            _completionSoundLimit.Checked = _repository.GetSettingInt("CompletionSoundMinCount", 0) == 1;
            _completionSoundLimit.Enabled = _completionSound.Checked;
            // The loaded value becomes the baseline, so a save sends BackupDir only if the user
            // changed it.
            _backupPath.Text = SavedBackupDir();
            _loadedBackupDir = _backupPath.Text;
            _toolTip.SetToolTip(_backupPath, BackupDirectory(_backupPath.Text));
            UpdateCategorySummary();
            // A typed token is discarded and masking is restored, so an unsaved secret does not
            // stay on screen across refreshes.
            _githubToken.Clear();
            _showToken.Checked = false;
            _githubToken.UseSystemPasswordChar = true;
            // Re-read each refresh, so the storage choice reflects what is actually stored, not an
            // unsaved selection.
            _loadedTokenStorage = SavedTokenStorage();
            SelectChoice(_tokenStorage, _loadedTokenStorage);
            UpdateTokenStorageNote();

            // A changed stored token forces a new status query; otherwise an
            // unanswered check falls back to the pre-check view.
            if (_tokenStatusKnown && !string.Equals(_tokenStamp, TokenStamp(), StringComparison.Ordinal))
                queryTokenStatus = true;
            else if (_tokenStatusKnown && !_tokenAnswerShown)
                ShowTokenAuth(TokenAuthView.BeforeCheck(_tokenInfo));
            // Any earlier message is cleared so the status matches the freshly loaded values.
            _status.Text = "";

            // The first visit always queries, because _tokenStatusKnown starts false.
            if (queryTokenStatus || !_tokenStatusKnown)
                LoadTokenStatusAsync();
        }

        /// <summary>
        /// Fire-and-forget query of the stored-token status; errors are shown in the status label,
        /// not thrown. It does nothing while a query or a busy operation is running.
        /// </summary>
        private async void LoadTokenStatusAsync()
        {
            if (_tokenStatusLoading || _operationCancellation != null) return;
            _tokenStatusLoading = true;
            // Snapshot used to tell whether a check started and finished while this query was
            // awaiting.
            int checksBefore = _tokenChecks;
            try
            {
                try
                {
                    EngineResponse response = await _engine.ExecuteAsync(
                        new EngineRequest { Action = "settingsStatus" }, CancellationToken.None);
                    if (!response.Success)
                    {
                        ShowTokenStatusFailure(response.Message, checksBefore);
                        return;
                    }
                    // A check finished meanwhile: its answer stays on screen.
                    SetTokenStatus(response.Data, _tokenChecks != checksBefore);
                    // The same status data is handed to LogFolderOpener.Remember.
                    LogFolderOpener.Remember(response.Data);
                }
                catch (Exception error)
                {
                    ShowTokenStatusFailure(error.Message, checksBefore);
                }
            }
            finally
            {
                _tokenStatusLoading = false;
            }
        }

        /// <summary>
        /// Marks the status unknown so the next RefreshPage queries again. The delete button is
        /// disabled because nothing is known about a stored token.
        /// </summary>
        private void ShowTokenStatusFailure(string message, int checksBefore)
        {
            _tokenStatus.Text = "확인 실패: " + message;
            _clearToken.Enabled = false;
            _tokenStatusKnown = false;
            _tokenInfo = null;
            // With no check since the query began, the panel shows the not-known view. Otherwise
            // the check's answer stays and only the layout follows the new status text.
            if (_tokenChecks == checksBefore)
            {
                ShowTokenAuth(TokenAuthView.NotKnown());
                return;
            }
            if (_relayout != null) _relayout();
        }

        /// <summary>
        /// Order: mark busy, collect every field, preview the theme, await the engine, reload the
        /// repository, update the token status, store the UI theme and announce it. The finally
        /// block ends or confirms any preview that was not handed off.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            if (_operationCancellation != null) return;
            _operationCancellation = new CancellationTokenSource();
            AppDiagnostics.Perf("SAVE start");
            string themeBeforeSave = Theme.Name;
            bool themeApplied = false;
            bool saveSucceeded = false;
            bool themeNotified = false;
            SetBusy(true, "기존 엔진 규칙으로 검증 및 저장 중...");
            try
            {
                // Case-insensitive keys, matching how the values are read back with
                // GetSettingString.
                var settings = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Text fields are trimmed, and a null Text becomes an empty string, so the engine
                // never receives null for these keys.
                settings["DefaultAppDir"] = (_defaultAppDir.Text ?? "").Trim();
                settings["MainDbPath"] = (_mainDbPath.Text ?? "").Trim();
                settings["7ZipPath"] = (_sevenZip.Text ?? "").Trim();
                settings["BandizipPath"] = (_bandizip.Text ?? "").Trim();
                settings["InnounpPath"] = (_innounp.Text ?? "").Trim();
                settings["LessmsiPath"] = (_lessmsi.Text ?? "").Trim();
                settings["FolderOpenMethod"] = ChoiceValue(_folderMethod, "Explorer");
                settings["TotalCommanderPath"] = (_totalCommander.Text ?? "").Trim();
                // The engine stores its own theme value, which Theme.EngineThemeFor derives from
                // the selected UI theme id.
                settings["Theme"] = Theme.EngineThemeFor(ChoiceValue(_theme, "Normal"));
                settings["InstallApplyMode"] = ChoiceValue(_applyMode, "Direct");
                settings["MakeVersionFolder"] = _makeVersionFolder.Checked ? 1 : 0;
                // The combo holds "1" or "0"; the engine receives the number.
                settings["NewProgramCleanInstall"] = ChoiceValue(_newCleanDefault, "0") == "1" ? 1 : 0;
                settings["CompletionSound"] = _completionSound.Checked ? 1 : 0;
                settings["CompletionSoundMinCount"] = _completionSoundLimit.Checked ? 1 : 0;
                // The token field is sent on every save, trimmed and possibly empty.
                settings["GitHubToken"] = (_githubToken.Text ?? "").Trim();
                // 백업 위치 is only sent when it differs from the last loaded or saved value.
                string backupRaw = _backupPath.Text;
                string backupDir = (backupRaw ?? "").Trim();
                // With "Backups" loaded, a field of "Backups " trims to the same value and is not
                // sent; a field of "D:\Bak" is sent.
                if (!string.Equals(backupDir, (_loadedBackupDir ?? "").Trim(), StringComparison.Ordinal))
                    settings["BackupDir"] = backupDir;
                // Sent when the storage choice changed, or when a new token was typed even if the
                // choice is unchanged, so the new token's storage is stated explicitly.
                string storage = ChoiceValue(_tokenStorage, "Windows");
                if (!string.Equals(storage, _loadedTokenStorage, StringComparison.Ordinal)
                    || Convert.ToString(settings["GitHubToken"]).Length > 0)
                    settings["GitHubTokenStorage"] = storage;

                EngineRequest request = new EngineRequest { Action = "saveSettings" };
                request.Data["Settings"] = settings;
                string selectedTheme = ChoiceValue(_theme, "Normal");
                // The event is copied to a local before the null check. A preview is requested
                // only when someone listens and the selection differs from the current Theme.Name.
                Action<string> themePreview = ThemePreviewRequested;
                if (themePreview != null && !selectedTheme.Equals(themeBeforeSave, StringComparison.OrdinalIgnoreCase))
                {
                    themePreview(selectedTheme);
                    themeApplied = true;
                    // The status mentions the preview only if the theme really switched, since the
                    // subscriber may not apply it.
                    if (!Theme.Name.Equals(themeBeforeSave, StringComparison.OrdinalIgnoreCase))
                        _status.Text = "기존 엔진 규칙으로 검증 및 저장 중... (테마는 미리 표시 · 저장이 끝나면 확정)";
                }
                AppDiagnostics.Perf("SAVE engine-request");
                // The await can end in OperationCanceledException, which has its own message
                // below.
                EngineResponse response = await _engine.ExecuteAsync(request, _operationCancellation.Token);
                AppDiagnostics.Perf("SAVE engine-answer success=" + response.Success);
                // An engine failure leaves the fields as typed. The finally block then ends the
                // preview because the save did not succeed.
                if (!response.Success)
                {
                    _status.Text = "저장 실패: " + response.Message + (themeApplied ? " · 테마는 이전 테마로 되돌림" : "");
                    return;
                }
                saveSucceeded = true;
                // Reloaded so the baselines below and the next refresh reflect what the engine
                // actually wrote.
                _repository.Load();
                AppDiagnostics.Perf("SAVE config-read");
                // The saved token belongs to the engine now; the field does not keep it.
                _githubToken.Clear();
                _loadedBackupDir = backupDir;
                _loadedTokenStorage = SavedTokenStorage();
                // When the engine reports the token unchanged, a check answer already on screen
                // stays. A changed token resets the panel to the before-check view.
                SetTokenStatus(response.Data, !EngineData.Boolean(response.Data, "TokenChanged", false));
                string tokenNote = EngineData.String(response.Data, "TokenNote", "");
                string savedTheme = EngineData.String(response.Data, "Theme", "Normal");
                string selectedThemeForSave = ChoiceValue(_theme, "Normal");
                // If the engine stored the value the selection maps to, the selected UI id is
                // kept. Otherwise the engine's value, normalized, wins.
                string resolvedTheme = Theme.EngineThemeFor(selectedThemeForSave).Equals(savedTheme, StringComparison.OrdinalIgnoreCase)
                    ? selectedThemeForSave
                    : Theme.NormalizeThemeId(savedTheme);
                UiThemePreference.Save(RuntimeDirectory, resolvedTheme);
                bool themeChanged = !resolvedTheme.Equals(themeBeforeSave, StringComparison.OrdinalIgnoreCase);
                AppDiagnostics.Perf("SAVE theme-handoff changed=" + themeChanged);
                Action<string> themeHandoff = ThemeChanged;
                // Set before the handler runs, so if the handler throws, the finally block does
                // not send a second theme event.
                themeNotified = true;
                if (themeHandoff != null) themeHandoff(resolvedTheme);
                _status.Text = "설정 저장 완료" + (themeChanged ? " · 테마 즉시 적용" : "")
                    + (string.IsNullOrWhiteSpace(tokenNote) ? "" : " · " + tokenNote);
            }
            catch (OperationCanceledException)
            {
                // The rollback note appears only when a preview was shown and the save had not yet
                // succeeded.
                _status.Text = "설정 저장이 취소되었습니다." + (themeApplied && !saveSucceeded ? " 테마는 이전 테마로 되돌렸습니다." : "");
            }
            catch (Exception ex)
            {
                _status.Text = "저장 오류: " + ex.Message;
            }
            finally
            {
                // A preview that was never handed off is settled here. After a successful save the
                // selection is stored and announced; otherwise ThemePreviewEnded asks listeners to
                // drop the preview.
                if (themeApplied && !themeNotified)
                {
                    if (saveSucceeded)
                    {
                        string restoredTheme = ChoiceValue(_theme, "Normal");
                        UiThemePreference.Save(RuntimeDirectory, restoredTheme);
                        Action<string> restored = ThemeChanged;
                        if (restored != null) restored(restoredTheme);
                    }
                    else
                    {
                        Action cancelPreview = ThemePreviewEnded;
                        if (cancelPreview != null) cancelPreview();
                    }
                }
                // The busy marker is cleared before SetBusy so the page is idle again. Passing the
                // current status text keeps the final message.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetBusy(false, _status.Text);
                AppDiagnostics.Perf("SAVE end");
            }
        }

        /// <summary>
        /// LogFolderOpener.OpenAsync returns the message to show. Exceptions are reported the same
        /// way.
        /// </summary>
        private async Task OpenLogFolderAsync()
        {
            if (_operationCancellation != null || _openingLogs) return;
            _openingLogs = true;
            try
            {
                _status.Text = await LogFolderOpener.OpenAsync(_engine);
            }
            catch (Exception error)
            {
                _status.Text = "로그 폴더 열기 오류: " + error.Message;
            }
            finally
            {
                _openingLogs = false;
            }
        }

        /// <summary>
        /// Asks for confirmation before touching the engine. The wording names the Windows account
        /// or the portable file according to _loadedTokenStorage, and notes that
        /// environment-variable tokens are not deleted.
        /// </summary>
        private async Task ClearStoredTokenAsync()
        {
            if (_operationCancellation != null) return;
            string storedLocation = _loadedTokenStorage == "Portable" ? "포터블 저장 파일에 있는" : "현재 Windows 사용자 계정에 저장된";
            string confirmation = storedLocation + " GitHub 토큰을 삭제하시겠습니까?\r\n환경 변수 토큰은 삭제하지 않습니다.";
            Func<string, bool> confirmTokenDeletion = TokenDeleteConfirmOverride;
            bool confirmed = confirmTokenDeletion != null
                ? confirmTokenDeletion(confirmation)
                : MessageBox.Show(FindForm(), confirmation, "토큰 삭제 확인",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            // Declining leaves the page idle; the busy marker is created only after confirmation.
            if (!confirmed) return;
            _operationCancellation = new CancellationTokenSource();
            SetBusy(true, "저장된 토큰 삭제 중...");
            try
            {
                EngineResponse response = await _engine.ExecuteAsync(
                    new EngineRequest { Action = "clearStoredToken" }, _operationCancellation.Token);
                if (!response.Success)
                {
                    _status.Text = "토큰 삭제 실패: " + response.Message;
                    return;
                }
                // The repository is reloaded and the storage mode re-read, because the engine
                // changed the stored token settings.
                _repository.Load();
                _githubToken.Clear();
                _loadedTokenStorage = SavedTokenStorage();
                // No keep flag here, so the auth panel always returns to the before-check view for
                // the new status.
                SetTokenStatus(response.Data);
                string note = EngineData.String(response.Data, "TokenNote", "");
                _status.Text = "저장된 GitHub 토큰을 삭제했습니다." + (string.IsNullOrWhiteSpace(note) ? "" : " " + note);
            }
            catch (Exception ex)
            {
                _status.Text = "토큰 삭제 오류: " + ex.Message;
            }
            finally
            {
                _operationCancellation.Dispose();
                _operationCancellation = null;
                SetBusy(false, _status.Text);
            }
        }

        /// <summary>
        /// Ignores repeated link clicks while a browser start is pending.
        /// </summary>
        private bool _openingHomepage;

        // The browser is started off the UI thread; only a failure is reported.
        private async void OpenHomepage()
        {
            if (_openingHomepage) return;
            _openingHomepage = true;
            string url = HomepageUrl;
            Action<string> openOverride = HomepageOpenOverride;
            string failure;
            try
            {
                // The inner catch logs through AppDiagnostics and returns the message. The outer
                // catch covers a failure of the task itself, so failure is always assigned.
                failure = await Task.Run(() =>
                {
                    try
                    {
                        if (openOverride != null)
                        {
                            openOverride(url);
                        }
                        else
                        {
                            LogFolderOpener.ShellOpen(url);
                        }
                        return (string)null;
                    }
                    catch (Exception error)
                    {
                        AppDiagnostics.LogException("SettingsPage.OpenHomepage", error);
                        return error.Message;
                    }
                });
            }
            catch (Exception error)
            {
                failure = error.Message;
            }
            finally
            {
                _openingHomepage = false;
            }
            // The page may have been disposed while awaiting; nothing is written to it then. A
            // successful open leaves the status unchanged.
            if (IsDisposed || _status == null || _status.IsDisposed) return;
            if (failure != null) _status.Text = "홈페이지를 열지 못했습니다: " + failure;
        }

        /// <summary>
        /// Disables the buttons that start engine work or edit the backup field, and writes the
        /// status text.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _save.Enabled = !busy;
            _reload.Enabled = !busy;
            _openLogs.Enabled = !busy;
            _backupDefault.Enabled = !busy;
            // The delete button needs the page idle and a stored token, recorded as a bool in Tag
            // by SetTokenStatus.
            _clearToken.Enabled = !busy && _clearToken.Tag is bool && (bool)_clearToken.Tag;
            // During a check the check button stays enabled so a second press can cancel it.
            _checkToken.Enabled = !busy || _checkingToken;
            _status.Text = status ?? "";
        }

        /// <summary>
        /// Turns a status dictionary into the stored-token line, its color and the delete button
        /// state, and records it as the known status. Readability defaults to presence, so a
        /// missing key treats a present token as readable.
        /// </summary>
        private void SetTokenStatus(IDictionary<string, object> info, bool keepCheckResult = false)
        {
            bool present = EngineData.Boolean(info, "StoredTokenPresent", false);
            bool readable = EngineData.Boolean(info, "StoredTokenReadable", present);
            string storage = EngineData.String(info, "TokenStorage", "Windows");
            _tokenStatus.Text = !present ? "저장 토큰 없음"
                : !readable ? "저장 토큰 있음 · 이 PC에서 읽을 수 없음"
                : "저장 토큰 있음 · " + (storage == "Portable" ? "포터블 저장" : "Windows 보호 저장");
            _tokenStatus.ForeColor = !present ? Theme.Muted : readable ? Theme.Text : Theme.Danger;
            _clearToken.Tag = present;
            _clearToken.Enabled = present && _operationCancellation == null;
            _tokenStatusKnown = true;
            _tokenInfo = info;
            _tokenStamp = TokenStamp();
            // The panel is reset unless keepCheckResult is set and an answer is shown or a check
            // is running. With keep and a shown answer only the layout is redone; with keep and
            // neither, the panel still resets.
            if (!keepCheckResult || (!_tokenAnswerShown && !_checkingToken))
            {
                ShowTokenAuth(TokenAuthView.BeforeCheck(info));
                return;
            }
            if (_relayout != null) _relayout();
        }

        /// <summary>
        /// Reports Portable only when GitHubTokenStorage is "Portable" (any case) and both
        /// GitHubTokenProtected and GitHubToken are blank. For example, storage "portable" with a
        /// non-blank protected value gives Windows.
        /// </summary>
        private string SavedTokenStorage()
        {
            bool portable = string.Equals(_repository.GetSettingString("GitHubTokenStorage", "").Trim(), "Portable", StringComparison.OrdinalIgnoreCase);
            if (!portable
                || !string.IsNullOrWhiteSpace(_repository.GetSettingString("GitHubTokenProtected", ""))
                || !string.IsNullOrWhiteSpace(_repository.GetSettingString("GitHubToken", "")))
                return "Windows";
            return "Portable";
        }

        // A hash of the stored token settings, so a change on disk can be noticed
        // without keeping the token itself.
        private string TokenStamp()
        {
            // Newline separators keep the fields apart, so moving text from one setting to the
            // next changes the hash. The environment-variable setting is included too.
            string source = SavedTokenStorage()
                + "\n" + _repository.GetSettingString("GitHubTokenFile", "")
                + "\n" + _repository.GetSettingString("GitHubTokenProtected", "")
                + "\n" + _repository.GetSettingString("GitHubToken", "")
                + "\n" + _repository.GetSettingString("GitHubTokenEnv", "");
            // Base64 of a SHA-256 digest is compared as a string with ordinal equality.
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(source)));
            }
        }

        /// <summary>
        /// Shows the plain-storage warning in warning color for Portable and the Windows note in
        /// muted color otherwise, then re-flows because the note height may change.
        /// </summary>
        private void UpdateTokenStorageNote()
        {
            bool portable = ChoiceValue(_tokenStorage, "Windows") == "Portable";
            _tokenStorageNote.Show(portable ? TokenStoragePortableNote : TokenStorageWindowsNote, portable ? Theme.Warning : Theme.Muted);
            if (_relayout != null) _relayout();
        }

        /// <summary>
        /// Any view shown without answer = true clears _tokenAnswerShown, so only a real check
        /// result counts as an answer for later refreshes.
        /// </summary>
        private void ShowTokenAuth(TokenAuthView view, bool answer = false)
        {
            _tokenAnswerShown = answer;
            _tokenAuth.Show(view);
            if (_relayout != null) _relayout();
        }

        /// <summary>
        /// Asks the engine for a live GitHub authentication and rate-limit check. A second press
        /// while checking cancels instead.
        /// </summary>
        private async Task CheckTokenAsync()
        {
            if (_checkingToken)
            {
                // A second press while checking cancels the running check.
                if (_operationCancellation != null) _operationCancellation.Cancel();
                return;
            }
            if (_operationCancellation != null) return;
            // The request carries no token, so an unsaved typed token cannot be checked. The user
            // is asked to save first.
            if ((_githubToken.Text ?? "").Trim().Length > 0)
            {
                ShowTokenAuth(new TokenAuthView("인증 확인 전", "입력한 새 토큰이 아직 저장되지 않았습니다. [설정 저장]을 누른 뒤 확인해 주세요.", StatusTone.Warning));
                _status.Text = "새 토큰을 먼저 저장해 주세요.";
                return;
            }
            // The counter rises before the await, which tells a concurrent status query that a
            // check happened.
            _checkingToken = true;
            _tokenChecks++;
            _operationCancellation = new CancellationTokenSource();
            _checkToken.Text = TokenCheckCancelText;
            _checkToken.Icon = Glyph.None;
            SetBusy(true, "GitHub 인증과 조회 한도 확인 중...");
            ShowTokenAuth(new TokenAuthView("GitHub에 확인하는 중...", "", StatusTone.Neutral));
            string outcome = "";
            try
            {
                // Uses the streaming call with no progress handlers, with the busy marker's token
                // for cancellation.
                EngineResponse response = await _engine.ExecuteStreamingAsync(
                    new EngineRequest { Action = "githubAuthCheck" }, null, null, _operationCancellation.Token);
                // Returning here still runs the finally block, which disposes the cancel source
                // and clears the check flag.
                if (IsDisposed) return;
                // A cancel that arrives after the engine has answered still ends as a cancel, not
                // as a shown result.
                _operationCancellation.Token.ThrowIfCancellationRequested();
                if (!response.Success)
                {
                    ShowTokenAuth(new TokenAuthView("확인하지 못함", response.Message, StatusTone.Warning));
                    outcome = "GitHub 인증을 확인하지 못했습니다.";
                }
                else
                {
                    // Renames the check's keys (StoredPresent, StoredReadable, Storage, Source,
                    // EnvName) to the status keys that SetTokenStatus and BeforeCheck read.
                    var info = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "StoredTokenPresent", EngineData.Boolean(response.Data, "StoredPresent", false) },
                        { "StoredTokenReadable", EngineData.Boolean(response.Data, "StoredReadable", false) },
                        { "TokenStorage", EngineData.String(response.Data, "Storage", "Windows") },
                        { "TokenSource", EngineData.String(response.Data, "Source", "None") },
                        { "TokenEnvName", EngineData.String(response.Data, "EnvName", "") }
                    };
                    // Because _checkingToken is still true, SetTokenStatus keeps the panel, and
                    // the check view shown next is marked as a real answer.
                    SetTokenStatus(info, true);
                    TokenAuthView view = TokenAuthView.AfterCheck(response.Data);
                    ShowTokenAuth(view, true);
                    outcome = view.Title;
                }
            }
            catch (OperationCanceledException)
            {
                if (IsDisposed) return;
                // A cancelled check falls back to the before-check view built from the last known
                // status.
                ShowTokenAuth(TokenAuthView.BeforeCheck(_tokenInfo));
                outcome = "확인을 취소했습니다.";
            }
            catch (Exception error)
            {
                if (IsDisposed) return;
                ShowTokenAuth(new TokenAuthView("확인하지 못함", error.Message, StatusTone.Warning));
                outcome = "GitHub 인증을 확인하지 못했습니다.";
            }
            finally
            {
                // Runs on every exit, including after disposal. The button is restored only when
                // the page still exists.
                _operationCancellation.Dispose();
                _operationCancellation = null;
                _checkingToken = false;
                if (!IsDisposed)
                {
                    _checkToken.Text = TokenCheckText;
                    _checkToken.Icon = Glyph.Refresh;
                    SetBusy(false, outcome);
                }
            }
        }

        /// <summary>
        /// Measures the wrapped text with the same flags used for painting, plus 2 scaled pixels.
        /// Empty text measures 0, so caption-less note rows shrink to their padding.
        /// </summary>
        private static int FittedTextHeight(Label label, int width)
        {
            if (string.IsNullOrEmpty(label.Text)) return 0;
            return TextRenderer.MeasureText(WrapWords(label.Text, label.Font, width), label.Font,
                new Size(Math.Max(1, width), 0), FittedWrap).Height + Theme.S(2);
        }

        // Breaks text first at " · " separators, then at spaces, so that each line fits the width.
        internal static string WrapWords(string text, Font font, int width)
        {
            var lines = new List<string>();
            string normalized = (text ?? "").Replace("\r\n", "\n");
            foreach (string paragraph in normalized.Split('\n'))
            {
                string line = null;
                // With "A · B · C", where "A · B" fits but "A · B · C" does not, the lines become
                // "A · B" and "C". A lone part that is too wide is then split at spaces by
                // AddWrapped.
                foreach (string part in paragraph.Split(new[] { " · " }, StringSplitOptions.None))
                {
                    string candidate = line == null ? part : line + " · " + part;
                    if (line == null || FitsLine(candidate, font, width))
                    {
                        line = candidate;
                    }
                    else
                    {
                        AddWrapped(lines, line, font, width);
                        line = part;
                    }
                }
                // Every paragraph adds at least one line, so blank paragraphs keep their blank
                // line. Empty text yields one empty line.
                AddWrapped(lines, line ?? "", font, width);
            }
            return string.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Measures on one unbounded line, so the width test is not affected by wrapping.
        /// </summary>
        private static bool FitsLine(string line, Font font, int width)
        {
            return TextRenderer.MeasureText(line, font, new Size(int.MaxValue, 0),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width <= width;
        }

        /// <summary>
        /// Greedy space wrap. The first word of each line is accepted even when it alone is wider
        /// than the width, so an over-long word occupies its own line.
        /// </summary>
        private static void AddWrapped(List<string> lines, string text, Font font, int width)
        {
            string line = null;
            foreach (string word in text.Split(' '))
            {
                string candidate = line == null ? word : line + " " + word;
                if (line == null || FitsLine(candidate, font, width))
                {
                    line = candidate;
                }
                else
                {
                    lines.Add(line);
                    line = word;
                }
            }
            lines.Add(line ?? "");
        }

        /// <summary>
        /// Folder of the configuration file, or empty when FilePath has no directory part.
        /// </summary>
        private string RuntimeDirectory
        {
            get { return Path.GetDirectoryName(_repository.FilePath) ?? ""; }
        }

        /// <summary>
        /// A missing or blank stored value gives DefaultBackupDir; other values are trimmed.
        /// </summary>
        private string SavedBackupDir()
        {
            string saved = _repository.GetSettingString("BackupDir", DefaultBackupDir);
            return string.IsNullOrWhiteSpace(saved) ? DefaultBackupDir : saved.Trim();
        }

        private string BackupDirectory()
        {
            return BackupDirectory(SavedBackupDir());
        }

        // Relative backup locations are resolved against the program folder (the runtime folder's parent).
        private string BackupDirectory(string configured)
        {
            if (string.IsNullOrWhiteSpace(configured)) configured = DefaultBackupDir;
            configured = configured.Trim();
            try
            {
                if (Path.IsPathRooted(configured)) return configured;
                DirectoryInfo parent = Directory.GetParent(RuntimeDirectory);
                return parent == null ? configured : Path.Combine(parent.FullName, configured);
            }
            catch (ArgumentException)
            {
                return configured;
            }
        }

        /// <summary>
        /// Resolves the field's current text and opens it in Explorer, quoted so spaces survive. A
        /// missing folder is reported and not created.
        /// </summary>
        private void OpenBackupFolder()
        {
            string folder = BackupDirectory(_backupPath.Text);
            try
            {
                if (!Directory.Exists(folder))
                {
                    _status.Text = "아직 백업 폴더가 없습니다. 첫 백업 때 만들어집니다: " + folder;
                    return;
                }
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                _status.Text = "백업 폴더를 열었습니다.";
            }
            catch (Exception error)
            {
                _status.Text = "백업 폴더 열기 오류: " + error.Message;
            }
        }

        /// <summary>
        /// Lists category names in store order. Two categories "A" and "B" give the count 2
        /// followed by "A, B". Without a store the button is disabled and a pointer to the program
        /// screen is shown.
        /// </summary>
        private void UpdateCategorySummary()
        {
            if (_categorySummary == null) return;
            if (_categories == null)
            {
                _categorySummary.Text = "프로그램 화면의 분류 메뉴에서 관리";
                _manageCategories.Enabled = false;
                return;
            }
            var names = new List<string>();
            foreach (CategoryInfo category in _categories.Categories) names.Add(category.Name);
            _categorySummary.Text = "분류 " + names.Count + "개 · " + string.Join(", ", names.ToArray());
            _toolTip.SetToolTip(_categorySummary, _categorySummary.Text);
            _manageCategories.Enabled = true;
        }

        /// <summary>
        /// Opens the manager modally with the library's items, or an empty list without a library,
        /// then refreshes the summary. The dialog stores its own changes.
        /// </summary>
        private void ShowCategoryManager()
        {
            if (_categories == null) return;
            IList<AppItem> items = _library == null ? (IList<AppItem>)new List<AppItem>() : _library.Items;
            using (var dialog = new CategoryManagerDialog(_categories, items))
            {
                dialog.ShowDialog(FindForm());
            }
            UpdateCategorySummary();
            _status.Text = "분류 설정은 변경 즉시 저장됩니다.";
        }

        /// <summary>
        /// Adds the group to its column with the next sequence number, which StackGroups uses for
        /// vertical order.
        /// </summary>
        private SettingsGroup CreateSettingsGroup(string title, Glyph glyph, Panel column)
        {
            var group = new SettingsGroup(title, glyph) { Sequence = ++_groupSequence };
            column.Controls.Add(group);
            return group;
        }

        private TextBox AddTextRow(SettingsGroup table, int row, string caption)
        {
            return AddTextRow(table, row, caption, BrowseMode.None);
        }

        /// <summary>
        /// Adds a caption, a text box and, for browse modes other than None, a folder button whose
        /// dialog title is built from the caption.
        /// </summary>
        private TextBox AddTextRow(SettingsGroup table, int row, string caption, BrowseMode browse)
        {
            var text = new TextBox { Font = Theme.BodyFont, BorderStyle = BorderStyle.FixedSingle };
            FlatButton browseButton = null;
            if (browse != BrowseMode.None)
            {
                browseButton = new FlatButton("", ButtonVariant.Secondary, Glyph.Folder) { IconOnly = true, Size = Theme.S(38, 32) };
                _toolTip.SetToolTip(browseButton, browse == BrowseMode.Folder ? "폴더 선택" : "파일 선택");
                browseButton.Click += delegate { Browse(text, browse, caption); };
            }
            table.AddControlRow(CreateCaptionWithHelp(caption), text, browseButton);
            return text;
        }

        /// <summary>
        /// Same row as a plain text row, with the typed characters masked.
        /// </summary>
        private TextBox AddPasswordRow(SettingsGroup table, int row, string caption)
        {
            TextBox text = AddTextRow(table, row, caption);
            text.UseSystemPasswordChar = true;
            return text;
        }

        /// <summary>
        /// Only DirectClean gets a note, warning that a failed clean install is not rolled back
        /// automatically. Other modes clear it.
        /// </summary>
        private void UpdateApplyModeNote()
        {
            if (_applyModeNote == null) return;
            _applyModeNote.Text = ChoiceValue(_applyMode, "Direct") == "DirectClean"
                ? "클린 설치에서도 빠른 덮어쓰기를 사용합니다. 보존 항목은 백업하지만, 실패 시 기존 설치본 전체를 자동 복구하지 않습니다."
                : "";
        }

        /// <summary>
        /// Only ever widens: each item's label width plus the scrollbar width and 16 scaled pixels
        /// is compared with the current drop-down width.
        /// </summary>
        private static void FitChoiceDropDown(ComboBox combo)
        {
            if (combo == null) return;
            int width = combo.DropDownWidth;
            foreach (object item in combo.Items)
            {
                width = Math.Max(width, TextRenderer.MeasureText(Convert.ToString(item), combo.Font).Width
                    + SystemInformation.VerticalScrollBarWidth + Theme.S(16));
            }
            combo.DropDownWidth = width;
        }

        /// <summary>
        /// DropDownList limits the box to the listed choices. The first choice is selected at once,
        /// so ChoiceValue reaches its fallback only for an empty list.
        /// </summary>
        private ComboBox AddChoiceRow(SettingsGroup table, int row, string caption, params SettingChoice[] choices)
        {
            var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Theme.BodyFont };
            combo.Items.AddRange(choices);
            table.AddControlRow(CreateCaptionWithHelp(caption), combo, null);
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            return combo;
        }

        /// <summary>
        /// Relative entries are resolved against the parent of the runtime folder, the same base
        /// BackupDirectory uses. A chosen path is written back as the dialog returns it.
        /// </summary>
        private void Browse(TextBox target, BrowseMode mode, string caption)
        {
            try
            {
                string current = (target.Text ?? "").Trim();
                string resolved = current;
                if (resolved.Length > 0 && !Path.IsPathRooted(resolved))
                {
                    DirectoryInfo parent = Directory.GetParent(Path.GetDirectoryName(_repository.FilePath) ?? "");
                    if (parent != null) resolved = Path.Combine(parent.FullName, resolved);
                }
                if (mode == BrowseMode.Folder)
                {
                    using (var dialog = new FolderBrowserDialog { Description = caption + " 선택" })
                    {
                        // The folder dialog starts at the current folder only when that folder
                        // exists.
                        if (Directory.Exists(resolved)) dialog.SelectedPath = resolved;
                        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) target.Text = dialog.SelectedPath;
                    }
                    return;
                }
                using (var dialog = new OpenFileDialog { RestoreDirectory = true })
                {
                    dialog.Title = caption + " 선택";
                    dialog.Filter = mode == BrowseMode.Json
                        ? "JSON (*.json)|*.json|모든 파일 (*.*)|*.*"
                        : "실행 파일 (*.exe)|*.exe|모든 파일 (*.*)|*.*";
                    // The file dialog starts in the current file's folder only when the file
                    // exists.
                    if (File.Exists(resolved)) dialog.InitialDirectory = Path.GetDirectoryName(resolved);
                    if (dialog.ShowDialog(FindForm()) == DialogResult.OK) target.Text = dialog.FileName;
                }
            }
            catch (Exception error)
            {
                _status.Text = "경로 선택 오류: " + error.Message;
            }
        }

        /// <summary>
        /// The caption text is the key for both the description and the help text. The ? marker and
        /// the caption tooltip appear only when help exists.
        /// </summary>
        private Control CreateCaptionWithHelp(string text)
        {
            string help = GetSettingHelpText(text);
            var caption = new Label { Text = text, AutoSize = false, Font = Theme.CaptionFont, ForeColor = Theme.Text, BackColor = Color.Transparent, UseMnemonic = false };
            var description = new Label { Text = GetSettingDescription(text), AutoSize = false, Font = Theme.Font(9f), ForeColor = Theme.Muted, BackColor = Color.Transparent, UseMnemonic = false };
            Control marker = null;
            if (!string.IsNullOrWhiteSpace(help))
            {
                marker = CreateHelpLabel(help);
                _toolTip.SetToolTip(caption, help);
            }
            return new CaptionCell(caption, description, marker);
        }

        private Control CreateHelpLabel(string helpText)
        {
            return new HelpMarker(_toolTip, helpText);
        }

        private static ToolTip CreateToolTip()
        {
            return UiKit.CreateToolTip();
        }

        /// <summary>
        /// Keys must equal the captions exactly. An unknown caption returns an empty string, which
        /// CaptionCell lays out at zero height.
        /// </summary>
        private static string GetSettingDescription(string caption)
        {
            switch (caption)
            {
                case "설치 반영 방식": return "업데이트를 반영하는 방법";
                case NewCleanDefaultCaption: return "새 프로그램의 클린 설치 체크 기본값";
                case "기본 설치 폴더": return "새 프로그램 설치 위치 · 상대경로 권장";
                case "폴더 열기 방식": return "설치 · 저장 폴더를 열 때 쓸 파일 관리자";
                case "Total Commander": return "TOTALCMD64.EXE 경로";
                case "테마": return "저장 즉시 적용 · 6가지";
                case "Bandizip": return "기본 해제";
                case "7-Zip": return "예비 해제 · 목록 확인";
                case "innounp": return "Inno Setup 해제";
                case "lessmsi": return "MSI 해제";
                case "새 토큰": return "GitHub API 제한 완화";
                case TokenStorageCaption: return "[설정 저장]을 누르면 적용";
                case TokenAuthCaption: return "사용 중인 토큰의 인증 결과 · 조회 한도";
                case "저장된 토큰": return "저장된 Github 토큰";
                case "메인 DB": return "선택 사항 · 외부 DB.json 연동";
                case "백업 위치": return "설정 백업 파일 · 메인 DB 백업 위치";
                case "버전을 폴더로 만들어주기": return "설치 완료 후 [ - 버전 x.xx] 빈 폴더 생성";
                case "분류 및 색상": return "목록 그룹·칩·옅은 배경 색";
                case "완료 소리": return "작업 완료 후 소리 재생";
                default: return "";
            }
        }

        /// <summary>
        /// Tooltip and ? marker text for each caption. An empty result means no marker for that
        /// row.
        /// </summary>
        private static string GetSettingHelpText(string caption)
        {
            switch (caption)
            {
                case "기본 설치 폴더":
                    return "프로그램 관리 목록에서 새 프로그램을 등록하거나 [기본 설치 폴더로] 명령을 사용하면, 이 폴더 아래를 설치 경로로 사용합니다.\r\n상대경로[예: Apps]를 쓰면 Portable Manager를 다른 PC나 폴더로 옮겨도 경로를 유지하기 쉬우나, PC 하나에서만 사용한다면 원하는 폴더로 지정하여 사용해도 좋습니다.\r\n[설치판 다운로드]에서의 저장폴더 [기본 Installers]와는 별개입니다.";
                case "백업 위치":
                    return "[선택 프로그램 설정 백업]에 사용할 폴더입니다. 추가로 [포터블 업데이트 매니저]와 연동시 \"메인 DB.json\" 파일의 내부 사본(최근 20개)을 저장할 때도 사용됩니다.";
                case "분류 및 색상":
                    return "프로그램 목록의 분류의 이름·순서·색상을 관리합니다.";
                case "메인 DB":
                    return "포터블 업데이트 매니저와 연동시에 연결할 \"메인 DB.json\" 파일의 경로입니다.\r\n· [설치판 다운로드 · 버전 확인 전용]탭의 목록에 메인 DB.json에서 이름이 같은 프로그램의 현재 버전을 읽어와 비교 할 수 있고,\r\n· [메인 DB 버전 표시] 버튼으로 파일의 버전을 읽어 보여 줍니다. 이 경로가 비어있으면 버튼은 표시되지 않습니다.\r\n· 설치 · 업데이트가 완료된 후 같은 이름의 항목의 버전을 이 파일에 기록합니다.";
                case "7-Zip":
                    return "7z.exe 경로입니다. 반디집이 없을 때 대신 압축을 풀기도 하고, 압축 해제 전 목록을 확인하거나 PortableApps 패키지(.paf.exe)는 7-Zip으로 해제합니다.";
                case "Bandizip":
                    return "Bandizip의 bz.exe 경로입니다.";
                case "innounp":
                    return "Inno Setup 설치 파일을 해제할 때 사용할 Inno Setup Unpacker의 innounp.exe 위치를 선택합니다";
                case "lessmsi":
                    return "MSI 파일을 해제할 때 사용할 lessmsi.exe의 위치를 선택합니다.";
                case "폴더 열기 방식":
                    return "프로그램 목록/설치판 다운로드에서 [설치 폴더]를 열 때 사용 할 파일 관리자를 선택합니다.\r\n'외부 프로그램'에서 경로를 설정해주면 Total Commander도 사용 가능하고, 잘못 설정이 되더라도 Windows 탐색기를 사용합니다. 로그 폴더와 백업 폴더는 이 설정과 관계없이 Windows 탐색기로 엽니다.";
                case "Total Commander":
                    return "폴더 열기 방식을 Total Commander로 선택했을 때 사용할 Total Commander 실행 파일의 경로입니다.";
                case "테마":
                    return "테마";
                case "버전을 폴더로 만들어주기":
                    return "설치 · 업데이트 완료 후 설치 폴더 안에 [ - 버전 1.00]처럼 설치한 버전 이름으로 빈 폴더를 만듭니다. 프로그램 관리 목록에서만 적용됩니다.";
                case NewCleanDefaultCaption:
                    return "프로그램 관리 목록에 프로그램을 새로 등록할 때 [클린 설치]를 기본값으로 사용할지 선택합니다. 앞으로 새 프로그램 등록 시 적용되며, 기존 설정은 유지됩니다.";
                case "설치 반영 방식":
                    return "빠른 덮어쓰기는 설치 폴더에 바로 반영해 빠릅니다. 안전 교체 및 자동 복구는 임시 준비·검증·롤백 절차를 사용해 더 안전하지만 시간이 더 걸릴 수 있습니다. 빠른 덮어쓰기를 골라도 '클린 설치'를 켠 프로그램이나 이전 덮어쓰기가 중단된 프로그램은 안전 교체로 진행합니다.";
                case "새 토큰":
                    return "GitHub API 제한을 줄이기 위해 사용할 Github에서 발급 받은 Token을 입력합니다. 입력한 토큰은 [토큰 저장 방식]에서 고른 방식으로 저장됩니다.";
                case TokenStorageCaption:
                    return "Windows 보호 저장은 현재 Windows 사용자만 읽을 수 있게 암호화합니다. 프로그램 폴더를 다른 PC나 다른 계정으로 옮기면 토큰을 다시 등록해야 합니다.\r\n포터블 저장은 프로그램 폴더의 runtime 안에 암호화하지 않은 파일로 저장합니다. 폴더 전체를 백업해 다른 PC에 복원하면 토큰을 다시 입력하지 않아도 됩니다.\r\n방식을 바꾸고 [설정 저장]을 누르면 저장된 토큰도 함께 옮깁니다. 저장된 토큰을 읽을 수 없으면 [새 토큰]에 다시 입력해야 합니다.";
                case TokenAuthCaption:
                    return "저장 여부와 별개로, GitHub가 토큰을 실제로 인증했는지 보여 줍니다. 버튼을 누를 때만 GitHub에 묻습니다.\r\n남은 조회 횟수는 GitHub REST API의 core 한도입니다. 환경 변수 토큰이 있으면 저장된 토큰보다 먼저 사용합니다.";
                case "저장된 토큰":
                    return "저장된 GitHub 토큰을 확인합니다. 필요한 경우 '저장 토큰 삭제'을 통해 삭제할 수 있습니다";
                case "완료 소리":
                    return "설치 / 업데이트와 버전 확인시 완료 시점을 알 수 있도록 소리를 재생합니다.\r\n[일정 갯수 이상시에만 재생]은\r\n· [설치 / 업데이트]는 5개 이상\r\n· [버전 확인]은 10개 이상을\r\n대상으로 한 작업에서만 재생합니다.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Compares values case-insensitively, so a stored "safe" selects Safe. An unknown or null
        /// value selects the first item instead of leaving none selected.
        /// </summary>
        private static void SelectChoice(ComboBox combo, string value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                var choice = combo.Items[i] as SettingChoice;
                if (choice != null && choice.Value.Equals(value ?? "", StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the fallback when nothing, or a non-SettingChoice item, is selected.
        /// </summary>
        private static string ChoiceValue(ComboBox combo, string fallback)
        {
            var choice = combo.SelectedItem as SettingChoice;
            return choice != null ? choice.Value : fallback;
        }

        // Keeps the scroll position when a control that is already fully visible gets focus.
        internal sealed class SteadyScrollPanel : Panel
        {
            /// <summary>
            /// Returning DisplayRectangle.Location keeps the current offset. Partly hidden controls
            /// still scroll into view through the base method.
            /// </summary>
            protected override Point ScrollToControl(Control activeControl)
            {
                if (activeControl != null)
                {
                    Rectangle bounds = RectangleToClient(activeControl.RectangleToScreen(activeControl.ClientRectangle));
                    if (ClientRectangle.Contains(bounds)) return DisplayRectangle.Location;
                }
                return base.ScrollToControl(activeControl);
            }
        }

        /// <summary>
        /// Footer link that shows the URL itself, always underlined and reachable with Tab, and
        /// re-colors itself for each theme.
        /// </summary>
        internal sealed class HomepageLink : LinkLabel, IThemedControl
        {
            public HomepageLink(string url)
            {
                Text = url;
                AutoSize = true;
                UseMnemonic = false;
                BackColor = Color.Transparent;
                LinkBehavior = LinkBehavior.AlwaysUnderline;
                TabStop = true;
                AccessibleName = url;
                AccessibleDescription = "기본 웹브라우저로 엽니다";
                ApplyTheme();
            }

            /// <summary>
            /// Never smaller than the text measured with the current font, so the URL is not
            /// clipped.
            /// </summary>
            public override Size GetPreferredSize(Size proposedSize)
            {
                Size preferred = base.GetPreferredSize(proposedSize);
                Size measured = TextRenderer.MeasureText(Text, Font);
                return new Size(Math.Max(preferred.Width, measured.Width), Math.Max(preferred.Height, measured.Height));
            }

            /// <summary>
            /// Passes the accent (the hover accent on dark themes), the text color, the background
            /// and 4.5 to ReadableColor.Toward.
            /// </summary>
            internal static Color LinkColorOn(Color back)
            {
                return ReadableColor.Toward(Theme.IsDark ? Theme.AccentHover : Theme.Accent, Theme.Text, back, 4.5);
            }

            /// <summary>
            /// Visited links keep the normal color; the pressed color is the link color blended 35
            /// toward the text color.
            /// </summary>
            public void ApplyTheme()
            {
                Font = Theme.BodyFont;
                Color link = LinkColorOn(Theme.SurfaceAlt);
                LinkColor = link;
                VisitedLinkColor = link;
                ActiveLinkColor = Theme.Blend(link, Theme.Text, 35);
                DisabledLinkColor = Theme.DisabledText;
                Invalidate();
            }
        }

        /// <summary>
        /// Title, detail and tone for the auth panel. Null text becomes empty, and the values
        /// cannot change after construction.
        /// </summary>
        internal sealed class TokenAuthView
        {
            private const string NoTokenTitle = "등록된 토큰 없음";
            private const string NoTokenDetail = "비인증 상태로 조회합니다.";
            private const string UnreadableTitle = "저장된 토큰을 이 PC에서 읽을 수 없음";
            private const string UnreadableDetail = "이 PC에서 토큰을 다시 등록해 주세요.";

            public TokenAuthView(string title, string detail, StatusTone tone)
            {
                Title = title ?? "";
                Detail = detail ?? "";
                Tone = tone;
            }

            public string Title { get; private set; }
            public string Detail { get; private set; }
            public StatusTone Tone { get; private set; }

            /// <summary>
            /// Only an environment-variable source produces a line, naming the variable.
            /// </summary>
            private static string SourceLine(string source, string envName)
            {
                return source == "Environment" ? "사용 중인 토큰: 환경 변수 " + envName : "";
            }

            /// <summary>
            /// Drops blank entries and joins the rest with CRLF, so optional lines leave no gaps.
            /// </summary>
            private static string Lines(params string[] lines)
            {
                var kept = new List<string>();
                foreach (string line in lines)
                    if (!string.IsNullOrWhiteSpace(line)) kept.Add(line);
                return string.Join("\r\n", kept.ToArray());
            }

            public static TokenAuthView NotKnown()
            {
                return new TokenAuthView("토큰 상태를 확인하지 못함", "[다시 읽기]를 눌러 주세요.", StatusTone.Warning);
            }

            /// <summary>
            /// Builds the pre-check view. The order is environment source first, then no token,
            /// then unreadable, then ready. Without TokenSource the source is taken as Windows for
            /// a present, readable token and None otherwise.
            /// </summary>
            public static TokenAuthView BeforeCheck(IDictionary<string, object> info)
            {
                if (info == null) return NotKnown();
                bool present = EngineData.Boolean(info, "StoredTokenPresent", false);
                bool readable = EngineData.Boolean(info, "StoredTokenReadable", present);
                string source = EngineData.String(info, "TokenSource", present && readable ? "Windows" : "None");
                if (source == "Environment")
                    return new TokenAuthView("인증 확인 전", SourceLine(source, EngineData.String(info, "TokenEnvName", "")), StatusTone.Neutral);
                if (!present) return new TokenAuthView(NoTokenTitle, NoTokenDetail, StatusTone.Neutral);
                if (!readable) return new TokenAuthView(UnreadableTitle, UnreadableDetail, StatusTone.Error);
                return new TokenAuthView("인증 확인 전", "", StatusTone.Neutral);
            }

            /// <summary>
            /// Maps the engine's Status to a view. A Remaining of 0 adds the exhausted line, and
            /// for an authenticated token it turns the tone from success to warning.
            /// </summary>
            public static TokenAuthView AfterCheck(IDictionary<string, object> data)
            {
                string status = EngineData.String(data, "Status", "");
                int http = EngineData.Int32(data, "HttpStatus", 0);
                long remaining = EngineData.Int64(data, "Remaining", -1L);
                string source = SourceLine(EngineData.String(data, "Source", "None"), EngineData.String(data, "EnvName", ""));
                string limits = LimitLines(data);
                string exhausted = remaining == 0L ? "조회 한도에 도달했습니다. 초기화된 뒤 다시 조회할 수 있습니다." : "";
                switch (status)
                {
                    case "Authenticated":
                        return new TokenAuthView("GitHub API 인증 성공", Lines(source, exhausted, limits),
                            remaining != 0L ? StatusTone.Success : StatusTone.Warning);
                    case "AuthFailed":
                        return new TokenAuthView("GitHub 인증 실패", Lines(source, "GitHub에서 토큰 상태를 확인해 주세요.", limits), StatusTone.Error);
                    case "NoToken":
                    case "Unreadable":
                    {
                        bool unreadable = status == "Unreadable";
                        string problem = EngineData.String(data, "LimitProblem", "");
                        string problemLine = problem.Length == 0 ? "" : "비인증 조회 한도 · " + Problem(problem, http, data);
                        string title = unreadable ? UnreadableTitle : NoTokenTitle;
                        string detail = Lines(unreadable ? "이 PC에서 토큰을 다시 등록해 주세요. 지금은 비인증 상태로 조회합니다." : NoTokenDetail,
                            problemLine, exhausted, limits);
                        StatusTone tone = unreadable ? StatusTone.Error
                            : problem.Length > 0 || remaining == 0L ? StatusTone.Warning : StatusTone.Neutral;
                        return new TokenAuthView(title, detail, tone);
                    }
                    case "RateLimited":
                        return new TokenAuthView("GitHub API 조회 한도 도달", Lines(source, "초기화된 뒤 다시 확인해 주세요. 인증 여부는 확인하지 못했습니다.", limits), StatusTone.Warning);
                    case "TemporaryLimit":
                        return new TokenAuthView("GitHub가 요청을 잠시 제한함", Lines(source, Wait(data) + " 다시 확인해 주세요. 인증 여부는 확인하지 못했습니다.", limits), StatusTone.Warning);
                    case "Restricted":
                        return new TokenAuthView("GitHub 접근 제한 (HTTP " + http + ")", Lines(source, "토큰 권한이나 조직·네트워크 제한을 확인해 주세요. 이 응답만으로 토큰 만료 여부는 알 수 없습니다.", limits), StatusTone.Warning);
                    case "Network":
                        return new TokenAuthView("GitHub에 연결하지 못함", Lines(source, NetworkWords(data) + " 인증 여부는 확인하지 못했습니다.", limits), StatusTone.Warning);
                    default:
                        return new TokenAuthView("GitHub 응답을 확인할 수 없음" + (http > 0 ? " (HTTP " + http + ")" : ""),
                            Lines(source, "잠시 뒤 다시 확인해 주세요. 인증 여부는 확인하지 못했습니다.", limits), StatusTone.Warning);
                }
            }

            /// <summary>
            /// 90 seconds gives "90초 뒤". From 120 seconds, minutes are rounded up: 120 gives 2, 121
            /// gives (121 + 59) / 60 = 3. Zero or less gives an unspecific wait.
            /// </summary>
            private static string Wait(IDictionary<string, object> data)
            {
                int seconds = EngineData.Int32(data, "RetryAfterSeconds", 0);
                if (seconds <= 0) return "잠시 뒤";
                if (seconds >= 120) return (seconds + 59) / 60 + "분 뒤";
                return seconds + "초 뒤";
            }

            /// <summary>
            /// Only the listed failures get specific advice; any other detail gets the generic
            /// connection advice.
            /// </summary>
            private static string NetworkWords(IDictionary<string, object> data)
            {
                switch (EngineData.String(data, "NetworkDetail", ""))
                {
                    case "Timeout":
                        return "응답 시간이 지났습니다. 인터넷 연결을 확인해 주세요.";
                    case "NameResolutionFailure":
                        return "GitHub 주소를 찾지 못했습니다. 인터넷 연결을 확인해 주세요.";
                    case "TrustFailure":
                    case "SecureChannelFailure":
                        return "보안 연결을 만들지 못했습니다. 네트워크나 PC의 날짜를 확인해 주세요.";
                    default:
                        return "인터넷 연결을 확인해 주세요.";
                }
            }

            /// <summary>
            /// The default text shows the HTTP code only for a code other than 0 or 200.
            /// </summary>
            private static string Problem(string problem, int http, IDictionary<string, object> data)
            {
                switch (problem)
                {
                    case "Network":
                        return "GitHub에 연결하지 못했습니다. " + NetworkWords(data);
                    case "RateLimited":
                        return "조회 한도에 도달했습니다. 초기화된 뒤 다시 확인해 주세요.";
                    case "TemporaryLimit":
                        return "GitHub가 요청을 잠시 제한했습니다. " + Wait(data) + " 다시 확인해 주세요.";
                    case "Restricted":
                        return "GitHub가 접근을 제한했습니다(HTTP " + http + ").";
                    default:
                        return "GitHub 응답을 확인할 수 없습니다" + (http > 0 && http != 200 ? "(HTTP " + http + ")" : "") + ".";
                }
            }

            /// <summary>
            /// Limit 60 with 5 remaining gives "5 / 60", and 5000 prints as "5,000". When both are
            /// negative the whole count is unknown; one negative side shows as unknown alone.
            /// </summary>
            private static string LimitLines(IDictionary<string, object> data)
            {
                long limit = EngineData.Int64(data, "Limit", -1L);
                long remaining = EngineData.Int64(data, "Remaining", -1L);
                long resetUnix = EngineData.Int64(data, "ResetUnix", -1L);
                long checkedUnix = EngineData.Int64(data, "CheckedUnix", -1L);
                string counts = limit < 0L && remaining < 0L ? "확인 불가" : Count(remaining) + " / " + Count(limit);
                DateTime? resetAt = LocalTime(resetUnix);
                DateTime? checkedAt = LocalTime(checkedUnix);
                return "남은 조회 횟수 " + counts
                    + "\r\n초기화 예정 " + (resetAt.HasValue ? DateAndTime(resetAt.Value) + " (이 PC의 시간)" : "확인 불가")
                    + " · 확인 시각 " + (checkedAt.HasValue ? checkedAt.Value.ToString("HH:mm", CultureInfo.InvariantCulture) : "확인 불가");
            }

            private static string Count(long value)
            {
                return value >= 0L ? value.ToString("#,0", CultureInfo.InvariantCulture) : "확인 불가";
            }

            private static string DateAndTime(DateTime at)
            {
                return at.Month + "월 " + at.Day + "일 " + at.ToString("HH:mm", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Zero, negative and values beyond the last second of year 9999 in UTC give null, and
            /// any range error during conversion also gives null.
            /// </summary>
            private static DateTime? LocalTime(long unixSeconds)
            {
                if (unixSeconds <= 0L || unixSeconds > 253402300799L) return null;
                try
                {
                    return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(unixSeconds).ToLocalTime();
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Paints the text already wrapped by WrapWords with FittedWrap, so what is painted matches
        /// what FittedTextHeight measured.
        /// </summary>
        private class WrappedLabel : Label
        {
            public WrappedLabel()
            {
                AutoSize = false;
                UseMnemonic = false;
                BackColor = Color.Transparent;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                TextRenderer.DrawText(e.Graphics, WrapWords(Text, Font, Width), Font, ClientRectangle, ForeColor, FittedWrap);
            }
        }

        /// <summary>
        /// Status label that reports its wrapped height to LayoutRows.
        /// </summary>
        private sealed class FittedLabel : WrappedLabel, IFittedRowPart
        {
            public int FitHeight(int width)
            {
                return FittedTextHeight(this, width);
            }
        }

        /// <summary>
        /// Note panel whose inner label is sized in FitHeight. The 40-pixel height only applies
        /// until the first layout.
        /// </summary>
        internal sealed class FittedNote : Panel, IFittedRowPart
        {
            private readonly Label _words = new WrappedLabel { Font = Theme.MetaFont };

            public FittedNote()
            {
                BackColor = Color.Transparent;
                Controls.Add(_words);
                Height = Theme.S(40);
            }

            internal string Words
            {
                get { return _words.Text; }
            }

            /// <summary>
            /// Changes only text and color. The caller triggers the re-layout that gives the new
            /// text its height.
            /// </summary>
            public void Show(string words, Color color)
            {
                _words.Text = words;
                _words.ForeColor = color;
                _words.Invalidate();
            }

            public int FitHeight(int width)
            {
                int height = FittedTextHeight(_words, width);
                _words.SetBounds(0, 0, width, height);
                return height;
            }
        }

        /// <summary>
        /// Stacks the check button, the result title and the detail.
        /// </summary>
        internal sealed class TokenAuthPanel : Panel, IFittedRowPart
        {
            private readonly Control _button;
            private readonly Label _title = new WrappedLabel { Font = Theme.BodyBoldFont, ForeColor = Theme.Muted, Text = "토큰 상태 확인 중..." };
            private readonly Label _detail = new WrappedLabel { Font = Theme.BodyFont, ForeColor = Theme.Text };

            public TokenAuthPanel(Control button)
            {
                _button = button;
                Controls.Add(button);
                Controls.Add(_title);
                Controls.Add(_detail);
            }

            /// <summary>
            /// Always reports the parent's background, falling back to the card color, and ignores
            /// assignments, so the panel blends into its group in every theme.
            /// </summary>
            public override Color BackColor
            {
                get { return Parent == null ? Theme.Card : Parent.BackColor; }
                set { }
            }

            internal string TitleText
            {
                get { return _title.Text; }
            }

            internal string DetailText
            {
                get { return _detail.Text; }
            }

            /// <summary>
            /// Success, error and warning tones pick matching theme colors; neutral uses the normal
            /// text color. The view's title and detail also become the accessible name and
            /// description.
            /// </summary>
            public void Show(TokenAuthView view)
            {
                _title.Text = view.Title;
                _title.ForeColor = view.Tone == StatusTone.Success ? Theme.Success
                    : view.Tone == StatusTone.Error ? Theme.Danger
                    : view.Tone == StatusTone.Warning ? Theme.Warning
                    : Theme.Text;
                _detail.Text = view.Detail;
                AccessibleName = view.Title;
                AccessibleDescription = view.Detail;
                _title.Invalidate();
                _detail.Invalidate();
            }

            /// <summary>
            /// With a 32-pixel button, the title starts at 40. A 20-pixel title puts the detail at
            /// 60, and a 36-pixel detail returns 96. Empty text adds no height.
            /// </summary>
            public int FitHeight(int width)
            {
                _button.Location = new Point(0, 0);
                int y = _button.Height + Theme.S(8);
                int titleHeight = FittedTextHeight(_title, width);
                _title.SetBounds(0, y, width, titleHeight);
                y += titleHeight;
                int detailHeight = FittedTextHeight(_detail, width);
                _detail.SetBounds(0, y, width, detailHeight);
                return y + detailHeight;
            }
        }

        /// <summary>
        /// Draws one rounded, outlined square per color returned by Theme.PreviewColors for the
        /// current id.
        /// </summary>
        private sealed class ThemeSwatchPreview : Control
        {
            private string _themeId = "Normal";

            public ThemeSwatchPreview()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                    | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
            }

            public string ThemeId
            {
                get { return _themeId; }
                set
                {
                    // A null id falls back to Normal, and every assignment repaints.
                    _themeId = value ?? "Normal";
                    Invalidate();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Color[] colors = Theme.PreviewColors(_themeId);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // At 100% scaling and height 26, swatches are 22 pixels wide at x = 1, 27, 53, 79.
                int size = Math.Min(Height - 2, Theme.S(22));
                int gap = Theme.S(4);
                for (int i = 0; i < colors.Length; i++)
                {
                    var swatch = new RectangleF(1 + i * (size + gap), (Height - size) / 2f, size, size);
                    Theme.FillRound(e.Graphics, colors[i], swatch, Theme.Sf(4f));
                    Theme.DrawRound(e.Graphics, Theme.StrongBorder, swatch, Theme.Sf(4f), 1f);
                }
            }
        }

        /// <summary>
        /// Caption text at the top left, the ? marker right-aligned on the first line, and the
        /// description below at the full width.
        /// </summary>
        internal sealed class CaptionCell : Panel
        {
            private const TextFormatFlags Wrap = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;

            public CaptionCell(Label caption, Label description, Control marker)
            {
                BackColor = Color.Transparent;
                Caption = caption;
                Description = description;
                Marker = marker;
                Controls.Add(caption);
                Controls.Add(description);
                if (marker != null) Controls.Add(marker);
            }

            public Label Caption { get; private set; }
            public Label Description { get; private set; }
            public Control Marker { get; private set; }

            /// <summary>
            /// Leaves room for the marker plus 8 scaled pixels, but never less than 60 pixels for
            /// the text.
            /// </summary>
            internal int TextWidth(int width)
            {
                return Math.Max(Theme.S(60), width - (Marker == null ? 0 : Marker.Width + Theme.S(8)));
            }

            /// <summary>
            /// The height of one line of "가" sets the caption's minimum, so even an empty caption
            /// keeps one line. The description starts below whichever is lower, the caption or the
            /// marker, and the returned height adds 3 scaled pixels.
            /// </summary>
            public int Arrange(int width)
            {
                int textWidth = TextWidth(width);
                int top = Theme.S(2);
                int lineHeight = TextRenderer.MeasureText("가", Caption.Font, new Size(int.MaxValue, 0), Wrap).Height;
                int captionHeight = Math.Max(lineHeight,
                    TextRenderer.MeasureText(Caption.Text ?? "", Caption.Font, new Size(textWidth, 0), Wrap).Height);
                Caption.SetBounds(0, top, textWidth, captionHeight);
                int bottom = top + captionHeight;
                int markerBottom = 0;
                if (Marker != null)
                {
                    Marker.Location = new Point(Math.Max(0, width - Marker.Width), Math.Max(0, top + (lineHeight - Marker.Height) / 2));
                    markerBottom = Marker.Bottom;
                }
                string description = Description.Text ?? "";
                int descriptionTop = Math.Max(bottom + Theme.S(2), markerBottom);
                int descriptionHeight = description.Length == 0 ? 0
                    : TextRenderer.MeasureText(description, Description.Font, new Size(width, 0), Wrap).Height;
                Description.SetBounds(0, descriptionHeight > 0 ? descriptionTop : bottom, width, descriptionHeight);
                if (descriptionHeight > 0) bottom = Description.Bottom;
                return bottom + Theme.S(3);
            }
        }

        /// <summary>
        /// Places the two buttons side by side 6 scaled pixels apart, vertically centered, and
        /// sizes the panel to fit. LayoutRows uses that width as the row's extra width.
        /// </summary>
        private sealed class BackupButtonsPanel : Panel
        {
            private readonly Control _first;
            private readonly Control _second;

            public BackupButtonsPanel(Control first, Control second)
            {
                _first = first;
                _second = second;
                Controls.Add(first);
                Controls.Add(second);
                ArrangeButtons();
            }

            /// <summary>
            /// Follows the parent's background and ignores assignments, the same rule as
            /// TokenAuthPanel.
            /// </summary>
            public override Color BackColor
            {
                get { return Parent == null ? Theme.Card : Parent.BackColor; }
                set { }
            }

            internal void ArrangeButtons()
            {
                int gap = Theme.S(6);
                int height = Math.Max(_first.Height, _second.Height);
                _first.Location = new Point(0, (height - _first.Height) / 2);
                _second.Location = new Point(_first.Width + gap, (height - _second.Height) / 2);
                Size = new Size(_first.Width + gap + _second.Width, height);
            }
        }

        /// <summary>
        /// Value is what is stored and compared; Label is what the combo box displays, through
        /// ToString.
        /// </summary>
        private sealed class SettingChoice
        {
            public SettingChoice(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; private set; }
            public string Label { get; private set; }

            public override string ToString()
            {
                return Label;
            }
        }

        /// <summary>
        /// Card with a titled header and a list of rows. LayoutRows and OnPaint walk the same list,
        /// so the row rules line up with the laid-out heights.
        /// </summary>
        private sealed class SettingsGroup : Surface
        {
            private readonly string _title;
            private readonly Glyph _glyph;
            private readonly List<Row> _rows = new List<Row>();

            public SettingsGroup(string title, Glyph glyph)
            {
                _title = title;
                _glyph = glyph;
                AccentStrip = Color.Empty;
            }

            public int Sequence { get; set; }

            private int SeparatorHeight
            {
                get { return Theme.S(18); }
            }

            private int HeaderHeight
            {
                get { return Theme.S(40); }
            }

            private int RowHeight
            {
                get { return Theme.S(50); }
            }

            public void AddSeparatorRow()
            {
                _rows.Add(new Row { Separator = true });
            }

            /// <summary>
            /// The index counts every row in _rows, including separators. An out-of-range index is
            /// ignored, and an existing extra control is removed before the new one is added.
            /// </summary>
            public void SetRowExtra(int index, Control extra)
            {
                if (index < 0 || index >= _rows.Count) return;
                if (_rows[index].Extra != null) Controls.Remove(_rows[index].Extra);
                _rows[index].Extra = extra;
                if (extra != null) Controls.Add(extra);
            }

            /// <summary>
            /// Caption, main and extra controls may each be null; only the present ones become
            /// child controls.
            /// </summary>
            public void AddControlRow(Control caption, Control main, Control extra)
            {
                _rows.Add(new Row { Caption = caption, Main = main, Extra = extra });
                if (caption != null) Controls.Add(caption);
                if (main != null) Controls.Add(main);
                if (extra != null) Controls.Add(extra);
            }

            /// <summary>
            /// Caption width is the smaller of 250 scaled pixels and 40% of the width. At width 566
            /// that is 226, so the main control starts at 18 + 226 = 244. With a 112-pixel extra it
            /// gets 566 - 244 - 18 - 112 = 192.
            /// </summary>
            public int LayoutRows(int width)
            {
                int inset = Theme.S(18);
                int captionWidth = Math.Min(Theme.S(250), (int)(width * 0.4));
                int y = HeaderHeight;
                int captionTextWidth = captionWidth - Theme.S(16);
                foreach (Row row in _rows)
                {
                    if (row.Separator)
                    {
                        y += SeparatorHeight;
                        continue;
                    }
                    int mainLeft = inset + captionWidth;
                    int extraWidth = row.Extra == null ? 0 : row.Extra.Width + Theme.S(8);
                    var fitted = row.Main as IFittedRowPart;
                    // Fitted parts may shrink to 60 pixels; other main controls keep at least 120.
                    int mainWidth = Math.Max(fitted != null ? Theme.S(60) : Theme.S(120), width - mainLeft - inset - extraWidth);
                    int rowHeight = RowHeight;
                    if (row.Caption != null)
                    {
                        var cell = row.Caption as CaptionCell;
                        int captionHeight = cell != null ? cell.Arrange(captionTextWidth) : Theme.S(46);
                        // Rows are at least 50 scaled pixels high and grow to fit the caption plus
                        // 6.
                        rowHeight = Math.Max(RowHeight, captionHeight + Theme.S(6));
                        row.Caption.SetBounds(inset, y + Theme.S(3), captionTextWidth, captionHeight);
                    }
                    if (fitted != null)
                    {
                        // Fitted parts decide their own height for the given width. Caption-less
                        // rows use that height plus 12, captioned rows at least that height plus
                        // 16.
                        row.Main.Height = fitted.FitHeight(mainWidth);
                        rowHeight = row.Caption == null
                            ? row.Main.Height + Theme.S(12)
                            : Math.Max(rowHeight, row.Main.Height + Theme.S(16));
                    }
                    row.Height = rowHeight;
                    if (row.Main != null)
                    {
                        // Check boxes and plain labels use a fixed 32-pixel height, centered in
                        // the row.
                        int mainHeight = fitted == null && (row.Main is CheckBox || row.Main is Label) ? Theme.S(32) : row.Main.Height;
                        // A combo with a non-button extra, such as the theme preview, is capped at
                        // 260 pixels so the extra has room.
                        if (row.Main is ComboBox && row.Extra != null && !(row.Extra is Button))
                            mainWidth = Math.Min(mainWidth, Theme.S(260));
                        if (row.Main is Label) row.Main.Width = mainWidth;
                        // Check boxes keep their auto-sized width; the other main controls get the
                        // computed width.
                        row.Main.SetBounds(mainLeft, y + (rowHeight - mainHeight) / 2,
                            row.Main is CheckBox ? row.Main.Width : mainWidth, mainHeight);
                    }
                    if (row.Extra != null)
                        row.Extra.Location = new Point(width - inset - row.Extra.Width, y + (rowHeight - row.Extra.Height) / 2);
                    y += rowHeight;
                }
                Invalidate();
                // Adds 6 scaled pixels of bottom padding to the returned height.
                return y + Theme.S(6);
            }

            /// <summary>
            /// Draws the icon, title and header rule. A row rule goes after each row that is
            /// followed by a non-separator row, and separators get a thicker line through their
            /// middle.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                int inset = Theme.S(18);
                int icon = Theme.S(18);
                Glyphs.Draw(g, _glyph, new RectangleF(inset, (HeaderHeight - icon) / 2f, icon, icon), Theme.Accent, Theme.Sf(1.7f));
                TextRenderer.DrawText(g, _title, Theme.SectionTitleFont,
                    new Rectangle(inset + icon + Theme.S(10), 0, Width - inset * 2, HeaderHeight), Theme.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                using (var headerRule = new Pen(Theme.StrongBorder))
                {
                    g.DrawLine(headerRule, inset, HeaderHeight - 1, Width - inset, HeaderHeight - 1);
                }
                using (var rowRule = new Pen(Theme.Border))
                using (var separatorRule = new Pen(Theme.StrongBorder, Theme.Sf(1.5f)))
                {
                    int y = HeaderHeight;
                    for (int i = 0; i < _rows.Count; i++)
                    {
                        if (_rows[i].Separator)
                        {
                            int middle = y + SeparatorHeight / 2;
                            g.DrawLine(separatorRule, inset, middle, Width - inset, middle);
                            y += SeparatorHeight;
                        }
                        else
                        {
                            // Rows not yet laid out use the default height, so painting before the
                            // first layout still lines up.
                            y += _rows[i].Height > 0 ? _rows[i].Height : RowHeight;
                            if (i < _rows.Count - 1 && !_rows[i + 1].Separator)
                                g.DrawLine(rowRule, inset, y, Width - inset, y);
                        }
                    }
                }
            }

            /// <summary>
            /// Row record. Height is set by LayoutRows and read by OnPaint; Separator rows carry no
            /// controls.
            /// </summary>
            private sealed class Row
            {
                public Control Caption;
                public Control Main;
                public Control Extra;
                public bool Separator;
                public int Height;
            }
        }

        /// <summary>
        /// None adds no browse button; Folder opens a folder dialog; Exe and Json open a file
        /// dialog with the matching filter.
        /// </summary>
        private enum BrowseMode
        {
            None = 0,
            Folder = 1,
            Exe = 2,
            Json = 3,
        }

        /// <summary>
        /// Implemented by main controls whose height depends on wrapped text. FitHeight arranges
        /// the contents for the width and returns the height LayoutRows assigns.
        /// </summary>
        private interface IFittedRowPart
        {
            int FitHeight(int width);
        }
    }
}

/*
 * Runs the application's main window: a navigation rail on the left, a content panel that shows
 * one page at a time, and a status strip along the bottom. Pages are built only when needed by
 * GetOrCreatePage, either on first visit through ShowPage or by an idle-driven prewarm timer; once
 * every page exists, that timer also creates native handles for the hidden settings page in short
 * slices. A theme change first tries to recolor every open form in place. If that throws, or an
 * earlier recolor failed, every page is disposed and rebuilt, and the rebuild waits for busy
 * pages, modal windows and unsaved editors, retrying on a timer. Closing is held back while
 * updates, list-order saves or engine changes run, and window geometry is saved through the engine
 * only when it differs from what is stored.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;
using PortableManager.App.Pages;
using Timer = System.Windows.Forms.Timer;

namespace PortableManager.App
{
    /// <summary>
    /// The services created in the constructor are handed by reference to every page it builds, so
    /// a page rebuilt after a theme change sees the same store, check service, caches and session
    /// state as the one it replaces.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Order in which the prewarm builds missing pages. The keys match the rail items and the
        /// number shortcuts 1 to 5.
        /// </summary>
        private static readonly string[] PageKeys = new[] { "manager", "add", "scheduler", "help", "settings" };

        // The remaining pages are built in the background once the user has been idle:
        // the first wait after a page visit, the step between pages, and how long input
        // must have been quiet before any work starts.
        private const int PrewarmDelayMs = 700;
        private const int PrewarmStepMs = 120;
        /// <summary>
        /// Compared with IdleMilliseconds. While the last input is more recent than this,
        /// PrewarmNextPage builds nothing and re-arms itself at 240 ms.
        /// </summary>
        private const int PrewarmIdleMs = 1000;

        // Handle creation for a prewarmed page runs in bounded timer slices.
        private const int WarmSliceMs = 12;

        /// <summary>
        /// Handled in WndProc. Only the browser-backward command is acted on; every other app
        /// command goes to the base handler.
        /// </summary>
        private const int WM_APPCOMMAND = 0x0319;
        /// <summary>
        /// Compared with the command value taken from the high word of lParam after the device bits
        /// are masked off.
        /// </summary>
        private const int APPCOMMAND_BROWSER_BACKWARD = 1;

        /// <summary>
        /// Passed to most pages and read directly for window geometry, so the same repository
        /// instance backs both page edits and the saved window state.
        /// </summary>
        private readonly ConfigRepository _repository;
        private readonly IUpdaterEngine _engine;
        private readonly AppLibraryStore _store;
        private readonly VersionCheckService _checks;
        private readonly CategoryStore _categories;
        private readonly IconCache _icons;
        private readonly UiStateStore _uiState;
        private readonly ListSessionState _listSession;
        private readonly CompletionSoundService _sound;
        private readonly NavRail _rail;
        private readonly Panel _content;
        private readonly ShellStatusBar _statusBar;
        /// <summary>
        /// Holds only the pages created so far, keyed case-insensitively. The theme rebuild clears
        /// it and fills it again. Key lookups such as ExistingAddPage return null for a page that
        /// has not been built yet.
        /// </summary>
        private readonly Dictionary<string, Control> _pages = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same control is also stored in _pages under "manager". It is null before first
        /// creation and during a theme rebuild, so every use checks both null and IsDisposed.
        /// </summary>
        private ProgramManagerPage _programManagerPage;
        /// <summary>
        /// Empty until the first ShowPage succeeds. Code that needs a page key falls back to
        /// "manager" while it is empty.
        /// </summary>
        private string _currentPageKey = "";

        // One filter for the whole shell: the mouse back and middle buttons.
        private readonly ShellInputFilter _inputFilter;

        /// <summary>
        /// One timer drives both page building and handle warmup. Each tick stops it first and
        /// re-arms it with the next interval only if more work is left.
        /// </summary>
        private readonly Timer _prewarm;
        /// <summary>
        /// Modeless and single-instance. It is set back to null by its own FormClosed handler.
        /// </summary>
        private SettingsCheckDialog _settingsCheckWindow;
        /// <summary>
        /// False during construction, so pages created before the one ApplyControlTree(this) call
        /// are not styled twice. The rebuild sets it to false for the same reason.
        /// </summary>
        private bool _shellStyled;
        /// <summary>
        /// Controls waiting to have their native handle created, consumed by RunWarmupSlice within
        /// the WarmSliceMs budget per tick.
        /// </summary>
        private readonly Queue<Control> _warmup = new Queue<Control>();
        /// <summary>
        /// Makes sure the settings tree is queued once per set of pages. The theme rebuild resets
        /// it together with the queue.
        /// </summary>
        private bool _warmupQueued;
        /// <summary>
        /// Set once the user has agreed to leave unsaved editors, so the FormClosing that
        /// ConfirmCloseWithUnsavedEditors triggers does not ask again.
        /// </summary>
        private bool _editorsCheckedForClose;
        /// <summary>
        /// While true, the Activated handlers skip their work, and a second confirmation cannot
        /// start.
        /// </summary>
        private bool _closeConfirmationRunning;
        /// <summary>
        /// True while a 250 ms timer waits for order saves and engine changes to finish before
        /// closing again. It also keeps a second timer from being started.
        /// </summary>
        private bool _closeWhenIdle;
        /// <summary>
        /// A theme that has been saved but not yet shown. ShowPage and ThemeWaitTick apply it when
        /// nothing blocks a rebuild.
        /// </summary>
        private string _pendingThemeName;
        /// <summary>
        /// Incremented by every theme request. A rebuild queued by RebuildPagesForTheme compares
        /// its number on entry and after awaits, and drops itself when a newer request has arrived.
        /// </summary>
        private int _themeRequestSequence;
        /// <summary>
        /// Created by the first HoldThemeForWork call and disposed with the form. It ticks every
        /// 500 ms while a theme is held.
        /// </summary>
        private Timer _themeWait;
        /// <summary>
        /// Bounds set by RestoreWindowState. If the bounds at close still equal these, the stored
        /// geometry is written back unchanged.
        /// </summary>
        private Rectangle _restoredBounds = Rectangle.Empty;
        private bool _restoredMaximized;
        /// <summary>
        /// The raw setting values as loaded, before DPI scaling and clamping. It is null if
        /// RestoreWindowState failed, which forces the current geometry to be written.
        /// </summary>
        private Dictionary<string, object> _storedGeometry;
        /// <summary>
        /// Updated on every resize that is not a minimize, so a window closed while minimized still
        /// saves whether it was maximized before.
        /// </summary>
        private bool _maximizedBeforeMinimize;
        /// <summary>
        /// The theme shown before the first preview. EndThemePreview returns to it, and
        /// ApplyThemeImmediately clears it when a save confirms the preview.
        /// </summary>
        private string _themeBeforePreview;
        /// <summary>
        /// Set when an in-place recolor threw. Controls may then be partly recolored, so the next
        /// theme change rebuilds the pages instead of recoloring them.
        /// </summary>
        private bool _recolorFailed;
        /// <summary>
        /// The theme the failed recolor was moving toward.
        /// </summary>
        private string _recolorFailedTarget;
        /// <summary>
        /// The capability task for this window, created once by StartupCapability and then shared
        /// by CheckEngineAsync and the manager page.
        /// </summary>
        private Task<EngineResponse> _startupCapability;
        /// <summary>
        /// Static, so startup code can hand over capability data before the window exists.
        /// Whichever reader takes it first sets it back to null.
        /// </summary>
        private static IDictionary<string, object> _startupCapabilitySeed;
        /// <summary>
        /// Static. While it is set, the first StartupCapability call waits for it before querying
        /// the engine.
        /// </summary>
        private static TaskCompletionSource<bool> _startupCapabilityPending;
        /// <summary>
        /// Set by DiscardUnshown, so a capability wait that finishes after discard returns a
        /// failure response without calling the engine.
        /// </summary>
        private bool _discarded;

        // Milliseconds since the last keyboard or mouse event anywhere on the desktop.
        [DllImport("user32.dll", EntryPoint = "GetLastInputInfo")]
        private static extern bool GetLastInputInfo(ref LastInputInfo info);

        /// <summary>
        /// Used by CanRebuildPagesNow to find a native message box that has disabled this window.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "IsWindowEnabled")]
        private static extern bool IsWindowEnabled(IntPtr hWnd);

        /// <summary>
        /// Lists the top-level windows of the UI thread for OtherWindowShown. The callback returns
        /// false to stop at the first match.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "EnumThreadWindows")]
        private static extern bool EnumThreadWindows(int threadId, ThreadWindowCallback callback, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int GetCurrentThreadId();

        /// <summary>
        /// Imported under this name for WM_SETREDRAW only, which turns painting of a window off or
        /// back on.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        private static extern IntPtr SendRedrawMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Forces a full repaint of _content and its children once painting is turned back on after
        /// a recolor.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);

        /// <summary>
        /// Must match the native layout. Size has to be set to the struct size before the call or
        /// the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LastInputInfo
        {
            public uint Size;
            /// <summary>
            /// Tick count of the last input, on the same millisecond clock as
            /// Environment.TickCount.
            /// </summary>
            public uint Time;
        }

        /// <summary>
        /// Returning true continues the enumeration and false stops it.
        /// </summary>
        private delegate bool ThreadWindowCallback(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// Construction order matters: services first, then controls are docked, the manager page
        /// is built, the whole tree is styled once, and then the first page is shown.
        /// </summary>
        public MainForm(ConfigRepository repository, IUpdaterEngine engine)
        {
            _repository = repository;
            _engine = engine;
            // The folder of the config file, where category, icon and UI-state stores keep their
            // data. It becomes an empty string when the path has no directory part.
            var home = Path.GetDirectoryName(repository.FilePath) ?? "";
            _store = new AppLibraryStore(repository);
            // Version checks run here so they continue while the user uses any page.
            _checks = new VersionCheckService(engine, _store);
            _categories = new CategoryStore(home);
            _icons = new IconCache(home);
            _uiState = new UiStateStore(home);
            _listSession = new ListSessionState();
            _sound = new CompletionSoundService(repository);
            // A completed check sounds once, keyed "check:" plus its run id. Runs flagged
            // AfterUpdate produce no sound from this handler.
            _checks.RunCompleted += (sender, run) =>
            {
                if (run.AfterUpdate) return;
                _sound.OperationCompleted("check:" + run.RunId, CompletionKind.VersionCheck,
                    run.Targets, run.Succeeded, run.Cancelled, run.Aborted);
            };

            Text = "Portable Manager";
            AppIcon.ApplyTo(this);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            // Without a primary screen, a fixed 1920 by 1040 area caps the sizes.
            var workArea = Screen.PrimaryScreen == null ? new Rectangle(0, 0, 1920, 1040) : Screen.PrimaryScreen.WorkingArea;
            // Whatever Theme.S returns, each dimension of the minimum size is capped by the work
            // area, so a small screen never gets a window that cannot fit.
            MinimumSize = new System.Drawing.Size(Math.Min(Theme.S(1040), workArea.Width), Math.Min(Theme.S(660), workArea.Height));
            // Neither default size nor the 1040x660 floor may exceed the work area.
            Size = new System.Drawing.Size(Math.Min(Theme.S(1480), workArea.Width), Math.Min(Theme.S(900), workArea.Height));
            BackColor = Theme.Background;
            Font = Theme.BodyFont;
            // Lets MainForm_KeyDown see the number keys before the focused child control does.
            KeyPreview = true;
            Theme.ApplyWindowChrome(this);
            UiKit.FollowActivationForToolTips(this);

            _rail = new NavRail();
            _rail.AddItem("manager", "프로그램", "프로그램 (단축키 1)", Glyph.Library, false);
            _rail.AddItem("add", "추가", "프로그램 추가 (단축키 2)", Glyph.Add, false);
            _rail.AddItem("scheduler", "자동", "자동 업데이트 / 예약 작업 (단축키 3)", Glyph.Schedule, false);
            _rail.AddItem("help", "도움말", "도움말 (단축키 4)", Glyph.Help, false);
            _rail.AddItem("settings", "설정", "설정 (단축키 5)", Glyph.Settings, true);
            // Rail clicks go through ShowPage, so they are blocked during an active update just
            // like shortcuts are.
            _rail.NavigateRequested += ShowPage;

            _content = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Background, Padding = Padding.Empty };
            _statusBar = new ShellStatusBar();
            // WinForms docks by Z-order: the first control added claims its edge, so
            // Fill must be added before Left/Bottom.
            Controls.Add(_content);
            Controls.Add(_rail);
            Controls.Add(_statusBar);
            // Status updates arrive from the check service and are shown as progress in the status
            // strip.
            _checks.StateChanged += (s, e) => UpdateBackgroundStatus();
            _prewarm = new Timer { Interval = PrewarmDelayMs }; _prewarm.Tick += (s, e) => PrewarmNextPage();
            // Only the manager page is built now; the others are built on first visit
            // or by the prewarm timer.
            BuildPages();
            // Styles every control created so far in one pass. After _shellStyled becomes true,
            // pages created later are styled one by one in GetOrCreatePage.
            Theme.ApplyControlTree(this);
            _shellStyled = true;
            ShowPage("manager");
            KeyDown += MainForm_KeyDown;
            // The filter is registered for the whole application, so it sees mouse messages for
            // child windows too. The Disposed handler removes it again.
            _inputFilter = new ShellInputFilter(this);
            Application.AddMessageFilter(_inputFilter);
            Disposed += (s, e) => Application.RemoveMessageFilter(_inputFilter);
            // Runs before the window first appears, so saved bounds replace the default centered
            // size without a visible jump.
            Load += (s, e) => RestoreWindowState();
            Activated += (s, e) =>
            {
                // Only the PowerShell host engine is prepared on activation. It is skipped while a
                // close is being confirmed or awaited.
                var host = _engine as ProcessPowerShellEngine;
                if (host == null || IsDisposed || Disposing || _closeConfirmationRunning || _closeWhenIdle) return;
                host.PrepareHostAfterIdle();
            };
            // Another run may have saved to the main DB while this window was in the
            // background, so the manager page checks again whenever the window is activated.
            Activated += (s, e) =>
            {
                if (_programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.Visible
                    && !_closeConfirmationRunning && !_closeWhenIdle)
                    _programManagerPage.RefreshMainDbPresence();
            };
            FormClosing += MainForm_FormClosing;
            // Services with their own resources are disposed here. The pages go away with the
            // form's control tree.
            FormClosed += (s, e) =>
            {
                if (_settingsCheckWindow != null && !_settingsCheckWindow.IsDisposed)
                    _settingsCheckWindow.Close();
                _prewarm.Dispose();
                _icons.Dispose(); _uiState.Dispose(); _sound.Dispose();
            };
            // Show the frame at once, then start the background prewarm and the engine check.
            Shown += async (s, e) =>
            {
                AppDiagnostics.Perf("shown");
                // Marks the moment the window became idle after being shown.
                BeginInvoke(new MethodInvoker(() => AppDiagnostics.Perf("idle-after-shown")));
                SchedulePrewarm();
                // CheckEngineAsync catches its own exceptions, so this async void handler does not
                // throw into the message loop.
                await CheckEngineAsync();
            };
        }

        internal SettingsCheckDialog SettingsCheckWindow { get { return _settingsCheckWindow; } }

        /// <summary>
        /// Keeps one instance: a live window is brought to the front, and otherwise a new one is
        /// built.
        /// </summary>
        internal void OpenSettingsCheck()
        {
            if (_settingsCheckWindow != null && !_settingsCheckWindow.IsDisposed)
            {
                _settingsCheckWindow.Activate();
                return;
            }
            _settingsCheckWindow = new SettingsCheckDialog(_engine, _store, _categories,
                _programManagerPage != null ? _programManagerPage.Memos : null);
            _settingsCheckWindow.OpenSettingRequested += async (name, purpose, field) =>
            {
                ShowPage("manager");
                Activate();
                if (_programManagerPage != null && !_programManagerPage.IsDisposed)
                    await _programManagerPage.ShowEditAppFieldAsync(name, purpose, field);
            };
            // Drop the reference when it goes away for any reason, so the next open
            // builds a fresh one instead of activating a window that no longer exists.
            _settingsCheckWindow.FormClosed += (s, e) => _settingsCheckWindow = null;
            // Center it on the app window rather than letting WinForms lay it out
            // from the desktop origin, which lands it off to one side.
            _settingsCheckWindow.StartPosition = FormStartPosition.Manual;
            // Example: a 1480-wide main window and an 800-wide dialog give an offset of 340. A
            // dialog wider than the main window gets offset 0 and lines up with the left edge.
            _settingsCheckWindow.Location = new System.Drawing.Point(
                Left + Math.Max(0, (Width - _settingsCheckWindow.Width) / 2),
                Top + Math.Max(0, (Height - _settingsCheckWindow.Height) / 2));
            _settingsCheckWindow.Show();
        }

        /// <summary>
        /// Only the manager page is built up front, because it is the first page shown.
        /// </summary>
        private void BuildPages()
        {
            GetOrCreatePage("manager");
        }

        /// <summary>
        /// Returns the cached page or builds one. CreatePage registers new pages through AddPage,
        /// and an unknown key returns null. Theme styling is applied here only after the shell
        /// itself is styled.
        /// </summary>
        private Control GetOrCreatePage(string key)
        {
            Control page;
            if (_pages.TryGetValue(key, out page)) return page;
            page = CreatePage(key);
            if (page == null) return null;
            if (_shellStyled)
            {
                var themeTimer = AppDiagnostics.PerfStart();
                Theme.ApplyControlTree(page);
                AppDiagnostics.PerfEnd("ThemePage:" + key, themeTimer);
            }
            return page;
        }

        /// <summary>
        /// Switches on the lower-cased key. An unknown or null key falls through, records its
        /// timing and returns null.
        /// </summary>
        private Control CreatePage(string key)
        {
            var sw = AppDiagnostics.PerfStart();
            Control page = null;
            switch ((key ?? "").ToLowerInvariant())
            {
                case "manager":
                {
                    _programManagerPage = new ProgramManagerPage(_repository, _engine, _store, _checks,
                        _categories, _icons, _uiState, _listSession, _sound);
                    // The capability delegate is set only while the window's capability task has
                    // not been created. A manager page built after that, for example by a theme
                    // rebuild, is left without one.
                    if (_startupCapability == null) _programManagerPage.CapabilitySource = StartupCapability;
                    // Number shown as a badge on the manager rail item.
                    _programManagerPage.ActionableCountChanged += count => _rail.SetBadge("manager", count);
                    _programManagerPage.StatusMessage += message => _statusBar.SetMessage(message);
                    _programManagerPage.LinkRegisterRequested += (s, e) => ShowLinkEntry();
                    // One strip for the whole window: the page's own row would duplicate it.
                    _programManagerPage.ShowStatusStrip = false;
                    AddPage("manager", _programManagerPage);
                    page = _programManagerPage;
                    break;
                }
                case "add":
                {
                    var addPage = new AddProgramPage(_repository, _engine, _categories);
                    // Reload(true) makes the manager list pick up the newly added program from the
                    // repository.
                    addPage.ProgramAdded += (s, e) => _store.Reload(true);
                    addPage.ProgramsImported += (purpose, names) =>
                    {
                        // Go first so the manager page exists before the query is applied.
                        ShowPage("manager");
                        if (_programManagerPage != null && !_programManagerPage.IsDisposed)
                            _programManagerPage.ShowRegisteredPrograms(purpose, names);
                    };
                    addPage.LinkListRequested += (s, e) =>
                    {
                        // The added link ids are taken before switching pages, then passed to the
                        // manager page's link list.
                        var added = addPage.TakeAddedLinkIds();
                        ShowPage("manager");
                        if (_programManagerPage != null && !_programManagerPage.IsDisposed)
                            _programManagerPage.ShowLinkList(added);
                    };
                    AddPage("add", addPage);
                    page = addPage;
                    break;
                }
                case "scheduler":
                {
                    var schedulerPage = new SchedulerPage(_engine);
                    AddPage("scheduler", schedulerPage);
                    page = schedulerPage;
                    break;
                }
                case "help":
                {
                    var helpPage = new HelpPage(_repository, _engine);
                    AddPage("help", helpPage);
                    page = helpPage;
                    break;
                }
                case "settings":
                {
                    var settingsPage = new SettingsPage(_repository, _engine, _categories, _store);
                    // A saved theme applies right away. Previews and their end go through separate
                    // handlers, so an unsaved preview can be undone.
                    settingsPage.ThemeChanged += ApplyThemeImmediately;
                    settingsPage.ThemePreviewRequested += PreviewTheme;
                    settingsPage.ThemePreviewEnded += EndThemePreview;
                    settingsPage.SettingsCheckRequested += OpenSettingsCheck;
                    AddPage("settings", settingsPage);
                    page = settingsPage;
                    break;
                }
            }
            AppDiagnostics.PerfEnd("CreatePage:" + key, sw);
            return page;
        }

        /// <summary>
        /// New pages start hidden and docked to fill, inside _content. Only ShowPage makes one
        /// visible.
        /// </summary>
        private void AddPage(string key, Control page)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            _pages[key] = page;
            _content.Controls.Add(page);
        }

        // The delay is measured from each page visit; ShowPage restarts it.
        private void SchedulePrewarm()
        {
            _prewarm.Stop();
            _prewarm.Interval = PrewarmDelayMs;
            _prewarm.Start();
        }

        /// <summary>
        /// Any failure reports int.MaxValue, which counts as idle, so prewarm still runs. Example:
        /// TickCount 5000 and a last input at 3800 give 1200 ms, which passes the 1000 ms
        /// threshold.
        /// </summary>
        private static int IdleMilliseconds()
        {
            try
            {
                var info = new LastInputInfo { Size = (uint)Marshal.SizeOf(typeof(LastInputInfo)) };
                if (!GetLastInputInfo(ref info))
                    return int.MaxValue;
                // Wrapping is exact for durations shorter than the 49-day tick span.
                return unchecked(Environment.TickCount - (int)info.Time);
            }
            catch (Exception) { return int.MaxValue; }
        }

        // Builds one missing page per tick while the user is idle. Once every page
        // exists, the hidden settings page gets its handles created in slices.
        private void PrewarmNextPage()
        {
            // Stopped first, so a slow page build cannot queue another tick behind it. Every path
            // below re-arms the timer explicitly or leaves it stopped.
            _prewarm.Stop();
            if (IsDisposed || Disposing) return;
            if (IdleMilliseconds() < PrewarmIdleMs)
            {
                // While the user is active, the timer checks again every 240 ms instead of waiting
                // out a full delay.
                _prewarm.Interval = 240;
                _prewarm.Start();
                return;
            }
            // Builds the first missing page in PageKeys order and returns, so each tick builds at
            // most one page. A failure is logged and the timer is still re-armed.
            foreach (var key in PageKeys)
            {
                if (_pages.ContainsKey(key)) continue;
                _content.SuspendLayout();
                try
                {
                    GetOrCreatePage(key);
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("PrewarmPage:" + key, ex);
                }
                finally
                {
                    // No layout pass here: the new page is hidden and gets laid out when it is
                    // shown.
                    _content.ResumeLayout(false);
                }
                _prewarm.Interval = PrewarmStepMs;
                _prewarm.Start();
                return;
            }
            {
                Control settings;
                if (!_warmupQueued)
                {
                    _warmupQueued = true;
                    // The flag is set even when the settings page is visible at this point, in
                    // which case its tree is not queued for this set of pages.
                    if (_pages.TryGetValue("settings", out settings) && !settings.Visible) QueueWarmup(settings);
                }
                // Re-armed only while controls remain queued. Once the queue is empty the timer
                // stays stopped until SchedulePrewarm runs again.
                if (RunWarmupSlice())
                {
                    _prewarm.Interval = PrewarmStepMs;
                    _prewarm.Start();
                }
            }
        }

        /// <summary>
        /// The 12 ms budget is checked before each dequeue, so one slow handle can overrun it.
        /// Example: three controls taking 5 ms each stop after the third, at 15 ms. Returns whether
        /// controls are still waiting.
        /// </summary>
        private bool RunWarmupSlice()
        {
            var sw = Stopwatch.StartNew();
            int handles = 0;
            while (_warmup.Count > 0 && sw.ElapsedMilliseconds < WarmSliceMs)
            {
                var control = _warmup.Dequeue();
                // Handle access only: creating the native window leaves the layout pass
                // to the next show or paint.
                if (!control.IsDisposed && !control.IsHandleCreated)
                {
                    // Reading Handle creates the native window. A failure is logged and the
                    // control is dropped from the queue.
                    try { _ = control.Handle; handles++; }
                    catch (Exception ex) { AppDiagnostics.LogException("WarmupHandle", ex); }
                }
            }
            if (handles > 0)
                AppDiagnostics.PerfEnd("WarmupHandles:" + handles, sw);
            return _warmup.Count > 0;
        }

        // The whole control tree goes into the warmup queue, parents before children.
        private void QueueWarmup(Control root)
        {
            // Breadth-first, so a parent's handle is always created before its children's.
            if (root == null || root.IsDisposed) return;
            var pending = new Queue<Control>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var control = pending.Dequeue();
                _warmup.Enqueue(control);
                foreach (Control child in control.Controls)
                    pending.Enqueue(child);
            }
        }

        /// <summary>
        /// Order: apply or re-hold a pending theme, refuse to leave the manager page during an
        /// update, then build, refresh and show the page and hide the others.
        /// </summary>
        private void ShowPage(string key)
        {
            // A held theme is applied before any page is entered when nothing blocks it,
            // otherwise the wait for it is started again.
            if (_pendingThemeName != null && !HasUnsavedEditorChanges() && CanRebuildPagesNow())
            {
                var name = _pendingThemeName;
                _pendingThemeName = null;
                ApplyThemeImmediately(name);
            }
            else if (_pendingThemeName != null && !HasUnsavedEditorChanges() && !ThemeWaitRunning)
                HoldThemeForWork(_pendingThemeName);

            var perfToken = AppDiagnostics.StartOperation("ShowPage:" + key);
            // Leaving the manager page is refused during an update, but showing the manager page
            // itself is still allowed.
            if (_programManagerPage != null && _programManagerPage.HasActiveUpdate
                && !key.Equals("manager", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this,
                    _programManagerPage.HasActiveInstallerDownload
                        ? "설치 파일을 다운로드하는 중입니다. 완료되거나 취소가 끝날 때까지 기다려 주세요."
                        : "업데이트 작업이 진행 중입니다. 완료되거나 안전하게 취소될 때까지 프로그램 관리 화면을 유지합니다.",
                    "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                AppDiagnostics.EndOperation("ShowPage:" + key, perfToken);
                return;
            }
            _content.SuspendLayout();
            try
            {
                Control page = GetOrCreatePage(key);
                // Returning inside the try still runs the finally, so layout resumes and the
                // operation timing is closed.
                if (page == null)
                {
                    AppDiagnostics.Log("ShowPage missing key=" + key);
                    return;
                }
                var navigation = page as INavigationPage;
                // Pages implementing INavigationPage refresh on every visit, including a repeat
                // visit to the current page.
                if (navigation != null) navigation.RefreshPage();

                if (!string.Equals(_currentPageKey, key, StringComparison.OrdinalIgnoreCase))
                    UiKit.PopThreadToolTips();   // un-shown hover tips stop covering the new page
                page.Visible = true;
                page.BringToFront();
                // Exactly one page stays visible. Any other page that was showing is hidden.
                foreach (var item in _pages.Values)
                {
                    if (!ReferenceEquals(item, page)) item.Visible = false;
                }
                _currentPageKey = key;
                _rail.ActiveKey = key;
            }
            finally
            {
                // Resumed with a layout pass, so the newly visible page is sized to the panel.
                _content.ResumeLayout(true);
                AppDiagnostics.EndOperation("ShowPage:" + key, perfToken);
            }
        }

        /// <summary>
        /// Progress shows only while checks run. Otherwise the operation area is cleared with zero
        /// counts.
        /// </summary>
        private void UpdateBackgroundStatus()
        {
            if (_checks.IsRunning)
                _statusBar.SetOperation(_checks.Label, _checks.Completed, _checks.Total);
            else
                _statusBar.SetOperation("", 0, 0);
        }

        /// <summary>
        /// Number keys switch pages only without modifiers and when no text-entry control has
        /// focus, so digits can still be typed into fields.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            string key = null;
            bool numberShortcut = e.KeyCode == Keys.D1 || e.KeyCode == Keys.NumPad1
                || e.KeyCode == Keys.D2 || e.KeyCode == Keys.NumPad2
                || e.KeyCode == Keys.D3 || e.KeyCode == Keys.NumPad3
                || e.KeyCode == Keys.D4 || e.KeyCode == Keys.NumPad4
                || e.KeyCode == Keys.D5 || e.KeyCode == Keys.NumPad5;
            if (numberShortcut)
            {
                if (e.Control || e.Alt || e.Shift) return;
                if (IsTextEntryFocused(this)) return;
            }
            switch (e.KeyCode)
            {
                case Keys.D1: case Keys.NumPad1: key = "manager"; break;
                case Keys.D2: case Keys.NumPad2: key = "add"; break;
                case Keys.D3: case Keys.NumPad3: key = "scheduler"; break;
                case Keys.D4: case Keys.NumPad4: key = "help"; break;
                case Keys.D5: case Keys.NumPad5: key = "settings"; break;
            }
            // Handled keys are also suppressed, so the digit does not reach the focused control as
            // a key press.
            if (key != null)
            {
                ShowPage(key);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Escape goes to the page only when the focused control would not use it; BrowserBack
        /// always does. When the page has nothing to cancel, the key goes on to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if ((keyData == Keys.Escape && EscapeReachesShell()) || keyData == Keys.BrowserBack)
            {
                if (TryShellCancel()) return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Escape reaches the shell only when the focused control would not use it:
        // an open drop-down, a search box with text, or a grid cell being edited.
        private bool EscapeReachesShell()
        {
            var leaf = FocusedLeaf(this);
            if (leaf == null) return true;
            var combo = leaf as ComboBox;
            if (combo != null && combo.DroppedDown) return false;
            if (leaf is TextBoxBase && leaf.Parent is SearchBox && leaf.Text.Length > 0) return false;
            var grid = leaf as DataGridView;
            if (grid != null && grid.IsCurrentCellInEditMode) return false;
            return true;
        }

        /// <summary>
        /// Walks nested container controls, such as pages that are user controls, down to the
        /// deepest ActiveControl. It returns null when nothing has focus.
        /// </summary>
        private static Control FocusedLeaf(ContainerControl root)
        {
            var control = root.ActiveControl;
            while (control is ContainerControl && ((ContainerControl)control).ActiveControl != null)
                control = ((ContainerControl)control).ActiveControl;
            return control;
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_APPCOMMAND)
            {
                // The command sits in the high word of lParam without the device bits.
                int sub = (int)(((long)m.LParam >> 16) & 0xFFFF) & ~0xF000;
                if (sub == APPCOMMAND_BROWSER_BACKWARD && TryShellCancel())
                {
                    // A result of 1 marks the app command as handled, so the system does not
                    // process it further.
                    m.Result = (IntPtr)1; return;
                }
            }
            base.WndProc(ref m);
        }

        // Whether Back would do something on the current page right now.
        internal bool CanShellCancel()
        {
            if (!ShellInputAllowed()) return false;
            if (_currentPageKey == "manager")
                return _programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.CanShellCancel;
            if (_currentPageKey == "add")
            {
                var page = ExistingAddPage;
                return page != null && !page.IsDisposed && page.CanShellCancel;
            }
            return false;
        }

        /// <summary>
        /// Same routing as CanShellCancel, but it performs the cancel and reports whether anything
        /// happened.
        /// </summary>
        internal bool TryShellCancel()
        {
            if (!ShellInputAllowed()) return false;
            if (_currentPageKey == "manager")
                return _programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.TryShellCancel();
            if (_currentPageKey == "add")
            {
                var page = ExistingAddPage;
                return page != null && !page.IsDisposed && page.TryShellCancel();
            }
            return false;
        }

        // The middle button shows the memo of the target row on the manager page.
        internal bool TryShowMemo(bool act)
        {
            if (!ShellInputAllowed() || _currentPageKey != "manager") return false;
            if (_programManagerPage == null || _programManagerPage.IsDisposed) return false;
            if (_programManagerPage.MemoTargetRow() == null && _programManagerPage.OpenMemoView == null) return false;
            return !act || _programManagerPage.ShowMemoOnMiddleClick();
        }

        /// <summary>
        /// Shell input counts only while this window, a memo window or no form at all is active, so
        /// clicks in other dialogs are left alone.
        /// </summary>
        private bool ShellInputAllowed()
        {
            if (IsDisposed || !Visible) return false;
            Form active = Form.ActiveForm;
            return active == null || ReferenceEquals(active, this) || active is MemoViewWindow;
        }

        // Ownership is resolved through the control rather than compared against this
        // form's handle, so pages rebuilt after a theme change are still recognized.
        internal bool OwnsWindow(IntPtr hwnd)
        {
            Control control = Control.FromChildHandle(hwnd);
            return control != null && ReferenceEquals(control.FindForm(), this);
        }

        /// <summary>
        /// Follows ContainsFocus down the tree. Text boxes, combo boxes, numeric and date pickers,
        /// and grids in cell edit count as text entry.
        /// </summary>
        private static bool IsTextEntryFocused(Control root)
        {
            if (root == null) return false;
            foreach (Control control in root.Controls)
            {
                if (control.ContainsFocus)
                {
                    if (control is TextBoxBase || control is ComboBox || control is NumericUpDown || control is DateTimePicker)
                        return true;
                    var grid = control as DataGridView;
                    if (grid != null && grid.IsCurrentCellInEditMode) return true;
                    if (IsTextEntryFocused(control)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks in order: an active update cancels the close, pending saves delay it, unsaved
        /// editors ask first, and only then are checks cancelled and the UI state saved.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // An update in progress is not cut off by closing: it is asked to cancel
            // safely and the window stays open.
            if (_programManagerPage != null && _programManagerPage.HasActiveUpdate)
            {
                e.Cancel = true;
                bool downloading = _programManagerPage.HasActiveInstallerDownload;
                // The request goes out before the message box, so cancellation starts while the
                // user reads it.
                _programManagerPage.RequestSafeCancellation();
                MessageBox.Show(this,
                    downloading
                        ? "설치 파일 다운로드에 취소를 요청했습니다.\r\n"
                            + "받던 파일은 지우고 남은 항목은 받지 않습니다.\r\n"
                            + "취소가 끝난 뒤 프로그램을 종료해주세요."
                        : "업데이트 작업에 안전 취소를 요청했습니다.\r\n"
                            + "현재 설치 반영이 진행 중이면 반영이 끝난 직후 중단합니다.\r\n"
                            + "작업이 끝난 뒤 프로그램을 종료해주세요.",
                    "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A pending list-order save or a running engine change is finished first;
            // the window closes itself once both are done.
            bool savingOrder = _programManagerPage != null && !_programManagerPage.IsDisposed
                && _programManagerPage.HasPendingOrderSave;
            // A count above zero means some engine change is still running.
            if (savingOrder || PortableManager.App.Engine.EngineActivity.ChangingCount > 0)
            {
                e.Cancel = true;
                // The pending list-order save is flushed on every close attempt, even when a wait
                // timer already exists.
                if (savingOrder)
                    _programManagerPage.FlushPendingOrderSave();
                if (!_closeWhenIdle)
                {
                    _closeWhenIdle = true;
                    var waitTimer = new Timer { Interval = 250 };
                    waitTimer.Tick += (s, args) =>
                    {
                        bool pending = _programManagerPage != null && !_programManagerPage.IsDisposed
                            && _programManagerPage.HasPendingOrderSave;
                        if (pending || PortableManager.App.Engine.EngineActivity.ChangingCount > 0)
                            return;
                        waitTimer.Stop();
                        waitTimer.Dispose();
                        _closeWhenIdle = false;
                        // Close runs FormClosing again, so every earlier check is made once more
                        // before the window really closes.
                        if (!IsDisposed) Close();
                    };
                    waitTimer.Start();
                    // Say what is waited for, so the window does not look hung.
                    this.Text = this.Text + " - 저장 중인 작업을 마친 뒤 종료합니다";
                }
                return;
            }
            // Only a user close asks about editors. Other close reasons skip straight to saving.
            if (!_editorsCheckedForClose && e.CloseReason == CloseReason.UserClosing
                && HasUnsavedEditorChanges())
            {
                e.Cancel = true;
                // The confirmation awaits the pages, so it is posted to run after this handler has
                // returned with the close cancelled.
                BeginInvoke(new MethodInvoker(ConfirmCloseWithUnsavedEditors));
                return;
            }
            _checks.Cancel();
            // The UI-state store is flushed before the geometry save.
            _uiState.Flush(); SaveUiStateBestEffort();
        }

        private AddProgramPage ExistingAddPage
        {
            get
            {
                Control page;
                if (!_pages.TryGetValue("add", out page)) return null;
                return page as AddProgramPage;
            }
        }

        /// <summary>
        /// ShowPage can refuse during an update, so the current key is checked before the link
        /// entry is opened.
        /// </summary>
        internal void ShowLinkEntry()
        {
            ShowPage("add");
            if (!string.Equals(_currentPageKey, "add", StringComparison.OrdinalIgnoreCase)) return;
            var page = ExistingAddPage;
            if (page != null && !page.IsDisposed) page.ShowLinkEntry();
        }

        /// <summary>
        /// Only the manager and add pages are asked. The other pages report no editor state here.
        /// </summary>
        internal bool HasUnsavedEditorChanges()
        {
            if (_programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.HasUnsavedEditorChanges)
                return true;
            var addPage = ExistingAddPage;
            return addPage != null && !addPage.IsDisposed && addPage.HasUnsavedEditorChanges;
        }

        // A theme rebuild destroys the child pages, so it may run only when no page is
        // busy, no modal dialog is open and the window is not disabled by one.
        internal bool CanRebuildPagesNow()
        {
            if (_programManagerPage != null && !_programManagerPage.IsDisposed
                && _programManagerPage.BusyForPageRebuild) return false;
            foreach (var control in _pages.Values)
            {
                if (control == null || control.IsDisposed) continue;
                var add = control as AddProgramPage;
                if (add != null && add.BusyForPageRebuild) return false;
                var settings = control as SettingsPage;
                if (settings != null && settings.BusyForPageRebuild) return false;
                var scheduler = control as SchedulerPage;
                if (scheduler != null && scheduler.BusyForPageRebuild) return false;
            }
            var forms = Application.OpenForms;
            for (int i = 0; i < forms.Count; i++)
            {
                if (forms[i] != null && forms[i].Modal && !forms[i].IsDisposed) return false;
            }
            // Message boxes are native windows that are not listed in OpenForms, but they disable
            // this window, so this check catches them. Where user32 is missing (Mono) the form's own
            // Enabled stands in.
            try { if (IsHandleCreated && !IsWindowEnabled(Handle)) return false; }
            catch (Exception) { return Enabled; }
            return true;
        }

        // Any other visible window on this UI thread, apart from this form and the
        // settings check window.
        internal bool OtherWindowShown()
        {
            bool shown = false;
            // A zero handle here means only the visibility test decides, because no real window
            // has handle zero.
            IntPtr main = IsHandleCreated ? Handle : IntPtr.Zero;
            IntPtr settingsCheck = _settingsCheckWindow != null && !_settingsCheckWindow.IsDisposed
                && _settingsCheckWindow.IsHandleCreated ? _settingsCheckWindow.Handle : IntPtr.Zero;
            try
            {
                EnumThreadWindows(GetCurrentThreadId(),
                    (window, unused) =>
                    {
                        if (window != main && window != settingsCheck && IsWindowVisible(window))
                        {
                            shown = true;
                            return false;
                        }
                        return true;
                    }, IntPtr.Zero);
            }
            catch (Exception)
            {
                // Where user32/kernel32 are missing (Mono) the open forms are scanned instead.
                foreach (Form form in Application.OpenForms)
                {
                    if (form != null && form != this && form != _settingsCheckWindow && !form.IsDisposed && form.Visible)
                        return true;
                }
            }
            return shown;
        }

        /// <summary>
        /// Exposes the held theme name so other code can see what is waiting.
        /// </summary>
        internal string PendingThemeName { get { return _pendingThemeName; } }
        internal bool ThemeWaitRunning { get { return _themeWait != null && _themeWait.Enabled; } }

        // Keeps the theme pending and retries on a timer until the pages can be rebuilt.
        private void HoldThemeForWork(string themeName, bool undo = false)
        {
            AppDiagnostics.Perf("THEME held-for-work " + themeName);
            _pendingThemeName = themeName;
            if (!IsDisposed)
                _statusBar.SetMessage(undo
                    ? "저장하지 못한 테마를 되돌리는 중입니다. 진행 중인 작업이 끝난 뒤 프로그램 화면에서, 다른 화면에 있으면 화면을 바꿀 때 이전 테마로 돌아갑니다."
                    : "테마는 저장했습니다. 진행 중인 작업이 끝난 뒤 프로그램 화면에서, 다른 화면에 있으면 화면을 바꿀 때 적용합니다.");
            if (!undo)
            {
                foreach (var page in _pages.Values)
                {
                    var settings = page as SettingsPage;
                    if (settings != null && !settings.IsDisposed)
                        settings.TellThemeHeld();
                }
            }
            if (_themeWait == null)
            {
                _themeWait = new Timer { Interval = 500 };
                _themeWait.Tick += (s, e) => ThemeWaitTick();
                // The timer is created once, so this dispose handler is attached only once.
                Disposed += (s, e) => _themeWait.Dispose();
            }
            _themeWait.Start();
        }

        /// <summary>
        /// Stops when nothing is pending, and keeps waiting while a rebuild is blocked. It also
        /// stops when the user is on another page or has unsaved edits, in which case the next
        /// ShowPage applies the theme instead.
        /// </summary>
        private void ThemeWaitTick()
        {
            if (IsDisposed || _pendingThemeName == null) { _themeWait.Stop(); return; }
            if (!CanRebuildPagesNow()) return;
            string page = string.IsNullOrEmpty(_currentPageKey) ? "manager" : _currentPageKey;
            if (!string.Equals(page, "manager", StringComparison.OrdinalIgnoreCase) || HasUnsavedEditorChanges())
            { _themeWait.Stop(); return; }

            if (_programManagerPage == null || _programManagerPage.IsDisposed || _programManagerPage.InteractionOpen) return;
            // Any held mouse button or any other visible window on the thread postpones the
            // rebuild to a later tick.
            if ((int)Control.MouseButtons != 0 || OtherWindowShown()) return;
            _themeWait.Stop();
            var theme = _pendingThemeName;
            ApplyThemeImmediately(theme);
        }

        // Asks each page with unsaved edits whether it may be left, showing it first.
        // Returns whether every page agreed.
        private async Task<bool> LeaveUnsavedEditorsAsync()
        {
            if (_programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.HasUnsavedEditorChanges)
            {
                ShowPage("manager");
                if (!await _programManagerPage.TryLeaveEditorAsync()) return false;
            }
            var addPage = ExistingAddPage;
            if (addPage != null && !addPage.IsDisposed && addPage.HasUnsavedEditorChanges)
            {
                ShowPage("add");
                if (!await addPage.TryLeaveEditorAsync()) return false;
            }
            return true;
        }

        /// <summary>
        /// Posted from FormClosing. The guard stops a second confirmation while one is awaiting the
        /// user.
        /// </summary>
        private async void ConfirmCloseWithUnsavedEditors()
        {
            if (_closeConfirmationRunning || IsDisposed) return;
            _closeConfirmationRunning = true;
            try
            {
                if (_programManagerPage != null && !_programManagerPage.IsDisposed && _programManagerPage.HasUnsavedEditorChanges)
                {
                    ShowPage("manager");
                    if (!await _programManagerPage.TryLeaveEditorAsync()) return;
                }
                var addPage = ExistingAddPage;
                if (addPage != null && !addPage.IsDisposed && addPage.HasUnsavedEditorChanges)
                {
                    ShowPage("add");
                    if (!await addPage.TryLeaveEditorAsync()) return;
                }
                // Lets the repeated FormClosing skip the editor check and continue to saving.
                _editorsCheckedForClose = true;
                Close();
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("ConfirmCloseWithUnsavedEditors", ex);
                MessageBox.Show(this, "종료 전 설정 확인 중 오류가 발생했습니다: " + ex.Message,
                    "Portable Manager", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _closeConfirmationRunning = false;
                // If the window is still visible, another check cancelled the close, so the next
                // user close asks about editors again.
                if (!IsDisposed && Visible) _editorsCheckedForClose = false;
            }
        }

        // Restores the saved size, scaled for the current DPI, and the saved position,
        // clamped to the work area of the monitor it lands on.
        private void RestoreWindowState()
        {
            try
            {
                // The saved DPI is clamped to 96 through 480, so a bad value cannot give a huge or
                // zero ratio.
                int savedDpi = Math.Max(96, Math.Min(480, _repository.GetSettingInt("ManagerWindowDpi", 96)));
                int currentDpi = (int)Math.Round(96f * Theme.UiScale);
                if (currentDpi <= 0) currentDpi = 96;
                // Example: saved at 96 and now 144 gives a ratio of 1.5, so a saved width of 1480
                // becomes 2220.
                double dpiRatio = (double)currentDpi / savedDpi;
                int width = (int)Math.Round(_repository.GetSettingInt("ManagerWindowWidth", 1480) * dpiRatio);
                int height = (int)Math.Round(_repository.GetSettingInt("ManagerWindowHeight", 900) * dpiRatio);
                width = Math.Max(MinimumSize.Width, width);
                height = Math.Max(MinimumSize.Height, height);
                int x = _repository.GetSettingInt("ManagerWindowX", -1);
                int y = _repository.GetSettingInt("ManagerWindowY", -1);
                Rectangle primaryWorkArea = Screen.PrimaryScreen == null
                    ? new Rectangle(0, 0, width, height)
                    : Screen.PrimaryScreen.WorkingArea;

                // Both coordinates at -1 mean no saved position, so the window is centered
                // instead.
                if (x != -1 && y != -1)
                {
                    var proposed = new Rectangle(x, y, width, height);
                    Screen screen = Screen.FromRectangle(proposed);
                    Rectangle workArea = screen.WorkingArea;
                    width = Math.Min(width, Math.Max(MinimumSize.Width, workArea.Width));
                    height = Math.Min(height, Math.Max(MinimumSize.Height, workArea.Height));
                    // Example: a work area from 0 to 1920 and a width of 1480 limit x to 440, so a
                    // saved x of 1000 becomes 440.
                    x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - width));
                    y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - height));
                    StartPosition = FormStartPosition.Manual;
                    Bounds = new Rectangle(x, y, width, height);
                }
                else
                {
                    width = Math.Min(width, Math.Max(MinimumSize.Width, primaryWorkArea.Width));
                    height = Math.Min(height, Math.Max(MinimumSize.Height, primaryWorkArea.Height));
                    StartPosition = FormStartPosition.Manual;
                    Bounds = new Rectangle(
                        primaryWorkArea.Left + (primaryWorkArea.Width - width) / 2,
                        primaryWorkArea.Top + (primaryWorkArea.Height - height) / 2,
                        width,
                        height);
                }
                // Recorded before maximizing, so the comparison in SaveUiStateBestEffort uses
                // normal bounds.
                _restoredBounds = Bounds;

                if (_repository.GetSettingBool("ManagerWindowMaximized", false))
                    WindowState = FormWindowState.Maximized;
                _restoredMaximized = WindowState == FormWindowState.Maximized;
                // Holds the values read from settings before scaling, so an unchanged window
                // writes exactly what was loaded.
                _storedGeometry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ManagerWindowWidth", _repository.GetSettingInt("ManagerWindowWidth", 1480) },
                    { "ManagerWindowHeight", _repository.GetSettingInt("ManagerWindowHeight", 900) },
                    { "ManagerWindowX", _repository.GetSettingInt("ManagerWindowX", -1) },
                    { "ManagerWindowY", _repository.GetSettingInt("ManagerWindowY", -1) },
                    { "ManagerWindowDpi", savedDpi },
                    { "ManagerWindowMaximized", _repository.GetSettingBool("ManagerWindowMaximized", false) }
                };
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("RestoreWindowState", ex);
            }
        }

        /// <summary>
        /// Records the maximized state on every resize except a minimize, for use when the window
        /// is saved while minimized.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized)
                _maximizedBeforeMinimize = WindowState == FormWindowState.Maximized;
        }

        // Saves the window geometry through the engine. When the window was not moved
        // or resized, the values that were loaded are written back unchanged.
        private void SaveUiStateBestEffort()
        {
            try
            {
                // When maximized or minimized, RestoreBounds supplies the normal-state rectangle.
                Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                int width = bounds.Width;
                int height = bounds.Height;
                int dpi = (int)Math.Round(96f * Theme.UiScale);
                if (dpi <= 0) dpi = 96;
                bool maximized = WindowState == FormWindowState.Minimized
                    ? _maximizedBeforeMinimize
                    : WindowState == FormWindowState.Maximized;
                // Unchanged means the same bounds and maximized flag as restored. Writing the
                // loaded values back then avoids rounding drift from DPI scaling, for example 1480
                // stored at 96 DPI staying 1480 rather than becoming 2220 at 144.
                bool unchangedWindowState = _storedGeometry != null
                    && bounds == _restoredBounds && maximized == _restoredMaximized;
                var state = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "ManagerWindowWidth", unchangedWindowState ? _storedGeometry["ManagerWindowWidth"] : width },
                    { "ManagerWindowHeight", unchangedWindowState ? _storedGeometry["ManagerWindowHeight"] : height },
                    { "ManagerWindowX", unchangedWindowState ? _storedGeometry["ManagerWindowX"] : bounds.X },
                    { "ManagerWindowY", unchangedWindowState ? _storedGeometry["ManagerWindowY"] : bounds.Y },
                    { "ManagerWindowDpi", unchangedWindowState ? _storedGeometry["ManagerWindowDpi"] : dpi },
                    { "ManagerWindowMaximized", unchangedWindowState ? _storedGeometry["ManagerWindowMaximized"] : maximized },
                    { "ManagerGridColumnWidths", _programManagerPage == null ? new int[0] : _programManagerPage.GetGridColumnWidths() }
                };
                // Compares with the repository first, so an unchanged state costs no engine call
                // and no hiding of the window.
                if (UiStateAlreadySaved(state))
                {
                    AppDiagnostics.Log("SaveUiState skipped: window state unchanged");
                    return;
                }
                // The save below is synchronous; the window is hidden so closing does
                // not look stuck while it runs.
                if (Visible) Hide();
                var request = new EngineRequest { Action = "saveUiState" };
                request.Data["State"] = state;
                // Blocks the UI thread until the engine has saved. A failed response is logged and
                // the repository is not reloaded.
                EngineResponse response = _engine.ExecuteAsync(request, CancellationToken.None).GetAwaiter().GetResult();
                if (!response.Success)
                {
                    AppDiagnostics.Log("SaveUiState failed: " + (response.Message ?? ""));
                    return;
                }
                _repository.Load(); // snapshot in sync with the save above
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("SaveUiStateBestEffort", ex);
            }
        }

        // Compares the state with what is stored, clamped the same way the store clamps it.
        private bool UiStateAlreadySaved(IDictionary<string, object> state)
        {
            try
            {
                _repository.Refresh();
                if (_repository.GetSettingInt("CSharpUiStateVersion", 0) != 1) return false;
                if (!SameSetting("ManagerWindowWidth", Clamp(state["ManagerWindowWidth"], 980, 7680))) return false;
                if (!SameSetting("ManagerWindowHeight", Clamp(state["ManagerWindowHeight"], 600, 4320))) return false;
                if (!SameSetting("ManagerWindowX", Clamp(state["ManagerWindowX"], -32768, 32767))) return false;
                if (!SameSetting("ManagerWindowY", Clamp(state["ManagerWindowY"], -32768, 32767))) return false;
                if (!SameSetting("ManagerWindowDpi", Clamp(state["ManagerWindowDpi"], 96, 480))) return false;
                object maximized;
                if (!_repository.Settings.TryGetValue("ManagerWindowMaximized", out maximized) || maximized == null)
                    return false; // absent is not "false"; a save that has never run owes the write
                bool maximizedValue;
                if (maximized is bool) maximizedValue = (bool)maximized;
                else if (!bool.TryParse(Convert.ToString(maximized), out maximizedValue)) return false;
                if (maximizedValue != (bool)state["ManagerWindowMaximized"]) return false;
                // An empty widths array skips the column check. Each saved width must equal the
                // clamped value, within 40 through 4096.
                var widths = state["ManagerGridColumnWidths"] as int[] ?? new int[0];
                if (widths.Length > 0)
                {
                    int[] saved = _repository.GetSettingIntArray("ManagerGridColumnWidths");
                    if (saved.Length != widths.Length) return false;
                    for (int i = 0; i < widths.Length; i++)
                        if (saved[i] != Math.Max(40, Math.Min(4096, widths[i]))) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("UiStateAlreadySaved", ex);
                return false;
            }
        }

        /// <summary>
        /// Convert.ToInt32 can throw on unconvertible values. The caller's catch turns that into
        /// false.
        /// </summary>
        private static int Clamp(object value, int minimum, int maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, Convert.ToInt32(value)));
        }

        /// <summary>
        /// Compares through the string form, so a setting stored as text or as a number both match
        /// the expected int.
        /// </summary>
        private bool SameSetting(string key, int expected)
        {
            object value;
            int parsed;
            return _repository.Settings.TryGetValue(key, out value) && value != null
                && int.TryParse(Convert.ToString(value), out parsed) && parsed == expected;
        }

        internal string ThemeBeforePreview { get { return _themeBeforePreview; } }
        /// <summary>
        /// The number of controls the last successful recolor changed, as counted by
        /// Theme.RecolorTree.
        /// </summary>
        internal int LastRecolorControls { get; private set; }
        /// <summary>
        /// Incremented once per page rebuild.
        /// </summary>
        internal int ThemeRebuildCount { get; private set; }

        /// <summary>
        /// A preview only recolors in place and never rebuilds on failure. The request number is
        /// bumped even for the current theme, which drops any queued rebuild.
        /// </summary>
        internal void PreviewTheme(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName) || IsDisposed) return;
            string normalized = Theme.NormalizeThemeId(themeName);
            int request = ++_themeRequestSequence;
            AppDiagnostics.Perf("THEME preview " + normalized + " #" + request);
            if (normalized.Equals(Theme.Name, StringComparison.OrdinalIgnoreCase)) return;
            // Held from the first preview, so undoing returns to the theme the window had before.
            if (_themeBeforePreview == null) _themeBeforePreview = Theme.Name;
            if (RecolorTo(normalized, request, false))
                _statusBar.SetMessage("테마 미리 적용: " + Theme.ThemeLabel(normalized) + " · 설정 저장이 끝나면 확정합니다.");
        }

        /// <summary>
        /// Reverts a preview that was not confirmed. It clears any held theme, and after a failed
        /// recolor it retries the revert with rebuild allowed.
        /// </summary>
        internal void EndThemePreview()
        {
            string previous = _themeBeforePreview;
            _themeBeforePreview = null;
            if (previous == null || IsDisposed) return;
            int request = ++_themeRequestSequence;
            AppDiagnostics.Perf("THEME preview-undone " + previous + " #" + request);
            _pendingThemeName = null;
            if (_themeWait != null) _themeWait.Stop();
            if (_recolorFailed)
            {
                // Configures the theme the failed attempt was moving toward, so the palette
                // RecolorTo captures as previous is the one the partly recolored controls were
                // heading for.
                if (_recolorFailedTarget != null)
                    Theme.Configure(_recolorFailedTarget);
                if (RecolorTo(previous, request, true, true))
                    _statusBar.SetMessage("설정을 저장하지 못해 테마를 이전 테마("
                        + Theme.ThemeLabel(previous) + ")로 되돌렸습니다.");
                return;
            }
            if (previous.Equals(Theme.Name, StringComparison.OrdinalIgnoreCase)) return;
            if (RecolorTo(previous, request, true, true))
                _statusBar.SetMessage("설정을 저장하지 못해 테마를 이전 테마("
                    + Theme.ThemeLabel(previous) + ")로 되돌렸습니다.");
        }

        /// <summary>
        /// Clears any held theme and preview, then does one of three things: nothing for an
        /// unchanged theme after a clean recolor, a direct rebuild after a failed recolor, or an
        /// in-place recolor with a rebuild as the fallback.
        /// </summary>
        private void ApplyThemeImmediately(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName)) return;
            int request = ++_themeRequestSequence;
            AppDiagnostics.Perf("THEME request " + themeName + " #" + request);
            bool confirmsPreview = _themeBeforePreview != null;
            _themeBeforePreview = null;
            if (themeName.Equals(Theme.Name, StringComparison.OrdinalIgnoreCase) && !_recolorFailed)
            {
                _pendingThemeName = null;
                if (_themeWait != null) _themeWait.Stop();
                AppDiagnostics.Perf("THEME same" + (confirmsPreview ? " (shown ahead)" : ""));
                // A save that confirms a preview already shows the theme; only the message is updated.
                if (confirmsPreview)
                    _statusBar.SetMessage("테마 즉시 적용: " + Theme.ThemeLabel(Theme.Name));
                return;
            }
            _pendingThemeName = null;
            if (_themeWait != null) _themeWait.Stop();
            if (_recolorFailed)
            {
                RebuildPagesForTheme(themeName, request);
                return;
            }
            if (RecolorTo(themeName, request, true))
                _statusBar.SetMessage("테마 즉시 적용: " + Theme.ThemeLabel(Theme.Name));
        }

        /// <summary>
        /// Captures the current palette, configures the new theme and recolors every open form from
        /// the old palette to the new one. On an exception it restores the old theme, marks the
        /// failure, optionally rebuilds, and returns false.
        /// </summary>
        private bool RecolorTo(string themeName, int request, bool rebuildOnFailure, bool undo = false)
        {
            AppDiagnostics.Perf("THEME apply-start " + themeName);
            var timer = AppDiagnostics.PerfStart();
            var previous = Theme.CapturePalette();
            bool lockedRedraw = false;
            try
            {
                Theme.Configure(themeName);
                var target = Theme.CapturePalette();
                if (_content.IsHandleCreated)
                {
                    // WM_SETREDRAW 0 stops _content from painting until the matching message. Both
                    // the catch and the finally turn painting back on, and lockedRedraw keeps that
                    // from being sent twice. Where user32 is missing (Mono) the recolor runs unlocked.
                    try
                    {
                        // Painting is locked only when _content has a handle. Without one, the
                        // recolor runs unlocked.
                        SendRedrawMessage(_content.Handle, 11 /* WM_SETREDRAW */, IntPtr.Zero, IntPtr.Zero);
                        lockedRedraw = true;
                    }
                    catch (Exception) { }
                }
                int changed = Theme.RecolorTree(this, previous, target);
                // Iterates a copy of OpenForms, so the recolor loop does not run over the live
                // collection.
                var openForms = new List<Form>();
                foreach (Form form in Application.OpenForms)
                    openForms.Add(form);
                foreach (Form form in openForms)
                {
                    if (form != null && !form.IsDisposed && !ReferenceEquals(form, this))
                        changed += Theme.RecolorTree(form, previous, target);
                }
                if (_settingsCheckWindow != null && !_settingsCheckWindow.IsDisposed)
                    _settingsCheckWindow.ApplyCurrentTheme();
                Theme.RefreshNativeParts();
                LastRecolorControls = changed;
                _recolorFailed = false;
                AppDiagnostics.Perf("THEME recolored controls=" + changed);
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("ThemeRecolor", ex);
                if (lockedRedraw && !_content.IsDisposed)
                {
                    SendRedrawMessage(_content.Handle, 11 /* WM_SETREDRAW */, (IntPtr)1, IntPtr.Zero);
                    lockedRedraw = false;
                }
                // The theme is reset to the palette captured at the start, so Theme matches what
                // the form showed before this call.
                Theme.Configure(previous.Name);
                _recolorFailed = true;
                _recolorFailedTarget = themeName;
                if (rebuildOnFailure) RebuildPagesForTheme(themeName, request, undo);
                return false;
            }
            finally
            {
                if (lockedRedraw && !_content.IsDisposed)
                {
                    SendRedrawMessage(_content.Handle, 11 /* WM_SETREDRAW */, (IntPtr)1, IntPtr.Zero);
                    // RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_FRAME
                    RedrawWindow(_content.Handle, IntPtr.Zero, IntPtr.Zero, 1157u);
                }
            }
            // Reached only on success. The whole form is invalidated after painting is turned back
            // on.
            Invalidate(true);
            AppDiagnostics.PerfEnd("ApplyTheme", timer);
            AppDiagnostics.Perf("THEME apply-end");
            MarkThemePainted();
            return true;
        }

        // Rebuilds every page under the new theme once the message loop is free. Pages
        // with unsaved edits are asked first; a refusal keeps the theme pending.
        private void RebuildPagesForTheme(string themeName, int request, bool undo = false)
        {
            BeginInvoke(new MethodInvoker(async () =>
            {
                if (IsDisposed || request != _themeRequestSequence) return;
                if (!CanRebuildPagesNow()) { HoldThemeForWork(themeName, undo); return; }
                // The page is captured before any await, so the rebuild reopens the page the user
                // was on.
                string page = string.IsNullOrEmpty(_currentPageKey) ? "manager" : _currentPageKey;
                if (HasUnsavedEditorChanges())
                {
                    bool left;
                    try { left = await LeaveUnsavedEditorsAsync(); }
                    catch (Exception ex)
                    {
                        AppDiagnostics.LogException("ApplyTheme.LeaveEditors", ex);
                        left = false;
                    }
                    if (!left || IsDisposed)
                    {
                        AppDiagnostics.Perf("THEME held-for-editor " + themeName);
                        if (request == _themeRequestSequence)
                        {
                            _pendingThemeName = themeName;
                            if (_themeWait != null) _themeWait.Stop();
                        }
                        if (!IsDisposed && request == _themeRequestSequence)
                            _statusBar.SetMessage("테마는 저장했습니다. 편집 중인 설정을 저장하거나 취소한 뒤 화면을 바꾸면 적용합니다.");
                        return;
                    }
                    // Editors may have taken time, so staleness and blocking are checked again.
                    if (IsDisposed || request != _themeRequestSequence) return;
                    if (!CanRebuildPagesNow()) { HoldThemeForWork(themeName, undo); return; }
                }

                _pendingThemeName = null;
                if (_themeWait != null) _themeWait.Stop();

                AppDiagnostics.Perf("THEME apply-start " + themeName);
                var timer = AppDiagnostics.PerfStart();
                Theme.Configure(themeName);
                SuspendLayout();
                try
                {
                    // The queued controls belong to pages about to be disposed, so the queue is
                    // cleared and warmup is allowed to queue the new settings page.
                    _prewarm.Stop();
                    _warmup.Clear();
                    _warmupQueued = false;
                    // Saved before disposal, so the rebuilt manager page can return to the same
                    // list position.
                    if (_programManagerPage != null) _programManagerPage.RememberListPlace();
                    ThemeRebuildCount++;
                    _recolorFailed = false;
                    var oldPages = new List<Control>(_pages.Values);
                    _pages.Clear();
                    _programManagerPage = null;
                    foreach (var oldPage in oldPages)
                    {
                        _content.Controls.Remove(oldPage);
                        oldPage.Dispose();
                    }
                    BackColor = Theme.Background;
                    _content.BackColor = Theme.Background;
                    // Kept false, so the page built next is not styled twice. The
                    // ApplyControlTree(this) after it styles the whole tree.
                    _shellStyled = false;
                    // Rebuild the page before styling its tree: control creation
                    // itself reads Theme fields for its default BackColor and ForeColor.
                    GetOrCreatePage(page);
                    Theme.ApplyControlTree(this);
                    _shellStyled = true;
                    Theme.ApplyWindowChrome(this);
                    if (_settingsCheckWindow != null && !_settingsCheckWindow.IsDisposed)
                        _settingsCheckWindow.ApplyCurrentTheme();
                    // Shows the rebuilt page. The other pages are rebuilt later by the prewarm
                    // started below.
                    ShowPage(page);
                }
                finally { ResumeLayout(true); }
                Invalidate(true);
                _statusBar.SetMessage("테마 즉시 적용: " + Theme.ThemeLabel(Theme.Name));
                AppDiagnostics.PerfEnd("ApplyTheme", timer);
                AppDiagnostics.Perf("THEME apply-end");
                MarkThemePainted();
                SchedulePrewarm();
            }));
        }

        /// <summary>
        /// Only when perf logging is on, it adds one-shot handlers that log the first paint of the
        /// current page and the next idle, each removing itself when it fires.
        /// </summary>
        private void MarkThemePainted()
        {
            if (!AppDiagnostics.PerfEnabled)
                return;
            Control page;
            var key = string.IsNullOrEmpty(_currentPageKey) ? "manager" : _currentPageKey;
            if (_pages.TryGetValue(key, out page) && page != null && !page.IsDisposed)
            {
                PaintEventHandler painted = null;
                painted = (s, e) =>
                {
                    page.Paint -= painted;
                    AppDiagnostics.Perf("THEME first-paint");
                };
                page.Paint += painted;
            }
            EventHandler idle = null;
            idle = (s, e) =>
            {
                Application.Idle -= idle;
                AppDiagnostics.Perf("THEME idle");
            };
            Application.Idle += idle;
        }

        /// <summary>
        /// Stores the data and releases any window waiting in StartupCapabilityAfterCheck. The
        /// first reader clears it.
        /// </summary>
        internal static void SeedStartupCapability(IDictionary<string, object> capability)
        {
            _startupCapabilitySeed = capability;
            ReleaseStartupCapability();
        }

        /// <summary>
        /// Must run before the window asks for capability. Otherwise StartupCapability queries the
        /// engine at once.
        /// </summary>
        internal static void ExpectStartupCapability()
        {
            _startupCapabilityPending = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Clears the static before completing, and TrySetResult lets repeated calls do no harm.
        /// </summary>
        internal static void ReleaseStartupCapability()
        {
            var pending = _startupCapabilityPending;
            _startupCapabilityPending = null;
            if (pending != null) pending.TrySetResult(true);
        }

        // Releases what a form that is never shown had already allocated.
        internal void DiscardUnshown()
        {
            _discarded = true;
            try { _prewarm.Dispose(); } catch (Exception) { }
            try { _icons.Dispose(); } catch (Exception) { }
            try { _uiState.Dispose(); } catch (Exception) { }
            try { _sound.Dispose(); } catch (Exception) { }
            Dispose();
        }

        /// <summary>
        /// Waits for the startup check, then prefers seeded data over an engine query. A seed is
        /// used by only one reader.
        /// </summary>
        private async Task<EngineResponse> StartupCapabilityAfterCheck(Task waitFor)
        {
            await waitFor;
            if (_discarded || IsDisposed)
            {
                return new EngineResponse
                {
                    Success = false,
                    Action = "updateCapability",
                    Message = "창을 닫았습니다."
                };
            }
            IDictionary<string, object> seeded = _startupCapabilitySeed;
            _startupCapabilitySeed = null;
            if (seeded != null)
            {
                AppDiagnostics.Log("STARTUP_CAPABILITY from startupRecovery (the window built during the check)");
                return new EngineResponse
                {
                    Success = true,
                    Action = "updateCapability",
                    Message = "OK",
                    Data = new Dictionary<string, object>(seeded, StringComparer.OrdinalIgnoreCase)
                };
            }
            return await _engine.ExecuteAsync(new EngineRequest { Action = "updateCapability" },
                CancellationToken.None);
        }

        /// <summary>
        /// Built once per window, from one of three sources in order: seeded data, a wait on the
        /// running startup check, or a direct engine query. Later calls return the same task.
        /// </summary>
        private Task<EngineResponse> StartupCapability()
        {
            if (_startupCapability == null)
            {
                IDictionary<string, object> seeded = _startupCapabilitySeed;
                _startupCapabilitySeed = null;
                if (seeded != null)
                {
                    AppDiagnostics.Log("STARTUP_CAPABILITY from startupRecovery");
                    _startupCapability = Task.FromResult(new EngineResponse
                    {
                        Success = true,
                        Action = "updateCapability",
                        Message = "OK",
                        Data = new Dictionary<string, object>(seeded, StringComparer.OrdinalIgnoreCase)
                    });
                }
                else if (_startupCapabilityPending != null)
                {
                    // A startup check is still running; query once it has finished.
                    _startupCapability = StartupCapabilityAfterCheck(_startupCapabilityPending.Task);
                }
                else
                {
                    _startupCapability = _engine.ExecuteAsync(new EngineRequest { Action = "updateCapability" },
                        CancellationToken.None);
                }
            }
            return _startupCapability;
        }

        /// <summary>
        /// Shares the capability task with the manager page, so the engine is asked only once.
        /// </summary>
        private async Task CheckEngineAsync()
        {
            try
            {
                EngineResponse response = await StartupCapability();
                _statusBar.SetEngine(response.Success ? "PowerShell 엔진 연결됨" : "PowerShell 엔진: " + response.Message, response.Success);
                AppDiagnostics.Log("EnginePing Success=" + response.Success + " Message=" + (response.Message ?? "") + " (updateCapability)");
                if (response.Success)
                {
                    string mode = EngineData.String(response.Data, "AuthorizationMode", "");
                    bool allowRealUpdates = EngineData.Boolean(response.Data, "AllowRealUpdates", false);
                    // Example: AllowRealUpdates true with an empty mode shows the generic enabled
                    // label. AllowRealUpdates false shows the lock label whatever the mode is.
                    _statusBar.SetMode(allowRealUpdates ? (mode.Length > 0 ? mode : "업데이트 가능") : "DEV 잠금");
                }
            }
            catch (Exception ex)
            {
                _statusBar.SetEngine("PowerShell 엔진 확인 실패: " + ex.Message, false);
                AppDiagnostics.LogException("CheckEngineAsync", ex);
            }
        }

        // Mouse back button cancels on the current page; the middle button shows a memo
        // on the manager page and closes an open memo window.
        private sealed class ShellInputFilter : IMessageFilter
        {
            private const int WM_MBUTTONDOWN = 0x0207;
            private const int WM_MBUTTONUP = 0x0208;
            private const int WM_XBUTTONDOWN = 0x020B;
            private const int WM_XBUTTONUP = 0x020C;

            private readonly MainForm _form;
            private bool _backDown;
            private bool _middleDown;

            public ShellInputFilter(MainForm form)
            {
                _form = form;
            }

            public bool PreFilterMessage(ref Message m)
            {
                int msg = m.Msg;
                if (msg != WM_XBUTTONDOWN && msg != WM_XBUTTONUP && msg != WM_MBUTTONDOWN && msg != WM_MBUTTONUP)
                    return false;
                if (_form.IsDisposed)
                    return false;
                try
                {
                    if (msg == WM_XBUTTONDOWN || msg == WM_XBUTTONUP)
                    {
                        // XBUTTON1 is the back button.
                        int button = (int)(((long)m.WParam >> 16) & 0xFFFF);
                        if (button != 1 || !_form.OwnsWindow(m.HWnd))
                            return false;
                        if (msg == WM_XBUTTONDOWN)
                        {
                            // Remembers whether the press was claimed, so the matching release is
                            // swallowed too.
                            _backDown = _form.CanShellCancel();
                            return _backDown;
                        }
                        // A release is handled when its press was claimed or when a cancel is
                        // possible now. The flag is cleared for the next press.
                        bool handled = _backDown || _form.CanShellCancel();
                        _backDown = false;
                        if (handled)
                        {
                            _form.BeginInvoke(new MethodInvoker(() =>
                            {
                                if (!_form.IsDisposed) _form.TryShellCancel();
                            }));
                        }
                        return handled;
                    }

                    Control control = Control.FromChildHandle(m.HWnd);
                    Form owner = control == null ? null : control.FindForm();
                    // Middle clicks inside a memo window are always swallowed. The release closes
                    // that window after the message has been processed.
                    if (owner is MemoViewWindow)
                    {
                        if (msg == WM_MBUTTONUP)
                        {
                            owner.BeginInvoke(new MethodInvoker(() =>
                            {
                                if (!owner.IsDisposed) owner.Close();
                            }));
                        }
                        return true;
                    }
                    // Middle clicks on other windows pass through untouched.
                    if (!ReferenceEquals(owner, _form))
                        return false;
                    if (msg == WM_MBUTTONDOWN)
                    {
                        _middleDown = _form.TryShowMemo(false);
                        return _middleDown;
                    }
                    // The memo opens only when the press was claimed, so a release alone never
                    // shows one.
                    bool show = _middleDown;
                    _middleDown = false;
                    if (show)
                    {
                        _form.BeginInvoke(new MethodInvoker(() =>
                        {
                            if (!_form.IsDisposed) _form.TryShowMemo(true);
                        }));
                    }
                    return show;
                }
                catch (Exception ex)
                {
                    AppDiagnostics.LogException("ShellInputFilter", ex);
                    return false;
                }
            }
        }
    }
}

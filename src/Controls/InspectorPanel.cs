/*
 * A side panel that shows the selected item in one of three modes: no item (a centered hint),
 * editing (a back button over a host panel that another part of the program fills), or details (a
 * header the panel paints itself and a scrolling body drawn by the nested InspectorBody). ShowItem
 * and ShowEditor store state and call LayoutChildren. LayoutChildren measures content height with
 * the same helpers PaintBody draws with, decides whether the scrollbar is needed, and places the
 * action buttons inside the body, shifted by the scroll. Wheel, scrollbar and keyboard focus all
 * scroll through SetScroll, which clamps the offset and lays out again. Vertical positions in
 * PaintBody, StatusBottom, ActionsBottom and DetailsBottom must change together, or the buttons
 * and the painted text drift apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls {
    internal sealed class InspectorPanel : Control, IThemedControl {
        /// <summary>
        /// Tooltip for the update button in Manage mode; ApplyActionMode swaps it with
        /// DownloadActionTip for Installer items and back again.
        /// </summary>
        internal const string UpdateActionTip = "선택한 프로그램을 설치하거나 업데이트합니다(프로그램 관리 목록의 항목만).";
        internal const string DownloadActionTip = "선택한 항목의 설치 파일을 받아 저장 폴더에 둡니다(설치 프로그램은 실행하지 않음). 위쪽 [설치 파일 받기] · 오른쪽 클릭 메뉴와 같은 동작입니다.";
        /// <summary>
        /// ShowItem swaps this with OpenSaveFolderTip depending on whether the shown item's Purpose
        /// is Installer.
        /// </summary>
        internal const string OpenInstallFolderTip = "설치 폴더를 엽니다 (설정의 폴더 열기 방식 사용).";
        internal const string OpenSaveFolderTip = "설치 파일 저장 폴더를 엽니다 (설정의 폴더 열기 방식 사용).";

        private const int VK_TAB = 9;
        private const int VK_LEFT = 37;
        private const int VK_UP = 38;
        private const int VK_RIGHT = 39;
        private const int VK_DOWN = 40;
        /// <summary>
        /// High bit of the short that GetKeyState returns; it is set while the key is held down.
        /// </summary>
        private const int KEY_DOWN_MASK = 0x8000;

        /// <summary>
        /// Bound to user32; KeyboardFocusMove catches the exception raised where that library
        /// cannot be loaded.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetKeyState")]
        private static extern short GetKeyState(int key);

        private readonly FlatButton _close;
        private readonly FlatButton _back;
        private readonly Panel _editorHost;
        private readonly InspectorBody _body;
        /// <summary>
        /// Not readonly, because CreateScrollBar replaces the bar when the theme switches between
        /// dark and light.
        /// </summary>
        private VScrollBar _scrollBar;
        /// <summary>
        /// The last layout decision on overflow. BodyWidth subtracts the bar's width only while
        /// this is true, and the bar's Visible follows it.
        /// </summary>
        private bool _barWanted;
        /// <summary>
        /// Theme.IsDark when the current bar was created; ApplyTheme compares it with the current
        /// theme to decide whether to recreate the bar.
        /// </summary>
        private bool _barDark;
        /// <summary>
        /// Every button made by AddAction; LayoutChildren switches their visibility together, with
        /// an extra rule for UpdateButton.
        /// </summary>
        private readonly List<FlatButton> _actions = new List<FlatButton>();
        private readonly ToolTip _tip = UiKit.CreateToolTip();

        private AppItem _item;
        private CategoryInfo _category;
        private Image _icon;
        /// <summary>
        /// A count above one adds a summary line under the header's tags.
        /// </summary>
        private int _selectionCount;
        private bool _editing;
        private string _editTitle = "";

        private int _actionsTop;
        /// <summary>
        /// Pixels the body content is scrolled down, kept between 0 and MaxScroll by SetScroll and
        /// LayoutChildren.
        /// </summary>
        private int _scroll;
        // Geometry of the detached body, in its own coordinates. Kept so the
        // scrollbar can match the inspector's own Minimum/LargeChange/Maximum
        // contract without recomputing the full layout inside its event handlers.
        private int _contentBottom;
        /// <summary>
        /// Set while LayoutChildren writes the bar's range and value, so the bar's own Scroll and
        /// ValueChanged events do not call SetScroll back into layout.
        /// </summary>
        private bool _settingScroll;

        public event EventHandler CloseRequested;
        public event EventHandler BackRequested;

        /// <summary>
        /// Setting Width below raises OnResize before any child exists, which is why LayoutChildren
        /// checks its children for null. The body must be created before the AddAction calls,
        /// because each action button is added to it.
        /// </summary>
        public InspectorPanel() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = Theme.S(484);

            _close = new FlatButton("", ButtonVariant.Ghost, Glyph.Close) { IconOnly = true, Size = Theme.S(32, 32), Margin = Padding.Empty };
            _close.Click += delegate { if (CloseRequested != null) CloseRequested(this, EventArgs.Empty); };
            _tip.SetToolTip(_close, "패널 닫기 (목록을 넓게 보기)");
            _back = new FlatButton("상세 정보", ButtonVariant.Ghost, Glyph.ChevronLeft) { Margin = Padding.Empty, Visible = false };
            _back.Click += delegate { if (BackRequested != null) BackRequested(this, EventArgs.Empty); };
            _editorHost = new Panel { Visible = false, BackColor = Theme.Card };
            // Hidden until LayoutChildren finds an item to show in details mode.
            _body = new InspectorBody(this) { Visible = false };
            Controls.Add(_close);
            Controls.Add(_back);
            Controls.Add(_editorHost);
            Controls.Add(_body);
            CreateScrollBar();

            // LayoutChildren gives EditButton a full-width row and places the remaining buttons
            // two per row in this same order.
            EditButton = AddAction("설정 편집", ButtonVariant.Primary, Glyph.Edit, "선택한 항목의 설정을 이 패널에서 수정합니다. (Enter · 더블클릭 · Ctrl+E)");
            CheckButton = AddAction("버전 확인", ButtonVariant.Secondary, Glyph.Refresh, "선택한 프로그램의 최신 버전을 확인합니다.");
            UpdateButton = AddAction("업데이트", ButtonVariant.Secondary, Glyph.Download, UpdateActionTip);
            OpenFolderButton = AddAction("폴더 열기", ButtonVariant.Secondary, Glyph.Folder, OpenInstallFolderTip);
            OpenSourceButton = AddAction("원본 페이지", ButtonVariant.Secondary, Glyph.External, "이 프로그램의 출처 페이지(저장소 · 패키지 · 다운로드 페이지)를 브라우저에서 엽니다.");
            // Reorganizes the item; it is unrelated to maintenance, so it stays inside the panel
            // rather than on the shared action bar.
            CategoryButton = AddAction("분류 변경", ButtonVariant.Secondary, Glyph.Tag, "선택한 프로그램의 분류를 바꿉니다.");
            CategoryButton.DropArrow = true;
            // The ToolTip is a component rather than a child control, so it is not disposed with
            // Controls and is released here instead.
            Disposed += delegate { _tip.Dispose(); };
        }

        /// <summary>
        /// When non-blank, a memo block showing only its first line is painted at the end of the
        /// details, and DetailsBottom reserves a fixed height for it.
        /// </summary>
        public string MemoPreview { get; set; }
        // Controller-chosen main-GUI display values, unclaimed WinGet versions excluded.
        public string ManagedDbCurrent { get; set; }
        /// <summary>
        /// Prefixed to the when-line only while the DB display is taken and ManagedDbCurrent is
        /// empty.
        /// </summary>
        public string ManagedDbReason { get; set; }

        // Whole-pair rule; uses the controller-chosen display so mixed evidence cannot reappear.
        private bool DbDisplayShown {
            // Needs ManagedDbCurrent to be non-null; an empty string still counts as shown and
            // renders as the no-version text in PaintBody.
            get { return _item != null && ManagedDbCurrent != null && AppLibraryView.TakesDbDisplay(_item); }
        }

        public FlatButton EditButton { get; private set; }
        public FlatButton CheckButton { get; private set; }
        public FlatButton UpdateButton { get; private set; }
        public FlatButton OpenFolderButton { get; private set; }
        public FlatButton OpenSourceButton { get; private set; }

        public FlatButton CategoryButton { get; private set; }

        public Panel EditorHost { get { return _editorHost; } }

        public bool Editing { get { return _editing; } }

        public AppItem Item { get { return _item; } }

        internal int ScrollOffset { get { return _scroll; } }
        /// <summary>
        /// Content bottom is measured from the panel top, header included. Example: content bottom
        /// 900 in a panel 600 high gives 300; content that fits gives 0.
        /// </summary>
        internal int MaxScroll { get { return Math.Max(0, _contentBottom - Height); } }
        internal int ContentBottom { get { return _contentBottom; } }
        internal bool ScrollBarShown { get { return _barWanted; } }
        internal Control Body { get { return _body; } }
        internal VScrollBar ScrollBar { get { return _scrollBar; } }

        // Test seam: drive the inspector the way wheel input or its own scrollbar does.
        internal void ScrollTo(int value) { SetScroll(value); }

        // The panel draws itself onto a detached surface, so a native scrollbar placed
        // on the panel would never repaint. It stays a real Win32 VScrollBar for drag,
        // wheel and keyboard behavior, drawn flat through Theme.ApplyNativeTheme.
        private void CreateScrollBar() {
            // The old bar stays attached until the new one has been added, then it is removed and
            // disposed.
            VScrollBar old = _scrollBar;
            _barDark = Theme.IsDark;
            // Starts with the current layout decision, so a bar recreated by a theme change keeps
            // the shown or hidden state chosen by the last layout.
            _scrollBar = new VScrollBar { Visible = _barWanted, SmallChange = Theme.S(40) };
            // Scroll covers dragging and the arrow buttons; ValueChanged catches other value
            // changes. The sender check ignores events from a bar that has already been replaced.
            _scrollBar.Scroll += delegate(object sender, ScrollEventArgs e) { if (!_settingScroll) SetScroll(e.NewValue); };
            _scrollBar.ValueChanged += delegate(object sender, EventArgs e) { if (!_settingScroll && ReferenceEquals(sender, _scrollBar)) SetScroll(_scrollBar.Value); };
            Theme.ApplyNativeTheme(_scrollBar);
            Controls.Add(_scrollBar);
            if (old != null) { Controls.Remove(old); old.Dispose(); }
        }

        private FlatButton AddAction(string text, ButtonVariant variant, Glyph glyph, string tip) {
            FlatButton button = new FlatButton(text, variant, glyph) { Margin = Padding.Empty };
            // Only the initial height; LayoutChildren later overwrites the whole Bounds.
            button.Height = Theme.S(36);
            _tip.SetToolTip(button, tip);
            _actions.Add(button);
            // The panel draws as one surface; the buttons are its own children, so input
            // that lands on them would otherwise never scroll it.
            button.MouseWheel += delegate(object sender, MouseEventArgs e) {
                WheelBy(e.Delta);
                HandledMouseEventArgs h = e as HandledMouseEventArgs;
                // Marking the event handled stops default processing from acting on the same wheel
                // notch again.
                if (h != null) h.Handled = true;
            };
            // Keep the focused control on screen when keyboard navigation reaches it.
            button.GotFocus += delegate {
                // Only focus reached by Tab or arrow keys scrolls the view; a click-focused button
                // stays where it is.
                if (KeyboardFocusMove()) ScrollIntoView(button);
            };
            // Parented to the body, so their positions are in body coordinates, and LayoutChildren
            // subtracts the header height and the scroll offset.
            _body.Controls.Add(button);
            return button;
        }

        public void ShowItem(AppItem item, CategoryInfo category, Image icon, int selectionCount) {
            // A newly opened item reads from its top. The same item keeps its scroll
            // across refreshes, so a periodic re-render does not throw the view away.
            if (!ReferenceEquals(item, _item) &&
                (item == null || _item == null || !string.Equals(item.Key, _item.Key, StringComparison.Ordinal)))
                _scroll = 0;
            _item = item;
            _category = category;
            _icon = icon;
            _selectionCount = selectionCount;
            // Installer items get the save-folder tip; the tooltip is rewritten only when the
            // chosen text changes.
            string tip = item != null && IsInstallerItem(item) ? OpenSaveFolderTip : OpenInstallFolderTip;
            if (!string.Equals(tip, _openFolderTip, StringComparison.Ordinal)) {
                _openFolderTip = tip;
                _tip.SetToolTip(OpenFolderButton, tip);
            }
            // A null item passes an empty purpose, which maps to Manage.
            ApplyActionMode(item == null ? "" : item.Purpose);
            LayoutChildren();
            Invalidate();
            // The body is a separate child control, so the panel's own Invalidate does not repaint
            // it.
            _body.Invalidate();
        }

        // Put the top control in the only honest role for the item's Purpose: MSIX and
        // other maintenance-only rows must not wear an [업데이트] label they cannot honor.
        private string _actionMode = "Manage";
        private string _openFolderTip = OpenInstallFolderTip;

        private void ApplyActionMode(string purpose) {
            // Only exact ordinal matches of the two names change the mode; any other purpose, null
            // included, becomes Manage.
            string mode = string.Equals(purpose, "Installer", StringComparison.Ordinal) ? "Installer"
                        : string.Equals(purpose, "VersionOnly", StringComparison.Ordinal) ? "VersionOnly" : "Manage";
            // An unchanged mode leaves the text and tooltip alone.
            if (string.Equals(mode, _actionMode, StringComparison.Ordinal)) return;
            _actionMode = mode;
            // VersionOnly also receives the Manage text and tip here; LayoutChildren then hides
            // the button through ActionButtonShown.
            bool installer = mode == "Installer";
            UpdateButton.Text = installer ? "설치 파일 받기" : "업데이트";
            _tip.SetToolTip(UpdateButton, installer ? DownloadActionTip : UpdateActionTip);
        }

        internal string ActionMode { get { return _actionMode; } }
        internal bool ActionButtonShown { get { return !string.Equals(_actionMode, "VersionOnly", StringComparison.Ordinal); } }
        internal string ActionButtonTipText { get { return _tip.GetToolTip(UpdateButton); } }

        private static bool IsInstallerItem(AppItem item) {
            return item != null && string.Equals(item.Purpose, "Installer", StringComparison.Ordinal);
        }

        internal string OpenFolderTipText { get { return _tip.GetToolTip(OpenFolderButton); } }

        public event EventHandler EditingChanged;

        public void ShowEditor(bool editing, string title) {
            bool changed = _editing != editing;
            _editing = editing;
            // A null title is stored as empty text for the header painted in OnPaint.
            _editTitle = title ?? "";
            // Reports only a switch of mode; a call within the same mode stays silent.
            if (changed && EditingChanged != null) EditingChanged(this, EventArgs.Empty);
            LayoutChildren();
            Invalidate();
        }

        public void ApplyTheme() {
            _editorHost.BackColor = Theme.Card;
            // Recreated rather than restyled in place: DarkMode_Explorer on a comctl32 v5 scroll
            // bar keeps the old arrow glyphs with a new background. Recreating it also rebuilds
            // its handle, which Theme.ApplyNativeTheme needs on every change.
            if (_barDark != Theme.IsDark) CreateScrollBar();
            LayoutChildren();
            Invalidate();
            _body.Invalidate();
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            LayoutChildren();
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            // In editing mode the wheel belongs to the hosted editor, so the details do not
            // scroll.
            if (_editing) return;
            WheelBy(e.Delta);
        }

        /// <summary>
        /// Height of the header that OnPaint draws itself; the body child starts at this y. The
        /// seam line sits at 112, just inside it.
        /// </summary>
        private static int HeaderHeight { get { return Theme.S(113); } }
        // The bar owns its column only while it is actually shown, keeping both content surfaces
        // exactly as wide as they always measured and painted.
        private int BodyWidth { get { return Math.Max(Theme.S(120), Width - (_barWanted ? _scrollBar.Width : 0)); } }

        private void LayoutChildren() {
            // Layout can run from OnResize during construction, before these children exist;
            // CategoryButton is the last child the constructor creates.
            if (_close == null || _back == null || _editorHost == null || _body == null || CategoryButton == null)
                return;
            int pad = Theme.S(18);
            // Clear of the 1px panel border and the floating action card above it.
            _close.Location = new Point(Width - _close.Width - Theme.S(10), Theme.S(10));
            _back.Visible = _editing;
            _editorHost.Visible = _editing;
            // Action buttons appear only in details mode with an item, and UpdateButton is also
            // hidden for VersionOnly items.
            foreach (FlatButton b in _actions)
                b.Visible = !_editing && _item != null
                            && (!ReferenceEquals(b, UpdateButton) || ActionButtonShown);

            if (_editing) {
                _body.Visible = false;
                _barWanted = false;
                _scrollBar.Visible = false;
                // The editor host fills everything below the divider that OnPaint draws at 51; x =
                // 1 leaves the panel's left border line visible.
                _back.FitWidth();
                _back.Location = new Point(Theme.S(8), Theme.S(10));
                _back.Height = Theme.S(32);
                int hostTop = Theme.S(52);
                _editorHost.Bounds = new Rectangle(1, hostTop, Width - 1, Height - hostTop);
                return;
            }
            if (_item == null) {
                _body.Visible = false;
                _barWanted = false;
                _scrollBar.Visible = false;
                // Nothing can scroll without an item, and ShowItem with a new item starts at the
                // top again.
                _scroll = 0;
                return;
            }

            // Measure once, then reflow narrower only if the bar it then turns out to need
            // does not fit — one settling pass, so a fixed viewport cannot oscillate.
            for (int pass = 0; pass < 2; pass++) {
                _contentBottom = DetailsBottom(BodyWidth) + Theme.S(12);
                bool wantBar = _contentBottom > Height && Height > HeaderHeight + Theme.S(40);
                if (wantBar == _barWanted) break;
                _barWanted = wantBar;
            }
            // Kept at least 1, so the body and the bar's LargeChange stay positive when the panel
            // is shorter than its header.
            int viewport = Math.Max(1, Height - HeaderHeight);
            // Clamps again after measuring, because content may have shrunk since the last scroll.
            _scroll = Math.Max(0, Math.Min(_scroll, MaxScroll));
            int bodyWidth = BodyWidth;
            _body.Bounds = new Rectangle(0, HeaderHeight, bodyWidth, viewport);
            _body.Visible = true;
            _scrollBar.Visible = _barWanted;
            if (_barWanted) {
                _scrollBar.Bounds = new Rectangle(Width - _scrollBar.Width, HeaderHeight, _scrollBar.Width, viewport);
                _settingScroll = true;
                try {
                    _scrollBar.Minimum = 0;
                    // A Win32 scroll bar reaches at most Maximum - LargeChange + 1. Example:
                    // content bottom 900, header 113, height 600 give viewport 487 and Maximum
                    // 786, so the top value is 300, equal to MaxScroll.
                    _scrollBar.LargeChange = viewport;
                    _scrollBar.Maximum = Math.Max(0, _contentBottom - HeaderHeight - 1);
                    _scrollBar.SmallChange = Theme.S(40);
                    // Clamped because the Value setter throws when given a value outside
                    // Minimum..Maximum.
                    _scrollBar.Value = Math.Max(0, Math.Min(_scroll, _scrollBar.Maximum));
                } finally { _settingScroll = false; }
                _scrollBar.BringToFront();
            }
            // Converts panel y positions into body coordinates: subtract the header, then the
            // scroll.
            int scrolled = -(HeaderHeight + _scroll);

            int bottom = StatusBottom(bodyWidth) + Theme.S(4);
            _actionsTop = bottom;
            int fw = bodyWidth - pad * 2;
            // Two columns with an 8px gap; the right column takes the remainder. Example: fw 449
            // gives a left column of 220 and a right column of 221.
            int half = (fw - Theme.S(8)) / 2;
            EditButton.Bounds = new Rectangle(pad, bottom + scrolled, fw, Theme.S(38));
            bottom += Theme.S(46);
            // Five buttons need three rows, the last holding one button, and four need two;
            // ActionsBottom counts the same rows.
            FlatButton[] pair = ActionButtonShown
                ? new FlatButton[] { CheckButton, UpdateButton, OpenFolderButton, OpenSourceButton, CategoryButton }
                : new FlatButton[] { CheckButton, OpenFolderButton, OpenSourceButton, CategoryButton };
            for (int i = 0; i < pair.Length; i++) {
                int col = i % 2;
                pair[i].Bounds = new Rectangle(pad + col * (half + Theme.S(8)), bottom + scrolled,
                                               col == 0 ? half : fw - half - Theme.S(8), Theme.S(36));
                // A row ends after a right-column button, or after a lone last button in the left
                // column.
                if (col == 1 || i == pair.Length - 1) bottom += Theme.S(44);
            }
            _body.Invalidate();
        }

        // Moves the absolutely laid-out children without touching the panel surface,
        // so scrolling repaints only the detached body instead of the whole shell.
        private void SetScroll(int value) {
            // Clamps to 0..MaxScroll and skips layout when the offset does not change.
            int next = Math.Max(0, Math.Min(value, MaxScroll));
            if (next == _scroll) return;
            _scroll = next;
            LayoutChildren();
        }

        private void WheelBy(int delta) {
            // Ignored while editing, with no item, or when everything already fits.
            if (_editing || _item == null || MaxScroll == 0) return;
            int lines = SystemInformation.MouseWheelScrollLines;
            // The user's lines-per-notch setting times 16 scaled pixels, clamped to 16..120; a
            // zero or negative setting uses 48. Example: 3 lines gives 48, so one notch of +120
            // scrolls up 48 pixels.
            int step = lines <= 0 ? Theme.S(48) : Math.Max(Theme.S(16), Math.Min(Theme.S(120), lines * Theme.S(16)));
            SetScroll(_scroll - (int)Math.Round(delta / 120.0 * step));
        }

        // Test seam. Keeping it null in production leaves Win32 input authoritative.
        internal static Func<bool> KeyboardFocusOverride { get; set; }

        private static bool KeyboardFocusMove() {
            Func<bool> forced = KeyboardFocusOverride;
            // The test override, when set, replaces key-state polling entirely.
            if (forced != null) return forced();
            // GetKeyState, not GetAsyncKeyState: SendKeys delivers over the queue, so the
            // synthetic Tab never becomes the physical async state the test would key off.
            // Where user32 is missing (Mono) the key state is unknown: no keyboard move is assumed.
            try {
                // Any of Tab or the four arrow keys held down counts as keyboard navigation.
                foreach (int key in new int[] { VK_TAB, VK_LEFT, VK_UP, VK_RIGHT, VK_DOWN })
                    if ((GetKeyState(key) & KEY_DOWN_MASK) != 0) return true;
            } catch (Exception) { return false; }
            return false;
        }

        // Reached only for Tab/arrow focusing, so a click-focused button — which WinForms also
        // fires GotFocus for — never moves the view under the cursor.
        private void ScrollIntoView(Control control) {
            if (_editing || control == null || !_body.Visible) return;
            // Button bounds are in body coordinates, so a negative top means the button sits above
            // the viewport and a bottom past the body height means it sits below.
            int top = control.Top, bottom = control.Bottom, viewport = _body.Height;
            // An 8px margin is added on whichever side the button was cut off. Example: a bottom
            // of 520 in a 487 viewport scrolls down by 41.
            if (top < 0) SetScroll(_scroll + top - Theme.S(8));
            else if (bottom > viewport) SetScroll(_scroll + (bottom - viewport) + Theme.S(8));
        }

        private static int Measure(string text, Font font, int width) {
            // Empty text or a non-positive width measures as 0; every caller applies its own
            // minimum height.
            if (string.IsNullOrEmpty(text) || width <= 0) return 0;
            // These flags match the ones used to draw wrapped text, so the measured and painted
            // heights agree.
            return TextRenderer.MeasureText(text, font, new Size(width, Int32.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
        }

        private string WhenText() {
            if (_item == null) return "";
            bool db = DbDisplayShown;
            // CheckedAt equal to DateTime.MinValue marks an item with no version check this
            // session.
            string when = _item.CheckedAt == DateTime.MinValue
                          ? "이번 세션에서 아직 버전 확인 안 함"
                          : "확인 " + _item.CheckedAt.ToString("HH:mm:ss");
            // Why the item landed in this state, when that reason is not already the banner.
            if (!ReasonShown(_item) && !string.IsNullOrWhiteSpace(_item.CheckNote) && _item.CheckedAt != DateTime.MinValue)
                when += " · " + _item.CheckNote;
            // Prefixes go in front of the time part; with a reason as well, the order becomes
            // reason · baseline · time · note.
            if (db && _item.IsManaged)
                when = "설치 기준(설정) " + (string.IsNullOrWhiteSpace(_item.CurrentVersion) ? "없음" : _item.CurrentVersion) + " · " + when;
            else if (db)
                when = "버전 확인 결과의 현재 버전 " + (_item.HasDbCurrentVersion ? _item.DbVersion : "없음") + " · " + when;
            if (db && ManagedDbCurrent.Length == 0 && !string.IsNullOrWhiteSpace(ManagedDbReason))
                when = ManagedDbReason.Trim() + " · " + when;
            return when;
        }

        private int WhenHeight(int bodyWidth) {
            // At least 20 scaled pixels; wrapping width is the body minus 18px padding on each
            // side.
            return Math.Max(Theme.S(20), Measure(WhenText(), Theme.MetaFont, bodyWidth - Theme.S(18) * 2));
        }

        // Everything above the action bar grows with its wrapped text; the action bar is
        // anchored below all of it so coverage is by construction.
        private int StatusBottom(int bodyWidth) {
            // Starts at 126, where PaintBody draws the status pill, adds the 30px pill row, the
            // when-text and a 12px gap. The error box and the reason box never both apply, since
            // Failed is not a reason status.
            int bottom = Theme.S(126) + Theme.S(30) + WhenHeight(bodyWidth) + Theme.S(12);
            if (_item != null && _item.Status == AppStatus.Failed) bottom += ErrorBoxHeight(bodyWidth) + Theme.S(8);
            else if (_item != null && ReasonShown(_item)) bottom += ReasonBoxHeight(bodyWidth) + Theme.S(8);
            return bottom;
        }

        private string ErrorText() {
            if (_item != null && !string.IsNullOrWhiteSpace(_item.CheckError)) return _item.CheckError;
            // Fallback text for a Failed item with no recorded error.
            return "버전 확인 실패";
        }

        private int ErrorBoxHeight(int bodyWidth) {
            // Text width is the body minus the outer padding and 10px inner padding per side,
            // never below 60; the box adds 6px above and below the text and is at least 56 high.
            int inner = Math.Max(Theme.S(60), bodyWidth - Theme.S(18) * 2 - Theme.S(20));
            return Math.Max(Theme.S(56), Measure(ErrorText(), Theme.MetaFont, inner) + Theme.S(12));
        }

        // _item.CheckNote is what grants Reapply. A wrong grant is worse than no grant, so
        // the banner shows exactly that evidence string — no generic wording in its place.
        private int ReasonBoxHeight(int bodyWidth) {
            // With no item the box keeps its 56px minimum height.
            if (_item == null) return Theme.S(56);
            int inner = Math.Max(Theme.S(60), bodyWidth - Theme.S(18) * 2 - Theme.S(20));
            return Math.Max(Theme.S(56), Measure(_item.CheckNote ?? "", Theme.MetaFont, inner) + Theme.S(12));
        }

        // The banner explains statuses a user must act on before trusting the row:
        // grants for Reapply, and corrections that clear themselves once fixed.
        private static bool ReasonShown(AppItem item) {
            // Only Reapply, Repair and NeedsCheck show the banner, and only with a non-blank
            // CheckNote.
            if (item == null || string.IsNullOrWhiteSpace(item.CheckNote)) return false;
            AppStatus s = item.Status;
            return s == AppStatus.Reapply || s == AppStatus.Repair || s == AppStatus.NeedsCheck;
        }

        private int ActionsBottom(int bodyWidth) {
            // Mirrors LayoutChildren: a 4px gap, the 46px edit row, 44px per row of paired buttons
            // (three rows or two), and 10px below them.
            return StatusBottom(bodyWidth) + Theme.S(4) + Theme.S(46) +
                   Theme.S(44) * (ActionButtonShown ? 3 : 2) + Theme.S(10);
        }

        // Why the inspector sees a different version than the main window, for a managed
        // item with an external installation.
        // Null when no caveat applies, so the details keep their original height and order.
        private string EvidenceText() {
            // Only managed items that have an external installation get the evidence block.
            if (_item == null || !_item.IsManaged || _item.ExternalInstall == null) return null;
            return AppStates.ExternalDescription(_item.ExternalInstall);
        }

        private int EvidenceHeight(int bodyWidth) {
            string text = EvidenceText();
            return text == null ? 0 : Math.Max(Theme.S(24), Measure(text, Theme.BodyFont, bodyWidth - Theme.S(18) * 2));
        }

        private int DetailsBottom(int bodyWidth) {
            // Must follow PaintBody's order and sizes: 6px after the divider, three detail rows,
            // the optional evidence block, two more rows and the memo.
            int y = ActionsBottom(bodyWidth) + Theme.S(6);
            y += DetailRowHeight(SourceValue(), bodyWidth) + DetailRowHeight(IdValue(), bodyWidth) + DetailRowHeight(FolderValue(), bodyWidth);
            if (EvidenceText() != null) y += Theme.S(20) + EvidenceHeight(bodyWidth) + Theme.S(8);
            y += DetailRowHeight(CategoryValue(), bodyWidth) + DetailRowHeight(OrderValue(), bodyWidth);
            // Fixed 52px because only the memo's first line is drawn, on a single ellipsized line.
            if (!string.IsNullOrWhiteSpace(MemoPreview)) y += Theme.S(52);
            return y;
        }

        /// <summary>
        /// Missing values show as a dash so each row keeps its one-line height.
        /// </summary>
        private string SourceValue() { return _item == null ? "—" : AppLibraryView.SourceLabel(_item.SourceType); }
        private string IdValue() { return _item == null || string.IsNullOrWhiteSpace(_item.SourceId) ? "—" : _item.SourceId; }
        private string FolderCaption() { return _item == null || !IsInstallerItem(_item) ? "설치 폴더" : "설치 파일 저장 폴더"; }
        // Shown as given; click-through to the folder is the 폴더 열기 button alone.
        private string FolderValue() { return _item == null || string.IsNullOrWhiteSpace(_item.FolderShown) ? "—" : _item.FolderShown; }
        private string CategoryValue() { return _category == null ? "—" : _category.Name; }

        private string OrderValue() { return _item == null ? "—" : _item.Order.ToString(); }

        private static int DetailValueHeight(string value, int bodyWidth) {
            return Math.Max(Theme.S(24), Measure(value, Theme.BodyFont, bodyWidth - Theme.S(18) * 2));
        }

        private static int DetailRowHeight(string value, int bodyWidth) {
            // A one-line value gives 52: an 18px caption at y, the value at y + 20 with 24px, and
            // an 8px gap. Taller wrapped values add their excess over 24.
            return Theme.S(52) + DetailValueHeight(value, bodyWidth) - Theme.S(24);
        }

        /// <summary>
        /// Paints only the panel's own surface: the left border and either the editor title, the
        /// empty hint, or the header. The body child covers everything below HeaderHeight.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics icg = e.Graphics;
            icg.Clear(Theme.Card);
            using (Pen border = new Pen(Theme.Border)) icg.DrawLine(border, 0, 0, 0, Height);
            int pad = Theme.S(18);
            if (_editing) {
                using (Pen border = new Pen(Theme.Border)) icg.DrawLine(border, 0, Theme.S(51), Width, Theme.S(51));
                // The title sits between the back button and the right side, leaving room for the
                // close button.
                TextRenderer.DrawText(icg, _editTitle, Theme.Font(10.5f, FontStyle.Bold),
                    new Rectangle(_back.Right + Theme.S(8), Theme.S(10), Width - _back.Right - Theme.S(56), Theme.S(32)),
                    Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                return;
            }
            if (_item == null) {
                TextRenderer.DrawText(icg, "프로그램을 선택하면 여기에 상세 정보가 표시됩니다.", Theme.BodyFont,
                    new Rectangle(pad, Theme.S(80), Width - pad * 2, Theme.S(80)), Theme.Muted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                return;
            }
            Color tint = _category == null ? Theme.Muted : _category.Color;
            // Header wash and top strip use the category color, or the muted color without a
            // category; both stop at 112, above the seam.
            using (SolidBrush wash = new SolidBrush(Theme.Tint(Theme.Card, tint))) icg.FillRectangle(wash, 1, 0, Width - 1, Theme.S(112));
            using (SolidBrush strip = new SolidBrush(tint)) icg.FillRectangle(strip, 1, 0, Width - 1, Theme.S(3));

            // Icon or initial.
            Rectangle icon = new Rectangle(pad, Theme.S(24), Theme.S(56), Theme.S(56));
            if (_icon != null) {
                icg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                icg.DrawImage(_icon, icon);
            } else {
                icg.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(icg, Theme.Blend(Theme.Card, UiKit.SourceColor(_item.SourceType), 22), icon, Theme.Sf(9f));
                icg.SmoothingMode = SmoothingMode.None;
                // Without an icon a rounded square shows the name's first letter, or "?" for an
                // empty name.
                TextRenderer.DrawText(icg, _item.Name.Length > 0 ? _item.Name.Substring(0, 1).ToUpperInvariant() : "?", Theme.Font(18f, FontStyle.Bold), icon, Theme.Text,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }

            int textLeft = icon.Right + Theme.S(14);
            // Leaves 48 scaled pixels on the right for the close button.
            int textWidth = Width - textLeft - Theme.S(48);
            TextRenderer.DrawText(icg, _item.Name, Theme.Font(13f, FontStyle.Bold),
                new Rectangle(textLeft, Theme.S(18), textWidth, Theme.S(48)), Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            // DrawTag returns the rectangle it used, so the category dot and name are placed after
            // its right edge.
            Rectangle source = UiKit.DrawTag(icg, new Rectangle(textLeft, Theme.S(70), Theme.S(120), Theme.S(22)), AppLibraryView.SourceLabel(_item.SourceType), UiKit.SourceColor(_item.SourceType), Theme.BadgeFont);
            if (_category != null) {
                int dot = Theme.S(10);
                icg.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush b = new SolidBrush(_category.Color)) icg.FillEllipse(b, source.Right + Theme.S(12), source.Top + (source.Height - dot) / 2f, dot, dot);
                icg.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(icg, _category.Name, Theme.MetaFont,
                    new Rectangle(source.Right + Theme.S(26), source.Top, Width - source.Right - Theme.S(40), source.Height),
                    Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            if (_selectionCount > 1)
                TextRenderer.DrawText(icg, _selectionCount + "개 선택됨 · 버전 확인 · 업데이트 · 분류는 모두에 적용", Theme.MetaFont,
                    new Rectangle(pad, Theme.S(92), Width - pad * 2, Theme.S(18)), Theme.Accent,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The seam at 112 closes the header just above where the body starts.
            using (Pen seam = new Pen(Theme.Border)) icg.DrawLine(seam, 1, Theme.S(112), Width, Theme.S(112));
        }

        // The content region, drawn at (0,0) of the detached body. Every absolute y
        // shifts by -(HeaderHeight + _scroll) so the edit and action controls the
        // panel still lays out itself stay exactly where they belong.
        private void PaintBody(Graphics g, int bodyWidth) {
            g.Clear(Theme.Card);
            using (Pen border = new Pen(Theme.Border)) g.DrawLine(border, 0, 0, 0, _body.Height);
            // The border line is drawn even with no item or while editing, when only the body's
            // background is visible.
            if (_item == null || _editing) return;

            int pad = Theme.S(18);
            // Every y below is a panel coordinate; dy moves it into the body and applies the
            // scroll.
            int dy = -(HeaderHeight + _scroll);

            int y = Theme.S(126);
            AppStatus status = _item.Status;
            UiKit.DrawPill(g, new Rectangle(pad, y + dy, Theme.S(160), Theme.S(26)), _item.StatusText, AppLibraryView.StatusColor(status), AppLibraryView.StatusGlyph(status), Theme.BadgeFont, false);
            bool db = DbDisplayShown;
            // Three sources for the current version: the controller's DB display value, the item's
            // own version for managed items, or the DB version for unmanaged items.
            string versionText = db
                ? (ManagedDbCurrent.Length > 0 ? ManagedDbCurrent + " (메인 DB)" : "메인 DB 버전 없음")
                : (_item.IsManaged ? (string.IsNullOrWhiteSpace(_item.CurrentVersion) ? "설치 안 됨" : _item.CurrentVersion)
                   : (_item.HasDbCurrentVersion ? _item.DbVersion + " (메인 DB)" : "현재 버전 없음"));
            string versionLine = versionText + (string.IsNullOrWhiteSpace(_item.LatestVersion) ? "" : "  →  " + _item.LatestVersion);
            TextRenderer.DrawText(g, versionLine, Theme.BodyBoldFont,
                new Rectangle(pad + Theme.S(168), y + dy, bodyWidth - pad * 2 - Theme.S(168), Theme.S(26)),
                AppStatusInfo.IsActionable(status) ? AppLibraryView.StatusColor(status) : Theme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            int whenHeight = WhenHeight(bodyWidth);
            TextRenderer.DrawText(g, WhenText(), Theme.MetaFont, new Rectangle(pad, y + Theme.S(30) + dy, bodyWidth - pad * 2, whenHeight), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            // Advances by the same amounts StatusBottom adds, so the banner below lines up with
            // the measured layout.
            y += Theme.S(30) + whenHeight + Theme.S(12);

            if (status == AppStatus.Failed) {
                Rectangle box = new Rectangle(pad, y + dy, bodyWidth - pad * 2, ErrorBoxHeight(bodyWidth));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Danger, 12), box, Theme.Sf(5f));
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, ErrorText(), Theme.MetaFont,
                    new Rectangle(box.Left + Theme.S(10), box.Top + Theme.S(6), box.Width - Theme.S(20), box.Height - Theme.S(12)),
                    Theme.Danger, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            } else if (ReasonShown(_item)) {
                Color band = AppLibraryView.StatusColor(status);
                Rectangle box = new Rectangle(pad, y + dy, bodyWidth - pad * 2, ReasonBoxHeight(bodyWidth));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, band, 12), box, Theme.Sf(5f));
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, _item.CheckNote, Theme.MetaFont,
                    new Rectangle(box.Left + Theme.S(10), box.Top + Theme.S(6), box.Width - Theme.S(20), box.Height - Theme.S(12)),
                    Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            }

            // Jumps past the area holding the action buttons, which the body draws as child
            // controls rather than painting here.
            y = ActionsBottom(bodyWidth);
            using (Pen divider = new Pen(Theme.Border)) g.DrawLine(divider, pad, y - Theme.S(6) + dy, bodyWidth - pad, y - Theme.S(6) + dy);
            y += Theme.S(6);
            DetailRow(g, ref y, dy, bodyWidth, "출처", SourceValue());
            DetailRow(g, ref y, dy, bodyWidth, "ID / 저장소", IdValue());
            DetailRow(g, ref y, dy, bodyWidth, FolderCaption(), FolderValue());
            string evidence = EvidenceText();
            if (evidence != null) {
                TextRenderer.DrawText(g, "버전 근거", Theme.Font(9f, FontStyle.Bold),
                    new Rectangle(pad, y + dy, bodyWidth - pad * 2, Theme.S(18)), Theme.Muted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                int height = EvidenceHeight(bodyWidth);
                TextRenderer.DrawText(g, evidence, Theme.BodyFont,
                    new Rectangle(pad, y + Theme.S(20) + dy, bodyWidth - pad * 2, height), Theme.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
                y += Theme.S(20) + height + Theme.S(8);
            }
            DetailRow(g, ref y, dy, bodyWidth, "분류", CategoryValue());
            DetailRow(g, ref y, dy, bodyWidth, "목록 순서", OrderValue());
            if (!string.IsNullOrWhiteSpace(MemoPreview)) {
                // Line breaks are normalized and the text trimmed before taking the first line, so
                // a leading blank line does not leave the preview empty.
                string line = MemoPreview.Replace("\r\n", "\n").Trim().Split('\n')[0].Trim();
                TextRenderer.DrawText(g, "메모 · 휠 클릭으로 크게 보기", Theme.Font(9f, FontStyle.Bold), new Rectangle(pad, y + dy, bodyWidth - pad * 2, Theme.S(18)), Theme.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, line, Theme.BodyFont, new Rectangle(pad, y + Theme.S(20) + dy, bodyWidth - pad * 2, Theme.S(24)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                y += Theme.S(52);
            }
        }

        /// <summary>
        /// Advances y by DetailRowHeight, the same height DetailsBottom adds for the row.
        /// </summary>
        private static void DetailRow(Graphics g, ref int y, int dy, int bodyWidth, string caption, string value) {
            int pad = Theme.S(18);
            TextRenderer.DrawText(g, caption, Theme.Font(9f, FontStyle.Bold), new Rectangle(pad, y + dy, bodyWidth - pad * 2, Theme.S(18)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            int valueHeight = DetailValueHeight(value, bodyWidth);
            // Values that fit one line are centered in 24px; taller ones wrap with the same flags
            // Measure uses, so the painted height matches the measured one.
            if (valueHeight <= Theme.S(24))
                TextRenderer.DrawText(g, value, Theme.BodyFont, new Rectangle(pad, y + Theme.S(20) + dy, bodyWidth - pad * 2, Theme.S(24)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            else
                TextRenderer.DrawText(g, value, Theme.BodyFont, new Rectangle(pad, y + Theme.S(20) + dy, bodyWidth - pad * 2, valueHeight), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak);
            y += DetailRowHeight(value, bodyWidth);
        }

        // The surface that actually draws the inspector.
        private sealed class InspectorBody : Control {
            private readonly InspectorPanel _owner;

            public InspectorBody(InspectorPanel owner) {
                _owner = owner;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // Keeps Tab moving between the action buttons rather than stopping on the surface
                // itself.
                TabStop = false;
            }

            protected override void OnPaint(PaintEventArgs e) {
                // Its own width is the BodyWidth that LayoutChildren gave it, so the wrapped text
                // matches the measurements.
                _owner.PaintBody(e.Graphics, Width);
            }

            protected override void OnMouseWheel(MouseEventArgs e) {
                // Forwards to the owner's wheel handling, which also ignores input while editing
                // or when nothing can scroll.
                _owner.WheelBy(e.Delta);
                HandledMouseEventArgs handled = e as HandledMouseEventArgs;
                if (handled != null) handled.Handled = true;
            }
        }
    }
}

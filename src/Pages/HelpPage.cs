/*
 * Shows a searchable help reader. Topics are read once from help.json in the configuration file's
 * directory and listed in an owner-drawn ListBox whose rows vary in height. The selected topic is
 * written into a RichTextBox with heading, bullet and numbered-line formatting and with the search
 * text highlighted. RefreshPage applies the saved font size and then LoadHelp, which fills the
 * shared topic list and calls ApplyFilter; filtering and selection changes end in
 * ShowSelectedTopic and RenderArticle. Native calls pause redraw and move the scroll position, and
 * each tolerates a missing user32 or dwmapi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Collections;
using System.Text.RegularExpressions;
using PortableManager.App.Infrastructure;
using PortableManager.App.Engine;
using PortableManager.App.Controls;
using Glyph = PortableManager.App.Controls.Glyph;
using ButtonVariant = PortableManager.App.Controls.ButtonVariant;
using FlatButton = PortableManager.App.Controls.FlatButton;

namespace PortableManager.App.Pages {
    /// <summary>
    /// Serves as a navigation page through PageTitle and RefreshPage, and as a theme listener that
    /// recolors the article already written instead of writing it again.
    /// </summary>
    public sealed class HelpPage : UserControl, INavigationPage, IThemeRecolor {
        // 도움말 본문 칸 한정 WM_SETREDRAW: 항목 전환·글자 크기 변경 때 본문이 한 줄씩 다시 그려지는 것을 막는다.
        private const int WM_SETREDRAW = 11;

        /// <summary>
        /// Holds one entry from the Items array of the help file; ApplyFilter uses Number to find
        /// the topic again, so two topics with the same number cannot be told apart there.
        /// </summary>
        private sealed class HelpTopic {
            public int Number { get; set; }
            public string? Type { get; set; }
            public string? Title { get; set; }
            public string? Content { get; set; }
            /// <summary>
            /// Returns the raw title with its number prefix; drawing and measuring use DisplayTitle
            /// instead.
            /// </summary>
            public override string ToString() { return Title; }
        }

        // 붙여넣기 줄바꿈은 CRLF/LF/CR이 섞일 수 있으므로 줄 단위 서식은 정규화 후 계산한다.
        private static readonly Regex HeadingLine = new Regex(@"^\s*\[(.+)\]\s*$");
        /// <summary>
        /// Matches a line that starts with one of -, •, · or * followed by whitespace;
        /// RenderArticle strips that marker and writes its own bullet.
        /// </summary>
        private static readonly Regex BulletLine = new Regex(@"^\s*[-•·*]\s+");
        /// <summary>
        /// Matches a line that starts with digits and a period or closing parenthesis followed by
        /// whitespace, as in "2. Install"; such lines keep their number but are indented.
        /// </summary>
        private static readonly Regex NumberedLine = new Regex(@"^\s*\d+[.)]\s+");
        /// <summary>
        /// Strips a leading number followed by a comma, period or parenthesis, so "3) Setup" shows
        /// as "Setup".
        /// </summary>
        private static readonly Regex NumberPrefix = new Regex(@"^\s*\d+\s*[,.)]\s*");
        // ListBox.RefreshItems는 protected이므로 리플렉션으로 호출한다.
        private static readonly System.Reflection.MethodInfo ListBoxRefreshItems = typeof(ListBox).GetMethod("RefreshItems",
            BindingFlags.Instance | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// Shared by DrawTopicItem and TopicRowsCut; MeasureTopicItem spells out the same set, so
        /// measured and drawn heights agree.
        /// </summary>
        private const TextFormatFlags TopicTextFlags = TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;

        // 목차 항목이 EndEllipsis로 잘리지 않도록 항목 높이를 실제 표시 폭(패딩·번호 배지 제외)으로 굵은 글꼴 기준으로 측정해 키운다.
        private void MeasureTopicItem(object sender, MeasureItemEventArgs e) {
            // A row never gets less than the default height of 58 scaled pixels.
            int height = Theme.S(58);
            if (e.Index >= 0 && e.Index < _topics.Items.Count) {
                HelpTopic? topic = _topics.Items[e.Index] as HelpTopic;
                // Items that are not topics fall back to their string form, as in DrawTopicItem.
                string title = topic != null ? DisplayTitle(topic) : Convert.ToString(_topics.Items[e.Index]) ?? "";
                // Measures with the bold font because the selected row is drawn bold, so the
                // height fits whether or not the row is selected.
                Size preferred = TextRenderer.MeasureText(title, Theme.BodyBoldFont, new Size(TopicTextWidth(_topics.ClientSize.Width), int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                // Adds 16 scaled pixels, more than the 12 the drawn text area gives up, so a title
                // measuring 60 pixels gets a 76-pixel row and a 64-pixel text area at 100% scale.
                height = Math.Max(height, preferred.Height + Theme.S(16));
            }
            // Rows of a variable-height owner-drawn ListBox cannot exceed 255 pixels, so very long
            // titles still end in an ellipsis.
            e.ItemHeight = Math.Min(255, height);
        }

        // 목차 칸 폭이 실제로 달라진 때만 전체 항목 높이를 다시 재고(RefreshItems) 현재 선택을 보존한다.
        // 레이아웃 전의 0 폭에서는 건드리지 않는다.
        private void RemeasureTopicsWhenWidthChanged() {
            int width = _topics.ClientSize.Width;
            // Returning on zero width, an unchanged width or a remeasure already running keeps
            // Resize events raised during RefreshItems from recursing.
            if (width <= 0 || width == _measuredTopicWidth || _remeasuringTopics) return;
            // The width is recorded before the handle and item checks, so a later resize to this
            // same width does not remeasure.
            _measuredTopicWidth = width;
            // RefreshItems needs a created handle and at least one item; a null method means
            // reflection did not find it, and the rows keep their current heights.
            if (!_topics.IsHandleCreated || _topics.Items.Count == 0 || ListBoxRefreshItems == null) return;
            // RefreshItems adds every item again, which can drop or move the selection, so the
            // index is saved first.
            int selected = _topics.SelectedIndex;
            // Set before RefreshItems so the SelectedIndexChanged handler skips ShowSelectedTopic
            // while the items are added again.
            _remeasuringTopics = true;
            _topics.BeginUpdate();
            try {
                ListBoxRefreshItems.Invoke(_topics, null);
                if (selected >= 0 && selected < _topics.Items.Count && _topics.SelectedIndex != selected) _topics.SelectedIndex = selected;
            } catch (Exception ex) {
                // Errors are logged and not rethrown, since this runs from a Resize handler.
                AppDiagnostics.LogException("HelpPage.RemeasureTopics", ex);
            } finally {
                _topics.EndUpdate();
                _remeasuringTopics = false;
            }
        }

        // 목차 제목이 쓸 수 있는 폭: 행 폭에서 좌우 패딩과 번호 배지·간격을 뺀 값.
        private int TopicTextWidth(int rowWidth) {
            // At 100% scale a 300-pixel row leaves 300 - 14 - 26 - 12 - 14 = 234 pixels; the floor
            // of 10 keeps the measuring width positive on very narrow lists.
            return Math.Max(10, rowWidth - Theme.S(14) - Theme.S(26) - Theme.S(12) - Theme.S(14));
        }

        /// <summary>
        /// Paints one row in this order: background with a selection accent bar, bottom divider,
        /// round number badge, then the wrapped title to the right of the badge.
        /// </summary>
        private void DrawTopicItem(object sender, DrawItemEventArgs e) {
            if (e.Index < 0 || e.Index >= _topics.Items.Count) return;
            HelpTopic? topic = _topics.Items[e.Index] as HelpTopic;
            string title = topic != null ? DisplayTitle(topic) : Convert.ToString(_topics.Items[e.Index]) ?? "";
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Graphics g = e.Graphics;
            Rectangle rect = e.Bounds;

            using (SolidBrush back = new SolidBrush(selected ? Theme.Selection : Theme.Card)) g.FillRectangle(back, rect);
            // A selected row gets a 3-pixel accent bar on its left edge, inset 8 pixels at top and
            // bottom.
            if (selected) using (SolidBrush accent = new SolidBrush(Theme.Accent)) g.FillRectangle(accent, rect.Left, rect.Top + Theme.S(8), Theme.S(3), rect.Height - Theme.S(16));
            using (Pen divider = new Pen(Theme.Border)) g.DrawLine(divider, rect.Left + Theme.S(14), rect.Bottom - 1, rect.Right - Theme.S(14), rect.Bottom - 1);

            // The 26-pixel badge is centered vertically whatever height the row was measured to.
            Rectangle badge = new Rectangle(rect.Left + Theme.S(14), rect.Top + (rect.Height - Theme.S(26)) / 2, Theme.S(26), Theme.S(26));
            // Anti-aliasing is switched on for the round badge only and reset to None right after
            // it.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, selected ? Theme.Accent : Theme.Blend(Theme.Card, Theme.Text, 10), badge, badge.Height / 2f);
            g.SmoothingMode = SmoothingMode.None;
            // Items that are not topics get an empty badge.
            TextRenderer.DrawText(g, topic == null ? "" : topic.Number.ToString(), Theme.BadgeFont, badge, selected ? Theme.AccentText : Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // The text area is the row height minus 12 pixels; TopicRowsCut tests titles against
            // this same height.
            Rectangle textRect = new Rectangle(badge.Right + Theme.S(12), rect.Top + Theme.S(6), TopicTextWidth(rect.Width), rect.Height - Theme.S(12));
            TextRenderer.DrawText(g, title, selected ? Theme.BodyBoldFont : Theme.BodyFont, textRect, Theme.Text, TopicTextFlags);
        }

        /// <summary>
        /// Three overloads of one user32 entry point take a plain pointer, a Point for the
        /// scroll-position messages, or a PARAFORMAT2 for paragraph formatting.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref Point lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref PARAFORMAT2 lParam);
        /// <summary>
        /// These messages exchange the scroll position as a Point in pixels; ArticleBox,
        /// ScrollArticleToTop and RecolorTheme use them.
        /// </summary>
        private const int EM_SETSCROLLPOS = 1246;
        private const int EM_GETSCROLLPOS = 1245;

        // 본문 칸: 휠 한 칸당 시스템 설정(MouseWheelScrollLines)만큼 줄 단위로 구르고, 설정이 페이지 단위면 한 페이지씩 구른다.
        // Shift/Ctrl 조합은 기본 처리에 맡긴다.
        private sealed class ArticleBox : RichTextBox {
            private const int WM_MOUSEWHEEL = 0x020A;
            private const int EM_LINESCROLL = 0x00B6;
            private const int WM_VSCROLL    = 0x0115;
            private const int MK_SHIFT   = 0x0004;
            private const int MK_CONTROL = 0x0008;
            private const int WHEEL_DELTA = 120;
            private const int SB_VERT = 1;
            // 고해상도 휠의 작은 delta는 누적했다가 한 칸 단위로 처리한다.
            private int _wheelRest;
            /// <summary>
            /// Reads the vertical range and page size so that a line scroll can be held to the last
            /// page.
            /// </summary>
            [DllImport("user32.dll")]
            private static extern bool GetScrollInfo(IntPtr hWnd, int bar, ref SCROLLINFO info);
            [StructLayout(LayoutKind.Sequential)]
            private struct SCROLLINFO {
                public int cbSize;
                public uint fMask;
                public int nMin, nMax, nPage, nPos, nTrackPos;
            }
            /// <summary>
            /// Takes over only wheel messages without Shift or Ctrl once the handle exists; every
            /// other message goes to the base RichTextBox.
            /// </summary>
            protected override void WndProc(ref Message m) {
                if (m.Msg == WM_MOUSEWHEEL && IsHandleCreated) {
                    // Where user32 is missing (Mono) the wheel falls through to the control's own handling.
                    try {
                        // The low word of WParam carries the modifier keys and the high word the
                        // signed wheel delta.
                        long wp = m.WParam.ToInt64();
                        int keys = (int)(wp & 0xFFFF);
                        if ((keys & (MK_SHIFT | MK_CONTROL)) == 0) {
                            // The cast to short restores the sign, so turning the wheel toward the
                            // user gives a negative delta.
                            int delta = (short)((wp >> 16) & 0xFFFF);
                            // A change of direction drops the leftover from the other direction,
                            // so a half notch up never cancels part of a notch down.
                            if (delta > 0 != _wheelRest > 0) _wheelRest = 0;
                            _wheelRest += delta;
                            // Only whole notches count: three high-resolution deltas of 40 add up
                            // to 120 and give one step, while a single 40 stays in _wheelRest.
                            int steps = _wheelRest / WHEEL_DELTA;
                            if (steps != 0) {
                                _wheelRest -= steps * WHEEL_DELTA;
                                // Normal settings give the lines per notch; values outside 0 to
                                // 1000 are treated as the page setting, and 0 scrolls nothing.
                                int lines = SystemInformation.MouseWheelScrollLines;
                                if (lines < 0 || lines > 1000) {
                                    // 페이지 단위 설정: 칸당 SB_PAGEUP/SB_PAGEDOWN을 보낸다.
                                    for (int i = 0; i < Math.Abs(steps); i++)
                                        SendMessage(Handle, WM_VSCROLL, (IntPtr)(steps > 0 ? 2 : 3), IntPtr.Zero);
                                } else if (lines > 0) {
                                    // EM_LINESCROLL scrolls down for positive counts, so the sign
                                    // is flipped: one notch up at 3 lines per notch sends -3.
                                    SendMessage(Handle, EM_LINESCROLL, IntPtr.Zero, (IntPtr)(-steps * lines));
                                    // 마지막 페이지를 넘겨 구르지 않도록 스크롤 위치를 한계값으로 맞춘다.
                                    SCROLLINFO info = new SCROLLINFO { cbSize = Marshal.SizeOf(typeof(SCROLLINFO)), fMask = 0x0001 | 0x0002 };
                                    if (GetScrollInfo(Handle, SB_VERT, ref info)) {
                                        // Furthest useful position: with nMax 999 and nPage 200
                                        // the limit is 999 - 199 = 800.
                                        int limit = Math.Max(0, info.nMax - Math.Max(0, info.nPage - 1));
                                        Point pos = new Point(0, 0);
                                        SendMessage(Handle, EM_GETSCROLLPOS, IntPtr.Zero, ref pos);
                                        // The view is moved back only when the line scroll went
                                        // past the limit; positions within it stay.
                                        if (pos.Y > limit) { pos.Y = limit; SendMessage(Handle, EM_SETSCROLLPOS, IntPtr.Zero, ref pos); }
                                    }
                                }
                            }
                            // Marking the message handled and returning keeps the base control
                            // from scrolling a second time.
                            m.Result = IntPtr.Zero;
                            return;
                        }
                    } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
                }
                // Wheel messages with Shift or Ctrl, wheel messages whose native calls are
                // missing, and all other messages get the default handling.
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Lists the native paragraph-format fields in order, with a 32-entry tab array;
        /// SetLineSpacing fills only cbSize, dwMask and the line-spacing fields.
        /// </summary>
        private struct PARAFORMAT2 {
            public int cbSize; public uint dwMask; public short wNumbering; public short wReserved;
            public int dxStartIndent; public int dxRightIndent; public int dxOffset; public short wAlignment;
            public short cTabCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public int[] rgxTabs;
            public int dySpaceBefore; public int dySpaceAfter; public int dyLineSpacing; public short sStyle;
            public byte bLineSpacingRule; public byte bOutlineLevel; public short wShadingWeight; public short wShadingStyle;
            public short wNumberingStart; public short wNumberingStyle; public short wNumberingTab;
            public short wBorderSpace; public short wBorderWidth; public short wBorders;
        }

        public string PageTitle { get { return "도움말"; } }

        private readonly ConfigRepository _repository;
        private readonly IUpdaterEngine _engine;
        /// <summary>
        /// Built once in the constructor from the repository's file path and read only by LoadHelp.
        /// </summary>
        private readonly string _helpFilePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly SearchBox _search;
        private readonly SplitContainer _split;
        private readonly ListBox _topics;
        private readonly ThemedLabel _topicCount;
        private readonly ThemedLabel _articleTitle;
        private readonly ThemedLabel _articleMeta;
        private readonly RichTextBox _content;
        private readonly Label _status;
        private readonly Surface _articleCard;
        /// <summary>
        /// Set by BeginArticleUpdate and cleared by EndArticleUpdate; a second Begin while it is
        /// set does nothing, so the first End turns drawing back on.
        /// </summary>
        private bool _redrawSuspended;
        // 도움말 본문 글자 크기 버튼
        private readonly FlatButton _fontMinus;
        private readonly FlatButton _fontReset;
        private readonly FlatButton _fontPlus;
        /// <summary>
        /// Every loaded topic in file order; the ListBox holds only those that pass the current
        /// filter.
        /// </summary>
        private readonly List<HelpTopic> _allTopics = new List<HelpTopic>();
        private readonly FlatButton _top;
        /// <summary>
        /// Kept for LayoutArticleTop, which returns early while it is null.
        /// </summary>
        private Panel? _articleTop;
        /// <summary>
        /// Guards against reentry: LayoutArticleTop changes the panel height, which raises Resize
        /// and would call it again.
        /// </summary>
        private bool _layingOutArticleTop;
        private bool _remeasuringTopics;
        /// <summary>
        /// Starts at -1, so the first real width always counts as a change.
        /// </summary>
        private int _measuredTopicWidth = -1;
        // 도움말 본문 글자 크기(1/10pt 단위, 기본 110 = 11pt).
        private int _fontTenths = 110;
        // 글자 크기를 연달아 바꾸면 이전 저장 요청을 취소하고 마지막 값만 저장한다.
        private CancellationTokenSource? _saveCancellation;

        /// <summary>
        /// Set at the start of LoadHelp even if loading then fails, so the file is read only once;
        /// ApplyFilter does nothing until it is set.
        /// </summary>
        private bool _loaded;

        /// <summary>
        /// Builds two panes: a table-of-contents card of fixed width on the left, and on the right
        /// the article card with its header toolbar, body and status line.
        /// </summary>
        public HelpPage(ConfigRepository repository, IUpdaterEngine engine) {
            _repository = repository;
            _engine = engine;
            // A path with no directory gives an empty directory, and the help file is then the
            // relative name help.json.
            string dir = Path.GetDirectoryName(repository.FilePath) ?? "";
            _helpFilePath = Path.Combine(dir, "help.json");
            // The length limit is raised to int.MaxValue so that a large help file does not exceed
            // the serializer's default maximum.
            _json.MaxJsonLength = int.MaxValue;

            Dock = DockStyle.Fill;
            BackColor = Theme.Background;
            Padding = Padding.Empty;

            PageHeader header = new PageHeader("도움말", "사용 방법, 설치 방식, 업데이트 규칙과 설정 안내");

            // FixedPanel.Panel1 keeps the list width when the window resizes, so only the article
            // pane grows.
            _split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = Theme.S(6), BackColor = Theme.Background, FixedPanel = FixedPanel.Panel1 };
            _split.Panel1.Padding = Theme.P(24, 16, 0, 20);
            _split.Panel2.Padding = Theme.P(0, 16, 24, 20);
            _split.Panel1.BackColor = Theme.Background;
            _split.Panel2.BackColor = Theme.Background;

            Surface listCard = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            Panel listTop = new Panel { Dock = DockStyle.Top, Height = Theme.S(96), BackColor = Theme.Card, Padding = Theme.P(14, 12, 14, 8) };
            ThemedLabel listTitle = new ThemedLabel { Text = "목차", Role = "section", AutoSize = true, Location = new Point(Theme.S(14), Theme.S(10)) };
            _topicCount = new ThemedLabel { Text = "", Role = "muted", AutoSize = true };
            _search = new SearchBox { Cue = "제목 · 내용 검색", Height = Theme.S(34) };
            _search.SearchChanged += delegate { ApplyFilter(); };
            listTop.Controls.Add(listTitle);
            listTop.Controls.Add(_topicCount);
            listTop.Controls.Add(_search);
            // On every resize the search box is stretched across the card and the count label is
            // aligned right on the title row.
            listTop.Resize += delegate {
                _search.SetBounds(Theme.S(14), Theme.S(48), listTop.Width - Theme.S(28), Theme.S(34));
                _topicCount.Location = new Point(listTop.Width - Theme.S(14) - _topicCount.Width, Theme.S(16));
            };

            // OwnerDrawVariable lets MeasureTopicItem give each row its own height; with
            // IntegralHeight off the list fills its card without snapping to whole rows.
            _topics = new ListBox {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                Font = Theme.BodyFont,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                DrawMode = DrawMode.OwnerDrawVariable,
                ItemHeight = Theme.S(58)
            };
            _topics.DrawItem += DrawTopicItem;
            _topics.MeasureItem += MeasureTopicItem;
            _topics.Resize += delegate { RemeasureTopicsWhenWidthChanged(); };
            // 항목 높이를 다시 재는 동안 생기는 선택 변경에는 본문을 다시 그리지 않는다.
            _topics.SelectedIndexChanged += delegate { if (!_remeasuringTopics) ShowSelectedTopic(); };
            Theme.ApplyNativeTheme(_topics);
            // The list is added before its header: the Top-docked header is laid out first and the
            // Fill-docked list takes the rest.
            listCard.Controls.Add(_topics);
            listCard.Controls.Add(listTop);

            Surface articleCard = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            _articleCard = articleCard;
            Panel articleTop = new Panel { Dock = DockStyle.Top, Height = Theme.S(92), BackColor = Theme.Card };
            _articleTop = articleTop;
            _articleTitle = new ThemedLabel { Role = "heading", AutoSize = false, AutoEllipsis = true, Location = new Point(Theme.S(28), Theme.S(16)), Height = Theme.S(40) };
            _articleMeta = new ThemedLabel { Role = "muted", AutoSize = false, Location = new Point(Theme.S(30), Theme.S(58)), Height = Theme.S(22) };

            // 글자 크기 버튼. 기본값은 11pt(=110)다.
            _fontMinus = new FlatButton("", ButtonVariant.Toolbar, Glyph.Minus) { IconOnly = true, Size = Theme.S(34, 32) };
            _fontReset = new FlatButton("가", ButtonVariant.Toolbar, Glyph.None) { Size = Theme.S(40, 32) };
            _fontPlus = new FlatButton("", ButtonVariant.Toolbar, Glyph.Add) { IconOnly = true, Size = Theme.S(34, 32) };
            _top = new FlatButton("맨 위", ButtonVariant.Toolbar, Glyph.ArrowUp);
            // Each click moves the size by half a point.
            _fontMinus.Click += delegate { ChangeFontSize(-5); };
            // Goes straight back to 110 tenths and saves it.
            _fontReset.Click += delegate { SetFontSize(110, true); };
            _fontPlus.Click += delegate { ChangeFontSize(5); };
            // Moves the caret to the start and scrolls to it, then focuses the body so keyboard
            // scrolling goes on from the top.
            _top.Click += delegate { _content.SelectionStart = 0; _content.ScrollToCaret(); _content.Focus(); };
            System.Windows.Forms.ToolTip tip = UiKit.CreateToolTip();
            // 툴팁은 컨트롤이 소유하지 않으므로 페이지가 해제될 때 함께 해제한다.
            Disposed += delegate { tip.Dispose(); };
            tip.SetToolTip(_fontMinus, "글자 작게");
            tip.SetToolTip(_fontReset, "기본 글자 크기");
            tip.SetToolTip(_fontPlus, "글자 크게");
            articleTop.Controls.AddRange(new Control[] { _articleTitle, _articleMeta, _fontMinus, _fontReset, _fontPlus, _top });
            articleTop.Resize += delegate { LayoutArticleTop(); };
            // Draws the header's bottom divider, inset 28 pixels from each side.
            articleTop.Paint += (s, e) => { using (Pen divider = new Pen(Theme.Border)) e.Graphics.DrawLine(divider, Theme.S(28), articleTop.Height - 1, articleTop.Width - Theme.S(28), articleTop.Height - 1); };

            Panel contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Card, Padding = Theme.P(28, 16, 12, 12) };
            // ArticleBox replaces the default wheel scrolling; RenderArticle sets the font line by
            // line, so the 11 pt font here only covers the empty box.
            _content = new ArticleBox {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Theme.Card,
                ForeColor = Theme.Text,
                DetectUrls = true,
                WordWrap = true,
                ScrollBars = RichTextBoxScrollBars.Vertical,
                Font = Theme.Font(11f),
                HideSelection = false
            };
            // Only absolute http and https links are opened; other link texts are ignored, and an
            // error while opening is shown in the status line.
            _content.LinkClicked += (s, e) => {
                Uri? uri;
                if (Uri.TryCreate(e.LinkText, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)) {
                    try { LogFolderOpener.ShellOpen(uri.AbsoluteUri); }
                    catch (Exception ex) { _status.Text = "링크를 열지 못했습니다: " + ex.Message; }
                }
            };
            Theme.ApplyNativeTheme(_content);
            contentPanel.Controls.Add(_content);
            _status = new Label { Dock = DockStyle.Bottom, Height = Theme.S(30), TextAlign = ContentAlignment.MiddleLeft, Font = Theme.MetaFont, ForeColor = Theme.Muted, BackColor = Theme.Card, Padding = Theme.P(28, 0, 0, 0) };
            // Added in the order Fill, Bottom, Top, so the header and the status line are laid out
            // before the body fills what is left.
            articleCard.Controls.Add(contentPanel);
            articleCard.Controls.Add(_status);
            articleCard.Controls.Add(articleTop);

            _split.Panel1.Controls.Add(listCard);
            _split.Panel2.Controls.Add(articleCard);
            Controls.Add(_split);
            Controls.Add(header);

            // The splitter is placed after the handle exists, and BeginInvoke defers this until
            // the split has had its layout.
            HandleCreated += delegate {
                BeginInvoke(new MethodInvoker(() => {
                    if (IsDisposed) return;
                    // One third of the width held between 300 and 420 scaled pixels: a 1500-pixel
                    // split gives 500, capped at 420; the exception is ignored when the split is
                    // too narrow to take the value.
                    try { _split.SplitterDistance = Math.Max(Theme.S(300), Math.Min(Theme.S(420), _split.Width / 3)); }
                    catch (ArgumentOutOfRangeException) { }
                }));
            };
            // RefreshPage fills the list before ShowPage shows the page, and Mono's ListBox, filled and
            // selected while hidden, opens one row down; the list is re-applied once it is shown and laid out.
            // With no topics loaded LoadHelp's message stays, and with topics its status line is kept.
            EventHandler firstShown = null;
            firstShown = delegate {
                // Waits until the page is both visible and has a handle, then unsubscribes so the
                // body runs only once.
                if (!Visible || !IsHandleCreated) return;
                VisibleChanged -= firstShown;
                BeginInvoke(new MethodInvoker(() => {
                    if (_allTopics.Count == 0) return;
                    // ApplyFilter selects a topic and overwrites the status line, so the text
                    // LoadHelp left there is saved and put back.
                    string status = _status.Text;
                    ApplyFilter();
                    _status.Text = status;
                }));
            };
            VisibleChanged += firstShown;
        }

        /// <summary>
        /// Runs on navigation: reloads the settings, applies the stored font size without saving it
        /// again, and reads the help file only the first time.
        /// </summary>
        public void RefreshPage() {
            try {
                _repository.Refresh();
                // 저장해 둔 도움말 글자 크기를 반영한다(기본 11pt).
                int persisted = 110;
                object savedFont;
                int parsedFont;
                // A missing, null or non-numeric setting keeps 110; stored values are held to
                // 90–160, so 200 becomes 160.
                if (_repository.Settings.TryGetValue("HelpTextFontSizeTenths", out savedFont) && savedFont != null && int.TryParse(Convert.ToString(savedFont), out parsedFont)) persisted = Math.Max(90, Math.Min(160, parsedFont));
                // persist is false, so showing the page sends no save request.
                SetFontSize(persisted, false);
                if (!_loaded) LoadHelp();
            } catch (Exception ex) {
                // Any error here is shown in the status line and logged, not passed to the caller.
                _status.Text = "도움말 화면 초기화 오류: " + ex.Message;
                AppDiagnostics.LogException("HelpPage.RefreshPage", ex);
            }
        }

        // 목차·본문 제목에서는 "01, 제목" 형식의 번호 부분을 뗀다(번호는 배지에 표시).
        private static string DisplayTitle(HelpTopic topic) {
            // A null title becomes an empty string.
            return NumberPrefix.Replace(topic.Title ?? "", "");
        }

        // 본문 제목이 현재 제목 칸 높이 안에 모두 들어가는지 여부.
        internal bool ArticleTitleFits {
            // Measures the wrapped title at the label's current width (at least 1) and compares it
            // with the label's height; LayoutArticleTop sizes the label from the same measurement
            // plus 4 pixels.
            get { return TextRenderer.MeasureText(_articleTitle.Text ?? "", _articleTitle.Font, new Size(Math.Max(1, _articleTitle.Width), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl).Height <= _articleTitle.Height; }
        }

        // 현재 항목 높이에 제목이 다 들어가지 않는 목차 항목 수.
        internal int TopicRowsCut {
            // Counts rows whose bold title, wrapped at the drawn text width, is taller than the
            // row height minus 12 pixels, the text area used by DrawTopicItem.
            get {
                int cut = 0;
                for (int i = 0; i < _topics.Items.Count; i++) {
                    HelpTopic? t = _topics.Items[i] as HelpTopic;
                    string title = t != null ? DisplayTitle(t) : Convert.ToString(_topics.Items[i]) ?? "";
                    Size m = TextRenderer.MeasureText(title, Theme.BodyBoldFont, new Size(TopicTextWidth(_topics.ClientSize.Width), int.MaxValue), TopicTextFlags);
                    if (m.Height > _topics.GetItemHeight(i) - Theme.S(12)) cut++;
                }
                return cut;
            }
        }

        /// <summary>
        /// Places the header from right to left: the top button against the right edge, then plus,
        /// reset and minus, then the title and meta line in the space left over.
        /// </summary>
        private void LayoutArticleTop() {
            if (_layingOutArticleTop || _articleTop == null) return;
            _layingOutArticleTop = true;
            try {
                // 20 pixels are kept free at the right edge.
                int topWidth = _articleTop.Width - Theme.S(20);
                // 버튼(글자 크기·맨 위)은 항상 오른쪽 윗줄에 둔다.
                _top.Location = new Point(topWidth - _top.Width, Theme.S(18));
                _fontPlus.Location = new Point(_top.Left - Theme.S(14) - _fontPlus.Width, Theme.S(18));
                _fontReset.Location = new Point(_fontPlus.Left - Theme.S(4) - _fontReset.Width, Theme.S(18));
                _fontMinus.Location = new Point(_fontReset.Left - Theme.S(4) - _fontMinus.Width, Theme.S(18));

                // 버튼 왼쪽 공간이 좁으면 제목을 버튼 아래 줄로 내려 겹치지 않게 한다.
                int left = Theme.S(28);
                // Width left for the title between its 28-pixel left margin and the minus button,
                // less a 16-pixel gap; with minus at 300 this is 300 - 28 - 16 = 256.
                int x = _fontMinus.Left - left - Theme.S(16);
                // Below 320 pixels the title moves under the buttons, so 256 counts as narrow.
                bool narrow = x < Theme.S(320);
                int titleTop = narrow ? _top.Bottom + Theme.S(10) : Theme.S(16);
                // A narrow title takes the whole width under the buttons, and never less than 120
                // pixels.
                int titleWidth = narrow ? Math.Max(Theme.S(120), topWidth - left) : x;

                _articleTitle.Location = new Point(left, titleTop);
                _articleTitle.Width = titleWidth;
                // 긴 제목은 줄바꿈된 높이만큼 제목 칸을 키우고, 메타 줄은 그 아래에 둔다.
                Size titleSize = TextRenderer.MeasureText(_articleTitle.Text ?? "", _articleTitle.Font, new Size(titleWidth, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
                // The title is never shorter than 40 pixels; a wrapped title takes its measured
                // height plus 4.
                _articleTitle.Height = Math.Max(Theme.S(40), titleSize.Height + Theme.S(4));
                _articleMeta.Location = new Point(Theme.S(30), _articleTitle.Bottom + Theme.S(2));
                _articleMeta.Width = titleWidth;
                // The header keeps at least its 92-pixel height and grows to end 12 pixels under
                // the meta line; the height is set only when it differs, which avoids an extra
                // Resize.
                int h = Math.Max(Theme.S(92), _articleMeta.Bottom + Theme.S(12));
                if (_articleTop.Height != h) _articleTop.Height = h;
            } finally { _layingOutArticleTop = false; }
        }

        /// <summary>
        /// Reads the help file into _allTopics and shows the first topic; a missing file, a wrong
        /// shape or a parse error is reported in the status line instead.
        /// </summary>
        private void LoadHelp() {
            _loaded = true;
            _allTopics.Clear();
            try {
                if (!File.Exists(_helpFilePath)) { _status.Text = "도움말 데이터 파일이 없습니다: " + _helpFilePath; return; }
                string json = File.ReadAllText(_helpFilePath, Encoding.UTF8);
                // JavaScriptSerializer returns JSON objects as dictionaries and arrays as lists,
                // and the checks below rely on that.
                Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(json);
                object rawItems;
                // The root must be an object with an Items array; anything else stops loading with
                // a format message.
                if (root == null || !root.TryGetValue("Items", out rawItems) || rawItems == null || !(rawItems is IList)) { _status.Text = "도움말 데이터 형식이 올바르지 않습니다."; return; }
                foreach (object rawItem in (IList)rawItems) {
                    IDictionary<string, object>? dict = rawItem as IDictionary<string, object>;
                    // Entries that are not objects are skipped; a topic without a Number gets its
                    // position among the topics kept so far, so the third topic kept defaults to
                    // 3.
                    if (dict == null) continue;
                    HelpTopic topic = new HelpTopic { Number = EngineData.Int32(dict, "Number", _allTopics.Count + 1), Type = EngineData.String(dict, "Type", "텍스트"), Title = EngineData.String(dict, "Title", ""), Content = EngineData.String(dict, "Content", "") };
                    _allTopics.Add(topic);
                }
                ApplyFilter();
                if (_topics.Items.Count > 0) _topics.SelectedIndex = 0;
                _status.Text = "도움말 " + _allTopics.Count + "개 항목";
            } catch (Exception ex) {
                _status.Text = "도움말 로드 오류: " + ex.Message;
                AppDiagnostics.LogException("HelpPage.LoadHelp", ex);
            }
        }

        /// <summary>
        /// Rebuilds the visible list from _allTopics for the current query, keeps the selected
        /// topic if it still matches, and otherwise selects the first match or shows a no-results
        /// article.
        /// </summary>
        private void ApplyFilter() {
            if (!_loaded) return;
            string query = _search.Query;
            // Captured before Items.Clear, which drops the selection.
            HelpTopic? previous = _topics.SelectedItem as HelpTopic;
            _topics.BeginUpdate();
            try {
                _topics.Items.Clear();
                foreach (HelpTopic topic in _allTopics) {
                    // An empty query shows every topic; otherwise a case-insensitive ordinal match
                    // in the title or the content is enough.
                    if (query.Length == 0 || ContainsIgnoreCase(topic.Title, query) || ContainsIgnoreCase(topic.Content, query)) _topics.Items.Add(topic);
                }
            } finally { _topics.EndUpdate(); }
            // With no query the label shows the total, such as "12개"; with a query it shows
            // matches over total, such as "3 / 12".
            _topicCount.Text = query.Length == 0 ? _allTopics.Count + "개" : _topics.Items.Count + " / " + _allTopics.Count;
            if (previous != null) {
                for (int i = 0; i < _topics.Items.Count; i++) {
                    HelpTopic visible = _topics.Items[i] as HelpTopic;
                    // Topics are matched by Number, so the first visible topic with that number is
                    // chosen; the article is shown again so the highlighting follows the new
                    // query.
                    if (visible != null && visible.Number == previous.Number) { _topics.SelectedIndex = i; ShowSelectedTopic(); return; }
                }
            }
            // Selecting the first row raises SelectedIndexChanged, which shows that topic.
            if (_topics.Items.Count > 0) _topics.SelectedIndex = 0;
            else {
                // No match: the article shows a placeholder title, the query and an empty body.
                BeginArticleUpdate();
                try {
                    _articleTitle.Text = "검색 결과 없음";
                    _articleMeta.Text = "'" + query + "'와 일치하는 도움말이 없습니다.";
                    LayoutArticleTop();
                    _content.Clear();
                    _status.Text = "일치하는 도움말이 없습니다.";
                } finally { EndArticleUpdate(); }
            }
        }

        /// <summary>
        /// Fills the header, writes the body with the current query highlighted, and resets
        /// scrolling, all while drawing is paused.
        /// </summary>
        private void ShowSelectedTopic() {
            HelpTopic topic = _topics.SelectedItem as HelpTopic;
            // With nothing selected, for example during the first SetFontSize call before any
            // topic is loaded, the article stays as it is.
            if (topic == null) return;
            BeginArticleUpdate();
            try {
                _articleTitle.Text = DisplayTitle(topic);
                // The meta line shows the topic number against the total count, and the topic
                // type.
                _articleMeta.Text = "항목 " + topic.Number + " / " + _allTopics.Count + "  ·  " + topic.Type;
                LayoutArticleTop();
                RenderArticle(topic.Content ?? "", _search.Query);
                // The caret moves to the start and the scroll position is also set to 0,0, so the
                // new topic opens at its top.
                _content.SelectionStart = 0;
                _content.ScrollToCaret();
                ScrollArticleToTop();
                _status.Text = topic.Number + " / " + _allTopics.Count + " · " + topic.Type;
            } finally { EndArticleUpdate(); }
        }

        // 본문을 다시 쓰는 동안 본문 카드의 그리기를 멈춰 깜빡임을 막는다.
        private void BeginArticleUpdate() {
            // Pauses drawing only for a created, visible card, and a pause already in effect is
            // not repeated.
            if (_redrawSuspended || _articleCard == null || !_articleCard.IsHandleCreated || !_articleCard.Visible) return;
            // WM_SETREDRAW with 0 stops painting, sent to the card and then to the body.
            SafeSendMessage(_articleCard.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            if (_content.IsHandleCreated) SafeSendMessage(_content.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            _redrawSuspended = true;
        }

        /// <summary>
        /// Turns drawing back on in the reverse order, waits for desktop composition, then forces
        /// one full repaint of the card and all its children.
        /// </summary>
        private void EndArticleUpdate() {
            if (!_redrawSuspended) return;
            _redrawSuspended = false;
            const uint RDW_INVALIDATE = 0x0001;
            const uint RDW_ERASE = 0x0004;
            const uint RDW_ALLCHILDREN = 0x0080;
            const uint RDW_UPDATENOW = 0x0100;
            const uint RDW_FRAME = 0x0400;
            const uint flags = RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME;
            if (_content.IsHandleCreated) SafeSendMessage(_content.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
            SafeSendMessage(_articleCard.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
            // DwmFlush is skipped where dwmapi is missing.
            try { DwmFlush(); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            // WM_SETREDRAW 1만으로는 자식 컨트롤이 다시 그려지지 않을 수 있어 강제 갱신을 보낸다.
            try { RedrawWindow(_articleCard.Handle, IntPtr.Zero, IntPtr.Zero, flags); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        // Where user32 is missing (Mono) the native calls do nothing; the article is still written.
        private static void SafeSendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) {
            try { SendMessage(hWnd, msg, wParam, lParam); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// The same guard for the overload that passes a Point by reference; if the call fails, pos
        /// keeps the value it had on entry.
        /// </summary>
        private static void SafeScrollPos(IntPtr hWnd, int msg, ref Point pos) {
            try { SendMessage(hWnd, msg, IntPtr.Zero, ref pos); } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rect, IntPtr region, uint flags);
        [DllImport("dwmapi.dll", SetLastError = false)]
        private static extern int DwmFlush();

        // 테마가 바뀌면 본문을 다시 쓰지 않고 글자색만 새 테마 색(제목=Theme.Accent, 본문=Theme.Text)으로 다시 칠한다.
        void PortableManager.App.Controls.IThemeRecolor.RecolorTheme(Theme.Palette from, Theme.Palette to) {
            // Needs a created body, a selected topic and some text; without these there is nothing
            // to recolor.
            if (_content == null || _content.IsDisposed || !_content.IsHandleCreated) return;
            HelpTopic? selectedTopic = _topics.SelectedItem as HelpTopic;
            string text = _content.Text;
            if (selectedTopic == null || text.Length == 0) return;
            // 선택 위치와 스크롤 위치를 저장해 두고 끝에 되돌린다.
            int savedSelStart = _content.SelectionStart;
            int savedSelLength = _content.SelectionLength;
            Point savedScrollPos = new Point(0, 0);
            // If user32 is missing the saved position stays at 0,0, so the view comes back at the
            // top.
            SafeScrollPos(_content.Handle, EM_GETSCROLLPOS, ref savedScrollPos);
            SafeSendMessage(_content.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            try {
                // 원본 줄마다 제목 여부를 판정해 같은 종류가 이어지는 구간을 한 번에 칠한다.
                string[] lines = (selectedTopic.Content ?? "").Replace("\r\n", "\n").Split('\n');
                int pos = 0, coloredUpto = 0;
                bool coloredIsHeading = false;
                // pos is the start of the current rendered line; a run is colored when the kind
                // changes, so heading, body, body, heading colors the heading and then the two
                // body lines as one span.
                for (int li = 0; li < lines.Length && pos <= text.Length; li++) {
                    bool heading = HeadingLine.IsMatch(lines[li]) || UiKit.IsHelpSubheading(lines[li]);
                    if (li > 0 && heading != coloredIsHeading) { _content.Select(coloredUpto, pos - coloredUpto); _content.SelectionColor = coloredIsHeading ? Theme.Accent : Theme.Text; coloredUpto = pos; }
                    coloredIsHeading = heading;
                    int nl = text.IndexOf('\n', pos);
                    // The last line has no break, so pos jumps to text.Length + 1 and the loop
                    // condition ends the walk.
                    pos = (nl < 0 ? text.Length : nl) + 1;
                }
                // Colors the final run, held to the text length.
                _content.Select(coloredUpto, Math.Max(0, Math.Min(text.Length, pos) - coloredUpto));
                _content.SelectionColor = coloredIsHeading ? Theme.Accent : Theme.Text;
                // Resets every background color, which removes the old search highlights before
                // they are applied again.
                _content.Select(0, text.Length);
                _content.SelectionBackColor = _content.BackColor;
                // 검색어 강조를 새 색으로 다시 적용한다.
                if (!string.IsNullOrWhiteSpace(_search.Query)) Highlight(_search.Query);
                // Puts back the selection that the coloring loop and Highlight moved.
                _content.Select(savedSelStart, savedSelLength);
            } finally {
                SafeSendMessage(_content.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                SafeScrollPos(_content.Handle, EM_SETSCROLLPOS, ref savedScrollPos);
                _content.Invalidate();
            }
        }

        internal string ArticleTitleText { get { return _articleTitle.Text; } }
        internal string ArticleMetaText { get { return _articleMeta.Text; } }

        // 본문 왼쪽 위에 보이는 첫 글자의 위치.
        internal int ArticleFirstVisibleChar {
            // The character at 4,4 pixels inside the body; 0 before the handle exists.
            get { return _content.IsHandleCreated ? _content.GetCharIndexFromPosition(new Point(Theme.S(4), Theme.S(4))) : 0; }
        }
        /// <summary>
        /// Sets the body's pixel scroll position to 0,0; does nothing before the handle exists.
        /// </summary>
        private void ScrollArticleToTop() {
            if (!_content.IsHandleCreated) return;
            Point pos = new Point(0, 0);
            SafeScrollPos(_content.Handle, EM_SETSCROLLPOS, ref pos);
        }

        /// <summary>
        /// Writes the body line by line with heading, bullet, numbered or plain formatting, then
        /// applies line spacing and search highlighting.
        /// </summary>
        private void RenderArticle(string text, string highlight) {
            // 본문은 현재 글자 크기로, 제목은 1pt 크게 굵게 쓴다.
            float multi = _fontTenths / 10f;
            // At 125 tenths the body is 12.5 pt and headings are 13.5 pt bold.
            Font bodyFont = Theme.Font(multi);
            Font headingFont = Theme.Font(multi + 1f, FontStyle.Bold);
            _content.SuspendLayout();
            _content.Clear();
            string normalized = text.Replace("\r\n", "\n");
            foreach (string line in normalized.Split('\n')) {
                Match m = HeadingLine.Match(line);
                // The caret goes to the end before fonts, colors and indents are set, so they
                // apply to the text appended next.
                _content.SelectionStart = _content.TextLength;
                _content.SelectionLength = 0;
                // Bracketed lines lose their brackets and surrounding spaces, so "[ Install ]"
                // becomes "Install"; other subheadings are written as they are.
                if (m.Success || UiKit.IsHelpSubheading(line)) {
                    // Indents are reset so that a heading after a list item starts at the margin.
                    _content.SelectionIndent = 0; _content.SelectionHangingIndent = 0;
                    _content.SelectionFont = headingFont;
                    _content.SelectionColor = Theme.Accent;
                    _content.AppendText((m.Success ? m.Groups[1].Value.Trim() : line) + "\n");
                } else {
                    bool bullet = BulletLine.IsMatch(line);
                    // A line that matches both patterns counts as a bullet.
                    bool numbered = !bullet && NumberedLine.IsMatch(line);
                    _content.SelectionFont = bodyFont;
                    _content.SelectionColor = Theme.Text;
                    if (bullet) {
                        // 글머리 기호를 일반 글자로 넣고 줄바꿈된 줄은 내어쓰기로 맞춘다.
                        _content.SelectionIndent = Theme.S(10);
                        _content.SelectionHangingIndent = Theme.S(16);
                        // "- Open settings" is written as "•  Open settings".
                        _content.AppendText("•  " + BulletLine.Replace(line, "") + "\n");
                    } else if (numbered) {
                        _content.SelectionIndent = Theme.S(10);
                        _content.SelectionHangingIndent = Theme.S(20);
                        // The number stays; only the whitespace around the line is trimmed.
                        _content.AppendText(line.Trim() + "\n");
                    } else {
                        _content.SelectionIndent = 0; _content.SelectionHangingIndent = 0;
                        _content.AppendText(line + "\n");
                    }
                }
            }
            // Spacing is set once for the whole text after all lines are in.
            SetLineSpacing(_content);
            if (!string.IsNullOrWhiteSpace(highlight)) Highlight(highlight);
            // Highlight leaves a selection behind, so it is collapsed at the start.
            _content.SelectionStart = 0; _content.SelectionLength = 0;
            _content.ResumeLayout();
        }

        /// <summary>
        /// Gives each case-insensitive match, found with current-culture comparison, the match
        /// background and stops after 200 matches; ApplyFilter uses ordinal comparison instead.
        /// </summary>
        private void Highlight(string query) {
            string haystack = _content.Text;
            int index = haystack.IndexOf(query, StringComparison.CurrentCultureIgnoreCase);
            int count = 0;
            while (index >= 0 && count++ < 200) {
                _content.Select(index, query.Length);
                _content.SelectionBackColor = Theme.HelpMatchBack;
                // The search starts again after the whole match, so matches never overlap: "aa" is
                // found twice in "aaaa".
                index = haystack.IndexOf(query, index + query.Length, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        // 본문 전체의 줄 간격을 설정한다.
        private static void SetLineSpacing(RichTextBox box) {
            // Applies to the whole text by selecting it, sending EM_SETPARAFORMAT with only the
            // line-spacing mask set, and then clearing the selection; any error leaves the spacing
            // unchanged.
            try {
                PARAFORMAT2 pf = new PARAFORMAT2();
                pf.cbSize = Marshal.SizeOf(pf);
                pf.dwMask = 0x00000100;      // PFM_LINESPACING
                pf.bLineSpacingRule = 5;
                pf.dyLineSpacing = 25;
                box.SelectAll();
                SendMessage(box.Handle, 0x0447, (IntPtr)1, ref pf);   // EM_SETPARAFORMAT, SCF_SELECTION
                box.Select(0, 0);
            } catch { }
        }

        // 글자 크기는 0.5pt 단위로 9pt~16pt 사이에서 바꾼다.
        private void ChangeFontSize(int delta) { SetFontSize(_fontTenths + delta, true); }
        /// <summary>
        /// Holds the size to 90–160 tenths, enables or disables the buttons, writes the article
        /// again only on a real change, and saves when asked; 165 is held to 160 and is still saved
        /// when persist is true.
        /// </summary>
        private void SetFontSize(int tenths, bool persist) {
            tenths = Math.Max(90, Math.Min(160, tenths));
            bool changed = tenths != _fontTenths;
            _fontTenths = tenths;
            _fontMinus.Enabled = tenths > 90;
            _fontPlus.Enabled = tenths < 160;
            if (changed) ShowSelectedTopic();
            if (persist) SaveFontSizeAsync(tenths);
        }

        // 글자 크기를 엔진을 통해 설정에 저장한다. 새 요청이 오면 진행 중인 이전 요청은 취소한다.
        private async void SaveFontSizeAsync(int tenths) {
            // Cancels and disposes the previous request's source before starting a new one, so
            // rapid clicks leave only the last value pending.
            if (_saveCancellation != null) { try { _saveCancellation.Cancel(); } catch { } _saveCancellation.Dispose(); }
            _saveCancellation = new CancellationTokenSource();
            CancellationToken token = _saveCancellation.Token;
            try {
                EngineRequest req = new EngineRequest { Action = "saveHelpFontSize" };
                req.Data["Tenths"] = tenths;
                // A cancelled request ends in OperationCanceledException, which is ignored; only
                // the newest request reports to the status line.
                EngineResponse resp = await _engine.ExecuteAsync(req, token);
                // On success the repository is reloaded, so its settings hold the saved value.
                if (!resp.Success) _status.Text = "글자 크기 저장 실패: " + resp.Message;
                else _repository.Load();
            } catch (OperationCanceledException) {
            } catch (Exception ex) { _status.Text = "글자 크기 저장 오류: " + ex.Message; }
        }

        /// <summary>
        /// A null text or query counts as empty, and an empty query matches any text.
        /// </summary>
        private static bool ContainsIgnoreCase(string text, string query) {
            return (text ?? "").IndexOf(query ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}

/*
 * Draws a side panel of per-status counts as clickable rows, with a progress area for a running
 * version check, a column of action buttons, and a narrow icon strip when collapsed. Callers push
 * data in through UpdateStats, UpdateCheckState and ShowFilterRows. Each stores its state, calls
 * LayoutChildren to place the rows and child buttons and to measure the content height, then calls
 * Invalidate so OnPaint draws from those same stored bounds. Clicking a row raises
 * StatusFilterRequested with that row's filter. When the expanded content is taller than the
 * panel, a hand-drawn scrollbar and the mouse wheel shift both the painted content and the buttons
 * by one offset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Stat rows, the text areas and the scrollbar are painted by hand; only the six FlatButtons
    /// are real child controls.
    /// </summary>
    internal sealed class SummaryPanel : Control, IThemedControl
    {
        // The summary's last-result text uses this exact flag set. The size loop and the
        // paint call must agree, or a resized panel measures a height that was never drawn.
        internal const TextFormatFlags LastSummaryFlags = TextFormatFlags.NoPrefix
            | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak;
        /// <summary>
        /// One summary row. LayoutChildren sets Bounds, and hit-testing, hover and painting all
        /// read it back, so every mouse test matches what was drawn.
        /// </summary>
        private sealed class Stat
        {
            public string Label;
            public int Value;
            public Color Color;
            public Glyph Glyph;
            /// <summary>
            /// Null on row 0, where a click clears the status filter, and on the trailing
            /// "selected" row, which never raises a click.
            /// </summary>
            public AppStatus? Filter;
            public Rectangle Bounds;
            // Text shown in place of Value for a stat that has no meaning in this view.
            // Clickable = false keeps it from applying a "show only these" Status filter
            // for a status that can never match a row here.
            public string ValueText;
            /// <summary>
            /// ValueText takes precedence, so a placeholder row shows its text even though Value
            /// stays 0.
            /// </summary>
            public string Shown { get { return ValueText ?? Value.ToString(); } }
            /// <summary>
            /// Only the two OtherListMode placeholder rows built in BuildStats set this to false.
            /// </summary>
            public bool Clickable = true;
        }

        private readonly List<Stat> _stats;
        private readonly FlatButton _collapse;
        private readonly FlatButton _primary;
        private readonly FlatButton _selectCandidates;
        private readonly FlatButton _selectErrors;
        private readonly FlatButton _clearResults;
        private readonly FlatButton _cancelCheck;
        private readonly ToolTip _tip;
        private bool _collapsed;
        /// <summary>
        /// Index of the clickable row under the mouse, or -1. OnMouseMove never sets it to the last
        /// row or to a non-clickable row.
        /// </summary>
        private int _hoverStat = -1;
        /// <summary>
        /// Range published through ShowFilterRows; -1/-1 means no filter is active.
        /// </summary>
        private int _filterFirst = -1;
        private int _filterLast = -1;
        /// <summary>
        /// Total and latest are kept apart from the rows so the latest-count bar can be drawn
        /// without looking up row indexes.
        /// </summary>
        private int _total, _latest, _selected;
        /// <summary>
        /// Pixel offset of the content, kept between 0 and MaxScroll by ScrollTo and
        /// LayoutChildren.
        /// </summary>
        private int _scroll;
        /// <summary>
        /// Unscrolled height of everything LayoutChildren places. It is set to 0 while collapsed,
        /// which makes MaxScroll 0.
        /// </summary>
        private int _contentHeight;
        /// <summary>
        /// _pressOnBar marks a left press on the scrollbar strip so the click that follows is not
        /// read as a row click. _draggingBar stays set only while a thumb drag holds mouse capture.
        /// </summary>
        private bool _draggingBar, _pressOnBar;
        /// <summary>
        /// Mouse Y and scroll offset at drag start; OnMouseMove measures every drag step from these
        /// anchors.
        /// </summary>
        private int _dragStartY, _dragStartScroll;
        private bool _checking;
        private int _checkDone, _checkTotal;
        private string _checkLabel = "";
        /// <summary>
        /// Stored already formatted by UpdateCheckState, so OnPaint only concatenates it.
        /// </summary>
        private string _lastCheck = "";
        private string _lastSummary = "";
        // Whether the select-candidates row is shown at all.
        private bool _candidatesVisible = true;
        /// <summary>
        /// Y just below the latest-count bar and its two text lines, already shifted by the scroll.
        /// OnPaint starts the progress area here.
        /// </summary>
        private int _statsBottom;

        /// <summary>
        /// Carries the clicked row's AppStatus, or null from row 0.
        /// </summary>
        public event Action<AppStatus?> StatusFilterRequested;
        public event EventHandler CollapsedChanged;

        /// <summary>
        /// Read only by BuildStats and the tooltip text, so a change shows up on the next
        /// UpdateStats or ApplyTheme call.
        /// </summary>
        public bool OtherListMode { get; set; }

        /// <summary>
        /// Gives a row's label and shown value, plus a " (no click)" marker for placeholder rows.
        /// For example, an error row holding 3 gives "오류 3". An out-of-range index gives an empty
        /// string.
        /// </summary>
        internal string RowText(int index)
        {
            if (index < 0 || index >= _stats.Count) return "";
            return _stats[index].Label + " " + _stats[index].Shown + (_stats[index].Clickable ? "" : " (no click)");
        }

        public SummaryPanel()
        {
            _tip = UiKit.CreateToolTip();
            _stats = new List<Stat>();
            // ResizeRedraw repaints on every size change, and double buffering keeps the full-card
            // repaint from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // This runs before any button exists. The OnResize it triggers reaches LayoutChildren,
            // which returns at its null guard.
            Width = Theme.S(292);
            _collapse = new FlatButton("", ButtonVariant.Ghost, Glyph.ChevronRight);
            _collapse.IconOnly = true;
            _collapse.Size = Theme.S(32, 32);
            // The toggle goes through the Collapsed property, so the width, the layout and
            // CollapsedChanged all follow from one place.
            _collapse.Click += delegate { Collapsed = !Collapsed; };
            _tip.SetToolTip(_collapse, "요약 패널 접기/펼치기");
            _primary = new FlatButton("전체 업데이트 확인", ButtonVariant.Primary, Glyph.Refresh);
            _primary.Height = Theme.S(42);
            _primary.Font = Theme.Font(11.0f, FontStyle.Bold);
            _selectCandidates = new FlatButton("업데이트/설치 대상 선택", ButtonVariant.Secondary, Glyph.ArrowUp);
            _selectErrors = new FlatButton("오류만 선택", ButtonVariant.Secondary, Glyph.Error);
            _clearResults = new FlatButton("결과 지우기", ButtonVariant.Ghost, Glyph.Close);
            _cancelCheck = new FlatButton("확인 취소", ButtonVariant.Secondary, Glyph.Stop);
            _cancelCheck.Visible = false;
            foreach (FlatButton control in new FlatButton[] { _collapse, _primary, _selectCandidates, _selectErrors, _clearResults, _cancelCheck })
            {
                control.Margin = Padding.Empty;
                Controls.Add(control);
                // Keyboard focus (Tab order) may reveal the newly focused button; clicks and
                // programmatic focus during the same action must not move the panel.
                FlatButton focused = control;
                // EnsureVisible itself ignores this while the panel is collapsed or has nothing to
                // scroll.
                control.Enter += delegate { if (Control.MouseButtons == MouseButtons.None) EnsureVisible(focused); };
            }
            _tip.SetToolTip(_selectCandidates, "지금 목록의 업데이트 가능 · 새 설치 필요 · 재적용 · 복구 필요 항목(다른 두 목록에서는 '새 버전 있음' 항목)을 모두 선택합니다. 검색어나 분류 필터가 걸려 있으면 지우고 상태 필터를 '업데이트'로 바꿉니다.");
            _tip.SetToolTip(_selectErrors, "지금 목록에서 버전 확인에 실패한 항목을 모두 선택합니다. 검색어나 분류 필터가 걸려 있으면 지우고 상태 필터를 '오류'로 바꿉니다.");
            _tip.SetToolTip(_clearResults, "세 목록 모두의 버전 확인 결과(최신 버전 · 확인 결과 · 메인 DB 표시)를 지웁니다. 프로그램 설정과 파일은 바뀌지 않습니다.");
            // The chained assignment gives all four secondary buttons the same height, which
            // bottomExtra in LayoutChildren depends on.
            _selectCandidates.Height = _selectErrors.Height = _clearResults.Height = _cancelCheck.Height = Theme.S(32);
            // The ToolTip is a component, not a child control, so it is disposed here together
            // with the panel.
            Disposed += delegate { _tip.Dispose(); };
            // Starts with eight zero rows so layout, painting and ApplyTheme always have rows to
            // work on.
            BuildStats(0, 0, 0, 0, 0, 0, 0, 0, 0);
        }

        public FlatButton PrimaryButton { get { return _primary; } }
        public FlatButton SelectCandidatesButton { get { return _selectCandidates; } }
        public FlatButton SelectErrorsButton { get { return _selectErrors; } }
        public FlatButton ClearResultsButton { get { return _clearResults; } }
        public FlatButton CancelCheckButton { get { return _cancelCheck; } }

        /// <summary>
        /// Hiding the candidates button also removes its height and gap from the layout, so the
        /// buttons below move up.
        /// </summary>
        public bool CandidatesVisible
        {
            get { return _candidatesVisible; }
            set
            {
                if (_candidatesVisible != value)
                {
                    _candidatesVisible = value;
                    LayoutChildren();
                    Invalidate();
                }
            }
        }

        public int ExpandedWidth { get { return Theme.S(292); } }
        public int CollapsedWidth { get { return Theme.S(48); } }

        /// <summary>
        /// Collapsing resets the scroll because the icon strip never scrolls. The width change also
        /// runs OnResize, and the explicit layout call still refreshes the chevron icon and button
        /// visibility. CollapsedChanged is raised last, so handlers see the final width.
        /// </summary>
        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                if (_collapsed == value) return;
                _collapsed = value;
                _scroll = 0;
                Width = value ? CollapsedWidth : ExpandedWidth;
                LayoutChildren();
                Invalidate();
                EventHandler handler = CollapsedChanged;
                if (handler != null) handler(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds all rows from the counts. The unchecked and no-version counts share one row,
        /// and sameVersionWork feeds the reapply row.
        /// </summary>
        public void UpdateStats(int total, int update, int install, int latest, int failed, int uncheckedCount, int noVersion, int selected, int sameVersionWork = 0)
        {
            _total = total; _latest = latest; _selected = selected;
            BuildStats(total, update, install, latest, failed, uncheckedCount, noVersion, selected, sameVersionWork);
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// An invalid range falls back to no filter; for example, (3, 1) becomes -1/-1. A repeated
        /// range skips the repaint. The stored range may include rows that RowShownAsFilter later
        /// rejects.
        /// </summary>
        public void ShowFilterRows(int first, int last)
        {
            if (first < 0 || last < first) { first = -1; last = -1; }
            if (first == _filterFirst && last == _filterLast) return;
            _filterFirst = first;
            _filterLast = last;
            Invalidate();
        }

        // A row is shown as part of the active filter only when it is clickable, is not the
        // trailing "selected" row, and lies inside the published filter range.
        internal bool RowShownAsFilter(int index)
        {
            if (index < 0 || index >= _stats.Count) return false;
            // The trailing "selected" row is a plain count and never joins a filter band.
            if (index == _stats.Count - 1) return false;
            if (!_stats[index].Clickable) return false;
            if (index < _filterFirst || index > _filterLast) return false;
            return true;
        }
        internal int FilterFirstRow { get { return _filterFirst; } }
        internal int FilterLastRow { get { return _filterLast; } }
        /// <summary>
        /// Finds the first and last rows that pass RowShownAsFilter. OnPaint unions their bounds
        /// and treats every row between them as chosen. For example, a published range of 1..4 in
        /// OtherListMode gives first 1 and last 4, so the band also covers placeholder rows 2 and
        /// 3.
        /// </summary>
        private bool FilterRange(out int first, out int last)
        {
            first = -1;
            last = -1;
            for (int index = 0; index < _stats.Count; index++)
            {
                if (RowShownAsFilter(index))
                {
                    if (first < 0) first = index;
                    last = index;
                }
            }
            return first >= 0;
        }

        /// <summary>
        /// DateTime.MinValue means no check has finished yet and shows the placeholder text. Any
        /// other time is formatted as "yyyy-MM-dd HH:mm".
        /// </summary>
        public void UpdateCheckState(bool running, int done, int total, string label, DateTime lastCompleted, string lastSummary)
        {
            _checking = running;
            _checkDone = done; _checkTotal = total;
            _checkLabel = label ?? "";
            _lastCheck = lastCompleted == DateTime.MinValue ? "아직 확인하지 않음" : lastCompleted.ToString("yyyy-MM-dd HH:mm");
            _lastSummary = lastSummary ?? "";
            // LayoutChildren sets this same visibility again; both use the running flag and the
            // expanded state.
            _cancelCheck.Visible = running && !_collapsed;
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// Rows always come in this order: 0 total, 1 update, 2 install, 3 reapply, 4 latest, 5
        /// failed, 6 unchecked, 7 selected. ApplyTheme, the collapsed strip (rows 1 to 5) and the
        /// tooltip for rows 1 to 3 all depend on these indexes.
        /// </summary>
        private void BuildStats(int total, int update, int install, int latest, int failed, int uncheckedCount, int noVersion, int selected, int sameVersionWork = 0)
        {
            _stats.Clear();
            // A bucket the other lists can never produce renders its sentinel text instead of a
            // misleading zero, and Clickable=false keeps it from applying a filter.
            _stats.Add(new Stat { Label = "전체 프로그램", Value = total, Color = Theme.Text, Glyph = Glyph.Library, Filter = null });
            _stats.Add(new Stat { Label = OtherListMode ? "새 버전 있음" : "업데이트 가능", Value = update, Color = Theme.Warning, Glyph = Glyph.ArrowUp, Filter = AppStatus.UpdateAvailable });
            if (OtherListMode)
                _stats.Add(new Stat { Label = "새 설치 필요", Value = 0, ValueText = "해당 없음", Clickable = false, Color = Theme.Muted, Glyph = Glyph.Download, Filter = AppStatus.InstallNeeded });
            else
                _stats.Add(new Stat { Label = "새 설치 필요", Value = install, Color = Theme.Accent, Glyph = Glyph.Download, Filter = AppStatus.InstallNeeded });
            if (OtherListMode)
                _stats.Add(new Stat { Label = "재적용 · 복구 필요", Value = 0, ValueText = "해당 없음", Clickable = false, Color = Theme.Muted, Glyph = Glyph.Refresh, Filter = AppStatus.Reapply });
            else
                _stats.Add(new Stat { Label = "재적용 · 복구 필요", Value = sameVersionWork, Color = Theme.Accent, Glyph = Glyph.Refresh, Filter = AppStatus.Reapply });
            _stats.Add(new Stat { Label = "최신", Value = latest, Color = Theme.Success, Glyph = Glyph.Check, Filter = AppStatus.Latest });
            _stats.Add(new Stat { Label = "오류", Value = failed, Color = Theme.Danger, Glyph = Glyph.Error, Filter = AppStatus.Failed });
            // The row's Filter is Unchecked, yet its count adds no-version items to unchecked
            // ones.
            _stats.Add(new Stat { Label = "미확인", Value = uncheckedCount + noVersion, Color = Theme.Info, Glyph = Glyph.Dot, Filter = AppStatus.Unchecked });
            _stats.Add(new Stat { Label = "선택됨", Value = selected, Color = Theme.Accent, Glyph = Glyph.Check, Filter = null });
        }

        public void ApplyTheme()
        {
            // Rebuilds the rows from their current values so the new Theme colors take effect.
            // Index 3 goes back in as sameVersionWork, and noVersion is passed as 0 because row 6
            // already holds the combined count.
            BuildStats(_stats.Count > 0 ? _stats[0].Value : 0, Get(1), Get(2), Get(4), Get(5), Get(6), 0, Get(7), Get(3));
            LayoutChildren();
            Invalidate();
        }

        /// <summary>
        /// An index past the end gives 0 instead of throwing.
        /// </summary>
        private int Get(int i) { return i < _stats.Count ? _stats[i].Value : 0; }
        /// <summary>
        /// Row heights depend on Height, so any resize re-runs the layout.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutChildren(); }

        // Scroll model (also consumed by layout seams): ScrollOffset is the current paint offset,
        // ContentHeight the natural painted height, MaxScroll the scrollable range (0 = everything
        // fits, no bar). ScrollTo clamps, cancels hover so nothing is painted at a stale position,
        // and relayouts/repaints; children move with the content.
        internal int ScrollOffset { get { return _scroll; } }
        internal int ContentHeight { get { return _contentHeight; } }
        /// <summary>
        /// For example, 700 of content in a 500 client area gives 200. A collapsed panel always
        /// gives 0.
        /// </summary>
        internal int MaxScroll { get { return _collapsed ? 0 : Math.Max(0, _contentHeight - ClientSize.Height); } }
        internal bool ScrollBarShown { get { return MaxScroll > 0; } }

        /// <summary>
        /// Clamps the offset into the valid range, so -30 becomes 0. An unchanged result returns at
        /// once without a relayout. A hovered row is dropped because the rows moved under the
        /// mouse.
        /// </summary>
        internal void ScrollTo(int offset)
        {
            int clamped = Math.Max(0, Math.Min(MaxScroll, offset));
            if (clamped == _scroll) return;
            _scroll = clamped;
            if (_hoverStat >= 0) { _hoverStat = -1; Cursor = Cursors.Default; _tip.SetToolTip(this, ""); }
            LayoutChildren();
            Invalidate();
        }

        // Called when keyboard focus moves onto a child: scroll only if it is not fully
        // visible.
        internal void EnsureVisible(Control c)
        {
            // Child positions already include the scroll offset. A button with Top -20 and an 8
            // margin scrolls by -28; a button cut off at the bottom scrolls by just enough to show
            // its Bottom plus the margin.
            if (c == null || _collapsed || MaxScroll == 0) return;
            int margin = Theme.S(8);
            if (c.Top < margin) ScrollTo(_scroll + c.Top - margin);
            else if (c.Bottom > ClientSize.Height - margin) ScrollTo(_scroll + c.Bottom - ClientSize.Height + margin);
        }

        private Rectangle ScrollTrack
        {
            // A strip 6 wide near the right edge, inset 4 at the top and bottom; the height never
            // goes below 0.
            get { return new Rectangle(Width - Theme.S(9), Theme.S(4), Theme.S(6), Math.Max(0, ClientSize.Height - Theme.S(8))); }
        }

        internal Rectangle ScrollThumb
        {
            get
            {
                Rectangle track = ScrollTrack;
                if (MaxScroll == 0 || _contentHeight <= 0) return Rectangle.Empty;
                // The thumb height is the visible fraction of the track, at least S(24) and at
                // most the full track. The long cast keeps the product from overflowing. Example:
                // a 492 track, a 500 client area and 1000 of content give 246.
                int thumbH = Math.Max(Theme.S(24), (int)((long)track.Height * ClientSize.Height / _contentHeight));
                thumbH = Math.Min(thumbH, track.Height);
                // Maps the offset linearly onto the free track. With 246 free, an offset of 100
                // and a MaxScroll of 500, the thumb sits 49 below the track top.
                int thumbY = track.Top + (int)((long)(track.Height - thumbH) * _scroll / MaxScroll);
                return new Rectangle(track.Left, thumbY, track.Width, thumbH);
            }
        }

        /// <summary>
        /// The hit zone is S(12) wide, wider than the painted track, so the bar is easier to grab.
        /// </summary>
        private bool OnScrollBar(Point p) { return ScrollBarShown && p.X >= Width - Theme.S(12); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (MaxScroll == 0) return;
            // One notch sends a delta of 120, which moves S(48) pixels. A wheel-up gives a
            // positive delta and scrolls toward the top.
            ScrollTo(_scroll - e.Delta * Theme.S(48) / 120);
            HandledMouseEventArgs handled = e as HandledMouseEventArgs;
            // Marking the event handled keeps a scrollable parent from also scrolling the same
            // wheel turn.
            if (handled != null) handled.Handled = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _pressOnBar = e.Button == MouseButtons.Left && OnScrollBar(e.Location);
            if (!_pressOnBar) return;
            Rectangle thumb = ScrollThumb;
            // The vertical test lets a press anywhere in the strip beside the thumb start a drag,
            // not only a press inside the narrower thumb rectangle.
            if (thumb.Contains(e.Location) || (e.Y >= thumb.Top && e.Y < thumb.Bottom))
            {
                _draggingBar = true;
                _dragStartY = e.Y;
                _dragStartScroll = _scroll;
                // Capture keeps mouse moves coming while the pointer drags outside the panel.
                Capture = true;
            }
            else
            {
                // Pages one client height minus S(48), but at least S(48), toward the side of the
                // thumb that was pressed.
                ScrollTo(_scroll + (e.Y < thumb.Top ? -1 : 1) * Math.Max(Theme.S(48), ClientSize.Height - Theme.S(48)));
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressOnBar = false;
            if (_draggingBar) { _draggingBar = false; Capture = false; Invalidate(); }
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // When capture is lost some other way, such as to another window, the drag ends here.
            if (_draggingBar && !Capture) { _draggingBar = false; _pressOnBar = false; Invalidate(); }
        }

        /// <summary>
        /// The single place where row bounds, button positions and the content height are worked
        /// out. OnPaint reuses these results instead of recomputing them.
        /// </summary>
        private void LayoutChildren()
        {
            // The constructor sets Width before the buttons exist, which leads here through
            // OnResize.
            if (_collapse == null || _primary == null || _cancelCheck == null || _clearResults == null) return;
            int pad = Theme.S(16);
            _collapse.Icon = _collapsed ? Glyph.ChevronLeft : Glyph.ChevronRight;
            bool expanded = !_collapsed;
            _primary.Visible = expanded;
            _selectErrors.Visible = expanded;
            _clearResults.Visible = expanded;
            bool showBulk = expanded && _candidatesVisible;
            _selectCandidates.Visible = showBulk;
            _cancelCheck.Visible = expanded && _checking;
            if (!expanded)
            {
                _scroll = 0;
                _contentHeight = 0;
                _collapse.Location = new Point((Width - _collapse.Width) / 2, Theme.S(10));
                return;
            }
            // Children follow the scrolled content: offset by -_scroll so a scrolled panel moves its
            // first row off the card top. _scroll == 0 lays out exactly as before.
            int y0 = -_scroll;
            _collapse.Location = new Point(Width - _collapse.Width - Theme.S(8), y0 + Theme.S(10));
            int innerWidth = Width - pad * 2;
            int top = Theme.S(56);
            int stripHeight = Theme.S(34);
            // Reserves the height of everything below the rows so they can shrink to fit the
            // panel. Its terms mirror the top increments further down, except the last-result
            // text, which can only scroll into view.
            int bottomExtra = Theme.S(16) + Theme.S(62) + (_checking ? (Theme.S(52) + _cancelCheck.Height + Theme.S(12)) : 0) + _primary.Height + Theme.S(10)
                + (showBulk ? (_selectCandidates.Height + Theme.S(8)) : 0)
                + _selectErrors.Height + Theme.S(8);
            // Splits the height left over among the rows. Example: a height of 700, 56 at the top,
            // 6 for the spacer and 200 below leave 438 / 8 = 54, so rows keep 34. A smaller share
            // shrinks rows, but never below S(24); past that, the scrollbar takes over.
            int rowHeight = _stats.Count == 0 ? stripHeight : (Height - top - Theme.S(6) - bottomExtra) / _stats.Count;
            if (rowHeight < stripHeight) stripHeight = Math.Max(Theme.S(24), rowHeight);
            // The scroll is added only after row height is chosen, so scrolling never changes row
            // size.
            top += y0;
            for (int i = 0; i < _stats.Count; i++)
            {
                // The extra gap before the last row leaves room for the divider line that OnPaint
                // draws there.
                if (i == _stats.Count - 1) top += Theme.S(6);
                _stats[i].Bounds = new Rectangle(pad - Theme.S(6), top, innerWidth + Theme.S(12), stripHeight);
                top += stripHeight;
            }
            top += Theme.S(16);
            top += Theme.S(62); // latest-count bar plus two text lines
            // Both the stored position and the painted text lines already include the scroll
            // offset.
            _statsBottom = top;
            if (_checking)
            {
                top += Theme.S(52); // check label and progress bar
                _cancelCheck.Location = new Point(pad, top);
                _cancelCheck.Width = innerWidth;
                top += _cancelCheck.Height + Theme.S(12);
            }
            _primary.Location = new Point(pad, top);
            _primary.Width = innerWidth;
            top += _primary.Height + Theme.S(10);
            if (showBulk)
            {
                _selectCandidates.Location = new Point(pad, top);
                _selectCandidates.Width = innerWidth;
                top += _selectCandidates.Height + Theme.S(8);
            }
            int half = (innerWidth - Theme.S(8)) / 2;
            _selectErrors.Location = new Point(pad, top);
            _selectErrors.Width = half;
            _clearResults.Location = new Point(pad + half + Theme.S(8), top);
            _clearResults.Width = innerWidth - half - Theme.S(8);
            top += _selectErrors.Height;
            // The last-result text takes space only when no check is running, the same condition
            // OnPaint uses to draw it.
            if (!_checking && !String.IsNullOrEmpty(_lastSummary))
            {
                top += Theme.S(14) + LastSummaryHeight(innerWidth);
            }
            top += Theme.S(10); // bottom padding
            // Subtracting y0 makes the content height independent of the current scroll.
            _contentHeight = top - y0; // natural painted height, bottom padding included
            int maxScroll = Math.Max(0, _contentHeight - ClientSize.Height);
            // When content shrinks, the offset is clamped and the layout runs once more. The
            // second pass finds the offset within range and stops, because content height does not
            // depend on it.
            if (_scroll > maxScroll) { _scroll = maxScroll; LayoutChildren(); }
        }

        private int LastSummaryHeight(int width)
        {
            // Measures with width at least 1 and unbounded height, using the same flags as the
            // paint call.
            return TextRenderer.MeasureText(_lastSummary, Theme.MetaFont, new Size(Math.Max(1, width), int.MaxValue), LastSummaryFlags).Height;
        }

        /// <summary>
        /// While dragging, mouse movement is scaled by MaxScroll over the free track. Example: a 49
        /// pixel move with travel 246 and MaxScroll 500 gives 49 * 500 / 246 = 99.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_draggingBar)
            {
                Rectangle track = ScrollTrack;
                Rectangle thumb = ScrollThumb;
                int travel = Math.Max(1, track.Height - thumb.Height);
                ScrollTo(_dragStartScroll + (int)((long)(e.Y - _dragStartY) * MaxScroll / travel));
                return;
            }
            int newHover = -1;
            // Only clickable rows other than the last one hover, and nothing hovers over the
            // scrollbar strip or while collapsed.
            if (!_collapsed && !OnScrollBar(e.Location)) for (int i = 0; i < _stats.Count; i++) if (_stats[i].Bounds.Contains(e.Location) && i != _stats.Count - 1 && _stats[i].Clickable) newHover = i;
            if (newHover != _hoverStat)
            {
                _hoverStat = newHover;
                Cursor = newHover >= 0 ? Cursors.Hand : Cursors.Default;
                // Row 0 explains clearing the filter, row 1 in OtherListMode has its own wording,
                // rows 1 to 3 otherwise point to the combined update filter, and the rest name
                // their label.
                _tip.SetToolTip(this, newHover < 0 ? ""
                    : newHover == 0 ? "클릭하면 상태 필터를 풉니다(분류 · 검색 조건은 그대로)."
                    : newHover == 1 && OtherListMode ? "클릭하면 '새 버전 있음' 항목만 목록에 표시합니다."
                    : newHover >= 1 && newHover <= 3 ? "클릭하면 '" + _stats[newHover].Label + "' 항목만 목록에 표시합니다. 셋을 함께 보려면 상단의 '업데이트'를 누르세요."
                    : "클릭하면 '" + _stats[newHover].Label + "' 항목만 목록에 표시합니다.");
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover highlight once the pointer leaves.
            _hoverStat = -1;
            Invalidate();
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Any click on the icon strip expands the panel and does nothing else.
            if (_collapsed) { Collapsed = false; return; }
            // Presses that began on the scrollbar, or clicks that land on it, never reach the
            // rows.
            if (_pressOnBar || _draggingBar || OnScrollBar(e.Location)) return;
            for (int i = 0; i < _stats.Count; i++)
            {
                if (i != _stats.Count - 1 && _stats[i].Bounds.Contains(e.Location))
                {
                    // A placeholder row takes the click without raising a filter.
                    if (!_stats[i].Clickable) return;
                    var handler = StatusFilterRequested;
                    if (handler != null) handler(_stats[i].Filter);
                    return;
                }
            }
        }

        /// <summary>
        /// The hover fill blends Theme.Selection 7 toward Theme.Text, so hover reads as a slightly
        /// stronger band.
        /// </summary>
        internal static Color ChosenFill(bool hover)
        {
            if (!hover) return Theme.Selection;
            return Theme.Blend(Theme.Selection, Theme.Text, 7);
        }

        internal static Color ChosenValueColor(Color own, bool hover)
        {
            // Moves the row's own color toward Theme.Text against the chosen fill, passing 4.5 as
            // the target, so chosen values stay readable on the band.
            return ReadableColor.Toward(own, Theme.Text, ChosenFill(hover), 4.5);
        }

        // Selection chrome behind the chosen filter rows; hover is only a fill change, so the
        // outline and the accent bar never move on hover.
        private static void PaintChosenBand(Graphics g, Rectangle band, Rectangle hoverRow)
        {
            // Paint order is base fill, hover fill, outline, then accent bar, so the outline and
            // accent bar sit on top of any hover fill. Smoothing is reset afterward for the plain
            // drawing that follows.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, ChosenFill(false), band, Theme.Sf(5));
            if (!hoverRow.IsEmpty) Theme.FillRound(g, ChosenFill(true), hoverRow, Theme.Sf(5));
            Theme.DrawRound(g, Theme.SelectionBorder, new RectangleF(band.Left + 0.5f, band.Top + 0.5f, band.Width - 1, band.Height - 1), Theme.Sf(5), 1);
            // The accent bar is at least 3 wide and 5 in from the band's top and bottom, with a
            // height no smaller than its width.
            int bar = Math.Max(3, Theme.S(3));
            Theme.FillRound(g, Theme.Accent, new RectangleF(band.Left + Theme.S(2), band.Top + Theme.S(5), bar, Math.Max(bar, band.Height - Theme.S(10))), bar / 2.0f);
            g.SmoothingMode = SmoothingMode.None;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Card);
            // Draws a one-pixel divider along the left edge that sets the panel off from its
            // neighbor.
            using (Pen border = new Pen(Theme.Border)) g.DrawLine(border, 0, 0, 0, Height);
            int pad = Theme.S(16);
            int first, last;
            bool filterRange = FilterRange(out first, out last);
            if (_collapsed)
            {
                int colTop = Theme.S(56);
                // The strip shows only rows 1 to 5, so the filter range is clipped to them; for
                // example, a range of 0..6 draws a band over rows 1 to 5.
                int firstOpen = Math.Max(1, first);
                int lastOpen = Math.Min(5, last);
                if (filterRange && firstOpen <= lastOpen)
                {
                    // Rows sit 48 apart from S(56); the band starts S(6) higher so it encloses
                    // each icon.
                    int bandTop = Theme.S(56) + (firstOpen - 1) * Theme.S(48) - Theme.S(6);
                    Rectangle band = new Rectangle(Theme.S(4), bandTop, Width - Theme.S(8), (lastOpen - firstOpen + 1) * Theme.S(48));
                    PaintChosenBand(g, band, Rectangle.Empty);
                }
                for (int i = 1; i < _stats.Count && i < 6; i++)
                {
                    Stat s = _stats[i];
                    bool chosen = filterRange && i >= first && i <= last;
                    int iconSize = Theme.S(16);
                    Glyphs.Draw(g, s.Glyph, new RectangleF((Width - iconSize) / 2.0f, colTop, iconSize, iconSize), chosen ? ChosenValueColor(s.Color, false) : s.Color, Theme.Sf(1.6f));
                    Color vc = s.Value > 0 ? s.Color : (chosen ? Theme.Text : Theme.Muted);
                    // A placeholder row shows "-" because its longer text does not fit the narrow
                    // strip.
                    TextRenderer.DrawText(g, s.ValueText != null ? "-" : s.Value.ToString(), Theme.Font(9.5f, FontStyle.Bold), new Rectangle(0, colTop + Theme.S(18), Width, Theme.S(18)), chosen ? ChosenValueColor(vc, false) : vc, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
                    colTop += Theme.S(48);
                }
                return;
            }
            // The title is offset by the scroll, so it moves with the rows.
            TextRenderer.DrawText(g, "요약", Theme.SectionTitleFont, new Rectangle(pad, Theme.S(12) - _scroll, Width - pad * 2, Theme.S(30)), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (filterRange)
            {
                // Row bounds already include the scroll, so the band scrolls with them. The hover
                // row is passed only when it lies inside the band.
                Rectangle band = Rectangle.Union(_stats[first].Bounds, _stats[last].Bounds);
                PaintChosenBand(g, band, (_hoverStat >= first && _hoverStat <= last) ? _stats[_hoverStat].Bounds : Rectangle.Empty);
            }
            for (int index = 0; index < _stats.Count; index++)
            {
                Stat stat = _stats[index];
                Rectangle r = stat.Bounds;
                bool chosen = filterRange && index >= first && index <= last;
                // Chosen rows get their hover fill from PaintChosenBand; this plain hover fill is
                // for the others.
                if (index == _hoverStat && !chosen)
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    Theme.FillRound(g, Theme.Hover, r, Theme.Sf(5));
                    g.SmoothingMode = SmoothingMode.None;
                }
                if (index == _stats.Count - 1)
                    using (Pen spacer = new Pen(Theme.Border)) g.DrawLine(spacer, pad, r.Top - Theme.S(3), Width - pad, r.Top - Theme.S(3));
                int iconSize = Theme.S(16);
                // A zero count is muted, except on row 0. Chosen rows then get a color adjusted
                // against the band fill.
                Color rowColor = stat.Value > 0 || index == 0 ? stat.Color : (chosen ? Theme.Text : Theme.Muted);
                if (chosen) rowColor = ChosenValueColor(rowColor, index == _hoverStat);
                Glyphs.Draw(g, stat.Glyph, new RectangleF(r.Left + Theme.S(6), r.Top + (r.Height - iconSize) / 2.0f, iconSize, iconSize), rowColor, Theme.Sf(1.6f));
                TextRenderer.DrawText(g, stat.Label, chosen ? Theme.BodyBoldFont : Theme.BodyFont, new Rectangle(r.Left + Theme.S(30), r.Top, r.Width - Theme.S(80), r.Height), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                // Placeholder text uses the smaller meta font instead of the bold number font.
                TextRenderer.DrawText(g, stat.Shown, stat.ValueText != null ? Theme.MetaFont : Theme.Font(12.0f, FontStyle.Bold), new Rectangle(r.Right - Theme.S(96), r.Top, Theme.S(88), r.Height), rowColor, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            // Starts S(16) below the last row, matching the gap LayoutChildren reserves. S(300) is
            // used only when there are no rows.
            int barY = _stats.Count > 0 ? _stats[_stats.Count - 1].Bounds.Bottom + Theme.S(16) : Theme.S(300);
            Rectangle latestBar = new Rectangle(pad, barY, Width - pad * 2, Theme.S(8));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Text, 10), latestBar, latestBar.Height / 2.0f);
            // The fill is proportional, but never narrower than the bar's height, so a small
            // nonzero share still shows as a round dot. For example, 1 of 200 over a width of 260
            // is 1.3, which is widened to the bar height.
            if (_total > 0 && _latest > 0) Theme.FillRound(g, Theme.Success, new RectangleF(latestBar.Left, latestBar.Top, Math.Max(latestBar.Height, latestBar.Width * (float)_latest / _total), latestBar.Height), latestBar.Height / 2.0f);
            g.SmoothingMode = SmoothingMode.None;
            TextRenderer.DrawText(g, _latest + " / " + _total + " 최신", Theme.Font(9.5f, FontStyle.Bold), new Rectangle(pad, latestBar.Bottom + Theme.S(6), Width - pad * 2, Theme.S(20)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, "마지막 확인: " + _lastCheck, Theme.MetaFont, new Rectangle(pad, latestBar.Bottom + Theme.S(26), Width - pad * 2, Theme.S(20)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            if (_checking)
            {
                // The progress area begins at the position LayoutChildren reserved, so it lines up
                // with the cancel button placed below it.
                int checkTop = _statsBottom + Theme.S(4);
                TextRenderer.DrawText(g, _checkLabel + "  " + _checkDone + " / " + _checkTotal, Theme.Font(9.5f, FontStyle.Bold), new Rectangle(pad, checkTop, Width - pad * 2, Theme.S(22)), Theme.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                Rectangle bar = new Rectangle(pad, checkTop + Theme.S(26), Width - pad * 2, Theme.S(6));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Text, 10), bar, bar.Height / 2.0f);
                // A total of 0 leaves only the empty track and avoids dividing by zero.
                if (_checkTotal > 0) Theme.FillRound(g, Theme.Accent, new RectangleF(bar.Left, bar.Top, Math.Max(bar.Height, bar.Width * (float)_checkDone / _checkTotal), bar.Height), bar.Height / 2.0f);
                g.SmoothingMode = SmoothingMode.None;
            }
            else if (!String.IsNullOrEmpty(_lastSummary))
            {
                // The result text is anchored to the already-placed clear-results button, so it
                // moves with the scroll.
                int resultTop = _clearResults.Bottom + Theme.S(14);
                TextRenderer.DrawText(g, _lastSummary, Theme.MetaFont, new Rectangle(pad, resultTop, Width - pad * 2, LastSummaryHeight(Width - pad * 2)), Theme.Muted, LastSummaryFlags);
            }
            // The scrollbar is painted last so it sits above the rows. The thumb darkens while it
            // is being dragged.
            if (ScrollBarShown)
            {
                Rectangle track = ScrollTrack;
                Rectangle thumb = ScrollThumb;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Text, 8), track, track.Width / 2.0f);
                Theme.FillRound(g, Theme.Blend(Theme.Card, Theme.Text, _draggingBar ? 55 : 35), thumb, thumb.Width / 2.0f);
                g.SmoothingMode = SmoothingMode.None;
            }
        }
    }
}

/*
 * Owner-draws a scrollable library of app items. Items show either as a list with resizable
 * columns or as a wall of cards, and can be split into collapsible category groups. SetItems
 * stores the source list, and RebuildLayout flattens it into _entries (group headers and items
 * with content-space bounds) and _visual (the shown items in display order). Painting, hit
 * testing, keyboard moves and drag reordering all read those two lists together with _scrollY.
 * Selection lives in _selected and may include items hidden by a collapsed group, so counts filter
 * it through _visual. The host supplies category, icon, DB-version and memo callbacks and reacts
 * to the raised events; a drag only reports the requested move through ReorderRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // Full-owner-drawn library surface (list view + card wall). All state is internal
    // items; painting, hit testing, keyboard & drag/drop stay in this class.
    internal sealed class AppLibraryView : Control, IThemedControl, IThemeColorRefresh
    {
        // Resolved by the host from the app's category rules.
        public Func<AppItem, CategoryInfo> CategoryResolver { get; set; }
        /// <summary>
        /// Called for each visible row or card on every paint. A null provider or a null image
        /// falls back to a rounded tile in the source color showing the first letter of the name.
        /// </summary>
        public Func<AppItem, Image> IconProvider { get; set; }
        public Func<int, int> CategoryOrder { get; set; }
        /// <summary>
        /// Only gates the start of a drag in OnMouseMove. When false, pressing and moving over an
        /// item never enters drag mode, so ReorderRequested is never raised.
        /// </summary>
        public bool AllowReorder { get; set; }
        /// <summary>
        /// Painted only when there are no entries. With EmptyCondition set, MeasureEmpty splits
        /// this text at its first line break into a bold title and a smaller detail block.
        /// Otherwise PaintEmpty draws it whole in one muted, centered box.
        /// </summary>
        public string EmptyText { get; set; }
        /// <summary>
        /// Read on each list layout. Even when true, LayoutColumns hides the category column again
        /// if the name column would otherwise get less than its minimum width.
        /// </summary>
        public bool ShowCategoryColumn { get; set; }

        // Why the list is empty after applying search/filter; drawn as a small,
        // accent-colored line above the existing empty title. Null or empty leaves the layout
        // below unchanged.
        private string _emptyCondition;
        public string EmptyCondition
        {
            get { return _emptyCondition; }
            set
            {
                // Empty text is folded to null, so switching between null and "" counts as no
                // change and skips the repaint.
                string v = string.IsNullOrEmpty(value) ? null : value;
                if (string.Equals(v, _emptyCondition, StringComparison.Ordinal)) { return; }
                _emptyCondition = v;
                Invalidate();
            }
        }

        /// <summary>
        /// Raised after most selection operations even when membership did not change, for example
        /// SetItems, ToggleGroup or a key press that lands on the already selected item. Handlers
        /// must tolerate repeats.
        /// </summary>
        public event EventHandler SelectionChanged;
        public event EventHandler<LibraryItemEventArgs> ItemActivated;
        public event EventHandler<LibraryItemEventArgs> ContextMenuRequested;
        public event EventHandler<LibraryReorderEventArgs> ReorderRequested;
        /// <summary>
        /// Raised once per header resize drag, on mouse-up, and not while dragging. SetColumnWidths
        /// does not raise it.
        /// </summary>
        public event EventHandler ColumnWidthsChanged;
        /// <summary>
        /// The view does not change the selection for the bulk checkbox itself. It only reports the
        /// click, and the host decides whether to select everything or clear, then calls back into
        /// the selection API.
        /// </summary>
        public event EventHandler HeaderCheckClicked;

        /// <summary>
        /// Upper bound in logical pixels for resizable columns. It applies both to widths restored
        /// through SetColumnWidths and to live resize drags.
        /// </summary>
        private const int MaxColumnWidth = 420;

        /// <summary>
        /// One laid-out element: either a group header (IsHeader, Category, GroupCount) or an item
        /// row or card (Item, Category). Bounds are content coordinates with no scroll applied;
        /// ToClient shifts them by _scrollY and the header strip before painting or hit testing.
        /// </summary>
        private sealed class Entry
        {
            public bool IsHeader;
            public CategoryInfo Category;
            /// <summary>
            /// Size of the whole run of items for this category, counted even when the group is
            /// collapsed and its items get no entries.
            /// </summary>
            public int GroupCount;
            public AppItem Item;
            public Rectangle Bounds;   // content-space (includes scroll offset 0)
        }

        /// <summary>
        /// Width and MinWidth are logical pixels that Theme.S scales at layout time. Left and
        /// Actual are scaled client pixels that LayoutColumns recomputes. Flex columns ignore Width
        /// and share whatever space the fixed columns leave.
        /// </summary>
        private sealed class Column
        {
            public string Key;
            public string Title;
            public int Width;      // logical px
            public bool Flex;
            public int MinWidth;
            public int Left;       // set during layout
            public int Actual;
            public bool Visible = true;
        }

        /// <summary>
        /// _entries and _visual are cleared and refilled together by RebuildLayout. _visual omits
        /// headers and the items of collapsed groups, and its index order drives range selection,
        /// key movement and type-ahead.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>();
        private readonly List<AppItem> _visual = new List<AppItem>();
        /// <summary>
        /// Selection is not pruned when a group collapses. Hidden selected items stay here but are
        /// left out of SelectedItems and SelectedCount because both walk _visual.
        /// </summary>
        private readonly HashSet<AppItem> _selected = new HashSet<AppItem>();
        /// <summary>
        /// Collapse state is keyed by category id and survives SetItems and mode changes, also for
        /// ids that currently have no items.
        /// </summary>
        private readonly HashSet<string> _collapsedGroups = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Column> _columns = new List<Column>();
        private readonly ToolTip _tip = UiKit.CreateToolTip();  // unparented — disposed with the view
        /// <summary>
        /// Ticks every 30 ms only while a drag is active. Each tick scrolls near the top or bottom
        /// edge and re-targets the drop, even when the mouse does not move.
        /// </summary>
        private readonly Timer _autoScroll;
        /// <summary>
        /// Kept in the order the host gave. Grouped layout starts a new header at each change of
        /// category id, so items of one category must be contiguous to get a single header.
        /// </summary>
        private List<AppItem> _source = new List<AppItem>();
        private LibraryViewMode _mode = LibraryViewMode.List;
        private bool _grouped;
        /// <summary>
        /// Content-space y of the viewport top. It is clamped to 0..MaxScroll after every layout
        /// and scroll change.
        /// </summary>
        private int _scrollY;
        private int _contentHeight;
        private AppItem _focused;
        /// <summary>
        /// Fixed end for Shift range selection. Unlike _focused it can point to an item outside
        /// _visual, for example in a collapsed group; SelectRange then does nothing.
        /// </summary>
        private AppItem _anchor;
        private AppItem _hover;
        /// <summary>
        /// Column key in list mode or card part name in grid mode, as returned by HitPart. It is
        /// "row" for a spot inside an item that matches no part, and "" for headers or empty space.
        /// </summary>
        private string _hoverPart = "";
        private string _hoverHeader;
        /// <summary>
        /// Last text handed to the tooltip, so SetToolTip is called only when the text really
        /// changes, not on every mouse move.
        /// </summary>
        private string _lastTip = "";
        private bool _mouseDownOnItem;
        private bool _mouseDownOnScrollbar;
        private int _scrollDragOffset;
        private Point _mouseDownPoint;
        private AppItem _mouseDownItem;
        /// <summary>
        /// Set when a plain press lands on an item that is already part of a multi-selection.
        /// OnMouseUp then narrows the selection to that item, unless a drag started in between.
        /// </summary>
        private bool _deferSingleSelect;
        private bool _dragging;
        /// <summary>
        /// Item the dragged item would be placed next to; _dropAfter tells before or after it. Both
        /// stay meaningful only while _dragging.
        /// </summary>
        private AppItem _dropTarget;
        private bool _dropAfter;
        /// <summary>
        /// Category of the entry under the pointer, set only in grouped mode. A header-only drop
        /// (collapsed or empty group) sets this with a null _dropTarget.
        /// </summary>
        private string _dropCategoryId;
        private Point _dragPoint;
        /// <summary>
        /// -1 when no column is being resized. Otherwise it is the index into _columns of the
        /// column whose right edge is dragged, and _resizeStartX/_resizeStartWidth hold the press
        /// position and the logical width at that moment.
        /// </summary>
        private int _resizingColumn = -1;
        private int _resizeStartX;
        private int _resizeStartWidth;
        private bool _scrollHover;

        public AppLibraryView()
        {
            // UserPaint with AllPaintingInWmPaint and OptimizedDoubleBuffer lets OnPaint draw the
            // whole surface off-screen without a separate background erase. Selectable together
            // with TabStop lets the control take keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.List;
            AccessibleName = "프로그램 목록";
            AllowDrop = true;
            EmptyText = "표시할 프로그램이 없습니다.";
            // Columns are added in left-to-right painting order. Their positions are what
            // GetColumnWidths and SetColumnWidths exchange, so inserting or reordering columns
            // changes the meaning of stored width arrays. A width of 0 with flex true means the
            // width comes from leftover space.
            AddColumn("check", "", 36, false, 36);
            AddColumn("icon", "", 44, false, 44);
            AddColumn("name", "프로그램", 0, true, 200);
            AddColumn("source", "출처", 116, false, 90);
            AddColumn("current", "현재 버전", 118, false, 80);
            AddColumn("latest", "최신 버전", 118, false, 80);
            AddColumn("status", "확인 결과", 136, false, 110);
            AddColumn("category", "분류", 118, false, 80);
            AddColumn("folder", "설치 폴더", 0, true, 170);
            // The row collections hold only a back-reference to this view and read live state on
            // each access.
            _rows = new RowCollection(this);
            _selectedRows = new SelectedRowCollection(this);
            _autoScroll = new Timer { Interval = 30 };
            _autoScroll.Tick += (s, e) => AutoScrollDuringDrag();
            // The tooltip and the timer are not placed in a components container, so they are
            // disposed explicitly when the control is disposed.
            Disposed += delegate { _autoScroll.Dispose(); _tip.Dispose(); };
        }

        // ---- state API ----

        public LibraryViewMode Mode
        {
            get { return _mode; }
            set
            {
                if (_mode == value) { return; }
                _mode = value;
                // Scroll returns to the top because list rows and grid cards have different
                // heights, so the old offset would point somewhere else. After re-layout,
                // EnsureVisible brings the focused item back into view.
                _scrollY = 0;
                RebuildLayout();
                EnsureVisible(_focused);
            }
        }

        // Returns the DB "현재 버전" for a managed/version-only app, or null → use the app's own current version.
        // Shown for any item TakesDbDisplay (managed OR Purpose=="VersionOnly").
        private Func<AppItem, string> _managedCurrentFromDb;

        public Func<AppItem, string> ManagedCurrentFromDb
        {
            get { return _managedCurrentFromDb; }
            set
            {
                // There is no equality check, so every assignment refreshes the current-version
                // column title and the tooltip, which both depend on whether a provider is set.
                _managedCurrentFromDb = value;
                UpdateCurrentColumnTitle();
                UpdateTooltip();
                Invalidate();
            }
        }

        // Marks the managed (service) library list, even when empty.
        public bool ManagedList { get; set; }

        // The installer-file list: the folder column shows the storage folder instead of the install folder.
        private bool _installerList;
        public bool InstallerList
        {
            get { return _installerList; }
            set
            {
                // Only the folder column header is renamed; the folder text itself comes from each
                // item's FolderShown. No re-layout is needed because column widths do not change.
                _installerList = value;
                Column c = FindColumn("folder");
                if (c != null) { c.Title = value ? "저장 폴더" : "설치 폴더"; }
                Invalidate();
            }
        }

        private void UpdateCurrentColumnTitle()
        {
            Column c = FindColumn("current");
            if (c != null)
            {
                // The DB suffix is added only when a provider exists and the list is flagged as
                // managed or version-only. This runs only from the ManagedCurrentFromDb setter, so
                // ManagedList and VersionOnlyList must be set before the provider for the title to
                // match them.
                c.Title = (_managedCurrentFromDb != null && (ManagedList || VersionOnlyList)) ? "현재 버전 (DB)" : "현재 버전";
            }
        }

        // Monitor-only mode (Purpose=="VersionOnly").
        public bool VersionOnlyList { get; set; }

        internal static bool TakesDbDisplay(AppItem item)
        {
            // Matching on Purpose is ordinal and case-sensitive, and a null item never takes the
            // DB display.
            return item != null && (item.IsManaged || string.Equals(item.Purpose, "VersionOnly", StringComparison.Ordinal));
        }

        // (text, fromDb): managed/VersionOnly rows show only the DB value when a DB provider is set.
        // Other rows show the app's own displayed current version.
        internal string CurrentVersionShown(AppItem item, out bool fromDb)
        {
            fromDb = false;
            if (item == null) { return ""; }
            // The provider is read once into a local, so the null check and the call use the same
            // delegate.
            Func<AppItem, string> f = _managedCurrentFromDb;
            if (f != null && TakesDbDisplay(item))
            {
                // For DB-eligible items the provider's answer is final even when empty: null
                // becomes "", fromDb stays false and the item's own version is not used as a
                // fallback. Example: a provider returning null yields "", which rows and cards
                // then paint as a dash.
                string d = f(item) ?? "";
                fromDb = d.Length > 0;
                return d;
            }
            // Other items report fromDb from their own HasDbCurrentVersion flag, which decides
            // whether hovering the current-version cell shows the DB tooltip.
            fromDb = item.HasDbCurrentVersion;
            return item.ShownCurrentVersion ?? "";
        }

        private static string EntryKey(Entry e)
        {
            // Builds a string identity for scroll anchoring: headers by category id, items by item
            // key. The prefixes keep a category id and an item key with the same text apart, and a
            // null entry maps to "".
            if (e == null) { return ""; }
            if (e.IsHeader) { return "group:" + (e.Category == null ? "" : e.Category.Id); }
            return "item:" + (e.Item == null ? "" : e.Item.Key);
        }

        public ScrollAnchor CaptureScrollAnchor()
        {
            // At the very top, or with nothing laid out, no anchor is captured. Restoring a null
            // anchor then scrolls to 0.
            if (_scrollY <= 0 || _entries.Count == 0) { return null; }
            // The first entry whose content bottom is below the viewport is exactly the row the user sees at the top.
            int idx = -1;
            for (int i = 0; i < _entries.Count; i++)
            {
                // Example: list rows 52 px high starting at 0 with _scrollY 130. Row 0 ends at 52
                // and row 1 at 104, both not past 130; row 2 ends at 156, so row 2 becomes the
                // anchor with Offset 130 − 104 = 26. In grid mode the leftmost card of the partly
                // visible line is found first.
                if (_entries[i].Bounds.Bottom > _scrollY) { idx = i; break; }
            }
            if (idx < 0) { return null; }
            Entry top = _entries[idx];
            // Offset is clamped at 0, and Share is the fraction of MaxScroll already scrolled (0
            // when nothing scrolls). Share is only used when no recorded key survives.
            ScrollAnchor a = new ScrollAnchor
            {
                Key = EntryKey(top),
                Offset = Math.Max(0, _scrollY - top.Bounds.Top),
                GridMode = (_mode == LibraryViewMode.Grid),
                GroupId = top.Category == null ? "" : top.Category.Id,
                Share = (MaxScroll <= 0 ? 0.0 : (double)_scrollY / MaxScroll)
            };
            List<string> following = new List<string>();
            // Up to 12 neighbour keys are kept in each direction, nearest first, as fallbacks in
            // case the anchor entry is gone after the next SetItems.
            for (int i = idx + 1; i < _entries.Count && following.Count < 12; i++) { following.Add(EntryKey(_entries[i])); }
            List<string> preceding = new List<string>();
            for (int i = idx - 1; i >= 0 && preceding.Count < 12; i--) { preceding.Add(EntryKey(_entries[i])); }
            a.Following = following.ToArray();
            a.Preceding = preceding.ToArray();
            return a;
        }

        public void RestoreScrollAnchor(ScrollAnchor anchor)
        {
            // Must be called after the new layout exists, because keys are looked up in the
            // current _entries. The fallback order is: same key, nearest surviving following key,
            // nearest surviving preceding key, the anchor's group header, then Share of the new
            // MaxScroll.
            int y = 0;
            if (anchor != null && _entries.Count > 0)
            {
                // First occurrence wins when the same key appears more than once.
                Dictionary<string, int> tops = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (Entry e in _entries)
                {
                    string k = EntryKey(e);
                    if (!tops.ContainsKey(k)) { tops[k] = e.Bounds.Top; }
                }
                // An offset recorded in one mode is not applied in the other, because row and card
                // heights differ; across modes only the entry's top is used.
                bool sameLayout = (anchor.GridMode == (_mode == LibraryViewMode.Grid));
                int t;
                if (tops.TryGetValue(anchor.Key ?? "", out t))
                {
                    // The same row is there: restore its position. In grid mode it is meaningful only inside the same layout.
                    y = t + (sameLayout ? anchor.Offset : 0);
                }
                else
                {
                    bool placed = false;
                    // The anchor row was removed: the row that followed/preceded it sits roughly where the user was looking.
                    foreach (string k in anchor.Following ?? new string[0])
                    {
                        if (tops.TryGetValue(k, out t)) { y = t; placed = true; break; }
                    }
                    if (!placed)
                    {
                        foreach (string k in anchor.Preceding ?? new string[0])
                        {
                            if (tops.TryGetValue(k, out t)) { y = t; placed = true; break; }
                        }
                    }
                    if (!placed)
                    {
                        // No anchor row survives: first row of its group, else the proportional position.
                        if (tops.TryGetValue("group:" + (anchor.GroupId ?? ""), out t)) { y = t; placed = true; }
                    }
                    // Example: Share 0.5 with a new MaxScroll of 900 gives y = 450. Share is
                    // clamped to 0..1 first.
                    if (!placed) { y = (int)Math.Round(Math.Max(0.0, Math.Min(1.0, anchor.Share)) * MaxScroll); }
                }
            }
            // The final clamp covers keys whose tops now lie beyond the end of shorter content.
            // Hover state is cleared because the content under the pointer has moved.
            _scrollY = Math.Max(0, Math.Min(MaxScroll, y));
            _hover = null;
            _hoverPart = "";
            _hoverHeader = null;
            UpdateTooltip();
            Invalidate();
        }

        public bool Grouped { get { return _grouped; } }
        public AppItem FocusedItem { get { return _focused; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the view's order. It holds only items not
        /// hidden by collapsed groups.
        /// </summary>
        public List<AppItem> VisualItems { get { return new List<AppItem>(_visual); } }
        /// <summary>
        /// Counts laid-out items, not the source list, so collapsing a group lowers it.
        /// </summary>
        public int ItemCount { get { return _visual.Count; } }
        public int ScrollOffset { get { return _scrollY; } }

        public void SetItems(List<AppItem> items, bool grouped)
        {
            // The list is kept by reference. Changing it later without calling SetItems again
            // changes what the next RebuildLayout (from a resize or column change) shows. A null
            // list is treated as empty.
            _source = items ?? new List<AppItem>();
            _grouped = grouped;
            HashSet<AppItem> present = new HashSet<AppItem>(_source);
            // Pruning tests against the new source rather than _visual, so selected items inside
            // collapsed groups survive a refresh. Focus, anchor and hover are pruned by the same
            // rule before layout runs.
            _selected.RemoveWhere(delegate(AppItem a) { return !present.Contains(a); });
            if (_focused != null && !present.Contains(_focused)) { _focused = null; }
            if (_anchor != null && !present.Contains(_anchor)) { _anchor = null; }
            if (_hover != null && !present.Contains(_hover)) { _hover = null; _hoverPart = ""; }
            RebuildLayout();
            UpdateTooltip();
            RaiseSelectionChanged();
        }

        // Settled tooltip text for one item/part, built with the exact rules this view
        // uses when the cursor hovers that part.
        internal string TooltipFor(AppItem item, string part)
        {
            // Temporarily swaps the hover fields so TooltipText can be reused unchanged; the
            // finally block restores them even if TooltipText throws. _hoverHeaderCheck is not
            // swapped, so while the bulk checkbox is hovered in list mode this returns the header
            // tip for any item.
            AppItem oldHover = _hover;
            string oldPart = _hoverPart;
            try
            {
                _hover = item;
                _hoverPart = part ?? "";
                return TooltipText();
            }
            finally
            {
                _hover = oldHover;
                _hoverPart = oldPart;
            }
        }

        // ---- selection API ----

        public List<AppItem> SelectedItems
        {
            get
            {
                List<AppItem> result = new List<AppItem>();
                // The result follows display order rather than set order, and it leaves out
                // selected items that are hidden in collapsed groups.
                foreach (AppItem item in _visual)
                {
                    if (_selected.Contains(item)) { result.Add(item); }
                }
                return result;
            }
        }

        public int SelectedCount
        {
            get
            {
                int count = 0;
                // Uses the same rule as SelectedItems: only items currently in _visual are
                // counted.
                foreach (AppItem item in _visual) { if (_selected.Contains(item)) { count++; } }
                return count;
            }
        }

        public bool IsSelected(AppItem item) { return item != null && _selected.Contains(item); }

        public void ClearSelection()
        {
            // Returns early without raising an event when nothing is selected.
            if (_selected.Count == 0) { return; }
            _selected.Clear();
            Invalidate();
            RaiseSelectionChanged();
        }

        public void SelectOnly(AppItem item, bool scroll)
        {
            _selected.Clear();
            if (item != null) { _selected.Add(item); }
            // Focus is set only to an item that is laid out, but the anchor is set regardless. A
            // hidden anchor makes a later Shift range do nothing, because SelectRange needs both
            // ends in _visual.
            _focused = item != null && _visual.Contains(item) ? item : null;
            _anchor = item;
            if (scroll) { EnsureVisible(item); }
            Invalidate();
            RaiseSelectionChanged();
        }

        public void SetSelected(AppItem item, bool selected)
        {
            if (item == null) { return; }
            // HashSet Add and Remove report whether membership changed, so a repeated call with
            // the same value repaints nothing and raises no event.
            bool changed = selected ? _selected.Add(item) : _selected.Remove(item);
            // Selecting never takes focus away from an already focused item; it only fills an
            // empty focus.
            if (selected && _focused == null && _visual.Contains(item)) { _focused = item; }
            if (changed)
            {
                Invalidate();
                RaiseSelectionChanged();
            }
        }

        public void SelectMany(IEnumerable<AppItem> items)
        {
            _selected.Clear();
            AppItem first = null;
            foreach (AppItem item in items)
            {
                // Items that are not laid out are skipped, so hidden items cannot be selected this
                // way. The first kept item, in the given order, becomes focus and anchor; with
                // none kept, both become null.
                if (!_visual.Contains(item)) { continue; }
                _selected.Add(item);
                if (first == null) { first = item; }
            }
            _focused = first;
            _anchor = first;
            if (first != null) { EnsureVisible(first); }
            Invalidate();
            RaiseSelectionChanged();
        }

        // "전체 선택" (Ctrl+A): adds every entry the current filter/search shows to the selection.
        // It walks only _visual. Anchor and scroll position are untouched.
        public void SelectAll()
        {
            foreach (AppItem item in _visual) { _selected.Add(item); }
            // Focus is filled only when empty, so the keyboard position stays where it was.
            if (_focused == null && _visual.Count > 0) { _focused = _visual[0]; }
            Invalidate();
            RaiseSelectionChanged();
        }

        public void RefreshItem(AppItem item)
        {
            // Per-item invalidation would need item→rect bookkeeping; a full invalidate is cheap enough.
            Invalidate();
        }

        // ---- columns ----

        public int[] GetColumnWidths()
        {
            // Returns the logical Width of every column in declaration order, including hidden
            // ones and flex columns, whose stored Width is not used by layout.
            List<int> result = new List<int>();
            foreach (Column c in _columns) { result.Add(c.Width); }
            return result.ToArray();
        }

        public void SetColumnWidths(int[] widths)
        {
            // An array of a different length is ignored entirely, so widths saved for another
            // column set are dropped instead of landing on the wrong columns.
            if (widths == null || widths.Length != _columns.Count) { return; }
            for (int i = 0; i < _columns.Count; i++)
            {
                if (_columns[i].Flex || _columns[i].Key == "check" || _columns[i].Key == "icon") { continue; }
                // Flex, check and icon columns keep their built-in widths. Example: a stored 600
                // for the status column becomes 420 (MaxColumnWidth), and a stored 50 becomes its
                // MinWidth of 110.
                _columns[i].Width = Math.Max(_columns[i].MinWidth, Math.Min(MaxColumnWidth, widths[i]));
            }
            RebuildLayout();
        }

        public void ToggleGroup(string categoryId)
        {
            // Remove returns false when the id was not collapsed, and the id is then added, so one
            // call toggles. SelectionChanged is raised because collapsing changes _visual and with
            // it SelectedCount and SelectedItems.
            if (!_collapsedGroups.Remove(categoryId)) { _collapsedGroups.Add(categoryId); }
            RebuildLayout();
            RaiseSelectionChanged();
        }

        public bool IsGroupCollapsed(string categoryId) { return _collapsedGroups.Contains(categoryId); }

        /// <summary>
        /// Only re-runs layout; colors are read from Theme at paint time.
        /// </summary>
        public void ApplyTheme() { RebuildLayout(); }

        public void RefreshThemeColors(Theme.Palette from, Theme.Palette to)
        {
            foreach (Entry e in _entries)
            {
                // only the built-in fallback category carries a theme color of its own
                if (e.Category != null && e.Category.Id == "uncategorized" && CategoryResolver == null)
                {
                    e.Category.Color = Theme.MapColor(from, to, e.Category.Color, false);
                }
            }
            Invalidate();
        }

        public RowCollection Rows { get { return _rows; } }
        public SelectedRowCollection SelectedRows { get { return _selectedRows; } }

        private void AddColumn(string key, string title, int width, bool flex, int min)
        {
            // Width and min are logical pixels; title may be empty, and an empty title suppresses
            // the header text in PaintColumnHeader.
            _columns.Add(new Column { Key = key, Title = title, Width = width, Flex = flex, MinWidth = min });
        }

        // ---- layout ----

        private int HeaderHeight
        {
            get
            {
                // dropped in grid mode: the card wall reads better without a column strip
                if (_mode != LibraryViewMode.List) { return 0; }
                // 36 logical px, scaled; ViewportHeight, MaxScroll, ToClient and hit testing all
                // subtract this strip.
                return Theme.S(36);
            }
        }

        /// <summary>
        /// All metrics go through Theme.S, so each value is in logical pixels and scales with the
        /// UI.
        /// </summary>
        private int RowHeight { get { return Theme.S(52); } }
        private int GroupHeaderHeight { get { return Theme.S(40); } }
        private int ScrollbarWidth { get { return Theme.S(10); } }
        private Size CardSize { get { return new Size(Theme.S(250), Theme.S(118)); } }
        private int CardGap { get { return Theme.S(12); } }
        /// <summary>
        /// Grid cards get padding around the wall, while list rows run edge to edge.
        /// </summary>
        private int ContentPadding { get { return _mode == LibraryViewMode.Grid ? Theme.S(16) : 0; } }

        private int ViewportHeight { get { return Math.Max(0, Height - HeaderHeight); } }
        /// <summary>
        /// MaxScroll is how far the content exceeds the viewport under the header. Example: content
        /// 1000 and viewport 600 give 400; content shorter than the viewport gives 0.
        /// </summary>
        private int MaxScroll { get { return Math.Max(0, _contentHeight - ViewportHeight); } }

        /// <summary>
        /// Computes Left and Actual for each column in scaled pixels. Fixed columns take their
        /// scaled Width, and the remaining space goes to the flex columns. When both flex columns
        /// show, name gets 55% of that space, capped at 560 logical px, and folder gets the rest.
        /// </summary>
        private void LayoutColumns()
        {
            // Usable width leaves room for the scrollbar and for the 4 px left margin that the
            // first column starts from.
            int max = Width - ScrollbarWidth - Theme.S(4);
            // Visibility is reset on every layout, so a column hidden at a narrow width returns
            // when the control widens again.
            foreach (Column c in _columns) { c.Visible = true; }
            Column folder = FindColumn("folder");
            Column category = FindColumn("category");
            category.Visible = ShowCategoryColumn;
            Func<int> fixedTotal = delegate
            {
                int w = 0;
                foreach (Column c in _columns) { if (c.Visible && !c.Flex) { w += Theme.S(c.Width); } }
                return w;
            };
            // responsive degradation: narrow windows hide the lowest-priority terminal columns first
            if (max - fixedTotal() < Theme.S(FindColumn("name").MinWidth + folder.MinWidth)) { folder.Visible = false; }
            // The category column is dropped next, but only when even the name column alone would
            // get less than its minimum width.
            if (max - fixedTotal() < Theme.S(FindColumn("name").MinWidth) && category.Visible) { category.Visible = false; }
            if (max - fixedTotal() < Theme.S(FindColumn("name").MinWidth)) { FindColumn("latest").Visible = true; }

            int flexTotal = Math.Max(0, max - fixedTotal());
            int flexCount = 0;
            foreach (Column c in _columns) { if (c.Visible && c.Flex) { flexCount++; } }
            // When name is the only flex column it takes all the leftover space. Example with both
            // showing: flexTotal 700 gives name min(385, 560) = 385 and folder 315.
            int nameAllot = flexCount > 1 ? Math.Min((int)(flexTotal * 0.55), Theme.S(560)) : flexTotal;
            int left = Theme.S(4);
            foreach (Column c in _columns)
            {
                if (!c.Visible) { c.Actual = 0; continue; }
                if (c.Flex)
                {
                    int allot = c.Key == "name" ? nameAllot : flexTotal - nameAllot;
                    // A flex column never shrinks below half its minimum, so at very small widths
                    // the columns can extend past the right edge. Painting is clipped there rather
                    // than squeezing the columns further.
                    c.Actual = Math.Max(Theme.S(c.MinWidth / 2), allot);
                }
                else { c.Actual = Theme.S(c.Width); }
                c.Left = left;
                left += c.Actual;
            }
        }

        private Column FindColumn(string key)
        {
            // Linear search by key that returns null for an unknown key. LayoutColumns, PaintRow
            // and PaintColumnHeader dereference the result for built-in keys without checking.
            foreach (Column c in _columns) { if (c.Key == key) { return c; } }
            return null;
        }

        private void RebuildLayout()
        {
            // Rebuilds _entries and _visual from _source with content-space bounds, then
            // recomputes _contentHeight and clamps the scroll. It must run after any change to
            // items, grouping, mode, width, column widths or collapse state, because every reader
            // of _entries assumes it is current.
            _entries.Clear();
            _visual.Clear();
            if (_mode == LibraryViewMode.List) { LayoutColumns(); }
            // Content is at least 200 logical px wide even in a tiny control, so the grid math
            // below always has a positive width to divide.
            int contentWidth = Math.Max(Theme.S(200), Width - ScrollbarWidth);
            int y = ContentPadding;
            int x0 = ContentPadding;
            Size card = CardSize;
            // Counts cards per line; adding one gap to the width turns n cards with n − 1 gaps
            // into n equal steps. Example at scale 1: contentWidth 1000 with 16 px padding gives
            // (1000 − 32 + 12) / 262 = 3 cards.
            int perRow = Math.Max(1, (contentWidth - x0 * 2 + CardGap) / (card.Width + CardGap));
            int cardWidth = card.Width;
            if (_mode == LibraryViewMode.Grid)
            {
                // Cards then stretch to fill the line, up to 300 px. Continuing the example: (1000
                // − 32 − 24) / 3 = 314, which is capped at 300.
                cardWidth = Math.Min(Theme.S(300), (contentWidth - x0 * 2 - CardGap * (perRow - 1)) / perRow);
            }

            int idx = 0;
            while (idx < _source.Count)
            {
                CategoryInfo category = null;
                int end = _source.Count;
                if (_grouped)
                {
                    category = Resolve(_source[idx]);
                    end = idx;
                    // A run continues while the resolved category Id is equal by ordinal string
                    // comparison. Resolve is called again for each item, so the resolver must give
                    // stable answers within one layout.
                    while (end < _source.Count && Resolve(_source[end]).Id == category.Id) { end++; }
                    // The header spans the content width minus padding, and its GroupCount is the
                    // run length even when the group is collapsed.
                    Entry header = new Entry { IsHeader = true, Category = category, GroupCount = end - idx };
                    header.Bounds = new Rectangle(x0, y, contentWidth - x0 * 2, GroupHeaderHeight);
                    _entries.Add(header);
                    y += GroupHeaderHeight + (_mode == LibraryViewMode.Grid ? Theme.S(4) : 0);
                    // A collapsed group gets only its header. Its items get neither entries nor a
                    // place in _visual, so they cannot be hovered, navigated or range-selected.
                    if (_collapsedGroups.Contains(category.Id)) { idx = end; continue; }
                }

                int col = 0;
                for (; idx < end; idx++)
                {
                    AppItem item = _source[idx];
                    // In grouped mode the items share the header's CategoryInfo instance;
                    // ungrouped items each resolve their own.
                    Entry e = new Entry { Item = item, Category = _grouped ? category : Resolve(item) };
                    if (_mode == LibraryViewMode.List)
                    {
                        e.Bounds = new Rectangle(0, y, contentWidth, RowHeight);
                        y += RowHeight;
                    }
                    else
                    {
                        e.Bounds = new Rectangle(x0 + col * (cardWidth + CardGap), y, cardWidth, card.Height);
                        col++;
                        // After perRow cards the line wraps to the next row. A partly filled last
                        // line is closed after the loop.
                        if (col >= perRow) { col = 0; y += card.Height + CardGap; }
                    }
                    _entries.Add(e);
                    _visual.Add(item);
                }
                // Closes a partly filled card line so the next header or the end of the content
                // starts below it.
                if (_mode == LibraryViewMode.Grid && col > 0) { y += card.Height + CardGap; }
                if (_grouped) { y += _mode == LibraryViewMode.Grid ? Theme.S(8) : 0; }
            }
            // Focus is dropped if its item is no longer laid out, for example because its group
            // collapsed. Anchor and selection are left alone.
            if (_focused != null && !_visual.Contains(_focused)) { _focused = null; }
            // Adds bottom padding matching the top padding in grid mode; list mode has none.
            _contentHeight = y + ContentPadding;
            // Content may have shrunk, so the existing scroll is clamped into the new range.
            _scrollY = Math.Max(0, Math.Min(MaxScroll, _scrollY));
            Invalidate();
        }

        private CategoryInfo Resolve(AppItem item)
        {
            Func<AppItem, CategoryInfo> resolver = CategoryResolver;
            // Never returns null: without a resolver, or when the resolver returns null, a new
            // uncategorized fallback object is created per call, colored with Theme.Muted as it is
            // at that moment.
            CategoryInfo c = resolver == null ? null : resolver(item);
            return c ?? new CategoryInfo { Id = "uncategorized", Name = "미분류", Color = Theme.Muted };
        }

        /// <summary>
        /// Column widths and cards per line depend on Width, so every resize re-lays out the whole
        /// library.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); RebuildLayout(); }

        private Rectangle ToClient(Rectangle content)
        {
            // Converts content to client coordinates by subtracting the scroll and adding the
            // header strip. Example: a row at content y 520 with _scrollY 400 and a 36 px header
            // lands at client y 156.
            return new Rectangle(content.X, content.Y - _scrollY + HeaderHeight, content.Width, content.Height);
        }

        public void EnsureVisible(AppItem item)
        {
            // Scrolls as little as needed to keep the item plus an 8 px margin inside the
            // viewport. When scrolling up in grouped mode it goes one header height further, so a
            // group title directly above can come into view. An item without an entry leaves the
            // scroll unchanged.
            if (item == null) { return; }
            foreach (Entry e in _entries)
            {
                if (!object.ReferenceEquals(e.Item, item)) { continue; }
                int top = e.Bounds.Top - Theme.S(8);
                int bottom = e.Bounds.Bottom + Theme.S(8);
                if (top < _scrollY) { _scrollY = Math.Max(0, top - (_grouped ? GroupHeaderHeight : 0)); }
                else if (bottom > _scrollY + ViewportHeight) { _scrollY = Math.Min(MaxScroll, bottom - ViewportHeight); }
                Invalidate();
                return;
            }
        }

        // ---- hit testing ----

        private Entry HitEntry(Point client)
        {
            // Points inside the column header strip hit nothing, so clicks there never reach
            // items.
            if (client.Y < HeaderHeight) { return null; }
            Point contentPoint = new Point(client.X, client.Y + _scrollY - HeaderHeight);
            // Entries do not overlap, so the first match in the list is the only one.
            foreach (Entry e in _entries) { if (e.Bounds.Contains(contentPoint)) { return e; } }
            return null;
        }

        private string HitPart(Entry e, Point client)
        {
            // Names the sub-area under the pointer. In list mode it is the key of the visible
            // column whose x range contains the point, or "row" past the last column. In grid mode
            // the card part rectangles are tested in a fixed priority order.
            if (e == null || e.IsHeader) { return ""; }
            Rectangle r = ToClient(e.Bounds);
            if (_mode == LibraryViewMode.List)
            {
                foreach (Column c in _columns)
                {
                    // Only x is tested, because HitEntry has already settled which row the point
                    // is in.
                    if (c.Visible && client.X >= c.Left && client.X < c.Left + c.Actual) { return c.Key; }
                }
                return "row";
            }
            // card mode: checkbox, icon, source tag, status pill and version line are separate parts
            Rectangle check = CardCheckRect(r);
            // The checkbox is tested first because it sits in the card's top-right corner, where
            // the other parts do not reach.
            if (check.Contains(client)) { return "check"; }
            Rectangle icon = new Rectangle(r.Left, r.Top, Theme.S(64), Theme.S(64));
            if (icon.Contains(client)) { return "icon"; }
            Rectangle source = CardSourceRect(r);
            if (source.Contains(client)) { return "source"; }
            Rectangle status = CardStatusRect(r);
            if (status.Contains(client)) { return "status"; }
            // The version line reports "current", so grid hovers and clicks use the same part name
            // as the list's current-version column.
            if (CardVersionsRect(r).Contains(client)) { return "current"; }
            return "row";
        }

        private Rectangle ScrollbarTrack
        {
            // Runs along the right edge from the bottom of the header strip down, with the
            // viewport's height.
            get { return new Rectangle(Width - ScrollbarWidth, HeaderHeight, ScrollbarWidth, ViewportHeight); }
        }

        private Rectangle ScrollThumb
        {
            get
            {
                Rectangle track = ScrollbarTrack;
                if (_contentHeight <= ViewportHeight || track.Height <= 0) { return Rectangle.Empty; }
                // Thumb height is proportional to the visible share, with a 36 px minimum; the
                // long cast prevents int overflow for very tall content. Example: track 600,
                // viewport 600, content 3000 gives a 120 px thumb.
                int thumbHeight = Math.Max(Theme.S(36), (int)((long)track.Height * ViewportHeight / _contentHeight));
                // Continuing the example: MaxScroll 2400 and _scrollY 1200 place the thumb (600 −
                // 120) × 1200 / 2400 = 240 px below the track top.
                int thumbTop = track.Top + (int)((long)(track.Height - thumbHeight) * _scrollY / Math.Max(1, MaxScroll));
                return new Rectangle(track.Left, thumbTop, track.Width, thumbHeight);
            }
        }

        private int ColumnResizeHit(Point p)
        {
            // Returns the index of the column whose right edge lies within 4 px of the pointer in
            // the list header strip, or -1. Flex, check and icon columns cannot be resized. When
            // two edges are close, the leftmost wins.
            if (_mode != LibraryViewMode.List || p.Y >= HeaderHeight) { return -1; }
            for (int i = 0; i < _columns.Count; i++)
            {
                Column c = _columns[i];
                if (!c.Visible || c.Flex || c.Key == "check" || c.Key == "icon") { continue; }
                int edge = c.Left + c.Actual;
                if (Math.Abs(p.X - edge) <= Theme.S(4)) { return i; }
            }
            return -1;
        }

        // ---- mouse & keyboard ----

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any press takes focus, so keyboard navigation continues from where the mouse acted.
            Focus();
            _mouseDownPoint = e.Location;
            // Cleared on every press so a stale deferral from an earlier press cannot narrow the
            // selection.
            _deferSingleSelect = false;
            if (e.Button == MouseButtons.Left)
            {
                int resize = ColumnResizeHit(e.Location);
                if (resize >= 0)
                {
                    _resizingColumn = resize;
                    _resizeStartX = e.X;
                    // The start width is in logical pixels, and OnMouseMove adds the pointer delta
                    // converted back to logical. Capture keeps move and up events coming when the
                    // pointer leaves the control.
                    _resizeStartWidth = _columns[resize].Width;
                    Capture = true;
                    return;
                }
                // Every other left press in the header strip is consumed, whether or not it hit
                // the bulk checkbox, so it never reaches entries or the scrollbar.
                if (_mode == LibraryViewMode.List && e.Y < HeaderHeight)
                {
                    if (HeaderCheckActive && HeaderCheckCell.Contains(e.Location))
                    {
                        EventHandler headerCheck = HeaderCheckClicked;
                        if (headerCheck != null) { headerCheck(this, EventArgs.Empty); }
                    }
                    return;
                }
                Rectangle thumb = ScrollThumb;
                // Press hit testing uses the bare scrollbar width, while hover highlighting in
                // OnMouseMove uses a band 4 px wider.
                if (e.X >= Width - ScrollbarWidth && e.Y >= HeaderHeight)
                {
                    // clicking the track pages by one viewport; the thumb is dragged (see OnMouseMove)
                    if (!thumb.IsEmpty && thumb.Contains(e.Location))
                    {
                        _mouseDownOnScrollbar = true;
                        // Keeps the grab offset inside the thumb so the thumb does not jump to the
                        // pointer when the drag starts.
                        _scrollDragOffset = e.Y - thumb.Top;
                        Capture = true;
                    }
                    else if (!thumb.IsEmpty) { ScrollBy(e.Y < thumb.Top ? -ViewportHeight + RowHeight : ViewportHeight - RowHeight); }
                    return;
                }
            }
            Entry entry = HitEntry(e.Location);
            if (entry == null) { return; }
            if (entry.IsHeader)
            {
                // Any left press on a group header toggles it; other buttons do nothing on
                // headers.
                if (e.Button == MouseButtons.Left) { ToggleGroup(entry.Category.Id); }
                return;
            }
            AppItem item = entry.Item;
            string part = HitPart(entry, e.Location);
            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;

            if (e.Button == MouseButtons.Right)
            {
                // A right press keeps an existing selection that contains the item, so the context
                // menu applies to all of it; otherwise the selection shrinks to the pressed item.
                // The menu itself is requested on mouse-up.
                if (!_selected.Contains(item)) { SelectOnly(item, false); }
                else { _focused = item; Invalidate(); }
                return;
            }
            if (e.Button != MouseButtons.Left) { return; }
            _mouseDownOnItem = true;
            // Remembered for OnMouseMove (drag start) and OnMouseUp (deferred single-select,
            // reorder); cleared on every mouse-up.
            _mouseDownItem = item;

            if (part == "check")
            {
                // A checkbox click only toggles the item; focus follows it.
                if (!_selected.Remove(item)) { _selected.Add(item); }
                _focused = item;
                _anchor = item;
                Invalidate();
                RaiseSelectionChanged();
                return;
            }
            if (shift && _anchor != null)
            {
                // A Shift range runs from the anchor to the pressed item in _visual order; with
                // Ctrl also held it is added to the current selection instead of replacing it. The
                // anchor stays put, so repeated Shift clicks pivot on the same end.
                SelectRange(_anchor, item, ctrl);
                _focused = item;
            }
            else if (ctrl)
            {
                // Ctrl toggles only the pressed item and makes it the new anchor for later Shift
                // ranges.
                if (!_selected.Remove(item)) { _selected.Add(item); }
                _focused = item;
                _anchor = item;
            }
            else if (_selected.Contains(item) && _selected.Count > 1)
            {
                _deferSingleSelect = true;   // keep the group until mouse-up (no drag) proves it is a single-select click
                _focused = item;
            }
            else
            {
                // A plain press on an unselected item, or on the only selected item, selects just
                // that item and makes it focus and anchor.
                _selected.Clear();
                _selected.Add(item);
                _focused = item;
                _anchor = item;
            }
            Invalidate();
            RaiseSelectionChanged();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // While resizing, each move rewrites the logical Width and re-lays out, so columns
            // follow the pointer live.
            if (_resizingColumn >= 0)
            {
                Column c = _columns[_resizingColumn];
                // The pointer delta is converted back to logical pixels before clamping. Example:
                // at scale 1.5, a 30 px drag adds 20.
                int px = (int)Math.Round((e.X - _resizeStartX) / Theme.UiScale);
                c.Width = Math.Max(c.MinWidth, Math.Min(MaxColumnWidth, _resizeStartWidth + px));
                RebuildLayout();
                return;
            }
            if (_mouseDownOnScrollbar)
            {
                Rectangle track = ScrollbarTrack;
                Rectangle thumb = ScrollThumb;
                int travel = Math.Max(1, track.Height - thumb.Height);
                int thumbTop = e.Y - _scrollDragOffset - track.Top;
                // Maps the thumb's top within its travel onto the scroll range, keeping the grab
                // offset. Example: travel 480, thumb top 240 and MaxScroll 2400 give _scrollY
                // 1200.
                _scrollY = Math.Max(0, Math.Min(MaxScroll, (int)((long)thumbTop * MaxScroll / travel)));
                Invalidate();
                return;
            }
            if (_mouseDownOnItem && e.Button == MouseButtons.Left && !_dragging && AllowReorder && _mouseDownItem != null)
            {
                Size drag = SystemInformation.DragSize;
                // A drag starts only after the pointer moves more than twice the system drag size
                // on either axis, so small jitters during a click stay clicks. Starting a drag
                // cancels the deferred single-select.
                if (Math.Abs(e.X - _mouseDownPoint.X) > drag.Width * 2 || Math.Abs(e.Y - _mouseDownPoint.Y) > drag.Height * 2)
                {
                    _dragging = true;
                    _deferSingleSelect = false;
                    Cursor = Cursors.SizeAll;
                    _autoScroll.Start();
                }
            }
            if (_dragging)
            {
                // The pointer is stored so the auto-scroll timer can re-target the drop even when
                // the mouse stays still.
                _dragPoint = e.Location;
                UpdateDropTarget(e.Location);
                Invalidate();
                return;
            }

            // The resize cursor comes first; the hand cursor below overrides it for clickable
            // parts.
            Cursor = ColumnResizeHit(e.Location) >= 0 ? Cursors.VSplit : Cursors.Default;
            bool overHeaderCheck = _mode == LibraryViewMode.List && e.Y < HeaderHeight && HeaderCheckActive && HeaderCheckCell.Contains(e.Location);
            if (overHeaderCheck != _hoverHeaderCheck)
            {
                _hoverHeaderCheck = overHeaderCheck;
                Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
                UpdateTooltip();
            }
            if (overHeaderCheck) { Cursor = Cursors.Hand; }
            // The hover band starts 4 px left of the scrollbar, so the thumb highlights slightly
            // before the pointer reaches it.
            bool overScrollbar = e.X >= Width - ScrollbarWidth - Theme.S(4) && !(e.Y < HeaderHeight);
            if (overScrollbar != _scrollHover)
            {
                _scrollHover = overScrollbar;
                Invalidate(new Rectangle(Width - ScrollbarWidth - Theme.S(6), 0, ScrollbarWidth + Theme.S(6), Height));
            }

            Entry entry = HitEntry(e.Location);
            AppItem newHover = entry == null || entry.IsHeader ? null : entry.Item;
            string newHeader = entry != null && entry.IsHeader ? entry.Category.Id : null;
            string newPart = HitPart(entry, e.Location);
            // Repaint and tooltip refresh happen only when the hovered item, part or header
            // actually changes, not on every mouse move.
            if (!object.ReferenceEquals(newHover, _hover) || newPart != _hoverPart || newHeader != _hoverHeader)
            {
                _hover = newHover;
                _hoverPart = newPart;
                _hoverHeader = newHeader;
                Invalidate();
                UpdateTooltip();
            }
            // The hand cursor marks parts that react: the checkbox toggles, while source and
            // folder have double-click actions that the tooltips describe.
            if (newHover != null && (newPart == "check" || newPart == "source" || newPart == "folder")) { Cursor = Cursors.Hand; }
            if (newHeader != null) { Cursor = Cursors.Hand; }
        }

        // Tooltip text for the hovered header checkbox or item part; empty when the part has nothing to show.
        private string TooltipText()
        {
            // Picks the text by hovered part, and the bulk checkbox wins over any item. In list
            // mode the current-version cell has a tip only for DB-sourced values; in grid mode the
            // version line otherwise falls back to name, error and note.
            string text = "";
            if (_hoverHeaderCheck && HeaderCheckActive && _mode == LibraryViewMode.List)
            {
                return HeaderCheckTip;
            }
            if (_hover != null)
            {
                // A failed check with error text shows that error. Otherwise a hovered status cell
                // shows the check note (branch below) or nothing.
                if (_hoverPart == "status" && _hover.Status == AppStatus.Failed && !string.IsNullOrWhiteSpace(_hover.CheckError))
                {
                    text = _hover.CheckError;
                }
                else if (_hoverPart == "folder")
                {
                    // Both folder tips add a second line describing the double-click action; items
                    // whose Purpose is "Installer" get different wording.
                    text = _hover.FolderShown + (string.Equals(_hover.Purpose, "Installer", StringComparison.Ordinal) ? "\r\n(더블클릭: 설치 파일 저장 폴더 열기)" : "\r\n(더블클릭: 설치 폴더 열기)");
                }
                else if (_hoverPart == "source")
                {
                    text = _hover.SourceType + " · " + _hover.SourceId + "\r\n(더블클릭: 원본 페이지 열기)";
                }
                else if (_hoverPart == "name" || _hoverPart == "row" || _hoverPart == "icon")
                {
                    // Full (non-wrapping) name and the raw check note/error — the row is otherwise
                    // one line, and the note can carry detail the status cell cannot show.
                    text = _hover.Name
                        + (string.IsNullOrWhiteSpace(_hover.CheckError) ? "" : "\r\n" + _hover.CheckError)
                        + (string.IsNullOrWhiteSpace(_hover.CheckNote) ? "" : "\r\n" + _hover.CheckNote)
                        + (HasMemoMark(_hover) ? "\r\n" + MemoMarkTip : "");
                }
                else if (_hoverPart == "status" && !string.IsNullOrWhiteSpace(_hover.CheckNote))
                {
                    text = _hover.CheckNote;   // detail behind the status pill
                }
                else if (_hoverPart == "current")
                {
                    bool db;
                    CurrentVersionShown(_hover, out db);
                    if (db) { text = DbCurrentVersionTip; }
                    else if (_mode == LibraryViewMode.Grid) { text = _hover.Name + (string.IsNullOrWhiteSpace(_hover.CheckError) ? "" : "\r\n" + _hover.CheckError) + (string.IsNullOrWhiteSpace(_hover.CheckNote) ? "" : "\r\n" + _hover.CheckNote); }
                }
            }
            return text;
        }

        private void UpdateTooltip()
        {
            string text = TooltipText();
            // Identical text is not set again, so repeated mouse moves leave the tooltip alone.
            if (text != _lastTip) { _lastTip = text; _tip.SetToolTip(this, text); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_resizingColumn >= 0)
            {
                // Ending a resize releases capture and reports the new widths once, so the host
                // can store them.
                _resizingColumn = -1;
                Capture = false;
                EventHandler widths = ColumnWidthsChanged;
                if (widths != null) { widths(this, EventArgs.Empty); }
                return;
            }
            if (_mouseDownOnScrollbar)
            {
                _mouseDownOnScrollbar = false;
                Capture = false;
                return;
            }
            if (_dragging)
            {
                _autoScroll.Stop();
                _dragging = false;
                Cursor = Cursors.Default;
                // The drop state is copied and cleared before ReorderRequested is raised, so the
                // marker is gone even if the handler rebuilds the list.
                AppItem target = _dropTarget;
                bool after = _dropAfter;
                string category = _dropCategoryId;
                _dropTarget = null;
                _dropCategoryId = null;
                Invalidate();
                // Nothing is raised when no target or category was found, or when the item was
                // dropped onto itself. A header-only drop arrives with a null Target and a
                // TargetCategoryId.
                if (_mouseDownItem != null && (target != null || category != null) && !object.ReferenceEquals(target, _mouseDownItem))
                {
                    EventHandler<LibraryReorderEventArgs> handler = ReorderRequested;
                    if (handler != null)
                    {
                        handler(this, new LibraryReorderEventArgs
                        {
                            Moving = _mouseDownItem, Target = target, After = after, TargetCategoryId = category
                        });
                    }
                }
            }
            else if (_deferSingleSelect && e.Button == MouseButtons.Left && _mouseDownItem != null)
            {
                // A press on one item of a multi-selection that ended without a drag now narrows
                // the selection to that item.
                _selected.Clear();
                _selected.Add(_mouseDownItem);
                _anchor = _mouseDownItem;
                Invalidate();
                RaiseSelectionChanged();
            }
            // Per-press state is reset after every release, whichever branch ran above.
            _mouseDownOnItem = false;
            _deferSingleSelect = false;
            _mouseDownItem = null;

            if (e.Button == MouseButtons.Right)
            {
                // The context menu is requested at the release point. OnMouseDown has already
                // adjusted the selection for the right button.
                Entry entry = HitEntry(e.Location);
                if (entry != null && !entry.IsHeader)
                {
                    EventHandler<LibraryItemEventArgs> handler = ContextMenuRequested;
                    if (handler != null) { handler(this, new LibraryItemEventArgs { Item = entry.Item, Part = HitPart(entry, e.Location), Location = e.Location }); }
                }
            }
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (e.Button != MouseButtons.Left) { return; }
            Entry entry = HitEntry(e.Location);
            if (entry == null || entry.IsHeader) { return; }
            string part = HitPart(entry, e.Location);
            // Each click of a double-click on the checkbox already toggled it through OnMouseDown,
            // so the checkbox never activates the item.
            if (part == "check") { return; }
            EventHandler<LibraryItemEventArgs> handler = ItemActivated;
            if (handler != null) { handler(this, new LibraryItemEventArgs { Item = entry.Item, Part = part, Location = e.Location }); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Repaints only when some hover state was set, so leaving an already idle control
            // costs nothing.
            if (_hover != null || _hoverHeader != null || _scrollHover || _hoverHeaderCheck)
            {
                _hover = null;
                _hoverHeader = null;
                _scrollHover = false;
                _hoverHeaderCheck = false;
                Invalidate();
                UpdateTooltip();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0) { lines = 3; }
            // Each wheel event scrolls by the larger of one row and lines × 22 px; Math.Sign drops
            // the delta's size, keeping only its direction. Example: 3 lines at scale 1 gives
            // max(52, 66) = 66 px.
            ScrollBy(-Math.Sign(e.Delta) * Math.Max(RowHeight, lines * Theme.S(22)));
        }

        public void ScrollBy(int delta)
        {
            int old = _scrollY;
            // Public scrolling clamps to 0..MaxScroll and repaints only when the offset changed.
            _scrollY = Math.Max(0, Math.Min(MaxScroll, _scrollY + delta));
            if (old != _scrollY) { Invalidate(); }
        }

        private void SelectRange(AppItem from, AppItem to, bool additive)
        {
            // Inclusive range over _visual indices in either direction. It does nothing if either
            // end is not laid out, and it raises no event itself.
            int a = _visual.IndexOf(from);
            int b = _visual.IndexOf(to);
            if (a < 0 || b < 0) { return; }
            if (!additive) { _selected.Clear(); }
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++) { _selected.Add(_visual[i]); }
        }

        private void UpdateDropTarget(Point client)
        {
            _dropTarget = null;
            _dropCategoryId = null;
            // Picks the item with the smallest gap between the pointer and its bounds (0 inside).
            // List mode measures only vertically; grid mode counts vertical gaps double so the
            // pointer's own card line is preferred. A header containing the pointer wins over any
            // item.
            Entry best = null;
            int bestDistance = int.MaxValue;
            Point content = new Point(client.X, client.Y + _scrollY - HeaderHeight);
            foreach (Entry e in _entries)
            {
                if (e.IsHeader)
                {
                    // in grouped mode dropping onto a header moves the item to that group (TargetCategoryId)
                    if (e.Bounds.Contains(content)) { best = e; bestDistance = 0; break; }
                    continue;
                }
                // dx and dy are the gaps to the rectangle's edges, and 0 when the pointer is
                // within its span on that axis.
                int dx = content.X < e.Bounds.Left ? e.Bounds.Left - content.X : content.X > e.Bounds.Right ? content.X - e.Bounds.Right : 0;
                int dy = content.Y < e.Bounds.Top ? e.Bounds.Top - content.Y : content.Y > e.Bounds.Bottom ? content.Y - e.Bounds.Bottom : 0;
                int distance = _mode == LibraryViewMode.List ? dy : dx + dy * 2;
                if (distance < bestDistance) { bestDistance = distance; best = e; }
            }
            if (best == null) { return; }
            if (best.IsHeader)
            {
                _dropCategoryId = best.Category.Id;
                int headerIndex = _entries.IndexOf(best);
                // A drop on an expanded group's header targets the first item of that group,
                // placed before it. A collapsed or empty group leaves only the category id set.
                if (headerIndex + 1 < _entries.Count && !_entries[headerIndex + 1].IsHeader) { _dropTarget = _entries[headerIndex + 1].Item; _dropAfter = false; }
                return;
            }
            _dropTarget = best.Item;
            // In grouped mode the target's category travels with the drop, so a move between
            // groups also reports the new group.
            _dropCategoryId = _grouped ? best.Category.Id : null;
            // Before or after depends on which half of the row or card holds the pointer. Example:
            // a row with top 104 and height 52 inserts before it for pointer y up to 130 and after
            // it below that.
            if (_mode == LibraryViewMode.List) { _dropAfter = content.Y > best.Bounds.Top + best.Bounds.Height / 2; }
            else { _dropAfter = content.X > best.Bounds.Left + best.Bounds.Width / 2; }
        }

        private void AutoScrollDuringDrag()
        {
            if (!_dragging) { _autoScroll.Stop(); return; }
            int band = Theme.S(40);
            // Bands of 40 px below the header and above the bottom edge scroll 14 px per tick,
            // about 467 px per second at the 30 ms interval.
            if (_dragPoint.Y < HeaderHeight + band) { ScrollBy(-Theme.S(14)); }
            else if (_dragPoint.Y > Height - band) { ScrollBy(Theme.S(14)); }
            UpdateDropTarget(_dragPoint);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marks arrows, Home/End, PageUp/PageDown and Space as input keys so they reach
            // OnKeyDown instead of moving focus between controls.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Down: case Keys.Up: case Keys.Left: case Keys.Right:
                case Keys.Home: case Keys.End: case Keys.PageUp: case Keys.PageDown:
                case Keys.Space:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            // Escape cancels a drag without raising ReorderRequested and clears the drop and press
            // state.
            if (_dragging && e.KeyCode == Keys.Escape)
            {
                _dragging = false;
                _autoScroll.Stop();
                _dropTarget = null;
                _dropCategoryId = null;
                _mouseDownOnItem = false;
                _mouseDownItem = null;
                Cursor = Cursors.Default;
                Invalidate();
                e.Handled = true;
                return;
            }

            if (_visual.Count == 0) { return; }
            // Without focus the index is -1, so Down lands on index 0 in list mode and Up clamps
            // to 0.
            int index = _focused == null ? -1 : _visual.IndexOf(_focused);
            int perRow = 1;
            if (_mode == LibraryViewMode.Grid)
            {
                int w = Math.Max(Theme.S(200), Width - ScrollbarWidth);
                // Uses the same per-line formula as RebuildLayout, so Up and Down move by exactly
                // one card line.
                perRow = Math.Max(1, (w - ContentPadding * 2 + CardGap) / (CardSize.Width + CardGap));
            }
            // A page is the number of whole list rows that fit, times the items per line; it uses
            // the list row height even in grid mode. Example: viewport 600 with 52 px rows gives
            // 11 rows.
            int page = Math.Max(1, ViewportHeight / RowHeight) * perRow;
            int next = index;
            switch (e.KeyCode)
            {
                case Keys.Down: next = index + perRow; break;
                case Keys.Up: next = index - perRow; break;
                // Left and Right move only in grid mode; in list mode they return without marking
                // the key handled.
                case Keys.Right: if (_mode != LibraryViewMode.Grid) { return; } next = index + 1; break;
                case Keys.Left: if (_mode != LibraryViewMode.Grid) { return; } next = index - 1; break;
                case Keys.Home: next = 0; break;
                case Keys.End: next = _visual.Count - 1; break;
                case Keys.PageDown: next = index + page; break;
                case Keys.PageUp: next = index - page; break;
                case Keys.Space:
                    if (_focused != null)
                    {
                        // Space toggles the focused item, which together with Ctrl-arrow focus
                        // moves lets the keyboard build a scattered selection.
                        if (!_selected.Remove(_focused)) { _selected.Add(_focused); }
                        Invalidate();
                        RaiseSelectionChanged();
                    }
                    e.Handled = true;
                    return;
                case Keys.A:
                    if (e.Control) { SelectAll(); e.Handled = true; }
                    return;
                case Keys.Enter:
                    if (_focused != null)
                    {
                        EventHandler<LibraryItemEventArgs> handler = ItemActivated;
                        if (handler != null) { handler(this, new LibraryItemEventArgs { Item = _focused, Part = "row" }); }
                        e.Handled = true;
                    }
                    return;
                case Keys.Apps:
                    if (_focused != null) { RaiseContextForFocused(); }
                    e.Handled = true;
                    return;
                case Keys.F10:   // Shift+F10 standard context-menu key path
                    if (e.Shift && _focused != null) { RaiseContextForFocused(); e.Handled = true; }
                    return;
                default: return;
            }

            // Moves past either end stop at the first or last item. Example: Up from index 0, or
            // from no focus, clamps to 0.
            next = Math.Max(0, Math.Min(_visual.Count - 1, next));
            AppItem target = _visual[next];
            // Shift replaces the selection with the anchor-to-target range; Ctrl moves only focus
            // and leaves the selection for Space to toggle; a plain key selects just the target
            // and moves the anchor to it.
            if (e.Shift && _anchor != null) { SelectRange(_anchor, target, false); _focused = target; }
            else if (e.Control) { _focused = target; }
            else { _selected.Clear(); _selected.Add(target); _focused = target; _anchor = target; }
            EnsureVisible(target);
            Invalidate();
            RaiseSelectionChanged();
            e.Handled = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled) { return; }
            char c = e.KeyChar;
            // Type-ahead reacts only to ASCII letters without Ctrl or Alt. Letters are marked
            // handled even when the list is empty or nothing matches.
            if (!((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z'))) { return; }
            if ((ModifierKeys & (Keys.Control | Keys.Alt)) != 0) { return; }
            e.Handled = true;
            if (_visual.Count == 0) { return; }
            // Searching begins after the focused item and wraps around, so pressing the same
            // letter again cycles through items whose names start with it.
            int start = _focused == null ? -1 : _visual.IndexOf(_focused);
            char lower = char.ToLowerInvariant(c);
            for (int step = 1; step <= _visual.Count; step++)
            {
                int i = (start + step) % _visual.Count;
                // With no focus, start is -1 and the first step checks index 0. The extra
                // adjustment keeps a negative remainder inside the list.
                if (i < 0) { i += _visual.Count; }
                string name = (_visual[i].Name ?? "").TrimStart();
                // Compares the first non-space character of the name case-insensitively; a null or
                // blank name never matches.
                if (name.Length == 0 || char.ToLowerInvariant(name[0]) != lower) { continue; }
                AppItem target = _visual[i];
                _selected.Clear();
                _selected.Add(target);
                _focused = target;
                _anchor = target;
                EnsureVisible(target);
                Invalidate();
                RaiseSelectionChanged();
                return;
            }
        }

        private void RaiseContextForFocused()
        {
            foreach (Entry e in _entries)
            {
                if (!object.ReferenceEquals(e.Item, _focused)) { continue; }
                Rectangle r = ToClient(e.Bounds);
                EventHandler<LibraryItemEventArgs> handler = ContextMenuRequested;
                // The keyboard menu is placed 60 px into the focused row and vertically centered,
                // in client coordinates. Nothing is raised if the focused item has no entry.
                if (handler != null) { handler(this, new LibraryItemEventArgs { Item = _focused, Part = "row", Location = new Point(r.Left + Theme.S(60), r.Top + r.Height / 2) }); }
                return;
            }
        }

        /// <summary>
        /// Focus changes repaint because rows and cards draw a focus rectangle only while the
        /// control has focus.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

        private void RaiseSelectionChanged()
        {
            EventHandler handler = SelectionChanged;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        // ---- ItemsView-style collections (Rows / SelectedRows) ----

        internal sealed class RowHandle
        {
            private readonly AppLibraryView _owner;
            private readonly AppItem _item;
            /// <summary>
            /// Each handle is a new object made per indexer access, holding only the owner and the
            /// item. Selected goes through IsSelected and SetSelected, so it reflects live state
            /// and raises SelectionChanged only on real changes.
            /// </summary>
            public RowHandle(AppLibraryView owner, AppItem item) { _owner = owner; _item = item; }
            public AppItem Item { get { return _item; } }
            public bool Selected { get { return _owner.IsSelected(_item); } set { _owner.SetSelected(_item, value); } }
        }

        internal sealed class RowCollection
        {
            private readonly AppLibraryView _owner;
            public RowCollection(AppLibraryView owner) { _owner = owner; }
            public int Count { get { return _owner._visual.Count; } }
            /// <summary>
            /// Indexes _visual, so positions follow display order and skip collapsed groups; an
            /// out-of-range index throws from the list indexer.
            /// </summary>
            public RowHandle this[int index] { get { return new RowHandle(_owner, _owner._visual[index]); } }
        }

        internal sealed class SelectedRowCollection
        {
            private readonly AppLibraryView _owner;
            public SelectedRowCollection(AppLibraryView owner) { _owner = owner; }
            /// <summary>
            /// Counts only selected items that are currently laid out.
            /// </summary>
            public int Count { get { return _owner.SelectedCount; } }
        }
        private readonly RowCollection _rows;
        private readonly SelectedRowCollection _selectedRows;

        // ---- painting ----

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paints back to front: background, then entries clipped to the viewport under the
            // header, then the drop marker, then the unclipped header strip and scrollbar on top,
            // then a dim overlay when disabled.
            Graphics g = e.Graphics;
            g.Clear(_mode == LibraryViewMode.Grid ? Theme.Background : Theme.Card);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle viewport = new Rectangle(0, HeaderHeight, Width - ScrollbarWidth, ViewportHeight);
            Region savedClip = g.Clip;
            g.SetClip(viewport);
            if (_entries.Count == 0) { PaintEmpty(g, viewport); }
            foreach (Entry e2 in _entries)
            {
                Rectangle r = ToClient(e2.Bounds);
                // Entries entirely above or below the viewport are skipped using their client
                // bounds.
                if (r.Bottom < viewport.Top || r.Top > viewport.Bottom) { continue; }
                if (e2.IsHeader) { PaintGroupHeader(g, e2, r); continue; }
                if (_mode == LibraryViewMode.List) { PaintRow(g, e2, r); }
                else { PaintCard(g, e2, r); }
            }
            if (_dragging) { PaintDropMarker(g); }
            // The clip is restored before the header and scrollbar are painted, so they are not
            // cut off by the viewport clip.
            g.Clip = savedClip;

            if (_mode == LibraryViewMode.List) { PaintColumnHeader(g); }
            PaintScrollbar(g);

            if (!Enabled)
            {
                // A semi-transparent layer of the background color (alpha 70) dims everything when
                // the control is disabled.
                using (SolidBrush dim = new SolidBrush(Color.FromArgb(70, Theme.Background))) { g.FillRectangle(dim, ClientRectangle); }
            }
            // UI-response baseline: marks the first completed paint of this render.
            if (_entries.Count > 0) { AppDiagnostics.PerfFirstPaint(); }
        }

        internal static Font EmptyConditionFont { get { return Theme.Font(14f, FontStyle.Bold); } }
        internal static Font EmptyTitleFont { get { return Theme.Font(16f, FontStyle.Bold); } }
        internal static Font EmptyDetailFont { get { return Theme.Font(11.5f); } }
        internal const TextFormatFlags EmptyFlags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl;
        internal const string HeaderCheckTip = "목록에 보이는 항목을 모두 선택합니다. 모두 선택된 상태에서 누르면 선택을 풉니다.";
        internal const string DbCurrentVersionTip = "포터블 업데이트 매니저 DB에서 불러온 현재 버전입니다";
        internal const string MemoMarkTip = "메모 있음";

        // The bulk-selection control at the leftmost cell of the check column in list mode.
        // Clicking it raises HeaderCheckClicked; it is inactive while disabled or the view is empty.
        private bool _headerCheckEnabled = true;
        /// <summary>
        /// True while the pointer is over the bulk checkbox; it is cleared on mouse leave and when
        /// the checkbox is disabled.
        /// </summary>
        private bool _hoverHeaderCheck;
        public bool HeaderCheckEnabled
        {
            get { return _headerCheckEnabled; }
            set
            {
                if (_headerCheckEnabled == value) { return; }
                _headerCheckEnabled = value;
                // Disabling clears the hover too, so the tooltip and highlight go away at once.
                if (!value) { _hoverHeaderCheck = false; }
                Invalidate(new Rectangle(0, 0, Width, HeaderHeight));
                UpdateTooltip();
            }
        }

        /// <summary>
        /// Active only when enabled by the host, the control is enabled, and at least one item is
        /// laid out.
        /// </summary>
        internal bool HeaderCheckActive { get { return _headerCheckEnabled && Enabled && _visual.Count > 0; } }
        internal Rectangle HeaderCheckCell
        {
            get
            {
                Column c = FindColumn("check");
                if (_mode != LibraryViewMode.List || c == null || !c.Visible) { return Rectangle.Empty; }
                // The cell covers the whole check column in the header strip, and is empty outside
                // list mode or when that column is hidden.
                return new Rectangle(c.Left, 0, c.Actual, HeaderHeight);
            }
        }

        internal sealed class EmptyLayout
        {
            /// <summary>
            /// Empty rectangles mean a part is not shown; the Shortened flags tell PaintEmpty to
            /// draw an end ellipsis.
            /// </summary>
            public string ConditionText = "";
            public string TitleText = "";
            public string DetailText = "";
            public Rectangle Icon, Condition, Title, Detail;
            public bool ConditionShortened, DetailShortened;
        }

        internal EmptyLayout MeasureEmpty(Rectangle viewport)
        {
            // Returns null without an EmptyCondition, and PaintEmpty then uses its simple layout.
            // Otherwise it stacks icon, condition, title and detail centered in the viewport, then
            // gives up space in steps: first the icon and wide gaps, then detail lines, then
            // condition lines.
            if (string.IsNullOrEmpty(_emptyCondition)) { return null; }
            EmptyLayout m = new EmptyLayout { ConditionText = _emptyCondition };
            string value = (EmptyText ?? "").Replace("\r\n", "\n");
            int cut = value.IndexOf('\n');
            // The title is the text before the first line break; the detail is the rest, with line
            // breaks restored to CRLF for drawing.
            m.TitleText = cut < 0 ? value : value.Substring(0, cut);
            m.DetailText = cut < 0 ? "" : value.Substring(cut + 1).Replace("\n", "\r\n");
            // Text wraps within the viewport width minus 24 px on each side, but never narrower
            // than 120 px.
            int limit = Math.Max(Theme.S(120), viewport.Width - Theme.S(48));
            int left = viewport.Left + (viewport.Width - limit) / 2;
            Size mc = TextRenderer.MeasureText(m.ConditionText, EmptyConditionFont, new Size(limit, int.MaxValue), EmptyFlags);
            Size mt = m.TitleText.Length == 0 ? Size.Empty : TextRenderer.MeasureText(m.TitleText, EmptyTitleFont, new Size(limit, int.MaxValue), EmptyFlags);
            Size md = m.DetailText.Length == 0 ? Size.Empty : TextRenderer.MeasureText(m.DetailText, EmptyDetailFont, new Size(limit, int.MaxValue), EmptyFlags);
            int iconSize = Theme.S(40);
            int iconGap = Theme.S(16);
            int titleGap = Theme.S(18);
            int detailGap = Theme.S(8);
            int block = mc.Height + (mt.Height > 0 ? titleGap + mt.Height : 0) + (md.Height > 0 ? detailGap + md.Height : 0);
            int full = iconSize + iconGap + block;
            // If icon, text and a 32 px margin do not fit the viewport height, the icon is dropped
            // and the gaps shrink from 18 and 8 to 8 and 4.
            if (full + Theme.S(32) > viewport.Height) { iconSize = 0; iconGap = 0; titleGap = Theme.S(8); detailGap = Theme.S(4); block = mc.Height + (mt.Height > 0 ? titleGap + mt.Height : 0) + (md.Height > 0 ? detailGap + md.Height : 0); full = block; }
            if (iconSize == 0 && md.Height > 0 && full + Theme.S(12) > viewport.Height)
            {
                int line = TextRenderer.MeasureText("가", EmptyDetailFont).Height;
                int room = viewport.Height - Theme.S(12) - (full - md.Height);
                // The detail is cut to whole lines, keeping at least one. Example: line height 20
                // and 55 px of room show 40 px (two lines), and the ellipsis flag is set.
                int shown = Math.Max(line, (room / line) * line);
                if (shown < md.Height) { full -= md.Height - shown; md = new Size(md.Width, shown); m.DetailShortened = true; }
            }
            if (iconSize == 0 && full + Theme.S(12) > viewport.Height)
            {
                // The condition is cut the same way only if the text still does not fit after the
                // detail was cut.
                int line = TextRenderer.MeasureText("가", EmptyConditionFont).Height;
                int room = viewport.Height - Theme.S(12) - (full - mc.Height);
                int shown = Math.Max(line, (room / line) * line);
                if (shown < mc.Height) { full -= mc.Height - shown; mc = new Size(mc.Width, shown); m.ConditionShortened = true; }
            }
            // The top offset centers the block but stays between 16 px (6 px without the icon) and
            // 80 px below the viewport top, so tall viewports keep the message near the top.
            int top = viewport.Top + Math.Max(iconSize == 0 ? Theme.S(6) : Theme.S(16), Math.Min(Theme.S(80), (viewport.Height - full) / 2));
            m.Icon = iconSize == 0 ? Rectangle.Empty : new Rectangle(viewport.Left + (viewport.Width - iconSize) / 2, top, iconSize, iconSize);
            int blockTop = top + iconSize + iconGap;
            m.Condition = new Rectangle(left, blockTop, limit, mc.Height);
            blockTop += mc.Height;
            if (mt.Height > 0) { blockTop += titleGap; m.Title = new Rectangle(left, blockTop, limit, mt.Height); blockTop += mt.Height; }
            if (md.Height > 0) { blockTop += detailGap; m.Detail = new Rectangle(left, blockTop, limit, md.Height); }
            return m;
        }

        internal Color EmptyBackColor { get { return _mode == LibraryViewMode.Grid ? Theme.Background : Theme.Card; } }
        internal Color EmptyConditionColor { get { return ReadableColor.Toward(Theme.Accent, Theme.Text, EmptyBackColor, 4.5); } }
        internal Color EmptyDetailColor { get { return ReadableColor.Toward(Theme.Blend(Theme.Muted, Theme.Text, 35), Theme.Text, EmptyBackColor, 4.5); } }
        /// <summary>
        /// Measures against the same viewport rectangle that OnPaint passes to PaintEmpty, so
        /// callers see the layout that is actually painted.
        /// </summary>
        internal EmptyLayout CurrentEmptyLayout { get { return MeasureEmpty(new Rectangle(0, HeaderHeight, Width - ScrollbarWidth, ViewportHeight)); } }

        private void PaintEmpty(Graphics g, Rectangle viewport)
        {
            EmptyLayout m = MeasureEmpty(viewport);
            if (m != null)
            {
                if (!m.Icon.IsEmpty)
                {
                    Glyphs.Draw(g, Glyph.Library, new RectangleF(m.Icon.Left, m.Icon.Top, m.Icon.Width, m.Icon.Height), Theme.Muted, Theme.Sf(2f));
                }
                TextRenderer.DrawText(g, m.ConditionText, EmptyConditionFont, m.Condition, EmptyConditionColor, m.ConditionShortened ? EmptyFlags | TextFormatFlags.EndEllipsis : EmptyFlags);
                if (m.TitleText.Length > 0)
                {
                    TextRenderer.DrawText(g, m.TitleText, EmptyTitleFont, m.Title, Theme.Text, EmptyFlags);
                }
                if (m.DetailText.Length > 0)
                {
                    TextRenderer.DrawText(g, m.DetailText, EmptyDetailFont, m.Detail, EmptyDetailColor, m.DetailShortened ? EmptyFlags | TextFormatFlags.EndEllipsis : EmptyFlags);
                }
                return;
            }
            int size = Theme.S(40);
            // Simple layout: a glyph 90 px below the viewport top and the empty text in a 60 px
            // box below it.
            Glyphs.Draw(g, Glyph.Library, new RectangleF(viewport.Left + (viewport.Width - size) / 2f, viewport.Top + Theme.S(90), size, size), Theme.Muted, Theme.Sf(2f));
            TextRenderer.DrawText(g, EmptyText, Theme.BodyFont, new Rectangle(viewport.Left, viewport.Top + Theme.S(140), viewport.Width, Theme.S(60)), Theme.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
        }

        private void PaintColumnHeader(Graphics g)
        {
            // The strip is filled with a strong bottom rule so rows scrolling under it stay
            // visually separated.
            Rectangle header = new Rectangle(0, 0, Width, HeaderHeight);
            using (SolidBrush back = new SolidBrush(Theme.SurfaceAlt)) { g.FillRectangle(back, header); }
            using (Pen line = new Pen(Theme.StrongBorder))
            {
                g.DrawLine(line, 0, header.Bottom - 1, Width, header.Bottom - 1);
            }
            foreach (Column c in _columns)
            {
                if (!c.Visible || string.IsNullOrEmpty(c.Title)) { continue; }
                // Titles are inset 8 px on the left and 12 px in total, and cut with an ellipsis
                // in narrow columns.
                Rectangle r = new Rectangle(c.Left + Theme.S(8), 0, c.Actual - Theme.S(12), HeaderHeight);
                TextRenderer.DrawText(g, c.Title, Theme.CaptionFont, r, Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                // Seams are drawn only on resizable columns, matching the edges that
                // ColumnResizeHit accepts.
                if (!c.Flex && c.Key != "check" && c.Key != "icon")
                {
                    using (Pen seam = new Pen(Theme.Border))
                    {
                        g.DrawLine(seam, c.Left + c.Actual - 1, Theme.S(10), c.Left + c.Actual - 1, HeaderHeight - Theme.S(10));
                    }
                }
            }

            // The bulk checkbox in the leftmost check cell: checked when every visible item is selected,
            // indeterminate when only some are, dimmed while inactive.
            Column bulkCell = FindColumn("check");
            // Example: 3 of 5 laid-out items selected gives the indeterminate mark. Selected items
            // inside collapsed groups do not count here.
            int shown = SelectedCount;
            bool all = _visual.Count > 0 && shown == _visual.Count;
            bool indeterminate = shown > 0 && !all;
            bool enabled = HeaderCheckActive;
            PaintCheckbox(g, new Rectangle(bulkCell.Left + (bulkCell.Actual - Theme.S(16)) / 2, (HeaderHeight - Theme.S(16)) / 2, Theme.S(16), Theme.S(16)), all, indeterminate, enabled && _hoverHeaderCheck, !enabled);
        }

        private void PaintGroupHeader(Graphics g, Entry entry, Rectangle r)
        {
            // In list mode the header panel is tinted with the category color; in grid mode it
            // uses the plain background, and hover darkens it slightly either way.
            bool hover = _hoverHeader == entry.Category.Id;
            bool collapsed = _collapsedGroups.Contains(entry.Category.Id);
            Color accent = entry.Category.Color;
            Color panel = _mode == LibraryViewMode.List ? Theme.Blend(Theme.SurfaceAlt, accent, Theme.IsDark ? 10 : 7) : Theme.Background;
            if (hover) { panel = Theme.Blend(panel, Theme.Text, 4); }
            using (SolidBrush fill = new SolidBrush(panel)) { g.FillRectangle(fill, r); }
            using (Pen line = new Pen(Theme.Blend(panel, accent, 55), Theme.Sf(1f)))
            {
                g.DrawLine(line, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
            using (SolidBrush bar = new SolidBrush(accent))
            {
                g.FillRectangle(bar, r.Left, r.Top + Theme.S(8), Theme.S(4), r.Height - Theme.S(16));
            }

            int x = r.Left + Theme.S(14);
            int chev = Theme.S(16);
            Glyphs.Draw(g, collapsed ? Glyph.ChevronRight : Glyph.ChevronDown, new RectangleF(x, r.Top + (r.Height - chev) / 2f, chev, chev), Theme.Muted, Theme.Sf(1.6f));
            x += chev + Theme.S(8);
            // The name is measured so the count pill starts right after it instead of at a fixed
            // column.
            Size nameSize = TextRenderer.MeasureText(g, entry.Category.Name, Theme.Font(11f, FontStyle.Bold), Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, entry.Category.Name, Theme.Font(11f, FontStyle.Bold), new Rectangle(x, r.Top, nameSize.Width + Theme.S(4), r.Height), Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += nameSize.Width + Theme.S(10);

            string count = entry.GroupCount.ToString();
            Size countSize = TextRenderer.MeasureText(g, count, Theme.BadgeFont, Size.Empty, TextFormatFlags.NoPadding);
            // The pill is at least 24 px wide and grows with the digit count plus 12 px of
            // padding.
            Rectangle pill = new Rectangle(x, r.Top + (r.Height - Theme.S(20)) / 2, Math.Max(Theme.S(24), countSize.Width + Theme.S(12)), Theme.S(20));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Blend(panel, accent, 28), pill, pill.Height / 2f);
            g.SmoothingMode = SmoothingMode.None;
            TextRenderer.DrawText(g, count, Theme.BadgeFont, pill, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // While dragging, the header is outlined only for a header-only drop (no target item),
            // which is the drop onto a collapsed or empty group.
            if (_dragging && _dropCategoryId == entry.Category.Id && _dropTarget == null)
            {
                Theme.DrawRound(g, Theme.Accent, new RectangleF(r.Left + 1, r.Top + 1, r.Width - 3, r.Height - 3), Theme.Sf(4f), Theme.Sf(2f));
            }
        }

        // The note-mark predicate, checked right before each item is painted.
        internal Func<AppItem, bool> MemoMarkProvider { get; set; }

        /// <summary>
        /// Room kept after the name: the 15 px mark, a 4 px gap and 2 px spare.
        /// </summary>
        private int MemoMarkRoom { get { return Theme.S(15) + Theme.S(4) + Theme.S(2); } }

        private bool HasMemoMark(AppItem item)
        {
            Func<AppItem, bool> provider = MemoMarkProvider;
            // Without a provider, or for a null item, no mark is shown; otherwise the provider is
            // asked on each paint and tooltip.
            return provider != null && item != null && provider(item);
        }

        // A small rounded "M" mark after the name.
        private void PaintMemoMark(Graphics g, int left, int top)
        {
            Rectangle r = new Rectangle(left, top, Theme.S(15), Theme.S(15));
            // The smoothing mode is saved and restored, so callers keep their own setting.
            SmoothingMode previous = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Accent, new RectangleF(r.Left, r.Top, r.Width, r.Height), Theme.Sf(3f));
            g.SmoothingMode = previous;
            TextRenderer.DrawText(g, "M", Theme.Font(8f, FontStyle.Bold), r, Theme.AccentText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void PaintRow(Graphics g, Entry entry, Rectangle r)
        {
            // Draws the background, category bar, bottom rule, selection border and focus
            // rectangle, then each visible column cell at the positions LayoutColumns computed.
            AppItem item = entry.Item;
            bool selected = _selected.Contains(item);
            bool hover = object.ReferenceEquals(item, _hover) && !_dragging;
            Color accent = entry.Category.Color;

            // Fill priority is selection, then hover, then the category-tinted card color.
            Color fill = Theme.Tint(Theme.Card, accent);
            if (selected) { fill = Theme.Selection; }
            else if (hover) { fill = Theme.Blend(fill, Theme.Text, Theme.IsDark ? 5 : 4); }
            using (SolidBrush back = new SolidBrush(fill)) { g.FillRectangle(back, r); }
            using (SolidBrush bar = new SolidBrush(accent)) { g.FillRectangle(bar, r.Left, r.Top, Theme.S(3), r.Height); }
            using (Pen line = new Pen(Theme.Border))
            {
                g.DrawLine(line, r.Left, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
            if (selected)
            {
                using (Pen sel = new Pen(Theme.SelectionBorder))
                {
                    g.DrawRectangle(sel, r.Left + Theme.S(3), r.Top, r.Width - Theme.S(3) - 1, r.Height - 1);
                }
            }
            // The dotted focus rectangle appears only while the control itself has focus.
            if (object.ReferenceEquals(item, _focused) && Focused)
            {
                using (Pen focus = new Pen(Theme.Accent) { DashStyle = DashStyle.Dot })
                {
                    g.DrawRectangle(focus, r.Left + Theme.S(4), r.Top + 1, r.Width - Theme.S(6), r.Height - 3);
                }
            }

            foreach (Column c in _columns)
            {
                if (!c.Visible) { continue; }
                Rectangle cell = new Rectangle(c.Left, r.Top, c.Actual, r.Height);
                // Cell text is inset 8 px on the left and 14 px in total.
                Rectangle inner = new Rectangle(cell.Left + Theme.S(8), cell.Top, Math.Max(0, cell.Width - Theme.S(14)), cell.Height);
                switch (c.Key)
                {
                    case "check":
                        PaintCheckbox(g, new Rectangle(cell.Left + (cell.Width - Theme.S(18)) / 2, cell.Top + (cell.Height - Theme.S(18)) / 2, Theme.S(18), Theme.S(18)), selected, false, hover && _hoverPart == "check");
                        break;
                    case "icon":
                        PaintIcon(g, item, new Rectangle(cell.Left + (cell.Width - Theme.S(32)) / 2, cell.Top + (cell.Height - Theme.S(32)) / 2, Theme.S(32), Theme.S(32)));
                        break;
                    case "name":
                        string sub = item.SourceId;   // service rows: version lives in 현재 버전, not here (page.md §8.3)
                        // When narrow widths hide the folder column, the folder is appended to the
                        // second line after the source id so the path stays visible.
                        if (!FindColumn("folder").Visible && !string.IsNullOrWhiteSpace(item.FolderShown)) { sub = (string.IsNullOrWhiteSpace(sub) ? "" : sub + "  ·  ") + item.FolderShown; }
                        if (string.IsNullOrWhiteSpace(sub)) { sub = "-"; }
                        // a memo mark right after the name
                        Rectangle title = new Rectangle(inner.Left, r.Top + Theme.S(6), inner.Width, Theme.S(22));
                        bool memo = HasMemoMark(item);
                        // With a memo mark, the title box shrinks to the measured name width,
                        // while still leaving MemoMarkRoom, so the mark sits right after the text
                        // rather than at the cell's right edge.
                        if (memo) { title.Width = Math.Max(0, Math.Min(inner.Width - MemoMarkRoom, TextRenderer.MeasureText(g, item.Name ?? "", Theme.ItemTitleFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + 1)); }
                        TextRenderer.DrawText(g, item.Name, Theme.ItemTitleFont, title, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        if (memo) { PaintMemoMark(g, title.Right + Theme.S(4), title.Top + (title.Height - Theme.S(15)) / 2); }
                        TextRenderer.DrawText(g, sub, Theme.MetaFont, new Rectangle(inner.Left, r.Top + Theme.S(28), inner.Width, Theme.S(18)), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        break;
                    case "source":
                        UiKit.DrawTag(g, new Rectangle(inner.Left, inner.Top, inner.Width, inner.Height), SourceLabel(item.SourceType), UiKit.SourceColor(item.SourceType), Theme.BadgeFont);
                        break;
                    case "current":
                        bool fromDb0;
                        string cur = CurrentVersionShown(item, out fromDb0);
                        TextRenderer.DrawText(g, string.IsNullOrWhiteSpace(cur) ? "—" : cur, Theme.BodyFont, inner, string.IsNullOrWhiteSpace(cur) ? Theme.Muted : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        break;
                    case "latest":
                        AppStatus s = item.Status;
                        // For actionable statuses the latest version is drawn bold in the status
                        // color; otherwise it is plain text, or muted when blank.
                        bool strong = AppStatusInfo.IsActionable(s);
                        Color lcolor = strong ? StatusColor(s)
                            : (string.IsNullOrWhiteSpace(item.LatestVersion) ? Theme.Muted : Theme.Text);
                        TextRenderer.DrawText(g, string.IsNullOrWhiteSpace(item.LatestVersion) ? "—" : item.LatestVersion, strong ? Theme.BodyBoldFont : Theme.BodyFont, inner, lcolor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        break;
                    case "status":
                        PaintStatusPill(g, item, inner, false);
                        break;
                    case "category":
                        PaintCategoryChip(g, entry.Category, inner);
                        break;
                    case "folder":
                        // PathEllipsis cuts the middle of long paths so both the drive and the
                        // last folder stay readable; hovering the cell switches it from muted to
                        // full text color.
                        TextRenderer.DrawText(g, string.IsNullOrWhiteSpace(item.FolderShown) ? "—" : item.FolderShown, Theme.MetaFont, inner, hover && _hoverPart == "folder" ? Theme.Text : Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        break;
                }
            }
        }

        private void PaintCard(Graphics g, Entry entry, Rectangle r)
        {
            // Grid cards use the same fill priority as rows, and add a rounded outline whose
            // strength follows selection and hover.
            AppItem item = entry.Item;
            bool selected = _selected.Contains(item);
            bool hover = object.ReferenceEquals(item, _hover) && !_dragging;
            Color accent = entry.Category.Color;

            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = Theme.Tint(Theme.Card, accent);
            if (selected) { fill = Theme.Selection; }
            else if (hover) { fill = Theme.Blend(fill, Theme.Text, Theme.IsDark ? 5 : 3); }
            RectangleF rr = new RectangleF(r.Left + 0.5f, r.Top + 0.5f, r.Width - 1f, r.Height - 1f);
            float radius = Theme.Sf(6f);
            Theme.FillRound(g, fill, rr, radius);
            Theme.DrawRound(g, selected ? Theme.SelectionBorder : hover ? Theme.StrongBorder : Theme.Border, rr, radius, selected ? Theme.Sf(1.5f) : 1f);
            // The category bar is clipped to the rounded card shape, so it follows the left
            // corners instead of squaring them off.
            using (GraphicsPath clip = Theme.RoundRect(rr, radius))
            {
                Region saved = g.Clip;
                g.SetClip(clip, CombineMode.Intersect);
                using (SolidBrush bar = new SolidBrush(accent)) { g.FillRectangle(bar, r.Left, r.Top, Theme.S(4), r.Height); }
                g.Clip = saved;
            }
            if (object.ReferenceEquals(item, _focused) && Focused)
            {
                Theme.DrawRound(g, Theme.Accent, new RectangleF(r.Left + 2.5f, r.Top + 2.5f, r.Width - 5f, r.Height - 5f), radius - 1f, 1f);
            }
            g.SmoothingMode = SmoothingMode.None;

            Rectangle iconRect = new Rectangle(r.Left + Theme.S(16), r.Top + Theme.S(16), Theme.S(40), Theme.S(40));
            PaintIcon(g, item, iconRect);
            // Checkboxes appear on selected or hovered cards, and on every card once anything is
            // selected, so the selection state is visible across the wall.
            if (selected || hover || SelectedCount > 0) { PaintCheckbox(g, CardCheckRect(r), selected, false, hover && _hoverPart == "check"); }

            int textLeft = iconRect.Right + Theme.S(12);
            // Despite its name this is a width: the card's right edge minus the text start, with
            // 30 px kept free for the checkbox.
            int textRight = r.Right - textLeft - Theme.S(30);
            bool memo = HasMemoMark(item);
            int nameWidth = memo ? Math.Max(0, textRight - MemoMarkRoom) : textRight;
            TextRenderer.DrawText(g, item.Name, Theme.ItemTitleFont, new Rectangle(textLeft, r.Top + Theme.S(12), nameWidth, Theme.S(44)), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            if (memo)
            {
                // The mark sits right after the (at most 2-line) name — measured, not assumed.
                int nameWidthDrawn = TextRenderer.MeasureText(g, item.Name ?? "", Theme.ItemTitleFont, new Size(nameWidth, Theme.S(44)), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Width;
                PaintMemoMark(g, textLeft + Math.Min(nameWidth, nameWidthDrawn) + Theme.S(4), r.Top + Theme.S(12) + Theme.S(1));
            }

            Rectangle tag = UiKit.DrawTag(g, CardSourceRect(r), SourceLabel(item.SourceType), UiKit.SourceColor(item.SourceType), Theme.BadgeFont);
            // The category chip is shown only when ungrouped, because group headers already name
            // the category.
            if (!_grouped)
            {
                Rectangle chip = new Rectangle(tag.Right + Theme.S(8), tag.Top, r.Right - tag.Right - Theme.S(20), tag.Height);
                PaintCategoryChip(g, entry.Category, chip);
            }

            int footerTop = r.Bottom - Theme.S(38);
            using (Pen line = new Pen(Theme.Blend(fill, Theme.Border, 70)))
            {
                g.DrawLine(line, r.Left + Theme.S(12), footerTop, r.Right - Theme.S(12), footerTop);
            }
            Rectangle pillRect = CardStatusRect(r);
            PaintStatusPill(g, item, pillRect, true);

            Rectangle versions = CardVersionsRect(r);
            bool fromDbCard;
            string curShown = CurrentVersionShown(item, out fromDbCard);
            string cur = string.IsNullOrWhiteSpace(curShown) ? "—" : curShown;
            string latest = string.IsNullOrWhiteSpace(item.LatestVersion) ? "" : item.LatestVersion;
            // Shows "current › latest" only when the latest version is non-empty and differs from
            // the shown current version (case-insensitive); otherwise only the current value is
            // drawn. The current part gets at most half the width minus 10 px.
            if (latest.Length > 0 && !string.Equals(latest, cur, StringComparison.OrdinalIgnoreCase))
            {
                Size curSize = TextRenderer.MeasureText(g, cur, Theme.MetaFont, Size.Empty, TextFormatFlags.NoPadding);
                int curWidth = Math.Min(curSize.Width, versions.Width / 2 - Theme.S(10));
                TextRenderer.DrawText(g, cur, Theme.MetaFont, new Rectangle(versions.Left, versions.Top, curWidth, versions.Height), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                int arrowLeft = versions.Left + curWidth + Theme.S(4);
                Glyphs.Draw(g, Glyph.ChevronRight, new RectangleF(arrowLeft, versions.Top + (versions.Height - Theme.S(12)) / 2f, Theme.S(12), Theme.S(12)), Theme.Muted, Theme.Sf(1.4f));
                bool strongL = AppStatusInfo.IsActionable(item.Status);
                TextRenderer.DrawText(g, latest, strongL ? Theme.Font(9.5f, FontStyle.Bold) : Theme.MetaFont, new Rectangle(arrowLeft + Theme.S(16), versions.Top, Math.Max(0, versions.Right - arrowLeft - Theme.S(16)), versions.Height), strongL ? StatusColor(item.Status) : Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                TextRenderer.DrawText(g, cur, Theme.MetaFont, versions, Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Card part rectangles are shared by painting and HitPart, so hit areas and drawn parts
        /// stay aligned.
        /// </summary>
        private Rectangle CardCheckRect(Rectangle card) { return new Rectangle(card.Right - Theme.S(28), card.Top + Theme.S(10), Theme.S(18), Theme.S(18)); }
        private Rectangle CardSourceRect(Rectangle card) { return new Rectangle(card.Left + Theme.S(68), card.Top + Theme.S(58), Theme.S(110), Theme.S(22)); }
        private Rectangle CardStatusRect(Rectangle card) { return new Rectangle(card.Right - Theme.S(118), card.Bottom - Theme.S(36), Theme.S(104), Theme.S(34)); }
        private Rectangle CardVersionsRect(Rectangle card)
        {
            int versionsTop = card.Bottom - Theme.S(38);
            Rectangle pill = CardStatusRect(card);
            // The version line runs from the card's left padding to 20 px before the status pill,
            // down to the card bottom; a zero width hides it on very narrow cards.
            return new Rectangle(card.Left + Theme.S(16), versionsTop, Math.Max(0, pill.Left - card.Left - Theme.S(20)), card.Bottom - versionsTop);
        }

        /// <summary>
        /// Convenience overload for item checkboxes, which are never dimmed.
        /// </summary>
        private void PaintCheckbox(Graphics g, Rectangle r, bool isChecked, bool indeterminate, bool hover) { PaintCheckbox(g, r, isChecked, indeterminate, hover, false); }
        private void PaintCheckbox(Graphics g, Rectangle r, bool isChecked, bool indeterminate, bool hover, bool dimmed)
        {
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            RectangleF rf = new RectangleF(r.Left + 0.5f, r.Top + 0.5f, r.Width - 1f, r.Height - 1f);
            // Checked and indeterminate boxes are filled with the accent (muted when dimmed) and
            // marked with a check or a minus; unchecked boxes show only an outline, accent-colored
            // on hover.
            if (isChecked || indeterminate)
            {
                Theme.FillRound(g, dimmed ? Theme.Blend(Theme.Accent, Theme.SurfaceAlt, 55) : Theme.Accent, rf, Theme.Sf(3f));
                Glyphs.Draw(g, isChecked ? Glyph.Check : Glyph.Minus, new RectangleF(r.Left + Theme.S(2), r.Top + Theme.S(2), r.Width - Theme.S(4), r.Height - Theme.S(4)), Theme.AccentText, Theme.Sf(2f));
            }
            else
            {
                Theme.FillRound(g, dimmed ? Theme.SurfaceAlt : Theme.ControlBack, rf, Theme.Sf(3f));
                Theme.DrawRound(g, hover ? Theme.Accent : dimmed ? Theme.Border : Theme.StrongBorder, rf, Theme.Sf(3f), hover ? Theme.Sf(1.5f) : 1f);
            }
            g.SmoothingMode = old;
        }

        private void PaintIcon(Graphics g, AppItem item, Rectangle r)
        {
            Func<AppItem, Image> provider = IconProvider;
            // Uses the host's image scaled with high-quality bicubic interpolation; without one it
            // falls back to a tinted tile with the name's first letter.
            Image icon = provider == null ? null : provider(item);
            if (icon != null)
            {
                InterpolationMode oldMode = g.InterpolationMode;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.DrawImage(icon, r);
                g.InterpolationMode = oldMode;
                g.PixelOffsetMode = PixelOffsetMode.Default;
                return;
            }
            Color source = UiKit.SourceColor(item.SourceType);
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, Theme.Blend(Theme.Card, source, Theme.IsDark ? 26 : 16), r, Theme.Sf(7f));
            g.SmoothingMode = old;
            // A missing name shows "?". The initial is upper-cased with invariant rules, and the
            // font grows for tiles of 38 px and more.
            string initial = string.IsNullOrEmpty(item.Name) ? "?" : item.Name.Substring(0, 1).ToUpperInvariant();
            TextRenderer.DrawText(g, initial, Theme.Font(r.Height >= Theme.S(38) ? 15f : 12f, FontStyle.Bold), r, Theme.IsDark ? Theme.Blend(source, Color.White, 45) : Theme.Blend(source, Color.Black, 30), TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void PaintCategoryChip(Graphics g, CategoryInfo category, Rectangle r)
        {
            // Nothing is drawn for a missing category or a box under 20 px wide; otherwise a
            // colored dot and the muted name are shown.
            if (category == null || r.Width < Theme.S(20)) { return; }
            int dot = Theme.S(10);
            SmoothingMode old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush b = new SolidBrush(category.Color))
            {
                g.FillEllipse(b, r.Left, r.Top + (r.Height - dot) / 2f, dot, dot);
            }
            g.SmoothingMode = old;
            TextRenderer.DrawText(g, category.Name, Theme.MetaFont, new Rectangle(r.Left + dot + Theme.S(6), r.Top, r.Width - dot - Theme.S(6), r.Height), Theme.Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void PaintStatusPill(Graphics g, AppItem item, Rectangle r, bool alignRight)
        {
            AppStatus status = item.Status;
            // Non-managed rows show their own status text; managed rows use the status label
            // (short form on cards).
            string label = !item.IsManaged ? item.StatusText : (alignRight ? AppStatusInfo.ShortLabel(status) : AppStatusInfo.Label(status));
            UiKit.DrawPill(g, r, label, StatusColor(status), StatusGlyph(status), Theme.BadgeFont, alignRight);
        }

        public static Color StatusColor(AppStatus status)
        {
            // Shared by pills and the latest-version text. Statuses not listed here, such as
            // NoVersion, NeedsCheck or Cancelled, fall back to Theme.Info.
            switch (status)
            {
                case AppStatus.Latest: return Theme.Success;
                case AppStatus.UpdateAvailable: return Theme.Warning;
                case AppStatus.InstallNeeded: return Theme.Accent;
                case AppStatus.Checking: return Theme.Accent;
                case AppStatus.Failed: return Theme.Danger;
                case AppStatus.Reapply: return Theme.Accent;
                case AppStatus.Repair: return Theme.Warning;
                default: return Theme.Info;
            }
        }

        public static Glyph StatusGlyph(AppStatus status)
        {
            // Statuses not listed here fall back to a plain dot glyph.
            switch (status)
            {
                case AppStatus.Latest: return Glyph.Check;
                case AppStatus.UpdateAvailable: return Glyph.ArrowUp;
                case AppStatus.InstallNeeded: return Glyph.Download;
                case AppStatus.Checking: return Glyph.Refresh;
                case AppStatus.Failed: return Glyph.Error;
                case AppStatus.NoVersion: return Glyph.Minus;
                case AppStatus.Cancelled: return Glyph.Minus;
                case AppStatus.Reapply: return Glyph.Refresh;
                case AppStatus.Repair: return Glyph.Warning;
                case AppStatus.NeedsCheck: return Glyph.Info;
                default: return Glyph.Dot;
            }
        }

        public static string SourceLabel(string sourceType)
        {
            // Surrounding spaces are trimmed, so a blank or whitespace-only source type also takes
            // the default label.
            string s = (sourceType ?? "").Trim();
            if (s.Length == 0) { return "GitHub"; }        // a missing source type means GitHub
            return s;
        }

        private void PaintDropMarker(Graphics g)
        {
            // List mode draws a horizontal bar with a dot at the top or bottom edge of the target
            // row. Grid mode draws a vertical bar centered in the gap left or right of the target
            // card.
            if (_dropTarget == null) { return; }
            foreach (Entry e in _entries)
            {
                if (!object.ReferenceEquals(e.Item, _dropTarget)) { continue; }
                Rectangle r = ToClient(e.Bounds);
                int w = Theme.S(3);
                using (SolidBrush b = new SolidBrush(Theme.Accent))
                {
                    if (_mode == LibraryViewMode.List)
                    {
                        int y = _dropAfter ? r.Bottom - w / 2 : r.Top - w / 2;
                        g.FillRectangle(b, r.Left + Theme.S(8), y - 1, r.Width - Theme.S(16), w);
                        g.FillEllipse(b, r.Left + Theme.S(3), y - Theme.S(4), Theme.S(8), Theme.S(8));
                    }
                    else
                    {
                        int x = _dropAfter ? r.Right + CardGap / 2 : r.Left - CardGap / 2;
                        g.FillRectangle(b, x - w / 2, r.Top + Theme.S(4), w, r.Height - Theme.S(8));
                    }
                }
                break;
            }

            // dragged-item label near the pointer
            if (_mouseDownItem != null)
            {
                // The label gains a category-change note when the drop category differs from the
                // dragged item's own CategoryId.
                string label = _mouseDownItem.Name + (_dropCategoryId != null && _mouseDownItem.CategoryId != _dropCategoryId ? "  →  분류 변경" : "");
                Size ms = TextRenderer.MeasureText(g, label, Theme.BodyBoldFont, Size.Empty, TextFormatFlags.NoPadding);
                // The label sits just below and right of the pointer, sized to the measured text
                // plus 24 px.
                Rectangle tag = new Rectangle(_dragPoint.X + Theme.S(14), _dragPoint.Y + Theme.S(10), ms.Width + Theme.S(24), Theme.S(32));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Theme.FillRound(g, Color.FromArgb(235, Theme.SurfaceElevated), tag, Theme.Sf(5f));
                Theme.DrawRound(g, Theme.Accent, tag, Theme.Sf(5f), 1.5f);
                g.SmoothingMode = SmoothingMode.None;
                TextRenderer.DrawText(g, label, Theme.BodyBoldFont, tag, Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }

        private void PaintScrollbar(Graphics g)
        {
            // The track is filled with the view's background. The thumb is drawn as a rounded pill
            // that widens and darkens while hovered or dragged, and nothing is drawn when the
            // content fits.
            Rectangle track = ScrollbarTrack;
            using (SolidBrush back = new SolidBrush(_mode == LibraryViewMode.Grid ? Theme.Background : Theme.Card)) { g.FillRectangle(back, track); }
            Rectangle thumb = ScrollThumb;
            if (thumb.IsEmpty) { return; }
            int inset = _scrollHover || _mouseDownOnScrollbar ? Theme.S(2) : Theme.S(3);
            Rectangle pill = new Rectangle(thumb.Left + inset, thumb.Top + Theme.S(2), thumb.Width - inset * 2, thumb.Height - Theme.S(4));
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.FillRound(g, _scrollHover || _mouseDownOnScrollbar ? Theme.Blend(Theme.Card, Theme.Text, 45) : Theme.Blend(Theme.Card, Theme.Text, 25), pill, pill.Width / 2f);
            g.SmoothingMode = SmoothingMode.None;
        }
    }
}

/*
 * Draws a table of links grouped into collapsible categories, with checkbox selection, an "open"
 * badge per row, hover tooltips and vertical scrolling, all painted with GDI. SetItems stores the
 * items and the category lookup and drops selection entries whose item is gone. LayoutRows then
 * flattens items and category headers into _rows, with tops in content coordinates. OnPaint draws
 * the rows shifted by the scroll value and then the pinned column header. The mouse handlers map a
 * point back to a row through HitRow, and to a cell through HitPart, using the same Columns
 * geometry that painting uses. Selection is a set of item ids plus a Shift anchor, and changes to
 * it are reported through SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// 등록한 링크 목록 표 — 웹 뷰 없이 모든 칸을 Theme.S 로 직접 그리는 GDI 표입니다.
    /// </summary>
    internal sealed class LinkListView : Control, IThemedControl
    {
        /// <summary>체크를 바꿨을 때</summary>
        public event EventHandler SelectionChanged;
        /// <summary>배지를 눌렀을 때 — 브라우저 열기</summary>
        public event Action<LinkItem> OpenRequested;
        /// <summary>마우스 두 번 클릭</summary>
        public event Action<LinkItem> EditRequested;
        /// <summary>오른쪽 클릭 — 상위가 메뉴를 띄웁니다</summary>
        public event Action<LinkItem, Point> MenuRequested;

        /// <summary>안내 문구 — 0건일 때 바탕에 그림.</summary>
        public string EmptyText { get; set; }

        /// <summary>배지 칸을 비우고 두 번 클릭 편집을 막습니다.</summary>
        public bool ReadOnlyRows { get; set; }

        /// <summary>
        /// 모든 분류를 이 순서대로 항상 그림 — 0건도 헤더와 "(0)" 으로 남김. 이 화면의 목적이 "등록한 목록을
        /// 빠짐없이 보고 관리" 이므로 비어 있는 분류도 빼지 않고, 전체 분류(고정 분류 포함)를 지정 순서대로
        /// 보입니다. null 이면 등록된 분류만 그립니다.
        /// </summary>
        public List<CategoryInfo> FixedGroups { get; set; }

        /// <summary>비면 "이름"</summary>
        public string NameHeader { get; set; }
        /// <summary>비면 "버전"</summary>
        public string VersionHeader { get; set; }
        /// <summary>비면 "링크"</summary>
        public string LinkHeader { get; set; }

        /// <summary>
        /// Flattened display list that LayoutRows rebuilds; _hoverRow, HitRow and RowIndexOf all
        /// return indexes into this list.
        /// </summary>
        private readonly List<Row> _rows;
        /// <summary>
        /// Selected item ids, compared ordinally. Collapsing a group does not remove its ids here,
        /// so a selected id can exist without a row; the counting members skip such ids.
        /// </summary>
        private readonly HashSet<string> _selected;
        /// <summary>
        /// Category ids of folded groups. SetItems does not prune it, so a fold survives a reload
        /// of the items.
        /// </summary>
        private readonly HashSet<string> _collapsed;
        /// <summary>
        /// The scroll value is a pixel offset into the content, which includes the column-header
        /// band.
        /// </summary>
        private readonly VScrollBar _scroll;
        private readonly ToolTip _tip;
        private List<LinkItem> _items;
        private Func<LinkItem, CategoryInfo> _categoryOf;
        private bool _grouped;
        /// <summary>
        /// -1 means no row, -2 means the pinned column-header band, and any other value is an index
        /// into _rows.
        /// </summary>
        private int _hoverRow;
        /// <summary>
        /// One of the HitPart strings ("open", "check", "link", "name", "row"), or "" when the
        /// pointer is not over a link row.
        /// </summary>
        private string _hoverPart;
        /// <summary>
        /// The last text handed to the tooltip, kept so SetToolTip is only called when the text
        /// actually changes.
        /// </summary>
        private string _tipShown;
        /// <summary>
        /// Bottom of the last row in content coordinates; it already includes ColumnHeaderHeight
        /// because layout starts at that y.
        /// </summary>
        private int _contentHeight;

        /// <summary>
        /// Uses ModifiersOverride when one is set, otherwise the global Control.ModifierKeys, so
        /// the click handling can be driven without a real keyboard.
        /// </summary>
        private Keys HeldModifiers()
        {
            var fix = ModifiersOverride;
            return fix != null ? fix() : ModifierKeys;
        }

        // 쉬프트+클릭 범위 선택의 앵커 — 읽기 전용으로만 드러냅니다.
        internal string AnchorId { get { return _anchorId; } }
        /// <summary>
        /// Set by a plain click, a Ctrl-click, a checkbox click or a right-click that selects a
        /// row. SetItems clears it only when its item disappears; ClearSelection and SelectAll
        /// leave it in place.
        /// </summary>
        private string _anchorId;

        /// <summary>
        /// 체크 조작에서 "지금 눌린 수정키"를 어디서 읽을지. null 이면 ModifierKeys(전역 키보드)
        /// — Shift 로 범위 선택·Ctrl 로 개별 토글입니다.
        /// </summary>
        internal Func<Keys> ModifiersOverride { get; set; }

        /// <summary>
        /// Ids are compared ordinally, so ids that differ only in case count as different items and
        /// different categories.
        /// </summary>
        public LinkListView()
        {
            _rows = new List<Row>();
            _selected = new HashSet<string>(StringComparer.Ordinal);
            _collapsed = new HashSet<string>(StringComparer.Ordinal);
            _items = new List<LinkItem>();
            _grouped = true;
            _hoverRow = -1;
            _hoverPart = "";
            _tipShown = "";

            // UserPaint 로 기본 그리기를 끄고 모든 칸을 직접 그립니다.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            EmptyText = "등록한 링크가 없습니다. 왼쪽 '추가'의 '링크만 등록'에서 등록하세요.";
            // The SmallChange set here is replaced by RowHeight as soon as LayoutRows shows the
            // bar.
            _scroll = new VScrollBar { Dock = DockStyle.Right, Visible = false, SmallChange = 40 };
            // Offset reads the scroll value, so any change to it, from the bar, the keyboard or
            // the wheel, must trigger a repaint.
            _scroll.ValueChanged += (s, e) => Invalidate();
            Controls.Add(_scroll);
            _tip = UiKit.CreateToolTip();
            // The tooltip is not a child control, so it is disposed together with this control
            // here.
            Disposed += (s, e) => _tip.Dispose();
        }

        /// <summary>스타일 재적용</summary>
        public void ApplyTheme()
        {
            // Row and header heights come from Theme.S, so a theme or scale change needs a new
            // layout before repainting.
            BackColor = Theme.Background;
            LayoutRows();
            Invalidate();
        }

        /// <summary>
        /// These are recomputed on each access, so a scale change takes effect at the next
        /// LayoutRows without any cached values going stale.
        /// </summary>
        private int RowHeight { get { return Theme.S(40); } }
        private int HeaderHeight { get { return Theme.S(34); } }
        /// <summary>스크롤되지 않는 열 머리 높이</summary>
        private int ColumnHeaderHeight { get { return Theme.S(30); } }

        /// <summary>
        /// items 는 상위에서 복사본을 넘깁니다 — 여기서는 행 객체가 항목을 그대로 참조합니다.
        /// categoryOf 는 항목의 소속 분류를 돌려주는 함수입니다. null 이면 미분류로 그립니다.
        /// </summary>
        public void SetItems(List<LinkItem> items, Func<LinkItem, CategoryInfo> categoryOf, bool grouped)
        {
            // A null list becomes an empty list. A non-null list is kept by reference, so rows
            // point at the caller's LinkItem objects.
            _items = items ?? new List<LinkItem>();
            _categoryOf = categoryOf;
            _grouped = grouped;
            // 사라진 항목의 선택 잔여를 정리합니다.
            var shown = new HashSet<string>(StringComparer.Ordinal);
            foreach (var it in _items)
            {
                shown.Add(it.Id);
            }
            _selected.RemoveWhere(delegate (string id) { return !shown.Contains(id); });
            if (_anchorId != null && !shown.Contains(_anchorId))
            {
                _anchorId = null;
            }
            // The layout must be rebuilt before RaiseSelection, because listeners read
            // SelectedCount and ShownCount, which walk _rows.
            LayoutRows();
            Invalidate();
            // The event is raised even when nothing was pruned, so listeners can refresh their
            // counts after every reload.
            RaiseSelection();
        }

        public int SelectedCount
        {
            get
            {
                // Only ids that have a link row are counted. For example, three selected ids with
                // one of them inside a folded group gives 2.
                int n = 0;
                foreach (var row in _rows)
                {
                    if (!row.IsHeader && _selected.Contains(row.Link.Id))
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        public int ShownCount
        {
            get
            {
                // Counts link rows only, so items in folded groups and header rows are excluded.
                int n = 0;
                foreach (var row in _rows)
                {
                    if (!row.IsHeader)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>그룹 표시 중 해당 분류가 접혀 있는지</summary>
        public bool IsFolded(string categoryId)
        {
            // Returns false when grouping is off, even if the id is still stored in _collapsed.
            return _grouped && categoryId != null && _collapsed.Contains(categoryId);
        }

        /// <summary>체크한 항목의 복사본(펼쳐진 행만)</summary>
        public List<LinkItem> SelectedItems
        {
            get
            {
                // Results come out in display order, and each entry is a copy made by Copy(), so
                // callers can change them without touching the rows.
                var result = new List<LinkItem>();
                foreach (var row in _rows)
                {
                    if (!row.IsHeader && _selected.Contains(row.Link.Id))
                    {
                        result.Add(row.Link.Copy());
                    }
                }
                return result;
            }
        }

        /// <summary>전체 선택·해제 — 표시 중인 항목만</summary>
        public void SelectAll(bool on)
        {
            // Selecting adds only the shown rows, but clearing empties the whole set, including
            // ids hidden in folded groups.
            bool changed = false;
            if (on)
            {
                foreach (var row in _rows)
                {
                    if (!row.IsHeader)
                    {
                        // HashSet.Add returns false for ids already selected, so re-selecting an
                        // unchanged set raises no event.
                        changed |= _selected.Add(row.Link.Id);
                    }
                }
            }
            else if (_selected.Count > 0)
            {
                _selected.Clear();
                changed = true;
            }
            if (changed)
            {
                Invalidate();
                RaiseSelection();
            }
        }

        public void ClearSelection()
        {
            // Nothing happens, and no event is raised, when the selection is already empty. The
            // anchor is kept either way.
            if (_selected.Count == 0)
            {
                return;
            }
            _selected.Clear();
            Invalidate();
            RaiseSelection();
        }

        private void RaiseSelection()
        {
            // The delegate is copied to a local before the null check, so the check and the call
            // use the same value.
            var ev = SelectionChanged;
            if (ev != null)
            {
                ev(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// 펼쳐진 그룹만 행을 만듭니다 — 접으면 같은 카테고리의 행을 더 만들지 않습니다.
        /// 접혀도 머리의 건수는 _items 에서 그대로 셉니다.
        /// </summary>
        private void LayoutRows()
        {
            _rows.Clear();
            // Rows start below the pinned column header, so a row's Top equals its on-screen y
            // when the scroll value is 0.
            int y = ColumnHeaderHeight;
            // 그룹 건수는 한 번에 세어 머리를 그릴 때 넘깁니다.
            string last = null;
            // Counts are taken from all items, not from the rows built below, so a folded header
            // still shows its full "(n)".
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            if (_grouped)
            {
                foreach (var it in _items)
                {
                    var id = CategoryId(it);
                    int c;
                    counts.TryGetValue(id, out c);
                    counts[id] = c + 1;
                }
            }
            // 전체 분류를 지정 순서대로 — 항목이 없어도 머리·"(0)" 을 그립니다.
            var fixedGroups = FixedGroups;
            // Only the listed categories are drawn, in list order. An item whose category id
            // matches none of them gets no row, and a listed category with no items still gets a
            // header with a count of 0.
            if (_grouped && fixedGroups != null)
            {
                foreach (var cat in fixedGroups)
                {
                    int n;
                    counts.TryGetValue(cat.Id, out n);
                    // Row bounds store only Top and Height. Width comes from RowWidth at paint and
                    // hit time, so a width change needs no new row layout.
                    _rows.Add(new Row { IsHeader = true, Category = cat, GroupCount = n, Bounds = new Rectangle(0, y, 0, HeaderHeight) });
                    y += HeaderHeight;
                    // A folded group keeps its header but gets no item rows, so its items cannot
                    // be hit, painted or reached by a range selection.
                    if (_collapsed.Contains(cat.Id))
                    {
                        continue;
                    }
                    // This scans every item once for each listed group, and items keep their order
                    // from _items within each group.
                    foreach (var it in _items)
                    {
                        if (!string.Equals(CategoryId(it), cat.Id, StringComparison.Ordinal))
                        {
                            continue;
                        }
                        _rows.Add(new Row { Link = it, Bounds = new Rectangle(0, y, 0, RowHeight) });
                        y += RowHeight;
                    }
                }
            }
            else
            {
                // This path starts a new header whenever the category id differs from the previous
                // item's id, so it expects items already ordered by category. An interleaved
                // category would get one header per run, each showing the total count.
                foreach (var it in _items)
                {
                    if (_grouped)
                    {
                        var id = CategoryId(it);
                        if (last == null || !string.Equals(last, id, StringComparison.Ordinal))
                        {
                            last = id;
                            // counts[id] is always present here, because when grouping is on the
                            // counting loop above visits every item.
                            _rows.Add(new Row { IsHeader = true, Category = CategoryOf(it), GroupCount = counts[id], Bounds = new Rectangle(0, y, 0, HeaderHeight) });
                            y += HeaderHeight;
                        }
                        if (_collapsed.Contains(id))
                        {
                            continue;
                        }
                    }
                    // With grouping off, each item becomes exactly one row and no headers are
                    // created.
                    _rows.Add(new Row { Link = it, Bounds = new Rectangle(0, y, 0, RowHeight) });
                    y += RowHeight;
                }
            }
            _contentHeight = y;
            // At least 1, so a control with zero height (for example a minimized one) still gets a
            // valid LargeChange.
            var view = Math.Max(1, ClientSize.Height);
            bool need = _contentHeight > view;
            _scroll.Visible = need;
            if (need)
            {
                // The highest value a user can reach is Maximum - LargeChange + 1. For example,
                // content 1000 and view 400 give 601, and a stale value above that is pulled back
                // when the list shrinks.
                _scroll.Maximum = _contentHeight;
                _scroll.LargeChange = view;
                _scroll.SmallChange = RowHeight;
                if (_scroll.Value > _contentHeight - view + 1)
                {
                    _scroll.Value = Math.Max(0, _contentHeight - view + 1);
                }
            }
            else if (_scroll.Value != 0)
            {
                _scroll.Value = 0;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The height decides whether the scrollbar is needed and sets LargeChange, so every
            // resize triggers a new layout.
            LayoutRows();
        }

        /// <summary>
        /// Ignores any leftover value while the bar is hidden, so content then always starts at y =
        /// 0.
        /// </summary>
        private int Offset { get { return _scroll.Visible ? _scroll.Value : 0; } }
        /// <summary>
        /// Width available to the cells; it shrinks by the scrollbar's width while the bar is
        /// visible.
        /// </summary>
        private int RowWidth { get { return ClientSize.Width - (_scroll.Visible ? _scroll.Width : 0); } }

        private CategoryInfo CategoryOf(LinkItem item)
        {
            // Without a lookup, or when the lookup returns null, a new "uncategorized" placeholder
            // is made. Matching uses only the Id, so the fresh instances still group together.
            var cat = _categoryOf == null ? null : _categoryOf(item);
            return cat ?? new CategoryInfo { Id = "uncategorized", Name = "미분류", Color = Color.FromArgb(0x80, 0x8A, 0x96), Order = int.MaxValue };
        }

        private string CategoryId(LinkItem item)
        {
            return CategoryOf(item).Id;
        }

        private void Columns(int width, out Rectangle check, out Rectangle name, out Rectangle version, out Rectangle link, out Rectangle open, Rectangle row)
        {
            // Cells run left to right: checkbox, name, version, link, then the open badge pinned
            // to the right edge. For example, with Theme.S leaving values unchanged and a width of
            // 800: version = 100, fill = 560, name = 224 and link = 336, which puts the badge at x
            // = 726.
            int pad = Theme.S(10);
            int checkW = Theme.S(36);
            // 배지 칸은 오른쪽 고정 — ReadOnlyRows 면 0
            int openW = ReadOnlyRows ? 0 : Theme.S(64);
            int versionW = Math.Min(Theme.S(130), Math.Max(Theme.S(70), width / 8));
            int fill = Math.Max(0, width - checkW - openW - versionW - pad * 4);
            // The name never gets narrower than 110 scaled pixels, even when fill is smaller, so a
            // narrow table squeezes the link cell down to 0 first.
            int nameW = Math.Max(Theme.S(110), Math.Min(Theme.S(320), fill * 2 / 5));
            int linkW = Math.Max(0, fill - nameW);
            int x = row.Left;
            check = new Rectangle(x, row.Top, checkW, row.Height);
            x += checkW;
            name = new Rectangle(x, row.Top, nameW, row.Height);
            x += nameW + pad;
            version = new Rectangle(x, row.Top, versionW, row.Height);
            x += versionW + pad;
            link = new Rectangle(x, row.Top, linkW, row.Height);
            x += linkW + pad;
            // The badge starts at whichever is larger, the end of the link cell or its
            // right-aligned position. It is 26 scaled pixels tall, centered in the row, and has a
            // width of 0 when rows are read-only.
            open = new Rectangle(Math.Max(x, width - openW - pad), row.Top + (row.Height - Theme.S(26)) / 2, openW, Theme.S(26));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Background);
            int width = RowWidth;
            int top = Offset;
            // The empty hint appears only when there are no items and no fixed headers would be
            // drawn; with FixedGroups and grouping on, the "(0)" headers fill the view instead.
            if (_items.Count == 0 && (FixedGroups == null || !_grouped))
            {
                TextRenderer.DrawText(g, EmptyText ?? "", Theme.BodyFont, new Rectangle(Theme.S(16), ColumnHeaderHeight + Theme.S(24), Math.Max(10, width - Theme.S(32)), Theme.S(60)), Theme.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var r = new Rectangle(0, row.Bounds.Top - top, width, row.Bounds.Height);
                // Rows completely hidden under the column header or below the bottom edge are
                // skipped.
                if (r.Bottom < ColumnHeaderHeight || r.Top > ClientSize.Height)
                {
                    continue;
                }
                if (row.IsHeader)
                {
                    PaintHeader(g, row, r);
                }
                else
                {
                    PaintRow(g, row, r, i == _hoverRow);
                }
            }
            // The column header is painted last, so it covers any row scrolled partly underneath
            // it.
            PaintColumnHeader(g, width);
        }

        /// <summary>
        /// 스크롤되지 않는 열 머리 — 체크박스는 전체 선택·해제(표시 중인 항목 기준, 일부만 골라지면 반 표시).
        /// </summary>
        private void PaintColumnHeader(Graphics g, int width)
        {
            var r = new Rectangle(0, 0, width, ColumnHeaderHeight);
            using (var back = new SolidBrush(Theme.SurfaceAlt))
            {
                g.FillRectangle(back, r);
            }
            using (var line = new Pen(Theme.Border))
            {
                g.DrawLine(line, 0, r.Bottom - 1, width, r.Bottom - 1);
            }
            Rectangle check, name, version, link, open;
            Columns(width, out check, out name, out version, out link, out open, r);
            int shown = ShownCount, sel = SelectedCount;
            // Uses the shown counts: "all" needs at least one shown row, with every shown row
            // selected, and "part" shows a dash when only some are selected.
            bool all = shown > 0 && sel == shown, part = sel > 0 && !all;
            // The header checkbox is highlighted whenever the pointer is anywhere in the header
            // band (_hoverRow is -2), not only over the box itself.
            PaintCheckbox(g, CenterBox(check), all, part, _hoverRow == -2);
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, NameHeader ?? "이름", Theme.MetaFont, name, Theme.Muted, flags);
            TextRenderer.DrawText(g, VersionHeader ?? "버전", Theme.MetaFont, version, Theme.Muted, flags);
            // The header label is skipped when the link column is 30 scaled pixels or narrower,
            // which is the same threshold the rows use.
            if (link.Width > Theme.S(30))
            {
                TextRenderer.DrawText(g, LinkHeader ?? "링크", Theme.MetaFont, link, Theme.Muted, flags);
            }
        }

        private void PaintHeader(Graphics g, Row row, Rectangle r)
        {
            var tint = row.Category.Color;
            using (var back = new SolidBrush(Theme.Tint(Theme.SurfaceAlt, tint)))
            {
                g.FillRectangle(back, r);
            }
            using (var band = new SolidBrush(tint))
            {
                g.FillRectangle(band, 0, r.Top, Theme.S(4), r.Height);
            }
            // The chevron reads _collapsed directly, while the count comes from GroupCount, which
            // was computed at layout time.
            bool collapsed = _collapsed.Contains(row.Category.Id);
            // 접힘 화살표
            Glyphs.Draw(g, collapsed ? Glyph.ChevronRight : Glyph.ChevronDown, new RectangleF(Theme.S(12), r.Top + (r.Height - Theme.S(14)) / 2f, Theme.S(14), Theme.S(14)), Theme.Muted, Theme.Sf(1.6f));
            TextRenderer.DrawText(g, row.Category.Name + "  (" + row.GroupCount + ")", Theme.BodyBoldFont, new Rectangle(Theme.S(34), r.Top, Math.Max(10, r.Width - Theme.S(44)), r.Height), Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            using (var line = new Pen(Theme.Border))
            {
                g.DrawLine(line, 0, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
        }

        private void PaintRow(Graphics g, Row row, Rectangle r, bool hover)
        {
            var item = row.Link;
            bool selected = _selected.Contains(item.Id);
            var cat = CategoryOf(item);
            // Selected wins over hover, and hover wins over the category-tinted card color.
            var back = selected ? Theme.Selection : (hover ? Theme.Hover : Theme.Tint(Theme.Card, cat.Color));
            using (var brush = new SolidBrush(back))
            {
                g.FillRectangle(brush, r);
            }
            using (var band = new SolidBrush(cat.Color))
            {
                g.FillRectangle(band, 0, r.Top, Theme.S(3), r.Height);
            }
            using (var line = new Pen(selected ? Theme.SelectionBorder : Theme.Border))
            {
                g.DrawLine(line, 0, r.Bottom - 1, r.Right, r.Bottom - 1);
            }
            Rectangle check, name, version, link, open;
            Columns(r.Width, out check, out name, out version, out link, out open, r);
            // The row checkbox is highlighted only when the pointer is over the check cell of this
            // hovered row.
            PaintCheckbox(g, CenterBox(check), selected, false, hover && _hoverPart == "check");
            var flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
            TextRenderer.DrawText(g, item.Name, Theme.BodyBoldFont, name, Theme.Text, flags);
            // An empty version is drawn as a muted "-".
            TextRenderer.DrawText(g, item.Version.Length > 0 ? item.Version : "-", Theme.BodyFont, version, item.Version.Length > 0 ? Theme.Text : Theme.Muted, flags);
            if (link.Width > Theme.S(30))
            {
                // The character budget is about the link width divided by 7 scaled pixels, with a
                // minimum of 12. For example, a 336-pixel cell allows 48 characters.
                TextRenderer.DrawText(g, LinkStore.ShortDisplay(item.Url, Math.Max(12, link.Width / Math.Max(1, Theme.S(7)))), Theme.BodyFont, link, hover && _hoverPart == "link" ? Theme.Accent : Theme.Muted, flags);
            }
            // Read-only rows draw no badge, which matches the zero badge width in Columns and the
            // skipped "open" hit test.
            if (ReadOnlyRows)
            {
                return;
            }
            bool hoverOpen = hover && _hoverPart == "open";
            Theme.FillRound(g, hoverOpen ? Theme.AccentHover : Theme.ButtonBack, open, Theme.Sf(5));
            Theme.DrawRound(g, hoverOpen ? Theme.Accent : Theme.StrongBorder, new RectangleF(open.Left + 0.5f, open.Top + 0.5f, open.Width - 1, open.Height - 1), Theme.Sf(5), 1);
            TextRenderer.DrawText(g, "열기", Theme.BodyFont, open, hoverOpen ? Theme.AccentText : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        private Rectangle CenterBox(Rectangle cell)
        {
            int box = Theme.S(16);
            // A 16-pixel box centered in the cell; it is used for both the header checkbox and the
            // row checkboxes.
            return new Rectangle(cell.Left + (cell.Width - box) / 2, cell.Top + (cell.Height - box) / 2, box, box);
        }

        private static void PaintCheckbox(Graphics g, Rectangle r, bool isChecked, bool indeterminate, bool hover)
        {
            // The caller's smoothing mode is saved and restored at the end, so the text and lines
            // drawn afterwards are not antialiased.
            var smooth = g.SmoothingMode;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The half-pixel inset keeps a 1-pixel outline on whole device pixels inside r.
            var box = new RectangleF(r.Left + 0.5f, r.Top + 0.5f, r.Width - 1, r.Height - 1);
            if (isChecked || indeterminate)
            {
                Theme.FillRound(g, Theme.Accent, box, Theme.Sf(3));
                Glyphs.Draw(g, isChecked ? Glyph.Check : Glyph.Minus, new RectangleF(r.Left + Theme.S(2), r.Top + Theme.S(2), r.Width - Theme.S(4), r.Height - Theme.S(4)), Theme.AccentText, Theme.Sf(2));
            }
            else
            {
                Theme.FillRound(g, Theme.ControlBack, box, Theme.Sf(3));
                // Hover affects only an unchecked box, giving it an accent-colored, thicker
                // border.
                Theme.DrawRound(g, hover ? Theme.Accent : Theme.StrongBorder, box, Theme.Sf(3), hover ? Theme.Sf(1.5f) : 1);
            }
            g.SmoothingMode = smooth;
        }

        /// <summary>좌표를 행 인덱스로 (-1 없음, -2 머리 고정 영역)</summary>
        private int HitRow(Point p)
        {
            // The pinned band is checked before any rows, so a row scrolled beneath it cannot be
            // hit. A negative y, which can occur while the mouse is captured, returns -1.
            if (p.Y < ColumnHeaderHeight)
            {
                return p.Y >= 0 ? -2 : -1;
            }
            // Converts a view y to a content y so it can be compared with the rows' Tops. Points
            // below the last row fall through and return -1.
            int y = p.Y + Offset;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (y >= _rows[i].Bounds.Top && y < _rows[i].Bounds.Bottom)
                {
                    return i;
                }
            }
            return -1;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            var k = keyData & Keys.KeyCode;
            // Without this, the arrow and page keys would be handled as navigation keys and never
            // reach OnKeyDown.
            if (k == Keys.Up || k == Keys.Down || k == Keys.PageUp || k == Keys.PageDown)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// 키보드: Ctrl+A = 표시 항목 전체 선택 · 방향키·PageUp/PageDown = 스크롤.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Ctrl+A works even when no scrolling is needed.
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelectAll(true);
                e.Handled = true;
                return;
            }
            if (!_scroll.Visible)
            {
                return;
            }
            // Down and Up move one RowHeight, PageDown and PageUp move one LargeChange (one view
            // height), and any other key gives 0.
            int step = e.KeyCode == Keys.Down ? RowHeight : e.KeyCode == Keys.Up ? -RowHeight : e.KeyCode == Keys.PageDown ? _scroll.LargeChange : e.KeyCode == Keys.PageUp ? -_scroll.LargeChange : 0;
            if (step != 0)
            {
                // The same reachable maximum as in LayoutRows applies. Arrows move one row and
                // PageUp/PageDown move one view height.
                int max = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
                _scroll.Value = Math.Max(0, Math.Min(max, _scroll.Value + step));
                e.Handled = true;
            }
        }

        private string HitPart(int rowIndex, Point p)
        {
            // Headers and out-of-range indexes have no parts and return "".
            if (rowIndex < 0 || rowIndex >= _rows.Count || _rows[rowIndex].IsHeader)
            {
                return "";
            }
            var row = _rows[rowIndex];
            // The rectangle is built exactly as OnPaint builds it, so hit areas line up with the
            // cells as drawn.
            var r = new Rectangle(0, row.Bounds.Top - Offset, RowWidth, row.Bounds.Height);
            Rectangle check, name, version, link, open;
            Columns(r.Width, out check, out name, out version, out link, out open, r);
            // The badge only counts when rows are not read-only. The version cell and the gaps
            // between cells fall through to "row".
            if (!ReadOnlyRows && open.Contains(p))
            {
                return "open";
            }
            if (check.Contains(p))
            {
                return "check";
            }
            if (link.Contains(p))
            {
                return "link";
            }
            if (name.Contains(p))
            {
                return "name";
            }
            return "row";
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitRow(e.Location);
            string part = hit >= 0 ? HitPart(hit, e.Location) : "";
            // Repaints and updates the cursor only when the hovered row or part changes, not on
            // every pixel of movement.
            if (hit != _hoverRow || part != _hoverPart)
            {
                _hoverRow = hit;
                _hoverPart = part;
                Cursor = part == "open" ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            string tip = "";
            if (hit >= 0 && !_rows[hit].IsHeader)
            {
                var item = _rows[hit].Link;
                if (part == "link")
                {
                    // Link and name tooltips depend on the item under the pointer, while the badge
                    // tooltip is fixed text.
                    tip = LinkStore.TooltipText(item.Url, 56, 3);
                }
                else if (part == "open")
                {
                    tip = "기본 브라우저에서 엽니다";
                }
                else if (part == "name")
                {
                    tip = item.Name + (item.Version.Length > 0 ? "  ·  " + item.Version : "");
                }
            }
            // SetToolTip is called only when the text differs, so the tooltip is not reset on
            // every mouse move.
            if (!string.Equals(tip, _tipShown, StringComparison.Ordinal))
            {
                _tipShown = tip;
                _tip.SetToolTip(this, tip);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hoverRow = -1;
            _hoverPart = "";
            // Hover state is always reset on leave, but the tooltip text is cleared only if one
            // was shown.
            if (_tipShown.Length > 0)
            {
                _tipShown = "";
                _tip.SetToolTip(this, "");
            }
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so that Ctrl+A and the scroll keys are received after a click.
            Focus();
            int hit = HitRow(e.Location);
            if (e.Button == MouseButtons.Right)
            {
                // A right-click on an unselected row replaces the selection with that row, while a
                // right-click on a selected row keeps a multi-selection. Headers and empty space
                // pass null to the menu.
                LinkItem right = hit >= 0 && !_rows[hit].IsHeader ? _rows[hit].Link : null;
                if (right != null && !_selected.Contains(right.Id))
                {
                    _selected.Clear();
                    _selected.Add(right.Id);
                    _anchorId = right.Id;
                    Invalidate();
                    RaiseSelection();
                }
                var menu = MenuRequested;
                if (menu != null)
                {
                    menu(right, e.Location);
                }
                return;
            }
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            if (hit == -2)
            {
                Rectangle check, name, version, link, open;
                // The header checkbox is located with the same Columns geometry, applied to the
                // header band's rectangle.
                Columns(RowWidth, out check, out name, out version, out link, out open, new Rectangle(0, 0, RowWidth, ColumnHeaderHeight));
                if (check.Contains(e.Location))
                {
                    bool all = ShownCount > 0 && SelectedCount == ShownCount;
                    SelectAll(!all);
                }
                return;
            }
            if (hit < 0)
            {
                return;
            }
            var row = _rows[hit];
            if (row.IsHeader)
            {
                string catId = row.Category.Id;
                // Clicking a header toggles the fold. The event is raised because folding changes
                // ShownCount and SelectedCount without changing _selected.
                if (!_collapsed.Remove(catId))
                {
                    _collapsed.Add(catId);
                }
                LayoutRows();
                Invalidate();
                RaiseSelection();
                return;
            }
            string part = HitPart(hit, e.Location);
            var keys = HeldModifiers();
            bool ctrl = (keys & Keys.Control) == Keys.Control;
            bool shift = (keys & Keys.Shift) == Keys.Shift;
            string id = row.Link.Id;
            if (part == "open" && !ctrl && !shift)
            {
                var open = OpenRequested;
                // Fires only on the first click, so the second press of a double-click does not
                // open the link again. The return also means the badge never changes the
                // selection.
                if (open != null && e.Clicks == 1)
                {
                    open(row.Link.Copy());
                }
                return;
            }
            // The checkbox toggles the row no matter which modifiers are held, and makes the row
            // the new anchor.
            if (part == "check")
            {
                if (!_selected.Remove(id))
                {
                    _selected.Add(id);
                }
                _anchorId = id;
                Invalidate();
                RaiseSelection();
                return;
            }
            // The first press of the double-click has already selected the row, so edit requests
            // arrive with that row selected.
            if (e.Clicks >= 2 && !ctrl && !shift && !ReadOnlyRows)
            {
                var edit = EditRequested;
                if (edit != null)
                {
                    edit(row.Link.Copy());
                }
                return;
            }
            // Shift without an anchor falls through to the Ctrl or plain branches below.
            // Ctrl+Shift adds the range to the current selection.
            if (shift && _anchorId != null)
            {
                SelectRange(_anchorId, id, ctrl);
            }
            else if (ctrl)
            {
                if (!_selected.Remove(id))
                {
                    _selected.Add(id);
                }
                _anchorId = id;
            }
            else
            {
                _selected.Clear();
                _selected.Add(id);
                _anchorId = id;
            }
            Invalidate();
            RaiseSelection();
        }

        private int RowIndexOf(string id)
        {
            if (id == null)
            {
                return -1;
            }
            for (int i = 0; i < _rows.Count; i++)
            {
                // Linear scan. Items in folded groups have no row, so their ids return -1.
                if (!_rows[i].IsHeader && string.Equals(_rows[i].Link.Id, id, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1; // 접힌 그룹 안의 항목은 행이 없어 범위에 들어가지 않습니다
        }

        private void SelectRange(string fromId, string toId, bool additive)
        {
            int a = RowIndexOf(fromId), b = RowIndexOf(toId);
            // When either end has no row, the selection is left untouched, but the caller still
            // repaints and raises the event.
            if (a < 0 || b < 0)
            {
                return;
            }
            if (!additive)
            {
                _selected.Clear();
            }
            // For example, with the anchor at index 2 and a click at 6, every link row from 2
            // through 6 is selected and any header in between is skipped. The anchor stays put, so
            // a later Shift-click pivots on the same row.
            for (int i = Math.Min(a, b); i <= Math.Max(a, b); i++)
            {
                if (!_rows[i].IsHeader)
                {
                    _selected.Add(_rows[i].Link.Id);
                }
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (!_scroll.Visible)
            {
                return;
            }
            int max = Math.Max(0, _scroll.Maximum - _scroll.LargeChange + 1);
            // Math.Sign makes each wheel event scroll three rows, whatever the delta size. For
            // example, with RowHeight 40, one notch moves 120 pixels.
            int next = _scroll.Value - Math.Sign(e.Delta) * RowHeight * 3;
            _scroll.Value = Math.Max(0, Math.Min(max, next));
        }

        /// <summary>그려질 한 줄 — 분류 머리 또는 링크 항목</summary>
        private sealed class Row
        {
            /// <summary>
            /// Header rows set Category and GroupCount, while link rows set only Link. Bounds holds
            /// the Top and Height in content coordinates and leaves the width at 0.
            /// </summary>
            public bool IsHeader;
            public CategoryInfo Category;
            public int GroupCount;
            public LinkItem Link;
            public Rectangle Bounds;
        }
    }
}

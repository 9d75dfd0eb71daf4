/*
 * Draws a vertical navigation rail of icon-and-label items and reports the chosen item's key
 * through NavigateRequested. Items are laid out as a top stack and a bottom stack whenever they
 * are added, the control is resized or the theme is reapplied. The mouse tracks hover for
 * highlighting and tooltips, and Up, Down, Enter and Space move a focus index and activate items.
 * Clicking never changes ActiveKey itself, so the host must set ActiveKey for the highlight and
 * accent bar to move.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    // 좌측 아이콘 레일. 메뉴 추가는 AddItem 호출 한 줄로 끝난다.
    internal sealed class NavRail : Control, IThemedControl
    {
        /// <summary>
        /// Add order sets both the display order and the indices used by _hover and _focus; -1 in
        /// those fields means no item.
        /// </summary>
        private readonly List<Item> _items;
        private readonly ToolTip _tip;
        private string _active;
        private int _hover;
        private int _focus;

        public NavRail()
        {
            _items = new List<Item>();
            _tip = UiKit.CreateToolTip();
            _active = "";
            _hover = -1;
            _focus = -1;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Width = Theme.S(68);
            Dock = DockStyle.Left;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.PageTabList;
            AccessibleName = "주 메뉴";
            // The tooltip belongs to this control and is disposed along with it.
            Disposed += delegate { _tip.Dispose(); };
        }

        public event Action<string> NavigateRequested;

        public void AddItem(string key, string label, string tooltip, Glyph glyph, bool bottom)
        {
            _items.Add(new Item { Key = key, Label = label, Tooltip = tooltip, Glyph = glyph, Bottom = bottom });
            LayoutItems();
            Invalidate();
        }

        /// <summary>
        /// Returns a new list each time, so changing it does not affect the rail.
        /// </summary>
        public IList<string> Keys
        {
            get
            {
                var keys = new List<string>();
                foreach (var item in _items) keys.Add(item.Key);
                return keys;
            }
        }

        public string ActiveKey
        {
            get { return _active; }
            // Null is stored as an empty string, so comparisons with item keys never see null.
            set { _active = value ?? ""; Invalidate(); }
        }

        /// <summary>
        /// Updates every item with that key and repaints only when a value actually changes. A zero
        /// or negative count hides the badge, since painting shows badges only above zero.
        /// </summary>
        public void SetBadge(string key, int value)
        {
            foreach (var item in _items)
            {
                if (item.Key == key && item.Badge != value)
                {
                    item.Badge = value;
                    Invalidate();
                }
            }
        }

        public void ApplyTheme()
        {
            // Recomputes the scaled width and layout, since Theme.S can return new sizes when the
            // theme is reapplied.
            Width = Theme.S(68);
            LayoutItems();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutItems();
        }

        /// <summary>
        /// Bottom items are placed from last to first, each one slot higher, so they still read in
        /// add order from top to bottom. Top items have a 2-scaled-pixel gap between them. At scale
        /// 1 they start at y 8, 72 and 136.
        /// </summary>
        private void LayoutItems()
        {
            int itemHeight = Theme.S(62);
            int top = Theme.S(8);
            int bottom = Height - Theme.S(8);
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (!_items[i].Bottom) continue;
                bottom -= itemHeight;
                _items[i].Bounds = new Rectangle(0, bottom, Width, itemHeight);
            }
            foreach (var item in _items)
            {
                if (item.Bottom) continue;
                item.Bounds = new Rectangle(0, top, Width, itemHeight);
                top += itemHeight + Theme.S(2);
            }
        }

        /// <summary>
        /// Returns the first item containing the point, or -1 for gaps and empty space.
        /// </summary>
        private int HitTest(Point p)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Bounds.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int hover = HitTest(e.Location);
            if (hover != _hover)
            {
                _hover = hover;
                Invalidate();
                // The tooltip is reset only when the hovered index changes, so it is not restarted
                // on every mouse move; an empty string clears it over gaps.
                _tip.SetToolTip(this, hover >= 0 ? _items[hover].Tooltip : "");
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            int hit = HitTest(e.Location);
            if (hit >= 0)
            {
                // Moves keyboard focus to the clicked item, so arrow keys continue from there.
                _focus = hit;
                Invalidate();
                Raise(_items[hit].Key);
            }
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Marking Up and Down as input keys delivers them to OnKeyDown instead of letting them
        /// move focus to other controls.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case System.Windows.Forms.Keys.Up:
                case System.Windows.Forms.Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (_items.Count == 0) return;
            // Without a prior focus, starts from the active item, or from item 0 when the active
            // key matches no item.
            if (_focus < 0) _focus = Math.Max(0, IndexOf(_active));
            if (e.KeyCode == System.Windows.Forms.Keys.Down)
            {
                _focus = (_focus + 1) % _items.Count;
                Invalidate();
                e.Handled = true;
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Up)
            {
                // Adding the count before the modulo keeps the index non-negative. With 5 items,
                // Up from 0 gives (0 + 5 - 1) % 5 = 4, which wraps to the last item.
                _focus = (_focus + _items.Count - 1) % _items.Count;
                Invalidate();
                e.Handled = true;
            }
            else if (e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Space)
            {
                Raise(_items[_focus].Key);
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        // 탭 단위 포커스 — 아이템 간 이동은 화살표, Tab 한 번에 레일을 통과한다
        protected override void OnGotFocus(EventArgs e)
        {
            _focus = Math.Max(0, IndexOf(_active));
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            // Repaints so the focus ring, drawn only while focused, disappears.
            Invalidate();
            base.OnLostFocus(e);
        }

        private int IndexOf(string key)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Key == key) return i;
            return -1;
        }

        private void Raise(string key)
        {
            var handler = NavigateRequested;
            if (handler != null) handler(key);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Theme.Sidebar);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var edge = new Pen(Theme.SidebarEdge))
                g.DrawLine(edge, Width - 1, 0, Width - 1, Height);
            for (int i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                bool active = item.Key == _active;
                bool hover = i == _hover;
                var bounds = item.Bounds;
                var highlight = new Rectangle(bounds.Left + Theme.S(6), bounds.Top + Theme.S(2), bounds.Width - Theme.S(12), bounds.Height - Theme.S(4));
                // An active item's fill takes precedence over hover. The focus ring shows only
                // while focused and when Windows focus cues are on.
                if (active) Theme.FillRound(g, Theme.SidebarActive, highlight, Theme.Sf(6));
                else if (hover) Theme.FillRound(g, Theme.SidebarHover, highlight, Theme.Sf(6));
                if (Focused && ShowFocusCues && i == _focus) Theme.DrawRound(g, Theme.Accent, highlight, Theme.Sf(6), 1.5f);
                if (active)
                {
                    using (var bar = new SolidBrush(Theme.Accent))
                        g.FillRectangle(bar, 0, bounds.Top + Theme.S(12), Theme.S(3), bounds.Height - Theme.S(24));
                }
                var fore = active ? Theme.SidebarText : (hover ? Theme.SidebarText : Theme.SidebarMuted);
                int icon = Theme.S(22);
                Glyphs.Draw(g, item.Glyph, new RectangleF((Width - icon) / 2f, bounds.Top + Theme.S(10), icon, icon), active ? Theme.SidebarActiveIcon : fore, Theme.Sf(1.7f));
                TextRenderer.DrawText(g, item.Label, Theme.Font(8.5f, active ? FontStyle.Bold : FontStyle.Regular),
                    new Rectangle(bounds.Left, bounds.Top + Theme.S(36), bounds.Width, Theme.S(20)),
                    fore, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
                if (item.Badge > 0)
                {
                    // Counts above 99 display as "99+". The pill is at least 18 scaled pixels wide
                    // and otherwise grows to the text width plus 8, starting just right of the
                    // rail's centre.
                    string label = item.Badge > 99 ? "99+" : item.Badge.ToString();
                    Size size = TextRenderer.MeasureText(label, Theme.Font(7.5f, FontStyle.Bold), Size.Empty,
                        TextFormatFlags.NoPadding);
                    int width = Math.Max(Theme.S(18), size.Width + Theme.S(8));
                    var pill = new Rectangle(Width / 2 + Theme.S(4), bounds.Top + Theme.S(4), width, Theme.S(16));
                    Theme.FillRound(g, Theme.Warning, pill, pill.Height / 2f);
                    TextRenderer.DrawText(g, label, Theme.Font(7.5f, FontStyle.Bold), pill,
                        Theme.BadgeText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        /// <summary>
        /// Bounds is written only by LayoutItems and read for hit-testing and painting; Badge is 0
        /// until SetBadge changes it.
        /// </summary>
        private sealed class Item
        {
            public string Key;
            public string Label;
            public string Tooltip;
            public Glyph Glyph;
            public bool Bottom;
            public Rectangle Bounds;
            public int Badge;
        }
    }
}

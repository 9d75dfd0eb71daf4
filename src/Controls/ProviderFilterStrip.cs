/*
 * Draws a row of clickable chips, one per key, with exactly one selected; each chip can carry a
 * count, a caution color and a tooltip given through SetState. Relayout does the layout in one of
 * two ways. Expanded, Place wraps the chips into rows and sets the control's Height, using smaller
 * compact chips when that cuts a three-or-more-row layout. Collapsed, the strip shrinks to a
 * single fold button whose click opens a menu of all chips. Mouse, keyboard and menu all change
 * the selection through Select, which clamps the index and raises SelectedIndexChanged.
 * BeginUpdate and EndUpdate let many SetState calls share one relayout and repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PortableManager.App.Controls
{
    // 출처 필터. 가로로 늘어선 칩으로, 고른 출처의 결과만 보이게 한다.
    internal sealed class ProviderFilterStrip : Control, IThemedControl
    {
        /// <summary>
        /// Bounds are written by Place, or emptied while collapsed; a Count of -1 means the chip
        /// shows its title without a number.
        /// </summary>
        private sealed class Chip
        {
            public bool Caution;
            public Rectangle Bounds;
            public string Key = "";
            public string Title = "";
            public int Count = -1;
            public string Tip = "";
        }

        /// <summary>
        /// Hit-test result for the fold button, kept apart from -1 (nothing hit) and chip indices,
        /// which are zero or more.
        /// </summary>
        private const int FoldIndex = -3;

        private readonly List<Chip> _chips = new List<Chip>();
        private readonly ToolTip _tip = UiKit.CreateToolTip();
        /// <summary>
        /// Starts at 0 even with no chips, so readers of the selected chip guard on the chip count.
        /// </summary>
        private int _selected;
        private int _hover = -1;
        /// <summary>
        /// -2 matches no hit-test result, so setting it back to -2 forces the next mouse move to
        /// refresh the tooltip text.
        /// </summary>
        private int _tipIndex = -2;
        private int _rows = 1;
        private bool _compact;
        private bool _collapsed;
        private Rectangle _foldBounds;

        public event EventHandler SelectedIndexChanged;

        public ProviderFilterStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = Theme.MetaFont;
            Cursor = Cursors.Hand;
            TabStop = true;
            CautionColor = Theme.Warning;
            Disposed += (s, e) => _tip.Dispose();
        }

        public Color CautionColor { get; set; }

        public int Count => _chips.Count;
        public int Rows => _rows;

        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                if (_collapsed == value) return;
                _collapsed = value;
                // Hit regions change completely between the two modes, so any old hover or tooltip
                // target is dropped.
                _hover = -1; _tipIndex = -2;
                Relayout(); Invalidate();
            }
        }

        /// <summary>
        /// Measures the expanded height for a given width without changing the visible state.
        /// ChooseCompactAndMeasure rewrites _compact, so both flags are saved and restored around
        /// it. Chip bounds stay untouched because it only calls Place without applying.
        /// </summary>
        public int ExpandedHeightFor(int width)
        {
            bool c = _collapsed, m = _compact;
            _collapsed = false;
            int h = ChooseCompactAndMeasure(width);
            _collapsed = c; _compact = m;
            return h;
        }

        public int CollapsedHeight => Theme.S(34);

        public void AddChip(string key, string title)
        {
            // Duplicate keys are not rejected; IndexOf, and therefore SetState, only ever finds
            // the first of them.
            _chips.Add(new Chip { Key = key ?? "", Title = title ?? "" });
            Relayout();
        }

        public string KeyAt(int index)
        {
            return index >= 0 && index < _chips.Count ? _chips[index].Key : "";
        }

        public int IndexOf(string key)
        {
            for (int i = 0; i < _chips.Count; i++)
                if (string.Equals(_chips[i].Key, key ?? "", StringComparison.OrdinalIgnoreCase))
                    return i;
            return -1;
        }

        public void SetState(string key, int count, bool caution, string tip)
        {
            int i = IndexOf(key);
            if (i < 0) return;
            Chip c = _chips[i];
            // An unchanged state returns early and skips relayout; the tip is compared exactly,
            // while the key lookup ignores case.
            if (c.Count == count && c.Caution == caution && string.Equals(c.Tip, tip ?? "", StringComparison.Ordinal))
                return;
            c.Count = count; c.Caution = caution; c.Tip = tip ?? "";
            // If this chip's tooltip is showing, the reset makes the next mouse move show the new
            // text.
            if (_tipIndex == i) _tipIndex = -2;
            // Inside BeginUpdate/EndUpdate the work is only marked, and the outermost EndUpdate
            // does it once.
            if (_updateDepth > 0) { _updatePending = true; return; }
            Relayout(); Invalidate();
        }

        // 여러 칩의 상태를 고친 다음 한 번에 다시 배치하고 그린다.
        private int _updateDepth;
        private bool _updatePending;

        public void BeginUpdate() { _updateDepth++; }

        public void EndUpdate()
        {
            // An unmatched EndUpdate is ignored; only the call that brings the depth back to zero,
            // with a change pending, relayouts.
            if (_updateDepth == 0) return;
            if (--_updateDepth > 0 || !_updatePending) return;
            _updatePending = false;
            Relayout(); Invalidate();
        }

        public void ClearStates()
        {
            bool changed = false;
            foreach (Chip c in _chips)
            {
                // The strip is repainted only if at least one chip actually had a count, a caution
                // or a tip.
                if (c.Count != -1 || c.Caution || c.Tip.Length > 0) changed = true;
                c.Count = -1; c.Caution = false; c.Tip = "";
            }
            if (!changed) return;
            _tipIndex = -2;
            Relayout(); Invalidate();
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set { Select(value, true); }
        }

        public string SelectedKey => KeyAt(_selected);

        public void Select(int index, bool raise)
        {
            if (_chips.Count == 0) return;
            // Out-of-range indices clamp: with three chips, 7 becomes 2 and -1 becomes 0. Picking
            // the current index raises no event.
            int clamp = Math.Max(0, Math.Min(_chips.Count - 1, index));
            if (clamp == _selected) return;
            _selected = clamp;
            // Relayout is needed because the selected chip is measured in the bold font, so its
            // width and the row breaks can change.
            Relayout(); Invalidate();
            if (raise && SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
        }

        public string ChipText(int index)
        {
            if (index < 0 || index >= _chips.Count) return "";
            Chip c = _chips[index];
            // With Title "Web", a Count of 12 gives "Web 12", 0 gives "Web 0", and -1 gives just
            // "Web".
            return c.Count < 0 ? c.Title : c.Title + " " + c.Count;
        }

        public string CollapsedText => "출처: " + ChipText(_selected) + " ▾";

        internal Rectangle ChipBounds(int index)
        {
            return index >= 0 && index < _chips.Count ? _chips[index].Bounds : Rectangle.Empty;
        }

        internal bool ChipCaution(int index)
        {
            return index >= 0 && index < _chips.Count && _chips[index].Caution;
        }

        internal string ChipTip(int index)
        {
            return index >= 0 && index < _chips.Count ? _chips[index].Tip : "";
        }

        internal Rectangle CollapsedBounds => _foldBounds;

        internal bool AllChipsInside
        {
            get
            {
                // While collapsed only the fold button counts, since every chip's bounds are empty
                // then.
                if (_collapsed) return ClientRectangle.Contains(_foldBounds);
                foreach (Chip c in _chips) if (!ClientRectangle.Contains(c.Bounds)) return false;
                return true;
            }
        }

        internal bool Compact => _compact;

        private int ChipHeight => Theme.S(_compact ? 24 : 28);
        private int Gap => Theme.S(_compact ? 4 : 6);

        private Font SelectedFont => Theme.Font(9.5f, FontStyle.Bold);

        private int MeasureChip(int index)
        {
            string t = ChipText(index);
            Font f = index == _selected ? SelectedFont : Font;
            int textW = TextRenderer.MeasureText(t, f, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
            // Horizontal padding of 12 (compact) or 20 scaled pixels is added to the text width.
            return Theme.S(_compact ? 12 : 20) + textW;
        }

        private void Relayout()
        {
            if (_collapsed)
            {
                _compact = false;
                // Chip bounds are emptied so hit-testing and AllChipsInside ignore the hidden
                // chips.
                foreach (Chip c in _chips) c.Bounds = Rectangle.Empty;
                int w = Theme.S(20) + TextRenderer.MeasureText(CollapsedText, SelectedFont, Size.Empty,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                // The control resizes itself to fit the text only when docked left or not docked
                // at all.
                if (Dock == DockStyle.Left || Dock == DockStyle.None) { if (Width != w) Width = w; }
                // The button width is kept between 80 scaled pixels and the text width: with text
                // 150 wide, a client 100 wide gives 100, and a client 50 wide gives 80.
                int foldWidth = Math.Min(Math.Max(Theme.S(80), ClientSize.Width), w);
                if (Height != CollapsedHeight) Height = CollapsedHeight;
                // Centers a 28-high button vertically inside the 34-high collapsed strip.
                _foldBounds = new Rectangle(0, (CollapsedHeight - Theme.S(28)) / 2, foldWidth, Theme.S(28));
                _rows = 1; return;
            }

            _foldBounds = Rectangle.Empty;
            // This call only settles _compact; its height result is unused, because Place with
            // apply then writes the bounds and sets Height itself.
            ChooseCompactAndMeasure(ClientSize.Width);
            _rows = Place(apply: true);
        }

        // 세 줄 이상이 될 때만 작은 칩을 쓰고, 그래도 줄 수가 줄지 않으면 되돌린다.
        private int ChooseCompactAndMeasure(int width)
        {
            // If the regular layout needs 3 rows and the compact one needs 2, compact is kept; if
            // compact also needs 3, it is dropped. The height matches what Place sets: at scale 1,
            // two compact rows give 2 + 48 + 4 + 6 = 60.
            _compact = false;
            int full = Place(false, width);
            if (full > 2)
            {
                _compact = true;
                if (Place(false, width) >= full) _compact = false;
            }
            int rows = Place(false, width);
            return Theme.S(2) + rows * ChipHeight + (rows - 1) * Gap + Theme.S(6);
        }

        private int Place(bool apply)
        {
            return Place(apply, ClientSize.Width);
        }

        private int Place(bool apply, int availableWidth)
        {
            // A floor of 80 scaled pixels keeps layout sane when the control is very narrow or has
            // no width yet.
            int avail = Math.Max(Theme.S(80), availableWidth);
            int x = 0, y = Theme.S(2), rows = 1;

            for (int i = 0; i < _chips.Count; i++)
            {
                int w = MeasureChip(i);
                if (w > avail) w = avail;   // 한 칩이 줄보다 길면 줄 폭 안에서 말줄임으로 그려진다.
                // A row breaks only when x > 0, so the first chip of every row is placed even if
                // it fills the row; chips keep their order.
                if (x > 0 && x + w > avail)
                {
                    x = 0; y += ChipHeight + Gap; rows++;
                }
                if (apply) _chips[i].Bounds = new Rectangle(x, y, w, ChipHeight);
                // The gap is added after every chip, including the last one; it only matters for
                // the next wrap test.
                x += w + Gap;
            }
            if (apply)
            {
                int h = y + ChipHeight + Theme.S(6);
                if (Height != h) Height = h;
            }
            return rows;
        }

        /// <summary>
        /// Chip widths and row breaks depend on the width and the font, so both changes reflow the
        /// strip.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
        protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); Relayout(); }

        private int HitTest(Point p)
        {
            if (_collapsed) return _foldBounds.Contains(p) ? FoldIndex : -1;
            for (int i = 0; i < _chips.Count; i++)
                if (_chips[i].Bounds.Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (h != _hover) { _hover = h; Invalidate(); }
            // The tooltip is only set again when the hovered target changes, not on every mouse
            // move.
            if (h != _tipIndex)
            {
                _tipIndex = h;
                _tip.SetToolTip(this, h == FoldIndex
                    ? "누르면 출처 목록이 열립니다. 출처마다 찾은 개수를 보고, 고른 출처의 결과만 볼 수 있습니다."
                    : h >= 0 ? _chips[h].Tip : "");
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1; Invalidate(); base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int h = HitTest(e.Location);
            if (e.Button == MouseButtons.Left)
            {
                // Any button still takes focus below, but only the left button selects a chip or
                // opens the menu.
                if (h == FoldIndex) ShowMenu();
                else if (h >= 0) SelectedIndex = h;
            }
            Focus();
            base.OnMouseDown(e);
        }

        private void ShowMenu()
        {
            // A new menu is built on each opening, so its labels, checks and tips reflect the
            // current chip states.
            ContextMenuStrip menu = new ContextMenuStrip { ShowCheckMargin = true, ShowImageMargin = false };
            for (int i = 0; i < _chips.Count; i++)
            {
                // k is a copy of i per pass, so each item's handler selects its own index.
                int k = i;
                var item = new ToolStripMenuItem(ChipText(i))
                {
                    Checked = i == _selected, ToolTipText = _chips[i].Tip,
                };
                item.Click += (s, args) => SelectedIndex = k;
                menu.Items.Add(item);
            }
            UiKit.StyleMenu(menu);
            // Menu items line up with chips index by index, because the menu holds only chip
            // items.
            for (int i = 0; i < _chips.Count; i++) if (_chips[i].Caution) menu.Items[i].ForeColor = CautionColor;
            // Disposal runs after the Closed event has finished, rather than inside the menu's own
            // handler.
            menu.Closed += (s, args) => BeginInvoke((MethodInvoker)(() => menu.Dispose()));
            menu.Show(this, new Point(_foldBounds.Left, _foldBounds.Bottom));
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Left)
            {
                // Arrows stop at the ends. With no chips the index works out to -1 or 0, and
                // Select ignores it because the list is empty.
                SelectedIndex = Math.Max(0, _selected - 1);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Right)
            {
                SelectedIndex = Math.Min(_chips.Count - 1, _selected + 1);
                e.Handled = true;
            }
            else if (_collapsed && (e.KeyCode == Keys.Down || e.KeyCode == Keys.Space || e.KeyCode == Keys.Return))
            {
                ShowMenu();
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Declaring these as input keys routes them to OnKeyDown instead of moving focus; Down
            // only counts while collapsed.
            return keyData == Keys.Left || keyData == Keys.Right
                || (_collapsed && keyData == Keys.Down) || base.IsInputKey(keyData);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e); Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e); Invalidate();
        }

        public void ApplyTheme()
        {
            Font = Theme.MetaFont; Relayout(); Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Filling with the parent's back color lets the rounded chip corners blend into what
            // is behind them.
            g.Clear(Parent != null ? Parent.BackColor : Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = Theme.Sf(5);

            if (_collapsed)
            {
                // A half-pixel inset keeps the anti-aliased 1-pixel border inside the button
                // bounds.
                RectangleF fb = new RectangleF(_foldBounds.X + 0.5f, _foldBounds.Y + 0.5f,
                    _foldBounds.Width - 1f, _foldBounds.Height - 1f);
                Theme.FillRound(g, _hover == FoldIndex ? Theme.Hover : Theme.Selection, fb, r);
                Theme.DrawRound(g, Focused ? Theme.Accent : Theme.SelectionBorder, fb, r, Focused ? 1.5f : 1f);
                // The count check guards _chips[_selected] when there are no chips and _selected
                // is still 0.
                Color fc = _chips.Count > 0 && _chips[_selected].Caution ? CautionColor : Theme.Text;
                TextRenderer.DrawText(g, CollapsedText, SelectedFont, _foldBounds, fc,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                return;
            }

            for (int i = 0; i < _chips.Count; i++)
            {
                Chip c = _chips[i];
                RectangleF b = new RectangleF(c.Bounds.X + 0.5f, c.Bounds.Y + 0.5f, c.Bounds.Width - 1f, c.Bounds.Height - 1f);
                bool sel = (i == _selected);
                Color fill = sel ? Theme.Selection : (i == _hover ? Theme.Hover : Theme.ControlBack);
                Theme.FillRound(g, fill, b, r);
                Theme.DrawRound(g, sel ? (Focused ? Theme.Accent : Theme.SelectionBorder) : Theme.Border,
                    b, r, sel && Focused ? 1.5f : 1f);
                // Caution color wins first; a selected chip uses normal text; an unselected chip
                // with a count of zero is drawn muted.
                Color fg = c.Caution ? CautionColor : sel ? Theme.Text : (c.Count == 0 ? Theme.Muted : Theme.Text);
                Font f = sel ? SelectedFont : Font;
                TextRenderer.DrawText(g, ChipText(i), f, c.Bounds, fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}

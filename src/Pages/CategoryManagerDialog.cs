/*
 * A themed dialog that lists the categories with a colour swatch and an assigned-program count,
 * and offers one button per store operation. Each handler reads the selected row, asks for input,
 * then passes a store call to Apply. Apply turns a refused name into a status message, otherwise
 * refills the list and reports success or a failed save. Fill rebuilds the rows and swatches from
 * the store each time, and UpdateButtons enables only the actions valid for the selected row.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    /// <summary>
    /// Adds, renames, reorders, recolours and deletes categories. Every change goes straight to the
    /// CategoryStore, which saves it at once; the dialog keeps nothing of its own. The built-in
    /// "미분류" can only be recoloured.
    /// </summary>
    internal sealed class CategoryManagerDialog : ThemedDialog
    {
        private readonly CategoryStore _categories;
        private readonly IList<AppItem> _items;
        private readonly ListView _list;
        private readonly ImageList _swatches;
        private readonly ThemedLabel _status;
        private readonly FlatButton _rename, _color, _defaultColor, _up, _down, _delete;

        public CategoryManagerDialog(CategoryStore categories, IList<AppItem> items)
        {
            _categories = categories;
            // A null list is treated as empty, so every count shows 0 and a delete has no programs
            // to reassign.
            _items = items ?? new List<AppItem>();
            Text = "분류 및 색상 관리";
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = Theme.S(600, 460);
            MinimumSize = Theme.S(520, 400);
            StartPosition = FormStartPosition.CenterParent;

            var help = new ThemedLabel
            {
                Text = "분류를 추가 · 삭제하고 이름 · 순서 · 색상을 바꿉니다. 변경 내용은 바로 저장됩니다.",
                Role = "muted", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(40), Padding = Theme.P(16, 12, 16, 0)
            };
            help.ApplyTheme();

            // The dialog owns these swatch images: Fill disposes the old ones before each rebuild,
            // and the Disposed handler disposes the list itself.
            _swatches = new ImageList { ImageSize = new Size(Theme.S(16), Theme.S(16)), ColorDepth = ColorDepth.Depth32Bit };
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont,
                SmallImageList = _swatches, HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            _list.Columns.Add("분류", Theme.S(260));
            // Filled by CountAssigned against the program list passed to the constructor.
            _list.Columns.Add("프로그램", Theme.S(90), HorizontalAlignment.Right);
            Theme.ApplyNativeTheme(_list);
            _list.SelectedIndexChanged += (s, e) => UpdateButtons();
            // A double click takes the same path as the rename button, which ignores built-in
            // rows.
            _list.DoubleClick += (s, e) => RenameSelected();
            var listHost = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 8, 8, 8), BackColor = Theme.Background };
            listHost.Controls.Add(_list);

            var add = new FlatButton("추가...", ButtonVariant.Secondary, Glyph.Add);
            _rename = new FlatButton("이름 바꾸기...", ButtonVariant.Secondary, Glyph.Edit);
            _color = new FlatButton("색상 변경...", ButtonVariant.Secondary, Glyph.Palette);
            _defaultColor = new FlatButton("기본색", ButtonVariant.Secondary, Glyph.Restore);
            _up = new FlatButton("위로", ButtonVariant.Secondary, Glyph.ArrowUp);
            _down = new FlatButton("아래로", ButtonVariant.Secondary, Glyph.ArrowDown);
            _delete = new FlatButton("삭제", ButtonVariant.Danger, Glyph.Trash);
            add.Click += (s, e) => AddCategory();
            _rename.Click += (s, e) => RenameSelected();
            _color.Click += (s, e) => ChangeColor(false);
            _defaultColor.Click += (s, e) => ChangeColor(true);
            _up.Click += (s, e) => MoveSelected(-1);
            _down.Click += (s, e) => MoveSelected(1);
            _delete.Click += (s, e) => DeleteSelected();
            var side = new FlowLayoutPanel
            {
                Dock = DockStyle.Right, Width = Theme.S(170), FlowDirection = FlowDirection.TopDown, WrapContents = false,
                Padding = Theme.P(0, 8, 16, 8), BackColor = Theme.Background
            };
            foreach (FlatButton button in new[] { add, _rename, _color, _defaultColor, _up, _down, _delete })
            {
                button.Width = Theme.S(150);
                button.Margin = new Padding(0, 0, 0, Theme.S(8));
                side.Controls.Add(button);
            }

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58), BackColor = Theme.Background };
            _status = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true };
            _status.ApplyTheme();
            // The Cancel result lets the close button end the modal dialog, and CancelButton also
            // maps Escape to it.
            var close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            footer.Controls.Add(_status);
            footer.Controls.Add(close);
            // Keeps the close button right-aligned with a 16-unit margin, and lets the status
            // label run from 16 units in to 12 units short of the button, never with a negative
            // width.
            footer.Resize += (s, e) =>
            {
                close.Location = new Point(footer.ClientSize.Width - Theme.S(16) - close.Width, (footer.Height - close.Height) / 2);
                _status.SetBounds(Theme.S(16), (footer.Height - Theme.S(24)) / 2, Math.Max(0, close.Left - Theme.S(28)), Theme.S(24));
            };

            // Fill first, so the docked header, side bar and footer take their space before it.
            Controls.Add(listHost);
            Controls.Add(side);
            Controls.Add(help);
            Controls.Add(footer);
            CancelButton = close;
            // Fill disposes only the images, so the ImageList is released here.
            Disposed += (s, e) => _swatches.Dispose();
            // With no id to select, the first row is selected.
            Fill(null);
        }

        private CategoryInfo Selected
        {
            // Each row's Tag is the CategoryInfo that Fill stored, so the selection maps straight
            // back to a store entry.
            get { return _list.SelectedItems.Count == 0 ? null : _list.SelectedItems[0].Tag as CategoryInfo; }
        }

        /// <summary>Rebuilds the rows in the store's order and selects selectId (or keeps the first row).</summary>
        private void Fill(string selectId)
        {
            _list.BeginUpdate();
            try
            {
                // The rows are cleared before their images are disposed. Images are then re-added
                // one per row, so the index Count - 1 is the swatch just added for that row.
                _list.Items.Clear();
                foreach (Image old in _swatches.Images) old.Dispose();
                _swatches.Images.Clear();
                foreach (CategoryInfo category in _categories.Categories)
                {
                    _swatches.Images.Add(UiKit.ColorSwatch(category.Color, Theme.S(16)));
                    var row = new ListViewItem(category.Name, _swatches.Images.Count - 1) { Tag = category };
                    // Counts are recomputed on every refill, so they follow moves and deletes.
                    row.SubItems.Add(_categories.CountAssigned(category.Id, _items).ToString());
                    _list.Items.Add(row);
                    // After a delete selectId is null, no row matches, and the first row is
                    // selected below.
                    if (category.Id == selectId) row.Selected = true;
                }
                if (_list.SelectedItems.Count == 0 && _list.Items.Count > 0) _list.Items[0].Selected = true;
                if (_list.SelectedItems.Count > 0) _list.SelectedItems[0].EnsureVisible();
            }
            finally { _list.EndUpdate(); }
            // Runs after EndUpdate so the buttons reflect the rebuilt selection.
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            CategoryInfo selected = Selected;
            bool editable = selected != null && !selected.BuiltIn;
            _rename.Enabled = editable;
            _delete.Enabled = editable;
            _color.Enabled = _defaultColor.Enabled = selected != null;
            // The row index equals the category's position in the store's order.
            int index = selected == null ? -1 : _list.SelectedIndices[0];
            // Built-in categories always sort last and never move, so the last movable row is the
            // one before them.
            int movable = 0;
            foreach (ListViewItem row in _list.Items) if (!((CategoryInfo)row.Tag).BuiltIn) movable++;
            _up.Enabled = editable && index > 0;
            // With three user categories at rows 0 to 2 and the built-in at row 3, movable is 3:
            // row 0 cannot go up and row 2 cannot go down (2 < 2 is false).
            _down.Enabled = editable && index < movable - 1;
        }

        /// <summary>
        /// Runs one store change (it returns the id to select afterwards), then reports a failed
        /// save or a refused name.
        /// </summary>
        private void Apply(Func<string> change, string done)
        {
            string selectId;
            try
            {
                // Only ArgumentException, used for a refused change, is caught; any other
                // exception propagates to the caller.
                selectId = change();
            }
            catch (ArgumentException ex)
            {
                // On refusal the list is not refilled, so the selection stays where it was.
                SetStatus(ex.Message, true);
                return;
            }
            Fill(selectId);
            // Fill runs before this check, so the list shows the store's current contents whether
            // or not the save succeeded.
            if (_categories.LastSaveFailed) SetStatus("분류 정보를 저장하지 못했습니다. runtime 폴더 쓰기 권한을 확인하세요.", true);
            else SetStatus(done, false);
        }

        private void SetStatus(string text, bool problem)
        {
            _status.Text = text ?? "";
            _status.ForeColor = problem ? Theme.Danger : Theme.Muted;
        }

        private string AskName(string title, string current)
        {
            // A null result means cancel, which callers keep apart from an empty name.
            using (var input = new InputDialog(title, "분류 이름:", current))
                return input.ShowDialog(this) == DialogResult.OK ? input.Value : null;
        }

        private void AddCategory()
        {
            string name = AskName("분류 추가", "");
            if (name == null) return;
            // A new name takes the colour its name would get as a default.
            Apply(() => _categories.Add(name, _categories.DefaultColorOf(new CategoryInfo { Name = name })).Id,
                "분류를 추가했습니다: " + name);
        }

        private void RenameSelected()
        {
            CategoryInfo selected = Selected;
            if (selected == null || selected.BuiltIn) return;
            string name = AskName("분류 이름 바꾸기", selected.Name);
            // An unchanged name returns early, so no store call or save happens.
            if (name == null || name == selected.Name) return;
            Apply(() => { _categories.Rename(selected.Id, name); return selected.Id; }, "분류 이름을 바꿨습니다: " + name);
        }

        private void ChangeColor(bool toDefault)
        {
            CategoryInfo selected = Selected;
            if (selected == null) return;
            Color? color;
            // Resetting to the default needs no dialog; the store supplies this category's default
            // colour.
            if (toDefault) color = _categories.DefaultColorOf(selected);
            else
            {
                using (var picker = new ColorDialog { Color = selected.Color, FullOpen = true })
                    color = picker.ShowDialog(this) == DialogResult.OK ? picker.Color : (Color?)null;
            }
            // Cancelling the colour picker leaves color null and changes nothing.
            if (color == null) return;
            Apply(() => { _categories.SetColor(selected.Id, color.Value); return selected.Id; },
                toDefault ? "기본색으로 되돌렸습니다: " + selected.Name : "색상을 바꿨습니다: " + selected.Name);
        }

        private void MoveSelected(int delta)
        {
            CategoryInfo selected = Selected;
            if (selected == null || selected.BuiltIn) return;
            // The delta is -1 or +1 from the buttons, whose enabled state keeps the move inside
            // the movable rows.
            Apply(() => { _categories.Move(selected.Id, delta); return selected.Id; }, "순서를 바꿨습니다: " + selected.Name);
        }

        private void DeleteSelected()
        {
            CategoryInfo selected = Selected;
            if (selected == null || selected.BuiltIn) return;
            // Counted before the delete so the confirmation can say how many programs will move.
            int count = _categories.CountAssigned(selected.Id, _items);
            string message = "분류 '" + selected.Name + "'을(를) 삭제할까요?"
                + (count > 0 ? "\r\n\r\n이 분류의 프로그램 " + count + "개는 " + CategoryStore.UncategorizedName + "로 옮깁니다." : "");
            if (MessageBox.Show(this, message, "분류 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Returning null makes Fill select the first row, since the deleted id no longer
            // exists.
            Apply(() => { _categories.Delete(selected.Id, CategoryStore.UncategorizedId, _items); return null; }, "분류를 삭제했습니다: " + selected.Name);
        }
    }
}

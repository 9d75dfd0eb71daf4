/*
 * Holds three pieces. The first is a TextBox that strips a version label on paste and adds it back
 * on a full-text copy, using LinkStore helpers. The second is a preview model built from the
 * engine's answer to a proposed change of the installer save folder. The third is a dialog that
 * shows that model. InstallerFolderPreview.From turns the engine dictionary into items and files
 * and marks each file in place when its directory already equals the new folder. Every count,
 * label and the CanApply gate are then derived from the Move flag and those per-file flags. The
 * dialog only reads the preview and, when allowed, closes with OK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Catches the raw copy and paste window messages in WndProc, so keyboard shortcuts and the
    /// context menu all go through the same label handling.
    /// </summary>
    internal sealed class LinkVersionTextBox : TextBox
    {
        /// <summary>
        /// Standard Win32 message numbers for copy and paste.
        /// </summary>
        private const int WM_COPY = 0x0301;
        private const int WM_PASTE = 0x0302;

        protected override void WndProc(ref Message m)
        {
            // A helper returning true means the message is fully handled. Returning false lets the
            // normal TextBox behaviour run, so every failure path falls back to an ordinary paste
            // or copy.
            if (m.Msg == WM_PASTE && !ReadOnly && PasteWithoutLabel()) return;
            if (m.Msg == WM_COPY && CopyWithLabel()) return;
            base.WndProc(ref m);
        }

        // A version copied together with its label would not be a valid version
        // once pasted, so the label is stripped. Only the first line is looked at.
        // Test seam: real code leaves this null and uses the system clipboard.
        internal static Func<string> ClipboardReadOverride { get; set; }

        /// <summary>
        /// Write-side counterpart of the read seam; when set, WriteClipboard calls it instead of
        /// the system clipboard.
        /// </summary>
        internal static Action<string> ClipboardWriteOverride { get; set; }

        /// <summary>
        /// Returns true when it pasted the cleaned text itself or deliberately swallowed the paste.
        /// Returns false for the default paste.
        /// </summary>
        private bool PasteWithoutLabel()
        {
            // Clipboard threw before it ever touched the TextBox -- leave the paste alone.
            string clip;
            try
            {
                Func<string> read = ClipboardReadOverride;
                // Without an override, text is read only when the clipboard holds text. Otherwise
                // clip stays null and the default paste runs.
                clip = read != null ? read() : Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception)
            {
                return false;
            }
            if (string.IsNullOrEmpty(clip)) return false;
            // Either CR or LF ends the first line, so both CRLF and bare LF clipboard text are cut
            // at the first break.
            int breakAt = clip.IndexOfAny(new[] { '\r', '\n' });
            string first = breakAt >= 0 ? clip.Substring(0, breakAt) : clip;
            string cleaned = LinkStore.StripVersionLabel(first);
            // If stripping changed nothing, the default paste runs with the whole clipboard, later
            // lines included.
            if (string.Equals(cleaned, first, StringComparison.Ordinal)) return false;
            // Room is the space left once the selection is replaced. Example: MaxLength 10,
            // TextLength 8, SelectionLength 3 gives room 5, so a 7-character cleaned value is cut
            // to 5. Math.Max keeps the cut from going negative.
            int room = MaxLength - (TextLength - SelectionLength);
            if (MaxLength > 0 && cleaned.Length > room) cleaned = cleaned.Substring(0, Math.Max(0, room));
            // Pasting only a label would erase the version; the paste is swallowed instead.
            if (cleaned.Length == 0) return true;
            // Paste(string) replaces the current selection, so this behaves like a normal paste of
            // the cleaned text.
            Paste(cleaned);
            return true;
        }

        // Cut/Copy over everything puts the labeled form on the clipboard so it round-trips.
        // A partial selection keeps the plain copy: its extent may not be a version.
        private bool CopyWithLabel()
        {
            // Only a non-empty text that is entirely selected gets the labeled copy. Any other
            // selection falls through to the default copy.
            int length = TextLength;
            if (length == 0 || SelectionLength != length) return false;
            string text = LinkStore.VersionCopyText(Text);
            // An empty labeled form means there is nothing better to offer, so the plain copy
            // runs.
            if (text.Length == 0) return false;
            // A failed clipboard write returns false, so the default copy still puts something on
            // the clipboard.
            return WriteClipboard(text);
        }

        // Clipboard.SetDataObject can throw when another process holds it; never crash the UI.
        internal static bool WriteClipboard(string text)
        {
            try
            {
                Action<string> write = ClipboardWriteOverride;
                if (write != null) write(text);
                else Clipboard.SetDataObject(text, true, 10, 50);
                // True only means the write call returned without throwing.
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// One recorded download file of a program. Exists, Identified and Why come from the engine.
    /// InPlace is computed in InstallerFolderPreview.From.
    /// </summary>
    internal sealed class InstallerFolderFile
    {
        public string File = "";
        public string Path = "";
        public string Source = "";
        public bool Identified;
        public bool Exists;
        public bool InPlace;
        public string Why = "";
    }

    /// <summary>
    /// One selected program in the preview. Same is taken from the engine as given.
    /// </summary>
    internal sealed class InstallerFolderItem
    {
        public int Index;
        public string Name = "";
        public string CurrentSetting = "";
        public string CurrentFolder = "";
        public string CurrentError = "";
        public bool Same;
        public readonly List<InstallerFolderFile> Files = new List<InstallerFolderFile>();

        // The files one "변경하여 이동" would actually carry: only files that are
        // identified as this program's, that exist, and whose folder is changing.
        public List<InstallerFolderFile> ToMove(bool move)
        {
            // Example with files A (exists, identified, not in place), B (exists, not identified)
            // and C (missing). ToMove(true) is [A], Kept(true) is [B], Kept(false) is [A, B], and
            // MissingCount is 1.
            List<InstallerFolderFile> moves = new List<InstallerFolderFile>();
            // Without a move nothing is carried, whatever the file flags say.
            if (!move) return moves;
            foreach (InstallerFolderFile file in Files)
            {
                if (file.Exists && file.Identified && !file.InPlace) moves.Add(file);
            }
            return moves;
        }

        // Existing files that stay where they are: all of them without a move,
        // otherwise those not identified as this program's.
        public List<InstallerFolderFile> Kept(bool move)
        {
            List<InstallerFolderFile> kept = new List<InstallerFolderFile>();
            foreach (InstallerFolderFile file in Files)
            {
                // With a move, every identified existing file is either moved or already in place,
                // so only unidentified ones are kept. Missing files are never kept.
                if (file.Exists && (!move || !file.Identified)) kept.Add(file);
            }
            return kept;
        }

        public int InPlaceCount(bool move)
        {
            int count = 0;
            // Counts identified existing files that already sit in the new folder. They appear in
            // neither ToMove nor Kept, and the count is zero without a move.
            if (move) foreach (InstallerFolderFile file in Files) if (file.Exists && file.Identified && file.InPlace) count++;
            return count;
        }

        public int MissingCount
        {
            get
            {
                int missing = 0;
                // Missing files are counted regardless of the Move flag and are excluded from
                // every other list.
                foreach (InstallerFolderFile file in Files) if (!file.Exists) missing++;
                return missing;
            }
        }
    }

    /// <summary>
    /// Read-only view of one proposed save-folder change. Custom and Move only change wording and
    /// which counts apply. Problem, when non-empty, blocks applying.
    /// </summary>
    internal sealed class InstallerFolderPreview
    {
        public string NewSetting = "";
        public string NewFolder = "";
        public bool Custom;
        public bool Move;
        public string Problem = "";
        public readonly List<InstallerFolderItem> Items = new List<InstallerFolderItem>();

        /// <summary>
        /// Unknown or wrongly shaped entries are skipped rather than failing, so a partial engine
        /// answer still yields a usable, if smaller, preview.
        /// </summary>
        public static InstallerFolderPreview From(IDictionary<string, object> data, bool custom, bool move)
        {
            InstallerFolderPreview preview = new InstallerFolderPreview();
            preview.Custom = custom;
            preview.Move = move;
            // With no data at all, the preview has a Problem and no items, so CanApply is false.
            if (data == null)
            {
                preview.Problem = "엔진이 확인 결과를 반환하지 않았습니다.";
                return preview;
            }

            preview.NewSetting = EngineData.String(data, "NewSetting");
            preview.NewFolder = EngineData.String(data, "NewFolder");
            // Trailing backslashes are trimmed here and on each file's directory, so "D:\Setup\"
            // and "D:\Setup" compare equal.
            string newFolder = preview.NewFolder.TrimEnd('\\');

            IList rows = EngineData.List(data, "Items");
            if (rows != null) foreach (object rowObject in rows)
            {
                IDictionary<string, object> record = rowObject as IDictionary<string, object>;
                // Rows that are not dictionaries are dropped silently, and the same goes for files
                // below.
                if (record == null) continue;
                InstallerFolderItem item = new InstallerFolderItem();
                // -1 is passed as the fallback when the engine gives no usable index.
                item.Index = EngineData.Int32(record, "Index", -1);
                item.Name = EngineData.String(record, "Name");
                item.CurrentSetting = EngineData.String(record, "CurrentSetting");
                item.CurrentFolder = EngineData.String(record, "CurrentFolder");
                item.CurrentError = EngineData.String(record, "CurrentError");
                item.Same = EngineData.Boolean(record, "Same");
                IList files = EngineData.List(record, "Files");
                if (files != null) foreach (object fileObject in files)
                {
                    IDictionary<string, object> source = fileObject as IDictionary<string, object>;
                    if (source == null) continue;
                    InstallerFolderFile file = new InstallerFolderFile();
                    file.File = EngineData.String(source, "File");
                    file.Path = EngineData.String(source, "Path");
                    file.Source = EngineData.String(source, "Source");
                    file.Identified = EngineData.Boolean(source, "Identified");
                    file.Exists = EngineData.Boolean(source, "Exists");
                    file.Why = EngineData.String(source, "Why");
                    string directory = "";
                    // A path that GetDirectoryName rejects, or that has no directory, ends up as
                    // "", which can never match a non-empty new folder.
                    try { directory = Path.GetDirectoryName(file.Path) ?? ""; } catch (ArgumentException) { directory = ""; }
                    // Case-insensitive match of the file's folder with the new folder. Example: a
                    // Path of "D:\Setup\a.exe" gives "D:\Setup", which matches a NewFolder of
                    // "d:\setup\", so the file is in place. With no NewFolder, no file is in
                    // place.
                    file.InPlace = newFolder.Length > 0 && string.Equals(directory.TrimEnd('\\'), newFolder, StringComparison.OrdinalIgnoreCase);
                    item.Files.Add(file);
                }
                preview.Items.Add(item);
            }

            // An unresolved new folder blocks applying, but the items are still kept so the list
            // can show them.
            if (preview.NewFolder.Length == 0 && preview.Problem.Length == 0)
                preview.Problem = "새 설치 파일 저장 폴더를 확인하지 못했습니다.";
            return preview;
        }

        public string CommandText
        {
            // Short mode description used in the dialog title: default versus chosen folder, and
            // path-only versus path-and-move.
            get { return (Custom ? "저장 폴더를" : "기본 저장 폴더로") + " ▸ " + (Move ? "경로 변경 후 파일까지 이동" : "경로만 변경"); }
        }

        public int ChangeCount
        {
            get
            {
                int count = 0;
                // Items whose current folder differs from the new one.
                foreach (InstallerFolderItem item in Items) if (!item.Same) count++;
                return count;
            }
        }

        public int SameCount { get { return Items.Count - ChangeCount; } }

        public int MoveCount
        {
            get
            {
                int count = 0;
                // Uses the preview's own Move flag, so this is zero for a path-only change.
                foreach (InstallerFolderItem item in Items) count += item.ToMove(Move).Count;
                return count;
            }
        }

        public int KeptCount
        {
            get
            {
                int count = 0;
                foreach (InstallerFolderItem item in Items) count += item.Kept(Move).Count;
                return count;
            }
        }

        /// <summary>
        /// In move mode, an item already using the new folder still counts as work when it has
        /// files to carry.
        /// </summary>
        public bool HasWork { get { return ChangeCount > 0 || MoveCount > 0; } }

        /// <summary>
        /// CanApply is false exactly when BlockText is non-empty, since both test the same three
        /// conditions.
        /// </summary>
        public bool CanApply { get { return Problem.Length == 0 && Items.Count > 0 && HasWork; } }

        /// <summary>
        /// Example for a path-only change with 3 items, 1 already same and 2 existing files: the
        /// select, change-2 and same-1 parts, then the kept-files part, joined with " · ". The
        /// move-file part appears only in move mode.
        /// </summary>
        public string CountsText
        {
            get
            {
                List<string> parts = new List<string>();
                parts.Add("선택 " + Items.Count + "개");
                parts.Add("저장 폴더 변경 " + ChangeCount + "개");
                if (SameCount > 0) parts.Add("이미 이 폴더 " + SameCount + "개");
                if (Move) parts.Add("옮길 파일 " + MoveCount + "개");
                int kept = KeptCount;
                // The kept-files wording differs by mode: files left behind during a move versus
                // already-downloaded files left as they are.
                if (kept > 0) parts.Add((Move ? "그대로 둘 파일 " : "이미 받은 파일 ") + kept + "개" + (Move ? "" : "는 그대로"));
                return string.Join(" · ", parts.ToArray());
            }
        }

        /// <summary>
        /// The first matching reason wins: engine problem, then no items, then nothing to change.
        /// </summary>
        public string BlockText
        {
            get
            {
                if (Problem.Length > 0) return Problem;
                if (Items.Count == 0) return "바꿀 프로그램이 없습니다.";
                if (!HasWork) return "선택한 프로그램이 모두 이미 이 폴더에 저장하고 있어 바꿀 것이 없습니다.";
                return "";
            }
        }
    }

    /// <summary>
    /// Shows the preview as a header, a list of items, a detail box for the selected item and a
    /// footer. It performs no change itself.
    /// </summary>
    internal sealed class InstallerFolderPreviewDialog : ThemedDialog
    {
        private readonly InstallerFolderPreview _preview;
        private readonly ListView _list;
        private readonly TextBox _detail;
        private readonly Label _rule;
        private readonly Label _status;
        private readonly FlatButton _apply;
        private readonly FlatButton _close;

        public InstallerFolderPreviewDialog(InstallerFolderPreview preview)
        {
            // A null preview is replaced by an empty one, which has no items, so the dialog opens
            // in its blocked state with the no-programs message.
            _preview = preview ?? new InstallerFolderPreview();
            bool move = _preview.Move;

            Text = _preview.CommandText + " · 설치 파일 저장 폴더 확인";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(1000, 600);
            MinimumSize = Theme.S(720, 480);

            Panel header = new Panel { Dock = DockStyle.Top, Height = Theme.S(104), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            // Shows the resolved folder when the engine gave one, otherwise the raw setting.
            string display = _preview.NewFolder.Length > 0 ? _preview.NewFolder : _preview.NewSetting;
            // True when the stored setting differs from the shown folder, ignoring case and
            // trailing backslashes. The setting is then appended in parentheses.
            bool shortened = _preview.NewSetting.Length > 0
                && !string.Equals(_preview.NewSetting.TrimEnd('\\'), display.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
            Label root = NewLine("새 설치 파일 저장 폴더: " + display + (shortened ? "  (설정에는 " + _preview.NewSetting + "로 저장)" : ""), Theme.Text, Theme.BodyBoldFont);
            Label rule = NewLine(move
                ? "이 프로그램이 받은 것으로 확인된 설치 파일만 옮김 · 같은 이름이 있으면 기존 파일을 두고 새 이름으로 저장 · 폴더 자체와 다른 파일은 그대로 · 실패하면 옮긴 파일을 되돌림"
                : "다음 다운로드부터 이 폴더에 저장 · 이미 받은 설치 파일은 옮기지 않고 그대로 둠 · 설치 파일을 실행하거나 설치하지 않음",
                Theme.Muted, Theme.MetaFont);
            // Kept in a field only so RuleText and RuleFits can read it.
            _rule = rule;
            // The counts line turns to the warning colour whenever applying is not possible.
            Label counts = NewLine(_preview.CountsText, _preview.CanApply ? Theme.Text : Theme.Warning, Theme.BodyFont);
            // Starting positions only. LayoutHeader recomputes rule height and counts position on
            // every header resize.
            root.Top = Theme.S(10);
            rule.Top = Theme.S(38);
            counts.Top = Theme.S(66);
            header.Controls.AddRange(new Control[] { root, rule, counts });
            header.Resize += delegate { LayoutHeader(header, root, rule, counts); };

            _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, ShowItemToolTips = true, BorderStyle = BorderStyle.None, BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.BodyFont };
            Theme.ApplyNativeTheme(_list);
            _list.Columns.Add("상태", Theme.S(64));
            _list.Columns.Add("프로그램", Theme.S(160));
            _list.Columns.Add("현재 저장 폴더", Theme.S(250));
            _list.Columns.Add("새 저장 폴더", Theme.S(250));
            _list.Columns.Add("파일", Theme.S(236));
            Surface surface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            surface.Controls.Add(_list);

            _detail = new TextBox { Dock = DockStyle.Bottom, Height = Theme.S(118), Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Background, ForeColor = Theme.Text, Font = Theme.MetaFont, TabStop = false };
            Theme.ApplyNativeTheme(_detail);
            Panel splitter = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(8), BackColor = Theme.Background };
            // Deselection fires this event too, with no selected items. It is ignored, so the
            // detail keeps showing the last item.
            _list.SelectedIndexChanged += delegate { if (_list.SelectedItems.Count > 0) ShowDetail(_list.SelectedItems[0].Tag as InstallerFolderItem); };
            Panel center = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background };
            // WinForms docks the last-added control first. The detail box takes the bottom, the
            // splitter sits above it, and the surface fills what is left.
            center.Controls.Add(surface);
            center.Controls.Add(splitter);
            center.Controls.Add(_detail);

            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            _apply = new FlatButton(move ? "변경하여 이동" : "경로 변경", ButtonVariant.Primary, Glyph.Folder);
            // The close button reads as cancel when applying is possible and as close otherwise.
            // Either way it ends the dialog with Cancel.
            _close = new FlatButton(_preview.CanApply ? "취소" : "닫기", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            _status = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, Font = Theme.MetaFont, BackColor = System.Drawing.Color.Transparent, UseMnemonic = false };
            // The button is disabled when applying is blocked. Apply re-checks CanApply anyway, so
            // calling it directly cannot bypass the gate.
            _apply.Enabled = _preview.CanApply;
            _apply.Click += delegate { Apply(); };
            footer.Controls.AddRange(new Control[] { _status, _apply, _close });
            // Right-aligns close, puts apply 8 scaled pixels to its left and gives the status
            // label the remaining width, never negative.
            footer.Resize += delegate
            {
                int side = Theme.S(16);
                int top = (footer.Height - _apply.Height) / 2;
                _close.Location = new Point(footer.Width - side - _close.Width, top);
                _apply.Location = new Point(_close.Left - Theme.S(8) - _apply.Width, top);
                _status.SetBounds(side, 0, Math.Max(0, _apply.Left - side * 2), footer.Height);
            };

            // The same docking order applies here: center is added first so it fills the space
            // header and footer leave.
            Controls.Add(center);
            Controls.Add(header);
            Controls.Add(footer);
            CancelButton = _close;
            // Enter triggers apply only when applying is possible; otherwise no accept button is
            // set.
            if (_preview.CanApply) AcceptButton = _apply;
            // Filled before the status text is set, so the first row and its detail are already
            // shown when the form appears.
            Populate();
            if (_preview.CanApply)
            {
                _status.ForeColor = Theme.Muted;
                // Three status wordings: path-only, move with files to carry, and move with
                // nothing to carry, where only folders change.
                if (!move) _status.Text = "설치 파일 저장 폴더 " + _preview.ChangeCount + "개를 바꿉니다. 이미 받은 파일은 그대로 둡니다.";
                else if (_preview.MoveCount > 0) _status.Text = "설치 파일 " + _preview.MoveCount + "개를 옮기고 저장 폴더 " + _preview.ChangeCount + "개를 바꿉니다.";
                else _status.Text = "옮길 설치 파일이 없습니다. 저장 폴더 " + _preview.ChangeCount + "개만 바꿉니다.";
            }
            else
            {
                _status.ForeColor = Theme.Warning;
                // The block reason is followed by a note that nothing was changed.
                _status.Text = _preview.BlockText + " 아무것도 바꾸지 않았습니다.";
            }
        }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); FitToWorkingArea(); }

        /// <summary>
        /// Fixed-height label that ellipsizes overflow. The 940 width is only initial, since
        /// LayoutHeader resets it. UseMnemonic is off so an '&amp;' in a path shows as is.
        /// </summary>
        private static Label NewLine(string text, Color color, Font font)
        {
            return new Label { Text = text ?? "", AutoSize = false, AutoEllipsis = true, Left = Theme.S(16), Height = Theme.S(24), Width = Theme.S(940), ForeColor = color, Font = font, BackColor = System.Drawing.Color.Transparent, UseMnemonic = false };
        }

        /// <summary>
        /// Resizes the three header lines to the panel width, at least 120 scaled. It lets the rule
        /// text wrap to its measured height and moves counts below it.
        /// </summary>
        private static void LayoutHeader(Panel header, Label root, Label rule, Label counts)
        {
            int width = Math.Max(Theme.S(120), header.ClientSize.Width - Theme.S(32));
            root.Width = width;
            rule.Width = width;
            counts.Width = width;
            // Measured with the same flags RuleFits uses, so the test check agrees with the
            // layout.
            int textHeight = TextRenderer.MeasureText(rule.Text, rule.Font, new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;
            rule.Height = Math.Max(Theme.S(24), textHeight + Theme.S(4));
            counts.Top = rule.Bottom + Theme.S(4);
            int height = counts.Bottom + Theme.S(14);
            // Changing Height raises Resize again. Setting it only on a real change stops that
            // from looping.
            if (header.Height != height) header.Height = height;
        }

        /// <summary>
        /// In move mode, an item with files to carry shows as moving even when its folder is
        /// already the new one. Otherwise it shows as unchanged when Same and as changed when not.
        /// </summary>
        private string StatusLabel(InstallerFolderItem item)
        {
            if (item.Same) return _preview.Move && item.ToMove(true).Count > 0 ? "이동" : "그대로";
            return _preview.Move && item.ToMove(true).Count > 0 ? "이동" : "변경";
        }

        /// <summary>
        /// Builds the per-row file summary for the current mode, falling back to a none message
        /// when no count applies.
        /// </summary>
        private string FilesText(InstallerFolderItem item)
        {
            bool move = _preview.Move;
            int moved = item.ToMove(move).Count;
            int kept = item.Kept(move).Count;
            int inPlace = item.InPlaceCount(move);
            List<string> parts = new List<string>();
            if (move)
            {
                if (moved > 0) parts.Add("옮김 " + moved);
                if (inPlace > 0) parts.Add("이미 새 폴더 " + inPlace);
                if (kept > 0) parts.Add("남김 " + kept);
            }
            else if (kept > 0) parts.Add("받은 파일 " + kept + "개 그대로");
            if (parts.Count == 0) parts.Add(move ? "옮길 파일 없음" : "받은 파일 없음");
            return string.Join(" · ", parts.ToArray());
        }

        /// <summary>
        /// BeginUpdate and EndUpdate bracket the refill, with EndUpdate in finally so the list is
        /// never left frozen after an exception.
        /// </summary>
        private void Populate()
        {
            _list.BeginUpdate();
            ListViewItem first = null;
            try
            {
                _list.Items.Clear();
                foreach (InstallerFolderItem item in _preview.Items)
                {
                    ListViewItem row = new ListViewItem(StatusLabel(item));
                    row.SubItems.Add(item.Name);
                    row.SubItems.Add(CurrentText(item));
                    row.SubItems.Add(_preview.NewFolder);
                    row.SubItems.Add(FilesText(item));
                    row.ToolTipText = item.Name + "\r\n현재: " + CurrentText(item) + "\r\n새 위치: " + _preview.NewFolder + "\r\n" + FilesText(item);
                    row.Tag = item;
                    // Greyed out when the item needs nothing, and warning-coloured when its
                    // current folder could not be read or when a move would leave files behind.
                    if (item.Same && (!_preview.Move || item.ToMove(true).Count == 0)) row.ForeColor = Theme.DisabledText;
                    else if (item.CurrentError.Length > 0 || (_preview.Move && item.Kept(true).Count > 0)) row.ForeColor = Theme.Warning;
                    _list.Items.Add(row);
                    // In move mode, the first item that leaves files behind is selected first, so
                    // its detail shows why they stay. Otherwise the first row is selected.
                    if (first == null && _preview.Move && item.Kept(true).Count > 0) first = row;
                }
                if (first == null && _list.Items.Count > 0) first = _list.Items[0];
                if (first != null) { first.Selected = true; first.Focused = true; }
            }
            finally { _list.EndUpdate(); }
            // Called directly so the detail matches the chosen row, and it is cleared when the
            // list is empty.
            ShowDetail(first == null ? null : first.Tag as InstallerFolderItem);
        }

        /// <summary>
        /// Falls back to the raw setting marked as unreadable, then to a not-set marker.
        /// </summary>
        private static string CurrentText(InstallerFolderItem row)
        {
            if (row.CurrentFolder.Length > 0) return row.CurrentFolder;
            if (row.CurrentSetting.Length > 0) return row.CurrentSetting + " (읽지 못함)";
            return "(지정 안 됨)";
        }

        private void ShowDetail(InstallerFolderItem row)
        {
            if (row == null) { _detail.Text = ""; return; }
            _detail.Text = DetailText(_preview, row);
        }

        /// <summary>
        /// Static and internal, so the same text can be built and checked without the dialog. Lines
        /// are joined with CRLF for the multi-line TextBox.
        /// </summary>
        internal static string DetailText(InstallerFolderPreview preview, InstallerFolderItem row)
        {
            bool move = preview.Move;
            List<string> lines = new List<string>();
            lines.Add(row.Name + (row.Same ? " · 이미 이 폴더에 저장하고 있습니다" : ""));
            lines.Add("현재: " + CurrentText(row) + (row.CurrentError.Length > 0 ? " - " + row.CurrentError : ""));
            lines.Add("새 위치: " + preview.NewFolder);
            List<InstallerFolderFile> moved = row.ToMove(move);
            List<InstallerFolderFile> kept = row.Kept(move);

            if (move)
            {
                lines.Add(moved.Count > 0 ? "옮길 파일: " + Names(moved) : "옮길 파일: 없음 (저장 폴더만 바꿉니다)");
                // Counted with true because this branch runs only in move mode.
                if (row.InPlaceCount(true) > 0) lines.Add("이미 새 폴더에 있는 파일 " + row.InPlaceCount(true) + "개는 그대로입니다.");
                // Each kept file gets its own line with the engine's reason, or a fallback saying
                // it is not certain the file belongs to this program.
                foreach (InstallerFolderFile file in kept)
                    lines.Add("그대로 둘 파일: " + file.File + " - " + (file.Why.Length > 0 ? file.Why : "이 프로그램이 받은 파일인지 확실하지 않습니다"));
            }
            else lines.Add(kept.Count > 0 ? "이미 받은 파일(그대로 둠): " + Names(kept) : "이미 받은 파일: 없음");
            // Files that are recorded but absent are reported in both modes and are never moved or
            // kept.
            if (row.MissingCount > 0) lines.Add("받은 기록만 있고 파일이 없는 항목 " + row.MissingCount + "개 (이미 옮겼거나 지운 파일)");
            return string.Join("\r\n", lines.ToArray());
        }

        /// <summary>
        /// Lists at most 8 names and then a count of the rest. Example: 11 files give 8 names plus
        /// a remainder of 3.
        /// </summary>
        private static string Names(List<InstallerFolderFile> files)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < files.Count && i < 8; i++) names.Add(files[i].File);
            if (files.Count > 8) names.Add("외 " + (files.Count - 8) + "개");
            return string.Join(", ", names.ToArray());
        }

        /// <summary>
        /// Makes no folder or file change itself. It only ends the dialog with OK, and does nothing
        /// while CanApply is false.
        /// </summary>
        private bool Apply()
        {
            if (!_preview.CanApply) return false;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        // --- test seam --------------------------------------------------
        internal int RowCount { get { return _list.Items.Count; } }
        internal bool ApplyEnabled { get { return _apply.Enabled; } }
        internal string ApplyText { get { return _apply.Text; } }
        internal string StatusText { get { return _status.Text; } }
        internal string DetailTextShown { get { return _detail.Text; } }
        internal string RuleText { get { return _rule.Text; } }
        /// <summary>
        /// True when the wrapped rule text fits the label's current height, measured as
        /// LayoutHeader measures it.
        /// </summary>
        internal bool RuleFits { get { return TextRenderer.MeasureText(_rule.Text, _rule.Font, new Size(_rule.Width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height <= _rule.Height; } }

        /// <summary>
        /// One string per row, with cells in column order joined by " | ".
        /// </summary>
        internal List<string> RowTexts()
        {
            List<string> rows = new List<string>();
            foreach (ListViewItem row in _list.Items)
            {
                List<string> cells = new List<string>();
                foreach (ListViewItem.ListViewSubItem cell in row.SubItems) cells.Add(cell.Text);
                rows.Add(string.Join(" | ", cells.ToArray()));
            }
            return rows;
        }

        /// <summary>
        /// Same path as the apply button: returns false and leaves the dialog open when applying is
        /// blocked.
        /// </summary>
        internal bool ApplySelection() { return Apply(); }
    }
}

/*
 * Lets the user pick one folder inside an unpacked package whose contents should sit directly at
 * the install root, and converts related settings to match. The constructor builds a header from
 * the PromoteFolderTree summary, a tree view of its folders, a read-only preview box and a footer
 * with accept, re-check and cancel buttons. Every change of tree selection or of the drop-top
 * checkbox reruns ShowPreview. ShowPreview rewrites the preview, decides whether accepting is
 * allowed and sets the status line. Accept uses the same path mapping (SavedFolder, Saved) to fill
 * the result properties that the caller reads after an OK close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // Pick which inner folder of an installation package is the one to install
    // directly: its contents land at the install folder's ROOT. The dialog shows
    // the whole folder tree, previews the resulting layout and hands the choice
    // back to be applied when the settings are saved. The other folders are left
    // exactly as they are.
    internal sealed class PromoteFolderDialog : ThemedDialog
    {
        internal const string Note = "고른 폴더 안의 내용을 설치 폴더 바로 아래에 놓습니다. 다른 폴더는 그대로 둡니다.";
        internal const string RecheckText = "다시 확인";

        /// <summary>
        /// Package summary that everything reads from; a null argument becomes an empty tree, so
        /// the rest of the dialog never checks it for null.
        /// </summary>
        private readonly PromoteFolderTree _tree;
        private readonly TreeView _folders;
        private readonly TextBox _preview;
        private readonly Label _status;
        private readonly FlatButton _ok;
        /// <summary>
        /// Version-check EXE path, trimmed; empty means there is no EXE path to remap.
        /// </summary>
        private readonly string _exePath;
        /// <summary>
        /// Expected-file paths with blank entries dropped and the rest trimmed; ShowPreview and
        /// Accept map them index by index.
        /// </summary>
        private readonly List<string> _expected;
        /// <summary>
        /// Name of the package's single top folder, or empty when there is none; an empty value
        /// leaves the drop-top checkbox hidden and unticked.
        /// </summary>
        private readonly string _top;
        private readonly CheckBox _dropTop;

        // What the dialog hands back: the folder to record - ""
        // when the unpacked files already sit at the install root - and whether
        // the unpack level must step up with it.
        public string ChosenFolder { get; private set; }
        public bool NewMoveDirUp { get; private set; }
        // The EXE path and expected-file names converted to the chosen layout,
        // so the checks point at where the files will be. Null when no setting
        // changes - the caller keeps what it already had.
        public string NewVersionExePath { get; private set; }
        public string[] NewExpectedFiles { get; private set; }
        /// <summary>
        /// current is the folder recorded so far; it is selected on open when it exists in this
        /// package's tree.
        /// </summary>
        public PromoteFolderDialog(PromoteFolderTree tree, string current, string versionExePath, IEnumerable<string> expectedFiles)
        {
            _tree = tree ?? new PromoteFolderTree();
            _exePath = (versionExePath ?? "").Trim();
            _expected = new List<string>();
            if (expectedFiles != null) foreach (string file in expectedFiles) if (!string.IsNullOrWhiteSpace(file)) _expected.Add(file.Trim());
            Text = "올릴 폴더 선택";
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            ClientSize = Theme.S(820, 580);
            MinimumSize = Theme.S(640, 460);

            var header = new Panel { Dock = DockStyle.Top, Height = Theme.S(116), Padding = Theme.P(16, 12, 16, 6), BackColor = Theme.Background };
            var label = new Label
            {
                AutoSize = false, AutoEllipsis = true, Left = Theme.S(16), Top = Theme.S(10), Height = Theme.S(24),
                ForeColor = Theme.Text, Font = Theme.BodyBoldFont, BackColor = Color.Transparent, UseMnemonic = false,
                Text = "배포 파일: " + string.Join(", ", _tree.Assets.ToArray()) + (_tree.Version.Length > 0 ? " · 버전 " + _tree.Version : "")
                    + " · 파일 " + _tree.FileCount + "개"
            };
            // The first help sentence says whether the tree was read after the one-level move-up,
            // with the move-up skipped, or exactly as unpacked.
            string prefix = _tree.MoveDirUp ? "'압축 해제 후 하위 폴더 1단 올리기'를 적용한 뒤의 구성입니다." :
                (_tree.MoveDirUpSkipped ? "맨 위가 폴더 하나가 아니라 '1단 올리기'는 적용되지 않은 구성입니다." : "압축을 푼 그대로의 구성입니다.");
            var help = new Label
            {
                Text = prefix + " " + Note + (_tree.Truncated ? " (폴더가 많아 앞의 4,000개만 보입니다)" : ""),
                AutoSize = false, AutoEllipsis = true, Left = Theme.S(16), Top = Theme.S(38), Height = Theme.S(44),
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, UseMnemonic = false
            };
            // How the package contents were read.
            var how = new Label
            {
                Text = HowReadText(_tree), AutoSize = false, AutoEllipsis = true,
                Left = Theme.S(16), Top = Theme.S(84), Height = Theme.S(24),
                ForeColor = Theme.Muted, Font = Theme.MetaFont, BackColor = Color.Transparent, UseMnemonic = false
            };
            header.Controls.AddRange(new Control[] { label, help, how });
            // The header's children track its width.
            header.Resize += delegate
            {
                // Each label sits 16 scaled pixels in from both sides, matching the Left of 16
                // given to each of them.
                foreach (Control inside in header.Controls) inside.Width = header.ClientSize.Width - Theme.S(32);
            };

            // The folder tree. Selecting a folder previews what 'move this folder up' produces.
            _folders = new TreeView
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, BackColor = Theme.Card,
                ForeColor = Theme.Text, Font = Theme.BodyFont, HideSelection = false, ShowLines = true
            };
            Theme.ApplyNativeTheme(_folders);
            // Maps folder paths, case-insensitively, to their nodes so each later entry can find
            // its parent node.
            var nodes = new Dictionary<string, TreeNode>(StringComparer.OrdinalIgnoreCase);
            _folders.BeginUpdate();
            try
            {
                foreach (PromoteFolderEntry folder in _tree.Folders)
                {
                    var node = new TreeNode(folder.Name + "  (파일 " + folder.Files + "개"
                        + (folder.Folders > 0 ? " · 폴더 " + folder.Folders + "개" : "") + ")") { Tag = folder };
                    TreeNode parent;
                    // A parent is only found if it was added earlier, so nesting relies on the
                    // tree listing parents before children; an entry whose parent is not found
                    // lands at the root rather than being dropped.
                    if (folder.Parent.Length > 0 && nodes.TryGetValue(folder.Parent, out parent)) parent.Nodes.Add(node);
                    else _folders.Nodes.Add(node);
                    nodes[folder.Path] = node;
                }
                // Only the top-level nodes are expanded; deeper levels start collapsed.
                foreach (TreeNode node in _folders.Nodes) node.Expand();
            }
            finally
            {
                _folders.EndUpdate();
            }
            _folders.AfterSelect += delegate { ShowPreview(); };

            var surface = new Surface { Dock = DockStyle.Fill, Padding = Theme.P(1) };
            surface.Controls.Add(_folders);
            _preview = new TextBox
            {
                Dock = DockStyle.Right, Width = Theme.S(380), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Card, ForeColor = Theme.Text, Font = Theme.MetaFont, WordWrap = true
            };
            var body = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 0, 16, 0), BackColor = Theme.Background };
            var handle = new Panel { Dock = DockStyle.Right, Width = Theme.S(10), BackColor = Theme.Background };
            // WinForms docks controls in reverse order of addition, so the preview, the gap strip
            // and the checkbox added after the surface take their edges first and the tree's
            // surface fills what remains; header, footer and body below follow the same rule.
            body.Controls.Add(surface);
            body.Controls.Add(handle);
            body.Controls.Add(_preview);

            // When the package has a single top folder, dropping it (together with
            // 'move up one level') is offered and ticked by default.
            _top = _tree.SingleTopFolder;
            _dropTop = new CheckBox
            {
                Dock = DockStyle.Bottom, Height = Theme.S(44), Checked = _top.Length > 0, Visible = _top.Length > 0,
                AutoEllipsis = true, ForeColor = Theme.Text, BackColor = Theme.Background,
                Font = Theme.MetaFont, UseMnemonic = false,
                Text = "맨 위 폴더 '" + _top + "'를 빼고 저장 ('압축 해제 후 하위 폴더 1단 올리기'를 함께 켬 · 권장 - 이 폴더 이름은 다음 버전에서 바뀔 수 있습니다)"
            };
            _dropTop.CheckedChanged += delegate { ShowPreview(); };
            body.Controls.Add(_dropTop);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(60), BackColor = Theme.Background };
            // Starts disabled; only ShowPreview turns it on once a valid folder is selected.
            _ok = new FlatButton("이 폴더 선택", ButtonVariant.Primary, Glyph.Check) { Enabled = false };
            var cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Cancel };
            // Closes with Retry so the caller reads the package again.
            var recheck = new FlatButton(RecheckText, ButtonVariant.Secondary, Glyph.None) { DialogResult = DialogResult.Retry };
            _status = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.MetaFont, ForeColor = Theme.Muted, BackColor = Color.Transparent, UseMnemonic = false };
            _ok.Click += delegate { Accept(); };
            footer.Controls.AddRange(new Control[] { _status, _ok, recheck, cancel });
            footer.Resize += delegate
            {
                int right = Theme.S(16);
                // Centres the buttons vertically, using the accept button's height for all three.
                int top = (footer.Height - _ok.Height) / 2;
                // The footer buttons are placed from the right edge.
                cancel.Location = new Point(footer.Width - right - cancel.Width, top);
                _ok.Location = new Point(cancel.Left - Theme.S(8) - _ok.Width, top);
                recheck.Location = new Point(_ok.Left - Theme.S(8) - recheck.Width, top);
                // The status line fills what is left on the left.
                _status.SetBounds(right, 0, Math.Max(0, recheck.Left - right * 2), footer.Height);
            };

            Controls.Add(body);
            Controls.Add(header);
            Controls.Add(footer);

            AcceptButton = _ok;
            CancelButton = cancel;

            // The recorded folder may use forward slashes or a trailing separator; normalising it
            // to match the tree's keys turns "bin/x/" into "bin\x".
            string currentPath = (current ?? "").Replace('/', '\\').TrimEnd('\\');
            TreeNode found;
            // Falls back to the first root node when the recorded folder is empty or absent from
            // this package.
            if (currentPath.Length > 0 && nodes.TryGetValue(currentPath, out found)) { _folders.SelectedNode = found; found.EnsureVisible(); }
            else if (_folders.Nodes.Count > 0) _folders.SelectedNode = _folders.Nodes[0];
            // Set before ShowPreview because with no folders nothing is selected, and ShowPreview
            // then returns early without touching the status, so this warning stays.
            if (_tree.Folders.Count == 0) SetStatus("이 배포 파일에는 폴더가 없습니다 - 올릴 폴더를 쓸 필요가 없습니다.", true);
            // Called explicitly so the preview, the status and the accept button match the initial
            // selection.
            ShowPreview();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            FitToWorkingArea();
        }
        /// <summary>
        /// Test helper: selects the node whose folder path matches case-insensitively. It returns
        /// false and leaves the selection alone when none does.
        /// </summary>
        internal bool SelectFolder(string path)
        {
            foreach (TreeNode node in AllNodes(_folders.Nodes))
            {
                var folder = node.Tag as PromoteFolderEntry;
                if (folder != null && string.Equals(folder.Path, path, StringComparison.OrdinalIgnoreCase)) { _folders.SelectedNode = node; return true; }
            }
            return false;
        }
        internal string PreviewText { get { return _preview.Text; } }
        internal string StatusText { get { return _status.Text; } }
        internal bool CanAccept { get { return _ok.Enabled; } }

        // For the tests: press the accept button.
        internal void PressAccept()
        {
            Accept();
        }
        /// <summary>
        /// Counts every node at every depth through AllNodes.
        /// </summary>
        internal int NodeCount { get { int count = 0; foreach (TreeNode node in AllNodes(_folders.Nodes)) count++; return count; } }

        private PromoteFolderEntry Selected
        {
            // Null when nothing is selected or the node carries no folder entry.
            get { return _folders.SelectedNode == null ? null : (_folders.SelectedNode.Tag as PromoteFolderEntry); }
        }
        // The selected folder's contents expressed at the folder's PARENT level:
        // where they would sit after the inner folder is removed.
        private static string Moved(string path, string folder)
        {
            // Example: Moved("app\bin\run.exe", "app") gives "bin\run.exe". Moved("app", "app")
            // and Moved("other\x", "app") give null, because neither starts with "app\".
            string prefix = folder + "\\";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? path.Substring(prefix.Length) : null;
        }
        // The line telling how the package contents were read.
        internal static string HowReadText(PromoteFolderTree tree)
        {
            var states = tree.CheckedLocalText;
            // Method is compared case-insensitively: "List" and "Extract" get their own wording
            // and any other value a generic one. The extract note is appended only when it is
            // non-empty.
            string state = string.Equals(tree.Method, "List", StringComparison.OrdinalIgnoreCase) ? "압축 목록으로 확인(풀지 않음)"
                : string.Equals(tree.Method, "Extract", StringComparison.OrdinalIgnoreCase)
                    ? "작업 폴더에 풀어서 확인" + (tree.MethodNote.Length > 0 ? " - " + tree.MethodNote : "") : "확인";
            // The local-check text and the cache marker are added only when present.
            return state + (states.Length > 0 ? " · " + states : "")
                + (tree.FromCache ? " (같은 배포 파일의 보관한 목록)" : "") + " · 실제 업데이트는 받은 파일을 다시 풀어 확인합니다 · [다시 확인]로 새로 읽기";
        }
        /// <summary>
        /// Checking _top as well keeps DropTop false for packages without a single top folder.
        /// </summary>
        private bool DropTop { get { return _top.Length > 0 && _dropTop.Checked; } }

        // Where the selected folder reads after the top folder is dropped.
        private string SavedFolder(PromoteFolderEntry entry)
        {
            // Without the drop, the recorded folder is simply the entry's own path.
            if (!DropTop) return entry.Path;
            // Choosing the top folder itself records "", because the move-up setting already puts
            // its contents at the root.
            if (string.Equals(entry.Path, _top, StringComparison.OrdinalIgnoreCase)) return "";
            // Example: with top "pkg" and entry "pkg\bin" the result is "bin"; an entry outside
            // the top folder keeps its path.
            return Moved(entry.Path, _top) ?? entry.Path;
        }
        // The new level for a file or folder INSIDE the popped-up folder, or
        // null when it is not inside the selected folder at all.
        private string Saved(string path, PromoteFolderEntry entry)
        {
            string selected = SavedFolder(entry);
            // Paths under the selected folder lose its whole path: with DropTop and entry
            // "pkg\bin", "pkg\bin\app.exe" becomes "app.exe". The step is skipped when the top
            // folder itself is chosen, so its files fall through to the next line.
            if (selected.Length > 0) { string moved = Moved(path, entry.Path); if (moved != null) return moved; }
            // Other paths only move when the top folder is dropped, so "pkg\readme.txt" becomes
            // "readme.txt". Without the drop the result is null, meaning unchanged.
            return DropTop ? Moved(path, _top) : null;
        }
        // The collisions the save would create: within the popped-up folder
        // itself or within the drop target.
        private List<string> ConflictsOf(PromoteFolderEntry entry)
        {
            // Without the drop, the tree's precomputed conflicts for promoting this folder apply.
            // With the drop, the move-up variant is used, and choosing the top folder itself can
            // never collide.
            if (!DropTop) return entry.Conflicts;
            return SavedFolder(entry).Length > 0 ? entry.ConflictsIfUp : new List<string>();
        }

        private void ShowPreview()
        {
            PromoteFolderEntry entry = Selected;
            // No selection, including an empty tree, clears the preview and disables accepting;
            // the status line is left as it was.
            if (entry == null) { _preview.Text = ""; _ok.Enabled = false; return; }
            var text = new StringBuilder();
            if (DropTop)
            {
                string inner = SavedFolder(entry);
                text.Append(inner.Length > 0 ? "저장할 설정: '압축 해제 후 하위 폴더 1단 올리기' 켬 · 올릴 폴더 '" + inner + "'"
                    : "저장할 설정: '압축 해제 후 하위 폴더 1단 올리기'만 켬 (올릴 폴더 없음 - '" + _top + "'의 내용이 설치 폴더 바로 아래)");
                text.Append("\r\n\r\n");
            }
            text.Append("올리면 이렇게 놓입니다:");
            // Each sample file is shown moving from under the selected folder to the root.
            foreach (string sample in entry.Sample)
                text.Append("\r\n  ").Append(entry.Path).Append('\\').Append(sample).Append(" → ").Append(sample);
            // Direct subfolders are found by scanning all folders for ones whose Parent equals
            // this entry's path.
            foreach (PromoteFolderEntry child in _tree.Folders)
                if (string.Equals(child.Parent, entry.Path, StringComparison.OrdinalIgnoreCase))
                    text.Append("\r\n  ").Append(child.Path).Append("\\ → ").Append(child.Name).Append("\\ (안의 구조 그대로)");
            // Only the sample files are listed; anything beyond them is summarised as a count.
            int shown = entry.Sample.Count;
            if (entry.Files > shown) text.Append("\r\n  … 파일 ").Append(entry.Files - shown).Append("개 더");
            text.Append("\r\n\r\n그대로 두는 항목:");
            int others = 0;
            if (DropTop)
            {
                // The other folders and files inside the dropped top folder stay
                // beside what was moved up.
                string inner = SavedFolder(entry);
                // The first segment of the recorded folder names the child of the top folder that
                // holds the selection, and that child is marked as keeping only the rest.
                string innerName = inner.Length > 0 ? inner.Split('\\')[0] : "";
                PromoteFolderEntry popped = _tree.Find(_top);
                // Children are listed only when an inner folder is chosen; picking the top folder
                // itself moves everything, so nothing is left beside it.
                foreach (PromoteFolderEntry child in _tree.Folders)
                    if (string.Equals(child.Parent, _top, StringComparison.OrdinalIgnoreCase) && inner.Length > 0)
                    {
                        text.Append("\r\n  ").Append(child.Name).Append('\\');
                        if (string.Equals(child.Name, innerName, StringComparison.OrdinalIgnoreCase)) text.Append(" (고른 폴더를 뺀 나머지 · 비게 되면 정리)");
                        others++;
                    }
                if (inner.Length > 0 && popped != null)
                {
                    // Files directly inside the top folder are also shown as left in place.
                    foreach (string sample in popped.Sample) { text.Append("\r\n  ").Append(sample); others++; }
                    if (popped.Files > popped.Sample.Count) text.Append("\r\n  … 파일 ").Append(popped.Files - popped.Sample.Count).Append("개 더");
                }
            }
            else
            {
                // The selected folder's top-level ancestor, or the folder itself when it is at the
                // top.
                string selectedTop = entry.Path.Split('\\')[0];
                foreach (string topFolder in _tree.TopFolders())
                    if (!string.Equals(topFolder, selectedTop, StringComparison.OrdinalIgnoreCase) || entry.Parent.Length != 0)
                    {
                        text.Append("\r\n  ").Append(topFolder).Append('\\');
                        if (string.Equals(topFolder, selectedTop, StringComparison.OrdinalIgnoreCase)) text.Append(" (고른 폴더를 뺀 나머지 · 비게 되면 정리)");
                        others++;
                    }
                foreach (string rootFile in _tree.RootFiles)
                {
                    text.Append("\r\n  ").Append(rootFile);
                    others++;
                }
                // Root files beyond the listed ones appear only as a count.
                if (_tree.RootFileCount > _tree.RootFiles.Count) text.Append("\r\n  … 파일 ").Append(_tree.RootFileCount - _tree.RootFiles.Count).Append("개 더");
            }
            // others counts listed items only, so the "none" line appears whenever nothing is
            // listed.
            if (others == 0) text.Append("\r\n  (없음)");
            string exeSaved = _exePath.Length > 0 ? Saved(_exePath, entry) : null;
            var expectedSaved = new List<string>();
            bool expectedMoves = false;
            // Same mapping as in Accept; if only one of them changes, the preview and the saved
            // settings would disagree.
            for (int i = 0; i < _expected.Count; i++)
            {
                string saved = Saved(_expected[i], entry);
                if (saved != null) expectedMoves = true;
                // Paths outside the moved folders stay as they are.
                expectedSaved.Add(saved ?? _expected[i]);
            }
            // The section on related settings appears only when something actually changes.
            if (exeSaved != null || expectedMoves || DropTop)
            {
                text.Append("\r\n\r\n함께 바꿀 설정(저장 전에 편집기에 반영):");
                if (DropTop) text.Append("\r\n  압축 해제 후 하위 폴더 1단 올리기: 켬");
                if (exeSaved != null) text.Append("\r\n  버전 확인 EXE 상대경로: ").Append(_exePath).Append(" → ").Append(exeSaved);
                // Only expected files whose mapped path differs are listed, compared
                // case-sensitively.
                for (int i = 0; i < _expected.Count; i++)
                    if (!string.Equals(_expected[i], expectedSaved[i], StringComparison.Ordinal))
                        text.Append("\r\n  기대 파일: ").Append(_expected[i]).Append(" → ").Append(expectedSaved[i]);
            }
            _preview.Text = text.ToString();
            // A collision is refused here rather than overwriting or merging.
            List<string> collides = ConflictsOf(entry);
            // Choosing the dropped top folder itself only turns on 'move up one level'.
            if (DropTop && SavedFolder(entry).Length == 0)
            {
                _ok.Enabled = true;
                SetStatus("'" + _top + "'의 내용을 '1단 올리기'로 설치 폴더 바로 아래에 놓습니다 (올릴 폴더는 쓰지 않음).", false);
            }
            else if (collides.Count > 0)
            {
                _ok.Enabled = false;
                SetStatus("이 폴더는 고를 수 없습니다: 안의 '" + string.Join("', '", collides.ToArray()) + "'과(와) 같은 이름이 설치 폴더 바로 아래 자리에 이미 있습니다(덮어쓰거나 합치지 않음).", true);
            }
            else if (entry.Files + entry.Folders == 0)
            {
                _ok.Enabled = false;
                SetStatus("빈 폴더는 고를 수 없습니다.", true);
            }
            else
            {
                _ok.Enabled = true;
                SetStatus("'" + entry.Path + "' 안의 파일 " + entry.Files + "개 · 폴더 " + entry.Folders + "개를 설치 폴더 바로 아래에 놓습니다.", false);
            }
        }
        private void Accept()
        {
            PromoteFolderEntry entry = Selected;
            // Accept is also reachable through PressAccept, so a disabled choice is refused here
            // as well.
            if (entry == null || !_ok.Enabled) return;
            ChosenFolder = SavedFolder(entry);
            NewMoveDirUp = DropTop;
            // Null when there is no EXE path or the path lies outside the moved folders.
            string exe = _exePath.Length > 0 ? Saved(_exePath, entry) : null;
            NewVersionExePath = exe;
            bool any = false;
            var files = new List<string>();
            foreach (string file in _expected)
            {
                string saved = Saved(file, entry);
                if (saved != null) any = true;
                files.Add(saved ?? file);
            }
            // Null unless at least one expected file moved; when some did, the unmoved entries are
            // carried over unchanged.
            NewExpectedFiles = any ? files.ToArray() : null;
            // Setting DialogResult on a modal form closes it with OK.
            DialogResult = DialogResult.OK;
        }

        private void SetStatus(string text, bool warning)
        {
            _status.Text = text ?? "";
            // Warnings use the theme's warning colour; other messages use the muted one.
            _status.ForeColor = warning ? Theme.Warning : Theme.Muted;
        }

        /// <summary>
        /// Depth-first: each node comes before its children, and the recursion covers every level.
        /// </summary>
        private static IEnumerable<TreeNode> AllNodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in AllNodes(node.Nodes)) yield return child;
            }
        }
    }
}

/*
 * Lays out the editor's two columns and its footer, scrolls the editor with the mouse wheel, and
 * runs the dialogs that fill in its fields: install folder, source page, wildcard wizard, GitHub
 * release file picker, preserve and delete lists, rename rule and duplicate file choice. Most
 * dialogs read the current form values or `_sourceApp` (whose "SourceType" entry picks the source
 * branch), write their result back into a field or list, and then report it through `SetStatus`,
 * with `UpdateManageButtons` refreshing the manager buttons' labels and highlights. Several
 * internal delegate properties, when set, replace a dialog's modal show or its whole picker with
 * code, and the internal getters expose the current values and button states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Highlights the memo button and switches its tooltip between two texts depending on
        /// whether a memo exists.
        /// </summary>
        internal void SetMemoState(bool hasMemo)
        {
            _memoButton.Highlighted = hasMemo;
            _toolTip.SetToolTip(_memoButton, hasMemo
                ? "마우스 휠 클릭시 작성한 메모 표시 · 메모 있음 (클릭하면 수정)"
                : "마우스 휠 클릭시 작성한 메모 표시");
        }

        internal FlatButton MemoButton { get { return _memoButton; } }

        internal TextBox ProgramNameBox { get { return _name; } }

        /// <summary>
        /// Decides whether Enter should save, given the innermost focused control. No focus counts
        /// as save. A multiline text box keeps Enter for new lines, an open combo drop-down keeps
        /// it for picking an item, and a button keeps it for its own click.
        /// </summary>
        internal static bool EnterSaves(Control focused)
        {
            if (focused == null) return true;
            TextBoxBase box = focused as TextBoxBase;
            if (box != null && box.Multiline) return false;
            ComboBox combo = focused as ComboBox;
            if (combo != null && combo.DroppedDown) return false;
            if (focused is ButtonBase) return false;
            return true;
        }

        /// <summary>
        /// Walks down nested ContainerControl.ActiveControl links to the innermost focused control,
        /// because this control's own ActiveControl may be a container that holds the real focus.
        /// </summary>
        private Control FocusedLeaf()
        {
            Control current = ActiveControl;
            while (current is ContainerControl && ((ContainerControl)current).ActiveControl != null)
                current = ((ContainerControl)current).ActiveControl;
            return current;
        }

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Top-down, non-wrapping and grow-and-shrink auto-sized, so a column's height follows its
        /// sections and its Bottom is valid right after PerformLayout.
        /// </summary>
        private static FlowLayoutPanel CreateColumn()
        {
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                BackColor = Theme.Background,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
        }

        /// <summary>
        /// The `_layingOut` flag stops a nested call while bounds are being changed, and the
        /// finally block clears it even if a step throws. Nothing runs until the layout panel and
        /// scroll host exist and the layout is visible.
        /// </summary>
        private void LayoutColumns()
        {
            if (_layingOut || _layout == null || _scroll == null || !_layout.Visible) return;
            _layingOut = true;
            try
            {
                int pad = Theme.S(16);
                int gap = Theme.S(16);
                int available = _scroll.ClientSize.Width;
                // Space for the vertical scroll bar is reserved even while the bar is hidden, so
                // the column width does not jump when the content grows tall enough to show it.
                if (!_scroll.VerticalScroll.Visible)
                    available -= SystemInformation.VerticalScrollBarWidth;
                // For example, if the Theme.S results equal their arguments and the client width
                // is 1000 with the bar shown, contentWidth is 968. That clears the 736 threshold,
                // so there are two columns of min(476, 640) = 476. At a client width of 700,
                // contentWidth is 668 and a single 668 column is used.
                int contentWidth = Math.Max(Theme.S(280), available - pad * 2);

                bool two = contentWidth >= Theme.S(360) * 2 + gap;
                int colWidth = two
                    ? Math.Min((contentWidth - gap) / 2, Theme.S(640))
                    : Math.Min(contentWidth, Theme.S(680));
                _twoColumns = two;

                ApplyColumnWidth(_leftColumn, colWidth);
                ApplyColumnWidth(_rightColumn, colWidth);
                // Columns are laid out now so their Bottom values reflect the new section widths
                // before positions and the scroll height are computed.
                _leftColumn.PerformLayout();
                _rightColumn.PerformLayout();

                _leftColumn.Location = new Point(pad, pad);
                // In single-column mode, the right column stacks directly under the left one.
                _rightColumn.Location = two
                    ? new Point(pad + colWidth + gap, pad)
                    : new Point(pad, _leftColumn.Bottom);

                int bottom = Math.Max(_leftColumn.Bottom, _rightColumn.Bottom) + pad;
                int layoutWidth = two ? pad * 2 + colWidth * 2 + gap : pad * 2 + colWidth;
                // The layout panel is placed at the current AutoScrollPosition (negative when
                // scrolled) so the scroll offset survives. The minimum scroll size has width 0, so
                // only vertical scrolling is set up.
                _layout.Bounds = new Rectangle(
                    _scroll.AutoScrollPosition.X, _scroll.AutoScrollPosition.Y,
                    layoutWidth, bottom);
                _scroll.AutoScrollMinSize = new Size(0, bottom);
                // The memo button sits over the basics section, so it has to follow every layout
                // change.
                PlaceMemoButton();
            }
            finally
            {
                _layingOut = false;
            }
        }

        /// <summary>
        /// Shows the memo button only when memos are enabled and an app is loaded. It is placed at
        /// the right end of the basics section's header and centred in the header height, in the
        /// coordinates of the left column's parent. X never goes left of Theme.S(120) past the
        /// section's left edge, and Y never goes below 0. The location and visibility are written
        /// only when they differ, and the button is brought in front of the section.
        /// </summary>
        private void PlaceMemoButton()
        {
            if (_memoButton == null || _basicsSection == null) return;
            bool shown = _memoEnabled && _sourceApp != null;
            if (_memoButton.Visible != shown) _memoButton.Visible = shown;
            if (!shown) return;
            int desiredX = _leftColumn.Left + _basicsSection.Left + _basicsSection.Width - Theme.S(16) - _memoButton.Width;
            int desiredY = _leftColumn.Top + _basicsSection.Top + (EditorSection.HeaderHeight - _memoButton.Height) / 2;
            Point location = new Point(
                Math.Max(_leftColumn.Left + _basicsSection.Left + Theme.S(120), desiredX),
                Math.Max(0, desiredY));
            if (_memoButton.Location != location) _memoButton.Location = location;
            _memoButton.BringToFront();
        }

        /// <summary>
        /// Only EditorSection children are resized; any other control in the column keeps its
        /// width.
        /// </summary>
        private static void ApplyColumnWidth(FlowLayoutPanel column, int width)
        {
            foreach (Control control in column.Controls)
            {
                EditorSection section = control as EditorSection;
                if (section != null) section.ApplyWidth(width);
            }
        }

        /// <summary>
        /// Verify sits at the left, Cancel at the right and Save to Cancel's left, all at a fixed
        /// height. Status fills the gap between them. If the save hint is shown and that gap is
        /// narrower than Theme.S(240), the footer grows by a block above the bar: one status line,
        /// two hint lines and 10 spacing. The buttons then move down by that block height.
        /// </summary>
        private void LayoutFooter()
        {
            if (_footer == null || _save == null || _cancel == null || _verify == null || _status == null)
                return;
            int pad = Theme.S(16);
            int buttonH = Theme.S(36);
            int barH = Theme.S(62);
            int statusLeft = pad + _verify.Width + Theme.S(12);
            int statusWidth = Math.Max(0, _footer.Width - pad - _cancel.Width - Theme.S(8)
                                          - _save.Width - Theme.S(12) - statusLeft);
            bool show = _saveHint != null && _saveHintShown;
            bool wrap = show && statusWidth < Theme.S(240);
            // The sample mixes Hangul and Latin letters so the measured line height covers both
            // scripts.
            int textLine = wrap ? TextRenderer.MeasureText("가Ag", Theme.MetaFont).Height : 0;
            int block = wrap ? textLine * 3 + Theme.S(10) : 0;
            // Height is assigned only when it changes, so an unchanged footer does not resize.
            if (_footer.Height != barH + block) _footer.Height = barH + block;

            int buttonTop = block + (barH - buttonH) / 2;
            _save.Height = _cancel.Height = _verify.Height = buttonH;
            _cancel.Location = new Point(_footer.Width - pad - _cancel.Width, buttonTop);
            _save.Location = new Point(_cancel.Left - Theme.S(8) - _save.Width, buttonTop);
            _verify.Location = new Point(pad, buttonTop);
            if (wrap)
            {
                int width = Math.Max(0, _footer.Width - 2 * pad);
                _status.SetBounds(pad, Theme.S(6), width, textLine);
                _saveHint.SetBounds(pad, Theme.S(6) + textLine, width, textLine * 2);
            }
            else if (show)
            {
                // With room to spare, the status takes the top half of the bar and the hint the
                // bottom half, raised by Theme.S(2).
                int half = barH / 2;
                _status.SetBounds(statusLeft, 0, statusWidth, half);
                _saveHint.SetBounds(statusLeft, half - Theme.S(2), statusWidth, barH - half);
            }
            else
            {
                _status.SetBounds(statusLeft, 0, statusWidth, barH);
            }
        }

        /// <summary>
        /// AutoScrollPosition.Y is negative when scrolled, so it is negated to get the offset. Only
        /// the sign of delta is used. With the usual 3-line setting the step is 54, and a positive
        /// delta moves 54 toward the top. Zero or negative line settings fall back to 3 lines.
        /// </summary>
        private void ScrollByWheel(int delta)
        {
            int current = Math.Max(0, -_scroll.AutoScrollPosition.Y);
            int lines = SystemInformation.MouseWheelScrollLines;
            if (lines <= 0) lines = 3;
            int step = Math.Max(48, lines * 18);
            int next = current - Math.Sign(delta) * step;
            int maximum = Math.Max(0,
                _scroll.VerticalScroll.Maximum - _scroll.ClientSize.Height + _scroll.VerticalScroll.LargeChange);
            // The target is clamped between 0 and the computed maximum, so a wheel turn never
            // scrolls past either end.
            next = Math.Max(0, Math.Min(maximum, next));
            _scroll.AutoScrollPosition = new Point(0, next);
        }

        /// <summary>
        /// The browser starts in the typed folder only if that folder exists. After a pick, a new
        /// draft with no forced purpose gets a status hint when the chosen folder already contains
        /// something.
        /// </summary>
        private void BrowseInstallPath()
        {
            using (FolderBrowserDialog folders = new FolderBrowserDialog())
            {
                folders.Description = "프로그램 설치 폴더를 선택하세요.";
                string current = (_installPath.Text ?? "").Trim();
                if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                    folders.SelectedPath = current;
                if (folders.ShowDialog(FindForm()) == DialogResult.OK)
                {
                    _installPath.Text = folders.SelectedPath;
                    if (NewDraft && _purpose.Length == 0
                        && FolderHasEntries(folders.SelectedPath))
                    {
                        SetStatus("고른 폴더에 이미 파일이 있습니다. 미리 복사해 둔 프로그램이면 '기존 프로그램 인식'으로 버전을 읽어 설치 없이 등록할 수 있습니다.");
                    }
                }
            }
        }

        /// <summary>
        /// Asks the enumerator for only its first entry instead of listing the whole folder. Any
        /// exception, such as a missing or unreadable folder, counts as empty.
        /// </summary>
        private static bool FolderHasEntries(string path)
        {
            try
            {
                using (IEnumerator<string> entries =
                    System.IO.Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                    return entries.MoveNext();
            }
            catch (Exception) { return false; }
        }

        private void OpenCurrentSourcePage()
        {
            try
            {
                // An empty or whitespace result means the current source type and fields give no
                // page, so only an information box is shown.
                string url = BuildCurrentSourceUrl();
                if (string.IsNullOrWhiteSpace(url))
                {
                    MessageBox.Show(FindForm(), "현재 설정에서 열 수 있는 원본 페이지를 만들 수 없습니다.",
                        "원본 페이지", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Uri uri;
                // Only HTTPS, except plain HTTP for a manually entered "Website" source page.
                bool websiteHttp = IsWebsiteSource
                    && url.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                    || (!uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) && !websiteHttp))
                {
                    throw new InvalidOperationException("안전한 HTTPS 원본 주소가 아닙니다.");
                }
                // Hosts are compared in lower case. GitHub and FileHorse subdomains pass through
                // the suffix checks, so "api.github.com" is accepted, but "github.com.example.org"
                // does not match.
                string host = uri.Host.ToLowerInvariant();
                bool wellKnownSource = host == "github.com" || host.EndsWith(".github.com")
                    || host == "community.chocolatey.org" || host == "sourceforge.net"
                    || host == "portableapps.com" || host == "filehorse.com" || host.EndsWith(".filehorse.com");
                // Other hosts are allowed only for the "Website" source type.
                if (!wellKnownSource && !host.Contains("microsoft"))
                {
                    // The fallback reads SourceType from `_sourceApp`, the same value that picked
                    // the URL branch in `BuildCurrentSourceUrl`.
                    string sourceType = EngineData.String(_sourceApp, "SourceType", "");
                    if (!sourceType.Equals("Website", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("허용된 다운로드 출처의 주소가 아닙니다.");
                }
                // The shell open hands the address to the default browser. Any failure above,
                // including the rejections, ends up as a warning box that shows the exception's
                // message.
                LogFolderOpener.ShellOpen(url);
            }
            catch (Exception error)
            {
                MessageBox.Show(FindForm(), error.Message, "원본 페이지",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private string BuildCurrentSourceUrl()
        {
            string source = EngineData.String(_sourceApp, "SourceType", "");
            if (source.Equals("GitHub", StringComparison.OrdinalIgnoreCase))
            {
                string repo = (_githubRepo.Text ?? "").Trim().Trim('/');
                if (repo.Length > 0) return "https://github.com/" + repo + "/releases";
            }
            if (source.Equals("WinGet", StringComparison.OrdinalIgnoreCase))
            {
                string id = (_wingetPackageId.Text ?? "").Trim();
                if (id.Length > 0)
                {
                    // A WinGet id such as "Vendor.App" gives folder letter "v" and path
                    // "Vendor/App", so dots become path separators. The id is not escaped.
                    string letter = id.Substring(0, 1).ToLowerInvariant();
                    string path = id.Replace('.', '/');
                    return "https://github.com/microsoft/winget-pkgs/tree/master/manifests/" + letter + "/" + path;
                }
            }
            if (source.Equals("Scoop", StringComparison.OrdinalIgnoreCase))
            {
                string scoopUrl = ScoopBuckets.ManifestPageUrl(
                    _scoopBucket.Text, _scoopBucketRepo.Text, _scoopManifest.Text);
                if (scoopUrl.Length > 0) return scoopUrl;
            }
            if (source.Equals("PortableApps", StringComparison.OrdinalIgnoreCase))
            {
                string folder = (_portableAppsFolder.Text ?? "").Trim();
                if (folder.Length > 0)
                    return "https://sourceforge.net/projects/portableapps/files/" + Uri.EscapeDataString(folder) + "/";
            }
            if (source.Equals("SourceForge", StringComparison.OrdinalIgnoreCase))
            {
                string project = (_sourceForgeProject.Text ?? "").Trim();
                if (project.Length > 0)
                    return "https://sourceforge.net/projects/" + Uri.EscapeDataString(project) + "/files/";
            }
            if (source.Equals("Website", StringComparison.OrdinalIgnoreCase))
                return (_websitePageUrl.Text ?? "").Trim();
            if (source.Equals("FileHorse", StringComparison.OrdinalIgnoreCase))
                return (_fileHorsePageUrl.Text ?? "").Trim();
            if (source.Equals("Chocolatey", StringComparison.OrdinalIgnoreCase))
            {
                string package = (_chocolateyPackageId.Text ?? "").Trim();
                if (package.Length > 0)
                    return "https://community.chocolatey.org/packages/" + Uri.EscapeDataString(package);
            }
            return "";
        }

        /// <summary>
        /// True only when the loaded app's SourceType is "GitHub", case-insensitively; gates the
        /// release file fetch in the wildcard wizard.
        /// </summary>
        private bool IsGitHubSource
        {
            get
            {
                return EngineData.String(_sourceApp, "SourceType", "")
                    .Equals("GitHub", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The first file rule, to seed the wizard's search box. Only ever a concrete name, never a
        /// wildcard or the "use anything" entry.
        /// </summary>
        internal string WildcardStartFileName()
        {
            string[] lines = Lines(_assetPattern.Text);
            if (lines.Length > 0 && !WildcardRuleBuilder.IsWildcard(lines[0]) && lines[0] != "*")
                return lines[0];
            return "";
        }

        private void ShowWildcardBuilder()
        {
            string[] lines = Lines(_assetPattern.Text);
            // The first rule seeds the wizard's second argument, and "*" is passed as empty.
            string excludeRule = lines.Length > 0 ? lines[0] : "";
            Func<Task<IList<string>>> releaseFiles = null;
            // The app dictionary is built once, before the dialog opens, so a later release fetch
            // uses the form values as they were at that moment.
            if (IsGitHubSource && ReleaseFileFetcher != null)
            {
                IDictionary<string, object> source = BuildApp();
                releaseFiles = () => ReleaseFileFetcher(source);
            }
            using (EasyWildcardDialog dialog = new EasyWildcardDialog(
                WildcardStartFileName(), excludeRule == "*" ? "" : excludeRule, releaseFiles))
            {
                // When set, the hook sees the dialog before it is shown, and the override replaces
                // the modal show and supplies its result.
                if (WildcardDialogHook != null) WildcardDialogHook(dialog);
                DialogResult result = WildcardShowOverride != null
                    ? WildcardShowOverride(dialog)
                    : dialog.ShowDialog(FindForm());
                // An empty rule on OK changes nothing, not even the exclude words.
                if (result == DialogResult.OK && dialog.Rule.Length > 0)
                {
                    ApplyWildcardRule(dialog.Rule);
                    ApplyExcludeWords(dialog.ExcludeWords);
                }
            }
        }

        internal Action<EasyWildcardDialog> WildcardDialogHook { get; set; }

        internal Func<EasyWildcardDialog, DialogResult> WildcardShowOverride { get; set; }

        /// <summary>
        /// Adds the wizard's exclude words to the existing exclude rule without wiping whatever the
        /// user had typed in there already.
        /// </summary>
        internal void ApplyExcludeWords(IList<string> words)
        {
            // The existing text stays as the first alternative, and each word's pattern from
            // ExcludePatternFor is appended with "|". Duplicates are caught only by whole-string
            // equality with the existing text or with patterns already added. For example,
            // existing "beta" plus one word gives "beta|" followed by that word's pattern.
            if (words == null || words.Count == 0) return;
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            string existing = (_excludeRegex.Text ?? "").Trim();
            if (existing.Length > 0) parts.Add(existing);
            foreach (string word in words)
            {
                string pattern = WildcardRuleBuilder.ExcludePatternFor(word);
                if (!parts.Contains(pattern)) parts.Add(pattern);
            }
            _excludeRegex.Text = string.Join("|", parts.ToArray());
            SetStatus("쉬운 규칙을 적용했습니다 · 제외할 파일 규칙에 '"
                + string.Join("', '", new System.Collections.Generic.List<string>(words).ToArray())
                + "'를 더했습니다 (저장해야 반영됩니다).");
        }

        /// <summary>
        /// Blank input is ignored. With zero or one line, the whole field becomes the rule; with
        /// more lines, only the first line is replaced and the rest are kept. The pattern mode is
        /// switched to Wildcard, and the status reminds that saving is still needed.
        /// </summary>
        internal void ApplyWildcardRule(string rule)
        {
            string value = (rule ?? "").Trim();
            if (value.Length == 0) return;
            string[] lines = Lines(_assetPattern.Text);
            if (lines.Length <= 1) _assetPattern.Text = value;
            else
            {
                lines[0] = value;
                _assetPattern.Text = string.Join(Environment.NewLine, lines);
            }
            SelectChoice(_assetPatternMode, "Wildcard");
            SetStatus("쉬운 규칙을 적용했습니다: " + value + " · 저장해야 반영됩니다.");
        }

        internal Func<IList<string>, string, string> GitHubAssetPickerOverride { get; set; }

        /// <summary>
        /// Entries that are not string-keyed dictionaries or have a blank Name are skipped. Through
        /// the override, the chosen name is used verbatim. Through the built-in dialog, the name
        /// goes through WildcardReleaseVersion first. Either path sets the pattern mode to
        /// Wildcard.
        /// </summary>
        public void ShowGitHubAssetPicker(IList assets, string version)
        {
            if (assets == null || assets.Count == 0)
            {
                MessageBox.Show(FindForm(), "최신 릴리스에 선택할 파일이 없습니다.",
                    "GitHub 릴리스 파일", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (GitHubAssetPickerOverride != null)
            {
                List<string> names = new List<string>();
                foreach (object asset in assets)
                {
                    IDictionary<string, object> item = asset as IDictionary<string, object>;
                    if (item != null && EngineData.String(item, "Name", "").Trim().Length > 0)
                        names.Add(EngineData.String(item, "Name", ""));
                }
                string selectedName = GitHubAssetPickerOverride(names, version);
                if (!string.IsNullOrWhiteSpace(selectedName))
                {
                    _assetPattern.Text = selectedName;
                    SelectChoice(_assetPatternMode, "Wildcard");
                    SetStatus("GitHub 릴리스 파일을 선택했습니다: " + selectedName);
                }
                return;
            }
            using (ThemedDialog dialog = new ThemedDialog())
            using (ListView list = new ListView())
            {
                dialog.Text = "GitHub 최신 릴리스 파일 선택";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.ClientSize = Theme.S(820, 520);
                dialog.MinimumSize = Theme.S(680, 420);
                dialog.FormBorderStyle = FormBorderStyle.Sizable;
                dialog.MinimizeBox = false;
                Label note = new Label
                {
                    Dock = DockStyle.Top,
                    Height = Theme.S(58),
                    Padding = Theme.P(12, 8, 12, 4),
                    Text = "최신 버전 " + (string.IsNullOrWhiteSpace(version) ? "(알 수 없음)" : version)
                        + " · 파일을 고르면 '파일 선택 규칙'이 그 파일 이름으로 바뀝니다.\r\n"
                        + "이름에 버전이 들어 있으면 다음 버전에서 맞지 않으니 '파일명으로 쉬운 Wildcard 규칙 만들기'로 버전 부분을 *로 바꾸세요."
                };
                list.Dock = DockStyle.Fill;
                list.View = View.Details;
                list.BackColor = Theme.Card;
                list.ForeColor = Theme.Text;
                list.Font = Theme.BodyFont;
                list.BorderStyle = BorderStyle.None;
                Theme.ApplyNativeTheme(list);
                list.FullRowSelect = true;
                list.HideSelection = false;
                list.MultiSelect = false;
                list.Columns.Add("파일 이름", Theme.S(590));
                list.Columns.Add("크기", Theme.S(130));
                foreach (object asset in assets)
                {
                    IDictionary<string, object> item = asset as IDictionary<string, object>;
                    if (item == null) continue;
                    string name = EngineData.String(item, "Name", "");
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The size is read from "Size" and shown through FormatBytes; the row's Tag
                    // keeps the exact name for reading back after the dialog closes.
                    long size = ReadInt64(item, "Size");
                    ListViewItem row = new ListViewItem(name);
                    row.SubItems.Add(FormatBytes(size));
                    row.Tag = name;
                    list.Items.Add(row);
                }
                FlowLayoutPanel buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = Theme.S(58),
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = Theme.P(8)
                };
                FlatButton ok = new FlatButton("선택 적용", ButtonVariant.Primary, Glyph.Check);
                ok.DialogResult = DialogResult.OK;
                FlatButton cancel = new FlatButton("취소", ButtonVariant.Secondary, Glyph.None);
                cancel.DialogResult = DialogResult.Cancel;
                // With right-to-left flow, Cancel, added first, ends up rightmost and OK sits to
                // its left.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                // The Fill list is added first. WinForms docks the collection from last to first,
                // so the bottom buttons and top note take their strips before the list gets the
                // rest.
                dialog.Controls.Add(list);
                dialog.Controls.Add(note);
                dialog.Controls.Add(buttons);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // A double-click accepts only when a row is selected, the same as pressing OK with
                // a selection.
                list.DoubleClick += delegate
                {
                    if (list.SelectedItems.Count > 0)
                    {
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                };
                // Cancelling, or pressing OK with no row selected, leaves the rule unchanged.
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK || list.SelectedItems.Count == 0) return;
                string selectedName = Convert.ToString(list.SelectedItems[0].Tag);
                if (string.IsNullOrWhiteSpace(selectedName)) return;
                string wildcard = WildcardReleaseVersion(selectedName, version);
                _assetPattern.Text = wildcard;
                SelectChoice(_assetPatternMode, "Wildcard");
                SetStatus(wildcard == selectedName
                    ? "GitHub 릴리스 파일을 선택했습니다: " + selectedName
                    : "GitHub 릴리스 파일을 선택했습니다: " + selectedName
                        + " · 파일 선택 규칙은 버전 자리를 *로 바꾼 " + wildcard + " (다음 버전 파일도 고릅니다)");
            }
        }

        /// <summary>
        /// A file name with the first part that looks like the release version swapped for *, so the
        /// rule keeps matching after the version moves on.
        /// </summary>
        internal static string WildcardReleaseVersion(string name, string version)
        {
            if (string.IsNullOrEmpty(name)) return name ?? "";
            // Takes the first dotted number run from the version, so "v1.2.3" gives "1.2.3". A
            // version without a dot, such as "5", matches nothing, and the name is returned
            // unchanged.
            Match found = Regex.Match(version ?? "", @"[0-9]+(?:\.[0-9]+)+");
            if (!found.Success) return name;
            string[] parts = found.Value.Split(new char[] { '.' });
            System.Collections.Generic.List<string> variants = new System.Collections.Generic.List<string>();
            // Tries the forms "1.2.3", "1-2-3", "1_2_3" and then the compact "123". The compact
            // form is used only when it has at least 3 characters, so "1.2" never tries "12".
            variants.Add(string.Join(".", parts));
            variants.Add(string.Join("-", parts));
            variants.Add(string.Join("_", parts));
            string compact = string.Join("", parts);
            if (compact.Length >= 3) variants.Add(compact);
            foreach (string variant in variants)
            {
                // The look-arounds keep the match from being part of a longer number.
                // "tool-1.2.3-win64.zip" becomes "tool-*-win64.zip", but "tool-11.2.3.zip" does
                // not match "1.2.3" because a digit comes before it. Only the first hit of the
                // first matching form is replaced.
                Match hit = Regex.Match(name, @"(?<![0-9])(?<![0-9]\.)" + Regex.Escape(variant)
                                              + @"(?![0-9]|[.\-_][0-9])");
                if (!hit.Success) continue;
                return name.Substring(0, hit.Index) + "*" + name.Substring(hit.Index + hit.Length);
            }
            return name;
        }

        /// <summary>
        /// The dialog gets the target list plus callbacks that resolve the install root and
        /// normalize each entry. On OK, the same list object is cleared and refilled, so whichever
        /// field was passed in changes in place. Cancel leaves it untouched.
        /// </summary>
        private void ShowRelativeItemEditor(List<string> target, string title, string guideText, string purpose)
        {
            using (RelativeItemsDialog dialog = new RelativeItemsDialog(title, guideText, purpose, target,
                requireExists => ResolveInstallRoot(requireExists),
                (root, value, fullPath) => NormalizeRelativePathItem(root, value, fullPath)))
            {
                DialogResult result = RelativeItemsShowOverride != null
                    ? RelativeItemsShowOverride(dialog)
                    : dialog.ShowDialog(FindForm());
                if (result != DialogResult.OK) return;
                target.Clear();
                target.AddRange(dialog.Items);
                UpdateManageButtons();
            }
        }

        internal Func<RelativeItemsDialog, DialogResult> RelativeItemsShowOverride { get; set; }

        // Test seams: expose the manager buttons' click handlers without duplicating them.
        internal void OpenPreserveManager() { _preserveManager.PerformClick(); }
        internal void OpenDeleteManager() { _deleteManager.PerformClick(); }
        /// <summary>
        /// Both getters return copies, so callers cannot change the editor's lists.
        /// </summary>
        internal List<string> PreserveItemsValue { get { return new List<string>(_preserveItems); } }
        internal List<string> DeleteItemsValue { get { return new List<string>(_deleteItems); } }

        private void ShowRenameSettings()
        {
            // BrowseRenameOriginal is passed as the dialog's browse callback, and the rule is
            // applied only on OK.
            using (RenameRuleDialog dialog = new RenameRuleDialog(_renameOriginal, _renameTarget, BrowseRenameOriginal))
            {
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                SetRenameRule(dialog.OriginalRule, dialog.TargetName);
            }
        }

        /// <summary>
        /// Null becomes "", and both parts are trimmed. The rename counts as in use only when both
        /// parts are non-empty afterwards.
        /// </summary>
        internal void SetRenameRule(string original, string target)
        {
            _renameOriginal = (original ?? "").Trim();
            _renameTarget = (target ?? "").Trim();
            UpdateManageButtons();
        }

        private string BrowseRenameOriginal()
        {
            // The picker starts at the resolved install root, and the chosen file is returned in
            // its relative form. Cancelling returns null.
            string root = ResolveInstallRoot(true);
            using (OpenFileDialog picker = new OpenFileDialog())
            {
                picker.InitialDirectory = root;
                picker.Multiselect = false;
                picker.RestoreDirectory = true;
                picker.Title = "설치 폴더에서 원본 파일 선택";
                if (picker.ShowDialog(FindForm()) == DialogResult.OK)
                    return NormalizeRelativeItem(root, picker.FileName, true);
            }
            return null;
        }

        /// <summary>
        /// A pending edit in `_helperDuplicateChoice` wins over the saved value in `_sourceApp`.
        /// Null means there is no edit yet, and with no app loaded the result is empty.
        /// </summary>
        private string DuplicateChoiceNow
        {
            get
            {
                if (_helperDuplicateChoice == null)
                    return _sourceApp == null ? "" : EngineData.String(_sourceApp, "ArchiveDuplicateChoice", "");
                return _helperDuplicateChoice;
            }
        }

        private void ShowDuplicateChoiceSettings()
        {
            // The dialog's text is compared with the current choices' fourth columns joined by
            // "\n". A null result or identical text counts as no change, and nothing is stored.
            // Otherwise the edit is kept as pending, and the save gate is refreshed unless values
            // are still loading.
            string after = DuplicateChoiceSettingsDialog.Edit(FindForm(),
                DuplicateChoiceNow, _deleteItems);
            System.Collections.Generic.List<string> before = new System.Collections.Generic.List<string>();
            foreach (string[] row in DuplicateFileChoice.DescribeLines(DuplicateChoiceNow))
                before.Add(row[3]);
            if (after == null || string.Equals(after, string.Join("\n", before.ToArray()),
                                               StringComparison.Ordinal)) return;
            _helperDuplicateChoice = after;
            UpdateManageButtons();
            if (!_loadingValues) UpdateSaveGate();
            SetStatus("중복 파일 처리 설정을 바꿨습니다 · 저장하면 적용됩니다(지운 선택은 다음 업데이트에서 다시 묻습니다).");
        }

        internal string DuplicateButtonText { get { return _duplicateManager.Text; } }
        internal List<string> DeleteItemsNow
        { get { return new List<string>(_deleteItems); } }
        internal bool MoveDirUpNow { get { return _moveDirUp.Checked; } }
        internal string PromoteFolderNow
        {
            get
            {
                // The folder value is computed first and then dropped when a purpose is forced or
                // the option is unchecked.
                string value = PromoteFolderValue(_promoteFolder.Text);
                // The folder applies only when no purpose is forced and the option is checked.
                if (_purpose.Length != 0 || !_promoteFolderCheck.Checked)
                    return "";
                return value;
            }
        }
        internal string DuplicateChoiceText { get { return DuplicateChoiceNow; } }

        /// <summary>
        /// Each label carries its item count, and a button is highlighted only when that count is
        /// above zero. For duplicates, the count is the number of lines DescribeLines gives. Rename
        /// is marked in use, with a summary of original and target, only when both parts are set.
        /// </summary>
        private void UpdateManageButtons()
        {
            _preserveManager.Text = "보존 항목 관리 (" + _preserveItems.Count + "개)";
            _deleteManager.Text = "삭제 항목 관리 (" + _deleteItems.Count + "개)";
            int duplicateSelections = DuplicateFileChoice.DescribeLines(DuplicateChoiceNow).Count;
            _duplicateManager.Text = "중복 파일 처리 설정 (" + duplicateSelections + "개)";
            _duplicateManager.Highlighted = duplicateSelections > 0;
            bool renameOn = _renameOriginal.Length > 0 && _renameTarget.Length > 0;
            _renameSettings.Text = "파일 이름 자동 변경 설정" + (renameOn ? " (사용 중)" : "");
            _renameSummary.Text = renameOn
                ? _renameOriginal + "  →  " + _renameTarget
                : "파일 이름 자동 변경: 사용 안 함";
            _preserveManager.Highlighted = _preserveItems.Count > 0;
            _deleteManager.Highlighted = _deleteItems.Count > 0;
            _renameSettings.Highlighted = renameOn;
        }

        /// <summary>
        /// Read-only views of the manager counts, button texts and highlights, and the Scoop and
        /// file group states.
        /// </summary>
        internal int PreserveCount { get { return _preserveItems.Count; } }
        internal int DeleteCount { get { return _deleteItems.Count; } }
        internal string PreserveButtonText { get { return _preserveManager.Text; } }
        internal string DeleteButtonText { get { return _deleteManager.Text; } }
        internal string RenameButtonText { get { return _renameSettings.Text; } }
        internal bool PreserveButtonHighlighted { get { return _preserveManager.Highlighted; } }
        internal bool DeleteButtonHighlighted { get { return _deleteManager.Highlighted; } }
        internal bool RenameButtonHighlighted { get { return _renameSettings.Highlighted; } }

        internal bool ScoopAdvancedOpen { get { return _scoopAdvancedOpen; } }
        internal string ScoopInfoText { get { return _scoopInfo.SummaryText; } }
        internal string ScoopWarningText { get { return _scoopInfo.Warning; } }
        internal bool FileSelectionVisible { get { return _filesGroup.Visible; } }
    }
}

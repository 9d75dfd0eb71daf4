/*
 * RunCheck collects the active programs and passes them, with every program and both stores, to
 * the static Inspect. It keeps the result in _findings and the number checked in _checkedCount,
 * then fills the list with each finding stored in its row's Tag. OpenSelected reads that Tag back
 * and raises OpenSettingRequested. DiagnosticsText and ExportDiagnostics report only the state
 * left by the last RunCheck, so export stays disabled until the first check runs. Inspect depends
 * only on its arguments and the static helpers below it, and nothing in this window writes to the
 * settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    /// <summary>One problem the settings check found. Name is "" for a finding about no one program.</summary>
    internal sealed class SettingsCheckFinding
    {
        /// <summary>
        /// Name is "" for a finding that concerns the stores and no single program. Purpose is
        /// passed to AppPurposes.ListLabel for display.
        /// </summary>
        public string Name = "";
        public string Purpose = "";
        /// <summary>
        /// For a program this is the settings key at fault; store-level findings use a label
        /// instead.
        /// </summary>
        public string Field = "";
        public string Problem = "";
    }

    /// <summary>
    /// Modeless window that looks through the saved settings of the active programs for what would
    /// keep the next version from being found, and for records left without a program. It checks
    /// only when [점검 시작] is pressed and changes nothing; a row opens that program's setting
    /// through OpenSettingRequested, and [진단 자료 저장] writes the findings after the
    /// DiagnosticsPreviewDialog preview.
    /// </summary>
    internal sealed class SettingsCheckDialog : ThemedDialog
    {
        private readonly AppLibraryStore _store;
        private readonly CategoryStore _categories;
        /// <summary>
        /// May be null; Inspect then counts no stray memos.
        /// </summary>
        private readonly MemoStore _memos;
        private readonly ListView _list;
        private readonly ThemedLabel _help;
        private readonly ThemedLabel _status;
        private readonly FlatButton _start, _export;
        /// <summary>
        /// Each RunCheck replaces this list rather than editing it in place.
        /// </summary>
        private List<SettingsCheckFinding> _findings = new List<SettingsCheckFinding>();
        /// <summary>
        /// Counts only the active programs of the last check, for the status line and the report
        /// header.
        /// </summary>
        private int _checkedCount;

        /// <summary>(name, purpose, field) of the finding the user opened.</summary>
        public event Action<string, string, string> OpenSettingRequested;

        /// <summary>
        /// The check reads only the saved settings the store holds, so nothing is sent to the
        /// engine; memos may be null when the Programs page is not built yet.
        /// </summary>
        public SettingsCheckDialog(IUpdaterEngine engine, AppLibraryStore store, CategoryStore categories, MemoStore memos)
        {
            _store = store;
            _categories = categories;
            _memos = memos;
            Text = "설정 점검";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            ShowInTaskbar = true;
            ClientSize = Theme.S(900, 600);
            MinimumSize = Theme.S(640, 420);

            _help = new ThemedLabel
            {
                Text = "등록한 프로그램의 설정에서 다음 버전을 찾지 못하게 할 수 있는 부분을 찾습니다. [점검 시작]을 누를 때만 확인하며 설정은 바꾸지 않습니다. 항목을 두 번 누르면 그 프로그램의 설정 칸을 엽니다.",
                Role = "muted", AutoSize = false, Dock = DockStyle.Top, Height = Theme.S(52), Padding = Theme.P(16, 12, 16, 0)
            };
            _list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle, Font = Theme.BodyFont
            };
            // Column order matches the SubItems RunCheck adds: name, list label, field, problem.
            _list.Columns.Add("프로그램", Theme.S(200));
            _list.Columns.Add("목록", Theme.S(110));
            _list.Columns.Add("칸", Theme.S(170));
            _list.Columns.Add("내용", Theme.S(380));
            _list.DoubleClick += (s, e) => OpenSelected();
            // Enter opens the selected row the same way a double-click does.
            _list.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { OpenSelected(); e.Handled = true; } };
            var listHost = new Panel { Dock = DockStyle.Fill, Padding = Theme.P(16, 8, 16, 8) };
            listHost.Controls.Add(_list);

            var footer = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(58) };
            _start = new FlatButton("점검 시작", ButtonVariant.Primary, Glyph.Check);
            // Disabled until the first RunCheck, so a report is never built from an empty, unrun
            // check.
            _export = new FlatButton("진단 자료 저장...", ButtonVariant.Secondary, Glyph.Download) { Enabled = false };
            var close = new FlatButton("닫기", ButtonVariant.Secondary, Glyph.None);
            _status = new ThemedLabel { Role = "status", AutoSize = false, AutoEllipsis = true, Text = "[점검 시작]을 누르면 확인합니다." };
            _start.Click += (s, e) => RunCheck();
            _export.Click += (s, e) => ExportDiagnostics();
            close.Click += (s, e) => Close();
            footer.Controls.AddRange(new Control[] { _start, _export, _status, close });
            footer.Resize += (s, e) =>
            {
                int y = (footer.Height - _start.Height) / 2;
                _start.Location = new Point(Theme.S(16), y);
                _export.Location = new Point(_start.Right + Theme.S(8), y);
                close.Location = new Point(footer.ClientSize.Width - Theme.S(16) - close.Width, y);
                // The status label fills the gap between export and close, with S(12) on each
                // side; the width is Math.Max(0, close.Left − export.Right − S(24)), so it is 0
                // when the window is too narrow.
                _status.SetBounds(_export.Right + Theme.S(12), (footer.Height - Theme.S(24)) / 2, Math.Max(0, close.Left - _export.Right - Theme.S(24)), Theme.S(24));
            };

            // Fill first, so the docked header and footer take their space before the list.
            Controls.Add(listHost);
            Controls.Add(_help);
            Controls.Add(footer);
            // Esc closes the window through the close button.
            CancelButton = close;
            ApplyCurrentTheme();
        }

        /// <summary>
        /// Returns the list from the last check; a later RunCheck swaps in a new list rather than
        /// updating this one.
        /// </summary>
        internal IList<SettingsCheckFinding> Findings { get { return _findings; } }

        /// <summary>Re-styles the window after the theme changed while it stayed open.</summary>
        public void ApplyCurrentTheme()
        {
            BackColor = Theme.Background;
            Theme.ApplyControlTree(this);
            Theme.ApplyWindowChrome(this);
            // These list colours are set after ApplyControlTree, so they are the ones the list
            // ends up with.
            _list.BackColor = Theme.Card;
            _list.ForeColor = Theme.Text;
            Theme.ApplyNativeTheme(_list);
            _help.ApplyTheme();
            _status.ApplyTheme();
            Invalidate(true);
        }

        internal void RunCheck()
        {
            var active = new List<AppItem>();
            // Null entries and inactive programs are neither checked nor counted.
            foreach (AppItem item in _store.Items) if (item != null && !item.IsInactive) active.Add(item);
            _checkedCount = active.Count;
            // _store.Items is passed too, so category and memo records are compared against every
            // program, inactive ones included.
            _findings = Inspect(active, _store.Items, _categories, _memos);
            _list.BeginUpdate();
            try
            {
                // BeginUpdate holds redraw while rows are rebuilt; the finally always calls
                // EndUpdate, even if adding a row throws.
                _list.Items.Clear();
                foreach (SettingsCheckFinding finding in _findings)
                {
                    // The Tag carries the finding to OpenSelected. Store-level findings show a
                    // placeholder name and an empty list column.
                    var row = new ListViewItem(finding.Name.Length > 0 ? finding.Name : "(프로그램 없음)") { Tag = finding };
                    row.SubItems.Add(finding.Name.Length > 0 ? AppPurposes.ListLabel(finding.Purpose) : "");
                    row.SubItems.Add(finding.Field);
                    row.SubItems.Add(finding.Problem);
                    _list.Items.Add(row);
                }
            }
            finally { _list.EndUpdate(); }
            _export.Enabled = true;
            // For example, 12 programs checked with no findings gives the count and the no-problem
            // text, and nothing more.
            _status.Text = "프로그램 " + _checkedCount + "개 점검 · " + (_findings.Count == 0 ? "찾은 문제 없음" : "찾은 문제 " + _findings.Count + "건");
        }

        private void OpenSelected()
        {
            if (_list.SelectedItems.Count == 0) return;
            // The as cast yields null for a row whose Tag is not a finding, which returns below.
            var finding = _list.SelectedItems[0].Tag as SettingsCheckFinding;
            // Findings about records without a program have no setting to open.
            if (finding == null || finding.Name.Length == 0) return;
            Action<string, string, string> handler = OpenSettingRequested;
            if (handler != null) handler(finding.Name, finding.Purpose, finding.Field);
        }

        /// <summary>
        /// Checks the saved settings of active (the programs to check) against the rules the
        /// editor and the stores already hold. all is every registered program, active or not, for
        /// the category and memo records that point at no program.
        /// </summary>
        internal static List<SettingsCheckFinding> Inspect(IEnumerable<AppItem> active, IEnumerable<AppItem> all, CategoryStore categories, MemoStore memos)
        {
            var findings = new List<SettingsCheckFinding>();
            foreach (AppItem item in active)
            {
                // A program with no Raw settings produces no findings at all.
                IDictionary<string, object> app = item.Raw;
                if (app == null) continue;
                string purpose = item.Purpose;
                // The lambda captures this iteration's item and purpose, so each finding carries
                // its own program's name.
                Action<string, string> add = (field, problem) => findings.Add(new SettingsCheckFinding { Name = item.Name ?? "", Purpose = purpose, Field = field, Problem = problem });

                string source = ConfigValue.String(app, "SourceType");
                // An empty source id is reported on the field SourceIdField names. When SourceType
                // is blank, the message says GitHub. The page-address check runs only when the
                // source id is present.
                if (AppLibraryStore.PickSourceId(app, source).Trim().Length == 0)
                    add(SourceIdField(source), (source.Length > 0 ? source : "GitHub") + " 출처에서 찾을 대상이 비어 있습니다.");
                else if (string.Equals(source, "Website", StringComparison.OrdinalIgnoreCase) && !IsWebAddress(ConfigValue.String(app, "WebsitePageUrl")))
                    add("WebsitePageUrl", "공식 페이지 주소는 https:// (HTTPS가 없는 사이트는 http://)로 시작하는 주소여야 합니다.");
                // The install folder and, below, the PromoteFolder check apply only to programs
                // with an empty purpose.
                if (purpose.Length == 0 && ConfigValue.String(app, "InstallPath").Trim().Length == 0)
                    add("InstallPath", "설치 폴더가 비어 있습니다.");

                foreach (KeyValuePair<string, object> pair in app)
                {
                    // Every *Regex value is a regular expression, except a file selection rule in
                    // wildcard mode.
                    if (!pair.Key.EndsWith("Regex", StringComparison.Ordinal) || (pair.Key == "AssetRegex" && !AssetRulesAreRegex(app))) continue;
                    foreach (string pattern in Values(pair.Value))
                    {
                        string error = RegexError(pattern);
                        // The break stops at the first bad pattern, so a key yields at most one
                        // finding however many of its entries are bad.
                        if (error != null) { add(pair.Key, "규칙(정규식)이 올바르지 않습니다: " + error); break; }
                    }
                }
                // Rules in wildcard mode are checked for a fixed version instead of as regular
                // expressions.
                if (!AssetRulesAreRegex(app))
                    foreach (string rule in Values(app.ContainsKey("AssetRegex") ? app["AssetRegex"] : null))
                        PinnedVersion(add, "AssetRegex", rule);
                // RenameOriginal is checked for a fixed version whatever the asset mode is.
                PinnedVersion(add, "RenameOriginal", ConfigValue.String(app, "RenameOriginal"));
                if (!WebsiteHelperDialog.RangeAccepted(ConfigValue.String(app, "VersionRange")))
                    add("VersionRange", "버전 범위 형식이 올바르지 않습니다 · 예: 6 (6 계열만) · 6.4 · 6.x · 6~7 · 비우면 제한 없음.");
                string promote = ConfigValue.String(app, "PromoteFolder");
                // A blank PromoteFolder is not checked and yields no finding.
                string promoteProblem = purpose.Length == 0 && promote.Trim().Length > 0 ? AppEditorControl.PromoteFolderProblem(promote) : "";
                if (promoteProblem.Length > 0) add("PromoteFolder", promoteProblem);
            }
            // Without a category store the count is 0, and no category finding is added.
            int strayCategories = categories == null ? 0 : categories.CountAssignmentsWithoutProgram(all);
            if (strayCategories > 0)
                findings.Add(new SettingsCheckFinding { Field = "분류", Problem = "등록된 프로그램이 없는 분류 기록이 " + strayCategories + "개 있습니다(다른 판이나 다른 PC의 분류 파일)." });
            int strayMemos = memos == null ? 0 : memos.CountWithoutProgram(all);
            if (strayMemos > 0)
                findings.Add(new SettingsCheckFinding { Field = "메모", Problem = "등록된 프로그램이 없는 메모가 " + strayMemos + "개 있습니다." });
            return findings;
        }

        /// <summary>The field PickSourceId reads for each source type.</summary>
        private static string SourceIdField(string source)
        {
            // Compared in lower case, so "WinGet" gives WinGetPackageId. A null, empty or unknown
            // type falls to Repo.
            switch ((source ?? "").ToLowerInvariant())
            {
                case "winget": return "WinGetPackageId";
                case "scoop": return "ScoopManifest";
                case "portableapps": return "PortableAppsFolder";
                case "sourceforge": return "SourceForgeProject";
                case "chocolatey": return "ChocolateyPackageId";
                case "website": return "WebsitePageUrl";
                case "filehorse": return "FileHorsePageUrl";
                default: return "Repo";
            }
        }

        private static bool AssetRulesAreRegex(IDictionary<string, object> app)
        {
            // The mode is trimmed and compared ignoring case, so " regex " counts as Regex.
            // Anything else, empty included, is treated as wildcard mode.
            return ConfigValue.String(app, "AssetPatternMode").Trim().Equals("Regex", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsWebAddress(string text)
        {
            Uri uri;
            string page = (text ?? "").Trim();
            // The trimmed text must be 4096 characters or fewer, absolute, and use http or https.
            // An ftp address or a relative path like "downloads/page" fails.
            return page.Length <= 4096 && Uri.TryCreate(page, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }

        /// <summary>A value may be one string or a list of them; blank entries are skipped.</summary>
        private static IEnumerable<string> Values(object value)
        {
            var list = value as IList;
            // A single value, a string included since string is not an IList, is wrapped as a
            // one-entry list. A null becomes "" through Convert.ToString and is skipped.
            if (list == null) list = new object[] { value };
            foreach (object entry in list)
            {
                string text = Convert.ToString(entry).Trim();
                if (text.Length > 0) yield return text;
            }
        }

        private static string RegexError(string pattern)
        {
            try
            {
                // Building the Regex is enough to parse the pattern; the one-second timeout only
                // limits matching, and no matching is done here.
                new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                return null;
            }
            catch (ArgumentException ex) { return ex.Message; }
        }

        /// <summary>A file name rule that names one version stops matching once the version moves on.</summary>
        private static void PinnedVersion(Action<string, string> add, string field, string rule)
        {
            // An empty suggestion means the rule names no version, and nothing is added.
            string suggested = RenameRuleDialog.WildcardSuggestion(rule);
            if (suggested.Length > 0) add(field, "이름에 버전이 있어 다음 버전에서는 맞지 않습니다 · 권장: " + suggested);
        }

        /// <summary>
        /// The report holds the findings only (no settings file, main DB, token or password), with
        /// the program folder and the user folder shortened.
        /// </summary>
        internal string DiagnosticsText()
        {
            var text = new StringBuilder();
            text.Append("Portable Manager 설정 점검 · ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
                .Append(" · 버전 ").Append(Application.ProductVersion).Append("\r\n");
            // Uses _checkedCount and _findings from the last RunCheck, not a fresh check.
            text.Append("점검한 프로그램 ").Append(_checkedCount).Append("개 · 찾은 문제 ").Append(_findings.Count).Append("건\r\n\r\n");
            foreach (SettingsCheckFinding finding in _findings)
            {
                // A program finding starts with its list label in brackets.
                text.Append(finding.Name.Length > 0 ? "[" + AppPurposes.ListLabel(finding.Purpose) + "] " + finding.Name : "(프로그램 없음)")
                    .Append(" · ").Append(finding.Field).Append(": ").Append(finding.Problem).Append("\r\n");
            }
            string shortened = text.ToString();
            string root = _store.RuntimeRoot;
            // The root is replaced before the profile, since a root inside the user folder would
            // no longer match once the profile part was replaced. Trailing separators are trimmed
            // so the root matches inside longer paths.
            if (!string.IsNullOrEmpty(root)) shortened = shortened.Replace(root.TrimEnd('\\', '/'), "<프로그램 폴더>");
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // This replacement is case-sensitive and matches only the profile path exactly as it
            // is spelled.
            if (!string.IsNullOrEmpty(profile)) shortened = shortened.Replace(profile, "%USERPROFILE%");
            return shortened;
        }

        private void ExportDiagnostics()
        {
            // The text is built once, so the file saved below is exactly what the preview showed.
            string text = DiagnosticsText();
            using (var preview = new DiagnosticsPreviewDialog(text))
            {
                // Cancelling the preview returns before the save dialog opens.
                if (preview.ShowDialog(this) != DialogResult.OK) return;
            }
            using (var save = new SaveFileDialog
            {
                Title = "진단 자료 저장", Filter = "텍스트 파일 (*.txt)|*.txt", DefaultExt = "txt",
                FileName = "PortableManager_설정점검_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt"
            })
            {
                if (save.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark before the text.
                    File.WriteAllText(save.FileName, text, new UTF8Encoding(true));
                    _status.Text = "진단 자료를 저장했습니다: " + Path.GetFileName(save.FileName);
                }
                catch (Exception ex)
                {
                    // A failed save is logged and shown in a message box, and the status line
                    // keeps its previous text.
                    AppDiagnostics.LogException("SettingsCheck.Export", ex);
                    MessageBox.Show(this, "진단 자료를 저장하지 못했습니다.\r\n\r\n" + ex.Message, "설정 점검", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}

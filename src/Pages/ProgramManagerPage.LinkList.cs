/*
 * Handles the program list's folder and source-page shortcuts, and a second list mode that puts a
 * list of saved web links in place of the program grid. Folder opening turns relative paths into
 * full paths under the parent of the repository file's directory. Source addresses are built from
 * each row's raw settings, depending on its source type. EnterLinkMode and ExitLinkMode swap which
 * controls are shown and save and restore the search text, cue and panel visibility, so each mode
 * keeps its own state. ApplyLinkView filters, sorts and groups the active links and recounts every
 * tab. InitLinks must run first: it creates the link stores, view, buttons and menus, and sends
 * store change events through OnLinksChanged onto the UI thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages {
    public sealed partial class ProgramManagerPage : System.Windows.Forms.UserControl, INavigationPage {
        /// <summary>
        /// Opens the row's folder with the program picked by the FolderOpenMethod setting. Each
        /// outcome goes to the status line and nothing escapes: a null row does nothing, and any
        /// exception from path resolution or process start is caught and shown with the folder
        /// label.
        /// </summary>
        void OpenInstallFolder(AppItem row) {
            if (row == null) return;
            // Purpose is compared case-sensitively, so only the exact value "Installer" selects
            // the download-folder wording and the empty-folder check below.
            bool isDownload = string.Equals(row.Purpose, "Installer", StringComparison.Ordinal);
            string label = isDownload ? "설치 파일 저장 폴더" : "설치 폴더";
            try {
                // Only download rows get this early check. For other rows an empty FolderShown
                // reaches ResolveRuntimePath, which throws, and the catch shows that message
                // instead.
                if (isDownload && string.IsNullOrWhiteSpace(row.FolderShown)) {
                    _status.Text = "설치 파일 저장 폴더가 지정되지 않았습니다: " + row.Name;
                    return;
                }
                string dir = ResolveRuntimePath(row.FolderShown);
                // A missing directory is not created here; the user only gets a message, and for
                // download rows it says the folder appears once an installer is fetched.
                if (!Directory.Exists(dir)) {
                    _status.Text = isDownload
                        ? "설치 파일 저장 폴더가 아직 없습니다(설치 파일을 받으면 만들어집니다): " + row.Name
                        : "해당 프로그램의 설치 폴더가 아직 존재하지 않습니다: " + row.Name;
                    return;
                }
                string method = _repository.GetSettingString("FolderOpenMethod", "Explorer");
                // Both TC_Running and TC_New, matched ignoring case, launch the executable named
                // by the TotalCommanderPath setting. Any other value, including the Explorer
                // default, goes straight to the shell open below.
                if (method.Equals("TC_Running", StringComparison.OrdinalIgnoreCase) ||
                    method.Equals("TC_New", StringComparison.OrdinalIgnoreCase)) {
                    // The executable path also goes through ResolveRuntimePath, so a relative
                    // setting is read relative to the same runtime root as the folder.
                    string tc = ResolveRuntimePath(_repository.GetSettingString("TotalCommanderPath", "C:\\totalcmd\\TOTALCMD64.EXE"));
                    // When that executable is missing, control falls through to the shell open, so
                    // the folder still opens rather than the call failing.
                    if (File.Exists(tc)) {
                        // Arguments are /N for TC_New and /O otherwise, then /L= with the folder
                        // in quotes; for example, TC_New with folder D:\Apps\X gives /N
                        // /L="D:\Apps\X". UseShellExecute is false, so the file is started
                        // directly as a process.
                        Process.Start(new ProcessStartInfo {
                            FileName = tc,
                            Arguments = (method.Equals("TC_New", StringComparison.OrdinalIgnoreCase) ? "/N " : "/O ") + "/L=\"" + dir + "\"",
                            UseShellExecute = false
                        });
                        _status.Text = label + " 열기: " + row.Name;
                        return;
                    }
                }
                LogFolderOpener.ShellOpen(dir);
                _status.Text = label + " 열기: " + row.Name;
            } catch (Exception ex) {
                _status.Text = label + "를 열지 못했습니다: " + ex.Message;
            }
        }

        /// <summary>
        /// Opens the source page only when BuildSourceUrl gives an absolute http or https URI.
        /// Empty text, relative values and any other scheme, such as file, stop with a status
        /// message before anything reaches the shell.
        /// </summary>
        void OpenSourcePage(AppItem row) {
            if (row == null) return;
            string url = BuildSourceUrl(row);
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                 !uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))) {
                _status.Text = "이 프로그램의 원본 페이지 주소를 확인할 수 없습니다.";
                return;
            }
            try {
                // AbsoluteUri is passed rather than the built string, so the shell gets the
                // normalized, escaped form the Uri produced.
                LogFolderOpener.ShellOpen(uri.AbsoluteUri);
                _status.Text = "원본 페이지 열기: " + row.Name;
            } catch (Exception ex) {
                _status.Text = "원본 페이지를 열지 못했습니다: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds a public page address from keys in the row's raw settings, chosen by SourceType
        /// after trimming and lower-casing. A null row, a null raw dictionary, an unknown type or
        /// an empty key value gives an empty string, which OpenSourcePage reports as no address.
        /// </summary>
        string BuildSourceUrl(AppItem row) {
            if (row == null || row.Raw == null) return "";
            string type = (row.SourceType ?? "").Trim();
            IDictionary<string, object> raw = row.Raw;
            switch (type.ToLowerInvariant()) {
                case "github": {
                    string repo = ConfigValue.String(raw, "Repo").Trim().Trim('/');
                    return repo.Length == 0 ? "" : "https://github.com/" + repo;
                }
                case "winget": {
                    string id = ConfigValue.String(raw, "WinGetPackageId").Trim();
                    if (id.Length == 0) return "";
                    // Each dot-separated part of the id becomes one escaped path segment, under a
                    // folder named by the id's first character in lower case; for example, Foo.Bar
                    // gives manifests/f/Foo/Bar.
                    string[] segments = id.Split('.');
                    var escaped = new System.Collections.Generic.List<string>();
                    foreach (string segment in segments) escaped.Add(Uri.EscapeDataString(segment));
                    return "https://github.com/microsoft/winget-pkgs/tree/master/manifests/" +
                           id.Substring(0, 1).ToLowerInvariant() + "/" + string.Join("/", escaped.ToArray());
                }
                case "scoop":
                    // The address comes entirely from ScoopBuckets, which gets the bucket, bucket
                    // repo and manifest values as stored.
                    return ScoopBuckets.ManifestPageUrl(
                        ConfigValue.String(raw, "ScoopBucket"),
                        ConfigValue.String(raw, "ScoopBucketRepo"),
                        ConfigValue.String(raw, "ScoopManifest"));
                case "portableapps": {
                    string folder = ConfigValue.String(raw, "PortableAppsFolder").Trim();
                    // The folder is escaped as a single segment, so a slash inside it becomes %2F
                    // rather than opening a deeper path; the same holds for the project and
                    // package names below.
                    return folder.Length == 0 ? "" : "https://sourceforge.net/projects/portableapps/files/" + Uri.EscapeDataString(folder) + "/";
                }
                case "sourceforge": {
                    string project = ConfigValue.String(raw, "SourceForgeProject").Trim();
                    return project.Length == 0 ? "" : "https://sourceforge.net/projects/" + Uri.EscapeDataString(project) + "/files/";
                }
                case "website":
                    // Website and file-page types return the stored address, only trimmed;
                    // OpenSourcePage still checks its scheme before opening it.
                    return ConfigValue.String(raw, "WebsitePageUrl").Trim();
                case "filehorse":
                    return ConfigValue.String(raw, "FileHorsePageUrl").Trim();
                case "chocolatey": {
                    string package = ConfigValue.String(raw, "ChocolateyPackageId").Trim();
                    return package.Length == 0 ? "" : "https://community.chocolatey.org/packages/" + Uri.EscapeDataString(package);
                }
            }
            return "";
        }

        /// <summary>
        /// Rooted paths are only normalized. A relative path is joined to the parent of the folder
        /// that holds the repository file: with that file at D:\Port\Data\db.json, Apps\X becomes
        /// D:\Port\Apps\X. Empty input, or a repository path with no parent folder, throws
        /// InvalidOperationException; OpenInstallFolder catches it and shows it.
        /// </summary>
        string ResolveRuntimePath(string path) {
            string value = (path ?? "").Trim();
            if (value.Length == 0) throw new InvalidOperationException("경로가 비어 있습니다.");
            if (Path.IsPathRooted(value)) return Path.GetFullPath(value);
            string dataDir = Path.GetDirectoryName(_repository.FilePath);
            var parent = string.IsNullOrWhiteSpace(dataDir) ? null : Directory.GetParent(dataDir);
            if (parent == null) throw new InvalidOperationException("Portable RuntimeRoot를 확인할 수 없습니다.");
            return Path.GetFullPath(Path.Combine(parent.FullName, value));
        }

        /// <summary>
        /// Returns the active rows whose Purpose equals the current list purpose exactly, sorted by
        /// Index ascending. A new list is built on each call, so callers may reorder or trim it
        /// without touching the store.
        /// </summary>
        List<AppItem> AllRows() {
            var rows = new List<AppItem>();
            foreach (AppItem row in _store.Items)
                if (!row.IsInactive && string.Equals(row.Purpose, _listPurpose, StringComparison.Ordinal)) rows.Add(row);
            rows.Sort(delegate(AppItem left, AppItem right) { return left.Index.CompareTo(right.Index); });
            return rows;
        }

        /// <summary>
        /// Uses the grid's multi-selection. When that is empty, it adds the focused row only if the
        /// grid reports it as selected, so a row that is focused but not selected is never acted
        /// on. The result is ordered by UpdateOrder.Compare on name and index.
        /// </summary>
        List<AppItem> SelectedRows() {
            var rows = new List<AppItem>(_grid.SelectedItems);
            if (rows.Count == 0) {
                AppItem focused = SelectedRow();
                if (focused != null && _grid.IsSelected(focused)) rows.Add(focused);
            }
            rows.Sort(delegate(AppItem left, AppItem right) { return UpdateOrder.Compare(left.Name, left.Index, right.Name, right.Index); });
            return rows;
        }

        /// <summary>
        /// Prefers the focused row when it is selected, then the first selected row. When nothing
        /// is selected it returns the focused row anyway, possibly null, which is why SelectedRows
        /// checks IsSelected again.
        /// </summary>
        AppItem SelectedRow() {
            AppItem focused = _grid.FocusedItem;
            if (focused != null && _grid.IsSelected(focused)) return focused;
            List<AppItem> selected = _grid.SelectedItems;
            return selected.Count > 0 ? selected[0] : focused;
        }

        // §7.16-B') ①. 주소 목록 모드. 프로그램 목록 모드의 상태는 건드리지 않는다.
        public event EventHandler LinkRegisterRequested;

        /// <summary>
        /// These accessors only read the link controls, stores and mode flag; nothing here lets
        /// other code replace them.
        /// </summary>
        internal FlatButton LinkRegisterButton { get { return _linkRegister; } }
        internal LinkStore Links { get { return _links; } }
        internal CategoryStore LinkCategories { get { return _linkCategories; } }
        internal LinkListView LinkView { get { return _linkView; } }
        internal bool LinkMode { get { return _linkMode; } }
        internal FlatButton LinkOpenSelectedButton { get { return _linkOpenSelected; } }
        internal FlatButton LinkOpenAllButton { get { return _linkOpenAll; } }

        /// <summary>
        /// Creates the link store and category store for the runtime folder, builds the hidden link
        /// view and three hidden action-bar buttons, and wires their events. Link fields stay null
        /// until this runs, which is why ApplyLinkView and UpdateLinkButtons check for null.
        /// </summary>
        void InitLinks(string runtimeDir, Panel body) {
            _links = LinkStore.For(runtimeDir);
            _linkCategories = LinkStore.CategoriesFor(runtimeDir);
            _linkView = new LinkListView { Dock = DockStyle.Fill, Visible = false };
            _linkView.SelectionChanged += delegate { OnLinkSelectionChanged(); };
            // An open request from the view opens just that link through the same OpenLinksAsync
            // the buttons use; the task it returns is not awaited here.
            _linkView.OpenRequested += delegate(LinkItem item) { OpenLinksAsync(new List<LinkItem> { item }, "링크"); };
            _linkView.EditRequested += delegate(LinkItem item) { EditLink(item); };
            _linkView.MenuRequested += delegate(LinkItem item, Point at) { ShowLinkMenu(item, at); };
            body.Controls.Add(_linkView);
            // Dock.Fill의 배경은 그리지 않고 겹쳐 쌓은 순서로 앞뒤를 나눈다. 주소 목록 모드가 아닐 때
            // 목록이 프로그램 목록 그리드를 덮지 않도록 맨 뒤로 보낸다.
            _linkView.SendToBack();

            _linkOpenSelected = new FlatButton(LinkOpenSelectedText, ButtonVariant.Primary, Glyph.External) { Visible = false };
            // The selection is copied into a new list at click time, so a later change of
            // selection doesn't alter the batch being opened.
            _linkOpenSelected.Click += async delegate { await OpenLinksAsync(new List<LinkItem>(_linkView.SelectedItems), LinkOpenSelectedText); };
            _toolTip.SetToolTip(_linkOpenSelected, "선택한 링크를 기본 브라우저에서 엽니다. 30개 이상이면 먼저 묻습니다.");
            _linkOpenAll = new FlatButton(LinkOpenAllText, ButtonVariant.Secondary, Glyph.External) { Visible = false };
            // Takes every active link from the store rather than from the filtered view, matching
            // the tooltip; inactive links are left out.
            _linkOpenAll.Click += async delegate { await OpenLinksAsync(new List<LinkItem>(_links.ActiveItems), LinkOpenAllText); };
            _toolTip.SetToolTip(_linkOpenAll, "링크 목록의 모든 항목(검색 · 분류와 관계없이)을 기본 브라우저에서 엽니다. 30개 이상이면 먼저 묻습니다. 다른 목록의 항목은 열지 않습니다.");
            _linkRegister = new FlatButton(LinkRegisterText, ButtonVariant.Secondary, Glyph.Add) { Visible = false };
            // The handler is copied to a local before the null check, so an unsubscribe between
            // the check and the call cannot make it call null.
            _linkRegister.Click += delegate { var h = LinkRegisterRequested; if (h != null) h(this, EventArgs.Empty); };
            _toolTip.SetToolTip(_linkRegister, "왼쪽 '추가'의 '링크만 등록' 화면으로 이동합니다.");
            _actionBar.Controls.Add(_linkOpenSelected);
            _actionBar.Controls.Add(_linkOpenAll);
            _actionBar.Controls.Add(_linkRegister);

            // Both menus are created once here and refilled each time they are shown; the Disposed
            // handler below frees them.
            _linkMenu = new ContextMenuStrip();
            _linkMoreMenu = new ContextMenuStrip();

            // Both subscriptions share one delegate instance so the same reference can be removed
            // on dispose; a fresh anonymous delegate there would not unsubscribe anything.
            EventHandler linksHandler = delegate { OnLinksChanged(); };
            _links.Changed += linksHandler;
            _linkCategories.Changed += linksHandler;
            Disposed += delegate {
                _links.Changed -= linksHandler;
                _linkCategories.Changed -= linksHandler;
                // Cancels any link opening still running, so it does not keep going after the page
                // is gone.
                if (_linkOpenCancel != null) _linkOpenCancel.Cancel();
                _linkMenu.Dispose();
                _linkMoreMenu.Dispose();
            };
        }

        /// <summary>
        /// Re-posts itself with BeginInvoke when called off the UI thread. The disposed check comes
        /// first so nothing is posted to a control that is gone. What gets refreshed depends on the
        /// mode: the inactive view, the link view (which also recounts every tab), or, in program
        /// mode, only the link and trash tab counts.
        /// </summary>
        void OnLinksChanged() {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke(new MethodInvoker(OnLinksChanged)); return; }
            if (_inactiveMode) { ApplyInactiveView(); return; }
            if (_linkMode) { ApplyLinkView(); return; }
            // Tab 3 is the link list, and its badge shows the active link count. The Count check
            // skips tabs the switch doesn't have.
            if (_listSwitch.Count > 3) _listSwitch.SetCount(3, _links.ActiveCount);
            // 휴지통 칸은 활성 + 비활성 통합이므로 주소 목록의 변경으로도 다시 센다.
            if (_listSwitch.Count > InactiveTabIndex) _listSwitch.SetCount(InactiveTabIndex, InactiveTotal());
        }

        /// <summary>
        /// A second call does nothing. Before hiding the grid, inspector and summary, it saves the
        /// program query, cue and the visibility of those two panels, so ExitLinkMode can put them
        /// back; the saved link query takes the program query's place.
        /// </summary>
        void EnterLinkMode() {
            if (_linkMode) return;
            // 프로그램 목록에서 떠나기 전에 화면 모양(스크롤 위치 · 포커스 항목)을 기억해 둔다.
            if (!_restoringState) _session.SetAnchor(_listPurpose, _grid.CaptureScrollAnchor());
            _linkMode = true;
            _programQuery = _search.Query;
            _programCue = _search.Cue;
            _inspectorShownBeforeLinks = _inspector.Visible;
            _summaryShownBeforeLinks = _summary.Visible;
            _grid.Visible = false;
            _inspector.Visible = false;
            _summary.Visible = false;
            _linkView.Visible = true;
            _linkView.BringToFront();
            _search.Cue = "링크 이름 · 버전 · 주소 · 분류 검색";
            _search.Query = _linkQuery;
            SetLinkCategoryButtonText();
            SetLinkSortButtonText();
            // Clearing the key forces the next action-bar layout to run in full instead of
            // matching a cached one.
            _actionBarLayoutKey = null;
            // While state is being restored, the saved UI state is not written back, so restoring
            // cannot overwrite what it is reading.
            if (!_restoringState && _uiState != null) _uiState.Set("ListPurpose", LinkListPurpose);
            ApplyLinkView();
            LayoutHeader();
            LayoutActionBar();
        }

        /// <summary>
        /// Reverses EnterLinkMode: it keeps the current query as the link query, restores the
        /// program query, cue and panels, and swaps the button sets back. It then rewrites the
        /// shared category and sort buttons from the program-side filter and sort, because link
        /// mode put its own texts there.
        /// </summary>
        void ExitLinkMode() {
            if (!_linkMode) return;
            _linkMode = false;
            _linkQuery = _search.Query;
            _linkView.Visible = false;
            _grid.Visible = true;
            _inspector.Visible = _inspectorShownBeforeLinks;
            _summary.Visible = _summaryShownBeforeLinks;
            // If no program cue was saved, the current cue stays.
            _search.Cue = _programCue ?? _search.Cue;
            _search.Query = _programQuery;
            foreach (FlatButton b in new[] { _linkOpenSelected, _linkOpenAll, _linkRegister }) b.Visible = false;
            foreach (FlatButton b in new[] { _checkVersion, _checkAllVersions, _edit }) b.Visible = true;
            _viewSwitch.Visible = true;
            // A filter id whose category is no longer found is labelled as all categories.
            _categoryFilterButton.Text = _categoryFilterId.Length == 0 ? "분류: 전체"
                : "분류: " + (_categories.Get(_categoryFilterId) == null ? "전체" : _categories.Get(_categoryFilterId).Name);
            _categoryFilterButton.Checked = _categoryFilterId.Length > 0;
            _categoryFilterButton.FitWidth();
            // Any sort mode other than Name or Status is labelled as list order.
            _sortButton.Text = "정렬: " + (_sortMode == "Name" ? "이름" : _sortMode == "Status" ? "상태" : "목록 순서");
            _actionBarLayoutKey = null;
            OnSelectionChanged();
        }

        // §7.16-B') ① 링크 전용 등록 화면에서 돌아왔을 때 불러온다.
        // 새로 등록된 주소는 주소 목록 모드를 직접 열어 바로 보이게 한다.
        // 등록은 됐지만 지금 보이지 않는 이유(검색어 · 분류에 걸림, 접힌 분류)를 상태줄에 짚어 알린다.
        internal void ShowLinkList() { ShowLinkList(null); }

        /// <summary>
        /// Selecting tab 3 enters link mode through the tab switch. When tab 3 is already selected,
        /// the view is reapplied directly so newly added links appear. The added ids are then
        /// checked to explain any that stay out of sight.
        /// </summary>
        internal void ShowLinkList(IList<string> addedIds) {
            if (_listSwitch.SelectedIndex != 3) _listSwitch.SelectedIndex = 3;
            else ApplyLinkView();
            if (addedIds == null || addedIds.Count == 0) return;
            int total = 0, hidden = 0, underFolded = 0;
            string foldedName = null;
            // Ids no longer in the store are skipped and not counted in total. Each remaining link
            // goes through the same category filter and LinkMatches test as ApplyLinkView. Hidden
            // ones are counted; visible ones are checked against folded groups, and the first
            // folded category's name is kept for the message.
            foreach (string id in addedIds) {
                LinkItem item = _links.Get(id);
                if (item == null) continue;
                total++;
                string categoryId = LinkStore.CategoryOf(item.CategoryId, _linkCategories);
                bool shown = (_linkCategoryFilterId.Length == 0 || string.Equals(categoryId, _linkCategoryFilterId, StringComparison.Ordinal))
                             && LinkMatches(item, CategoryNameOf(categoryId), _search.Query);
                if (!shown) { hidden++; continue; }
                if (_linkView.IsFolded(categoryId)) { underFolded++; if (foldedName == null) foldedName = CategoryNameOf(categoryId); }
            }
            // When every found link is visible and not folded, the status line is left unchanged.
            if (hidden == 0 && underFolded == 0) return;
            string message = "";
            // The wording depends on which filter is active. For example, with 3 added and 2
            // hidden by a search query alone, the message says 2 of 3 are registered but hidden by
            // that query, and that clearing it shows them.
            if (hidden > 0) {
                bool bySearch = _search.Query.Length > 0, byCategory = _linkCategoryFilterId.Length > 0;
                string reason = bySearch && byCategory ? ("검색어 '" + _search.Query + "'와 분류 선택")
                              : bySearch ? ("검색어 '" + _search.Query + "'") : "분류 선택";
                string undo = bySearch && byCategory ? "검색어를 지우고 '분류: 전체'로 바꾸면"
                            : bySearch ? "검색어를 지우면" : "'분류: 전체'로 바꾸면";
                message = "새로 등록한 링크 " + total + "개 중 " + hidden + "개는 지금 " + reason
                          + " 때문에 목록에 보이지 않습니다(등록은 되었습니다). " + undo + " 보입니다.";
            }
            // The folded part is appended after the hidden part, or opens its own sentence with
            // the total when nothing was hidden. Only the first folded category is named, with a
            // fallback name if it had none.
            if (underFolded > 0) message += (message.Length > 0 ? " " : "새로 등록한 링크 " + total + "개 중 ")
                                          + underFolded + "개는 접힌 분류 '" + (foldedName ?? "미분류") + "' 안에 있습니다(분류 제목을 누르면 펼쳐집니다).";
            _status.Text = message;
        }

        /// <summary>
        /// Rebuilds the shown list from the store's active links: first the category filter, then
        /// the query, then the sort. With no filter the list is grouped, so items sort by their
        /// category's position, then by name ignoring case in Name mode, then by Order. With a
        /// filter set, grouping is off and only name and Order apply.
        /// </summary>
        void ApplyLinkView() {
            if (_linkView == null) return;
            string query = _search.Query;
            List<LinkItem> all = _links.ActiveItems;
            var shown = new List<LinkItem>();
            foreach (LinkItem item in all) {
                string categoryId = LinkStore.CategoryOf(item.CategoryId, _linkCategories);
                if (_linkCategoryFilterId.Length > 0 && !string.Equals(categoryId, _linkCategoryFilterId, StringComparison.Ordinal)) continue;
                if (LinkMatches(item, CategoryNameOf(categoryId), query)) shown.Add(item);
            }
            // Maps each category id to its position in the category list. An id that CategoryOf
            // returns but this list lacks gets int.MaxValue, so such links sort after every known
            // group.
            var rank = new Dictionary<string, int>(StringComparer.Ordinal);
            List<CategoryInfo> cats = _linkCategories.Categories;
            for (int i = 0; i < cats.Count; i++) rank[cats[i].Id] = i;
            bool grouped = _linkCategoryFilterId.Length == 0;
            shown.Sort(delegate(LinkItem a, LinkItem b) {
                if (grouped) {
                    int ra, rb;
                    if (!rank.TryGetValue(LinkStore.CategoryOf(a.CategoryId, _linkCategories), out ra)) ra = int.MaxValue;
                    if (!rank.TryGetValue(LinkStore.CategoryOf(b.CategoryId, _linkCategories), out rb)) rb = int.MaxValue;
                    if (ra != rb) return ra.CompareTo(rb);
                }
                int byName = _linkSortMode == "Name"
                    ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : 0;
                // Order breaks name ties and is the only key in list-order mode; for example, two
                // links in one group with Order 5 and 2 are listed 2 then 5.
                return byName == 0 ? a.Order.CompareTo(b.Order) : byName;
            });
            // The empty text tells apart a filter that hides everything from a store with no
            // active links at all.
            _linkView.EmptyText = all.Count > 0 && shown.Count == 0
                ? "조건에 맞는 링크가 없습니다.\r\n검색어 · 분류를 바꾸면 링크가 다시 보입니다."
                : "등록한 링크가 없습니다.\r\n왼쪽 '추가'의 '링크만 등록'에서 이름과 링크를 등록하세요.";
            // The view receives a resolver that maps each link to its category object, which it
            // uses to draw group headers when grouped is true.
            _linkView.SetItems(shown, delegate(LinkItem item) {
                return _linkCategories.Get(LinkStore.CategoryOf(item.CategoryId, _linkCategories));
            }, grouped);

            if (_listSwitch.Count > 3) _listSwitch.SetCount(3, all.Count);
            // Program tabs are recounted from the store here: active rows with Purpose VersionOnly
            // go to tab 1, Installer to tab 2 and any other purpose to tab 0.
            int[] counts = new int[3];
            // The trash count starts with the inactive links and adds each inactive program row;
            // for example, 2 inactive links and 1 inactive program give 3.
            int inactive = _links.InactiveItems.Count;
            foreach (AppItem row in _store.Items) {
                if (row.IsInactive) { inactive++; continue; }
                string purpose = row.Purpose;
                counts[purpose == "VersionOnly" ? 1 : purpose == "Installer" ? 2 : 0]++;
            }
            // Only as many tabs as the switch has are set, so a switch with fewer tabs is never
            // indexed past its end.
            for (int i = 0; i < 3 && i < _listSwitch.Count; i++) _listSwitch.SetCount(i, counts[i]);
            if (_listSwitch.Count > InactiveTabIndex) _listSwitch.SetCount(InactiveTabIndex, inactive);
            // Shows a bare count when nothing is filtered out, otherwise shown over total, such as
            // "4 / 10개".
            _countLabel.Text = shown.Count == all.Count ? (all.Count + "개") : (shown.Count + " / " + all.Count + "개");
            OnLinkSelectionChanged();
            LayoutHeader();
        }

        /// <summary>
        /// Every space-separated token must appear in at least one of name, version, URL or
        /// category name: all tokens are required, and any one field is enough for each. For
        /// example, "docs 2.1" matches a link named docs at version 2.1 but not one lacking either
        /// word. A null or empty query matches everything.
        /// </summary>
        static bool LinkMatches(LinkItem item, string categoryName, string query) {
            if (string.IsNullOrEmpty(query)) return true;
            foreach (string token in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (!Contains(item.Name, token) && !Contains(item.Version, token) &&
                    !Contains(item.Url, token) && !Contains(categoryName, token)) return false;
            return true;
        }

        /// <summary>
        /// An unknown id gives an empty name, so a query token can never match through the
        /// category.
        /// </summary>
        string CategoryNameOf(string categoryId) {
            CategoryInfo category = _linkCategories.Get(categoryId);
            return category == null ? "" : category.Name;
        }

        /// <summary>
        /// Does nothing outside link mode or in the inactive view, where other views own the shared
        /// selection label and select-all box. Select-all is checked only when something is
        /// selected and every shown link is in the selection.
        /// </summary>
        void OnLinkSelectionChanged() {
            if (!_linkMode || _inactiveMode) return;
            int selected = _linkView.SelectedCount;
            _selectionInfo.Text = selected == 0 ? "선택 없음" : (selected + "개 선택됨");
            _selectAll.Checked = selected > 0 && selected == _linkView.ShownCount;
            _statusRight.Text = selected > 0 ? (selected + "개 선택 · 링크 " + _links.ActiveCount + "개") : ("링크 " + _links.ActiveCount + "개");
            UpdateLinkButtons();
            LayoutActionBar();
        }

        /// <summary>
        /// Returns early before InitLinks has created the buttons. Both open buttons stay disabled
        /// while _linkOpening is set, so a second batch cannot start during the first.
        /// </summary>
        void UpdateLinkButtons() {
            if (_linkOpenSelected == null) return;
            _linkOpenSelected.Enabled = !_linkOpening && _linkView.SelectedCount > 0;
            _linkOpenAll.Enabled = !_linkOpening && _links.ActiveCount > 0;
            _selectAll.Enabled = true;
        }

        /// <summary>
        /// Selects every shown link unless they are all selected already, in which case it clears
        /// the selection; with nothing shown, it passes true.
        /// </summary>
        void ToggleSelectAllLinks() {
            int shown = _linkView.ShownCount;
            _linkView.SelectAll(shown <= 0 || _linkView.SelectedCount != shown);
        }

        /// <summary>
        /// The key holds everything the layout depends on: bar size, selection text, UI scale and
        /// sort text. An unchanged key skips the work. Three levels are tried: level 0 uses full
        /// labels, level 1 hides the selection info and makes sort and more icon-only, and level 2
        /// makes every button icon-only. The first level that fits is used, and level 2 is used
        /// regardless.
        /// </summary>
        void LayoutLinkActionBar() {
            string key = "links|" + _actionBar.Width + "|" + _actionBar.Height + "|" + _selectionInfo.Text + "|" + Theme.UiScale + "|" + _sortButton.Text;
            if (string.Equals(key, _actionBarLayoutKey, StringComparison.Ordinal)) return;
            foreach (FlatButton b in new[] { _checkVersion, _checkAllVersions, _update, _forceUpdate, _dbVersionToggle, _downloadInstallers, _edit }) b.Visible = false;
            _viewSwitch.Visible = false;
            _linkOpenSelected.Visible = true;
            _linkOpenAll.Visible = true;
            _linkRegister.Visible = true;

            int x = Theme.S(20);
            // Buttons are centred vertically and then raised by a scaled 2 pixels.
            int y = (_actionBar.Height - _linkOpenSelected.Height) / 2 - Theme.S(2);
            int right = _actionBar.Width - x;
            bool hideInfo = false;
            for (int level = 0; level < 3; level++) {
                bool iconOnlyAll = level >= 2;
                // At level 0 the info label reserves its measured text width, at least a scaled
                // 90, plus a 12 gap; higher levels reserve only a scaled 8 gap, matching the
                // placement code below.
                int infoWidth = level < 1 ? Math.Max(Theme.S(90), MeasureSelectionInfo() + Theme.S(4)) + Theme.S(12) : Theme.S(8);
                int leftWidth = x
                    + _selectAll.MeasureWidth(_selectAll.Text, iconOnlyAll) + Theme.S(6)
                    + infoWidth
                    + _linkOpenSelected.MeasureWidth(_linkOpenSelected.Text, iconOnlyAll) + Theme.S(8)
                    + _linkOpenAll.MeasureWidth(_linkOpenAll.Text, iconOnlyAll) + Theme.S(8)
                    + _linkRegister.MeasureWidth(_linkRegister.Text, iconOnlyAll) + Theme.S(8);
                int rightWidth = _more.MeasureWidth(_more.Text, level >= 1) + Theme.S(6)
                    + _sortButton.MeasureWidth(_sortButton.Text, level >= 1) + Theme.S(12);
                // leftWidth already includes the left margin, so subtracting x here keeps an equal
                // margin on the right.
                if (leftWidth + rightWidth <= _actionBar.Width - x || level == 2) {
                    _selectAll.IconOnly = iconOnlyAll;
                    _linkOpenSelected.IconOnly = iconOnlyAll;
                    _linkOpenAll.IconOnly = iconOnlyAll;
                    _linkRegister.IconOnly = iconOnlyAll;
                    _more.IconOnly = level >= 1;
                    _sortButton.IconOnly = level >= 1;
                    hideInfo = level >= 1;
                    break;
                }
            }

            // The left group is placed from the margin with the same gaps used when measuring.
            // More is right-aligned at the right margin, and sort sits just to its left.
            int sx = x;
            _selectAll.FitWidth();
            _selectAll.Location = new Point(sx, y);
            sx = _selectAll.Right + Theme.S(6);
            _selectionInfo.Visible = !hideInfo;
            if (!hideInfo) {
                _selectionInfo.AutoSize = false;
                _selectionInfo.Size = new Size(Math.Max(Theme.S(90), MeasureSelectionInfo() + Theme.S(4)), _linkOpenSelected.Height);
                _selectionInfo.TextAlign = ContentAlignment.MiddleLeft;
                _selectionInfo.Location = new Point(sx, y);
                sx = _selectionInfo.Right + Theme.S(12);
            } else {
                sx += Theme.S(8);
            }
            foreach (FlatButton b in new[] { _linkOpenSelected, _linkOpenAll, _linkRegister }) {
                b.FitWidth();
                b.Location = new Point(sx, y);
                sx = b.Right + Theme.S(8);
            }
            _more.FitWidth();
            _more.Location = new Point(right - _more.Width, y);
            _sortButton.FitWidth();
            _sortButton.Location = new Point(_more.Left - Theme.S(6) - _sortButton.Width, y);
            // The key is saved only after a full layout, so the next call with the same inputs
            // returns early.
            _actionBarLayoutKey = key;
            _actionBar.Invalidate();
        }

        // Edits one link's name, version and address. A value the store refuses keeps the dialog
        // open with the reason under the fields.
        void EditLink(LinkItem item) {
            if (item == null) return;
            using (var dialog = new LinkEditDialog("링크 편집", item.Name, item.Version, item.Url)) {
                // Each rejected value shows the same dialog again with the reason, until the user
                // cancels; cancelling leaves the link untouched.
                while (dialog.ShowDialog(FindForm()) == DialogResult.OK) {
                    string url, why;
                    // The address is checked and normalized by TryCheckUrl first, and the
                    // normalized url is what gets stored, not the typed text.
                    if (!LinkStore.TryCheckUrl(dialog.LinkUrl, out url, out why)) { dialog.ShowError(why); continue; }
                    try {
                        _links.Update(item.Id, dialog.LinkName, dialog.LinkVersion, url);
                        _status.Text = "링크를 고쳤습니다: " + dialog.LinkName;
                        return;
                    } catch (ArgumentException invalid) {
                        // A rejected value (empty name, duplicate, too long) keeps the dialog open.
                        dialog.ShowError(invalid.Message);
                    } catch (Exception error) {
                        // Any other failure ends editing and reports it through ShowLinkSaveError.
                        ShowLinkSaveError(error);
                        return;
                    }
                }
            }
        }

        // Right-click menu of the link list: open, edit, copy the version, change the category,
        // move to the inactive tab or delete the selected links.
        void ShowLinkMenu(LinkItem item, Point at) {
            // Acts on the whole selection, and shows no menu when nothing is selected. The clicked
            // item, or else the first selected one, is the target of single-item actions. Ids are
            // collected now, so category and delete act on this selection even if it changes while
            // the menu is open.
            List<LinkItem> selected = _linkView.SelectedItems;
            if (selected.Count == 0) return;
            LinkItem target = item ?? selected[0];
            var ids = new List<string>();
            foreach (LinkItem link in selected) ids.Add(link.Id);
            _linkMenu.Items.Clear();
            var open = UiKit.MenuItem(selected.Count == 1 ? "링크 열기" : LinkOpenSelectedText, Glyph.External,
                async delegate { await OpenLinksAsync(selected, "링크"); });
            // Opening, moving to inactive and deleting are disabled while links are being opened.
            open.Enabled = !_linkOpening;
            var edit = UiKit.MenuItem("링크 편집...", Glyph.Edit, delegate { EditLink(target); });
            edit.Enabled = selected.Count == 1;
            // The version copy is offered only for one selected link whose copy text is not empty.
            string copy = LinkStore.VersionCopyText(target.Version);
            var copyVersion = UiKit.MenuItem(LinkCopyVersionText, Glyph.Check, delegate {
                _status.Text = LinkVersionTextBox.WriteClipboard(copy) ? "버전을 복사했습니다: " + copy : "클립보드에 복사하지 못했습니다. 잠시 후 다시 하세요.";
            });
            copyVersion.Enabled = selected.Count == 1 && copy.Length > 0;
            var category = UiKit.MenuItem("분류 변경", Glyph.Tag, null);
            // With several links selected, currentId is empty, so no category shows a check mark.
            string currentId = selected.Count == 1 ? LinkStore.CategoryOf(target.CategoryId, _linkCategories) : "";
            foreach (CategoryInfo info in _linkCategories.Categories) {
                string id = info.Id;
                var choice = new ToolStripMenuItem(info.Name, UiKit.ColorSwatch(info.Color, Theme.S(16)), delegate { SetLinkCategory(ids, id); });
                choice.Checked = id == currentId;
                category.DropDownItems.Add(choice);
            }
            category.DropDownItems.Add(new ToolStripSeparator());
            category.DropDownItems.Add(UiKit.MenuItem("새 분류 만들기...", Glyph.Add, delegate {
                using (var dialog = new InputDialog("분류 추가", "새 분류 이름", "")) {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Value.Length == 0) return;
                    try {
                        // A new category's colour is taken from the palette by the current
                        // category count, wrapping around; with a palette of 8 and 9 categories,
                        // it gets palette[1]. A name the store rejects with ArgumentException goes
                        // to the status line.
                        CategoryInfo added = _linkCategories.Add(dialog.Value, Theme.CategoryPalette[_linkCategories.Categories.Count % Theme.CategoryPalette.Length]);
                        SetLinkCategory(ids, added.Id);
                    } catch (ArgumentException ex) { _status.Text = ex.Message; }
                }
            }));
            var inactive = UiKit.MenuItem(InactiveMenuText, Glyph.Portable, delegate { DeactivateSelectedLinks(); });
            inactive.Enabled = !_linkOpening;
            var remove = UiKit.MenuItem("삭제", Glyph.Trash, delegate {
                string names = selected.Count == 1 ? "'" + target.Name + "'" : selected.Count + "개 링크";
                // Cancel is the default button, so pressing Enter does not delete.
                if (MessageBox.Show(FindForm(), names + "를 링크 목록에서 삭제할까요?", "링크 삭제",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK) return;
                try {
                    // The status reports the count returned by Remove, not the number selected.
                    int n = _links.Remove(ids);
                    _status.Text = n + "개 링크를 삭제했습니다.";
                } catch (Exception error) { ShowLinkSaveError(error); }
            });
            remove.Enabled = !_linkOpening;
            _linkMenu.Items.AddRange(new ToolStripItem[] {
                open, edit, copyVersion, new ToolStripSeparator(), category, new ToolStripSeparator(), inactive, remove,
            });
            UiKit.StyleMenu(_linkMenu);
            _linkMenu.Show(_linkView, at);
        }

        void SetLinkCategory(List<string> ids, string categoryId) {
            try {
                // Store failures go to ShowLinkSaveError. The status names the category only if it
                // can be found, and says uncategorized otherwise.
                _links.SetCategory(ids, categoryId);
                CategoryInfo category = _linkCategories.Get(categoryId);
                _status.Text = ids.Count + "개 링크 분류 변경 · " + (category == null ? "미분류" : category.Name);
            } catch (Exception error) { ShowLinkSaveError(error); }
        }

        // The category button on the link list: the link twin of ShowCategoryMenu.
        void ShowLinkCategoryMenu() {
            // Reuses the menu shared with the program list and refills it on every show. The first
            // item clears the filter and is checked when none is set; each category line shows its
            // link count.
            _categoryMenu.Items.Clear();
            ToolStripMenuItem all = UiKit.MenuItem("전체 분류 (그룹으로 보기)", Glyph.Library, delegate { SetLinkCategoryFilter(""); });
            all.Checked = _linkCategoryFilterId.Length == 0;
            _categoryMenu.Items.Add(all);
            _categoryMenu.Items.Add(new ToolStripSeparator());
            foreach (CategoryInfo category in _linkCategories.Categories) {
                string id = category.Id;
                int count = _links.CountInCategory(id, _linkCategories);
                ToolStripMenuItem item = new ToolStripMenuItem(category.Name + "   " + count,
                    UiKit.ColorSwatch(category.Color, Theme.S(16)), delegate { SetLinkCategoryFilter(id); });
                item.Checked = _linkCategoryFilterId == id;
                _categoryMenu.Items.Add(item);
            }
            UiKit.StyleMenu(_categoryMenu);
            _categoryMenu.Show(_categoryFilterButton, new Point(0, _categoryFilterButton.Height + Theme.S(2)));
        }

        void SetLinkCategoryFilter(string id) {
            // An unknown id falls back to every category, as SetCategoryFilter does for programs.
            _linkCategoryFilterId = id != null && _linkCategories.Get(id) != null ? id : "";
            SetLinkCategoryButtonText();
            ApplyView();
        }

        void SetLinkCategoryButtonText() {
            // An empty filter id, or one whose category is gone, shows as all, with the button
            // unchecked.
            CategoryInfo category = _linkCategoryFilterId.Length == 0 ? null : _linkCategories.Get(_linkCategoryFilterId);
            _categoryFilterButton.Text = category == null ? "분류: 전체" : "분류: " + category.Name;
            _categoryFilterButton.Checked = category != null;
            _categoryFilterButton.FitWidth();
        }

        // The sort button on the link list: list order or name, kept in the UI state.
        void ShowLinkSortMenu() {
            _sortMenu.Items.Clear();
            string[,] modes = { { "Order", "목록 순서" }, { "Name", "이름" } };
            for (int i = 0; i < modes.GetLength(0); i++) {
                // Each delegate keeps its own copy of the mode, not the shared loop index.
                string mode = modes[i, 0];
                ToolStripMenuItem item = new ToolStripMenuItem(modes[i, 1], null, delegate {
                    _linkSortMode = mode;
                    SetLinkSortButtonText();
                    // The chosen mode is saved under LinkSort in the UI state when one exists,
                    // then the view and action bar are redone for the new button text.
                    if (_uiState != null) _uiState.Set("LinkSort", _linkSortMode);
                    ApplyLinkView();
                    LayoutActionBar();
                });
                item.Checked = _linkSortMode == mode;
                _sortMenu.Items.Add(item);
            }
            UiKit.StyleMenu(_sortMenu);
            _sortMenu.Show(_sortButton, new Point(0, _sortButton.Height + Theme.S(2)));
        }

        void SetLinkSortButtonText() {
            // Any mode other than Name shows as list order, matching ApplyLinkView, where only
            // Name adds a sort key.
            _sortButton.Text = "정렬: " + (_linkSortMode == "Name" ? "이름" : "목록 순서");
        }

        // "More" on the link list: back up or restore the links, or go to the link register screen.
        void ShowLinkMoreMenu() {
            _linkMoreMenu.Items.Clear();
            var backup = UiKit.MenuItem("링크 백업...", Glyph.Backup, delegate { BackupLinks(); });
            // Backup is offered only when the store's Count is above zero.
            backup.Enabled = _links.Count > 0;
            _linkMoreMenu.Items.Add(backup);
            _linkMoreMenu.Items.Add(UiKit.MenuItem("링크 복원...", Glyph.Restore, delegate { RestoreLinks(); }));
            _linkMoreMenu.Items.Add(new ToolStripSeparator());
            _linkMoreMenu.Items.Add(UiKit.MenuItem(LinkRegisterText, Glyph.Add, delegate {
                var h = LinkRegisterRequested; if (h != null) h(this, EventArgs.Empty);
            }));
            UiKit.StyleMenu(_linkMoreMenu);
            _linkMoreMenu.Show(_more, new Point(0, _more.Height + Theme.S(2)));
        }

        void BackupLinks() {
            // The suggested file name is Links_ followed by the local time in yyyyMMdd_HHmm form,
            // so a backup made in a later minute does not offer the same name.
            using (var dialog = new SaveFileDialog { Filter = "링크 백업 JSON (*.json)|*.json", DefaultExt = "json", AddExtension = true, RestoreDirectory = true, FileName = "Links_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json" }) {
                string folder = GetBackupDialogDirectory();
                // The backup folder is used as the starting folder only if it exists; otherwise
                // the dialog picks its own.
                if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try {
                    // Every link is written, inactive ones included, with the categories they use.
                    int count = _links.ExportTo(dialog.FileName, null, _linkCategories);
                    _status.Text = "링크 " + count + "개를 백업했습니다: " + dialog.FileName;
                } catch (Exception error) {
                    _status.Text = "링크 백업 오류: " + error.Message;
                    MessageBox.Show(FindForm(), "링크를 백업하지 못했습니다.\r\n\r\n" + error.Message, "링크 백업 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        void RestoreLinks() {
            using (var dialog = new OpenFileDialog { Filter = "링크 백업 JSON (*.json)|*.json", CheckFileExists = true, Multiselect = false, RestoreDirectory = true }) {
                string folder = GetBackupDialogDirectory();
                if (Directory.Exists(folder)) dialog.InitialDirectory = folder;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try {
                    // The message lists only the skip and new-category counts that are above zero;
                    // for example, Added 5 and Kept 2 gives five loaded with two existing links
                    // skipped. The text goes both to the status line and to a message box.
                    LinkImportReport report = _links.ImportFrom(dialog.FileName, _linkCategories);
                    string text = "링크 " + report.Added + "개를 불러왔습니다"
                        + (report.Kept > 0 ? " · 이미 있는 링크 " + report.Kept + "개는 건너뜀" : "")
                        + (report.Invalid > 0 ? " · 쓸 수 없는 항목 " + report.Invalid + "개는 건너뜀" : "")
                        + (report.CategoriesMade > 0 ? " · 새 분류 " + report.CategoriesMade + "개" : "") + ".";
                    _status.Text = text;
                    MessageBox.Show(FindForm(), text, "링크 복원", MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception error) {
                    _status.Text = "링크 복원 오류: " + error.Message;
                    MessageBox.Show(FindForm(), "링크 백업 파일을 불러오지 못했습니다.\r\n\r\n" + error.Message, "링크 복원 오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // A link file that could not be saved: the status line and a message box say so (the store
        // has already put the list back as it was).
        void ShowLinkSaveError(Exception error) {
            // A null error still produces the message, just with empty detail text.
            string message = error == null ? "" : error.Message;
            _status.Text = "링크를 저장하지 못했습니다: " + message;
            MessageBox.Show(FindForm(), "링크를 저장하지 못했습니다. 목록은 바꾸기 전 그대로입니다.\r\n\r\n" + message, "링크 저장 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        internal Func<int, DialogResult> LinkConfirmOverride { get; set; }
        internal Action<List<string>> LinkFailureOverride { get; set; }
        /// <summary>
        /// Read-only view of whether a batch of links is being opened, the same flag that disables
        /// the open buttons and menu items.
        /// </summary>
        internal bool LinkOpening { get { return _linkOpening; } }
    }
}

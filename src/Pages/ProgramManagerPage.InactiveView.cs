/*
 * Builds and drives the page's read-only inactive tab, which shows inactive programs from _store
 * and inactive links from _links in one grouped list with a text detail pane. InitInactive creates
 * the hidden controls. EnterInactiveMode and LeaveInactiveMode swap them with the link view and
 * keep a separate search query for each mode. ApplyInactiveView rebuilds the rows, refills the
 * _inactivePrograms and _inactiveLinks maps from row id back to source object, and updates the tab
 * counts. Selection changes then call BuildInactiveDetail, which reads those maps, so its result
 * reflects the last ApplyInactiveView. For a single program it appends InactiveSettingsText, which
 * prints only saved raw settings and masks values that look like sign-in data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    public sealed partial class ProgramManagerPage : UserControl, INavigationPage
    {
        /// <summary>
        /// Case-insensitive pattern, anchored at both ends, that must match a whole query-parameter
        /// name. It covers names containing words such as token, secret, password variants, session
        /// or nonce; compound names ending in "key" with many prefixes; and short names such as
        /// sig, code, auth, pwd, sid or otp. It also covers the x-goog- and x-amz- prefixes. For
        /// example, "api_key" matches through the key branch and "version" matches none.
        /// AppendField tests the saved WebsiteLinkQueryName against it.
        /// </summary>
        private const string SensitiveQueryNamePattern = "(?i)^(?:[a-z0-9_.%-]*(?:token|secret|signature|credential|passw(?:or)?d|passcode|pass[_.-]?phrase|session|sessid|jwt|hmac|ticket|nonce|verifier)(?:[_.-][a-z0-9_.%-]*|id|s)?|(?:[a-z0-9_.%-]*[_.-])?(?:x-)?(?:api|access|auth|secret|private|client|app|resource|license|sas|signing|download|dl|product|serial|subscription|user|aws|awsaccess|account|shared|sharedaccess|storage|master|consumer|oauth|enc|encryption|decryption|merchant|partner|licence|activation|registration|reg|cd|unlock|developer|dev|admin|service|customer|priv)[_-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|[a-z0-9_.%-]*(?:secret|private|access|api|signing|encryption|pass|session|token|login|install|secure|licen[cs]e)[_.-]?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|(?:access|activation|licen[cs]e|unlock|verification)[_-]?code|(?:x-)?key(?:[_.-]?id|s|[_.-]?v?[0-9]+)?|key-pair-id|(?:[a-z0-9_.-]*[_.-])?sig|(?:o?auth[_-]?)?code|auth|authorization|pwd|pw|pass|torrent[_-]?pass|(?:x-)?sign|sid|t?otp|hdnts|hdnea|verify|x-goog-[a-z-]+|x-amz-[a-z-]+)$";

        /// <summary>
        /// Builds the inactive tab inside the page body: a read-only list of inactive programs and
        /// links grouped by their original list, and a detail pane on its right. Both stay hidden
        /// until EnterInactiveMode shows them.
        /// </summary>
        private void InitInactive(Panel body)
        {
            // Built index-aligned with InactiveGroupIds, because ApplyInactiveView finds a row's
            // group position in InactiveGroupIds and then indexes _inactiveGroups with it.
            _inactiveGroups = new List<CategoryInfo>();
            for (int i = 0; i < InactiveGroupIds.Length; i++)
            {
                _inactiveGroups.Add(new CategoryInfo { Id = InactiveGroupIds[i], Name = InactiveGroupNames[i], Color = InactiveGroupColors[i], Order = i });
            }
            // Any saved value other than "Name", missing included, falls back to list order.
            _inactiveSortMode = _uiState.GetString("InactiveSort", "Order") == "Name" ? "Name" : "Order";

            // Read-only rows: no open badge and no double-click edit. The third column holds the
            // program's source or the link's address.
            _inactiveView = new LinkListView { Dock = DockStyle.Fill, Visible = false, ReadOnlyRows = true, LinkHeader = "출처 · 주소" };
            // Each selection change rewrites the detail text and the selection and status labels.
            _inactiveView.SelectionChanged += delegate { OnInactiveSelectionChanged(); };
            _inactiveMenu = new ContextMenuStrip();
            // The menu opens only when BuildInactiveMenu returns true for the clicked item.
            _inactiveView.MenuRequested += delegate(LinkItem item, Point at)
            {
                if (BuildInactiveMenu(item)) { _inactiveMenu.Show(_inactiveView, at); }
            };

            // Right-docked pane with a left border. Its width is set by FitInactiveDetail, not
            // here.
            _inactiveDetail = new Surface { Dock = DockStyle.Right, Visible = false, BorderSides = AnchorStyles.Left, Padding = new Padding(Theme.S(14), Theme.S(12), Theme.S(10), Theme.S(12)) };
            // The whole detail is one string from BuildInactiveDetail, so a read-only multiline
            // box is enough.
            _inactiveDetailText = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                Font = Theme.BodyFont,
            };
            _inactiveDetail.Controls.Add(_inactiveDetailText);

            body.Controls.Add(_inactiveView);
            body.Controls.Add(_inactiveDetail);
            // Like the link list, the hidden controls go to the back so they never cover the grid.
            _inactiveView.SendToBack();
            _inactiveDetail.SendToBack();
            // The detail width depends on the body width, so it is recomputed on every body
            // resize.
            body.Resize += delegate { FitInactiveDetail(); };
            // The context menu is never added to a control tree, so it is disposed explicitly with
            // the page.
            Disposed += delegate { _inactiveMenu.Dispose(); };
        }

        private void FitInactiveDetail()
        {
            if (_inactiveDetail == null || _body == null) { return; }
            // One third of the body width, clamped to Theme.S(200)..Theme.S(340). If Theme.S
            // returns its argument unchanged, a 900-wide body gives 300, 1200 gives 400 clamped to
            // 340, and 450 gives 150 raised to 200.
            int width = Math.Max(Theme.S(200), Math.Min(Theme.S(340), _body.ClientSize.Width / 3));
            // Skips the assignment when the width is unchanged, so resizes that keep it cause no
            // relayout.
            if (_inactiveDetail.Width != width) { _inactiveDetail.Width = width; }
        }

        private int InactiveTotal()
        {
            // Unfiltered count: the search query does not affect it. A null _links counts as zero
            // links.
            return _store.InactiveItems().Count + (_links == null ? 0 : _links.InactiveItems.Count);
        }

        private void EnterInactiveMode()
        {
            // A repeat call returns early, so the saved link query is not overwritten with the
            // inactive one.
            if (_inactiveMode) { return; }
            // The inactive tab sits on top of link mode: it hides _linkView and later hands
            // control back to it, so link mode must be entered first.
            if (!_linkMode) { EnterLinkMode(); }
            // Saves the link search before the box is switched to the inactive query.
            // LeaveInactiveMode restores both.
            _linkQuery = _search.Query;
            _inactiveMode = true;
            _linkView.Visible = false;
            FitInactiveDetail();
            _inactiveDetail.Visible = true;
            // WinForms docks controls from the back of the z-order forward. Sending the
            // right-docked pane back lets it claim its strip first, and the fill view brought to
            // the front gets the rest.
            _inactiveDetail.SendToBack();
            _inactiveView.Visible = true;
            _inactiveView.BringToFront();
            _categoryFilterButton.Visible = false;                      // 읽기 전용이라 분류 묶기를 바꿀 일이 없습니다.
            _more.Visible = false;
            _search.Cue = "이름 · 버전 · 출처 · 주소 · 목록 검색";
            _search.Query = _inactiveQuery;
            _sortButton.Text = "정렬: " + (_inactiveSortMode == "Name" ? "이름" : "목록 순서");
            _actionBarLayoutKey = null;
            // Skipped while _restoringState is set, and when there is no _uiState.
            if (!_restoringState && _uiState != null) { _uiState.Set("ListPurpose", InactiveListPurpose); }
            ApplyInactiveView();
            LayoutHeader();
            LayoutActionBar();
        }

        private void LeaveInactiveMode()
        {
            if (!_inactiveMode) { return; }
            // Keeps the inactive search so the next EnterInactiveMode can put it back.
            _inactiveQuery = _search.Query;
            _inactiveMode = false;
            _inactiveView.Visible = false;
            _inactiveDetail.Visible = false;
            _linkView.Visible = true;
            _linkView.BringToFront();
            // Restores the controls and texts that EnterInactiveMode hid or overwrote.
            _categoryFilterButton.Visible = true;
            _more.Visible = true;
            _search.Cue = "링크 이름 · 버전 · 주소 · 분류 검색";
            _search.Query = _linkQuery;
            SetLinkCategoryButtonText();
            SetLinkSortButtonText();
            _actionBarLayoutKey = null;
        }

        /// <summary>
        /// Rebuilds the rows from scratch on every call. It maps each inactive program or link to a
        /// LinkItem row, keeps only rows matching every search term, sorts them, and hands them to
        /// the view. It then refreshes the tab counts, the count label and the selection-dependent
        /// text.
        /// </summary>
        private void ApplyInactiveView()
        {
            if (_inactiveView == null) { return; }
            string query = _search.Query;
            // The maps hold only rows that pass the current query. BuildInactiveDetail resolves a
            // selected row through them, so they must be refilled together with the rows.
            _inactivePrograms.Clear();
            _inactiveLinks.Clear();
            List<LinkItem> rows = new List<LinkItem>();
            // total counts every inactive item before filtering. It drives the empty text, the tab
            // count and the "shown / total" label.
            int total = 0;

            foreach (AppItem program in _store.InactiveItems())
            {
                total++;
                // VersionOnly goes to group index 1 and Installer to index 2. Any other purpose,
                // null included, goes to index 0. Links always use index 3.
                string group = program.Purpose == "VersionOnly" ? InactiveGroupIds[1] : program.Purpose == "Installer" ? InactiveGroupIds[2] : InactiveGroupIds[0];
                // The "p:" and "l:" prefixes keep a program key and a link id that happen to be
                // equal, say "7", apart as "p:7" and "l:7" in the rows and maps.
                LinkItem row = new LinkItem
                {
                    Id = "p:" + program.Key,
                    Name = program.Name ?? "",
                    Version = program.IsManaged ? (program.CurrentVersion ?? "") : (program.ShownCurrentVersion ?? ""),
                    Url = ProgramSourceText(program),
                    CategoryId = group,
                    Order = program.Index
                };
                // The group name is searched too, so typing a list's name finds all of its rows.
                if (!InactiveMatches(row, GroupName(group), query)) { continue; }
                _inactivePrograms[row.Id] = program;
                rows.Add(row);
            }
            // The changed flag from HideSignIn is not used here. BuildInactiveDetail calls
            // HideSignIn again to report masking.
            foreach (LinkItem item in _links.InactiveItems)
            {
                total++;
                bool changed;
                LinkItem row = new LinkItem
                {
                    Id = "l:" + item.Id,
                    Name = item.Name,
                    Version = item.Version,
                    Url = HideSignIn(item.Url, out changed),
                    CategoryId = InactiveGroupIds[3],
                    Order = item.Order
                };
                if (!InactiveMatches(row, GroupName(InactiveGroupIds[3]), query)) { continue; }
                _inactiveLinks[row.Id] = item;
                rows.Add(row);
            }

            // Rows are ordered by group position first. In Name mode, names are then compared
            // ignoring case and Order breaks ties; in Order mode named stays 0, so only Order
            // counts. For example, in Name mode "alpha" comes before "Beta", and two "Tool" rows
            // with Order 5 and 2 come out 2 then 5.
            rows.Sort(delegate(LinkItem a, LinkItem b)
            {
                int groupIndexA = Array.IndexOf(InactiveGroupIds, a.CategoryId);
                int groupIndexB = Array.IndexOf(InactiveGroupIds, b.CategoryId);
                if (groupIndexA != groupIndexB) { return groupIndexA.CompareTo(groupIndexB); }
                int named = _inactiveSortMode == "Name" ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : 0;
                return named != 0 ? named : a.Order.CompareTo(b.Order);
            });
            // Tells "nothing inactive at all" apart from "nothing matches the search".
            _inactiveView.EmptyText = total > 0 ? "조건에 맞는 비활성 항목이 없습니다." : "비활성 항목이 없습니다.";
            _inactiveView.SetItems(rows, delegate(LinkItem item)
            {
                int groupIndex = Array.IndexOf(InactiveGroupIds, item.CategoryId);
                // Rows whose CategoryId is not one of the inactive group ids get no group.
                return groupIndex >= 0 ? _inactiveGroups[groupIndex] : null;
            }, true);

            // Active programs are counted by purpose with the same mapping as the grouping above,
            // for the first three tab badges.
            int[] managedCounts = new int[3];
            foreach (AppItem program in _store.Items)
            {
                if (program.IsInactive) { continue; }
                switch (program.Purpose)
                {
                    case "VersionOnly": managedCounts[1]++; break;
                    case "Installer": managedCounts[2]++; break;
                    default: managedCounts[0]++; break;
                }
            }
            // The bound on _listSwitch.Count keeps SetCount within the tabs that exist.
            for (int i = 0; i < 3 && i < _listSwitch.Count; i++) { _listSwitch.SetCount(i, managedCounts[i]); }
            if (_listSwitch.Count > 3) { _listSwitch.SetCount(3, _links.ActiveCount); }
            if (_listSwitch.Count > InactiveTabIndex) { _listSwitch.SetCount(InactiveTabIndex, total); }
            // "10개" when nothing is filtered out; with 4 of 10 shown, "4 / 10개".
            _countLabel.Text = rows.Count == total ? total + "개" : rows.Count + " / " + total + "개";
            // The row set may have changed, so the selection-dependent text is refreshed.
            OnInactiveSelectionChanged();
            LayoutHeader();
        }

        private static string GroupName(string groupId)
        {
            int index = Array.IndexOf(InactiveGroupIds, groupId);
            // An unknown id gives an empty name, which matches no search term and shows as "()" in
            // the multi-selection list.
            return index >= 0 ? InactiveGroupNames[index] : "";
        }

        private static string ProgramSourceText(AppItem program)
        {
            // Type and id are joined with " · ". If either is empty the other stands alone, and
            // both empty give "". The id goes through HideSignIn before it is shown.
            string type = (program.SourceType ?? "").Trim();
            bool changed;
            string id = HideSignIn((program.SourceId ?? "").Trim(), out changed);
            return id.Length == 0 ? type : (type.Length == 0 ? id : type + " · " + id);
        }

        private static bool InactiveMatches(LinkItem row, string groupName, string query)
        {
            // A null or empty query keeps every row.
            if (string.IsNullOrEmpty(query)) { return true; }
            // Terms are split on spaces. Every term must occur in at least one of name, version,
            // address or group name, as Contains decides. So "Tool 1.2" keeps a row named Tool
            // with version 1.2 and drops one with version 2.0.
            foreach (string term in query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!Contains(row.Name, term) && !Contains(row.Version, term) && !Contains(row.Url, term) && !Contains(groupName, term)) { return false; }
            }
            return true;
        }

        private void OnInactiveSelectionChanged()
        {
            // Outside inactive mode the shared selection and status controls are left alone.
            if (!_inactiveMode) { return; }
            int selected = _inactiveView.SelectedCount;
            _selectionInfo.Text = selected == 0 ? "선택 없음" : selected + "개 선택됨";
            // Checked only when at least one row is shown and all shown rows are selected.
            _selectAll.Checked = selected > 0 && selected == _inactiveView.ShownCount;
            _selectAll.Enabled = true;
            // The status shows the unfiltered inactive total, not the shown count.
            _statusRight.Text = selected > 0 ? selected + "개 선택 · 비활성 " + InactiveTotal() + "개" : "비활성 " + InactiveTotal() + "개";
            _inactiveDetailText.Text = BuildInactiveDetail(_inactiveView.SelectedItems);
            LayoutActionBar();
        }

        private void ToggleSelectAllInactive()
        {
            int shown = _inactiveView.ShownCount;
            // Deselects when every shown row is selected; otherwise selects all. With no rows
            // shown it passes true.
            _inactiveView.SelectAll(!(shown > 0 && _inactiveView.SelectedCount == shown));
        }

        /// <summary>
        /// Picks one of four outputs: help text for no selection, a capped name list for several
        /// rows, full detail for one row found in _inactivePrograms or _inactiveLinks, and "" for a
        /// row found in neither.
        /// </summary>
        internal string BuildInactiveDetail(List<LinkItem> selected)
        {
            StringBuilder text = new StringBuilder();
            if (selected == null || selected.Count == 0)
            {
                return "비활성 항목을 고르면 여기에 읽기 전용으로 보여 줍니다.\r\n\r\n이 탭에서는 버전 확인 · 설치 · 다운로드 · 링크 열기 · 설정 편집을 하지 않습니다. 오른쪽 클릭 메뉴의 '활성화'를 누르면 원래 목록으로 돌아갑니다.";
            }
            if (selected.Count > 1)
            {
                text.Append(selected.Count).Append("개 선택됨 (읽기 전용)\r\n\r\n");
                int shown = 0;
                foreach (LinkItem item in selected)
                {
                    // At most 30 names are listed. With 45 selected, 30 names are followed by "… 외
                    // 15개".
                    if (++shown > 30) { text.Append("… 외 ").Append(selected.Count - 30).Append("개\r\n"); break; }
                    text.Append("· ").Append(item.Name).Append(" (").Append(GroupName(item.CategoryId)).Append(")\r\n");
                }
                text.Append("\r\n오른쪽 클릭 메뉴의 '활성화'로 한 번에 원래 목록으로 되돌릴 수 있습니다.");
                return text.ToString();
            }

            LinkItem entry = selected[0];
            AppItem program;
            // The program map is tried first and the link map second. The "p:" and "l:" prefixes
            // mean at most one can hold the id.
            if (_inactivePrograms.TryGetValue(entry.Id, out program))
            {
                text.Append(program.Name).Append("\r\n(읽기 전용 · 비활성)\r\n\r\n");
                text.Append("원래 목록: ").Append(AppPurposes.ListLabel(program.Purpose)).Append("\r\n");
                text.Append("출처: ").Append(ProgramSourceText(program)).Append("\r\n");
                // Managed programs show version, version evidence and install folder, and
                // installers show the download folder. VersionOnly programs show neither block.
                if (program.IsManaged)
                {
                    text.Append("현재 버전: ").Append(string.IsNullOrWhiteSpace(program.CurrentVersion) ? "-" : program.CurrentVersion).Append("\r\n");
                    IDictionary<string, object> external = program.ExternalInstall;
                    if (external != null) { text.Append("버전 근거: ").Append(ExternalInstallDescription(external)).Append("\r\n"); }
                    text.Append("설치 폴더: ").Append(string.IsNullOrWhiteSpace(program.InstallPath) ? "-" : program.InstallPath).Append("\r\n");
                }
                else if (program.Purpose == "Installer")
                {
                    text.Append("설치 파일 저장 폴더: ").Append(string.IsNullOrWhiteSpace(program.FolderShown) ? "-" : program.FolderShown).Append("\r\n");
                }
                CategoryInfo category = _categories.Resolve(program);
                text.Append("분류: ").Append(category == null ? "미분류" : category.Name).Append("\r\n");
                // The move time comes from the raw config's InactiveUtc value, formatted by
                // LocalTimeText.
                string whenRaw = ConfigValue.String(program.Raw, "InactiveUtc");
                text.Append("비활성으로 옮긴 때: ").Append(LocalTimeText(whenRaw)).Append("\r\n");
                string memo = _memos.Get(program.EngineId, program.Name) ?? "";
                // Line breaks are first reduced to LF and then expanded to CRLF, so existing CRLF
                // pairs don't turn into CR CR LF. A multiline TextBox breaks lines only on CRLF.
                if (memo.Trim().Length > 0) { text.Append("\r\n메모:\r\n").Append(memo.Replace("\r\n", "\n").Replace("\n", "\r\n")).Append("\r\n"); }
                text.Append("\r\n활성화하면 '").Append(AppPurposes.ListLabel(program.Purpose)).Append("' 목록으로 돌아갑니다(설정 · 기록 · 메모 · 분류 · 순서 그대로, 자동 확인 · 설치 없음).");
                // The read-only settings dump comes after the summary.
                text.Append("\r\n\r\n").Append(InactiveSettingsText(program));
                return text.ToString();
            }
            LinkItem link;
            if (_inactiveLinks.TryGetValue(entry.Id, out link))
            {
                text.Append(link.Name).Append("\r\n(읽기 전용 · 비활성)\r\n\r\n");
                text.Append("원래 목록: 링크\r\n");
                text.Append("버전: ").Append(link.Version.Length == 0 ? "-" : link.Version).Append("\r\n");
                bool signIn;
                // HideSignIn runs again so that signIn reports whether the address was masked.
                text.Append("링크: ").Append(HideSignIn(link.Url, out signIn)).Append("\r\n");
                if (signIn) { text.Append("(주소의 로그인 · 인증값으로 보이는 부분은 가렸습니다)\r\n"); }
                CategoryInfo category = _linkCategories.Get(link.CategoryId);
                // Orphan means the link names a category that is neither empty nor "uncategorized"
                // and is not in _linkCategories.
                bool orphan = category == null && !string.IsNullOrEmpty(link.CategoryId) && !string.Equals(link.CategoryId, "uncategorized", StringComparison.Ordinal);
                text.Append("분류: ").Append(category == null ? "미분류" : category.Name).Append(orphan ? " (원래 분류가 삭제되어 활성화하면 미분류로 둡니다)" : "").Append("\r\n");
                text.Append("비활성으로 옮긴 때: ").Append(LocalTimeText(link.InactiveUtc)).Append("\r\n");
                text.Append("\r\n이 탭에서는 링크를 열지 않습니다. 활성화하면 링크 목록으로 돌아갑니다.");
                return text.ToString();
            }
            // Reached when the selected row's id is in neither map.
            return "";
        }

        // ---- 설정 확인(읽기 전용) -------------------------------------------------------------
        private static SettingField F(string key, string caption, string purposes = M + V + I, string kind = "s", string[] sources = null, string[,] map = null)
        {
            return new SettingField(key, caption) { Purposes = purposes, Kind = kind, Sources = sources, Map = map };
        }

        /// <summary>
        /// Writes the program's saved raw settings as sections: basic info, source settings,
        /// version rules, then install or installer settings depending on purpose. Only keys
        /// present in Raw are printed, and each blank section gets a placeholder line.
        /// </summary>
        internal static string InactiveSettingsText(AppItem program)
        {
            IDictionary<string, object> raw = program == null ? null : program.Raw;
            StringBuilder text = new StringBuilder();
            text.Append("━━ 저장된 설정 (읽기 전용) ━━\r\n");
            text.Append("여기서는 설정을 바꾸거나 시험 · 실행할 수 없습니다. 바꾸려면 '활성화'한 뒤 원래 목록에서 편집하세요.\r\n");
            // A null program or a null Raw gives only the header and a note.
            if (raw == null) { text.Append("(설정 기록을 읽지 못했습니다)\r\n"); return text.ToString(); }

            string purposeKey = program.Purpose ?? "";
            // Unknown or missing purposes fall into the M branch.
            string purpose = purposeKey == "VersionOnly" ? V : purposeKey == "Installer" ? I : M;
            string sourceRaw = RawString(raw, "SourceType").Trim();
            // An empty SourceType is treated as GitHub when picking source fields, and the
            // basic-info line says so.
            string source = sourceRaw.Length == 0 ? "GitHub" : sourceRaw;
            // Set by ShowText and AppendField whenever something is masked, and it adds the
            // closing note.
            bool hidden = false;

            text.Append("\r\n[기본 정보]\r\n");
            text.Append("표시 이름: ").Append(ShowText(RawString(raw, "Name"), ref hidden)).Append("\r\n");
            text.Append("등록 목적: ").Append(AppPurposes.ListLabel(purposeKey)).Append("\r\n");
            text.Append("다운로드 출처: ").Append(sourceRaw.Length == 0 ? "GitHub (저장값 없음 - GitHub로 봄)" : sourceRaw).Append("\r\n");
            string sourceId = (program.SourceId ?? "").Trim();
            if (sourceId.Length > 0) { text.Append("식별자 / 주소: ").Append(ShowText(sourceId, ref hidden)).Append("\r\n"); }
            AppendField(text, raw, F("ProcessName", "종료할 프로세스 이름"), ref hidden);
            AppendField(text, raw, F("CurrentVersion", "알려진 현재 버전"), ref hidden);
            if (purpose == I) { AppendField(text, raw, F("LastDownloadVersion", "마지막으로 받은 버전"), ref hidden); }

            text.Append("\r\n[출처 설정 · ").Append(source).Append("]\r\n");
            // Length snapshot: if nothing is appended after it, the section gets a placeholder.
            // The same check repeats for later sections.
            int bodyLength = text.Length;
            foreach (SettingField field in SourceFields)
            {
                if (Applies(field, source, purpose)) { AppendField(text, raw, field, ref hidden); }
            }
            // Website helper fields are collected apart, so their heading appears only when at
            // least one of them prints.
            if (string.Equals(source, "Website", StringComparison.OrdinalIgnoreCase))
            {
                StringBuilder helper = new StringBuilder();
                foreach (SettingField field in WebsiteHelperFields)
                {
                    if (Applies(field, source, purpose)) { AppendField(helper, raw, field, ref hidden); }
                }
                if (helper.Length > 0) { text.Append("(Website 설정 도우미가 정한 규칙 - 편집기에 칸 없음)\r\n").Append(helper); }
            }
            // Helper output is appended to text before this check, so it counts as section
            // content.
            if (text.Length == bodyLength) { text.Append("(저장된 출처 설정 없음)\r\n"); }

            text.Append("\r\n[버전 규칙]\r\n");
            bodyLength = text.Length;
            foreach (SettingField field in VersionFields) { AppendField(text, raw, field, ref hidden); }
            if (text.Length == bodyLength) { text.Append("(저장된 버전 규칙 없음)\r\n"); }

            // The install section is only for M and the installer section only for I. V gets
            // neither.
            if (purpose == M)
            {
                text.Append("\r\n[설치 폴더 · 설치 동작 · 추가 옵션]\r\n");
                // A null mode means no install-mode keys are saved, so no line is written.
                string mode = InstallModeText(raw, source);
                if (mode != null) { text.Append("설치 방식: ").Append(mode).Append("\r\n"); }
                string original = RawString(raw, "RenameOriginal").Trim();
                string target = RawString(raw, "RenameTarget").Trim();
                foreach (SettingField field in ManageFields) { AppendField(text, raw, field, ref hidden); }
                // The rename line appears when either side is saved, and an empty side prints as
                // ShowText makes it.
                if (original.Length > 0 || target.Length > 0)
                {
                    text.Append("파일 이름 자동 변경: ").Append(ShowText(original, ref hidden)).Append("  →  ").Append(ShowText(target, ref hidden)).Append("\r\n");
                }
                IDictionary<string, object> external = program.ExternalInstall;
                if (external != null) { text.Append("기존 프로그램 인식: ").Append(AppStates.ExternalDescription(external)).Append("\r\n"); }
            }
            else if (purpose == I)
            {
                text.Append("\r\n[설치판 다운로드]\r\n");
                bodyLength = text.Length;
                foreach (SettingField field in InstallerFields) { AppendField(text, raw, field, ref hidden); }
                if (text.Length == bodyLength) { text.Append("(저장된 설정 없음)\r\n"); }
            }

            text.Append("\r\n저장되지 않은 항목은 보여 주지 않았습니다(그 항목은 프로그램의 기본 동작을 따릅니다).");
            if (hidden) { text.Append("\r\n주소 · 값에서 로그인 · 인증값으로 보이는 부분은 가렸습니다."); }
            return text.ToString();
        }

        private static bool Applies(SettingField field, string source, string purposeKey)
        {
            // Ordinal substring test on Purposes. A null Sources then means any source; otherwise
            // the source must equal one entry, ignoring case.
            if (field.Purposes.IndexOf(purposeKey, StringComparison.Ordinal) < 0) { return false; }
            if (field.Sources == null) { return true; }
            foreach (string item in field.Sources) { if (string.Equals(item, source, StringComparison.OrdinalIgnoreCase)) { return true; } }
            return false;
        }

        /// <summary>
        /// Tries the dictionary's own lookup first, then a case-insensitive scan. A key
        /// "ProcessName" also finds a stored "processName", and the first such entry in enumeration
        /// order wins. A found key with a null value still returns true.
        /// </summary>
        private static bool TryRaw(IDictionary<string, object> raw, string key, out object value)
        {
            value = null;
            if (raw == null) { return false; }
            if (raw.TryGetValue(key, out value)) { return true; }
            foreach (KeyValuePair<string, object> entry in raw)
            {
                if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)) { value = entry.Value; return true; }
            }
            return false;
        }

        /// <summary>
        /// Strings come back untrimmed. Value types are formatted with the invariant culture, so
        /// 1.5 gives "1.5" and true gives "True". Lists, dictionaries and missing keys give "".
        /// </summary>
        private static string RawString(IDictionary<string, object> raw, string key)
        {
            object value;
            if (!TryRaw(raw, key, out value) || value == null) { return ""; }
            if (value is string) { return (string)value; }
            if (value is ValueType) { return Convert.ToString(value, CultureInfo.InvariantCulture); }
            return "";
        }

        /// <summary>
        /// Like RawString but trimmed, and a one-element list holding a scalar is unwrapped, so
        /// ["PageText"] gives "PageText". Any other list gives "".
        /// </summary>
        private static string RawText(IDictionary<string, object> raw, string key)
        {
            object value;
            if (!TryRaw(raw, key, out value) || value == null) { return ""; }
            if (value is string || value is ValueType) { return (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim(); }
            IList one = value as IList;
            if (one != null && one.Count == 1 && one[0] != null && (one[0] is string || one[0] is ValueType))
            {
                return (Convert.ToString(one[0], CultureInfo.InvariantCulture) ?? "").Trim();
            }
            return "";
        }

        /// <summary>
        /// Appends one "caption: value" line, or a numbered list, for a saved key. It returns
        /// without output for missing, null or blank values. It masks query values whose paired
        /// name matches SensitiveQueryNamePattern, and it shows mapped labels where the field has a
        /// Map.
        /// </summary>
        private static void AppendField(StringBuilder text, IDictionary<string, object> raw, SettingField field, ref bool anyHidden)
        {
            object value;
            if (!TryRaw(raw, field.Key, out value) || value == null) { return; }
            // The page-text version regex is shown only when the version source is PageText or the
            // purpose is VersionOnly.
            if (string.Equals(field.Key, "WebsiteVersionRegex", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(RawText(raw, "WebsiteVersionSource"), "PageText", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(RawText(raw, "Purpose"), "VersionOnly", StringComparison.OrdinalIgnoreCase)) { return; }
            // Dictionaries, and non-string collections for boolean fields, cannot be shown, so
            // only a placeholder line is written.
            if (value is IDictionary || (field.Kind == "b" && !(value is string) && (value is IEnumerable)))
            {
                text.Append(field.Caption).Append(": (읽을 수 없는 형식으로 저장된 값 - 저장된 그대로 둠)\r\n");
                return;
            }
            // A non-string value is always masked. An empty or blank string falls through and is
            // then dropped as blank further down.
            if (string.Equals(field.Key, "WebsiteLinkQueryValue", StringComparison.OrdinalIgnoreCase)
                && Regex.IsMatch(RawText(raw, "WebsiteLinkQueryName"), SensitiveQueryNamePattern))
            {
                if (!(value is string) || ((string)value).Trim().Length != 0) { text.Append(field.Caption).Append(": ***\r\n"); anyHidden = true; return; }
            }
            // A bool is used as is. Text "true"/"1" and "false"/"0" are matched ignoring case,
            // blank text prints nothing, and any other word is shown through ShowText.
            if (field.Kind == "b")
            {
                bool parsed;
                if (value is bool) { parsed = (bool)value; }
                else
                {
                    string word = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
                    if (word.Length == 0) { return; }
                    if (string.Equals(word, "true", StringComparison.OrdinalIgnoreCase) || word == "1") { parsed = true; }
                    else if (string.Equals(word, "false", StringComparison.OrdinalIgnoreCase) || word == "0") { parsed = false; }
                    else { text.Append(field.Caption).Append(": ").Append(ShowText(word, ref anyHidden)).Append("\r\n"); return; }
                }
                text.Append(field.Caption).Append(": ").Append(parsed ? "켬" : "끔").Append("\r\n");
                return;
            }
            List<string> items = new List<string>();
            // String is excluded explicitly because it is itself IEnumerable of char.
            bool listShape = !(value is string) && (value is IEnumerable);
            if (listShape)
            {
                foreach (object item in (IEnumerable)value)
                {
                    // A null item becomes "", and a nested collection becomes a placeholder item.
                    items.Add(item == null ? "" : (item is IDictionary || (!(item is string) && item is IEnumerable)) ? "(읽을 수 없는 형식의 항목)" : Convert.ToString(item, CultureInfo.InvariantCulture));
                }
            }
            else { items.Add(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""); }
            // A single string for a "lines" field is split on line breaks and blank lines are
            // dropped. "a\r\n\r\n b" gives "a" and " b", the second kept untrimmed.
            if (field.Kind == "lines" && !listShape)
            {
                string[] lines = items[0].Replace("\r\n", "\n").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                items.Clear();
                foreach (string line in lines) { if (line.Trim().Length > 0) { items.Add(line); } }
            }
            // List format for "l" and "lines" fields and for any collection that doesn't have
            // exactly one item. Two items print "caption (2개):" followed by 1) and 2) with quoted
            // values.
            if (field.Kind == "l" || field.Kind == "lines" || (listShape && items.Count != 1))
            {
                if (items.Count == 0) { return; }
                text.Append(field.Caption).Append(" (").Append(items.Count).Append("개):\r\n");
                for (int i = 0; i < items.Count; i++) { text.Append("  ").Append(i + 1).Append(") \"").Append(ShowText(items[i], ref anyHidden)).Append("\"\r\n"); }
                return;
            }
            // Single-value path; a blank value prints nothing.
            string onlyValue = items[0];
            if (onlyValue.Trim().Length == 0) { return; }
            string display = ShowText(onlyValue, ref anyHidden);
            // Map rows pair a stored value with a label. A case-insensitive match on the trimmed
            // value shows the label followed by the saved value.
            if (field.Map != null)
            {
                for (int i = 0; i < field.Map.GetLength(0); i++)
                {
                    if (string.Equals(field.Map[i, 0], onlyValue.Trim(), StringComparison.OrdinalIgnoreCase)) { display = field.Map[i, 1] + " (저장값 " + onlyValue.Trim() + ")"; break; }
                }
            }
            else if (onlyValue.Length != onlyValue.Trim().Length)
            {
                display = "\"" + display + "\" (앞뒤 공백 포함)";
            }
            text.Append(field.Caption).Append(": ").Append(display).Append("\r\n");
        }

        /// <summary>
        /// Returns null unless an install-mode key is present. For the four flag keys presence
        /// alone counts, even with a null value. PortablePrepare, and ChocolateyPayloadMode under a
        /// Chocolatey source, count only when non-blank.
        /// </summary>
        private static string InstallModeText(IDictionary<string, object> raw, string source)
        {
            object tmp;
            bool hasName = TryRaw(raw, "InstallMode", out tmp) || TryRaw(raw, "UseInnounp", out tmp) || TryRaw(raw, "UseLessmsi", out tmp) || TryRaw(raw, "ForceExtract", out tmp) || RawString(raw, "PortablePrepare").Trim().Length > 0 || (string.Equals(source, "Chocolatey", StringComparison.OrdinalIgnoreCase) && RawString(raw, "ChocolateyPayloadMode").Trim().Length > 0);
            if (!hasName) { return null; }
            // Chocolatey sources take their mode from ChocolateyInstallMode.Displayed; other
            // sources use AppEditorControl.InstallModeChoiceOf.
            string mode = string.Equals(source, "Chocolatey", StringComparison.OrdinalIgnoreCase)
                ? ChocolateyInstallMode.Displayed(RawString(raw, "InstallMode"), RawString(raw, "ChocolateyPayloadMode"), RawString(raw, "ChocolateyPayloadPath"))
                : AppEditorControl.InstallModeChoiceOf(raw);
            // Known mode codes get labels, an empty mode reads "Auto", and any other code is shown
            // as is.
            string text = mode == "Archive" ? "압축 해제 ( 반디집 / 7-Zip으로 해제 )" : mode == "ArchiveInnounp" ? "압축 해제 ( Innounp로 해제 )" : mode == "ArchiveLessmsi" ? "압축 해제 ( lessmsi로 해제 )" : mode == "SingleFile" ? "단일 파일" : string.IsNullOrEmpty(mode) ? "Auto" : mode;
            List<string> hidden = new List<string>();
            string key;
            object keyValue;
            // Saved flag values are appended, skipping null ones. InstallMode "Archive" with
            // UseLessmsi true gives the archive label followed by "(저장값 InstallMode=Archive,
            // UseLessmsi=True)".
            string[] knownKeys = { "InstallMode", "UseInnounp", "UseLessmsi", "ForceExtract" };
            for (int i = 0; i < knownKeys.Length; i++)
            {
                key = knownKeys[i];
                if (TryRaw(raw, key, out keyValue) && keyValue != null) { hidden.Add(key + "=" + Convert.ToString(keyValue, CultureInfo.InvariantCulture)); }
            }
            return text + (hidden.Count > 0 ? " (저장값 " + string.Join(", ", hidden.ToArray()) + ")" : "");
        }
    }
}

/*
 * Keeps an in-memory list of link entries (name, version, web address, category, order and a
 * soft-delete flag) mirrored to a JSON file in the runtime directory, with one shared instance per
 * path handed out by For and CategoriesFor. The constructor loads the file once. Every mutating
 * method validates input, changes the in-memory list and then calls Save; if Save throws, it
 * restores the previous values before rethrowing, so memory and disk stay in step. Save writes
 * through a temporary file, refuses to write a file that came from a newer format, keeps a dated
 * copy of a file that failed to load, and raises Changed after a successful write. ExportTo and
 * ImportFrom move links, plus the categories they use, between machines by mapping category ids
 * through a CategoryStore.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// 프로그램의 '링크' 탭에 등록한 자주 여는 웹 주소(링크)를 간단한 JSON 목록으로 돌려줍니다.
    /// 파일은 runtime\ui_links.json, 잘못된 값은 가능한 것만 읽고 건너뜁니다.
    /// 이름·버전·링크 셋을 한 항목으로 묶고, 등록·수정·삭제·정렬·분류가 모두 이 파일에 바로 저장됩니다
    /// (UI는 Changed 이벤트를 받아 보여 줍니다). 불러오지 못한 파일은 다음 저장 때 .damaged-* 로 복사해 두고 빈 목록으로 시작합니다.
    /// 이름표 전용 분류(ui_link_categories.json)는 CategoryStore가 맡습니다 — 프로그램 분류와 묶이지 않습니다.
    /// </summary>
    public sealed class LinkStore
    {
        public const string FileName = "ui_links.json";
        public const string CategoryFileName = "ui_link_categories.json";
        public const string BackupSchema = "PortableManager.Links";
        /// <summary>
        /// Counts every stored link, including inactive ones; Add and ImportFrom both check it
        /// against the whole list.
        /// </summary>
        public const int MaxLinks = 5000;
        public const int MaxNameLength = 200;
        public const int MaxVersionLength = 100;
        /// <summary>
        /// Applied to the trimmed text in TryCheckUrl.
        /// </summary>
        public const int MaxUrlLength = 8000;

        /// <summary>
        /// Raised only at the end of a successful Save, on the thread that made the change;
        /// ExportTo writes a separate file and does not raise it.
        /// </summary>
        public event EventHandler Changed;

        // ui_links.json·ui_link_categories.json 을 관리하는 공유 저장소: 경로별 하나.
        // 같은 파일을 여러 인스턴스가 번갈아 다루면 서로의 변경을 덮어써 변경이 사라진다.
        private static readonly Dictionary<string, LinkStore> SharedStores =
            new Dictionary<string, LinkStore>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CategoryStore> SharedCategories =
            new Dictionary<string, CategoryStore>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns the one store for the resolved file path, creating and loading it on the first
        /// request. The key is the full path compared case-insensitively, so different spellings of
        /// the same directory share an instance. A null directory resolves against the current
        /// working directory.
        /// </summary>
        public static LinkStore For(string runtimeDirectory)
        {
            string path = SafeFullPath(Path.Combine(runtimeDirectory ?? "", FileName));
            // Locking the dictionary serializes lookup and creation, so two threads asking at once
            // cannot build two stores for one file.
            lock (SharedStores)
            {
                LinkStore store;
                if (!SharedStores.TryGetValue(path, out store))
                {
                    store = new LinkStore(runtimeDirectory);
                    SharedStores[path] = store;
                }
                return store;
            }
        }

        /// <summary>
        /// Uses the same per-path caching as For, but for the link category file.
        /// </summary>
        public static CategoryStore CategoriesFor(string runtimeDirectory)
        {
            string path = SafeFullPath(Path.Combine(runtimeDirectory ?? "", CategoryFileName));
            lock (SharedCategories)
            {
                CategoryStore store;
                if (!SharedCategories.TryGetValue(path, out store))
                {
                    store = new CategoryStore(runtimeDirectory, CategoryFileName, false);
                    SharedCategories[path] = store;
                }
                return store;
            }
        }

        /// <summary>
        /// If GetFullPath rejects the path, for example because of invalid characters, the
        /// unresolved path becomes the cache key, so the lookup still works without throwing.
        /// </summary>
        private static string SafeFullPath(string path)
        {
            try { return Path.GetFullPath(path); }
            catch { return path ?? ""; }
        }

        private readonly string _filePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly List<LinkItem> _items = new List<LinkItem>();

        /// <summary>
        /// Loads at once, so the store is usable right after construction; a missing file gives an
        /// empty list and an unreadable one sets LoadFailed.
        /// </summary>
        public LinkStore(string runtimeDirectory)
        {
            _filePath = Path.Combine(runtimeDirectory ?? "", FileName);
            // Raises the serializer limit to 32 × 1024 × 1024 = 33,554,432 characters so that
            // large lists can be read and written.
            _json.MaxJsonLength = 32 * 1024 * 1024;
            Load();
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        /// <summary>
        /// Set when the file existed but could not be parsed; the next Save copies that file aside
        /// before overwriting it and then clears the flag.
        /// </summary>
        public bool LoadFailed { get; private set; }

        /// <summary>이 판보다 새로 만든 파일(version 3 이상) — 보여 주기는 하되,
        /// 저장은 이 판의 스키마로 파일을 바꾸지 않도록 거부합니다.</summary>
        public bool NewerFormat { get; private set; }

        public int Count
        {
            get { return _items.Count; }
        }

        /// <summary>등록한 링크 전체를 순서(Order)대로 줍니다(복사본).</summary>
        public List<LinkItem> Items
        {
            get
            {
                // Each entry is copied before sorting, so callers can edit the result without
                // touching stored items, and the order follows Order rather than list position.
                List<LinkItem> result = new List<LinkItem>();
                foreach (LinkItem one in _items) result.Add(one.Copy());
                result.Sort(delegate(LinkItem a, LinkItem b) { return a.Order.CompareTo(b.Order); });
                return result;
            }
        }

        /// <summary>
        /// Returns a copy of the entry with exactly this id (ordinal), inactive entries included,
        /// or null when none matches.
        /// </summary>
        public LinkItem Get(string id)
        {
            foreach (LinkItem one in _items)
                if (string.Equals(one.Id, id, StringComparison.Ordinal)) return one.Copy();
            return null;
        }

        // ---------- 비활성 항목 ----------

        /// <summary>현재 쓰는 링크(비활성 뺀 전체).</summary>
        public List<LinkItem> ActiveItems
        {
            get { return ItemsWhere(false); }
        }

        /// <summary>비활성(소프트 삭제) 항목 — 되돌리기 전용.</summary>
        public List<LinkItem> InactiveItems
        {
            get { return ItemsWhere(true); }
        }

        /// <summary>현재 쓰는 링크 수.</summary>
        public int ActiveCount
        {
            get
            {
                int n = 0;
                foreach (LinkItem one in _items) if (!one.Inactive) n++;
                return n;
            }
        }

        /// <summary>
        /// Filters the sorted copies from Items, so both the active and inactive lists come back
        /// ordered by Order and detached from the store.
        /// </summary>
        private List<LinkItem> ItemsWhere(bool inactive)
        {
            List<LinkItem> result = new List<LinkItem>();
            foreach (LinkItem one in Items)
                if (one.Inactive == inactive) result.Add(one);
            return result;
        }

        /// <summary>
        /// 선택한 링크를 비활성(소프트 삭제)로 돌리거나 되돌립니다.
        /// 되살릴 때 사라진 분류를 가리키면 '미분류'로 — 분류를 지어내지 않는다.
        /// </summary>
        /// <param name="ids">대상 링크 ID들.</param>
        /// <param name="inactive">true=비활성, false=되돌리기.</param>
        /// <param name="categories">링크 이름표 분류 저장소 — 되살릴 때 지워진 이름표를 '미분류'로 돌립니다.</param>
        /// <param name="toUncategorized">되살릴 때 '미분류'로 바뀐 링크의 이름 목록 — 저장에 실패하면 비웁니다(null=보고 안 함).</param>
        /// <returns>실제로 바꾼 항목 수.</returns>
        public int SetInactive(IEnumerable<string> ids, bool inactive, CategoryStore categories, List<string> toUncategorized)
        {
            // A null id list acts as empty, so nothing changes and 0 is returned without saving.
            HashSet<string> wanted = new HashSet<string>(ids ?? new string[0], StringComparer.Ordinal);
            List<KeyValuePair<LinkItem, LinkItem>> changed = new List<KeyValuePair<LinkItem, LinkItem>>();
            foreach (LinkItem item in _items)
            {
                // Entries already in the requested state are skipped, which keeps them out of both
                // the count and the rollback list.
                if (wanted.Contains(item.Id) && item.Inactive != inactive)
                {
                    // The copy taken before the change is what the catch block restores from.
                    changed.Add(new KeyValuePair<LinkItem, LinkItem>(item, item.Copy()));
                    item.Inactive = inactive;
                    // Stores the time in round-trip ISO 8601 form when deactivating and clears it
                    // when reviving.
                    item.InactiveUtc = inactive ? DateTime.UtcNow.ToString("o") : "";
                    // 되살릴 때: 링크 자신의 분류가 지워졌으면 '미분류'로.
                    if (!inactive && categories != null && !string.IsNullOrEmpty(item.CategoryId)
                        && !string.Equals(item.CategoryId, "uncategorized", StringComparison.Ordinal)
                        && categories.Get(item.CategoryId) == null)
                    {
                        // Only entries with a named category that the store no longer knows are
                        // moved; an empty id or 'uncategorized' is left as is, and a null store
                        // skips the check.
                        item.CategoryId = "uncategorized";
                        if (toUncategorized != null) toUncategorized.Add(item.Name);
                    }
                }
            }
            // When nothing changed, there is no save and no Changed event.
            if (changed.Count == 0) return 0;
            try { Save(); }
            catch
            {
                // Restores all three fields that may have changed, then rethrows the original
                // exception.
                foreach (KeyValuePair<LinkItem, LinkItem> pair in changed)
                {
                    pair.Key.Inactive = pair.Value.Inactive;
                    pair.Key.InactiveUtc = pair.Value.InactiveUtc;
                    pair.Key.CategoryId = pair.Value.CategoryId;
                }
                if (toUncategorized != null) toUncategorized.Clear();   // 사용자에게는 취소만 보여야 합니다
                throw;
            }
            return changed.Count;
        }

        /// <summary>
        /// 직접 입력한 링크를 쓸 수 있는 웹 주소인지 확인합니다.
        /// </summary>
        /// <param name="text">확인할 웹 주소.</param>
        /// <param name="url">앞뒤 공백을 없앤 주소.</param>
        /// <param name="why">쓸 수 없으면 까닭, 쓸 수 있으면 빈 문자열.</param>
        public static bool TryCheckUrl(string text, out string url, out string why)
        {
            // Trimming comes first, so the length limit and every later check apply to the trimmed
            // text handed back in url.
            url = (text ?? "").Trim();
            why = "";
            if (url.Length == 0) { why = "링크(주소)를 입력하세요."; return false; }
            if (url.Length > MaxUrlLength) { why = "링크가 너무 깁니다(" + MaxUrlLength + "자까지)."; return false; }
            // Control characters are checked before whitespace because a line break counts as
            // both; this order gives it the control-character message.
            foreach (char c in url)
                if (char.IsControl(c)) { why = "링크에 줄바꿈이나 제어 문자가 있습니다."; return false; }
            foreach (char c in url)
                if (char.IsWhiteSpace(c) || c == '"' || c == '<' || c == '>')
                { why = "링크에 공백이나 따옴표·꺾쇠(\" < >)가 있습니다. 주소의 그 글자는 %20 · %22 · %3C · %3E로 적으세요."; return false; }
            Uri uri;
            // Requires an absolute address, so a bare host or a relative path fails here before
            // the scheme test.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            { why = "올바른 웹 주소가 아닙니다. http:// 또는 https://로 시작하는 주소를 입력하세요."; return false; }
            // Only http and https pass, compared case-insensitively.
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            { why = "http:// 또는 https:// 웹 주소만 등록할 수 있습니다."; return false; }
            if (string.IsNullOrWhiteSpace(uri.Host)) { why = "주소에 사이트 이름(호스트)이 없습니다."; return false; }
            return true;
        }

        // 긴 주소는 앞부분만 남기면 어떤 사이트인지 안 보입니다 — 사이트 이름과 맨 뒤를 남기고 가운데를 줄입니다.
        public static string ShortDisplay(string url, int maxChars = 60)
        {
            Uri uri;
            // Text that is not an absolute address is only cut in the middle by Shorten.
            if (!Uri.TryCreate((url ?? "").Trim(), UriKind.Absolute, out uri)) return Shorten((url ?? "").Trim(), maxChars);
            string host = uri.Host;
            if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) host = host.Substring(4);
            // The path is unescaped for display, and a bare '/' path counts as empty.
            string path = Uri.UnescapeDataString(uri.AbsolutePath ?? "");
            if (path == "/") path = "";
            // Query and fragment contents are never shown; they are only marked with '?…' and '#…'
            // when present.
            string tail = path
                + (uri.Query.Length > 1 ? "?…" : "")
                + (uri.Fragment.Length > 1 ? "#…" : "");
            string result = host + tail;
            if (result.Length <= maxChars) return result;
            // The second attempt keeps the host plus the first and last path segments. With
            // segments docs, guide and intro, the result is host + '/docs/…/intro'; a single
            // segment gives host + '/' + segment.
            string[] segments = path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string last = segments.Length > 0 ? segments[segments.Length - 1] : "";
            string firstPart = segments.Length > 1 ? "/" + segments[0] + "/…/" : "/";
            string shorter = host + firstPart + last;
            if (shorter.Length <= maxChars) return shorter;
            // If even that is too long, the middle is cut by character count.
            return Shorten(shorter, maxChars);
        }

        // 툴팁은 잘리지 않는 걸 쓰면 면적을 다 차지합니다 — 줄수를 정해 그 끝에 …만 붙입니다(Shorten과 같이 글자 수로만).
        public static string TooltipText(string url, int lineChars = 56, int maxLines = 3)
        {
            // Splits purely by character count, not at word or slash boundaries.
            string u = (url ?? "").Trim();
            List<string> lines = new List<string>();
            int pos = 0;
            // With the defaults, a 200-character address gives three 56-character lines covering
            // 168 characters.
            while (pos < u.Length && lines.Count < maxLines)
            {
                int take = Math.Min(lineChars, u.Length - pos);
                lines.Add(u.Substring(pos, take));
                pos += take;
            }
            // When text remains, the last line loses its final character and gets '…', so in that
            // example it becomes 55 characters plus the ellipsis. An empty address returns an
            // empty string.
            if (pos < u.Length && lines.Count > 0)
            {
                string last = lines[lines.Count - 1];
                lines[lines.Count - 1] = (last.Length > 1 ? last.Substring(0, last.Length - 1) : last) + "…";
            }
            return string.Join("\r\n", lines.ToArray());
        }

        private static string Shorten(string text, int maxChars)
        {
            // Texts that fit, and limits below 8, are returned unchanged.
            if (text.Length <= maxChars || maxChars < 8) return text;
            // Keeps about two thirds from the start and one third from the end. For 100 characters
            // and a limit of 60, half is 20, so the first 39 characters, '…' and the last 20 make
            // exactly 60.
            int half = maxChars / 3;
            return text.Substring(0, maxChars - half - 1) + "…" + text.Substring(text.Length - half);
        }

        /// <summary>
        /// Shared validator for names and versions. It trims the value, then throws
        /// ArgumentException with a field-specific message for a missing required value, a length
        /// over max, or any control character; otherwise it returns the trimmed text.
        /// </summary>
        private static string CheckText(string value, int max, string what, bool required)
        {
            string t = (value ?? "").Trim();
            if (required && t.Length == 0) throw new ArgumentException(what + "을(를) 입력하세요.");
            if (t.Length > max) throw new ArgumentException(what + "이(가) 너무 깁니다(" + max + "자까지).");
            foreach (char c in t)
                if (char.IsControl(c)) throw new ArgumentException(what + "에 줄바꿈이나 제어 문자가 있습니다.");
            return t;
        }

        /// <summary>
        /// 값 맨 앞에 '- 버전' 꼬리표가 붙어 있으면 떼어 낸 값을 돌려줍니다('-버전1.0'처럼 뒤에 공백이 없으면 그대로).
        /// </summary>
        public static string StripVersionLabel(string text)
        {
            // For example, '  - 버전 1.0' skips the two spaces, finds '-', skips the space after it,
            // matches 버전, sees the following space and returns '1.0'.
            string value = text ?? "";
            int i = 0;
            while (i < value.Length && char.IsWhiteSpace(value[i])) i++;
            if (i >= value.Length || value[i] != '-') return value;      // 앞에 '-'가 없으면 그대로
            int j = i + 1;
            while (j < value.Length && char.IsWhiteSpace(value[j])) j++;
            // The label word must follow the dash, with optional whitespace between them.
            if (j + 2 > value.Length || string.CompareOrdinal(value, j, "버전", 0, 2) != 0) return value;
            j += 2;
            if (j < value.Length && !char.IsWhiteSpace(value[j])) return value;   // '-버전1.0' 따위는 안 건드린다
            while (j < value.Length && char.IsWhiteSpace(value[j])) j++;
            // A value that is only the label, such as '- 버전', returns an empty string.
            return value.Substring(j);
        }

        /// <summary>
        /// '버전 복사하기'용 글 — 꼬리표를 뗀 값 앞에 <see cref="VersionCopyPrefix"/>를 붙여 돌려줍니다(값이 비면 빈 문자열).
        /// </summary>
        public static string VersionCopyText(string version)
        {
            // Stripping first keeps the prefix from doubling: '- 버전 1.0' and '1.0' produce the
            // same copy text.
            string value = StripVersionLabel(version).Trim();
            return value.Length == 0 ? "" : VersionCopyPrefix + value;
        }

        /// <summary>
        /// Matches the label that StripVersionLabel removes, so copied text pasted back into a
        /// version field is reduced to the bare value by Add.
        /// </summary>
        public const string VersionCopyPrefix = "- 버전 ";

        /// <summary>새 링크를 이름·버전·링크로 등록합니다 — 이름·링크가 비었거나 형식과 맞지 않으면 <see cref="ArgumentException"/>.</summary>
        public LinkItem Add(string name, string version, string url)
        {
            // Checks run in the order name, version, address, size limit, so the first failing
            // check supplies the exception message.
            string n = CheckText(name, MaxNameLength, "이름", true);
            string v = CheckText(StripVersionLabel(version), MaxVersionLength, "버전", false);   // 앞에 붙은 '버전' 꼬리표는 떼어 낸다
            string u; string why;
            if (!TryCheckUrl(url, out u, out why)) throw new ArgumentException(why);
            // The limit counts inactive entries too.
            if (_items.Count >= MaxLinks) throw new ArgumentException("링크는 " + MaxLinks + "개까지 등록할 수 있습니다.");
            // A duplicate is the same name, ignoring case under the current culture, together with
            // an identical address; the same address under another name is allowed.
            foreach (LinkItem item in _items)
                if (string.Equals(item.Name, n, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(item.Url, u, StringComparison.Ordinal))
                    throw new ArgumentException("같은 이름과 같은 링크가 이미 등록되어 있습니다: " + n);
            // New entries go after the highest existing Order: with orders 0, 3 and 7 the new one
            // gets 8, and an empty list starts at 0.
            int order = 0;
            foreach (LinkItem item in _items) order = Math.Max(order, item.Order + 1);
            // Ids are 'l' followed by a 32-digit hexadecimal GUID; new links always start active
            // and in 'uncategorized'.
            LinkItem link = new LinkItem
            {
                Id = "l" + Guid.NewGuid().ToString("N"), Name = n, Version = v,
                Url = u, CategoryId = "uncategorized",
                Order = order, AddedUtc = DateTime.UtcNow.ToString("o"),
            };
            _items.Add(link);
            // If the write fails, the entry is taken back out, so a failed Add leaves the list as
            // it was.
            try { Save(); }
            catch { _items.Remove(link); throw; }
            // Returns a copy so the caller cannot alter the stored entry.
            return link.Copy();
        }

        /// <summary>지정한 링크의 이름·버전·링크를 바꿉니다 — 등록할 때와 같은 검사를 합니다.</summary>
        public void Update(string id, string name, string version, string url)
        {
            // Works on the stored entry itself, not a copy; an id that is not found is reported as
            // already deleted.
            LinkItem item = Find(id);
            if (item == null) throw new ArgumentException("이 링크는 이미 삭제되었습니다.");
            string n = CheckText(name, MaxNameLength, "이름", true);
            // 버전칸에 원래 있던 값을 그대로 남겨 둔 저장은 손대지 않는다 — '- 버전' 꼬리표를 단 값도 그대로 유지된다.
            bool versionUnchanged = string.Equals((version ?? "").Trim(), (item.Version ?? "").Trim(), StringComparison.Ordinal);
            // When the field is unchanged, the value keeps any label; otherwise a leading label is
            // stripped. CheckText trims in both cases.
            string v = CheckText(versionUnchanged ? version : StripVersionLabel(version), MaxVersionLength, "버전", false);
            string u; string why;
            if (!TryCheckUrl(url, out u, out why)) throw new ArgumentException(why);
            // Uses the same duplicate rule as Add but skips the entry being edited, so saving it
            // with an unchanged name and address does not clash with itself.
            foreach (LinkItem other in _items)
                if (!object.ReferenceEquals(other, item)
                    && string.Equals(other.Name, n, StringComparison.CurrentCultureIgnoreCase)
                    && string.Equals(other.Url, u, StringComparison.Ordinal))
                    throw new ArgumentException("같은 이름과 같은 링크가 이미 등록되어 있습니다: " + n);
            // Only name, version and address change, so only these three are restored on failure.
            LinkItem before = item.Copy();
            item.Name = n; item.Version = v; item.Url = u;
            try { Save(); }
            catch
            {
                item.Name = before.Name; item.Version = before.Version; item.Url = before.Url;
                throw;
            }
        }

        /// <summary>링크를 목록에서 뺍니다(저장에 실패하면 되돌립니다).</summary>
        public int Remove(IEnumerable<string> ids)
        {
            HashSet<string> wanted = new HashSet<string>(ids ?? new string[0], StringComparer.Ordinal);
            List<KeyValuePair<int, LinkItem>> removed = new List<KeyValuePair<int, LinkItem>>();
            // Walks from the end so that RemoveAt does not shift entries not yet visited, and
            // records each original index.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                if (wanted.Contains(_items[i].Id))
                {
                    removed.Add(new KeyValuePair<int, LinkItem>(i, _items[i]));
                    _items.RemoveAt(i);
                }
            }
            if (removed.Count == 0) return 0;
            try { Save(); }
            catch
            {
                // Reinserting in ascending index order puts every entry back at its old position,
                // because each earlier one is restored before later indices are used; Math.Min
                // bounds the insert position.
                removed.Sort(delegate(KeyValuePair<int, LinkItem> a, KeyValuePair<int, LinkItem> b) { return a.Key.CompareTo(b.Key); });
                foreach (KeyValuePair<int, LinkItem> pair in removed)
                    _items.Insert(Math.Min(pair.Key, _items.Count), pair.Value);
                throw;
            }
            return removed.Count;
        }

        /// <summary>링크의 분류를 바꿉니다.</summary>
        public void SetCategory(IEnumerable<string> ids, string categoryId)
        {
            HashSet<string> wanted = new HashSet<string>(ids ?? new string[0], StringComparer.Ordinal);
            Dictionary<LinkItem, string> before = new Dictionary<LinkItem, string>();
            foreach (LinkItem item in _items)
            {
                if (!wanted.Contains(item.Id)) continue;
                before[item] = item.CategoryId;
                // A null or empty target means 'uncategorized'. Inactive entries are changed too,
                // and the id is not checked against any category store.
                item.CategoryId = string.IsNullOrEmpty(categoryId) ? "uncategorized" : categoryId;
            }
            // No matching ids means no save and no event.
            if (before.Count == 0) return;
            try { Save(); }
            catch
            {
                foreach (KeyValuePair<LinkItem, string> pair in before) pair.Key.CategoryId = pair.Value;
                throw;
            }
        }

        /// <summary>지정한 분류에 속한 링크 수.</summary>
        public int CountInCategory(string categoryId, CategoryStore categories)
        {
            // Inactive entries are not counted. Ids resolve through CategoryOf, so asking for
            // 'uncategorized' also counts links whose category no longer exists.
            int count = 0;
            foreach (LinkItem item in _items)
                if (!item.Inactive && string.Equals(CategoryOf(item.CategoryId, categories), categoryId, StringComparison.Ordinal)) count++;
            return count;
        }

        /// <summary>분류가 지워질 때 그 안의 링크를 다른 분류(없으면 미분류)로 옮깁니다(링크 이름표 분류만 해당).</summary>
        public void Reassign(string fromCategoryId, string toCategoryId)
        {
            List<LinkItem> changed = new List<LinkItem>();
            foreach (LinkItem item in _items)
            {
                // Inactive entries keep the old id; if that category is gone when one is revived,
                // SetInactive moves it to 'uncategorized'.
                if (!item.Inactive && string.Equals(item.CategoryId, fromCategoryId, StringComparison.Ordinal))
                {
                    item.CategoryId = string.IsNullOrEmpty(toCategoryId) ? "uncategorized" : toCategoryId;
                    changed.Add(item);
                }
            }
            if (changed.Count == 0) return;
            try { Save(); }
            catch
            {
                // Every changed entry had fromCategoryId, so restoring that single value undoes
                // the whole batch.
                foreach (LinkItem item in changed) item.CategoryId = fromCategoryId;
                throw;
            }
        }

        /// <summary>항목의 분류가 실제로 쓰는 분류인지 확인해 정리합니다(없는 분류는 미분류로).</summary>
        public static string CategoryOf(string categoryId, CategoryStore categories)
        {
            // A null store or an empty id yields 'uncategorized'; otherwise the id survives only
            // if the store still has it.
            if (categories == null || string.IsNullOrEmpty(categoryId))
                return "uncategorized";
            return categories.Get(categoryId) != null ? categoryId : "uncategorized";
        }

        /// <summary>
        /// Unlike Get, this returns the stored instance so callers can change it in place.
        /// </summary>
        private LinkItem Find(string id)
        {
            foreach (LinkItem item in _items)
                if (string.Equals(item.Id, id, StringComparison.Ordinal)) return item;
            return null;
        }

        /// <summary>링크 목록과 쓰는 분류를 다른 PC에서 붙일 수 있게 JSON 파일로 씁니다.
        /// 분류는 이름표 분류(ui_link_categories.json) 중 링크에 쓰이는 것만 — 이름·색을 담아, 붙일 때 그 이름의 분류가 이미 있으면 쓰고 없으면 만듭니다.</summary>
        /// <param name="ids">null/빈 목록 = 전체.</param>
        /// <returns>쓴 건수.</returns>
        public int ExportTo(string path, IEnumerable<string> ids, CategoryStore categories)
        {
            // Null and empty id lists both mean everything; inactive entries are exported as well.
            HashSet<string> wanted = ids == null ? null : new HashSet<string>(ids, StringComparer.Ordinal);
            List<object> rows = new List<object>();
            bool hasInactive = false;
            HashSet<string> usedCategories = new HashSet<string>(StringComparer.Ordinal);
            foreach (LinkItem item in Items)
            {
                if (wanted != null && wanted.Count > 0 && !wanted.Contains(item.Id)) continue;
                // The written category is the resolved one, so links in missing categories export
                // as 'uncategorized'.
                string cat = CategoryOf(item.CategoryId, categories);
                usedCategories.Add(cat);
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    { "Id", item.Id }, { "Name", item.Name }, { "Version", item.Version }, { "Url", item.Url }, { "CategoryId", cat }, { "Order", item.Order },
                };
                if (item.Inactive) { row["Inactive"] = true; hasInactive = true; }
                rows.Add(row);
            }
            List<object> cats = new List<object>();
            // Writes only categories that are not built in and are used by an exported link, with
            // the color as hex text; with no store, the category list stays empty.
            if (categories != null)
                foreach (CategoryInfo info in categories.Categories)
                    if (!info.BuiltIn && usedCategories.Contains(info.Id))
                        cats.Add(new Dictionary<string, object>
                        {
                            { "Id", info.Id }, { "Name", info.Name }, { "Color", CategoryStore.ToHex(info.Color) }, { "Order", info.Order },
                        });
            // 비활성(소프트 삭제) 항목이 하나라도 있으면 그 표시가 사라지지 않는 판 2로 씁니다 — 전부 활성이면 종전 형식 판 1 그대로.
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "Schema", BackupSchema },
                { "Version", hasInactive ? 2 : 1 },
                { "ExportedAtUtc", DateTime.UtcNow.ToString("o") },
                { "Categories", cats },
                { "Links", rows },
            };
            // Writes to a temporary file and then replaces or moves it, so the target is swapped
            // in only after the whole text is written. Unlike Save, it creates no folder and
            // raises no Changed event.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, _json.Serialize(root), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return rows.Count;
        }

        /// <summary>ExportTo가 쓴 파일의 링크를 붙입니다 — 구조 오류를 예외로, '이미 있음'(이름과 링크가 같은 것)은 건너뜁니다.</summary>
        public LinkImportReport ImportFrom(string path, CategoryStore categories)
        {
            LinkImportReport report = new LinkImportReport();
            // Reading and parsing errors propagate unchanged to the caller.
            Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
            object schema;
            // 링크 백업 표식이 없는 파일(프로그램 설정 백업 따위)은 읽지 않는다.
            if (root == null || !root.TryGetValue("Schema", out schema)
                || !string.Equals(Convert.ToString(schema), BackupSchema, StringComparison.Ordinal))
                throw new InvalidDataException("링크 백업 파일이 아닙니다(프로그램 설정 백업·공유 파일은 프로그램 목록에서 복원하세요).");
            object fileVersion;
            int ver;
            // A missing or non-numeric Version is accepted; only a number above 2 is refused.
            if (root.TryGetValue("Version", out fileVersion)
                && int.TryParse(Convert.ToString(fileVersion), out ver) && ver > 2)
                throw new InvalidDataException("더 새 판에서 만든 링크 백업이라 이 판에서는 복원하지 않습니다.");

            // 분류 먼저 — 같은 Id·같은 이름의 분류가 있으면 그대로 쓰고, 아니면 이름으로 찾고, 없으면 들어 있는 색으로 만듦.
            Dictionary<string, string> categoryMap = new Dictionary<string, string>(StringComparer.Ordinal);
            object catsRaw;
            if (root.TryGetValue("Categories", out catsRaw) && catsRaw is IList)
            {
                foreach (object one in (IList)catsRaw)
                {
                    IDictionary<string, object> data = one as IDictionary<string, object>;
                    // With no category store, every category row is skipped and the map stays
                    // empty, so all imported links end up in 'uncategorized'.
                    if (data == null || categories == null) continue;
                    string oldId = ConfigValue.String(data, "Id").Trim();
                    string name = ConfigValue.String(data, "Name").Trim();
                    if (name.Length == 0) continue;
                    CategoryInfo existing = oldId.Length > 0 ? categories.Get(oldId) : null;
                    // An id match counts only when the names agree ignoring case; otherwise the
                    // lookup falls back to the name.
                    if (existing != null && !string.Equals(existing.Name, name, StringComparison.CurrentCultureIgnoreCase)) existing = null;
                    if (existing == null) existing = categories.FindByName(name);
                    if (existing == null)
                    {
                        Color color;
                        string hex = ConfigValue.String(data, "Color");
                        // Without a readable color in the file, the color comes from
                        // Theme.CategoryAccentColor for the name.
                        if (!CategoryStore.TryParseColor(hex, out color)) color = Theme.CategoryAccentColor(name);
                        existing = categories.Add(name, color);
                        report.CategoriesMade++;
                    }
                    // Maps the exporting machine's id to the local id; the link loop below uses
                    // this to translate each CategoryId.
                    if (oldId.Length > 0) categoryMap[oldId] = existing.Id;
                }
            }

            List<LinkItem> added = new List<LinkItem>();
            object linksRaw;
            int order = 0;
            // Imported links are appended after the current highest Order, in file order; the
            // Order values stored in the file are not used.
            foreach (LinkItem item in _items) order = Math.Max(order, item.Order + 1);
            if (root.TryGetValue("Links", out linksRaw) && linksRaw is IList)
            {
                foreach (object one in (IList)linksRaw)
                {
                    IDictionary<string, object> data = one as IDictionary<string, object>;
                    if (data == null) continue;
                    string fileId = ConfigValue.String(data, "Id").Trim();
                    string name, version;
                    try
                    {
                        // Rows that fail the name or version check count as Invalid and are
                        // skipped rather than thrown.
                        name = CheckText(ConfigValue.String(data, "Name"), MaxNameLength, "이름", true);
                        version = CheckText(ConfigValue.String(data, "Version"), MaxVersionLength, "버전", false);
                    }
                    catch (ArgumentException) { report.Invalid++; continue; }
                    string url; string why;
                    if (!TryCheckUrl(ConfigValue.String(data, "Url"), out url, out why)) { report.Invalid++; continue; }
                    bool dup = false;
                    // A row counts as Kept when its id matches a stored link, or its name and
                    // address match a stored link or an earlier row of this file.
                    foreach (LinkItem mine in _items)
                        if ((fileId.Length > 0 && string.Equals(mine.Id, fileId, StringComparison.Ordinal))
                            || (string.Equals(mine.Name, name, StringComparison.CurrentCultureIgnoreCase)
                                && string.Equals(mine.Url, url, StringComparison.Ordinal)))
                        { dup = true; break; }
                    foreach (LinkItem newItem in added)
                        if (string.Equals(newItem.Name, name, StringComparison.CurrentCultureIgnoreCase)
                            && string.Equals(newItem.Url, url, StringComparison.Ordinal))
                        { dup = true; break; }
                    if (dup) { report.Kept++; continue; }
                    // Rows beyond the MaxLinks total count as Invalid.
                    if (_items.Count + added.Count >= MaxLinks) { report.Invalid++; continue; }
                    string cat = ConfigValue.String(data, "CategoryId").Trim();
                    // 매핑에 없는 분류 Id(이 PC에서 지워진 분류 따위)는 담지 않고 '미분류'로.
                    cat = categoryMap.TryGetValue(cat, out cat) ? cat : "uncategorized";
                    // The file's id is reused only when it is non-empty and not already taken by a
                    // stored link or an earlier added row; otherwise a fresh 'l' + GUID id is
                    // made.
                    bool idFree = fileId.Length == 0 || Find(fileId) != null;
                    foreach (LinkItem newItem in added)
                        if (string.Equals(newItem.Id, fileId, StringComparison.Ordinal)) { idFree = true; break; }
                    // The inactive flag carries over, but its time becomes the import time,
                    // because ExportTo does not write InactiveUtc.
                    added.Add(new LinkItem
                    {
                        Id = idFree ? "l" + Guid.NewGuid().ToString("N") : fileId,
                        Name = name, Version = version, Url = url, CategoryId = cat,
                        Order = order++, AddedUtc = DateTime.UtcNow.ToString("o"),
                        Inactive = ReadInactive(data), InactiveUtc = ReadInactive(data) ? DateTime.UtcNow.ToString("o") : "",
                    });
                }
            }

            // All accepted rows are saved in one write; if it fails, every one of them is removed
            // again before rethrowing.
            if (added.Count > 0)
            {
                _items.AddRange(added);
                try { Save(); }
                catch { foreach (LinkItem item in added) _items.Remove(item); throw; }
            }
            // Added stays 0 when no row qualified, and in that case nothing is written.
            report.Added = added.Count;
            return report;
        }

        private void Load()
        {
            // Starts empty so that a missing file, or any failure below, leaves an empty list.
            _items.Clear();
            try
            {
                if (!File.Exists(_filePath)) return;
                // Reading retries briefly on IO errors; a parse error goes to the catch block.
                Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(ReadWithRetry(_filePath));
                object version;
                int ver;
                // Only a number above 2 marks the file as newer; a missing Version reads as an
                // older format.
                if (root != null && root.TryGetValue("Version", out version)
                    && int.TryParse(Convert.ToString(version), out ver) && ver > 2)
                    NewerFormat = true;       // 더 새 판 — 항목은 보여 주되 저장은 하지 않음
                object linksRaw;
                if (root != null && root.TryGetValue("Links", out linksRaw) && linksRaw is IList)
                {
                    foreach (object one in (IList)linksRaw)
                    {
                        IDictionary<string, object> data = one as IDictionary<string, object>;
                        if (data == null) continue;
                        LinkItem item = new LinkItem
                        {
                            Id = ConfigValue.String(data, "Id").Trim(),
                            Name = ConfigValue.String(data, "Name").Trim(),
                            Version = ConfigValue.String(data, "Version").Trim(),
                            Url = ConfigValue.String(data, "Url").Trim(),
                            CategoryId = ConfigValue.String(data, "CategoryId").Trim(),
                            AddedUtc = ConfigValue.String(data, "AddedUtc").Trim(),
                            Inactive = ReadInactive(data), InactiveUtc = ConfigValue.String(data, "InactiveUtc").Trim(),
                        };
                        int parsedOrder;
                        // Order keeps the LinkItem default when the value cannot be parsed.
                        if (int.TryParse(ConfigValue.String(data, "Order"), out parsedOrder)) item.Order = parsedOrder;
                        // Rows without an id, name or address are dropped, and for repeated ids
                        // the first row wins. Addresses and lengths are not re-validated here.
                        if (item.Id.Length > 0 && item.Name.Length > 0 && item.Url.Length > 0 && Find(item.Id) == null)
                        {
                            // A blank category reads as 'uncategorized'.
                            if (item.CategoryId.Length == 0) item.CategoryId = "uncategorized";
                            _items.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure discards what was read so far; LoadFailed is set only if the file
                // exists, which makes the next Save keep a copy.
                AppDiagnostics.LogException("LinkStore.Load", ex);
                _items.Clear();
                LoadFailed = File.Exists(_filePath);
            }
        }

        private static bool ReadInactive(IDictionary<string, object> data)
        {
            object raw;
            if (data == null || !data.TryGetValue("Inactive", out raw) || raw == null) return false;
            // Accepts a JSON boolean or the text 'true' in any case; anything else, including a
            // missing or null value, is false.
            if (raw is bool) return (bool)raw;
            return string.Equals(Convert.ToString(raw).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }

        private static string ReadWithRetry(string path)
        {
            // Makes up to four reads with 150 ms pauses between them, so at most 450 ms of
            // waiting. Only IOException is retried, and the fourth failure is rethrown.
            for (int attempt = 1; ; attempt++)
            {
                try { return File.ReadAllText(path, Encoding.UTF8); }
                catch (IOException)
                {
                    if (attempt >= 4) throw;
                    Thread.Sleep(150);
                }
            }
        }

        private void Save()
        {
            // Every mutating method catches this like any other save error and rolls back its
            // change, so a newer file is never rewritten.
            if (NewerFormat)
                throw new InvalidOperationException("링크 목록 파일(ui_links.json)이 더 새 판의 형식이라 이 판에서는 바꾸지 않습니다.");
            if (LoadFailed)
            {
                // 읽지 못한 원본은 덮어쓰기 전에 .damaged-* 로 복사해 둡니다.
                string damaged = _filePath + ".damaged-" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                if (File.Exists(_filePath) && !File.Exists(damaged)) File.Copy(_filePath, damaged);
                // Cleared once the copy step is done, so later saves overwrite normally.
                LoadFailed = false;
            }
            List<object> rows = new List<object>();
            bool hasInactive = false;
            // Rows are written in Order sequence from copies; InactiveUtc is written only for
            // inactive entries that have one.
            foreach (LinkItem item in Items)
            {
                Dictionary<string, object> row = new Dictionary<string, object>
                {
                    { "Id", item.Id }, { "Name", item.Name }, { "Version", item.Version }, { "Url", item.Url },
                    { "CategoryId", item.CategoryId }, { "Order", item.Order }, { "AddedUtc", item.AddedUtc },
                };
                if (item.Inactive)
                {
                    row["Inactive"] = true;
                    if (item.InactiveUtc.Length > 0) row["InactiveUtc"] = item.InactiveUtc;
                    hasInactive = true;
                }
                rows.Add(row);
            }
            // The root holds only Version and Links, with no Schema field, so ImportFrom rejects
            // this file as a backup.
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "Version", hasInactive ? 2 : 1 },     // 비활성 항목이 없으면 종전 형식(판 1) 그대로 씀 — 이전 판에서도 읽을 수 있게
                { "Links", rows },
            };
            string directory = Path.GetDirectoryName(_filePath);
            // Creates the runtime folder on the first save.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory)) Directory.CreateDirectory(directory);
            string tmp = _filePath + ".tmp";
            // Written as UTF-8 without a byte order mark to a temporary file, then swapped in with
            // File.Replace, or moved into place when there is no file yet.
            File.WriteAllText(tmp, _json.Serialize(root), new UTF8Encoding(false));
            if (File.Exists(_filePath)) File.Replace(tmp, _filePath, null);
            else File.Move(tmp, _filePath);
            // Copying the delegate first avoids a null call if the last handler unsubscribes
            // between the check and the call.
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}

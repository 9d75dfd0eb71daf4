/*
 * Holds the in-memory app rows built from the program records a ConfigRepository exposes, and
 * keeps each row's check results across rereads while its record still compares as unchanged.
 * Reload rereads the repository and compares a text signature of all records to skip needless
 * rebuilds. Otherwise it rebuilds the rows, reusing old AppItem objects matched by purpose and
 * name, and clears their results when source, version, record, inactive state or external install
 * data differ. ApplyPostUpdate accepts a worker's statement only for one matching active managed
 * row whose version, record key and result sequence still fit, and NextResultSequence hands out
 * the increasing numbers it checks. NameSortPlan works out, without touching the store, a
 * per-group name sort that reuses each group's existing positions, plus keys to check the rows
 * against afterward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Lookups and counts scan _items linearly and return the first match, so duplicate names
    /// resolve to the earliest row in list order.
    /// </summary>
    public sealed class AppLibraryStore
    {
        /// <summary>
        /// Raised after the store changes. The argument says what changed.
        /// </summary>
        public event Action<LibraryChange> Changed;

        private readonly ConfigRepository _repository;
        /// <summary>
        /// Replaced wholesale by Reload rather than edited, so a reference taken from Items before
        /// a reload keeps pointing at the old rows; ApplyOptimisticMove is the one method here that
        /// reorders it in place.
        /// </summary>
        private List<AppItem> _items = new List<AppItem>();
        /// <summary>
        /// Signature of the repository contents as of the last rebuild; empty until the first
        /// Reload and again after an optimistic move, so the next comparison differs unless the
        /// repository lists no apps.
        /// </summary>
        private string _signature = "";
        /// <summary>
        /// Last number handed out by NextResultSequence; it starts at zero, so the first number
        /// issued is 1, and Reload treats a ResultSequence of 0 as no stored result.
        /// </summary>
        private long _resultSequence;

        public AppLibraryStore(ConfigRepository repository)
        {
            _repository = repository;
        }

        public ConfigRepository Repository { get { return _repository; } }

        /// <summary>
        /// Exposes the live list, not a copy: adding, removing or reordering through it changes the
        /// store without raising Changed.
        /// </summary>
        public List<AppItem> Items { get { return _items; } }

        /// <summary>
        /// Only set by callers; nothing in this class reads or writes it.
        /// </summary>
        public DateTime LastCheckCompleted { get; set; }

        /// <summary>
        /// Becomes true after the first completed rebuild; until then an unforced Reload still
        /// rebuilds.
        /// </summary>
        public bool Loaded { get; private set; }

        public string RuntimeDirectory
        {
            // The folder holding the repository file, or empty when the path has no directory
            // part.
            get { return Path.GetDirectoryName(_repository.FilePath) ?? ""; }
        }

        public string RuntimeRoot
        {
            get
            {
                // RuntimeRoot is one level above that folder; where there is no parent, it falls
                // back to the folder itself.
                DirectoryInfo parent = Directory.GetParent(RuntimeDirectory);
                return parent == null ? RuntimeDirectory : parent.FullName;
            }
        }

        public AppItem FindByName(string name)
        {
            // Blank or null names never match, even when a row's own name is blank.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // Compares without case and returns the first row in list order, so when two purposes
            // share a name the earlier row wins; the purpose overload or FindByKey picks a single
            // row.
            foreach (AppItem item in _items)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        public AppItem FindByName(string name, string purpose)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The purpose is normalized once and compared ordinally against each row's Purpose,
            // while the name still compares without case.
            string p = AppPurposes.Normalize(purpose);
            foreach (AppItem item in _items)
            {
                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(item.Purpose, p, StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks an item up by its store-wide identity. Two rows may share a name, so code that stored a
        /// name has no way to mean a single row; it keeps this key instead.
        /// </summary>
        public AppItem FindByKey(string key)
        {
            // Ordinal, case-sensitive comparison, unlike the name lookups.
            foreach (AppItem item in _items)
            {
                if (string.Equals(item.Key, key, StringComparison.Ordinal))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Rereads the database and rebuilds the visible rows.
        /// </summary>
        public bool Reload(bool force)
        {
            try
            {
                // force uses Load, otherwise Refresh; a failure in either is logged and swallowed,
                // and the rebuild below still runs against whatever Apps the repository then
                // exposes.
                if (force)
                {
                    _repository.Load();
                }
                else
                {
                    _repository.Refresh();
                }
            }
            catch (Exception ex)
            {
                AppDiagnostics.LogException("AppLibraryStore.Reload", ex);
            }

            // An unforced call on a loaded store returns false without touching rows or raising
            // Changed when the signature is unchanged; a forced call always rebuilds.
            string signature = BuildSignature();
            if (!force && Loaded && string.Equals(signature, _signature, StringComparison.Ordinal))
            {
                return false;
            }

            // Old rows are looked up by the purpose AND the name together: two rows with one name
            // under different purposes are two different rows.
            Dictionary<string, AppItem> previous = new Dictionary<string, AppItem>(StringComparer.OrdinalIgnoreCase);
            // The dictionary ignores case, so purpose and name match case-insensitively; unnamed
            // rows are skipped, and when two old rows share a key only the first is kept for
            // reuse.
            foreach (AppItem item in _items)
            {
                string k = item.Purpose + "\u001E" + item.Name;
                if (!string.IsNullOrWhiteSpace(item.Name) && !previous.ContainsKey(k))
                {
                    previous[k] = item;
                }
            }

            List<AppItem> list = new List<AppItem>();
            // index follows the position in the repository's Apps list, counting entries skipped
            // for not being dictionaries; Apps of [record, non-dictionary, record] yields rows
            // with Index 0 and 2 and Order 1 and 3.
            int index = 0;
            int stateReset = 0;
            int versionReset = 0;
            int recordReset = 0;
            int otherReset = 0;
            int normalized = 0;
            foreach (object entry in _repository.Apps)
            {
                IDictionary<string, object> app = entry as IDictionary<string, object>;
                if (app == null)
                {
                    index++;
                    continue;
                }

                string sourceType = ConfigValue.String(app, "SourceType");
                string name = ConfigValue.String(app, "Name");
                string sourceId = PickSourceId(app, sourceType);
                string version = ConfigValue.String(app, "CurrentVersion");
                string recordKey = RecordKeyOf(app);

                // A matched old row is removed from previous, so a second new record with the same
                // purpose and name gets a fresh AppItem instead of sharing one.
                string key = AppPurposes.Of(app) + "\u001E" + name;
                AppItem item;
                if (previous.TryGetValue(key, out item))
                {
                    bool sameSource = string.Equals(item.SourceType, sourceType, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(item.SourceId, sourceId, StringComparison.OrdinalIgnoreCase);
                    bool sameVersion = string.Equals(item.CurrentVersion, version, StringComparison.OrdinalIgnoreCase);
                    // True when the old row had no record key yet or its key equals the new one.
                    bool recordValid = item.RecordKey == null || string.Equals(item.RecordKey, recordKey, StringComparison.Ordinal);
                    // Parsed as recordValid || (SameRecord && SameSettings): a changed record key
                    // is still accepted when the comparer finds only engine-filled differences in
                    // both the record fields and the full settings.
                    bool sameRecord = recordValid || ProgramSettingsComparer.SameRecord(item.Raw, app)
                        && ProgramSettingsComparer.SameSettings(item.Raw, app);
                    // keep also needs the inactive flag and the external install key to match;
                    // otherwise the row's check and database-version results are cleared below
                    // while the AppItem object itself is reused.
                    bool keep = sameSource && sameVersion && sameRecord
                        && item.IsInactive == AppStates.IsInactive(app)
                        && string.Equals(ExternalKeyOf(item.Raw), ExternalKeyOf(app), StringComparison.Ordinal);

                    if (keep && !recordValid)
                    {
                        // A row whose record key changed was kept only because its values compared
                        // equal above: count how often that path runs.
                        normalized++;
                    }

                    if (!keep)
                    {
                        // Only rows that held a result are counted, under the first failed test in
                        // the order source, version, record, then anything else such as an
                        // inactive-state or external-install change.
                        if (item.ResultSequence > 0 || !string.IsNullOrEmpty(item.CheckStatus))
                        {
                            if (!sameSource)
                            {
                                stateReset++;
                            }
                            else if (!sameVersion)
                            {
                                versionReset++;
                            }
                            else if (!sameRecord)
                            {
                                recordReset++;
                            }
                            else
                            {
                                otherReset++;
                            }
                        }

                        // This reset clears the same fields as ClearResults and, unlike it,
                        // CheckedAt as well.
                        item.LatestVersion = "";
                        item.CheckStatus = "";
                        item.CheckError = "";
                        item.CheckNote = "";
                        item.CheckedAt = DateTime.MinValue;
                        item.DbVersion = "";
                        item.DbVersionReason = "";
                        item.DbVersionSource = "";
                        item.ResultSequence = 0;
                    }
                    previous.Remove(key);
                }
                else
                {
                    // New rows start with empty result texts; the other fields are set below for
                    // new and reused rows alike.
                    item = new AppItem { LatestVersion = "", CheckStatus = "", CheckError = "", CheckNote = "" };
                }

                item.Index = index;
                item.Order = index + 1;
                item.Name = name;
                item.EngineId = ConfigValue.String(app, "Id");
                item.SourceType = sourceType;
                item.SourceId = sourceId;
                item.CurrentVersion = version;
                item.RecordKey = recordKey;
                item.InstallPath = ConfigValue.String(app, "InstallPath");
                // Category is trimmed; the other string fields are stored as ConfigValue.String
                // returns them.
                item.LegacyCategory = ConfigValue.String(app, "Category").Trim();
                // Raw keeps the record dictionary itself, which the next Reload compares against
                // the new read.
                item.Raw = app;
                list.Add(item);
                index++;
            }

            // Old rows with no counterpart in the new data are dropped along with previous.
            _items = list;
            _signature = signature;
            Loaded = true;
            // Logs one summary line only when at least one result was reset or a row was kept
            // through the comparer path.
            if (stateReset + versionReset + recordReset + otherReset + normalized > 0)
            {
                AppDiagnostics.Log("LIBRARY_RELOAD items=" + list.Count
                    + " resultsReset source=" + stateReset + " version=" + versionReset + " record=" + recordReset
                    + " other=" + otherReset + " keptNormalizedOnly=" + normalized);
            }
            Raise(LibraryChange.Reloaded);
            return true;
        }

        private static string ExternalKeyOf(IDictionary<string, object> dict)
        {
            object value;
            if (dict == null || !dict.TryGetValue("ExternalInstall", out value))
            {
                return "";
            }

            IDictionary<string, object> e = value as IDictionary<string, object>;
            return e == null ? ""
                : ConfigValue.String(e, "Utc") + "\u001F" + ConfigValue.String(e, "Version") + "\u001F" + ConfigValue.String(e, "ExePath");
        }

        private static string RecordKeyOf(IDictionary<string, object> dict)
        {
            // Six lifecycle fields joined with the unit separator; the result is never null, and
            // for a record with none of the fields it is five separators.
            return string.Join("\u001F",
                ConfigValue.String(dict, "LastTransactionId"),
                ConfigValue.String(dict, "LastUpdateUtc"),
                ConfigValue.String(dict, "ReleaseId"),
                ConfigValue.String(dict, "AssetFingerprint"),
                ConfigValue.String(dict, "SelectorFingerprint"),
                ConfigValue.String(dict, "SelectorChange"));
        }

        /// <summary>
        /// Applies the post-update remote statement to the item that statement was sent about, and only
        /// when that item is still the same row, still active, still on the version that was current then.
        /// </summary>
        public PostUpdateOutcome ApplyPostUpdate(string engineId, IDictionary<string, object> post, long jobSequence)
        {
            // A blank engine id or a null statement is Undecided rather than Stale.
            if (string.IsNullOrWhiteSpace(engineId) || post == null)
            {
                return PostUpdateOutcome.Undecided;
            }
            AppItem found = null;
            foreach (AppItem item in _items)
            {
                // The statement is matched by engine identity; two active managed rows with that
                // identity make it ambiguous, so it is treated as stale.
                if (item.IsManaged && !item.IsInactive
                    && string.Equals((item.EngineId ?? "").Trim(), engineId.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // The whole list is scanned so a second match is caught; inactive or unmanaged
                    // rows with the same engine id are ignored.
                    if (found != null)
                    {
                        return PostUpdateOutcome.Stale;
                    }
                    found = item;
                }
            }

            if (found == null)
            {
                // No active managed row with that engine id also gives Stale.
                return PostUpdateOutcome.Stale;
            }

            string checkStatus = ConfigValue.String(post, "CheckStatus").Trim();
            object rawRecord;
            // Record counts only when it is a dictionary; any other value is treated as absent.
            IDictionary<string, object> record = post.TryGetValue("Record", out rawRecord) ? rawRecord as IDictionary<string, object> : null;
            // A statement with no status or no record states nothing.
            if (checkStatus.Length == 0 || record == null)
            {
                return PostUpdateOutcome.Undecided;
            }

            string installed = ConfigValue.String(post, "CurrentVersion");
            // Versions compare trimmed and without case; the statement must name the version the
            // row still holds.
            if (!string.Equals((found.CurrentVersion ?? "").Trim(), (installed ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return PostUpdateOutcome.Stale;
            }

            // The statement is stale unless the item still holds exactly the lifecycle record the
            // worker was started against and no newer action began for it since.
            if (!string.Equals(found.RecordKey ?? "", RecordKeyOf(record), StringComparison.Ordinal))
            {
                return PostUpdateOutcome.Stale;
            }

            // Equal sequences pass, so the same job may apply its statement again; a row at 7
            // rejects job 5 as Stale and accepts job 7 or 9.
            if (found.ResultSequence > jobSequence)
            {
                return PostUpdateOutcome.Stale;
            }

            // The row takes the statement's values, clears CheckError, stamps local time and
            // records the job's sequence; the database-version fields are left as they were.
            found.LatestVersion = ConfigValue.String(post, "LatestVersion");
            found.CheckStatus = checkStatus;
            found.CheckError = "";
            found.CheckNote = ConfigValue.String(post, "Note");
            found.CheckedAt = DateTime.Now;
            found.ResultSequence = jobSequence;
            Raise(LibraryChange.Results);
            return PostUpdateOutcome.Applied;
        }

        public void ApplyOptimisticMove(AppItem moving, int targetIndex)
        {
            // A row not in the list is ignored without raising Changed.
            int from = _items.IndexOf(moving);
            if (from < 0)
            {
                return;
            }
            _items.RemoveAt(from);
            // After removal the target is clamped to 0..Count: with five rows, a target of 10
            // becomes 4 and the row goes last.
            if (targetIndex > _items.Count)
            {
                targetIndex = _items.Count;
            }
            if (targetIndex < 0)
            {
                targetIndex = 0;
            }
            _items.Insert(targetIndex, moving);
            // Index and Order are renumbered to list positions here, whereas Reload numbers them
            // by repository position.
            for (int k = 0; k < _items.Count; k++)
            {
                _items[k].Index = k;
                _items[k].Order = k + 1;
            }
            // Clearing the signature makes the next unforced Reload rebuild from repository order,
            // which replaces this order with whatever the repository then lists.
            _signature = "";
            Raise(LibraryChange.Order);
        }

        public void ClearResults()
        {
            // A null purpose clears every row.
            ClearResults(null);
        }

        public void ClearResults(string purpose)
        {
            foreach (AppItem item in _items)
            {
                // A non-null purpose is normalized and compared ordinally; unlike the Reload
                // reset, CheckedAt keeps its value.
                if (purpose != null && !string.Equals(item.Purpose, AppPurposes.Normalize(purpose), StringComparison.Ordinal))
                {
                    continue;
                }
                item.LatestVersion = "";
                item.CheckStatus = "";
                item.CheckError = "";
                item.CheckNote = "";
                item.DbVersion = "";
                item.DbVersionReason = "";
                item.DbVersionSource = "";
                item.ResultSequence = 0;
            }
            // Raised even when no row matched the purpose.
            Raise(LibraryChange.Results);
        }

        public int Count(AppStatus status)
        {
            int count = 0;
            foreach (AppItem item in _items)
            {
                // Inactive rows are never counted, whatever their status.
                if (!item.IsInactive && item.Status == status)
                {
                    count++;
                }
            }
            return count;
        }

        public int Count(AppStatus status, string purpose)
        {
            string p = AppPurposes.Normalize(purpose);
            int count = 0;
            foreach (AppItem item in _items)
            {
                if (!item.IsInactive && item.Status == status && string.Equals(item.Purpose, p, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        public int CountInList(string purpose)
        {
            string p = AppPurposes.Normalize(purpose);
            int count = 0;
            foreach (AppItem item in _items)
            {
                // Counts active rows of the purpose regardless of status.
                if (!item.IsInactive && string.Equals(item.Purpose, p, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }

        public List<AppItem> InactiveItems()
        {
            // A new list of the inactive rows in list order; the rows themselves are shared with
            // the store.
            List<AppItem> list = new List<AppItem>();
            foreach (AppItem item in _items)
            {
                if (item.IsInactive)
                {
                    list.Add(item);
                }
            }
            return list;
        }

        public long NextResultSequence()
        {
            // Atomic, so numbers stay unique and increasing across threads.
            return Interlocked.Increment(ref _resultSequence);
        }

        public void Raise(LibraryChange change)
        {
            // The delegate is copied first so an unsubscribe between the check and the call cannot
            // leave a null; handlers run synchronously on the calling thread, and an exception
            // from one reaches the caller.
            Action<LibraryChange> handler = Changed;
            if (handler != null)
            {
                handler(change);
            }
        }

        private string BuildSignature()
        {
            // One line per repository entry, prefixed by its position, so reordering, adding or
            // removing entries changes the signature; a non-dictionary entry keeps its slot as a
            // marker.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int i = 0;
            foreach (object entry in _repository.Apps)
            {
                IDictionary<string, object> app = entry as IDictionary<string, object>;
                if (app == null)
                {
                    sb.Append(i++).Append("<null>\n");
                    continue;
                }

                string type = ConfigValue.String(app, "SourceType");
                // Fields outside this list, such as Category, do not change the signature, so an
                // unforced Reload does not rebuild for an edit to them alone.
                sb.Append(i++).Append('|')
                    .Append(ConfigValue.String(app, "Purpose")).Append('|')
                    .Append(ConfigValue.String(app, "Name")).Append('|')
                    .Append(ConfigValue.String(app, "Id")).Append('|')
                    .Append(type).Append('|')
                    .Append(PickSourceId(app, type)).Append('|')
                    .Append(ConfigValue.String(app, "InstallPath")).Append('|')
                    .Append(ConfigValue.String(app, "CurrentVersion")).Append('|')
                    .Append(RecordKeyOf(app)).Append('|')
                    .Append(AppStates.IsInactive(app) ? 'I' : 'A').Append('|')
                    .Append(ExternalKeyOf(app)).Append('\n');
            }
            return sb.ToString();
        }

        public static string PickSourceId(IDictionary<string, object> app, string sourceType)
        {
            // Matches the source type without case; any other type, including empty or null, reads
            // Repo.
            switch ((sourceType ?? "").ToLowerInvariant())
            {
                case "winget": return ConfigValue.String(app, "WinGetPackageId");
                case "scoop": return ConfigValue.String(app, "ScoopManifest");
                case "portableapps": return ConfigValue.String(app, "PortableAppsFolder");
                case "sourceforge": return ConfigValue.String(app, "SourceForgeProject");
                case "chocolatey": return ConfigValue.String(app, "ChocolateyPackageId");
                case "website": return ConfigValue.String(app, "WebsitePageUrl");
                case "filehorse": return ConfigValue.String(app, "FileHorsePageUrl");
                default: return ConfigValue.String(app, "Repo");
            }
        }

        public string ResolveRuntimePath(string path)
        {
            // Blank input gives an empty string; rooted paths are only normalized, and relative
            // ones resolve against RuntimeRoot, so tools\app.exe becomes the full path of
            // RuntimeRoot\tools\app.exe.
            string p = (path ?? "").Trim();
            if (p.Length == 0)
            {
                return "";
            }
            return Path.IsPathRooted(p) ? Path.GetFullPath(p) : Path.GetFullPath(Path.Combine(RuntimeRoot, p));
        }
    }

    /// <summary>
    /// The rebuild rows a drag-and-drop reorder must get back after the rebuild, and the target order the
    /// automatic name sort would write.
    /// </summary>
    public sealed class NameSortPlan
    {
        /// <summary>The stable key every displaced row must still carry</summary>
        public string[] ExpectedKeys { get; private set; }

        /// <summary>Rebuild row that is to end up at each new position, or the identity where nothing moves</summary>
        public int[] NewOrder { get; private set; }

        /// <summary>
        /// True when at least one entry of NewOrder differs from its own index.
        /// </summary>
        public bool Changed { get; private set; }

        public static NameSortPlan Build(IList<AppItem> all, IList<AppItem> scope, Func<AppItem, string> groupOf)
        {
            // A null list gives empty arrays and Changed false.
            int n = all == null ? 0 : all.Count;
            NameSortPlan plan = new NameSortPlan { ExpectedKeys = new string[n], NewOrder = new int[n] };
            Dictionary<AppItem, int> position = new Dictionary<AppItem, int>();
            for (int i = 0; i < n; i++)
            {
                // Every position starts as the identity with its OrderKey; an AppItem listed twice
                // keeps only its first position.
                plan.ExpectedKeys[i] = OrderKey(all[i], i);
                plan.NewOrder[i] = i;
                if (!position.ContainsKey(all[i]))
                {
                    position[all[i]] = i;
                }
            }

            // Rows keep their rebuild positions and take back the occupants of those positions in name
            // order. Every other row stays where it is. A tie falls back to the rebuild position,
            // which is already unique.
            Dictionary<string, List<AppItem>> groups = new Dictionary<string, List<AppItem>>(StringComparer.Ordinal);
            List<string> keys = new List<string>();
            if (scope != null)
            {
                foreach (AppItem item in scope)
                {
                    // Scope rows not found in all are ignored, as are nulls; a row repeated in
                    // scope is added to its group once.
                    if (item == null || !position.ContainsKey(item))
                    {
                        continue;
                    }
                    // Rows are sorted only within their group; a null groupOf, or a null group
                    // name, puts the row in the group named by the empty string.
                    string group = groupOf == null ? "" : (groupOf(item) ?? "");
                    List<AppItem> members;
                    if (!groups.TryGetValue(group, out members))
                    {
                        members = new List<AppItem>();
                        groups[group] = members;
                        keys.Add(group);
                    }
                    if (!members.Contains(item))
                    {
                        members.Add(item);
                    }
                }
            }

            // One comparer shared by every group.
            StringComparer names = StringComparer.Create(System.Globalization.CultureInfo.CurrentCulture, true);
            foreach (string key in keys)
            {
                List<AppItem> members = groups[key];
                // A single-member group has nothing to reorder.
                if (members.Count < 2)
                {
                    continue;
                }
                List<int> slots = new List<int>();
                foreach (AppItem m in members)
                {
                    slots.Add(position[m]);
                }
                // With all = [zeta, x, alpha] and zeta and alpha in one group, the slots are 0 and
                // 2, the sort gives alpha then zeta, so NewOrder becomes [2, 1, 0] and x stays
                // put.
                slots.Sort();

                List<AppItem> sorted = new List<AppItem>(members);
                sorted.Sort(delegate(AppItem left, AppItem right)
                {
                    int byName = names.Compare((left.Name ?? "").Trim(), (right.Name ?? "").Trim());
                    return byName != 0 ? byName : position[left].CompareTo(position[right]);
                });

                for (int k = 0; k < slots.Count; k++)
                {
                    plan.NewOrder[slots[k]] = position[sorted[k]];
                }
            }

            for (int i = 0; i < n; i++)
            {
                if (plan.NewOrder[i] != i)
                {
                    plan.Changed = true;
                    break;
                }
            }
            return plan;
        }

        /// <summary>GUID for a managed item, or a rebuild-position plus name fallback for the others</summary>
        public static string OrderKey(AppItem item, int index)
        {
            if (item != null)
            {
                Guid id;
                // Only a parsable, non-empty GUID counts; it is written in the hyphenated D form.
                if (Guid.TryParse((item.EngineId ?? "").Trim(), out id) && id != Guid.Empty)
                {
                    return "id:" + id.ToString("D");
                }
            }
            // Otherwise the key carries the position, so a row at index 3 named " Foo " gives
            // #3:Foo and the key changes if the row moves.
            return "#" + index + ":" + (item == null ? "" : (item.Name ?? "").Trim());
        }
    }
}

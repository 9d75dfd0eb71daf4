/*
 * Keeps per-program memo texts in a dictionary keyed by AppKeys.For(engineId, name). Entries still
 * stored under the older AppKeys.NameKey(name) key are found as a fallback and moved to the full
 * key. The constructor loads the JSON file once, and every accepted edit, rename, removal or
 * import rewrites the whole file through Save, WriteFile and WriteAtomic. A separate sidecar file
 * next to a backup carries memos out (WriteSidecar) and back in (ImportSidecar), matched to
 * restored programs by name and, in version 2, by purpose. The flags NewerFormat and _loadFailed,
 * set by Load, decide whether WriteFile may replace the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Persistent per-program memo store.
    /// </summary>
    public sealed class MemoStore
    {
        /// <summary>
        /// File name joined to the runtime directory for the live store, and also named in
        /// WriteFile's log message.
        /// </summary>
        public const string FileName = "ui_memos.json";
        /// <summary>
        /// Character cap applied by Normalize to every stored or imported memo text.
        /// </summary>
        public const int MaxLength = 20000;

        private readonly string _filePath;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Ordinal keys, so keys differing only by case are separate entries. The dictionary holds
        /// both full keys and not-yet-migrated name keys.
        /// </summary>
        private readonly Dictionary<string, Entry> _memos =
            new Dictionary<string, Entry>(StringComparer.Ordinal);

        public MemoStore(string runtimeDirectory)
        {
            // A null directory becomes "", which leaves a bare file name resolved against the
            // process's current directory.
            _filePath = Path.Combine(runtimeDirectory ?? "", FileName);
            // 16 MB, the same limit both ImportSidecar overloads check against the sidecar file
            // length before deserializing.
            _json.MaxJsonLength = 16 * 1024 * 1024;
            // Load runs before any other member can be used, so NewerFormat and the load-failure
            // flags are settled from the start.
            Load();
        }

        public string FilePath { get { return _filePath; } }
        /// <summary>
        /// Set by WriteFile: true after a refused or failed write, false after a successful one.
        /// </summary>
        public bool LastSaveFailed { get; private set; }
        /// <summary>
        /// Counts raw dictionary keys, so a legacy name-key entry that Find has not yet migrated is
        /// counted too.
        /// </summary>
        public int Count { get { return _memos.Count; } }

        /// <summary>
        /// Returns "" rather than null when nothing matches. The lookup can migrate a legacy entry
        /// and write the file as a side effect.
        /// </summary>
        public string Get(string engineId, string name)
        {
            Entry entry = Find(engineId, name);
            return entry == null ? "" : entry.Text;
        }

        /// <summary>
        /// Goes through Get, so it may migrate a legacy entry, and it treats whitespace-only text
        /// as no memo.
        /// </summary>
        public bool Has(string engineId, string name)
        {
            return Get(engineId, name).Trim().Length > 0;
        }

        /// <summary>
        /// Checks only whether either key is present, without trimming text or migrating anything.
        /// Every path that adds an entry rejects blank text, so presence normally means a visible
        /// memo.
        /// </summary>
        public bool HasForDisplay(string engineId, string name)
        {
            return _memos.ContainsKey(AppKeys.For(engineId, name)) ||
                   _memos.ContainsKey(AppKeys.NameKey(name));
        }

        /// <summary>
        /// Returns the result of the file write, so false means the in-memory change stands but was
        /// not persisted.
        /// </summary>
        public bool Set(string engineId, string name, string text)
        {
            string normalized = Normalize(text);
            string key = AppKeys.For(engineId, name);
            // The legacy name-key entry is dropped first, so after any Set only the full key can
            // hold this program's memo.
            _memos.Remove(AppKeys.NameKey(name));
            // Blank or whitespace-only text deletes the memo instead of storing an empty entry.
            if (normalized.Trim().Length == 0)
            {
                _memos.Remove(key);
            }
            else
            {
                _memos[key] = new Entry
                {
                    Name = (name ?? "").Trim(),
                    Text = normalized,
                    UpdatedUtc = DateTime.UtcNow.ToString("o")
                };
            }
            // Save also raises Changed, even when the write fails.
            return Save();
        }

        /// <summary>
        /// Moves an existing memo to the key for the new name and engine. Nothing happens when
        /// there is no memo under either old key.
        /// </summary>
        public void RenameApp(string oldName, string oldEngineId, string newName, string newEngineId)
        {
            string oldKey = AppKeys.For(oldEngineId, oldName);
            string newKey = AppKeys.For(newEngineId, newName);
            Entry entry;
            // The full key is tried first. The legacy name key is used only when the full key is
            // missing.
            if (!_memos.TryGetValue(oldKey, out entry) &&
                !_memos.TryGetValue(AppKeys.NameKey(oldName), out entry))
            {
                return;
            }

            // Compares the trimmed stored name with the trimmed new name, ordinally. A case-only
            // rename such as "Foo" to "foo" counts as a change.
            bool nameChanged = !string.Equals(
                (entry.Name ?? "").Trim(), (newName ?? "").Trim(), StringComparison.Ordinal);
            // Same key and same name means nothing would change, so the file is not rewritten.
            if (oldKey == newKey && !nameChanged)
            {
                return;
            }

            // Both old keys are removed so that no legacy copy survives next to the moved entry.
            _memos.Remove(oldKey);
            _memos.Remove(AppKeys.NameKey(oldName));
            entry.Name = (newName ?? "").Trim();
            _memos[newKey] = entry;
            Save();
        }

        /// <summary>
        /// Saves only when at least one key was actually removed.
        /// </summary>
        public void Remove(string engineId, string name)
        {
            bool removed = _memos.Remove(AppKeys.For(engineId, name));
            // The Remove call is placed before the || so that it runs even when the first removal
            // already succeeded; short-circuiting would otherwise skip it.
            removed = _memos.Remove(AppKeys.NameKey(name)) || removed;
            if (removed)
            {
                Save();
            }
        }

        /// <summary>
        /// Counts stored memos whose key matches neither the full key nor the name key of any given
        /// item. For example, keys K1, K2 and K3 with items covering only K1 give 2. A null
        /// sequence counts every memo.
        /// </summary>
        public int CountWithoutProgram(IEnumerable<AppItem> items)
        {
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            if (items != null)
            {
                foreach (AppItem item in items)
                {
                    if (item == null) continue;
                    keys.Add(AppKeys.For(item.EngineId, item.Name));
                    keys.Add(AppKeys.NameKey(item.Name));
                }
            }

            int count = 0;
            foreach (string key in _memos.Keys)
            {
                if (!keys.Contains(key)) count++;
            }
            return count;
        }

        // ---- Backup sidecar ----

        public const string SidecarSuffix = ".memos.json";

        /// <summary>
        /// "backup.json" becomes "backup.memos.json", "backup.zip" becomes "backup.zip.memos.json",
        /// and null becomes ".memos.json".
        /// </summary>
        public static string SidecarPath(string backupPath)
        {
            string path = backupPath ?? "";
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                // Five characters is the length of ".json", so only that extension is stripped.
                path = path.Substring(0, path.Length - 5);
            }
            return path + SidecarSuffix;
        }

        /// <summary>
        /// Export memos in the name-only form: each pair is (Name, EngineId).
        /// </summary>
        public int WriteSidecar(string backupPath, IEnumerable<KeyValuePair<string, string>> programs)
        {
            Dictionary<string, object> memos =
                new Dictionary<string, object>(StringComparer.Ordinal);
            // Get is called with the pair's Value as the engine id and its Key as the name.
            foreach (KeyValuePair<string, string> program in programs)
            {
                string text = Get(program.Value, program.Key);
                if (text.Trim().Length > 0)
                {
                    // Keyed by the trimmed name, ordinally. When two programs share a name, the
                    // later one's text overwrites the earlier one's.
                    memos[(program.Key ?? "").Trim()] = text;
                }
            }

            // When no program has a non-blank memo, no sidecar is written and any existing one is
            // left untouched.
            if (memos.Count == 0) return 0;

            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "Schema", "PortableManager.ProgramMemos" },
                { "Version", 1 },
                { "ExportedAtUtc", DateTime.UtcNow.ToString("o") },
                { "Memos", memos }
            };
            WriteAtomic(SidecarPath(backupPath), _json.Serialize(root));
            return memos.Count;
        }

        /// <summary>
        /// Export memos: Entries hold (Name, Purpose, Text) to distinguish same-name programs by
        /// purpose; plus a one-to-one Memos map (Name -> Text) for readers of the name-only form.
        /// A name held by several programs appears only in Entries.
        /// </summary>
        public int WriteSidecar(string backupPath, IEnumerable<AppItem> items)
        {
            List<object> entries = new List<object>();
            // Names are grouped case-insensitively, and the dictionary keeps the casing of the
            // first name seen.
            Dictionary<string, List<string>> byName =
                new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (AppItem item in items)
            {
                if (item == null) continue;
                string name = (item.Name ?? "").Trim();
                string text = Get(item.EngineId, item.Name);
                // Programs with a blank name or a blank memo are left out of both Entries and
                // Memos.
                if (name.Length == 0 || text.Trim().Length == 0) continue;

                entries.Add(new Dictionary<string, object>
                {
                    { "Name", name },
                    { "Purpose", item.Purpose ?? "" },
                    { "Text", text }
                });

                List<string> list;
                if (!byName.TryGetValue(name, out list))
                {
                    list = new List<string>();
                    byName[name] = list;
                }
                list.Add(text);
            }

            if (entries.Count == 0) return 0;

            Dictionary<string, object> legacy =
                new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<string>> pair in byName)
            {
                // Only names held by exactly one program reach Memos. For example, "Foo" and "foo"
                // both with memos form one group of two and appear only in Entries.
                if (pair.Value.Count == 1) legacy[pair.Key] = pair.Value[0];
            }

            Dictionary<string, object> root = new Dictionary<string, object>
            {
                { "Schema", "PortableManager.ProgramMemos" },
                { "Version", 2 },
                { "ExportedAtUtc", DateTime.UtcNow.ToString("o") },
                { "Entries", entries },
                { "Memos", legacy }
            };
            WriteAtomic(SidecarPath(backupPath), _json.Serialize(root));
            // The count is of Entries, which can exceed the number of names in Memos.
            return entries.Count;
        }

        /// <summary>
        /// Returns how many memos were added. Missing file, null or empty list, a version above 2,
        /// or a local NewerFormat store all give 0 without reading further. A file that is too big
        /// or has the wrong Schema throws InvalidDataException.
        /// </summary>
        public int ImportSidecar(string backupPath, IList<RestoredProgram> restored)
        {
            string path = SidecarPath(backupPath);
            if (!File.Exists(path) || restored == null || restored.Count == 0) return 0;

            FileInfo info = new FileInfo(path);
            // The length check comes before reading, so an oversized file is never loaded into
            // memory.
            if (info.Length > 16 * 1024 * 1024)
            {
                throw new InvalidDataException("메모 파일이 너무 큽니다(16MB 초과).");
            }

            Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(path, Encoding.UTF8));
            object schema;
            if (root == null || !root.TryGetValue("Schema", out schema) ||
                !string.Equals(Convert.ToString(schema), "PortableManager.ProgramMemos",
                               StringComparison.Ordinal))
            {
                throw new InvalidDataException("프로그램 메모 파일 형식이 아닙니다.");
            }

            // Files written by a newer app are skipped wholesale rather than guessed at.
            object versionValue;
            int schemaVersion = 1;
            if (root.TryGetValue("Version", out versionValue))
            {
                // A missing Version leaves 1. An unparseable one makes TryParse set 0, which still
                // passes the check below.
                int.TryParse(Convert.ToString(versionValue), out schemaVersion);
            }
            // NewerFormat is included because WriteFile would refuse to persist anything imported
            // into such a store.
            if (schemaVersion > 2 || NewerFormat) return 0;

            // (restored program, memo text)
            List<KeyValuePair<RestoredProgram, string>> pairs =
                new List<KeyValuePair<RestoredProgram, string>>();

            object entriesValue;
            // When an Entries list is present, the Memos map in the same file is ignored.
            IList entries = root.TryGetValue("Entries", out entriesValue) ? entriesValue as IList : null;
            if (entries != null)
            {
                foreach (object entryObj in entries)
                {
                    IDictionary<string, object> entry = entryObj as IDictionary<string, object>;
                    if (entry == null) continue;
                    object nameValue, purposeValue, textValue;
                    if (!entry.TryGetValue("Name", out nameValue) ||
                        !entry.TryGetValue("Text", out textValue)) continue;

                    // The Purpose field matches programs even with identical names.
                    string purpose = AppPurposes.Normalize(
                        entry.TryGetValue("Purpose", out purposeValue)
                            ? Convert.ToString(purposeValue) : "");
                    // A null result, meaning no match or an ambiguous match, drops this entry
                    // silently.
                    RestoredProgram program = FindRestored(
                        restored, Convert.ToString(nameValue), purpose);
                    if (program != null)
                    {
                        pairs.Add(new KeyValuePair<RestoredProgram, string>(
                            program, Convert.ToString(textValue)));
                    }
                }
            }
            else
            {
                // Version 1 (name-only map): ambiguous names are skipped.
                object memosValue;
                IDictionary<string, object> memos =
                    root.TryGetValue("Memos", out memosValue)
                        ? memosValue as IDictionary<string, object> : null;
                if (memos != null)
                {
                    foreach (KeyValuePair<string, object> pair in memos)
                    {
                        // A null purpose disables purpose narrowing, so only a name held by
                        // exactly one restored program matches.
                        RestoredProgram program = FindRestored(restored, pair.Key, null);
                        if (program != null)
                        {
                            pairs.Add(new KeyValuePair<RestoredProgram, string>(
                                program, Convert.ToString(pair.Value)));
                        }
                    }
                }
            }

            int imported = 0;
            foreach (KeyValuePair<RestoredProgram, string> pair in pairs)
            {
                // Memos are stored under the restored program's trimmed name and engine id, not
                // the name written in the sidecar.
                string name = (pair.Key.Name ?? "").Trim();
                if (name.Length == 0) continue;
                // Never overwrite a memo the user already wrote here.
                if (HasForDisplay(pair.Key.EngineId, name)) continue;
                // When two pairs resolve to the same program, the first is stored and
                // HasForDisplay then skips the second.
                string text = Normalize(pair.Value);
                if (text.Trim().Length == 0) continue;
                _memos[AppKeys.For(pair.Key.EngineId, name)] = new Entry
                {
                    Name = name,
                    Text = text,
                    UpdatedUtc = DateTime.UtcNow.ToString("o")
                };
                imported++;
            }
            if (imported > 0) Save();
            return imported;
        }

        /// <summary>
        /// Find one restored program for a memo by name, narrowed by purpose when both sides
        /// have one. If several remain they are ambiguous, so nothing is imported rather than
        /// attaching the wrong note to the wrong program.
        /// </summary>
        private static RestoredProgram FindRestored(IList<RestoredProgram> restored,
                                                    string name, string purpose)
        {
            // Names match trimmed and case-insensitively.
            string wanted = (name ?? "").Trim();
            RestoredProgram match = null;
            foreach (RestoredProgram program in restored)
            {
                if (program == null) continue;
                if (!string.Equals((program.Name ?? "").Trim(), wanted,
                                   StringComparison.OrdinalIgnoreCase)) continue;
                // Purposes filter only when both sides have one. For example, two restored
                // "Editor" programs with purposes A and B leave one match for an entry with
                // purpose A.
                if (purpose != null && program.Purpose != null &&
                    !string.Equals(AppPurposes.Normalize(program.Purpose), purpose,
                                   StringComparison.Ordinal))
                {
                    continue;
                }
                // A second match returns null immediately instead of picking one.
                if (match != null) return null;
                match = program;
            }
            return match;
        }

        /// <summary>
        /// Legacy name-map form. Only memos whose names are in <paramref name="restored"/>
        /// (a filtered registration) come across.
        /// </summary>
        public int ImportSidecar(string backupPath, IDictionary<string, string> restored)
        {
            // This overload does no Version or NewerFormat check and reads only the Memos map. A
            // version 2 file therefore contributes only its names held by a single program.
            string path = SidecarPath(backupPath);
            if (!File.Exists(path) || restored == null || restored.Count == 0) return 0;

            FileInfo info = new FileInfo(path);
            if (info.Length > 16 * 1024 * 1024)
            {
                throw new InvalidDataException("메모 파일이 너무 큽니다(16MB 초과).");
            }

            Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(
                File.ReadAllText(path, Encoding.UTF8));
            object schema;
            if (root == null || !root.TryGetValue("Schema", out schema) ||
                !string.Equals(Convert.ToString(schema), "PortableManager.ProgramMemos",
                               StringComparison.Ordinal))
            {
                throw new InvalidDataException("프로그램 메모 파일 형식이 아닙니다.");
            }
            object memosValue;
            IDictionary<string, object> memos =
                root.TryGetValue("Memos", out memosValue) ? memosValue as IDictionary<string, object> : null;
            // A file without a Memos object imports nothing and throws nothing.
            if (memos == null) return 0;

            int imported = 0;
            foreach (KeyValuePair<string, object> pair in memos)
            {
                string name = (pair.Key ?? "").Trim();
                if (name.Length == 0) continue;
                string engineId;
                // The lookup returns the engine id of the first matching name in the map's
                // enumeration order.
                if (!TryGetIgnoreCase(restored, name, out engineId)) continue;  // not in this registration
                // Never overwrite a memo the user already wrote here.
                if (Has(engineId, name)) continue;
                string text = Normalize(Convert.ToString(pair.Value));
                if (text.Trim().Length == 0) continue;
                // The key and Name use the sidecar's trimmed name and its casing, not the casing
                // of the restored map's key.
                _memos[AppKeys.For(engineId, name)] = new Entry
                {
                    Name = name,
                    Text = text,
                    UpdatedUtc = DateTime.UtcNow.ToString("o")
                };
                imported++;
            }
            if (imported > 0) Save();
            return imported;
        }

        /// <summary>
        /// Looks up the full key first, then the legacy name key. A legacy hit is moved to the full
        /// key and written straight away.
        /// </summary>
        private Entry Find(string engineId, string name)
        {
            Entry entry;
            string key = AppKeys.For(engineId, name);
            if (_memos.TryGetValue(key, out entry)) return entry;

            string nameKey = AppKeys.NameKey(name);
            // When both keys are equal, the first lookup already failed, so skipping here avoids a
            // pointless second lookup and a remove-then-re-add.
            if (nameKey != key && _memos.TryGetValue(nameKey, out entry))
            {
                _memos.Remove(nameKey);
                _memos[key] = entry;
                // Calls WriteFile rather than Save, so this migration does not raise Changed and
                // its write result is ignored.
                WriteFile();
                return entry;
            }
            return null;
        }

        /// <summary>
        /// Linear scan with trimmed keys, for maps whose own comparer may be case-sensitive. A null
        /// value comes back as "".
        /// </summary>
        private static bool TryGetIgnoreCase(IDictionary<string, string> map, string name, out string value)
        {
            foreach (KeyValuePair<string, string> pair in map)
            {
                if (string.Equals((pair.Key ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    value = pair.Value ?? "";
                    return true;
                }
            }
            value = "";
            return false;
        }

        private static string Normalize(string text)
        {
            // All line endings become CRLF. For example, "a\nb\rc\r\nd" becomes
            // "a\r\nb\r\nc\r\nd".
            string value = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
            // The cap applies after conversion, so each line break counts as two characters.
            if (value.Length > MaxLength) value = value.Substring(0, MaxLength);
            return value;
        }

        /// <summary>
        /// Any failure leaves the store empty with LoadFailed and _loadFailed set, instead of
        /// throwing out of the constructor.
        /// </summary>
        private void Load()
        {
            _memos.Clear();
            try
            {
                if (!File.Exists(_filePath)) return;
                // Transient IOException means only "in use" - retry is enough.
                string raw = null;
                // Reads at most four times, with three 150 ms pauses between them. The fourth
                // IOException is rethrown into the outer catch.
                for (int attempt = 1; raw == null; attempt++)
                {
                    try { raw = File.ReadAllText(_filePath, Encoding.UTF8); }
                    catch (IOException)
                    {
                        if (attempt >= 4) throw;
                        System.Threading.Thread.Sleep(150);
                    }
                }
                Dictionary<string, object> root = _json.Deserialize<Dictionary<string, object>>(raw);
                object versionValue;
                int schemaVersion;
                if (root != null &&
                    root.TryGetValue("Version", out versionValue) &&
                    int.TryParse(Convert.ToString(versionValue), out schemaVersion) &&
                    schemaVersion > 1)
                {
                    // Set before the memos are read, so the memos still load for display while
                    // every later write is refused.
                    NewerFormat = true;
                }
                if (root == null || !root.ContainsKey("Memos") ||
                    !(root["Memos"] is IDictionary<string, object>)) return;
                foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)root["Memos"])
                {
                    IDictionary<string, object> value = pair.Value as IDictionary<string, object>;
                    // Entries with a blank key, a non-object value or blank text are dropped on
                    // load.
                    if (value == null || string.IsNullOrWhiteSpace(pair.Key)) continue;
                    string text = Normalize(ConfigValue.String(value, "Text"));
                    if (text.Trim().Length == 0) continue;
                    _memos[pair.Key] = new Entry
                    {
                        Name = ConfigValue.String(value, "Name").Trim(),
                        Text = text,
                        UpdatedUtc = ConfigValue.String(value, "UpdatedUtc")
                    };
                }
            }
            catch (Exception ex)
            {
                // Never say the memos are gone when the file merely failed to load
                // (locked, AV-blocked): keep it aside before the first save replaces it.
                AppDiagnostics.LogException("MemoStore.Load", ex);
                // Memos loaded before the failure are discarded, so a partial read never leads to
                // a save of partial data.
                _memos.Clear();
                _loadFailed = true;
                // The public flag stays true for the rest of the instance's life, while
                // _loadFailed is cleared once the damaged file has been copied aside.
                LoadFailed = true;
            }
        }

        public bool LoadFailed { get; private set; }

        /// <summary>
        /// The on-disk file is a newer app's (version &gt; 1). Saving would silently
        /// downgrade it, so the store treats it as read-only.
        /// </summary>
        public bool NewerFormat { get; private set; }
        /// <summary>
        /// Consumed by WriteFile: while true, the first write first copies the existing file aside.
        /// </summary>
        private bool _loadFailed;

        /// <summary>
        /// Raises Changed after every write attempt, successful or not, and returns WriteFile's
        /// result.
        /// </summary>
        private bool Save()
        {
            bool wrote = WriteFile();
            EventHandler handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
            return wrote;
        }

        /// <summary>
        /// Fires after every accepted change (edits, renames, imports).
        /// </summary>
        public event EventHandler Changed;

        private bool WriteFile()
        {
            // Refused before touching the disk, so a newer file is never replaced with this
            // store's Version 1 layout.
            if (NewerFormat)
            {
                LastSaveFailed = true;
                AppDiagnostics.Log("MemoStore.Save: ui_memos.json is of a newer version - not written");
                return false;
            }
            try
            {
                if (_loadFailed)
                {
                    // Broken but present: keep its bytes before the first save replaces
                    // the whole file, so nothing is lost by writing over it.
                    try
                    {
                        // The copy name uses local time to the second. If a copy with that name
                        // already exists, no copy is made but the flag is still cleared.
                        string damaged = _filePath + ".damaged-"
                            + DateTime.Now.ToString("yyyyMMdd_HHmmss");
                        if (File.Exists(_filePath) && !File.Exists(damaged))
                            File.Copy(_filePath, damaged);
                        _loadFailed = false;
                    }
                    catch (Exception keep)
                    {
                        AppDiagnostics.LogException("MemoStore.KeepDamaged", keep);
                        // When the copy fails, the save is abandoned and _loadFailed stays set, so
                        // the next save tries the copy again.
                        LastSaveFailed = true;
                        return false;
                    }
                }
                Dictionary<string, object> memos = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, Entry> pair in _memos)
                {
                    memos[pair.Key] = new Dictionary<string, object>
                    {
                        { "Name", pair.Value.Name },
                        { "Text", pair.Value.Text },
                        { "UpdatedUtc", pair.Value.UpdatedUtc }
                    };
                }
                // Always written as Version 1, with the Memos map keyed by the store's own keys,
                // which is the layout Load reads.
                Dictionary<string, object> root = new Dictionary<string, object>
                {
                    { "Version", 1 },
                    { "Memos", memos }
                };
                WriteAtomic(_filePath, _json.Serialize(root));
                LastSaveFailed = false;
                return true;
            }
            catch (Exception ex)
            {
                LastSaveFailed = true;
                AppDiagnostics.LogException("MemoStore.Save", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a missing directory, writes the content to path plus ".tmp", then swaps that
        /// file into place.
        /// </summary>
        private static void WriteAtomic(string path, string content)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string temp = path + ".tmp";
            // UTF-8 without a byte order mark. A .tmp file left over from an earlier attempt is
            // overwritten.
            File.WriteAllText(temp, content, new UTF8Encoding(false));
            // File.Replace is used when the target exists and File.Move when it does not, since
            // Replace needs an existing destination. The null argument means no backup copy is
            // kept.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Name keeps the program's trimmed name for renames and display. UpdatedUtc is a
        /// round-trip "o" timestamp string kept as text.
        /// </summary>
        private sealed class Entry
        {
            public string Name = "";
            public string Text = "";
            public string UpdatedUtc = "";
        }
    }
}

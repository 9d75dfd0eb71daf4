/*
 * Reads a JSON "main DB" file named by a setting and turns its programs entries into a
 * name-to-version map wrapped in a MainDbSnapshot. Read sends the setting through ResolvePath
 * (environment expansion, base-relative resolution, syntax checks, a reparse-point walk and
 * final-path lookup), checks the path again for reparse points, reads the bytes under a size cap
 * with a before/after file stat comparison, parses them, and collects names and versions. Any
 * failure inside Read becomes a snapshot carrying the exception message instead of an exception.
 * HasChanged later compares a stored snapshot's length and write time with the file on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    /// <summary>Read-only snapshot inputs for main_*.json</summary>
    public static class MainDbReader
    {
        /// <summary>
        /// Compared with the file length before each read attempt, so an oversized file is never
        /// loaded into memory.
        /// </summary>
        private const long MaxBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Applied to the record count after a single-object programs value has been wrapped into
        /// the list.
        /// </summary>
        private const int MaxPrograms = 200000;
        /// <summary>
        /// Used only by FinalPath to get a handle for GetFinalPathNameByHandle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder buffer, uint length, uint flags);

        /// <summary>Read the main DB and build a name-to-version snapshot</summary>
        public static MainDbSnapshot Read(string setting, string baseDirectory)
        {
            // A null, empty or whitespace setting returns a snapshot with both flags false and no
            // data, without touching the file system.
            var raw = (setting ?? "").Trim();
            if (raw.Length == 0) return new MainDbSnapshot(setting, false, false, "", "", null, null, 0, DateTime.MinValue);
            // Starts as "" so the catch can still report whatever part of the path was resolved
            // before a failure.
            var path = "";

            try
            {
                path = ResolvePath(raw, baseDirectory);
                if (!File.Exists(path))
                    throw new FileNotFoundException("메인 DB 파일이 없습니다.");
                // Repeats the reparse-point walk on the resolved path now that the file is known
                // to exist.
                AssertNoReparsePoint(path);

                string text = null; long length = 0; DateTime modified = DateTime.MinValue;
                // At most two reads are tried, and the loop ends as soon as one produces text.
                for (var attempt = 1; attempt <= 2 && text == null; attempt++)
                {
                    var before = new FileInfo(path);
                    if (before.Length > MaxBytes) throw new IOException("메인 DB가 안전 한도(64 MB)를 초과했습니다.");
                    var bytes = File.ReadAllBytes(path);
                    var after = new FileInfo(path);
                    // If the size or write time moved during the read, the bytes are discarded;
                    // for example, a file that grows from 100 to 120 bytes mid-read gives
                    // after.Length 120 against 100 bytes read, so the second attempt runs.
                    if (after.Length != bytes.Length || after.LastWriteTimeUtc != before.LastWriteTimeUtc) continue;
                    // Skips a UTF-8 byte order mark so it does not reach the parser as text.
                    var start = bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf ? 3 : 0;
                    text = new UTF8Encoding(false).GetString(bytes, start, bytes.Length - start);
                    // Length and time come from the stat taken after the read, which matched the
                    // bytes just decoded.
                    length = after.Length;
                    modified = after.LastWriteTimeUtc;
                }
                // Reached only when both attempts saw the file change.
                if (text == null) throw new IOException("메인 DB가 읽는 동안 바뀌어 이번 확인에서는 쓰지 않았습니다.");

                // The serializer's default length cap is lifted because MaxBytes already bounds
                // the input size.
                var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 102 };
                var parsed = serializer.DeserializeObject(text);
                // Runs before any lookup because Member matches names ignoring case and returns
                // the first hit, so keys such as "programs" and "Programs" in one object would be
                // ambiguous.
                AssertNoCaseOnlyDuplicateKeys(parsed, 0);
                var root = parsed as IDictionary<string, object>;
                var programs = root == null ? null : Member(root, "programs");
                // HasMember is needed because Member also returns null for a present key whose
                // value is null; in that case the check passes and the result is an empty map.
                if (root == null || !HasMember(root, "programs")) throw new InvalidDataException("메인 DB에 programs 배열이 없습니다.");
                var records = new List<object>();
                // A single program may be stored as an object rather than a one-element array.
                if (programs is IList) foreach (var item in (IList)programs) records.Add(item);
                else if (programs != null) records.Add(programs);
                if (records.Count > MaxPrograms) throw new InvalidDataException("메인 DB의 programs 항목이 안전 한도(200,000개)를 초과했습니다.");
                // The map uses a case-insensitive comparer, and names are also lowered with
                // ToLowerInvariant before use as keys.
                var values = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                var duplicates = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
                foreach (var record in records)
                {
                    var row = record as IDictionary<string, object>;
                    // Entries that are not objects, or have no usable name, give an empty name and
                    // are skipped.
                    var name = Scalar(row == null ? null : Member(row, "name")).Trim();
                    if (name.Length == 0) continue;
                    var key = name.ToLowerInvariant();
                    if (duplicates.Contains(key)) continue;
                    // A repeated name removes the stored version and moves the key into
                    // duplicates, and the check above skips later copies. For "Foo", "foo", "FOO",
                    // the first is stored, the second removes it, and the third is skipped, so
                    // only duplicates holds the name.
                    if (values.ContainsKey(key)) { values.Remove(key); duplicates.Add(key); }
                    else values[key] = Scalar(row == null ? null : Member(row, "version")).Trim();
                }
                return new MainDbSnapshot(setting, true, true, path, "", values, duplicates, length, modified);
            }
            catch (Exception exception) { return new MainDbSnapshot(setting, true, false, path, exception.Message, null, null, 0, DateTime.MinValue); }
        }

        /// <summary>True when the configured main DB path resolves to an existing file</summary>
        public static bool FileExists(string setting, string baseDirectory)
        {
            var raw = (setting ?? "").Trim();
            if (raw.Length == 0) return false;
            // Resolution errors count as a missing file here instead of propagating.
            try { return File.Exists(ResolvePath(raw, baseDirectory)); }
            catch { return false; }
        }

        /// <summary>True when the current file identity differs from an accepted snapshot</summary>
        public static bool HasChanged(MainDbSnapshot snapshot)
        {
            // A null or unconfigured snapshot never reports a change.
            if (snapshot == null || !snapshot.Configured) return false;
            try
            {
                // A configured snapshot with no resolved path always reports a change, so the
                // caller will read again.
                if (string.IsNullOrEmpty(snapshot.Path)) return true;
                var file = new FileInfo(snapshot.Path);
                // A missing file counts as a change only if the snapshot had succeeded; a failed
                // snapshot of a missing file stays unchanged.
                if (!file.Exists) return snapshot.Ok;
                // A failed snapshot whose file now exists always counts as changed.
                return !snapshot.Ok || file.Length != snapshot.Length || file.LastWriteTimeUtc != snapshot.WriteTimeUtc;
            }
            catch { return true; }
        }

        /// <summary>Resolve a possibly env-annotated, possibly relative main-DB path.</summary>
        internal static string ResolvePath(string setting, string baseDirectory)
        {
            // Variables are expanded first so the checks below apply to the text that will
            // actually be used.
            var value = Environment.ExpandEnvironmentVariables(setting.Trim());
            if (value.IndexOf('\0') >= 0) throw new ArgumentException("경로에 NUL 문자가 포함되어 있습니다.");
            if (value.IndexOfAny(new[] { '*', '?' }) >= 0) throw new ArgumentException("경로에는 와일드카드를 사용할 수 없습니다: " + setting);
            // Rejects device-namespace prefixes such as \\.\ and \\?\ and their forward-slash
            // forms.
            if (Regex.IsMatch(value, @"^(\\\\[\.\?]\\|//[\./\?]/)")) throw new ArgumentException("장치 경로는 사용할 수 없습니다: " + setting);
            // Rejects drive-relative forms like "C:foo", which depend on the current directory of
            // that drive.
            if (Regex.IsMatch(value, @"^[A-Za-z]:[^\\/]")) throw new ArgumentException("드라이브 상대 경로는 사용할 수 없습니다: " + setting);
            // Rejects a single leading separator but lets a double one through, so UNC paths like
            // \\server\share pass.
            if (Regex.IsMatch(value, @"^[\\/](?![\\/])")) throw new ArgumentException("현재 드라이브 기준 경로는 사용할 수 없습니다: " + setting);
            // The drive colon is removed first so that any remaining colon, such as an alternate
            // data stream suffix, is rejected by the next check.
            var rest = Regex.IsMatch(value, @"^[A-Za-z]:") ? value.Substring(2) : value;
            if (Regex.IsMatch(rest, "[:<>\"|\\x00-\\x1F]")) throw new ArgumentException("경로에 Windows에서 허용되지 않는 문자 또는 대체 데이터 스트림 구문이 있습니다: " + setting);
            string full;
            try
            {
                // A relative setting is joined onto the expanded, fully qualified base directory;
                // a blank base is an error.
                if (!Path.IsPathRooted(value)) { if (string.IsNullOrWhiteSpace(baseDirectory)) throw new ArgumentException("상대 경로의 기준 폴더가 없습니다: " + setting); value = Path.Combine(Path.GetFullPath(Environment.ExpandEnvironmentVariables(baseDirectory.Trim())), value); }
                full = Path.GetFullPath(value);
                full = ResolveExistingPath(full);
            }
            catch (Exception exception) { throw new ArgumentException("올바르지 않거나 안전하게 확인할 수 없는 경로입니다: " + setting + " (" + exception.Message + ")"); }
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("경로의 루트를 확인할 수 없습니다: " + setting);
            // Trailing separators are dropped except when the path is only a root such as "C:\".
            if (full.Length > root.Length) full = full.TrimEnd('\\', '/');
            // Segments are checked on the canonical path, after GetFullPath has already collapsed
            // "." and ".." parts.
            if (full.Length > root.Length)
                foreach (var segment in full.Substring(root.Length).Trim('\\', '/').Split(new[] { '\\', '/' }, StringSplitOptions.None))
                    ValidatePathSegment(segment, "전체 경로");
            return full;
        }

        /// <summary>Validate one complete path segment.</summary>

        private static void ValidatePathSegment(string segment, string purpose)
        {
            // An empty segment here comes from doubled separators in the resolved path.
            if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == "..") throw new ArgumentException(purpose + " 경로에 빈 구간, '.' 또는 '..'를 사용할 수 없습니다.");
            foreach (var c in segment) if (c < ' ') throw new ArgumentException(purpose + " 경로에 제어 문자를 사용할 수 없습니다: " + segment);
            // Trailing dots and spaces are refused as well as the listed characters.
            if (segment.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }) >= 0 || segment.EndsWith(".", StringComparison.Ordinal) || segment.EndsWith(" ", StringComparison.Ordinal))
                throw new ArgumentException(purpose + " 경로에 Windows에서 허용되지 않는 문자가 있습니다: " + segment);
            // Matches reserved device names case-insensitively, with or without an extension,
            // including superscript-digit variants; for example "nul.txt" and "COM¹" are refused.
            if (Regex.IsMatch(segment, @"^(?i:CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM(?:[1-9¹²³])|LPT(?:[1-9¹²³]))(?:\..*)?$"))
                throw new ArgumentException(purpose + " 경로에 Windows 예약 이름을 사용할 수 없습니다: " + segment);
            if (segment.Length > 255) throw new ArgumentException(purpose + " 경로 구성 요소가 NTFS 안전 한도(255자)를 초과합니다.");
        }

        /// <summary>
        /// Walks from the root one segment at a time and stops at the first missing component, so a
        /// tail that does not yet exist is not examined.
        /// </summary>
        private static void AssertNoReparsePoint(string path)
        {
            var root = Path.GetPathRoot(path);
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("경로의 루트를 확인할 수 없습니다: " + path);
            if (!Exists(root)) return;
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + root);
            var relative = path.Substring(root.Length).Trim('\\', '/');
            if (string.IsNullOrWhiteSpace(relative)) return;
            var segments = relative.Split(new[] { '\\', '/' }, StringSplitOptions.None);
            var current = root;
            for (var i = 0; i < segments.Length; i++)
            {
                current = Path.Combine(current, segments[i]);
                if (!Exists(current)) return;
                var attributes = File.GetAttributes(current);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + current);
                if ((attributes & FileAttributes.Directory) == 0 && i < segments.Length - 1) throw new IOException("경로의 중간 구간이 폴더가 아닌 파일입니다: " + current);
            }
        }
        /// <summary>
        /// Any exception from the existence checks is treated as "does not exist".
        /// </summary>
        private static bool Exists(string path) { try { return Directory.Exists(path) || File.Exists(path); } catch { return false; } }

        /// <summary>Resolve an extended normal `C:\...` or legacy UNC final path.</summary>
        private static string ResolveExistingPath(string fullPath)
        {
            // Finds the deepest existing prefix and asks Windows for its final path, then appends
            // the missing segments. For C:\Data\new\main.json where only C:\Data exists,
            // existingCount is 1, and new and main.json are added to the final form of C:\Data.
            var full = Path.GetFullPath(fullPath);
            var root = Path.GetPathRoot(full);
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("경로의 루트를 확인할 수 없습니다: " + fullPath);
            var relative = full.Substring(root.Length).Trim('\\', '/');
            var segments = string.IsNullOrWhiteSpace(relative) ? new string[0] : relative.Split(new[] { '\\', '/' }, StringSplitOptions.None);
            // If even the root is missing, use full as a lexical name.
            if (!Exists(root)) return full;
            var existing = root;
            var existingCount = 0;
            try { if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + root); }
            catch { if (Exists(root)) throw; return full; }
            for (var i = 0; i < segments.Length; i++)
            {
                var next = Path.Combine(existing, segments[i]);
                // The walk stops at the first missing component, leaving existing on the deepest
                // real prefix.
                if (!Exists(next)) break;
                var attributes = File.GetAttributes(next);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("재분석 지점(심볼릭 링크/정션)을 경로로 사용할 수 없습니다: " + next);
                if ((attributes & FileAttributes.Directory) == 0 && i < segments.Length - 1) throw new IOException("경로의 중간 구간이 폴더가 아닌 파일입니다: " + next);
                existing = next;
                existingCount = i + 1;
            }
            // Off Windows the kernel32 calls do not exist; the walk above already refused links, so
            // the full path is the answer.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return full;
            string finalPath;
            try { finalPath = FinalPath(existing); }
            catch { if (Exists(existing)) throw; return full; }
            for (var i = existingCount; i < segments.Length; i++) finalPath = Path.Combine(finalPath, segments[i]);
            return Path.GetFullPath(finalPath);
        }

        private static string FinalPath(string path)
        {
            // The handle is opened with zero access rights only to query its name, and the using
            // block closes it.
            using (var handle = CreateFile(path, 0, 0x00000007, IntPtr.Zero, 0x00000003, 0x02000000, IntPtr.Zero))
            {
                if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
                var text = new StringBuilder(32768);
                var length = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0);
                if (length == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
                // If the returned length does not fit the buffer, it is the size needed, so one
                // retry uses that size plus one.
                if (length >= text.Capacity) { text = new StringBuilder((int)length + 1); length = GetFinalPathNameByHandle(handle, text, (uint)text.Capacity, 0); if (length == 0 || length >= text.Capacity) throw new Win32Exception(Marshal.GetLastWin32Error()); }
                var value = text.ToString();
                // "\\?\UNC\server\share" becomes "\\server\share" so the result is a legacy UNC
                // path.
                if (value.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) return "\\\\" + value.Substring(8);
                // The plain "\\?\" prefix is stripped to give a normal drive path.
                if (value.StartsWith("\\\\?\\", StringComparison.OrdinalIgnoreCase)) return value.Substring(4);
                return value;
            }
        }

        /// <summary>
        /// Recurses through both objects and arrays; a depth above 256 stops the walk.
        /// </summary>
        private static void AssertNoCaseOnlyDuplicateKeys(object node, int depth)
        {
            if (depth > 256) throw new InvalidDataException("메인 DB JSON의 중첩이 너무 깊습니다.");
            // Reject keys whose only difference is case.
            var map = node as IDictionary<string, object>;
            if (map != null)
            {
                // A new set is made for each object, so the same key in sibling objects is
                // allowed, but {"Name":1,"name":2} in one object throws.
                var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pair in map)
                {
                    if (!keys.Add(pair.Key)) throw new InvalidDataException("메인 DB JSON에 대소문자만 다른 같은 이름의 항목이 있습니다: " + pair.Key);
                    AssertNoCaseOnlyDuplicateKeys(pair.Value, depth + 1);
                }
                return;
            }
            var list = node as IList;
            if (list != null) foreach (var value in list) AssertNoCaseOnlyDuplicateKeys(value, depth + 1);
        }

        private static bool HasMember(IDictionary<string, object> map, string name)
        { foreach (var key in map.Keys) if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        private static object Member(IDictionary<string, object> map, string name)
        { foreach (var pair in map) if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) return pair.Value; return null; }

        // Mirror PowerShell-style string conversion for scalar fields.
        private static string Scalar(object value)
        {
            // Lists flatten: empty gives "", one element recurses, and more are joined with
            // spaces, so [1,"a",[2]] gives "1 a System.Object[]".
            var list = value as IList;
            if (list != null)
            {
                if (list.Count == 0) return "";
                if (list.Count == 1) return Scalar(list[0]);
                var parts = new List<string>();
                foreach (var item in list) parts.Add(Inner(item));
                return string.Join(" ", parts.ToArray());
            }
            var map = value as IDictionary<string, object>;
            if (map != null)
            {
                // Objects render as "@{key=value; ...}", so {"a":1,"b":true} gives "@{a=1;
                // b=True}" and an empty object gives "".
                if (map.Count == 0) return "";
                var parts = new List<string>();
                foreach (var pair in map) parts.Add(pair.Key + "=" + Inner(pair.Value));
                return "@{" + string.Join("; ", parts.ToArray()) + "}";
            }
            return Inner(value);
        }

        private static string Inner(object value)
        {
            if (value == null) return "";
            if (value is string) return (string)value;
            if (value is bool) return ((bool)value) ? "True" : "False";
            // Objects nested inside a list or object render as "", while nested lists render as
            // the fixed text "System.Object[]".
            if (value is IDictionary<string, object>) return "";
            if (value is IList) return "System.Object[]";
            // Decimals are formatted with the invariant culture and keep their scale, so 1.50m
            // gives "1.50".
            if (value is decimal) return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}

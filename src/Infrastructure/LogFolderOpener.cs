/*
 * Opens the log folder for the log button, and holds the result of one main DB read. Remember
 * caches a rooted LogDir, the raw LogDirSetting and the current ProjectRoot from an engine
 * response, all under one lock. OpenAsync first tries that cached folder directly, but only while
 * the root is unchanged, runtime/config.json still has the same Settings.LogDir text, and no
 * existing path component is a reparse point. Otherwise it sends "openLogFolder" to the engine,
 * remembers that response and opens the LogDir it returns. Outcomes come back as message strings,
 * and MainDbSnapshot.Lookup turns a program name into a version or a reason.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// 로그 열기 단추.
    /// 설정이 정상일 때만 이전 LogDir를 직접 열고, 불명확하면 엔진 열기로 넘깁니다.
    /// </summary>
    internal static class LogFolderOpener
    {
        /// <summary>
        /// OpenFolder returns this prefix followed by the path when the shell open call does not
        /// throw.
        /// </summary>
        internal const string RequestedPrefix = "로그 폴더 열기를 요청했습니다: ";

        /// <summary>
        /// Guards the three _known fields so they are always read and written together.
        /// </summary>
        private static readonly object Gate = new object();
        private static string _knownPath = "";
        /// <summary>
        /// Null means nothing is remembered; "" means the response had the key with a null value.
        /// </summary>
        private static string _knownSetting;
        private static string _knownRoot = "";

        /// <summary>설정 파일을 읽는 프로젝트 루트.</summary>
        internal static string ProjectRoot { get; set; }

        /// <summary>마지막 요청이 어느 경로로 갔는지.</summary>
        internal static string LastWay { get; private set; }

        /// <summary>진단 응답에서 확인한 로그 폴더만 직접 열 수 있게 기억합니다.</summary>
        internal static void Remember(System.Collections.Generic.IDictionary<string, object> data)
        {
            var path = EngineData.String(data, "LogDir", "");
            object rawSetting = null;
            // The key only has to be present: a null LogDirSetting still counts, but a missing key
            // clears the cache.
            var hasSetting = data != null && data.TryGetValue("LogDirSetting", out rawSetting);
            lock (Gate)
            {
                // Any failed condition clears an older remembered value instead of leaving it in
                // place.
                if (path.Length == 0 || !hasSetting || !Path.IsPathRooted(path)
                    || string.IsNullOrEmpty(ProjectRoot))
                {
                    _knownPath = "";
                    _knownSetting = null;
                    _knownRoot = "";
                    return;
                }
                _knownPath = path;
                // A null setting is stored as "", which is also what CurrentLogDirSetting returns
                // for a null or missing LogDir, so the two compare equal.
                _knownSetting = rawSetting == null ? "" : Convert.ToString(rawSetting);
                // The root is captured here, so a later change of ProjectRoot makes TryOpenKnown
                // decline.
                _knownRoot = ProjectRoot;
            }
        }

        internal static void Forget()
        {
            lock (Gate)
            {
                _knownPath = "";
                _knownSetting = null;
                _knownRoot = "";
            }
        }

        internal static string KnownPath
        {
            get { lock (Gate) return _knownPath; }
        }

        internal static async Task<string> OpenAsync(IUpdaterEngine engine)
        {
            // Null means the direct path declined; any other value is OpenFolder's message, which
            // may itself be a failure.
            var direct = TryOpenKnown();
            if (direct != null)
            {
                LastWay = "Direct";
                return direct;
            }

            // Set before the engine call, so it reads "Engine" even when the engine is null or
            // fails.
            LastWay = "Engine";
            if (engine == null) return "로그 폴더를 열 수 없습니다: 엔진이 없습니다.";
            var response = await engine.ExecuteAsync(new EngineRequest
            {
                Action = "openLogFolder"
            }, CancellationToken.None);
            if (response == null) return "로그 폴더 열기 실패: 엔진이 응답하지 않았습니다.";
            if (!response.Success) return "로그 폴더 열기 실패: " + response.Message;
            // Remembering first lets the next click go direct; a response without a usable LogDir
            // clears the cache.
            Remember(response.Data);
            return OpenFolder(EngineData.String(response.Data, "LogDir", ""));
        }

        /// <summary>직접 열기는 직전 진단으로 확인된 값과 지금 config.json이 일치할 때만 씁니다.</summary>
        private static string TryOpenKnown()
        {
            // Copied under the lock so all three values match; the file checks below run outside
            // it.
            string path, setting, root;
            lock (Gate)
            {
                path = _knownPath;
                setting = _knownSetting;
                root = _knownRoot;
            }
            // The root comparison ignores case, so C:\App and c:\app match.
            if (path.Length == 0 || setting == null || string.IsNullOrEmpty(root)
                || !string.Equals(root, ProjectRoot, StringComparison.OrdinalIgnoreCase)) return null;
            try
            {
                var current = CurrentLogDirSetting(root);
                // Null means config.json is missing. The setting text must match exactly, so
                // "logs" and "Logs" differ.
                if (current == null || !string.Equals(current, setting, StringComparison.Ordinal))
                {
                    Forget();
                    return null;
                }
                if (!Path.IsPathRooted(path) || ReparsePointIn(path))
                {
                    Forget();
                    return null;
                }
                // A file at the folder's path makes this decline. Otherwise the folder is created,
                // then checked again for existence and a reparse point.
                if (!Directory.Exists(path))
                {
                    if (File.Exists(path))
                    {
                        Forget();
                        return null;
                    }
                    Directory.CreateDirectory(path);
                    if (!Directory.Exists(path) || ReparsePointIn(path))
                    {
                        Forget();
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                Forget();
                return null;
            }
            return OpenFolder(path);
        }

        private static string CurrentLogDirSetting(string root)
        {
            var configPath = Path.Combine(root, "runtime", "config.json");
            // Returns null when there is no file, and "" when the file has no Settings object or
            // no non-null LogDir.
            if (!File.Exists(configPath)) return null;
            // Raises the serializer's length limit so a large config file still deserializes.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var config = json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                File.ReadAllText(configPath, Encoding.UTF8));
            object settings;
            if (config == null || !config.TryGetValue("Settings", out settings)) return "";
            var raw = settings as System.Collections.Generic.IDictionary<string, object>;
            object value;
            if (raw == null || !raw.TryGetValue("LogDir", out value) || value == null) return "";
            // Non-string values become text; a number 5 gives "5".
            return Convert.ToString(value);
        }

        /// <summary>경로의 존재하는 각 구성 요소와 마지막 파일 자체에 ReparsePoint 표시만 읽습니다.</summary>
        private static bool ReparsePointIn(string path)
        {
            // Walks upward, for example C:\a\b and then C:\a. It stops when only the root C:\ is
            // left, so the drive root is not checked.
            var full = Path.GetFullPath(path);
            var root = Path.GetPathRoot(full) ?? "";
            var current = full;
            while (!string.IsNullOrEmpty(current) && current.Length > root.Length)
            {
                // Components that do not exist are skipped, because GetAttributes would throw on
                // them.
                if (Directory.Exists(current) || File.Exists(current))
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint)
                        == FileAttributes.ReparsePoint) return true;
                }
                current = Path.GetDirectoryName(current);
            }
            return false;
        }

        internal static string OpenFolder(string path)
        {
            // Checks run in order (empty, not rooted, missing), and each gives its own message.
            if (string.IsNullOrWhiteSpace(path))
            {
                return "로그 폴더 열기 실패: 엔진이 로그 폴더 경로를 알려 주지 않았습니다.";
            }
            if (!Path.IsPathRooted(path))
            {
                return "로그 폴더 열기 실패: 로그 폴더 경로가 전체 경로가 아닙니다: "
                    + path;
            }
            if (!Directory.Exists(path))
            {
                return "로그 폴더 열기 실패: 폴더가 없습니다: " + path;
            }
            try
            {
                // Calls through the ShellOpen delegate rather than OpenWithShell, so a replacement
                // delegate applies here.
                ShellOpen(path);
            }
            catch (Exception error)
            {
                // A failed shell open becomes a message that includes the path; it is not
                // rethrown.
                return "로그 폴더를 열지 못했습니다: " + error.Message + " (" + path + ")";
            }
            return RequestedPrefix + path;
        }

        /// <summary>셸 열기로 탐색기 창에서 폴더를 엽니다.</summary>
        private static void OpenWithShell(string path)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                Verb = "open"
            };
            // Off Windows, Mono's shell execute would hand the path to xdg-open, but Debian's Mono 6.8
            // never runs it, so xdg-open is run here by name.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                startInfo = new ProcessStartInfo("xdg-open", "\"" + path + "\"") { UseShellExecute = false };
            }
            // The returned Process is disposed at once, so nothing waits for the window or keeps
            // its handle.
            using (Process.Start(startInfo))
            {
            }
        }

        /// <summary>폴더를 여는 도구. 교체할 수 있습니다.</summary>
        internal static Action<string> ShellOpen = OpenWithShell;
    }

    /// <summary>마지막 메인 DB 읽기 결과입니다.</summary>
    public sealed class MainDbSnapshot
    {
        /// <summary>
        /// Lookup trims and lowercases names with invariant rules before searching; the empty
        /// defaults compare by current culture and ignore case.
        /// </summary>
        private readonly Dictionary<string, string> _versions;
        private readonly HashSet<string> _duplicates;

        /// <summary>
        /// Null strings become "" and null collections become empty ones, so Lookup never meets
        /// null.
        /// </summary>
        internal MainDbSnapshot(string setting, bool configured, bool ok, string path, string error,
            Dictionary<string, string> versions, HashSet<string> duplicates, long length,
            DateTime writeTimeUtc)
        {
            Setting = setting ?? "";
            Configured = configured;
            Ok = ok;
            Path = path ?? "";
            Error = error ?? "";
            _versions = versions ?? new Dictionary<string, string>(
                StringComparer.CurrentCultureIgnoreCase);
            _duplicates = duplicates ?? new HashSet<string>(
                StringComparer.CurrentCultureIgnoreCase);
            Length = length;
            WriteTimeUtc = writeTimeUtc;
        }

        public string Setting { get; private set; }

        public bool Configured { get; private set; }

        public bool Ok { get; private set; }

        public string Path { get; private set; }

        public string Error { get; private set; }

        public long Length { get; private set; }

        public DateTime WriteTimeUtc { get; private set; }

        public int ProgramCount
        {
            // The two counts are simply added, so 10 versions and 2 duplicate names give 12.
            get { return _versions.Count + _duplicates.Count; }
        }

        /// <summary>이름으로 메인 DB 버전 또는 사용할 수 없는 이유를 내놓습니다.</summary>
        public MainDbValue Lookup(string name)
        {
            // Not configured gives an empty version and an empty reason. An unread DB gives its
            // error. A duplicate name wins over a stored version.
            if (!Configured)
            {
                return new MainDbValue("", "");
            }
            if (!Ok)
            {
                return new MainDbValue("", "메인 DB를 읽지 못했습니다: " + Error);
            }
            // For example, "  Foo " becomes "foo".
            var key = (name ?? "").Trim().ToLowerInvariant();
            if (_duplicates.Contains(key))
            {
                return new MainDbValue("", "메인 DB에 같은 이름이 여러 개 있습니다.");
            }
            string version;
            if (!_versions.TryGetValue(key, out version))
            {
                return new MainDbValue("", "메인 DB에 같은 이름이 없습니다.");
            }
            // The name exists but its stored version is null or empty.
            if (string.IsNullOrEmpty(version))
            {
                return new MainDbValue("", "메인 DB의 이 프로그램에 버전 값이 없습니다.");
            }
            return new MainDbValue(version, "");
        }
    }

    /// <summary>
    /// An empty Version means no usable version; Reason is empty both on success and when no DB is
    /// configured.
    /// </summary>
    public struct MainDbValue
    {
        public MainDbValue(string version, string reason)
            : this()
        {
            Version = version ?? "";
            Reason = reason ?? "";
        }

        public string Version { get; private set; }

        public string Reason { get; private set; }
    }
}

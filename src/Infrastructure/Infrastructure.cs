/*
 * Provides the UI's shared support code: a file logger with optional performance timings, a lazily
 * loaded window icon, and the model and lookup tables for apps.json entries.
 * AppDiagnostics.Initialize must run before anything is logged; until then, or if it fails, Log
 * does nothing. AppIcon reads the exe's own Win32 icon resources through kernel32 and rebuilds an
 * .ico stream from them, falling back to other icons. AppItem wraps one apps.json dictionary and
 * derives its purpose, managed state, status and key through AppPurposes, AppStates, AppKeys and
 * AppStatusInfo. AppStatusInfo turns the stored status text into the AppStatus enum, labels and a
 * sort rank.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace PortableManager.App.Infrastructure
{
    internal static class AppDiagnostics
    {
        /// <summary>
        /// Serializes appends so lines from different threads do not interleave within the log
        /// file.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Null until Initialize runs and empty if Initialize failed. Log treats both as logging
        /// switched off.
        /// </summary>
        private static string _logPath;

        public static string LogPath
        {
            get { return _logPath ?? ""; }
        }

        // UI performance logging — off by default. Enabled when PORTABLE_MANAGER_UI_PERF=1 is set;
        // the timings go to the same log file as everything else.
        private static readonly bool PerfOn = string.Equals(Environment.GetEnvironmentVariable("PORTABLE_MANAGER_UI_PERF"), "1", StringComparison.Ordinal);
        /// <summary>
        /// A shared clock for PERF milestones; it starts when this class's static fields are
        /// initialized.
        /// </summary>
        private static readonly Stopwatch ProcessClock = Stopwatch.StartNew();
        private static bool _firstPaintLogged;

        public static bool PerfEnabled
        {
            get { return PerfOn; }
        }

        // Log a milestone timestamped as ms since process start.
        public static void Perf(string name)
        {
            if (!PerfOn) return;
            Log("PERF " + name + " t=" + ProcessClock.ElapsedMilliseconds);
        }

        // Log the first paint, measured from process start, exactly once.
        public static void PerfFirstPaint()
        {
            // The flag is set before logging, so every paint callback after the first returns
            // early.
            if (!PerfOn || _firstPaintLogged) return;
            _firstPaintLogged = true;
            Perf("first-paint");
        }

        // Time one occurrence of an operation. Returns null when PERF is off, so the
        // caller's only added cost is one field read + one null check.
        public static Stopwatch PerfStart()
        {
            return PerfOn ? Stopwatch.StartNew() : null;
        }

        public static void PerfEnd(string name, Stopwatch stopwatch)
        {
            if (!PerfOn || stopwatch == null) return;
            stopwatch.Stop();
            // Invariant culture keeps the decimal point a '.' in any locale, so a 12.34 ms
            // operation logs as 12.3ms.
            Log("PERF " + name + " " + stopwatch.Elapsed.TotalMilliseconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "ms");
        }

        public static void Initialize(string baseDirectory)
        {
            // Any failure, such as an unwritable folder, leaves the path empty. That switches
            // logging off for the rest of the run instead of throwing to the caller.
            try
            {
                string logDir = Path.Combine(baseDirectory, "logs");
                Directory.CreateDirectory(logDir);
                // The file name comes from the local start time to the second, so each start gets
                // its own log unless two starts fall in the same second.
                _logPath = Path.Combine(logDir, "CSharpUI_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log");
                Log("APP_START");
                Log("BaseDirectory=" + baseDirectory);
                Log("CLR=" + Environment.Version);
                Log("OS=" + Environment.OSVersion.VersionString);
                Log("64BitProcess=" + Environment.Is64BitProcess);
            }
            catch { _logPath = ""; }
        }

        public static void Log(string message)
        {
            // Messages are dropped silently while logging is off.
            if (string.IsNullOrWhiteSpace(_logPath)) return;
            try
            {
                lock (SyncRoot)
                {
                    // Each call opens, appends and closes the file, prefixing the line with a
                    // local time to the millisecond. Write errors are swallowed, so logging does
                    // not throw.
                    File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + (message ?? "") + Environment.NewLine, new UTF8Encoding(true));
                }
            }
            catch { }
        }

        /// <summary>
        /// Logs BEGIN and returns a running stopwatch. The caller hands it to EndOperation with the
        /// same name, which logs END with the elapsed milliseconds.
        /// </summary>
        public static Stopwatch StartOperation(string name)
        {
            Log("BEGIN " + name);
            return Stopwatch.StartNew();
        }

        public static void EndOperation(string name, Stopwatch stopwatch)
        {
            // A null stopwatch is ignored, so nothing is logged and nothing throws.
            if (stopwatch == null) return;
            stopwatch.Stop();
            Log("END " + name + " " + stopwatch.ElapsedMilliseconds + "ms");
        }

        public static void LogException(string source, Exception exception)
        {
            if (exception == null)
            {
                Log("EXCEPTION " + source + " <null>");
                return;
            }
            // Exception.ToString carries the type, message, inner exceptions and stack trace onto
            // the following lines.
            Log("EXCEPTION " + source + Environment.NewLine + exception.ToString());
        }
    }

    internal static class AppIcon
    {
        /// <summary>
        /// Win32 resource type IDs for single icon images and for the group directory that lists
        /// them. The value 14 of RT_GROUP_ICON is also used below as the byte size of one group
        /// entry.
        /// </summary>
        private const int RT_ICON = 3;
        private const int RT_GROUP_ICON = 14;
        /// <summary>
        /// The callback shape EnumResourceNames calls per resource name; returning false stops the
        /// enumeration.
        /// </summary>
        private delegate bool EnumResNameProc(IntPtr module, IntPtr type, IntPtr name, IntPtr param);
        private static readonly object Gate = new object();
        private static Icon _icon;
        /// <summary>
        /// Set on the first Get, so later calls return the cached result, fallback icons included,
        /// without retrying.
        /// </summary>
        private static bool _tried;

        // Name of the source the icon resolved from — Get() is lazy, so callers should force
        // Get() before reading this.
        internal static string Source { get; private set; }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindResource(IntPtr module, IntPtr name, IntPtr type);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadResource(IntPtr module, IntPtr resource);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr data);

        [DllImport("kernel32.dll")]
        private static extern uint SizeofResource(IntPtr module, IntPtr resource);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumResourceNames(IntPtr module, IntPtr type, EnumResNameProc callback, IntPtr param);

        public static Icon Get()
        {
            // The lock makes the first load happen once, even when several forms ask for the icon
            // at the same time.
            lock (Gate)
            {
                if (_tried) return _icon;
                // Marked before loading, so every later call returns whatever this attempt
                // produced.
                _tried = true;
                // The icon is embedded into this exe as its Win32 icon resource: read it straight
                // back out rather than opening an .ico file from disk.
                try
                {
                    _icon = FromOwnResource();
                    if (_icon != null)
                    {
                        Source = "Resource";
                        AppDiagnostics.Log("APP_ICON resource " + _icon.Width + "x" + _icon.Height);
                    }
                }
                catch (Exception exception)
                {
                    // A failed resource read is only logged; the associated-icon fallback is tried
                    // next.
                    AppDiagnostics.Log("APP_ICON resource read failed: " + exception.GetType().Name + " " + exception.Message);
                }
                // Next fallback: the exe's own associated icon.
                if (_icon == null)
                {
                    try
                    {
                        _icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                        if (_icon != null)
                        {
                            Source = "Associated";
                            AppDiagnostics.Log("APP_ICON from the exe's associated icon (no icon resource read)");
                        }
                    }
                    catch (Exception exception)
                    {
                        AppDiagnostics.Log("APP_ICON associated icon failed: " + exception.GetType().Name + " " + exception.Message);
                    }
                }
                if (_icon == null)
                {
                    // The last resort, so Get always ends with a non-null icon.
                    _icon = SystemIcons.Application;
                    Source = "System";
                    AppDiagnostics.Log("APP_ICON system application icon used");
                }
                return _icon;
            }
        }

        public static void ApplyTo(Form form)
        {
            if (form == null) return;
            // A failure while loading or assigning is logged, and the form keeps its current icon.
            try { form.Icon = Get(); }
            catch (Exception exception)
            {
                AppDiagnostics.Log("APP_ICON apply failed: " + exception.GetType().Name + " " + exception.Message);
            }
        }

        private static Icon FromOwnResource()
        {
            // A null name yields the handle of the exe that started the process.
            IntPtr module = GetModuleHandle(null);
            if (module == IntPtr.Zero) return null;
            IntPtr groupName = IntPtr.Zero;
            // Records the first group icon name and returns false so the enumeration stops there.
            EnumResNameProc proc = delegate(IntPtr m, IntPtr type, IntPtr name, IntPtr param)
            {
                groupName = name;
                return false;
            };
            EnumResourceNames(module, new IntPtr(RT_GROUP_ICON), proc, IntPtr.Zero);
            // Keeps the delegate reachable until the native enumeration has returned, so the
            // collector cannot free it while native code may still call it.
            GC.KeepAlive(proc);
            if (groupName == IntPtr.Zero) return null;
            byte[] groupData = ReadResource(module, groupName, RT_GROUP_ICON);
            if (groupData == null || groupData.Length < 6) return null;
            // The group header is 6 bytes, with the image count at offset 4, followed by 14-byte
            // entries. All entries must be present: for example, 3 images need at least 6 + 42 =
            // 48 bytes.
            int count = BitConverter.ToUInt16(groupData, 4);
            if (count == 0 || groupData.Length < 6 + (count * RT_GROUP_ICON)) return null;
            byte[][] images = new byte[count][];
            for (int i = 0; i < count; i++)
            {
                // Each group entry keeps the RT_ICON resource ID in its last two bytes, at offset
                // 12. Any unreadable image aborts the whole load with null.
                int id = BitConverter.ToUInt16(groupData, 6 + (i * RT_GROUP_ICON) + 12);
                images[i] = ReadResource(module, new IntPtr(id), RT_ICON);
                if (images[i] == null) return null;
            }
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                // Reassemble a complete .ico file in memory: header, then one directory entry
                // per image (the first 12 bytes of the group entry followed by the image's file
                // offset), then the embedded RT_ICON images themselves.
                writer.Write((ushort)0);
                // Reserved 0, type 1 (icon) and then the image count, mirroring the group header.
                writer.Write((ushort)1);
                writer.Write((ushort)count);
                // An .ico directory entry is 16 bytes, so image data starts after the 6-byte
                // header and all the entries. With 2 images, the first image sits at 38 and the
                // second at 38 plus the first image's length.
                int offset = 6 + (count * 16);
                for (int i = 0; i < count; i++)
                {
                    // Copies the 12 bytes both formats share (size, colours, planes, bit depth,
                    // byte count). A 4-byte file offset then takes the place of the group entry's
                    // 2-byte ID.
                    writer.Write(groupData, 6 + (i * RT_GROUP_ICON), 12);
                    writer.Write(offset);
                    offset += images[i].Length;
                }
                for (int i = 0; i < count; i++) writer.Write(images[i]);
                writer.Flush();
                // Rewinds the stream so the Icon constructor reads the rebuilt file from its
                // start.
                stream.Position = 0;
                return new Icon(stream);
            }
        }

        /// <summary>
        /// Looks up, loads and locks a resource, then copies its bytes into a managed array.
        /// Returns null if any handle is zero or the size is 0.
        /// </summary>
        private static byte[] ReadResource(IntPtr module, IntPtr name, int type)
        {
            IntPtr resource = FindResource(module, name, new IntPtr(type));
            if (resource == IntPtr.Zero) return null;
            uint size = SizeofResource(module, resource);
            IntPtr global = LoadResource(module, resource);
            if (global == IntPtr.Zero || size == 0) return null;
            IntPtr locked = LockResource(global);
            if (locked == IntPtr.Zero) return null;
            byte[] data = new byte[size];
            Marshal.Copy(locked, data, 0, (int)size);
            return data;
        }
    }

    /// <summary>One decoded entry of apps.json, with the manager-result overlay folded in.</summary>
    public sealed class AppItem
    {
        public int Index { get; set; }                       // position in apps.json
        public int Order { get; set; }
        public string Name { get; set; }
        public string EngineId { get; set; }
        public string SourceType { get; set; }
        public string SourceId { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string CheckStatus { get; set; }              // last check status, as stored
        public string CheckError { get; set; }
        public string CheckNote { get; set; }                // non-fatal detail
        public DateTime CheckedAt { get; set; }
        public string InstallPath { get; set; }
        public string RecordKey { get; set; }
        public long ResultSequence { get; set; }             // when this item's last result was recorded
        public string LegacyCategory { get; set; }
        public string CategoryId { get; set; }
        public IDictionary<string, object> Raw { get; set; } // the apps.json entry, for detail display

        // Shortcuts derived from the apps.json entry.
        public string Purpose { get { return AppPurposes.Of(Raw); } }
        /// <summary>
        /// An entry is managed only when its Purpose normalizes to empty, that is when Purpose is
        /// missing or is neither VersionOnly nor Installer.
        /// </summary>
        public bool IsManaged { get { return Purpose.Length == 0; } }
        public bool IsInactive { get { return AppStates.IsInactive(Raw); } }
        // Version measured from an existing folder; ignored once the manager has its own install record.
        public IDictionary<string, object> ExternalInstall
        {
            get
            {
                // Once the entry carries a manager install record, any measured external version
                // is ignored and null is returned. A value that is not a dictionary also gives
                // null.
                if (Raw == null || AppStates.HasManagerRecord(Raw)) return null;
                object value;
                if (!Raw.TryGetValue("ExternalInstall", out value)) return null;
                return value as IDictionary<string, object>;
            }
        }
        /// <summary>
        /// Installer entries show their DownloadFolder setting; all other entries show InstallPath,
        /// or an empty string when it is null.
        /// </summary>
        public string FolderShown { get { return Purpose == AppPurposes.Installer ? ConfigValue.String(Raw, "DownloadFolder") : InstallPath ?? ""; } }

        // A measured current version, kept apart from CurrentVersion. Shown in the
        // current-version column only for non-managed (VersionOnly / Installer) entries.
        public string DbVersion { get; set; }
        public string DbVersionReason { get; set; }
        public string DbVersionSource { get; set; }
        /// <summary>
        /// True only for a non-managed entry with a non-blank DbVersion whose source is exactly
        /// MainDb; the source check is case-sensitive.
        /// </summary>
        public bool HasDbCurrentVersion { get { return (!IsManaged ? (!string.IsNullOrWhiteSpace(DbVersion)) : false) && string.Equals(DbVersionSource, "MainDb", StringComparison.Ordinal); } }
        /// <summary>
        /// Managed entries show CurrentVersion and the others show the measured DbVersion; null
        /// shows as empty.
        /// </summary>
        public string ShownCurrentVersion { get { return IsManaged ? CurrentVersion ?? "" : DbVersion ?? ""; } }

        // Text shown in the app table's "상태" column: the raw check status for non-managed
        // entries and re-apply needs, else the label AppStatusInfo.Label gives the status.
        public string StatusText
        {
            get
            {
                AppStatus status = Status;
                // A non-managed entry shows its stored status text verbatim, except while checking
                // or when the text maps to Failed. Failed covers any unrecognized text, so an
                // unknown status shows the Failed label rather than the raw text.
                if (!IsManaged && status != AppStatus.Checking && !string.IsNullOrWhiteSpace(CheckStatus) && status != AppStatus.Failed)
                {
                    return CheckStatus.Trim();
                }
                // Re-apply statuses keep their specific stored wording: 설정 재적용 필요 is shown as
                // stored rather than as the shared label 재적용 필요.
                if (status == AppStatus.Reapply && !string.IsNullOrWhiteSpace(CheckStatus))
                {
                    return CheckStatus.Trim();
                }
                return AppStatusInfo.Label(status);
            }
        }

        /// <summary>
        /// Recomputed on each read from EngineId and Name, so renaming keeps the key only when an
        /// EngineId is set.
        /// </summary>
        public string Key { get { return AppKeys.For(EngineId, Name); } }
        public AppStatus Status { get { return AppStatusInfo.FromCheckStatus(CheckStatus); } }
    }

    public static class AppPurposes
    {
        /// <summary>
        /// The empty string stands for a fully managed entry, which lets IsManaged test
        /// Purpose.Length.
        /// </summary>
        public const string Manage = "";
        public const string VersionOnly = "VersionOnly";
        public const string Installer = "Installer";

        public static string Of(IDictionary<string, object> app)
        {
            if (app == null) return Manage;
            return Normalize(ConfigValue.String(app, "Purpose"));
        }

        public static string Normalize(string purpose)
        {
            // Trimmed and compared ignoring case. Anything other than the two known purposes, null
            // included, normalizes to Manage.
            string value = (purpose ?? "").Trim();
            if (string.Equals(value, VersionOnly, StringComparison.OrdinalIgnoreCase)) return VersionOnly;
            if (string.Equals(value, Installer, StringComparison.OrdinalIgnoreCase)) return Installer;
            return Manage;
        }

        public static string ListLabel(string purpose)
        {
            switch (Normalize(purpose))
            {
                case VersionOnly: return "버전 확인 전용";
                case Installer: return "설치판 다운로드";
                default: return "프로그램 관리";
            }
        }
    }

    /// <summary>Optional app entry states and measured-external-version formatting.</summary>
    public static class AppStates
    {
        public static bool IsInactive(IDictionary<string, object> app)
        {
            object value;
            // A missing or null Inactive means active. A bool is used as it is; any other value is
            // read as invariant text and counts as inactive only for true, 1, yes or on, ignoring
            // case.
            if (app == null || !app.TryGetValue("Inactive", out value) || value == null) return false;
            if (value is bool) return (bool)value;
            string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).Trim();
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || text == "1" || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase);
        }

        public static string ExternalDescription(IDictionary<string, object> external)
        {
            if (external == null) return "";
            string source = ConfigValue.String(external, "Source");
            string exe = ConfigValue.String(external, "ExePath");
            // Only a Field of exactly FileVersion picks the file-version wording; any other value,
            // or none, reads as product version.
            string field = ConfigValue.String(external, "Field") == "FileVersion" ? "파일 버전" : "제품 버전";
            string version = ConfigValue.String(external, "Version");
            // Any Source other than exactly Manual is described as detected from the named exe.
            // Manual entries show the entered version and mention the exe only when one is stored.
            if (!string.Equals(source, "Manual", StringComparison.Ordinal))
            {
                return "기존 폴더에서 인식한 버전 · " + exe + "의 " + field + " " + version + " · 공식 배포 파일의 동일성/전체 파일 검증은 하지 않음";
            }
            return "기존 폴더에서 인식한 버전 · 직접 입력 " + version + (exe.Length > 0 ? " (실행 파일 " + exe + ")" : "") + " · 공식 배포 파일의 동일성/전체 파일 검증은 하지 않음";
        }

        /// <summary>
        /// A non-blank LastTransactionId is enough to count as a manager record. Otherwise
        /// InstalledManifest must be a dictionary without a Files key, or a non-string list
        /// (directly or as its Files value) with at least one non-null entry. For example, Files =
        /// [] gives false.
        /// </summary>
        public static bool HasManagerRecord(IDictionary<string, object> app)
        {
            if (app == null) return false;
            if (!string.IsNullOrWhiteSpace(ConfigValue.String(app, "LastTransactionId"))) return true;
            object manifest;
            if (!app.TryGetValue("InstalledManifest", out manifest) || manifest == null || manifest is string) return false;
            IDictionary<string, object> record = manifest as IDictionary<string, object>;
            if (record != null)
            {
                object files;
                if (!record.TryGetValue("Files", out files)) return true;
                manifest = files;
            }
            IEnumerable list = manifest as IEnumerable;
            // A string is enumerable as characters, so it is excluded explicitly. A null Files
            // value also ends here, as false.
            if (list == null || manifest is string) return false;
            foreach (object entry in list)
            {
                if (entry != null) return true;
            }
            return false;
        }
    }

    /// <summary>Stable key for one apps.json entry. EngineId wins when present (renaming an
    /// entry must not lose its results or its checked state); otherwise the name is used.</summary>
    public static class AppKeys
    {
        public static string For(string engineId, string name)
        {
            if (!string.IsNullOrWhiteSpace(engineId))
            {
                // Trimmed and lower-cased so that " App " and "app" give the same key. The id: and
                // name: prefixes keep an EngineId from matching a name with the same text.
                return "id:" + engineId.Trim().ToLowerInvariant();
            }
            return NameKey(name);
        }

        /// <summary>Name-based key, used when an entry or record has no EngineId.</summary>
        public static string NameKey(string name)
        {
            // A null or blank name gives the bare key "name:", which all such entries share.
            return "name:" + (name ?? "").Trim().ToLowerInvariant();
        }
    }

    /// <summary>Maps the engine's Korean CheckStatus strings onto one display enum, so the
    /// main grid and the detail window agree on what a status means and what it looks like.
    /// The update decision itself happens engine-side; this table only reflects the result.</summary>
    public static class AppStatusInfo
    {
        public static AppStatus FromCheckStatus(string checkStatus)
        {
            // Matching is exact and case-sensitive after trimming. Blank means never checked, and
            // any text not listed falls through to Failed.
            string value = (checkStatus ?? "").Trim();
            switch (value)
            {
                case "":
                    return AppStatus.Unchecked;
                case "확인 중":
                    return AppStatus.Checking;
                case "최신": return AppStatus.Latest;
                case "업데이트 확인": return AppStatus.UpdateAvailable;
                case "설치 필요": return AppStatus.InstallNeeded;
                case "설정 재적용 필요":
                case "같은 버전 재적용 필요":
                    return AppStatus.Reapply;
                case "복구 필요": return AppStatus.Repair;
                case "확인 필요": return AppStatus.NeedsCheck;
                case "버전 없음":
                    return AppStatus.NoVersion;
                case "취소":
                    return AppStatus.Cancelled;
                // Legacy statuses. Current checks no longer produce these, but a record checked
                // by an older build may still carry one — showing 미확인 for it would be misleading.
                case "같음": return AppStatus.Latest;            // 최신
                case "현재가 더 높음": return AppStatus.Latest;   // treated as 최신
                case "새 버전 있음": return AppStatus.UpdateAvailable; // "업데이트 가능"
                case "비교 불가":
                case "현재 버전 없음(비교 안 함)":
                case "온라인 버전 없음":
                case "버전 비교 안 함":
                case "세부 버전 확인 불가":
                    return AppStatus.NoVersion;                  // "버전 없음"
                case "받을 파일 없음":
                    return AppStatus.Failed;
                case "온라인 버전 확인": return AppStatus.Latest;
                case "오류":
                case "확인 실패":
                case "응답 없음":
                    return AppStatus.Failed;
                default:
                    return AppStatus.Failed;
            }
        }

        /// <summary>The status column's display text.</summary>
        public static string Label(AppStatus status)
        {
            switch (status)
            {
                case AppStatus.Checking: return "확인 중";
                case AppStatus.Latest: return "최신";
                case AppStatus.UpdateAvailable: return "업데이트 가능";
                case AppStatus.InstallNeeded: return "새 설치";
                case AppStatus.NoVersion: return "버전 없음";
                case AppStatus.Failed: return "실패";
                case AppStatus.Cancelled: return "취소됨";
                case AppStatus.Reapply: return "재적용 필요";
                case AppStatus.Repair: return "복구 필요";
                case AppStatus.NeedsCheck: return "확인 필요";
                default: return "미확인";
            }
        }

        /// <summary>Short label for the one-line error detail.</summary>
        public static string ShortLabel(AppStatus status)
        {
            switch (status)
            {
                case AppStatus.UpdateAvailable: return "업데이트";
                case AppStatus.InstallNeeded: return "새 설치";
                case AppStatus.NoVersion: return "버전 없음";
                case AppStatus.Reapply: return "재적용";
                case AppStatus.Repair: return "복구";
                default: return Label(status);
            }
        }

        /// <summary>True for the statuses that call for work (update, install, re-apply, repair).</summary>
        public static bool IsActionable(AppStatus status)
        {
            return status == AppStatus.UpdateAvailable || status == AppStatus.InstallNeeded || status == AppStatus.Reapply || status == AppStatus.Repair;
        }

        public static bool IsSameVersionWork(AppStatus status)
        {
            // True only for Reapply and Repair, the two actionable statuses that keep the current
            // version.
            return status == AppStatus.Reapply || status == AppStatus.Repair;
        }

        /// <summary>Sort priority: actionable statuses first (update before install before
        /// repair before reapply), then failures, then pending checks, then the rest. Lower = higher.</summary>
        public static int Rank(AppStatus status)
        {
            // Sorting ascending by this rank puts UpdateAvailable (0) before Failed (4) and
            // Unchecked (8); a value outside the listed cases ranks last at 10.
            switch (status)
            {
                case AppStatus.UpdateAvailable: return 0;
                case AppStatus.InstallNeeded: return 1;
                case AppStatus.Repair: return 2;
                case AppStatus.Reapply: return 3;
                case AppStatus.Failed: return 4;
                case AppStatus.NeedsCheck: return 5;
                case AppStatus.Checking: return 6;
                case AppStatus.NoVersion: return 7;
                case AppStatus.Unchecked: return 8;
                case AppStatus.Cancelled: return 9;
                default: return 10;
            }
        }
    }
}

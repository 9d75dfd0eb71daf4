/*
 * Turns the dictionaries that the engine returns for settings sharing into typed objects for the
 * screen. Each From method reads keys through EngineData with a default for every field, skips
 * list items that are not dictionaries, and fills string lists through ShareRow.AddStrings.
 * ShareInspection holds one ShareRow per engine row. ShareRow and PromoteFolderTree add read-only
 * properties that derive display text and choices from their stored fields. A PromoteFolderTree
 * can link to a second tree computed for the opposite move-up setting, and the two trees point at
 * each other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
// 설정 공유에서 엔진과 주고받는 사전의 DTO.
// 엔진이 돌려준 사전을 화면이 쓸 모양으로 바꾼다.
internal sealed class ShareHost
{
    public string Host = "";
    public string Why = "";
}

// 목록의 한 줄 = 엔진이 돌려주는 행 하나.
internal sealed class ShareRow
{
    /// <summary>
    /// Stays -1 when the engine gives no Position.
    /// </summary>
    public int Position = -1;
    public string Name = "";
    public string SharedName = "";
    public string Purpose = "";
    public string SourceType = "";
    public string Condition = "";
    public string InstallPath = "";
    public string DownloadFolder = "";
    public bool FolderExists;
    public bool Caution;
    public string Status = "";
    public string Reason = "";
    public string DuplicateOf = "";
    /// <summary>
    /// These list references are read-only; From adds items to them but never replaces the lists.
    /// </summary>
    public readonly List<ShareHost> Hosts = new List<ShareHost>();
    public readonly List<string> Effects = new List<string>();
    public readonly List<string> NeedsInput = new List<string>();
    public bool Include;

    // 이름이 겹쳐도 등록은 된다(바뀐 이름으로 등록한다).
    public bool Registrable { get { return Status == "New" || Status == "NameTaken"; } }
    /// <summary>
    /// A single effect beginning with '[' is enough for the row to count as having a notice.
    /// </summary>
    public bool HasNotice { get { foreach (string e in Effects) if (e.StartsWith("[", StringComparison.Ordinal)) return true; return false; } }
    /// <summary>
    /// From has already passed Purpose through AppPurposes.Normalize; only an empty result counts
    /// as managed.
    /// </summary>
    public bool Managed { get { return Purpose == ""; } }
    public string ListLabel { get { return AppPurposes.ListLabel(Purpose); } }

    // 목적에 따라 보여 줄 폴더(설치 프로그램은 받는 폴더).
    public string FolderText
    {
        get
        {
            // VersionOnly rows have no folder, Installer rows show DownloadFolder, and every other
            // purpose shows InstallPath.
            if (Purpose == "VersionOnly") return "(폴더 없음 · 버전만 확인)";
            if (Purpose == "Installer") return DownloadFolder;
            return InstallPath;
        }
    }

    // 상태를 한 줄 설명으로.
    public string StatusText
    {
        get
        {
            // Caution adds the check-before-ticking note to New and NameTaken; any other status,
            // including empty, shows Reason after a fixed prefix.
            switch (Status)
            {
                case "New":
                    if (Caution) return "새로 등록 · 파일이 있는 폴더(확인 후 체크)";
                    return FolderExists ? "새로 등록 · 이미 있는 폴더" : "새로 등록";
                case "NameTaken":
                    // Shows Name, not SharedName, as the name the row will register under.
                    return "새로 등록 · 이름이 겹쳐 '" + Name + "'(으)로" + (Caution ? " · 파일이 있는 폴더(확인 후 체크)" : "");
                case "Duplicate":
                    return "이미 등록됨" + (DuplicateOf.Length > 0 ? " (" + DuplicateOf + ")" : "");
                default:
                    return "등록할 수 없음: " + Reason;
            }
        }
    }

    // 등록될 웹 주소 목록.
    public string HostsText
    {
        get
        {
            var list = new List<string>();
            foreach (ShareHost host in Hosts) list.Add(host.Host);
            // With no hosts, fixed fallback text is shown instead of an empty string.
            return list.Count > 0 ? string.Join(", ", list.ToArray()) : "출처 기본 서버만";
        }
    }

    public static ShareRow From(IDictionary<string, object> d)
    {
        // Reads each field through EngineData with the default shown; Purpose passes through
        // AppPurposes.Normalize before it is stored.
        var row = new ShareRow
        {
            Position = EngineData.Int32(d, "Position", -1),
            Name = EngineData.String(d, "Name", ""),
            SharedName = EngineData.String(d, "SharedName", ""),
            Purpose = AppPurposes.Normalize(EngineData.String(d, "Purpose", "")),
            SourceType = EngineData.String(d, "SourceType", ""),
            Condition = EngineData.String(d, "Condition", ""),
            InstallPath = EngineData.String(d, "InstallPath", ""),
            DownloadFolder = EngineData.String(d, "DownloadFolder", ""),
            Status = EngineData.String(d, "Status", ""),
            Reason = EngineData.String(d, "Reason", ""),
            DuplicateOf = EngineData.String(d, "DuplicateOf", ""),
            FolderExists = EngineData.Boolean(d, "FolderExists", false),
            Caution = EngineData.Boolean(d, "Caution", false),
            Include = EngineData.Boolean(d, "Include", false)
        };
        IList hosts = EngineData.List(d, "Hosts");
        if (hosts != null) foreach (object item in hosts)
        {
            // Host items that are not dictionaries are skipped without error.
            var one = item as IDictionary<string, object>;
            if (one != null) row.Hosts.Add(new ShareHost
            {
                Host = EngineData.String(one, "Host", ""),
                Why = EngineData.String(one, "Why", "")
            });
        }
        AddStrings(row.Effects, EngineData.List(d, "Effects"));
        AddStrings(row.NeedsInput, EngineData.List(d, "NeedsInput"));
        return row;
    }

    internal static void AddStrings(List<string> target, IList source)
    {
        if (source == null) return;
        foreach (object item in source)
        {
            // Convert.ToString turns a null item into an empty string, so nulls and empty strings
            // are both dropped.
            string text = Convert.ToString(item);
            if (!string.IsNullOrEmpty(text)) target.Add(text);
        }
    }
}

// 읽은 결과 전체.
internal sealed class ShareInspection
{
    public readonly List<ShareRow> Rows = new List<ShareRow>();
    public string ConfigKey = "";

    public int Count(string status)
    {
        int count = 0;
        // Passing null counts registrable rows (New or NameTaken); any other value counts rows
        // whose Status equals it exactly.
        foreach (ShareRow row in Rows) if (status == null ? row.Registrable : row.Status == status) count++;
        return count;
    }

    public static ShareInspection From(IDictionary<string, object> data)
    {
        var inspect = new ShareInspection { ConfigKey = EngineData.String(data, "ConfigKey", "") };
        IList rows = EngineData.List(data, "Rows");
        if (rows != null) foreach (object item in rows)
        {
            var one = item as IDictionary<string, object>;
            // Row items that are not dictionaries are skipped, so Rows can be shorter than the
            // engine's list.
            if (one != null) inspect.Rows.Add(ShareRow.From(one));
        }
        return inspect;
    }
}

// 폴더 올리기 점검 결과(엔진이 돌려준 사전을 DTO로 바꾼다).
internal sealed class PromoteFolderEntry
{
    public string Path = "";
    public int Files, Folders;
    public readonly List<string> Sample = new List<string>();
    public readonly List<string> Conflicts = new List<string>();
    // 이 폴더를 최상위로 올리는 설정일 때 부딪힐 충돌.
    public readonly List<string> ConflictsIfUp = new List<string>();

    public string Name
    {
        get
        {
            // Splits at the last backslash: app\bin gives Name "bin" and Parent "app", and app
            // gives Name "app" and Parent "".
            int slash = Path.LastIndexOf('\\');
            return slash < 0 ? Path : Path.Substring(slash + 1);
        }
    }
    public string Parent
    {
        get
        {
            int slash = Path.LastIndexOf('\\');
            return slash < 0 ? "" : Path.Substring(0, slash);
        }
    }
}

internal sealed class PromoteFolderTree
{
    public string Version = "";
    public string SourceType = "";
    public readonly List<string> Assets = new List<string>();
    public readonly List<PromoteFolderEntry> Folders = new List<PromoteFolderEntry>();
    public readonly List<string> RootFiles = new List<string>();
    public bool MoveDirUp;
    public bool MoveDirUpSkipped;
    public int RootFileCount;
    public int FileCount;
    public bool Truncated;
    public string Method = "";
    public string MethodNote = "";
    public string CheckedUtc = "";
    public bool FromCache;
    public long DownloadedBytes;
    // 이 결과를 어느 설정(MoveDirUp 켬·끔)으로 계산했는지.
    public bool ForMoveDirUp;
    // 반대 설정으로 계산한 결과.
    public PromoteFolderTree Alternate;
    // 엔진이 켬·끔을 정했다(고른 설정과 관계없이 이 결과를 쓴다).
    public bool SettingFixedByEngine;
    // 고른 설정에 맞는 결과(없으면 null).
    public PromoteFolderTree ForSetting(bool moveDirUp)
    {
        // The engine-fixed flag returns this tree even when moveDirUp differs; otherwise Alternate
        // is used only if it was computed for the requested setting, and null is returned if not.
        if (ForMoveDirUp == moveDirUp || SettingFixedByEngine) return this;
        return Alternate != null && Alternate.ForMoveDirUp == moveDirUp ? Alternate : null;
    }

    // 최상위에 폴더 하나만 있고 파일이 없으면 그 이름(올리기가 꺼져 있을 때만).
    public string SingleTopFolder
    {
        get
        {
            // Empty when move-up is on or skipped, or when files sit at the top; example: folders
            // app and app\bin with no root files give "app".
            if (MoveDirUp || MoveDirUpSkipped || RootFileCount > 0) return "";
            var top = TopFolders();
            return top.Count == 1 ? top[0] : "";
        }
    }
    // 지역 시각으로 보여 주는 확인 시각(없거나 알아보지 못할 때는 "").
    public string CheckedLocalText
    {
        get
        {
            DateTime local;
            // RoundtripKind keeps a trailing Z as UTC, so ToLocalTime converts it; text that does
            // not parse gives "".
            return DateTime.TryParse(CheckedUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out local)
                ? local.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : "";
        }
    }

    // 경로로 항목 찾기(대소문자 구분 없음).
    public PromoteFolderEntry Find(string path)
    {
        // Example: "app/bin/" becomes app\bin before the case-insensitive comparison with each
        // Path.
        string key = (path ?? "").Replace('/', '\\').TrimEnd('\\');
        foreach (PromoteFolderEntry one in Folders)
            if (string.Equals(one.Path, key, StringComparison.OrdinalIgnoreCase)) return one;
        return null;
    }

    // 최상위 폴더.
    public List<string> TopFolders()
    {
        var result = new List<string>();
        // A folder is top-level when its Path contains no backslash.
        foreach (PromoteFolderEntry one in Folders) if (one.Parent.Length == 0) result.Add(one.Path);
        return result;
    }

    public static PromoteFolderTree From(IDictionary<string, object> d)
    {
        var tree = new PromoteFolderTree
        {
            Version = EngineData.String(d, "Version", ""),
            SourceType = EngineData.String(d, "SourceType", ""),
            MoveDirUp = EngineData.Boolean(d, "MoveDirUp", false),
            MoveDirUpSkipped = EngineData.Boolean(d, "MoveDirUpSkipped", false),
            RootFileCount = EngineData.Int32(d, "RootFileCount", 0),
            FileCount = EngineData.Int32(d, "FileCount", 0),
            Truncated = EngineData.Boolean(d, "Truncated", false),
            Method = EngineData.String(d, "Method", ""),
            MethodNote = EngineData.String(d, "MethodNote", ""),
            CheckedUtc = EngineData.String(d, "CheckedUtc", ""),
            FromCache = EngineData.Boolean(d, "FromCache", false),
            DownloadedBytes = EngineData.Int64(d, "DownloadedBytes", 0L)
        };
        // When the engine omits ForMoveDirUp, the tree is taken as computed for the setting it
        // reports: on if MoveDirUp or MoveDirUpSkipped is set.
        tree.ForMoveDirUp = EngineData.Boolean(d, "ForMoveDirUp", tree.MoveDirUp || tree.MoveDirUpSkipped);
        IDictionary<string, object> alternate = EngineData.Dictionary(d, "Alternate");
        // An empty Alternate dictionary is treated as having no alternate.
        if (alternate != null && alternate.Count > 0)
        {
            tree.Alternate = From(alternate);
            // The back-link replaces any Alternate the nested dictionary carried and makes the
            // pair a cycle, so code that follows Alternate must stop after one step.
            tree.Alternate.Alternate = tree; // 짝은 서로 안다
        }
        ShareRow.AddStrings(tree.Assets, EngineData.List(d, "Assets"));
        ShareRow.AddStrings(tree.RootFiles, EngineData.List(d, "RootFiles"));
        IList folders = EngineData.List(d, "Folders");
        if (folders != null) foreach (object item in folders)
        {
            var one = item as IDictionary<string, object>;
            if (one == null) continue;
            var entry = new PromoteFolderEntry
            {
                Path = EngineData.String(one, "Path", ""),
                Files = EngineData.Int32(one, "Files", 0),
                Folders = EngineData.Int32(one, "Folders", 0)
            };
            // Entries without a Path are dropped, so Find, TopFolders, Name and Parent never see
            // an empty path.
            if (entry.Path.Length == 0) continue;
            ShareRow.AddStrings(entry.Sample, EngineData.List(one, "Sample"));
            ShareRow.AddStrings(entry.Conflicts, EngineData.List(one, "Conflicts"));
            ShareRow.AddStrings(entry.ConflictsIfUp, EngineData.List(one, "ConflictsIfUp"));
            tree.Folders.Add(entry);
        }
        return tree;
    }
}

// 등록 제거 결과 요약.
internal sealed class RegistrationRemovalResult
{
    public RegistrationRemovalOutcome Outcome;
    public int RemovedCount;
    public int RemainingCount;
    /// <summary>
    /// Starts as an empty array, so readers need no null check.
    /// </summary>
    public string[] RemovedNames = new string[0];
    public string Note = "";
    public string Message = "";
    public long ElapsedMilliseconds;
}
}

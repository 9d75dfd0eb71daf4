/*
 * Turns loosely typed JSON data into groups of same-path files whose copies differ in content, and
 * records which copy was picked. FromJson parses text and hands the result to FromList, which
 * keeps only well-formed groups. ToAnswerJson serializes decisions as JSON, while ChoiceLine and
 * MergeLines write them into newline-separated "layer:path=HASH" text. ParseLine and DescribeLines
 * read that text back for display. The file also holds a version label read once from assembly
 * attributes, and plain data holders for categories and restore results.
 */
using System;
using System.Globalization;
using System.Web.Script.Serialization;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// 1.3.29 — 비슷한 자료 중 하나를 고르는 선택.
    /// </summary>
    internal static class DuplicateFileChoice
    {
        public static string LayerText(string layer)
        {
            // Null or blank input and any unknown key fall through to the generic "received file"
            // label.
            switch ((layer ?? "").Trim())
            {
                case "installer": return "받은 압축 파일 안의 설치 파일";
                case "package": return "패키지 안의 압축 파일";
                default: return "받은 파일";
            }
        }

        public static System.Collections.Generic.List<DuplicateFileGroup> FromList(System.Collections.IList list)
        {
            var result = new System.Collections.Generic.List<DuplicateFileGroup>();
            if (list == null) return result;
            foreach (var item in list)
            {
                // Items that are not string-keyed dictionaries are skipped silently rather than
                // failing the whole list.
                var d = item as System.Collections.Generic.IDictionary<string, object>;
                if (d == null) continue;
                var group = new DuplicateFileGroup
                {
                    Path = EngineData.String(d, "Path", ""),
                    Layer = EngineData.String(d, "Layer", ""),
                    InstallPath = EngineData.String(d, "InstallPath", ""),
                    InstallPathWhy = EngineData.String(d, "InstallPathWhy", "")
                };
                var members = EngineData.List(d, "Members");
                if (members != null)
                    foreach (var m in members)
                    {
                        var md = m as System.Collections.Generic.IDictionary<string, object>;
                        if (md == null) continue;
                        // On a missing or unparsable size, TryParse leaves size at 0, so the
                        // member is still added.
                        long size; long.TryParse(EngineData.String(md, "Size", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                        // Without an Order value, the member's 1-based position among accepted
                        // members is used, e.g. the third accepted member gets 3.
                        var ord = EngineData.Int32(md, "Order", group.Members.Count + 1);
                        group.Members.Add(new WebsiteHelperConflictMember { Order = ord, Size = size, Sha256 = EngineData.String(md, "Sha256", "").ToUpperInvariant(), Preview = EngineData.String(md, "Preview", "") });
                    }
                // A group is kept only with a non-empty path, at least two members, and every hash
                // exactly 64 characters long (hex SHA-256 length), so one bad member drops the
                // whole group.
                var okGroup = group.Path.Length > 0 && group.Members.Count >= 2;
                foreach (var m in group.Members) { if (m.Sha256.Length != 64) okGroup = false; }
                if (okGroup) result.Add(group);
            }
            return result;
        }

        public static System.Collections.Generic.List<DuplicateFileGroup> FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new System.Collections.Generic.List<DuplicateFileGroup>();
            object raw;
            try
            {
                // The length limit is raised to 16 MiB, and any parse error yields an empty list
                // instead of an exception.
                raw = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 }.DeserializeObject(json);
            }
            catch (Exception) { return new System.Collections.Generic.List<DuplicateFileGroup>(); }
            // A single top-level object is wrapped in a one-element list, so one group parses the
            // same as an array of one.
            var list = raw as System.Collections.IList;
            if (list == null && raw is System.Collections.Generic.IDictionary<string, object>)
                list = new System.Collections.ArrayList { raw };
            return FromList(list);
        }

        public static string ToAnswerJson(System.Collections.Generic.IList<DuplicateFileDecision> decisions)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>>();
            foreach (var d in decisions)
            {
                list.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "Path", d.Group.Path },
                    { "Layer", d.Group.Layer },
                    { "Choice", d.Exclude ? "exclude" : d.Sha256 }
                });
            }
            return new JavaScriptSerializer().Serialize(list);
        }

        public static string ChoiceLine(DuplicateFileDecision d)
        {
            // Layer and path are normalized the same way MergeLines compares them. For example,
            // Layer "", Path "/img/a.png" and hash "ab" give "asset:img\a.png=AB".
            var layer = string.IsNullOrWhiteSpace(d.Group.Layer) ? "asset" : d.Group.Layer.Trim();
            return layer + ":" + d.Group.Path.Replace('/', '\\').TrimStart('\\') + "=" + (d.Sha256 ?? "").ToUpperInvariant();
        }

        public static string MergeLines(string saved, System.Collections.Generic.IList<DuplicateFileDecision> decisions)
        {
            var lines = new System.Collections.Generic.List<string>();
            // Splitting on both CR and LF while dropping empty entries turns CRLF text into single
            // lines.
            foreach (var line in (saved ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = line.Trim();
                if (t.Length == 0) continue;
                bool replaced = false;
                string layer; string p;
                foreach (var d in decisions)
                {
                    // A saved line is dropped when its layer matches exactly and its normalized
                    // path matches ignoring case. A line without a known prefix parses with an
                    // empty layer, which never equals the compared layer, so such lines are always
                    // kept.
                    if (ParseLine(t, out layer, out p)
                        && string.Equals(p, d.Group.Path.Replace('/', '\\').TrimStart('\\'), StringComparison.OrdinalIgnoreCase)
                        && string.Equals(layer, string.IsNullOrWhiteSpace(d.Group.Layer) ? "asset" : d.Group.Layer.Trim(), StringComparison.Ordinal))
                    {
                        replaced = true;
                        break;
                    }
                }
                if (!replaced) lines.Add(t);
            }
            // New lines go after the kept ones. An excluded decision removes the old line but adds
            // none, so excluding clears a saved choice.
            foreach (var d in decisions)
                if (!d.Exclude) lines.Add(ChoiceLine(d));
            return string.Join("\n", lines.ToArray());
        }

        public static bool ParseLine(string line, out string layer, out string path)
        {
            layer = ""; path = "";
            var raw = (line ?? "").Trim();
            var colon = raw.IndexOf(':');
            // The prefix is taken only when it is one of the three known keys. "C:\x=H" keeps
            // "C:\x" as the path, because "C" is not a layer.
            if (colon > 0)
            {
                var maybe = raw.Substring(0, colon);
                if (maybe == "asset" || maybe == "installer" || maybe == "package") { layer = maybe; raw = raw.Substring(colon + 1); }
            }
            // LastIndexOf keeps any '=' inside the path. eq <= 0 rejects text with no '=' or with
            // nothing before it.
            var eq = raw.LastIndexOf('=');
            if (eq <= 0) return false;
            path = raw.Substring(0, eq).Trim().Replace('/', '\\').TrimStart('\\');
            return path.Length > 0;
        }

        public static System.Collections.Generic.List<string[]> DescribeLines(string saved)
        {
            var rows = new System.Collections.Generic.List<string[]>();
            foreach (var line in (saved ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = line.Trim();
                string layer, p;
                if (!ParseLine(t, out layer, out p)) continue;
                // The hash is read again from the trimmed line after its last '='. Each row holds
                // the label, the path, the hash cut to 16 characters plus an ellipsis, and the
                // original line.
                var eq = t.LastIndexOf('=');
                var sha = t.Substring(eq + 1).Trim();
                rows.Add(new[] { layer.Length == 0 ? "받은 파일(1.3.29 그림 선택)" : LayerText(layer), p, sha.Length >= 16 ? sha.Substring(0, 16) + "…" : sha, t });
            }
            return rows;
        }

        /// <summary>
        /// Uses thousands separators, e.g. 1234567 becomes "1,234,567" followed by the byte suffix.
        /// </summary>
        public static string SizeText(long size) { return size.ToString("N0", CultureInfo.InvariantCulture) + "바이트"; }
        /// <summary>
        /// Hashes of 12 characters or fewer are returned whole. Null becomes an empty string.
        /// </summary>
        public static string ShortHash(string sha) { var h = sha ?? ""; return h.Length <= 12 ? h : h.Substring(0, 12) + "…"; }
    }

    public static class AppVersion
    {
        /// <summary>
        /// 화면에 보이는 사람용 버전. 표준은 MAJOR.MINOR.PATCH 셋이지만 우리는 한 수를 더 쓴다.
        /// </summary>
        public const string DisplayVersion = "1.4.4.261209";

        /// <summary>
        /// Windows가 프로그램 버전으로 삼는 네 칸짜리 숫자.
        /// </summary>
        public const string NumericVersion = "1.4.4.9839";

        private static string _display;

        /// <summary>
        /// 실제로 돌아가는 실행 파일에 붙박인 표시용 버전(ProductVersion).
        /// 읽을 수 없으면 컴파일에 적힌 값으로 돌아간다.
        /// </summary>
        public static string Display
        {
            get
            {
                // The value is computed on first access and cached for the rest of the process.
                if (_display != null) return _display;
                string from = null;
                try
                {
                    var attrs = typeof(AppVersion).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false);
                    if (attrs.Length > 0) from = ((System.Reflection.AssemblyInformationalVersionAttribute)attrs[0]).InformationalVersion;
                }
                catch (Exception e)
                {
                    AppDiagnostics.LogException("AppVersion", e);
                }
                // Falls back to DisplayVersion when the attribute is absent or blank, or when
                // reading it threw (that exception is logged).
                _display = string.IsNullOrWhiteSpace(from) ? DisplayVersion : from.Trim();
                return _display;
            }
        }

        public static string Label { get { return "Ver. " + Display; } }
    }

    /// <summary>
    /// 분류. Id는 내부 키("advanced" 같은 것), Name은 사람이 보는 이름이다.
    /// </summary>
    public sealed class CategoryInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public System.Drawing.Color Color { get; set; }
        public int Order { get; set; }

        /// <summary>
        /// Only the exact, case-sensitive id "uncategorized" counts as built-in.
        /// </summary>
        public bool BuiltIn { get { return string.Equals(Id, "uncategorized", StringComparison.Ordinal); } }
    }

    /// <summary>
    /// 1.3.14 — "목록 읽기"의 결과 한 줄.
    /// </summary>
    public sealed class RestoredProgram
    {
        public string Name = "";
        public string Purpose = "";
        public string EngineId = "";
    }

    /// <summary>
    /// 1.3.14 — 분류 되살리기의 결과 숫자.
    /// </summary>
    public sealed class CategoryRestoreReport
    {
        public bool HadFile;
        public bool NoInfo;
        public string NotWritten;
        public int Assigned;
        public int Created;
        public int Reused;
        public int Kept;
        public int Missing;
        public int Ambiguous;
    }
}

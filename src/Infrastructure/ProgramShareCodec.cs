/*
 * Wraps a settings JSON text in a plain-text share block and checks such a block back into JSON,
 * with no screen or device access. Encode writes a BEGIN line, six "Key: value" header lines, a
 * blank line, the UTF-8 body as Base64 in 76-character lines, and an END line. Decode undoes this
 * in stages and stops at the first failure, returning a ShareReadResult whose Kind and message say
 * why. The stages are: find exactly one block, split the headers from the Base64, check the byte
 * count and SHA-256, decode UTF-8 strictly, parse with ConfigJson, then compare the inner JSON
 * against the headers. EngineMessage separately shortens failure text that comes from the engine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace PortableManager.App.Infrastructure
{
// 설정에만 쓰는 공유 글(.pmshare)을 만들고 읽는 일.
// 화면도 기기 접근도 없이 글과 글 사이의 변환만 한다.
// 짜는 일과 읽는 일을 한 파일에 두어, 만든 글이 반드시 읽혀야 하는 관계가 눈에 보이게 한다.
//
// - 겉(머리말·경계선)은 사람이 읽을 수 있는 글이다. 본문은 Base64 + 바이트 수 + SHA-256으로 싼다.
// - 읽는 쪽은 '이 버전의 글'만 고집하지 않는다. 격식이 맞고, 필요한 기능을 이 버전이 알고, 수가 맞고,
//   내용이 확인되면 불러온다.
// - 인코딩은 거부형: 겹친 키·깊은 중첩·이상한 값은 묻지 않고 거부한다(UTF-8 엄격 디코딩 포함).
internal static class ProgramShareCodec
{
    /// <summary>
    /// Decode matches each trimmed line against these markers exactly and ordinally, so surrounding
    /// spaces are tolerated but any change in letters or dashes makes the block unreadable.
    /// </summary>
    public const string Begin = "-----BEGIN PORTABLE MANAGER PROGRAM SETTINGS-----";
    public const string End = "-----END PORTABLE MANAGER PROGRAM SETTINGS-----";

    public const string Format = "PortableManager.ProgramShare";
    /// <summary>
    /// Decode accepts header versions from 1 up to this value, and refuses higher ones with
    /// NeedsNewerApp; the inner FormatVersion must then equal the header value.
    /// </summary>
    public const int FormatVersion = 1;
    /// <summary>
    /// Encode writes this fallback when the JSON carries no MinAppVersion with two to four numeric
    /// parts.
    /// </summary>
    public const string MinAppVersion = "1.3.23";
    public const string FileExtension = ".pmshare";

    /// <summary>
    /// Checked against the raw string length in characters before any splitting, so it caps the
    /// work done on pasted text.
    /// </summary>
    public const int MaxTextChars = 16777216;  // 공유 글 전체(양식 테두리·머리말 포함) 상한 16 MiB
    /// <summary>
    /// Applied to the UTF-8 body in Encode and to the Bytes header in Decode, before any Base64 is
    /// decoded.
    /// </summary>
    public const int MaxJsonBytes = 10485760;  // 설정 본문 상한 10 MiB
    public const int MaxPrograms = 1000;
    /// <summary>
    /// The root counts as depth 0; TreeProblem fails once a node sits deeper than this.
    /// </summary>
    public const int MaxDepth = 20;
    /// <summary>
    /// Encode splits the Base64 at this width; Decode ignores line breaks, so the width is not
    /// checked on reading.
    /// </summary>
    public const int LineWidth = 76;

    public const string EmptyMessage = "붙여 넣을 내용이 없습니다.";
    public const string NotSettingsMessage = "설정 데이터가 아닙니다.";
    public const string SeveralMessage = "설정 데이터가 두 개 이상 들어 있습니다. 하나씩 불러오세요.";
    public const string DamagedMessage = "설정 데이터가 손상되었습니다. 다시 복사하거나 파일을 다시 받아 주세요.";
    public const string TooLargeMessage = "설정 데이터가 너무 큽니다(텍스트 최대 16 MiB · 설정 최대 10 MiB).";
    public const string CheckedMessage = "설정 데이터를 확인했습니다.";

    // 이 버전이 아는 기능.
    // 글이 어떤 기능을 필요로 하는지 여는 쪽이 알게 하려는 것.
    public static readonly string[] KnownFeatures = {
        "PromoteFolder",
        "ArchiveDuplicateChoice",
        "WebsiteLinkOwnWords",
        "PortablePrepare",
        "VersionBuild",
        "ArchiveDuplicateChoiceLayer"
    };

    /// <summary>
    /// Decode rejects any root member outside this set and any of these that is missing, so the
    /// JSON root must have exactly these five keys.
    /// </summary>
    private static readonly string[] RootKeys = { "Format", "FormatVersion", "MinAppVersion", "Requires", "Programs" };
    /// <summary>
    /// All six must appear as headers; names match case-insensitively because Decode's header
    /// dictionary uses OrdinalIgnoreCase.
    /// </summary>
    private static readonly string[] HeaderKeys = { "Format", "Version", "MinAppVersion", "Programs", "Bytes", "SHA256" };

    // 설정 본문의 JSON을 공유 글로 감싼다.
    // programs 는 머리말에 적어, 읽을 때 실제 수와 맞추어 본다.
    public static string Encode(string json, int programs)
    {
        // Null or empty JSON throws rather than producing an empty block.
        if (string.IsNullOrEmpty(json)) throw new ArgumentException("공유할 설정이 없습니다.");

        // Without a byte-order mark, Bytes and SHA256 describe exactly the JSON characters.
        var utf8 = new UTF8Encoding(false); // BOM 없는 UTF-8
        byte[] body = utf8.GetBytes(json);
        // Checked here so that text made by this method never exceeds the limit Decode applies to
        // the Bytes header.
        if (body.Length > MaxJsonBytes) throw new ArgumentException(TooLargeMessage);

        string encoded = Convert.ToBase64String(body);

        // Capacity estimate: the Base64 text, plus two CRLF characters per full line, plus room
        // for the header lines.
        var text = new StringBuilder(encoded.Length + encoded.Length / LineWidth * 2 + 512);
        text.Append(Begin).Append("\r\n");
        text.Append("Format: ").Append(Format).Append("\r\n");
        text.Append("Version: ").Append(FormatVersion.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        // 최소 앱 버전은 본문에 적힌 값을 베끼고, 없으면 기본값을 쓴다.
        Match min = Regex.Match(json, "\"MinAppVersion\"\\s*:\\s*\"([0-9]+(?:\\.[0-9]+){1,3})\"");
        // When the regex finds nothing, the default is written; Decode later requires this header
        // to equal the JSON's own MinAppVersion string.
        text.Append("MinAppVersion: ").Append(min.Success ? min.Groups[1].Value : MinAppVersion).Append("\r\n");
        // The caller's count is written as given; Decode requires it to equal the number of
        // entries in the Programs array.
        text.Append("Programs: ").Append(programs.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        text.Append("Bytes: ").Append(body.Length.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        text.Append("SHA256: ").Append(Sha256Hex(body)).Append("\r\n");
        // The blank line ends the header section; Decode treats every line after it as Base64.
        text.Append("\r\n");
        // Example: 100 bytes give 136 Base64 characters (4 per 3 bytes, rounded up), written as
        // one line of 76 and one of 60.
        for (int i = 0; i < encoded.Length; i += LineWidth)
            text.Append(encoded, i, Math.Min(LineWidth, encoded.Length - i)).Append("\r\n");
        text.Append(End).Append("\r\n");
        return text.ToString();
    }

    public static string Sha256Hex(byte[] bytes)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(bytes);
            var sb = new StringBuilder(64);
            // Each of the 32 hash bytes becomes two lowercase hex digits, giving 64 characters;
            // Decode lowercases the header before comparing, so uppercase digits are also
            // accepted.
            foreach (byte b in hash) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }

    // 글을 확인한다(저장·등록·변경 없음). Json 은 Ok일 때만 채워진다.
    public static ShareReadResult Decode(string text, string appVersion)
    {
        // Whitespace-only text counts as empty.
        if (text == null || text.Trim().Length == 0) return Fail(ShareReadKind.Empty, EmptyMessage);
        if (text.Length > MaxTextChars) return Fail(ShareReadKind.TooLarge, TooLargeMessage);

        // 줄 나눔·BOM이 달라도 같은 글로 본다.
        string unified = text.Replace("\uFEFF", "").Replace("\r\n", "\n").Replace('\r', '\n');
        // BOM characters are removed and CRLF and lone CR become LF, so splitting on LF gives the
        // same lines whatever the line-break style.
        string[] lines = unified.Split('\n');

        // Every BEGIN line is counted, not just the first, so two pasted blocks give Several
        // instead of silently reading the first one.
        int first = -1, count = 0;
        for (int i = 0; i < lines.Length; i++)
            if (string.Equals(lines[i].Trim(), Begin, StringComparison.Ordinal))
            {
                if (first < 0) first = i;
                count++;
            }
        if (count == 0) return Fail(ShareReadKind.NotSettings, NotSettingsMessage);
        if (count > 1) return Fail(ShareReadKind.Several, SeveralMessage);

        // Only the first END after BEGIN closes the block; anything after it is ignored.
        int end = -1;
        for (int i = first + 1; i < lines.Length; i++)
            if (string.Equals(lines[i].Trim(), End, StringComparison.Ordinal)) { end = i; break; }
        if (end < 0) return Fail(ShareReadKind.Damaged, DamagedMessage);

        // 머리말(줄 시작의 '표' + ':')과 본문(Base64)을 나눈다.
        var headers = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var b64 = new StringBuilder();
        // Set once a blank line follows at least one header, or once a line fails the header
        // pattern; blank lines before any header are skipped without starting the body.
        bool bodyStarted = false;
        for (int i = first + 1; i < end; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0) { if (headers.Count > 0) bodyStarted = true; continue; }
            // 본문이 시작된 뒤에는 머리말 모양의 줄도 본문으로 본다.
            Match hm = bodyStarted ? Match.Empty : Regex.Match(line, @"^([A-Za-z0-9]{1,32}):\s*(.*)$");
            if (hm.Success)
            {
                string key = hm.Groups[1].Value;
                // Header names compare case-insensitively, so "Bytes" together with "bytes" counts
                // as a repeat and the block is Damaged.
                if (headers.ContainsKey(key)) return Fail(ShareReadKind.Damaged, DamagedMessage);
                headers[key] = hm.Groups[2].Value.Trim();
                continue;
            }
            bodyStarted = true;
            // Spaces and tabs inside a Base64 line are dropped; other characters are kept so the
            // later pattern check can reject them.
            foreach (char c in line) if (c != ' ' && c != '\t') b64.Append(c);
        }

        string value;
        // A wrong or absent Format header gives NotSettings rather than Damaged, since the block
        // is not this kind of data at all.
        if (!headers.TryGetValue("Format", out value) || !string.Equals(value, Format, StringComparison.Ordinal))
            return Fail(ShareReadKind.NotSettings, NotSettingsMessage);
        foreach (string key in HeaderKeys)
            if (!headers.ContainsKey(key)) return Fail(ShareReadKind.Damaged, DamagedMessage);

        int version;
        // NumberStyles.None allows digits only, so signs and spaces fail, and "0" fails through
        // the < 1 test.
        if (!int.TryParse(headers["Version"], NumberStyles.None, CultureInfo.InvariantCulture, out version) || version < 1)
            return Fail(ShareReadKind.Damaged, DamagedMessage);
        if (version > FormatVersion)
            return Fail(ShareReadKind.NeedsNewerApp,
                "이 설정 데이터는 더 새로운 형식(버전 " + version + ")입니다. Portable Manager를 업데이트한 뒤 다시 불러오세요.");

        string minApp = headers["MinAppVersion"];
        int[] minParts = VersionParts(minApp);
        int[] appParts = VersionParts(appVersion);
        // An unreadable MinAppVersion header is Damaged, but an unreadable app version only skips
        // the comparison below.
        if (minParts == null) return Fail(ShareReadKind.Damaged, DamagedMessage);
        // 앱 버전을 알아보지 못하면 막지 않는다.
        if (appParts != null && CompareParts(minParts, appParts) > 0)
            return Fail(ShareReadKind.NeedsNewerApp,
                "이 설정 데이터는 Portable Manager " + minApp + " 이상이 필요합니다. 앱을 업데이트한 뒤 다시 불러오세요.");

        int expectedCount, byteCount;
        // Example: Programs "3" parses, while "+3" or "3.0" fails under NumberStyles.None; Bytes
        // must also be above zero.
        if (!int.TryParse(headers["Programs"], NumberStyles.None, CultureInfo.InvariantCulture, out expectedCount)
            || !int.TryParse(headers["Bytes"], NumberStyles.None, CultureInfo.InvariantCulture, out byteCount) || byteCount <= 0)
            return Fail(ShareReadKind.Damaged, DamagedMessage);
        // Rejected before decoding, so a huge claimed size costs nothing.
        if (byteCount > MaxJsonBytes) return Fail(ShareReadKind.TooLarge, TooLargeMessage);

        string sha = headers["SHA256"].ToLowerInvariant();
        if (!Regex.IsMatch(sha, @"^[0-9a-f]{64}$")) return Fail(ShareReadKind.Damaged, DamagedMessage);

        string b64Text = b64.ToString();
        // Requires a length that is a multiple of 4, only Base64 alphabet characters and at most
        // two trailing '='; FromBase64String still runs inside try.
        if (b64Text.Length == 0 || b64Text.Length % 4 != 0 || !Regex.IsMatch(b64Text, @"^[A-Za-z0-9+/]+={0,2}$"))
            return Fail(ShareReadKind.Damaged, DamagedMessage);
        byte[] body;
        try { body = Convert.FromBase64String(b64Text); }
        catch (FormatException) { return Fail(ShareReadKind.Damaged, DamagedMessage); }
        // Both the Bytes count and the hash must match the decoded bytes; either mismatch means
        // the text was altered or cut.
        if (body.Length != byteCount || !string.Equals(Sha256Hex(body), sha, StringComparison.Ordinal))
            return Fail(ShareReadKind.Damaged, DamagedMessage);

        // 여기서부터는 예상 밖의 모양을 추측으로 고치지 않고 거부한다.
        string json;
        // The second constructor argument makes invalid UTF-8 throw instead of turning into
        // U+FFFD; the catch maps that to Invalid.
        try { json = new UTF8Encoding(false, true).GetString(body); }
        catch (ArgumentException) { return Fail(ShareReadKind.Invalid, Invalid("문자 인코딩이 올바르지 않습니다")); }

        JsonNode document;
        try { document = ConfigJson.Parse(json); }
        catch (ConfigJsonException ex)
        {
            // Only the message prefix of ConfigJsonException separates duplicate-key errors from
            // other parse errors.
            return Fail(ShareReadKind.Invalid, Invalid(ex.Message.StartsWith("같은 키", StringComparison.Ordinal)
                ? "같은 항목이 두 번 있습니다" : "형식이 올바르지 않습니다"));
        }
        // Runs before any member lookup, so depth and repeated names are settled for the whole
        // tree first.
        string problem = TreeProblem(document, 0);
        if (problem.Length > 0) return Fail(ShareReadKind.Invalid, Invalid(problem));

        var root = document as JsonObjectNode;
        // A root that is an array or a scalar is refused here.
        if (root == null) return Fail(ShareReadKind.Invalid, Invalid("형식이 올바르지 않습니다"));
        // Unknown key names are passed through Short, so the message stays on one line with at
        // most 40 characters of the name.
        foreach (var member in root.Members)
            if (Array.IndexOf(RootKeys, member.Key) < 0)
                return Fail(ShareReadKind.Invalid, Invalid("알 수 없는 항목이 있습니다(" + Short(member.Key) + ")"));
        foreach (string key in RootKeys)
            if (root.Get(key) == null) return Fail(ShareReadKind.Invalid, Invalid("필요한 항목이 없습니다(" + key + ")"));

        // 머리말(바깥 글)과 내용(Base64 안)이 같은지 — 글을 여럿 이어 붙인 것을 막는 잠금.
        if (!string.Equals(StringOf(root.Get("Format")), Format, StringComparison.Ordinal))
            return Fail(ShareReadKind.NotSettings, NotSettingsMessage);
        JsonScalar innerVersion = root.Get("FormatVersion") as JsonScalar;
        // The inner FormatVersion must be a JSON number whose raw text equals the header value, so
        // "1" as a string, or 1.0, fails.
        if (innerVersion == null || innerVersion.IsString || innerVersion.Raw != version.ToString(CultureInfo.InvariantCulture))
            return Fail(ShareReadKind.Invalid, Invalid("머리말과 내용의 형식 버전이 다릅니다"));
        if (!string.Equals(StringOf(root.Get("MinAppVersion")), minApp, StringComparison.Ordinal))
            return Fail(ShareReadKind.Invalid, Invalid("머리말과 내용의 최소 앱 버전이 다릅니다"));

        var requires = root.Get("Requires") as JsonArrayNode;
        // At most 32 entries, each of which must be a string; a name missing from KnownFeatures
        // gives NeedsNewerApp rather than Invalid.
        if (requires == null || requires.Items.Count > 32) return Fail(ShareReadKind.Invalid, Invalid("필요한 기능 목록이 올바르지 않습니다"));
        foreach (JsonNode node in requires.Items)
        {
            string feature = StringOf(node);
            if (feature == null) return Fail(ShareReadKind.Invalid, Invalid("필요한 기능 목록이 올바르지 않습니다"));
            if (Array.IndexOf(KnownFeatures, feature) < 0)
                return Fail(ShareReadKind.NeedsNewerApp,
                    "이 설정 데이터에는 이 버전이 모르는 기능(" + Short(feature) + ")이 필요합니다. Portable Manager를 업데이트한 뒤 다시 불러오세요.");
        }

        var programs = root.Get("Programs") as JsonArrayNode;
        if (programs == null) return Fail(ShareReadKind.Invalid, Invalid("프로그램 목록이 올바르지 않습니다"));
        if (programs.Items.Count < 1 || programs.Items.Count > MaxPrograms)
            return Fail(ShareReadKind.Invalid, Invalid("프로그램 수가 허용 범위(1~1,000개)를 벗어났습니다"));
        // Each entry must be an object, but its members are not inspected here; the entry count
        // must then equal the Programs header.
        foreach (JsonNode node in programs.Items)
            if (!(node is JsonObjectNode)) return Fail(ShareReadKind.Invalid, Invalid("프로그램 항목의 형식이 올바르지 않습니다"));
        // 머리말의 프로그램 수와 실제 수를 맞춘다.
        if (programs.Items.Count != expectedCount) return Fail(ShareReadKind.Invalid, Invalid("머리말과 내용의 프로그램 수가 다릅니다"));

        // Only this path sets Json, Programs and MinAppVersion; Fail leaves them at their
        // defaults.
        return new ShareReadResult
        {
            Kind = ShareReadKind.Ok, Message = CheckedMessage,
            Json = json, Programs = expectedCount, MinAppVersion = minApp
        };
    }

    private static ShareReadResult Fail(ShareReadKind kind, string message)
    {
        return new ShareReadResult { Kind = kind, Message = message };
    }

    /// <summary>
    /// Example: Invalid("x") returns the fixed prefix, then "x", then a period.
    /// </summary>
    private static string Invalid(string why) { return "설정 데이터를 확인하지 못했습니다: " + why + "."; }

    private static string Short(string text)
    {
        string one = (text ?? "").Replace("\r", " ").Replace("\n", " ");
        // Line breaks become spaces first; text over 40 characters keeps its first 40 and gets an
        // ellipsis.
        return one.Length <= 40 ? one : one.Substring(0, 40) + "…";
    }

    private static string StringOf(JsonNode node)
    {
        var scalar = node as JsonScalar;
        // Non-string scalars, arrays, objects and null all give null, which Decode treats as the
        // wrong type.
        return (scalar != null && scalar.IsString) ? scalar.StringValue : null;
    }

    // 깊은 중첩·겹친 이름 거부. 한 번의 검사로 글의 모든 줄기를 돈다.
    private static string TreeProblem(JsonNode node, int depth)
    {
        // With MaxDepth 20, nodes at depth 21 fail; the root is 0, and each object member or array
        // item adds 1.
        if (depth > MaxDepth) return "너무 깊게 중첩되어 있습니다(최대 " + MaxDepth + "단계)";
        var obj = node as JsonObjectNode;
        if (obj != null)
        {
            // A fresh case-insensitive set per object, so "Name" and "name" in one object count as
            // a repeat even though they differ as JSON keys.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var member in obj.Members)
            {
                if (!seen.Add(member.Key)) return "같은 항목이 두 번 있습니다";
                string inner = TreeProblem(member.Value, depth + 1);
                if (inner.Length > 0) return inner;
            }
            return "";
        }
        var arr = node as JsonArrayNode;
        if (arr != null)
            foreach (JsonNode item in arr.Items)
            {
                string inner = TreeProblem(item, depth + 1);
                if (inner.Length > 0) return inner;
            }
        return "";
    }

    // 앞쪽 세 마디만 본다(1.4.0.0 → 1,4,0). 그보다 뒤나 이상한 표기는 판단하지 않는다.
    internal static int[] VersionParts(string text)
    {
        // Needs three parts of up to five digits each, which always fit in int, plus an optional
        // fourth that is matched and dropped; "1.4" or "v1.4.0" give null.
        Match m = Regex.Match((text ?? "").Trim(), @"^(\d{1,5})\.(\d{1,5})\.(\d{1,5})(?:\.\d{1,9})?$");
        if (!m.Success) return null;
        return new[]
        {
            int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
        };
    }

    private static int CompareParts(int[] left, int[] right)
    {
        for (int i = 0; i < 3; i++)
            if (left[i] != right[i]) return left[i] < right[i] ? -1 : 1;
        return 0;
    }

    // 엔진 실패 문구에서 표식([SHARE_*])을 떼고 첫 줄만 남긴다.
    public static string EngineMessage(string message, string fallback)
    {
        string text = (message ?? "").Trim();
        // Singleline lets the captured rest include later lines; they are cut off below.
        Match tag = Regex.Match(text, @"^\[(SHARE_[A-Z_]+)\]\s*(.*)$", RegexOptions.Singleline);
        if (tag.Success)
        {
            // Only this tag maps to the shared NotSettings message; any other SHARE_ tag is just
            // stripped.
            if (tag.Groups[1].Value == "SHARE_NOT_SETTINGS") return NotSettingsMessage;
            text = tag.Groups[2].Value;
        }
        int cut = text.IndexOfAny(new[] { '\r', '\n' });
        if (cut >= 0) text = text.Substring(0, cut);
        // Example: "[SHARE_X] failed\nmore" becomes "failed"; a first line over 200 characters is
        // cut to 200 plus an ellipsis; empty text returns fallback.
        if (text.Length > 200) text = text.Substring(0, 200) + "…";
        return text.Length > 0 ? text : fallback;
    }
}
}

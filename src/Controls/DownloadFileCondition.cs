/*
 * Builds a short description and a tooltip of which download file an application's settings
 * select. Describe switches on the lower-cased source type. Each branch, or a per-source helper,
 * appends readable rule lines to one shared list and returns the most concrete name the rules
 * allow. RegexToWildcard turns regular expressions into wildcards, using EscapedAt, ClassEnd,
 * GroupEnd and WordlessGroup to step over escapes, classes and groups. When no wildcard fits, the
 * raw expression is shown instead. The tooltip is a fixed lead followed by the collected rule
 * lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using PortableManager.App.Engine;

namespace PortableManager.App.Controls
{
    // Describes which file of an application gets downloaded, from the
    // file selection settings of its source. The file name itself is only
    // known once the version has been checked.
    internal static class DownloadFileCondition
    {
        /// <summary>
        /// Prefix starts Summary.Text, and Undecided follows it when no name could be derived.
        /// </summary>
        internal const string Prefix = "다운로드 할 파일 : ";
        internal const string Undecided = "버전 확인 시 결정";

        internal const string ToolTipLead = "지금 설정의 파일 선택 조건입니다(저장 전 수정 포함). "
                                          + "실제 파일 이름은 버전을 확인할 때 정해집니다.";

        /// <summary>
        /// Shown is the bare name (possibly empty), Text is the label line built from it, and
        /// ToolTip holds the lead plus one bullet per rule.
        /// </summary>
        internal sealed class Summary
        {
            public string Shown = "";
            public string Text = "";
            public string ToolTip = "";
        }

        // Shown = a name as concrete as the rule itself makes it; empty
        // when there is no decisive name.
        internal static Summary Describe(IDictionary<string, object> app)
        {
            List<string> rules = new List<string>();
            string shown = "";
            if (app != null) {
                // "GitHub" is passed as the fallback, and any value matching no case also goes to
                // the default branch, which treats the source as GitHub.
                string sourceType = EngineData.String(app, "SourceType", "GitHub").Trim().ToLowerInvariant();
                switch (sourceType) {
                    case "winget":
                        rules.Add("WinGet 매니페스트의 설치 파일 (버전 확인 때 정해짐)");
                        AddRule(rules, "설치 파일 형식", EngineData.String(app, "WinGetInstallerType", ""));
                        AddRule(rules, "아키텍처", EngineData.String(app, "WinGetArchitecture", ""));
                        break;
                    case "scoop":
                        rules.Add("Scoop manifest의 파일 (버전 확인 때 정해짐)");
                        break;
                    case "portableapps": {
                        string prefix = EngineData.String(app, "PortableAppsFilePrefix", "").Trim();
                        if (prefix.Length > 0) {
                            // Example: prefix "Foo" is shown as "Foo_*.paf.exe", a wildcard over
                            // the version part.
                            shown = prefix + "_*.paf.exe";
                            rules.Add("파일 이름 접두어: " + prefix + " (PortableApps.com 형식 " + prefix + "_버전.paf.exe)");
                        }
                        break;
                    }
                    case "sourceforge":
                        shown = DescribeRegex(EngineData.String(app, "SourceForgeFileRegex", ""),
                            true, "다운로드 파일 규칙 (정규식)", rules);
                        break;
                    case "website":
                        shown = DescribeWebsite(app, rules);
                        break;
                    case "filehorse": {
                        // FileNameOf keeps only the last path element, and returns empty for names
                        // with invalid characters, so such a name is neither shown nor listed.
                        string target = FileNameOf(EngineData.String(app, "FileHorseDownloadFileName", ""));
                        if (target.Length > 0) {
                            shown = target;
                            rules.Add("저장할 파일 이름: " + target);
                        }
                        AddRule(rules, "공식 다운로드 링크 규칙 (정규식)", EngineData.String(app, "FileHorseOfficialHrefRegex", ""));
                        break;
                    }
                    case "chocolatey": {
                        string payload = EngineData.String(app, "ChocolateyPayloadPath", "").Trim();
                        if (payload.Length > 0) {
                            // For this source the shown text is a phrase naming the path inside
                            // the package, not a plain file name.
                            shown = "패키지 안의 " + payload;
                            rules.Add("패키지 내부 파일 경로: " + payload + " (패키지는 버전 확인 때 정해짐)");
                        }
                        break;
                    }
                    default:
                        shown = DescribeGitHub(app, rules);
                        break;
                }
            }
            // With no rules the tooltip is only the lead; otherwise a blank line follows it, then
            // each rule on its own line after "- ".
            StringBuilder tip = new StringBuilder(ToolTipLead);
            if (rules.Count > 0) {
                tip.Append("\r\n");
                foreach (string line in rules) {
                    tip.Append("\r\n- ").Append(line);
                }
            }
            return new Summary {
                Shown = shown,
                Text = Prefix + (shown.Length > 0 ? shown : Undecided),
                ToolTip = tip.ToString()
            };
        }

        /// <summary>
        /// Blank or null values add nothing, so settings that are absent leave no line in the
        /// tooltip.
        /// </summary>
        private static void AddRule(List<string> rules, string kind, string value)
        {
            string trimmed = (value ?? "").Trim();
            if (trimmed.Length > 0) {
                rules.Add(kind + ": " + trimmed);
            }
        }

        private static string DescribeGitHub(IDictionary<string, object> app, List<string> rules)
        {
            // Any mode other than "Regex", including a missing one, treats the patterns as
            // wildcards.
            bool isRegex = EngineData.String(app, "AssetPatternMode", "Wildcard").Trim()
                .Equals("Regex", StringComparison.OrdinalIgnoreCase);
            List<string> sources = new List<string>();
            // AssetRegex may hold a list or a single string; list entries are trimmed and blank
            // ones dropped.
            IList list = EngineData.List(app, "AssetRegex");
            if (list != null) {
                foreach (object item in list) {
                    string value = Convert.ToString(item).Trim();
                    if (value.Length > 0) {
                        sources.Add(value);
                    }
                }
            } else {
                string source = EngineData.String(app, "AssetRegex", "").Trim();
                if (source.Length > 0) {
                    sources.Add(source);
                }
            }
            List<string> shown = new List<string>();
            foreach (string source in sources) {
                rules.Add((isRegex ? "파일 선택 규칙 (정규식): " : "파일 선택 규칙 (와일드카드): ") + source);
                // Regex sources are converted with whole = false, so an unanchored side gets '*';
                // when no wildcard fits, the raw regex is shown with a regex label.
                string visible = isRegex ? RegexToWildcard(source, false) : source;
                shown.Add(visible ?? "정규식 " + source);
            }
            // The exclusion rule is listed in the tooltip but never changes the shown name.
            AddRule(rules, "제외할 파일 규칙 (정규식)", EngineData.String(app, "ExcludeRegex", ""));
            if (shown.Count == 0) {
                return "";
            }
            if (shown.Count == 1) {
                // A lone "*" is replaced by an all-files phrase.
                return shown[0] == "*" ? "모든 파일 (*)" : shown[0];
            }
            // Several patterns are shown as their count followed by every name, joined with middle
            // dots, e.g. 2 rules "*.zip" and "*x64*".
            return "규칙 " + shown.Count + "개 · " + string.Join(" · ", shown.ToArray());
        }

        /// <summary>
        /// Fills the shown name by priority: save-as name, then the step-2, step and main file
        /// regexes in that order, then the query pair, the address regex and the link text. Every
        /// rule that is set is still listed.
        /// </summary>
        private static string DescribeWebsite(IDictionary<string, object> app, List<string> rules)
        {
            string shown = "";
            string saveAs = FileNameOf(EngineData.String(app, "WebsiteDownloadFileName", ""));
            if (saveAs.Length > 0) {
                shown = saveAs;
                rules.Add("다운로드 할때 사용할 이름: " + saveAs);
            }
            string[] regexKeys = new string[] { "WebsiteStep2FileRegex", "WebsiteStepFileRegex", "WebsiteFileRegex" };
            foreach (string key in regexKeys) {
                string source = EngineData.String(app, key, "").Trim();
                if (source.Length == 0) {
                    continue;
                }
                string kind = key == "WebsiteFileRegex" ? "다운로드 파일 규칙 (정규식)" : "중간 페이지의 파일 규칙 (정규식)";
                // DescribeRegex returns a non-empty string for any non-blank rule, so the first
                // regex present becomes the name when no save-as name exists.
                string name = DescribeRegex(source, true, kind, rules);
                if (shown.Length == 0) {
                    shown = name;
                }
            }
            string queryName = EngineData.String(app, "WebsiteLinkQueryName", "").Trim();
            string queryValue = EngineData.String(app, "WebsiteLinkQueryValue", "").Trim();
            if (queryName.Length > 0 || queryValue.Length > 0) {
                // Without a value only the name is shown. Example: name "file" and value
                // "setup.exe" give "file = setup.exe", and since the value looks like a file, the
                // shown name becomes "setup.exe".
                string pair = queryName + (queryValue.Length > 0 ? " = " + queryValue : "");
                rules.Add("주소의 항목 조건 (* 여러 글자 · ? 한 글자): " + pair);
                if (shown.Length == 0) {
                    shown = LooksLikeFile(queryValue) ? queryValue : "주소 항목 " + pair;
                }
            }
            string href = EngineData.String(app, "WebsiteHrefRegex", "").Trim();
            if (href.Length > 0) {
                rules.Add("다운로드 주소 조건 (정규식): " + href);
                if (shown.Length == 0) {
                    // The address regex is converted as a whole match, and only its last path
                    // segment is kept. Example: "/download/app-[0-9]+\.zip$" becomes
                    // "/download/app-*.zip", so the name is "app-*.zip".
                    string fileName = FilePart(RegexToWildcard(href, true));
                    if (fileName != null) {
                        shown = fileName;
                    }
                }
            }
            string linkText = EngineData.String(app, "WebsiteLinkText", "").Trim();
            if (linkText.Length > 0) {
                rules.Add("다운로드 링크의 글자: " + linkText);
                if (shown.Length == 0) {
                    shown = "링크 글자 '" + linkText + "'";
                }
            }
            return shown;
        }

        /// <summary>
        /// Lists the rule under the given kind and returns its wildcard, or the raw expression with
        /// a regex label. The result is empty only for a blank rule.
        /// </summary>
        private static string DescribeRegex(string rule, bool whole, string kind, List<string> rules)
        {
            string source = (rule ?? "").Trim();
            if (source.Length == 0) {
                return "";
            }
            rules.Add(kind + ": " + source);
            return RegexToWildcard(source, whole) ?? "정규식 " + source;
        }

        // The last path element of a configured file name; empty when it
        // holds characters a file name cannot have.
        private static string FileNameOf(string value)
        {
            // Backslashes are turned into slashes so both separators cut the path, e.g.
            // "dl\setup.exe" gives "setup.exe".
            string name = (value ?? "").Trim().Replace('\\', '/');
            int cut = name.LastIndexOf('/');
            if (cut >= 0) {
                name = name.Substring(cut + 1);
            }
            return name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 ? name : "";
        }

        private static bool LooksLikeFile(string value)
        {
            // True for text ending in a dot plus 1 to 8 letters or digits that has no '/', '=' or
            // '&', e.g. "setup.exe" but not "a=b.exe".
            return Regex.IsMatch(value ?? "", @"\.[A-Za-z0-9]{1,8}$")
                && (value ?? "").IndexOfAny(new[] { '/', '=', '&' }) < 0;
        }

        private static string FilePart(string addressPattern)
        {
            if (string.IsNullOrEmpty(addressPattern)) {
                return null;
            }
            int slash = addressPattern.LastIndexOf('/');
            string part = slash >= 0 ? addressPattern.Substring(slash + 1) : addressPattern;
            // A bare "*" or a segment without a file-like extension gives null, so the caller
            // keeps looking at later rules.
            return part.Length > 0 && part != "*" && LooksLikeFile(part) ? part : null;
        }

        // Shows a regular expression as a wildcard: literal characters stay,
        // a single class or '.' becomes '?', and repeats or groups become '*'.
        // null when the regex cannot be shown as a wildcard (alternatives,
        // repeated literals, letter escapes and so on).
        internal static string RegexToWildcard(string pattern, bool whole)
        {
            string p = (pattern ?? "").Trim();
            // The case-insensitive flag only affects matching, not the characters shown, so it is
            // dropped.
            if (p.StartsWith("(?i)", StringComparison.Ordinal)) {
                p = p.Substring(4);
            }
            // Patterns longer than 400 characters are not converted.
            if (p.Length == 0 || p.Length > 400) {
                return null;
            }
            // Without an anchor (or a whole-name match) any text may come
            // before or after the pattern.
            bool head = whole;
            bool tail = whole;
            if (p[0] == '^') {
                head = true;
                p = p.Substring(1);
            }
            // A '$' preceded by an odd number of backslashes is a literal dollar, not an anchor.
            if (p.Length > 0 && p[p.Length - 1] == '$' && !EscapedAt(p, p.Length - 1)) {
                tail = true;
                p = p.Substring(0, p.Length - 1);
            }
            StringBuilder sb = new StringBuilder();
            int next;
            for (int i = 0; i < p.Length; i = next) {
                char c = p[i];
                char literal = '\0';
                bool group = false;
                // \d, \w, \s and their uppercase forms stand for one character and become '?'.
                // Other letter or digit escapes (word boundaries, back-references) have no
                // wildcard form. An escaped '*' or '?' would read as a wildcard. All of these give
                // null, and any other escaped punctuation is kept as a literal.
                if (c == '\\') {
                    if (i + 1 >= p.Length) {
                        return null;
                    }
                    char escaped = p[i + 1];
                    next = i + 2;
                    if ("dwsDWS".IndexOf(escaped) < 0) {
                        if (char.IsLetterOrDigit(escaped) || escaped == '*' || escaped == '?') {
                            return null;
                        }
                        literal = escaped;
                    }
                } else if (c == '.') {
                    next = i + 1;
                } else if (c == '[') {
                    int classEnd = ClassEnd(p, i);
                    if (classEnd < 0) {
                        return null;
                    }
                    next = classEnd + 1;
                } else if (c == '(') {
                    int groupEnd = GroupEnd(p, i);
                    if (groupEnd < 0) {
                        return null;
                    }
                    string inner = p.Substring(i + 1, groupEnd - i - 1);
                    if (inner.StartsWith("?<", StringComparison.Ordinal)
                        && !inner.StartsWith("?<=", StringComparison.Ordinal)
                        && !inner.StartsWith("?<!", StringComparison.Ordinal)) {
                        int nameEnd = inner.IndexOf('>');
                        if (nameEnd < 0) {
                            return null;
                        }
                        inner = inner.Substring(nameEnd + 1);
                    } else if (inner.StartsWith("?:", StringComparison.Ordinal)) {
                        inner = inner.Substring(2);
                    } else if (inner.StartsWith("?", StringComparison.Ordinal)) {
                        return null;
                    }
                    if (inner.Length == 0 || !WordlessGroup(inner)) {
                        return null;
                    }
                    group = true;
                    next = groupEnd + 1;
                } else {
                    // Metacharacters that reach this branch are not part of a construct handled
                    // above, e.g. '|' or a '^' that is not leading, so the pattern cannot be
                    // shown.
                    if ("|)]{}+*?^$".IndexOf(c) >= 0) {
                        return null;
                    }
                    literal = c;
                    next = i + 1;
                }
                bool repeated = false;
                // A quantifier is '*', '+', '?' or a braced count, and one trailing '?' or '+'
                // after it is skipped too.
                if (next < p.Length && "*+?{".IndexOf(p[next]) >= 0) {
                    if (p[next] == '{') {
                        int close = p.IndexOf('}', next);
                        if (close < 0) {
                            return null;
                        }
                        next = close + 1;
                    } else {
                        next++;
                    }
                    if (next < p.Length && (p[next] == '?' || p[next] == '+')) {
                        next++;
                    }
                    repeated = true;
                }
                // A repeated literal, as in "a+", gives null because its length is unknown. An
                // unrepeated class, '.' or shorthand becomes '?', while a group or repeated item
                // becomes '*'.
                if (literal != '\0') {
                    if (repeated) {
                        return null;
                    }
                    sb.Append(literal);
                } else {
                    sb.Append(group || repeated ? '*' : '?');
                }
            }
            // Example: "setup.*\.exe" with whole = false builds "setup*.exe" and yields
            // "*setup*.exe*"; with ^ and $ it yields "setup*.exe". Runs of '*' collapse to one.
            string result = (head ? "" : "*") + sb.ToString() + (tail ? "" : "*");
            while (result.Contains("**")) {
                result = result.Replace("**", "*");
            }
            // Empty only when nothing was converted and both sides are anchored, e.g. "^" with
            // whole = true.
            return result.Length != 0 ? result : null;
        }

        private static bool EscapedAt(string p, int index)
        {
            int backslashes = 0;
            for (int i = index - 1; i >= 0 && p[i] == '\\'; i--) {
                backslashes++;
            }
            // Example: in "\\$" two backslashes precede '$', an even count, so the '$' is still an
            // anchor.
            return backslashes % 2 == 1;
        }

        // Index of the ']' closing the character class opened at 'open'; -1 if none.
        private static int ClassEnd(string p, int open)
        {
            int i = open + 1;
            // A '^' negation, and a ']' placed first, belong to the class rather than closing it.
            if (i < p.Length && p[i] == '^') {
                i++;
            }
            if (i < p.Length && p[i] == ']') {
                i++;
            }
            for (; i < p.Length; i++) {
                if (p[i] == '\\') {
                    i++;
                    continue;
                }
                // A nested '[' inside a class is rejected rather than parsed.
                if (p[i] == '[') {
                    return -1;
                }
                if (p[i] == ']') {
                    return i;
                }
            }
            return -1;
        }

        // Index of the ')' closing the group opened at 'open'; -1 if none.
        private static int GroupEnd(string p, int open)
        {
            int depth = 0;
            bool inClass = false;
            // Counting starts at the opening '(' itself, so depth reaches 1 there. Escaped
            // characters and parentheses inside classes are skipped, and an unbalanced group gives
            // -1.
            for (int i = open; i < p.Length; i++) {
                char c = p[i];
                if (c == '\\') {
                    i++;
                } else if (inClass) {
                    if (c == ']') {
                        inClass = false;
                    }
                } else if (c == '[') {
                    inClass = true;
                } else if (c == '(') {
                    depth++;
                } else if (c == ')') {
                    depth--;
                    if (depth == 0) {
                        return i;
                    }
                }
            }
            return -1;
        }

        // True when a group holds no letters, no alternatives and only
        // non-capturing inner groups.
        private static bool WordlessGroup(string inner)
        {
            bool inClass = false;
            for (int i = 0; i < inner.Length; i++) {
                char c = inner[i];
                // Escaped characters are skipped, so "(\d+)" passes while "(x64|x86)" fails on its
                // letters and its '|'.
                if (c == '\\') {
                    i++;
                } else if (inClass) {
                    if (c == ']') {
                        inClass = false;
                    }
                } else if (c == '[') {
                    inClass = true;
                } else if (c == '|') {
                    return false;
                } else if (c == '(') {
                    if (i + 1 < inner.Length && inner[i + 1] == '?') {
                        if (i + 2 < inner.Length && inner[i + 2] == ':') {
                            i += 2;
                        } else {
                            return false;
                        }
                    }
                } else if (char.IsLetter(c)) {
                    return false;
                }
            }
            // An unclosed class makes the group unusable.
            return !inClass;
        }
    }
}

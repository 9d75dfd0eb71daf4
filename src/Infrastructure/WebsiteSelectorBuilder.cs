/*
 * Turns one chosen download link into a saved website rule. Build first decides whether the
 * version comes from the file name, using TryFileNameVersion, or from page text. In the file-name
 * case it generalises the name into a version regex or a wildcard with GeneraliseVersion. In the
 * page-text case it picks the narrowest mix of link text, query and href that Count, through
 * Matches, finds on exactly one candidate. Summary and DescribeCurrent turn the chosen conditions
 * into a label, while VersionRuleForLabel and MergeHosts build separate rule strings.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Website 규칙을 동일한 구성으로 만들기 위한 순수 도우미입니다.
    /// 파일명은 대표 후보에서 결정하고, 링크 선택자는 후보 목록에서 유일하게 맞는 조건으로 결정합니다.
    /// </summary>
    internal static class WebsiteSelectorBuilder
    {
        /// <summary>
        /// Needs at least two dot-separated numeric parts, so "1.2" or "10.0.3" is captured but a
        /// bare "12" never is.
        /// </summary>
        internal const string VersionGroup = @"(?<version>[0-9]+(?:\.[0-9]+)+)";

        /// <summary>
        /// The lookbehind keeps a match from starting in the middle of a longer run of digits.
        /// </summary>
        private static readonly Regex DottedNumber =
            new Regex(@"(?<![0-9])[0-9]+(?:\.[0-9]+)+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored at the end, so it asks whether the text just before a number ends in a platform
        /// tag. For example, "App-x" + "64" gives "App-x64", which matches.
        /// </summary>
        private static readonly Regex PlatformTag =
            new Regex(@"(?:^|[^a-z0-9])(?:x86[-_]64|x64|x86|x32|amd64|arm64|arm32|aarch64|win64|win32|i[3-6]86|ia32|ia64)$",
                      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Trailing alphanumeric run, which may be empty; used to read the word just before a dot.
        /// </summary>
        private static readonly Regex WordAtEnd =
            new Regex(@"[A-Za-z0-9]*$", RegexOptions.CultureInvariant);
        private static readonly Regex HasLetter =
            new Regex(@"[A-Za-z]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Each "%XX" becomes "%__", which keeps the same length so match indexes still point into
        /// the original text.
        /// </summary>
        private static readonly Regex PercentEscape =
            new Regex(@"%[0-9A-Fa-f]{2}", RegexOptions.CultureInvariant);
        /// <summary>
        /// Tested on the text after a number ending in "7", to spot a "7z" extension glued to the
        /// version.
        /// </summary>
        private static readonly Regex SevenZipEnd =
            new Regex(@"^[zZ](?![A-Za-z0-9])", RegexOptions.CultureInvariant);

        /// <summary>
        /// 파일명에서 버전처럼 보이는 첫 점 숫자 구간을 찾습니다(대소문자 구분).
        /// 플랫폼 태그(x64 등)와 7z 확장자는 버전으로 취급하지 않습니다.
        /// </summary>
        internal static bool TryFileNameVersion(string text, out int index, out string value)
        {
            // Defaults returned when no dotted number survives the filters below.
            index = -1;
            value = "";
            string work = PercentEscape.Replace(text ?? "", "%__"); // %XX 인코딩의 숫자를 버전으로 오인하지 않음
            foreach (Match match in DottedNumber.Matches(work))
            {
                int start = match.Index;
                string[] parts = match.Value.Split('.');
                // "App.1.2.7z" matches "1.2.7" followed by "z", so the trailing "7" is dropped and
                // the value becomes "1.2".
                if (parts[parts.Length - 1] == "7" && SevenZipEnd.IsMatch(work.Substring(match.Index + match.Length)))
                {
                    if (parts.Length < 3)
                        continue; // "SomeApp 1 7z"는 버전이 없으므로 조각을 오인하지 않음
                    string[] trimmed = new string[parts.Length - 1];
                    Array.Copy(parts, 0, trimmed, 0, trimmed.Length);
                    parts = trimmed;
                }
                // "App-x64.2.1.exe" matches "64.2.1", and the prefix plus "64" ends in a platform
                // tag, so the first part belongs to the tag.
                if (PlatformTag.IsMatch(work.Substring(0, start) + parts[0]))
                {
                    if (parts.Length < 3)
                        continue; // "GoodSync.v1003.x64.exe"의 v1003까지 버전으로 오인하지 않음
                    // Moves the index past the tag digits and their dot: in "App-x64.2.1.exe"
                    // start goes from 5 to 8 and the value becomes "2.1".
                    start += parts[0].Length + 1;
                    string[] trimmed = new string[parts.Length - 1];
                    Array.Copy(parts, 1, trimmed, 0, trimmed.Length);
                    parts = trimmed;
                }
                else if (start > 0 && work[start - 1] == '.')
                {
                    // When the number directly follows a dot, the word before that dot decides the
                    // case: an all-digit word means this is a leftover piece, while an empty word
                    // or a word with letters is accepted.
                    string prev = WordAtEnd.Match(work.Substring(0, start - 1)).Value;
                    if (prev.Length > 0 && !HasLetter.IsMatch(prev))
                        continue; // 이름 없는 확장자(.1.0.tar.gz) 뒤의 조각은 버전이 아님
                }
                // The first match that passes the filters wins, and its index is valid for the
                // caller's original text.
                index = start;
                value = string.Join(".", parts);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 대표 후보와 다른 개별 링크 결과를 바탕으로 Website 저장값을 일관되게 만듭니다.
        /// 파일명이 버전을 포함하지 않으면 본문 버전 규칙으로 폴백합니다.
        /// </summary>
        public static WebsiteSelection Build(WebsitePickerData data, WebsiteLinkCandidate chosen,
                                             string currentVersionSource, string currentVersionRegex,
                                             string currentFileRegex)
        {
            if (data == null) throw new ArgumentNullException("data");
            if (chosen == null) throw new ArgumentNullException("chosen");

            WebsiteSelection s = new WebsiteSelection();
            // Uniqueness is judged only among allowed candidates, plus the chosen link, which is
            // added if it is not already present.
            List<WebsiteLinkCandidate> links = new List<WebsiteLinkCandidate>();
            foreach (WebsiteLinkCandidate c in data.Candidates)
                if (c.Allowed) links.Add(c);
            if (!links.Contains(chosen)) links.Add(chosen);

            string fileName = (chosen.FileName ?? "").Trim();
            int versionIndex = -1;
            string version = "";
            bool fileVersion = fileName.Length > 0 && TryFileNameVersion(fileName, out versionIndex, out version);
            // An explicit "PageText" setting, compared case-insensitively, forces the page-text
            // path even when the file name contains a version.
            bool pageVersionRequested = string.Equals(currentVersionSource, "PageText",
                                                      StringComparison.OrdinalIgnoreCase);
            bool useFileVersion = fileVersion && !pageVersionRequested;

            s.VersionSource = useFileVersion ? "FileName" : "PageText";
            s.FileName = fileName;

            string linkText = chosen.FirstText;
            int textIndex;
            string textValue;
            // Link text that carries a version would stop matching after the next release, so it
            // is only used as a selector when no version is found in it.
            bool textHasVersion = TryFileNameVersion(linkText, out textIndex, out textValue);

            if (useFileVersion)
            {
                // "App-1.2.3-x64.zip" with index 4 and length 5 becomes
                // "App-(?<version>…)-x64\.zip"; the text around the version is escaped.
                s.FileRegex = GeneraliseVersion(fileName, versionIndex, version.Length, true);
                s.VersionRegex = "";
                s.Version = version;
                // 링크 문구는 버전을 포함하지 않을 때만 표시문자로 사용합니다.
                if (linkText.Length > 0 && !textHasVersion)
                    s.LinkText = linkText;
                // The query condition is only used when its value is exactly the file name and has
                // no '*' or '?', because that value is rewritten into a wildcard, here
                // "App-*-x64.zip".
                if (chosen.QueryFileParam.Length > 0
                    && chosen.QueryFileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                    && fileName.IndexOfAny(new[] { '*', '?' }) < 0)
                {
                    s.QueryName = chosen.QueryFileParam;
                    s.QueryValue = GeneraliseVersion(fileName, versionIndex, version.Length, false);
                }
                s.MethodSummary = Summary(s, "파일명 규칙");
                return s;
            }

            // 본문 버전: 현재 버전 규칙을 우선 사용하고 없으면 자동 규칙을 사용합니다.
            s.VersionRegex = !string.IsNullOrWhiteSpace(currentVersionRegex)
                ? currentVersionRegex.Trim() : (data.SuggestedVersionRegex ?? "").Trim();
            s.Version = !string.IsNullOrWhiteSpace(currentVersionRegex)
                ? data.PageVersion : data.SuggestedVersion;
            if (s.VersionRegex.Length == 0)
                s.Notes.Add("페이지 본문에서 버전을 자동으로 찾지 못했습니다. "
                          + "'Website 설정 도우미'의 '버전 문구 붙여넣기'로 규칙을 만들거나, "
                          + "'버전 찾기 규칙'을 직접 입력하세요(예: Version\\s+(?<version>[0-9]+(?:\\.[0-9]+)+)).");

            // An existing file rule is kept only if it still matches the whole new file name,
            // case-insensitively.
            s.FileRegex = FileRuleStillMatches(currentFileRegex, fileName) ? currentFileRegex.Trim() : "";

            // 본문 버전에서도 개별 링크 결과로 파일명 선택자를 일관되게 결정합니다.
            string sel = linkText.Length > 0 && !textHasVersion ? linkText : "";
            bool queryKnown = chosen.QueryFileParam.Length > 0 && chosen.QueryFileName.Length > 0
                              && chosen.QueryFileName.IndexOfAny(new[] { '*', '?' }) < 0;
            string qn = queryKnown ? chosen.QueryFileParam : "";
            string qv = queryKnown ? chosen.QueryFileName : "";
            // Tries, in order, text plus query, then text alone, then query alone, and keeps the
            // first that matches exactly one link in the list.
            if (sel.Length > 0 && queryKnown && Count(links, sel, qn, qv, "") == 1)
            {
                s.LinkText = sel; s.QueryName = qn; s.QueryValue = qv;
            }
            else if (sel.Length > 0 && Count(links, sel, "", "", "") == 1)
            {
                s.LinkText = sel;
            }
            else if (queryKnown && Count(links, "", qn, qv, "") == 1)
            {
                s.QueryName = qn; s.QueryValue = qv;
            }
            else
            {
                // When no combination is unique, every available condition is kept and an escaped
                // href pins this exact URL, since Matches requires a full-length match.
                s.LinkText = sel;
                if (queryKnown) { s.QueryName = qn; s.QueryValue = qv; }
                s.HrefRegex = Regex.Escape(chosen.Href ?? "");
            }
            s.MethodSummary = Summary(s, s.FileRegex.Length > 0 ? "파일명 규칙" : "");
            return s;
        }

        /// <summary>파일명의 버전 조각을 정규식 캡처 또는 와일드카드로 일반화합니다.</summary>
        internal static string GeneraliseVersion(string fileName, int versionIndex, int versionLength, bool regex)
        {
            // Requires versionIndex and versionLength to lie within fileName; otherwise Substring
            // throws.
            string prefix = fileName.Substring(0, versionIndex);
            string suffix = fileName.Substring(versionIndex + versionLength);
            if (regex)
                return Regex.Escape(prefix) + VersionGroup + Regex.Escape(suffix);
            return prefix + "*" + suffix;
        }

        /// <summary>표시문자/Query/href 조건에 맞는 후보 수를 계산합니다.</summary>
        internal static int Count(IList<WebsiteLinkCandidate> candidates, string linkText, string queryName,
                                  string queryValue, string hrefRegex)
        {
            // Conditions left blank are skipped by Matches, so with all conditions blank the count
            // equals the list size.
            int n = 0;
            foreach (WebsiteLinkCandidate c in candidates)
                if (Matches(c, linkText, queryName, queryValue, hrefRegex)) n++;
            return n;
        }

        /// <summary>
        /// All non-blank conditions must hold together; each one that is blank is ignored.
        /// </summary>
        internal static bool Matches(WebsiteLinkCandidate c, string linkText, string queryName,
                                     string queryValue, string hrefRegex)
        {
            if (!string.IsNullOrWhiteSpace(linkText))
            {
                // Whitespace is collapsed on both sides and compared case-insensitively against
                // any of the candidate's texts.
                string want = Collapse(linkText);
                bool hit = false;
                foreach (string t in c.Texts)
                    if (string.Equals(Collapse(t), want, StringComparison.OrdinalIgnoreCase)) { hit = true; break; }
                if (!hit) return false;
            }
            if (!string.IsNullOrWhiteSpace(queryName))
            {
                bool hit = false;
                foreach (KeyValuePair<string, string> pair in ParseQuery(c.Query))
                {
                    if (string.Equals(pair.Key, queryName.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // With a blank value, the presence of a matching query name is enough;
                        // otherwise some value must fit the wildcard pattern.
                        if (string.IsNullOrWhiteSpace(queryValue) || WildcardMatch(queryValue.Trim(), pair.Value))
                        { hit = true; break; }
                    }
                }
                if (!hit) return false;
            }
            if (!string.IsNullOrWhiteSpace(hrefRegex))
            {
                Match m = new Regex(hrefRegex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                    TimeSpan.FromSeconds(2)).Match(c.Href ?? "");
                // The regex must cover the whole href, not just some part of it.
                if (!m.Success || m.Index != 0 || m.Length != (c.Href ?? "").Length) return false;
            }
            return true;
        }

        internal static bool WildcardMatch(string pattern, string value)
        {
            // Escapes everything, then turns the escaped '*' and '?' back into ".*" and ".";
            // "App-*.zip" therefore matches "app-1.2.zip", ignoring case.
            string regex = "^" + Regex.Escape(pattern ?? "").Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(value ?? "", regex, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                 TimeSpan.FromSeconds(2));
        }

        private static bool FileRuleStillMatches(string fileRegex, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileRegex) || string.IsNullOrWhiteSpace(fileName))
                return false;
            try
            {
                // An invalid pattern throws ArgumentException, which is caught below and treated
                // as no longer matching.
                Match m = new Regex(fileRegex.Trim(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                                    TimeSpan.FromSeconds(2)).Match(fileName);
                return m.Success && m.Index == 0 && m.Length == fileName.Length;
            }
            catch (ArgumentException) { return false; }
        }

        private static string Collapse(string text)
        {
            // Runs of whitespace become one space and the ends are trimmed, so "Download\n  now"
            // compares equal to "Download now".
            return Regex.Replace(text ?? "", @"\s+", " ").Trim();
        }

        /// <summary>선택한 방식을 요약합니다.</summary>
        internal static string Summary(WebsiteSelection s, string extra)
        {
            // Labels appear in a fixed order joined by " + "; a query with no value is labelled by
            // name only.
            List<string> parts = new List<string>();
            if (s.LinkText.Length > 0) parts.Add("표시문자");
            if (s.QueryName.Length > 0) parts.Add(s.QueryValue.Length > 0 ? "Query 파일명" : "Query 이름");
            if (s.HrefRegex.Length > 0) parts.Add("href 규칙");
            if (!string.IsNullOrEmpty(extra)) parts.Add(extra);
            return parts.Count > 0 ? string.Join(" + ", parts.ToArray()) : "(조건 없음)";
        }

        /// <summary>현재 규칙값이 가리키는 방식 설명(메시지용).</summary>
        public static string DescribeCurrent(string linkText, string queryName, string queryValue,
                                             string hrefRegex, string fileRegex)
        {
            // Builds a throwaway selection from the trimmed raw values so that Summary can be
            // reused; the file regex is only checked for being blank.
            WebsiteSelection s = new WebsiteSelection();
            s.LinkText = (linkText ?? "").Trim();
            s.QueryName = (queryName ?? "").Trim();
            s.QueryValue = (queryValue ?? "").Trim();
            s.HrefRegex = (hrefRegex ?? "").Trim();
            return Summary(s, string.IsNullOrWhiteSpace(fileRegex) ? "" : "파일명 규칙");
        }

        internal static string VersionRuleForLabel(string label)
        {
            return VersionRuleForLabel(label, false);
        }

        /// <summary>"Release 1.0"/"Version: v1.0" 라벨에 붙는 버전을 잡는 이식형 정규식입니다.</summary>
        internal static string VersionRuleForLabel(string label, bool wholeNumber)
        {
            // 라벨 토큰 사이의 공백은 \s+로 보고, "Ver"/"Ver." 토큰은 마침표를 선택적으로 봅니다.
            List<string> tokens = new List<string>();
            // The label is split on whitespace; a token "Ver" or "Ver.", in any case, is written
            // as Ver\.? and every other token is escaped literally.
            foreach (string tokenText in Regex.Split((label ?? "").Trim(), @"\s+"))
                if (tokenText.Length > 0)
                    tokens.Add(Regex.IsMatch(tokenText, @"^(?i)ver\.?$") ? @"Ver\.?" : Regex.Escape(tokenText));
            if (tokens.Count == 0) return "";
            // For "Version" this gives (?i)\bVersion\s*[:\-]?\s*v? followed by the version group,
            // which accepts "Version: v1.2" and "version 1.2". In wholeNumber mode only an integer
            // with no trailing digit and no ".N" or ",N" is taken, so "Build 12.3" does not match.
            return @"(?i)\b" + string.Join(@"\s+", tokens.ToArray()) + @"\s*[:\-]?\s*v?"
                 + (wholeNumber ? @"(?<version>[0-9]+)(?![0-9]|[.,][0-9])" : VersionGroup);
        }

        /// <summary>html-selector 목록(;)에 host를 보완합니다(중복 없음).</summary>
        public static string MergeHosts(string current, IEnumerable<string> hosts)
        {
            // Current entries come first, then new hosts; all are trimmed and lowercased, blanks
            // are dropped and first occurrences are kept. For example, "A.com; b.com" plus
            // {"a.com","c.com"} gives "a.com;b.com;c.com".
            List<string> list = new List<string>();
            foreach (string part in (current ?? "").Split(';'))
            {
                string norm = part.Trim().ToLowerInvariant();
                if (norm.Length > 0 && !list.Contains(norm)) list.Add(norm);
            }
            if (hosts != null)
            {
                foreach (string host in hosts)
                {
                    string norm = (host ?? "").Trim().ToLowerInvariant();
                    if (norm.Length > 0 && !list.Contains(norm)) list.Add(norm);
                }
            }
            return string.Join(";", list.ToArray());
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseQuery(string query)
        {
            // Splits on '&' and then at the first '='; a pair with no '=' gets an empty value, and
            // nothing is URL-decoded.
            foreach (string pair in (query ?? "").Split('&'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                yield return new KeyValuePair<string, string>(
                    (equals >= 0 ? pair.Substring(0, equals) : pair).Trim(),
                    equals >= 0 ? pair.Substring(equals + 1).Trim() : "");
            }
        }
    }
}

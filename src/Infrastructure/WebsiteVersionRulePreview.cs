/*
 * Evaluates a user's version regex against page text that was already fetched and reports the
 * outcome as a state, the first version and up to five distinct matches; Describe turns that
 * result into a single status line. The check order in Evaluate decides which state wins: an empty
 * rule before a missing page, a compile error before a missing group, and a match timeout is also
 * reported as Invalid.
 */
using System;
using System.Text.RegularExpressions;

namespace PortableManager.App.Infrastructure {
    /// <summary>
    /// Evaluate sets Found for exactly one distinct version and Multiple for two or more.
    /// </summary>
    internal enum VersionRulePreviewState {
        NoRule,
        NoPage,
        Invalid,
        NoGroup,
        NotFound,
        Found,
        Multiple
    }

    internal sealed class VersionRulePreview {
        public VersionRulePreviewState State;
        public string Version = "";
        public readonly System.Collections.Generic.List<string> Matches = new System.Collections.Generic.List<string>();
        public string Error = "";
    }

    // Applies a user-entered version rule to text the helper has already downloaded. This is
    // deliberately local: editing a rule must not make another HTTP request.
    internal static class WebsiteVersionRulePreview {
        public static VersionRulePreview Evaluate(string rule, string pageText) {
            var preview = new VersionRulePreview();
            // A null or whitespace-only rule counts as no rule, and the trimmed text is what gets
            // compiled.
            var text = (rule ?? "").Trim();
            if (text.Length == 0) {
                preview.State = VersionRulePreviewState.NoRule;
                return preview;
            }
            // Checked after the rule, so an empty rule reports NoRule even when no page is loaded.
            if (String.IsNullOrEmpty(pageText)) {
                preview.State = VersionRulePreviewState.NoPage;
                return preview;
            }

            Regex expression;
            try {
                // Matching ignores case and culture; a malformed pattern throws ArgumentException,
                // and each match step is limited to two seconds.
                expression = new Regex(text, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(2));
            } catch (ArgumentException exception) {
                preview.State = VersionRulePreviewState.Invalid;
                preview.Error = exception.Message;
                return preview;
            }

            // The group must be named exactly "version"; Array.IndexOf compares with exact string
            // equality, so "Version" does not count.
            if (Array.IndexOf(expression.GetGroupNames(), "version") < 0) {
                preview.State = VersionRulePreviewState.NoGroup;
                return preview;
            }

            try {
                // Matches are found lazily while enumerating, so a timeout can surface inside this
                // loop, which is why the try wraps it.
                foreach (Match match in expression.Matches(pageText)) {
                    var group = match.Groups["version"];
                    var candidate = group.Success ? group.Value.Trim() : "";
                    // Empty or unmatched groups are skipped and repeats are dropped after
                    // trimming; a page with "1.2", "1.2", "1.3" yields ["1.2", "1.3"].
                    if (candidate.Length > 0 && !preview.Matches.Contains(candidate)) {
                        preview.Matches.Add(candidate);
                    }
                    // Stops after five distinct versions, so long pages are not scanned to the
                    // end.
                    if (preview.Matches.Count >= 5) { break; }
                }
            } catch (RegexMatchTimeoutException) {
                preview.State = VersionRulePreviewState.Invalid;
                preview.Error = "규칙 확인 시간이 너무 오래 걸립니다(2초).";
                return preview;
            }

            if (preview.Matches.Count == 0) {
                preview.State = VersionRulePreviewState.NotFound;
                return preview;
            }

            // The first match in page order becomes the version, so in the example above Version
            // is "1.2" and State is Multiple.
            preview.Version = preview.Matches[0];
            preview.State = preview.Matches.Count > 1 ? VersionRulePreviewState.Multiple : VersionRulePreviewState.Found;
            return preview;
        }

        public static string Describe(VersionRulePreview preview) {
            if (preview == null) { return ""; }
            // Found falls to the default branch and shows only the version; a null preview gives
            // "".
            switch (preview.State) {
                case VersionRulePreviewState.NoRule:
                    return "현재 감지 버전: - (버전 찾기 규칙을 입력하세요)";
                case VersionRulePreviewState.NoPage:
                    return "현재 감지 버전: 파일 찾기 테스트 후 표시 (페이지를 한 번 읽어 두면, 규칙을 고칠 때마다 다시 요청하지 않고 바로 확인합니다)";
                case VersionRulePreviewState.Invalid:
                    return "현재 감지 버전: 규칙 오류 - " + preview.Error;
                case VersionRulePreviewState.NoGroup:
                    return "현재 감지 버전: 규칙에 (?<version>...) 부분이 필요합니다";
                case VersionRulePreviewState.NotFound:
                    return "현재 감지 버전: 찾지 못함 (이 규칙으로는 페이지에서 버전을 찾을 수 없습니다)";
                case VersionRulePreviewState.Multiple:
                    return "현재 감지 버전: " + preview.Version + " · 주의: 여러 버전이 일치합니다(" + String.Join(", ", preview.Matches.ToArray()) + "). 첫 번째를 사용합니다";
                default:
                    return "현재 감지 버전: " + preview.Version;
            }
        }
    }
}

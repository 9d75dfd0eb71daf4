/*
 * Turns the helper's decoded discovery dictionary into a mutable summary, lets the user replace
 * the helper's pick through ApplyChoice, and renders the auto-setup card rows and one status line
 * from whatever state the summary holds at that moment. From fills every field with a default when
 * a key is absent, so even a null input yields a usable summary. ApplyChoice rewrites DownloadUrl,
 * FileName, Fields, Decision and Complete together, and CardLines, StatusText and Chosen read
 * those same members, so they reflect a user's pick only when called after ApplyChoice. Provider
 * picks the branch throughout: "SourceForge" (any case) uses the SourceForge-specific Fields keys,
 * and any other provider uses keys prefixed with the provider name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    // The .NET-side read model of the helper's official-download discovery result:
    // the provider, versions, links, download URL, file name and kind, the allowed hosts,
    // the install-method suggestion and the setting fields, plus the candidate files
    // and the card and status text the auto setup shows for them.
    internal sealed class AggregatorAutoSummary {
        // Built from the decoded helper data; null-safe for every key.
        public static AggregatorAutoSummary From(IDictionary<string, object> data) {
            // A null dictionary returns the defaults: empty strings, InstallMode "Auto", false
            // flags and empty lists and Fields.
            var summary = new AggregatorAutoSummary();
            if (data == null) { return summary; }

            summary.Provider = global::PortableManager.App.Engine.EngineData.String(data, "Provider", "");
            summary.Name = global::PortableManager.App.Engine.EngineData.String(data, "Name", "");
            summary.Version = global::PortableManager.App.Engine.EngineData.String(data, "Version", "");
            summary.PageUrl = global::PortableManager.App.Engine.EngineData.String(data, "PageUrl", "");
            summary.HomepageUrl = global::PortableManager.App.Engine.EngineData.String(data, "HomepageUrl", "");
            summary.OfficialPageUrl = global::PortableManager.App.Engine.EngineData.String(data, "OfficialPageUrl", "");
            summary.DownloadUrl = global::PortableManager.App.Engine.EngineData.String(data, "DownloadUrl", "");
            summary.FileName = global::PortableManager.App.Engine.EngineData.String(data, "FileName", "");
            summary.FileKind = global::PortableManager.App.Engine.EngineData.String(data, "FileKind", "");
            summary.AllowedHosts = global::PortableManager.App.Engine.EngineData.String(data, "AllowedHosts", "");
            // The fallback "Auto" matches the field initializer, so a missing key and a null input
            // give the same install mode.
            summary.InstallMode = global::PortableManager.App.Engine.EngineData.String(data, "InstallMode", "Auto");
            summary.SiteFileName = global::PortableManager.App.Engine.EngineData.String(data, "SiteFileName", "");
            summary.LinkVersion = global::PortableManager.App.Engine.EngineData.String(data, "LinkVersion", "");
            summary.IsPortable = global::PortableManager.App.Engine.EngineData.Boolean(data, "IsPortable", false);
            summary.VersionChecked = global::PortableManager.App.Engine.EngineData.Boolean(data, "VersionChecked", false);
            summary.Complete = global::PortableManager.App.Engine.EngineData.Boolean(data, "Complete", false);

            // Blank entries are dropped and the rest are trimmed, keeping the helper's order.
            AddStrings(summary.OtherFiles, global::PortableManager.App.Engine.EngineData.List(data, "OtherFiles"));
            AddStrings(summary.Warnings, global::PortableManager.App.Engine.EngineData.List(data, "Warnings"));

            var fields = global::PortableManager.App.Engine.EngineData.Dictionary(data, "Fields");
            if (fields != null) {
                foreach (var pair in fields) {
                    // Fields compares keys ignoring case, so two helper keys that differ only in
                    // case end in one entry, the later one winning; null values are stored as ""
                    // so readers never see null here.
                    summary.Fields[pair.Key] = pair.Value == null ? "" : Convert.ToString(pair.Value);
                }
            }

            summary.Decision = global::PortableManager.App.Engine.EngineData.String(data, "Decision", "");
            summary.Reason = global::PortableManager.App.Engine.EngineData.String(data, "Reason", "");
            // The fallback depends on Version, which is read above, so without an explicit
            // "VersionFound" key a non-empty version counts as found.
            summary.VersionFound = global::PortableManager.App.Engine.EngineData.Boolean(data, "VersionFound", summary.Version.Length > 0);
            summary.FileSearch = global::PortableManager.App.Engine.EngineData.String(data, "FileSearch", "");
            var candidates = global::PortableManager.App.Engine.EngineData.List(data, "Candidates");
            if (candidates != null) {
                foreach (var raw in candidates) {
                    // Entries that are not dictionaries become null through the cast, and From
                    // returns null for those and for entries with an empty Url, so both are
                    // skipped rather than added.
                    var choice = DownloadChoice.From(raw as IDictionary<string, object>);
                    if (choice != null) { summary.Candidates.Add(choice); }
                }
            }
            return summary;
        }

        /// <summary>
        /// Converts each item with Convert.ToString, keeps only non-blank values and trims them
        /// before appending to target.
        /// </summary>
        private static void AddStrings(
            List<string> target, IList values) {
            if (values == null) { return; }
            foreach (var item in values) {
                var value = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(value)) { target.Add(value.Trim()); }
            }
        }

        public string Provider = "";
        public string Name = "";
        public string Version = "";
        public string PageUrl = "";
        public string HomepageUrl = "";
        public string OfficialPageUrl = "";
        public string DownloadUrl = "";
        public string FileName = "";
        public string FileKind = "";
        public string AllowedHosts = "";             // helper's allow list
        public string InstallMode = "Auto";
        public string SiteFileName = "";
        public string LinkVersion = "";
        public bool IsPortable;
        public bool VersionChecked;
        public bool Complete;
        public readonly List<string> OtherFiles = new List<string>();
        public readonly List<string> Warnings = new List<string>();

        // Setting fields keyed by name ("SourceForgePath", provider + "OfficialHrefRegex", ...).
        public readonly Dictionary<string, string> Fields =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Decision (helper): Choose=offered as candidates (user picks); User=picked by the user.
        public string Decision = "";
        public string Reason = "";                   // why recommended / why not
        public readonly List<DownloadChoice> Candidates = new List<DownloadChoice>();
        public string FileSearch = "";               // helper FileSearch: "NotFound" when nothing was found

        /// <summary>
        /// Never true for SourceForge, so the SourceForge card and status never take the
        /// file-not-found branch even when FileSearch is "NotFound".
        /// </summary>
        public bool FileNotFound {
            get { return !IsSourceForge && String.Equals(FileSearch, "NotFound", StringComparison.OrdinalIgnoreCase); }
        }

        // The candidate the setting currently points at (preselection in the chooser).
        public DownloadChoice Chosen {
            get {
                // With no FileName there is no chosen candidate even if DownloadUrl matches one;
                // otherwise the first candidate whose Url equals DownloadUrl, ignoring case, wins.
                if (FileName.Length == 0) { return null; }
                foreach (var candidate in Candidates) {
                    if (String.Equals(candidate.Url, DownloadUrl, StringComparison.OrdinalIgnoreCase)) { return candidate; }
                }
                return null;
            }
        }

        // Pick one of Candidates as the download: switch the setting fields to the rule that
        // reaches it, refresh the summary pieces the card shows, and mark the choice as the user's.
        public void ApplyChoice(DownloadChoice choice) {
            // A null choice leaves the summary untouched.
            if (choice == null) { return; }
            if (IsSourceForge) {
                // The file regex is always replaced, even by an empty one, which then leaves
                // Complete false below.
                Fields["SourceForgeFileRegex"] = choice.SourceForgeFileRegex;
                // The path is replaced when the choice carries one; an empty choice path only
                // fills the key when it is absent, so an existing path survives.
                if (choice.SourceForgePath.Length > 0 || !Fields.ContainsKey("SourceForgePath")) {
                    Fields["SourceForgePath"] = choice.SourceForgePath;
                }
                // An empty folder-version rule from the choice keeps the current one.
                if (choice.SourceForgeFolderVersionRegex.Length > 0) {
                    Fields["SourceForgeFolderVersionRegex"] = choice.SourceForgeFolderVersionRegex;
                }
                DownloadUrl = choice.Url;
                FileName = choice.FileName;
                FileKind = choice.KindLabel;
                Decision = "User";
                Reason = choice.ReasonText;
                // For SourceForge, completeness rests only on having a file regex; no version rule
                // is checked.
                Complete = choice.SourceForgeFileRegex.Length > 0;
                return;
            }

            // Keys are the provider name plus a suffix; with Provider "Foo" the rule lands in
            // "FooOfficialHrefRegex", and with an empty Provider just "OfficialHrefRegex".
            var provider = Provider;
            // The official page is replaced only when the candidate names one, so the earlier page
            // survives otherwise.
            if (choice.OfficialPageUrl.Length > 0) {
                OfficialPageUrl = choice.OfficialPageUrl;
                Fields[provider + "OfficialPageUrl"] = choice.OfficialPageUrl;
            }
            // The link rule and host list are always overwritten, even with empty strings.
            Fields[provider + "OfficialHrefRegex"] = choice.HrefRule;
            Fields[provider + "OfficialAllowedHosts"] = choice.AllowedHosts;

            DownloadUrl = choice.Url;
            FileName = choice.FileName;
            FileKind = choice.KindLabel;
            AllowedHosts = choice.AllowedHosts;
            LinkVersion = choice.LinkVersion;
            VersionChecked = choice.VersionChecked;
            Decision = "User";
            Reason = choice.ReasonText;

            string versionRegex;
            // Complete needs an existing non-blank provider + "VersionRegex" field, a ready rule
            // and an unpinned rule; for example a present version rule, HrefRule "x" and FileName
            // "a.zip" give true, but the same with RulePinned gives false, which StatusText then
            // reports with the pinned-rule message.
            Complete = Fields.TryGetValue(provider + "VersionRegex", out versionRegex)
                && !String.IsNullOrWhiteSpace(versionRegex)
                && choice.RuleReady
                && !choice.RulePinned;
            // Warnings are only added, never removed when another choice is applied, and an exact
            // duplicate (case-sensitive) is skipped.
            if (choice.RuleWarning.Length > 0 && !Warnings.Contains(choice.RuleWarning)) {
                Warnings.Add(choice.RuleWarning);
            }
        }

        // True when the helper could not decide and wants the user to pick (Decision=Choose).
        // Distinct from FileNotFound (no evidence at all).
        public bool NeedsChoice {
            // A "Choose" decision with no candidates does not count, since there would be nothing
            // to pick.
            get { return String.Equals(Decision, "Choose", StringComparison.OrdinalIgnoreCase) && Candidates.Count > 0; }
        }

        public bool IsSourceForge {
            get { return String.Equals(Provider, "SourceForge", StringComparison.OrdinalIgnoreCase); }
        }

        public string SourceForgeProject {
            get {
                string value;
                // Empty for non-SourceForge providers or when the key is absent; a null stored
                // value becomes "".
                if (!IsSourceForge || !Fields.TryGetValue("SourceForgeProject", out value)) { return ""; }
                return (value ?? "").Trim();
            }
        }

        // The plan the card shows. A found version is reported even when the file was not found.
        public List<KeyValuePair<string, string>> CardLines() {
            // Returns label and value pairs in display order; SourceForge gets its own row set.
            if (IsSourceForge) { return SourceForgeCardLines(); }

            var lines = new List<KeyValuePair<string, string>>();
            lines.Add(new KeyValuePair<string, string>(
                "감지 버전",
                Version.Length > 0 ? Version + " · " + Provider + "에서 확인" : "찾지 못함"));
            lines.Add(new KeyValuePair<string, string>(
                "공식 페이지",
                OfficialPageUrl.Length > 0 ? OfficialPageUrl : "찾지 못함 · 직접 입력하세요"));
            // The not-found rows appear alongside the version row above, so a found version is
            // still shown.
            if (FileNotFound) {
                lines.Add(new KeyValuePair<string, string>(
                    "다운로드 파일",
                    "찾지 못함 · 공식 다운로드 파일을 자동으로 찾지 못했습니다"));
                if (Reason.Length > 0) {
                    lines.Add(new KeyValuePair<string, string>("이유", Reason));
                }
            }
            if (Candidates.Count > 0) {
                // With a file picked, the reason comes from the matching candidate, falling back
                // to the summary Reason when Chosen finds none.
                if (FileName.Length > 0) {
                    lines.Add(new KeyValuePair<string, string>(
                        "선택한 파일",
                        FileName + (String.Equals(Decision, "User", StringComparison.OrdinalIgnoreCase)
                            ? " (직접 선택)" : "")));
                    var picked = Chosen;
                    lines.Add(new KeyValuePair<string, string>("선택 이유", picked != null ? picked.ReasonText : Reason));
                } else {
                    lines.Add(new KeyValuePair<string, string>("선택한 파일", "없음 · 자동 선택하지 않았습니다"));
                    lines.Add(new KeyValuePair<string, string>(
                        "이유", Reason.Length > 0 ? Reason : "받을 파일을 고르세요."));
                }
                // Counts the candidates other than the picked file: 3 candidates with FileName set
                // give 2, without FileName all 3.
                var more = Candidates.Count - (FileName.Length > 0 ? 1 : 0);
                int recommended = 0;
                foreach (var candidate in Candidates) {
                    // Recommended candidates are counted only when their Url differs from
                    // DownloadUrl (ignoring case), so the picked one is left out of the count.
                    if (candidate.Recommended && !String.Equals(candidate.Url, DownloadUrl, StringComparison.OrdinalIgnoreCase)) { recommended += 1; }
                }
                if (more > 0) {
                    lines.Add(new KeyValuePair<string, string>(
                        "다른 후보", more + "개 (권장 " + recommended + "개) · '후보에서 파일 선택'으로 바꿀 수 있습니다"));
                }
            }
            // Without a link, the text depends on whether a pending choice can fill it or the rule
            // must be typed in.
            lines.Add(new KeyValuePair<string, string>(
                "다운로드 링크",
                DownloadUrl.Length > 0 ? DownloadUrl
                    : (NeedsChoice ? "후보에서 파일을 고르면 채워집니다" : "찾지 못함 · 링크 규칙을 직접 입력하세요")));
            if (FileKind.Length > 0) {
                lines.Add(new KeyValuePair<string, string>("파일 형식", FileName + " · " + FileKind));
            }
            lines.Add(new KeyValuePair<string, string>(
                "허용 호스트",
                AllowedHosts.Length > 0 ? AllowedHosts.Replace(";", ", ") + " (공식 다운로드 페이지의 호스트는 자동 허용)"
                                        : "공식 다운로드 페이지의 호스트만 (자동 허용)"));
            lines.Add(new KeyValuePair<string, string>(
                "설치 방식 제안", InstallMode + (IsPortable ? " · 휴대용(Portable) 파일 우선" : "")));
            // Other files from the same page are listed only when there are no candidates, since
            // the candidate rows already cover alternatives.
            if (OtherFiles.Count > 0 && Candidates.Count == 0) {
                lines.Add(new KeyValuePair<string, string>("같은 페이지의 다른 파일", String.Join(", ", OtherFiles.ToArray())));
            }
            return lines;
        }

        /// <summary>
        /// Builds the SourceForge rows from the SourceForge Fields keys, with a fallback text
        /// wherever a key is missing or empty.
        /// </summary>
        private List<KeyValuePair<string, string>> SourceForgeCardLines() {
            var lines = new List<KeyValuePair<string, string>>();
            lines.Add(new KeyValuePair<string, string>("권장 버전", Version.Length > 0 ? Version : "찾지 못함"));
            lines.Add(new KeyValuePair<string, string>(
                "프로젝트", SourceForgeProject.Length > 0 ? SourceForgeProject + " · " + PageUrl : PageUrl));
            string value;
            lines.Add(new KeyValuePair<string, string>(
                "하위 경로",
                Fields.TryGetValue("SourceForgePath", out value) && value.Length > 0 ? value : "없음 · 프로젝트 최상위(Files)"));
            lines.Add(new KeyValuePair<string, string>(
                "폴더 버전 규칙",
                Fields.TryGetValue("SourceForgeFolderVersionRegex", out value) && value.Length > 0 ? value : "없음 · 파일 이름에서 버전을 찾습니다"));
            if (SiteFileName.Length > 0) { lines.Add(new KeyValuePair<string, string>("권장 파일", SiteFileName)); }
            if (FileName.Length > 0) {
                lines.Add(new KeyValuePair<string, string>(
                    "선택한 파일",
                    FileName + (String.Equals(Decision, "User", StringComparison.OrdinalIgnoreCase) ? " (직접 선택)" : "")));
                var picked = Chosen;
                lines.Add(new KeyValuePair<string, string>("선택 이유", picked != null ? picked.ReasonText : Reason));
            } else {
                lines.Add(new KeyValuePair<string, string>("선택한 파일", NeedsChoice ? "없음 · 자동 선택하지 않았습니다" : "찾지 못함"));
                lines.Add(new KeyValuePair<string, string>("이유", Reason.Length > 0 ? Reason : "받을 파일을 고르세요."));
            }
            lines.Add(new KeyValuePair<string, string>(
                "파일 규칙",
                Fields.TryGetValue("SourceForgeFileRegex", out value) && value.Length > 0 ? value : (NeedsChoice ? "후보에서 파일을 고르면 채워집니다" : "직접 입력하세요")));
            // Same count as the general card, but without the recommended tally.
            var more = Candidates.Count - (FileName.Length > 0 ? 1 : 0);
            if (more > 0) { lines.Add(new KeyValuePair<string, string>("다른 후보", more + "개 · '후보에서 파일 선택'으로 바꿀 수 있습니다")); }
            if (FileKind.Length > 0) { lines.Add(new KeyValuePair<string, string>("파일 형식", FileName + " · " + FileKind)); }
            lines.Add(new KeyValuePair<string, string>("설치 방식 제안", InstallMode));
            return lines;
        }

        // One-line status under the card: complete / partial, plus choice and file failures.
        // Real readiness stays behind the user's own test run.
        public string StatusText() {
            // Uses the default test button label.
            return StatusText("파일 찾기 테스트");
        }

        public string StatusText(string testButton) {
            // The action name is the trimmed button label in quotes, or the default label when the
            // argument is null or blank.
            var actionPath = "'" + (String.IsNullOrWhiteSpace(testButton) ? "파일 찾기 테스트" : testButton.Trim()) + "'";
            // Checks run in a fixed order and the first match returns: pending choice,
            // SourceForge, file not found, complete, pinned rule, then the generic partial
            // message.
            if (NeedsChoice && FileName.Length == 0) {
                return "자동 선택하지 않았습니다 · " + (Reason.Length > 0 ? Reason : "받을 파일을 고르세요.");
            }
            if (IsSourceForge) {
                if (!Complete) {
                    return "SourceForge 파일 규칙을 채우지 못했습니다 · " + (Reason.Length > 0 ? Reason : "하위 경로와 다운로드 파일 규칙을 입력하세요.");
                }
                return "SourceForge 권장 파일 기준으로 설정을 준비했습니다 (저장 전) · 버전 " + (Version.Length > 0 ? Version : "?") + (FileName.Length > 0 ? " · 파일 " + FileName : "") + " · " + actionPath + "로 확인한 뒤 저장하세요.";
            }
            if (FileNotFound) {
                return (VersionFound ? "버전 확인 성공 · 파일 탐색 실패 · " : "버전 확인 실패 · 파일 탐색 실패 · ")
                    + (Reason.Length > 0 ? Reason : "공식 다운로드 파일을 자동으로 찾지 못했습니다.");
            }
            if (Complete) {
                return "페이지를 분석해 설정을 준비했습니다 (저장 전) · 감지 버전 "
                    + (Version.Length > 0 ? Version : "?")
                    + (FileName.Length > 0 ? " · 파일 " + FileName : "")
                    + " · " + actionPath + "로 확인한 뒤 저장하세요.";
            }
            // The pinned-rule message is reached only when the summary is not Complete, which a
            // pinned rule forces in ApplyChoice.
            var picked = Chosen;
            if (picked != null && picked.RulePinned) {
                return "파일은 찾았지만 링크 규칙이 지금 링크에만 맞습니다 · 다음 버전에서도 찾을 수 있게 링크 규칙을 확인하세요.";
            }
            return "일부 설정을 자동으로 찾지 못했습니다 · 자동 설정 결과의 안내를 확인하고 빈 칸을 입력하세요.";
        }

        /// <summary>
        /// Set only by From; ApplyChoice leaves it as is.
        /// </summary>
        public bool VersionFound;                 // helper found a version, even if the file could not be chosen
    }
}

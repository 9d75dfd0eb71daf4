/*
 * Holds the typed form of a website helper preview. From walks a nested dictionary of engine data
 * and copies each known key into flat fields, typed lists and nested objects, so callers read
 * properties instead of dictionary keys. Nested sections such as ExtractChoice, ExtractTrial with
 * its Conflict, VersionPage, HostFamilyOffer and GuideEvidence are read only when they are present
 * as dictionaries. Otherwise their fields keep their initializer defaults. String lists pass
 * through AddStrings, which trims entries and drops blank ones. Fields keeps the raw settings map
 * as strings, and WebsiteHelperResult.FromPreview later reads it by key through Field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    internal sealed class WebsiteHelperPreview {
        /// <summary>
        /// Case-insensitive match on cause code, so "Timeout" and "timeout" count as the same
        /// cause.
        /// </summary>
        public bool HasCause(string code) { foreach (WebsiteHelperCause c in Causes) if (string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        /// <summary>
        /// Returns the first cause whose code matches case-insensitively, or null when none does.
        /// </summary>
        public WebsiteHelperCause Cause(string code) { foreach (WebsiteHelperCause c in Causes) if (string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase)) return c; return null; }

        public bool Ready;
        public string File = "";
        public string Version = "";
        public string VersionFrom = "";
        public string VersionEvidence = "";
        public bool Manual;
        public string Kind = "";
        public string KindLabel = "";
        public string Format = "";
        public string Architecture = "";
        public string Channel = "";
        public string Role = "";
        public string Origin = "";
        public string Href = "";
        public string FinalUrl = "";
        public string FinalHost = "";
        public string PageUrl = "";
        public int Requests;
        public int Ms;
        public string ViaHref = "";
        public string StepPageUrl = "";
        public string Step2Href = "";
        public string Step2PageUrl = "";
        public string UrlChange = "";
        public string Evidence = "";
        public readonly List<string> NeedsHosts = new List<string>();
        public readonly List<string> Blockers = new List<string>();
        public readonly List<string> Warnings = new List<string>();
        public readonly List<string> VersionNotes = new List<string>();
        public readonly List<string> Conflicts = new List<string>();
        public readonly List<WebsiteHelperTest> Tests = new List<WebsiteHelperTest>();
        /// <summary>
        /// Keys are compared ordinally, so lookups through Field are case-sensitive, unlike the
        /// cause lookups.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>(StringComparer.Ordinal);

        public string Purpose = "";
        public bool ExtractOffered;
        public bool ExtractChosen;
        public string ExtractMessage = "";

        public string ExtractOutcome = "";
        public string ExtractLabel = "";
        public string ExtractDetail = "";
        public string ExtractMainExe = "";
        public readonly List<string> ExtractNotes = new List<string>();

        public string ExtractConflictPath = "";
        public string ExtractConflictArchiveType = "";
        public readonly List<WebsiteHelperConflictMember> ExtractConflictMembers = new List<WebsiteHelperConflictMember>();
        public readonly List<DuplicateFileGroup> ExtractConflictGroups = new List<DuplicateFileGroup>();

        public string ArchivePasswordLabel = "";
        public string ArchivePasswordSuggestion = "";
        public bool ArchiveEncryptedKnown;
        public bool ArchiveEncrypted;
        /// <summary>
        /// An explicit ArchiveEncrypted flag wins. Without one, a non-empty password label is taken
        /// to mean the archive is password protected.
        /// </summary>
        public bool PasswordArchive { get { return ArchiveEncryptedKnown ? ArchiveEncrypted : ArchivePasswordLabel.Length > 0; } }

        public string LinkKind = "";
        public string FormLabel = "";
        public string ClickValue = "";
        public string ClickLabel = "";

        public string FamilyOfferHost = "";
        public string FamilyOffer = "";
        public string FamilyOfferScope = "";
        public readonly List<string> FamiliesUsed = new List<string>();

        public string ServedFileName = "";
        public string ServedVersion = "";
        public readonly List<WebsiteHelperCause> Causes = new List<WebsiteHelperCause>();
        public WebsiteHelperVersionPage VersionPage;

        public string EvidenceFileNameVersion = "";
        public string EvidenceFileName = "";
        public string EvidencePageStatement = "";
        public int EvidencePageStatements;
        public bool EvidenceVersionPageUsed;
        public string EvidenceVersionFrom = "";

        public readonly List<string> ReleaseTypes = new List<string>();
        public string ReleaseTypeChoice = "";

        public string VersionRange = "";
        public string VersionRangeFrom = "";

        /// <summary>
        /// Returns a default preview for null input. Because VersionPage is only assigned when the
        /// input has that section, it can be null afterwards.
        /// </summary>
        public static WebsiteHelperPreview From(IDictionary<string, object> d) {
            WebsiteHelperPreview p = new WebsiteHelperPreview();
            if (d == null) return p;
            p.Ready = EngineData.Boolean(d, "Ready", false);
            p.Manual = EngineData.Boolean(d, "Manual", false);
            p.File = EngineData.String(d, "File", "");
            p.Version = EngineData.String(d, "Version", "");
            p.VersionFrom = EngineData.String(d, "VersionFrom", "");
            p.VersionEvidence = EngineData.String(d, "VersionEvidence", "");
            p.Kind = EngineData.String(d, "Kind", "");
            p.KindLabel = EngineData.String(d, "KindLabel", "");
            p.Format = EngineData.String(d, "Format", "");
            p.Architecture = EngineData.String(d, "Architecture", "");
            p.Channel = EngineData.String(d, "Channel", "");
            p.Role = EngineData.String(d, "Role", "");
            p.Origin = EngineData.String(d, "Origin", "");
            p.Href = EngineData.String(d, "Href", "");
            p.FinalUrl = EngineData.String(d, "FinalUrl", "");
            p.FinalHost = EngineData.String(d, "FinalHost", "");
            p.PageUrl = EngineData.String(d, "PageUrl", "");
            p.Requests = EngineData.Int32(d, "Requests", 0);
            p.Ms = EngineData.Int32(d, "Ms", 0);
            p.ViaHref = EngineData.String(d, "ViaHref", "");
            p.StepPageUrl = EngineData.String(d, "StepPageUrl", "");
            p.Step2Href = EngineData.String(d, "Step2Href", "");
            p.Step2PageUrl = EngineData.String(d, "Step2PageUrl", "");
            p.UrlChange = EngineData.String(d, "UrlChange", "");
            p.Evidence = EngineData.String(d, "Evidence", "");
            AddStrings(p.NeedsHosts, EngineData.List(d, "NeedsHosts"));
            AddStrings(p.Blockers, EngineData.List(d, "Blockers"));
            AddStrings(p.Warnings, EngineData.List(d, "Warnings"));
            AddStrings(p.VersionNotes, EngineData.List(d, "VersionNotes"));
            IList conflicts = EngineData.List(d, "Conflicts");
            if (conflicts != null) {
                foreach (object item in conflicts) {
                    IDictionary<string, object> c = item as IDictionary<string, object>;
                    if (c == null) continue;
                    // Each conflict is flattened to "version (source label)". For example, Version
                    // "1.2" with Where "Row" gives "1.2 (같은 행)", and an unknown Where "Foo" gives
                    // "1.2 (Foo)".
                    p.Conflicts.Add(EngineData.String(c, "Version", "") + " (" + WebsiteHelperPreview.SourceLabel(EngineData.String(c, "Where", "")) + ")");
                }
            }
            {
                IList tests = EngineData.List(d, "Tests");
                if (tests != null) {
                    foreach (object item in tests) {
                        IDictionary<string, object> t = item as IDictionary<string, object>;
                        if (t == null) continue;
                        p.Tests.Add(new WebsiteHelperTest {
                            Name = EngineData.String(t, "Name", ""),
                            Detail = EngineData.String(t, "Detail", ""),
                            Ok = EngineData.Boolean(t, "Ok", false)
                        });
                    }
                }
            }
            {
                IDictionary<string, object> fields = EngineData.Dictionary(d, "Fields");
                if (fields != null) {
                    foreach (KeyValuePair<string, object> kv in fields) {
                        // A list value is joined into one string. Null and blank items are dropped
                        // and the rest are trimmed, so [" a", " ", null, "b "] becomes "a;b".
                        IList values = kv.Value as IList;
                        if (values != null && !(kv.Value is string)) {
                            List<string> parts = new List<string>();
                            foreach (object value in values) {
                                if (value != null && Convert.ToString(value).Trim().Length > 0) parts.Add(Convert.ToString(value).Trim());
                            }
                            p.Fields[kv.Key] = string.Join(";", parts.ToArray());
                        } else {
                            // Scalars are converted with the invariant culture, so a bool becomes
                            // "True" or "False" and numbers keep a dot decimal separator whatever
                            // the machine's locale. FromPreview depends on that "True" spelling.
                            p.Fields[kv.Key] = kv.Value == null ? ""
                                : Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            p.Purpose = EngineData.String(d, "Purpose", "");
            {
                IDictionary<string, object> choice = EngineData.Dictionary(d, "ExtractChoice");
                if (choice != null) {
                    p.ExtractOffered = EngineData.Boolean(choice, "Offered", false);
                    p.ExtractChosen = EngineData.Boolean(choice, "Chosen", false);
                    p.ExtractMessage = EngineData.String(choice, "Message", "");
                }
            }
            {
                IDictionary<string, object> t = EngineData.Dictionary(d, "ExtractTrial");
                if (t != null) {
                    p.ExtractOutcome = EngineData.String(t, "Outcome", "");
                    p.ExtractLabel = EngineData.String(t, "Label", "");
                    p.ExtractDetail = EngineData.String(t, "Detail", "");
                    p.ExtractMainExe = EngineData.String(t, "MainExe", "");
                    AddStrings(p.ExtractNotes, EngineData.List(t, "Notes"));
                    IDictionary<string, object> conflict = EngineData.Dictionary(t, "Conflict");
                    if (conflict != null) {
                        p.ExtractConflictPath = EngineData.String(conflict, "Path", "");
                        p.ExtractConflictArchiveType = EngineData.String(conflict, "ArchiveType", "");
                        IList members = EngineData.List(conflict, "Members");
                        if (members != null) {
                            foreach (object item in members) {
                                IDictionary<string, object> m = item as IDictionary<string, object>;
                                if (m == null) continue;
                                // Size arrives as text. If it fails to parse, TryParse leaves size
                                // at 0 rather than throwing.
                                long size; long.TryParse(EngineData.String(m, "Size", "0"), NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                                p.ExtractConflictMembers.Add(new WebsiteHelperConflictMember {
                                    Order = p.ExtractConflictMembers.Count + 1,
                                    Size = size,
                                    Sha256 = EngineData.String(m, "Sha256", "").ToUpperInvariant(),
                                    Preview = EngineData.String(m, "Preview", "")
                                });
                            }
                        }
                    }
                    // Duplicate groups come from the trial's own "Conflicts" list, separate from
                    // the top-level "Conflicts" handled above.
                    p.ExtractConflictGroups.AddRange(DuplicateFileChoice.FromList(EngineData.List(t, "Conflicts")));
                }
            }
            p.ArchivePasswordLabel = EngineData.String(d, "ArchivePasswordLabel", "");
            p.ArchivePasswordSuggestion = EngineData.String(d, "ArchivePasswordSuggestion", "");
            {
                object archiveEncrypted;
                // Only a real boolean marks the flag as known. A missing key, or a string such as
                // "true", leaves ArchiveEncryptedKnown false, and PasswordArchive then falls back
                // to the label.
                if (d.TryGetValue("ArchiveEncrypted", out archiveEncrypted) && archiveEncrypted is bool) { p.ArchiveEncryptedKnown = true; p.ArchiveEncrypted = (bool)archiveEncrypted; }
            }
            p.LinkKind = EngineData.String(d, "LinkKind", "");
            p.FormLabel = EngineData.String(d, "FormLabel", "");
            p.ClickValue = EngineData.String(d, "ClickValue", "");
            p.ClickLabel = EngineData.String(d, "ClickLabel", "");
            {
                IDictionary<string, object> vp = EngineData.Dictionary(d, "VersionPage");
                if (vp != null) p.VersionPage = WebsiteHelperVersionPage.From(vp);
            }
            {
                IDictionary<string, object> offer = EngineData.Dictionary(d, "HostFamilyOffer");
                if (offer != null) {
                    p.FamilyOfferHost = EngineData.String(offer, "Host", "");
                    p.FamilyOffer = EngineData.String(offer, "Family", "");
                    p.FamilyOfferScope = EngineData.String(offer, "Scope", "");
                }
            }
            AddStrings(p.FamiliesUsed, EngineData.List(d, "HostFamiliesUsed"));
            p.ServedFileName = EngineData.String(d, "ServedFileName", "");
            p.ServedVersion = EngineData.String(d, "ServedVersion", "");
            {
                IList causes = EngineData.List(d, "Causes");
                if (causes != null) foreach (object item in causes) {
                    IDictionary<string, object> c = item as IDictionary<string, object>;
                    if (c == null) continue;
                    WebsiteHelperCause cause = WebsiteHelperCause.From(c);
                    // Causes with an empty code are discarded, so every cause added here can be
                    // found by HasCause and Cause.
                    if (cause.Code.Length > 0) p.Causes.Add(cause);
                }
            }
            {
                IDictionary<string, object> ev = EngineData.Dictionary(d, "GuideEvidence");
                if (ev != null) {
                    p.EvidenceFileNameVersion = EngineData.String(ev, "FileNameVersion", "");
                    p.EvidenceFileName = EngineData.String(ev, "FileName", "");
                    p.EvidencePageStatement = EngineData.String(ev, "PageStatement", "");
                    p.EvidencePageStatements = EngineData.Int32(ev, "PageStatements", 0);
                    p.EvidenceVersionPageUsed = EngineData.Boolean(ev, "VersionPageUsed", false);
                    p.EvidenceVersionFrom = EngineData.String(ev, "VersionFrom", "");
                }
            }
            AddStrings(p.ReleaseTypes, EngineData.List(d, "ReleaseTypes"));
            p.ReleaseTypeChoice = EngineData.String(d, "ReleaseTypeChoice", "");
            p.VersionRange = EngineData.String(d, "VersionRange", "");
            p.VersionRangeFrom = EngineData.String(d, "VersionRangeFrom", "");
            return p;
        }

        /// <summary>
        /// Recounted on every access by walking Tests.
        /// </summary>
        public int TestsPassed {
            get { int n = 0; foreach (WebsiteHelperTest test in Tests) if (test.Ok) n++; return n; }
        }

        public string VersionFromLabel {
            get { return SourceLabel(VersionFrom); }
        }

        /// <summary>
        /// Returns "" for a missing key and for a stored null, so callers can compare the result
        /// without null checks.
        /// </summary>
        public string Field(string name) {
            string value;
            return Fields.TryGetValue(name, out value) ? (value ?? "") : "";
        }

        /// <summary>
        /// Maps a version-source code to its Korean display label by exact, case-sensitive match.
        /// An unknown code is returned unchanged, and null becomes "".
        /// </summary>
        internal static string SourceLabel(string source) {
            string value = source ?? "";
            switch (value) {
                case "FileName":
                    return "파일 이름";
                case "Row":
                    return "같은 행";
                case "Heading":
                    return "구역 제목";
                case "Title":
                    return "페이지 제목";
                case "Custom":
                    return "직접 입력한 규칙";
                case "None":
                    return "없음";
                case "Own":
                    return "링크 문구";
                case "Item":
                    return "같은 묶음";
                case "Address":
                    return "링크 주소";
                case "Compressed":
                    return "페이지 버전(파일 이름 숫자와 일치)";
                case "StepFileName":
                    return "중간 페이지 파일 이름";
                case "Step2FileName":
                    return "두 번째 중간 페이지 파일 이름";
                case "Via":
                    return "앞 페이지 링크";
                case "History":
                    return "버전 기록 맨 위";
                case "StepAddress":
                    return "중간 페이지 파일 주소";
                case "VersionPage":
                    return "버전 확인 페이지";
                case "Statement":
                    return "이 페이지의 버전 문구";
                case "CustomVersionPage":
                    return "버전 확인 페이지 · 직접 입력한 규칙";
                case "Phrase":
                    return "붙여넣은 버전 문구로 만든 규칙";
                case "YearReading":
                    return "번호를 출시 연도로 본 경우";
            }
            return source ?? "";
        }

        /// <summary>
        /// Each item is converted with the current culture, unlike the invariant conversion used
        /// for Fields. Whitespace-only and empty results are skipped and the rest are trimmed, so
        /// [" x ", "", null] adds just "x". A null list adds nothing.
        /// </summary>
        internal static void AddStrings(List<string> target, IList values) {
            if (values == null) return;
            foreach (object item in values) {
                string s = Convert.ToString(item);
                if (!string.IsNullOrWhiteSpace(s)) target.Add(s.Trim());
            }
        }
    }
}

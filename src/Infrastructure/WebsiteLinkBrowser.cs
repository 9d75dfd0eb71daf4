/*
 * Turns three engine answers for the website picker into typed objects: one link found on a
 * downloads page, the data for the whole page, and the result of following one chosen link. Each
 * class's static From copies keys out of nested dictionaries through EngineData. When a key is
 * absent it passes defaults such as -1 indexes, empty strings or empty lists.
 * WebsitePickerData.From builds its candidates by calling WebsiteLinkCandidate.From for each
 * entry, and CandidateByIndex later finds them by their engine Index. The read-only properties
 * derive tags, display names and yes-or-no answers from the raw fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    // One link found on a downloads page, with what the engine makes of it.
    internal sealed class WebsiteLinkCandidate
    {
        /// <summary>
        /// The engine's number for this link, which CandidateByIndex looks candidates up by. It is
        /// -1 when the engine omitted the key.
        /// </summary>
        public int Index;
        public string Href = "";
        public string Host = "";
        public bool Allowed;
        public string RejectReason = "";
        public string Text = "";
        public List<string> Texts = new List<string>();
        public string PathFileName = "";
        public string QueryFileParam = "";
        public string QueryFileName = "";
        public string FileName = "";
        /// <summary>
        /// Starts as "none" and stays so when the engine omits the key.
        /// </summary>
        public string FileNameSource = "none";
        public string Query = "";
        // The ranking the engine applied to this link; ResolverRank 0 means it was not ranked.
        public int ResolverRank;
        public bool ResolverRecommended;
        public string ResolverKind = "";
        public string ResolverKindLabel = "";
        public string ResolverVersion = "";
        public string ResolverFileName = "";
        public string ResolverFileNameSource = "";
        public string ResolverProductMatch = "";
        public readonly List<string> ResolverReasons = new List<string>();
        public readonly List<string> ResolverBlockers = new List<string>();

        /// <summary>
        /// The comparison is case-insensitive, so a kind of "portable" or "ARCHIVE" counts.
        /// Anything else, including an empty kind, does not.
        /// </summary>
        public bool ResolverPortableBuild
        {
            get
            {
                return string.Equals(ResolverKind, "Portable",
                           StringComparison.OrdinalIgnoreCase)
                    || string.Equals(ResolverKind, "Archive",
                           StringComparison.OrdinalIgnoreCase);
            }
        }

        // A short tag for the ranking table - empty when this candidate was never ranked.
        public string ResolverLabel
        {
            get
            {
                // The checks run in order and the first that applies wins. An unranked candidate
                // gets no tag. A ranked but not recommended one gets the not-recommended tag, even
                // if its product match is Unknown. A recommended one with product match Unknown
                // gets the needs-checking tag. Only the rest are split by ResolverPortableBuild,
                // so rank 2, recommended, any other match and kind "Archive" gives the recommended
                // portable tag.
                if (ResolverRank <= 0)
                {
                    return "";
                }
                if (!ResolverRecommended)
                {
                    return "권장 안 함";
                }
                if (string.Equals(ResolverProductMatch, "Unknown", StringComparison.OrdinalIgnoreCase))
                {
                    return "확인 필요";
                }
                return ResolverPortableBuild ? "권장 · 휴대용" : "권장";
            }
        }

        // The reasons (recommended) or the blockers (not recommended) - empty when this
        // candidate was never ranked.
        public string ResolverText
        {
            get
            {
                if (ResolverRank <= 0)
                {
                    return "";
                }
                if (!ResolverRecommended)
                {
                    // Blockers are joined with ", " and reasons with " · ". An empty list gives an
                    // empty string.
                    return string.Join(", ", ResolverBlockers.ToArray());
                }
                return string.Join(" · ", ResolverReasons.ToArray());
            }
        }

        public string FirstText
        {
            get
            {
                // Returns the first non-blank entry of Texts, trimmed. It falls back to Text only
                // when Texts has no such entry.
                foreach (string value in Texts)
                {
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return value.Trim();
                    }
                }
                return (Text ?? "").Trim();
            }
        }

        public bool LooksLikeDownload
        {
            // True when either the engine's file name or the ranking's file name is non-blank, so
            // a link can look like a download from the ranking alone.
            get { return !string.IsNullOrWhiteSpace(FileName) || !string.IsNullOrWhiteSpace(ResolverFileName); }
        }

        public string DisplayFileName
        {
            // Prefers FileName, and uses ResolverFileName only when FileName is blank.
            get { return string.IsNullOrWhiteSpace(FileName) ? (ResolverFileName ?? "") : FileName; }
        }

        public static WebsiteLinkCandidate From(IDictionary<string, object> data)
        {
            WebsiteLinkCandidate candidate = new WebsiteLinkCandidate();
            candidate.Index = EngineData.Int32(data, "Index", -1);
            candidate.Href = EngineData.String(data, "Href", "");
            candidate.Host = EngineData.String(data, "Host", "");
            candidate.Allowed = EngineData.Boolean(data, "Allowed", false);
            candidate.RejectReason = EngineData.String(data, "RejectReason", "");
            candidate.Text = EngineData.String(data, "Text", "");
            IList texts = EngineData.List(data, "Texts");
            // Text is copied into Texts only when the Texts key yields no list at all. A list that
            // is present but empty leaves Texts empty, and FirstText then falls back to Text.
            if (texts != null)
            {
                foreach (object value in texts)
                {
                    string text = Convert.ToString(value);
                    if (!string.IsNullOrWhiteSpace(text)) candidate.Texts.Add(text.Trim());
                }
            }
            else if (!string.IsNullOrWhiteSpace(candidate.Text))
            {
                candidate.Texts.Add(candidate.Text.Trim());
            }
            candidate.PathFileName = EngineData.String(data, "PathFileName", "");
            candidate.QueryFileParam = EngineData.String(data, "QueryFileParam", "");
            candidate.QueryFileName = EngineData.String(data, "QueryFileName", "");
            candidate.FileName = EngineData.String(data, "FileName", "");
            candidate.FileNameSource = EngineData.String(data, "FileNameSource", "none");
            candidate.Query = EngineData.String(data, "Query", "");
            candidate.ResolverRank = EngineData.Int32(data, "ResolverRank", 0);
            candidate.ResolverRecommended = EngineData.Boolean(data, "ResolverRecommended", false);
            candidate.ResolverKind = EngineData.String(data, "ResolverKind", "");
            candidate.ResolverKindLabel = EngineData.String(data, "ResolverKindLabel", "");
            candidate.ResolverVersion = EngineData.String(data, "ResolverVersion", "");
            candidate.ResolverFileName = EngineData.String(data, "ResolverFileName", "");
            candidate.ResolverFileNameSource = EngineData.String(data, "ResolverFileNameSource", "");
            candidate.ResolverProductMatch = EngineData.String(data, "ResolverProductMatch", "");
            AddResolverStrings(candidate.ResolverReasons, EngineData.List(data, "ResolverReasons"));
            AddResolverStrings(candidate.ResolverBlockers, EngineData.List(data, "ResolverBlockers"));
            return candidate;
        }

        /// <summary>
        /// Trims each value and drops null or blank ones, keeping order and duplicates.
        /// </summary>
        private static void AddResolverStrings(List<string> target, IList values)
        {
            if (values == null)
            {
                return;
            }
            foreach (object value in values)
            {
                string text = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    target.Add(text.Trim());
                }
            }
        }
    }

    // The engine's answer about a downloads page: the page it ended on, the allowed host
    // list, every candidate link on it, and the selector, version and plan results.
    internal sealed class WebsitePickerData
    {
        public string PageUrl = "";
        public string EffectivePageUrl = "";
        public string PageHost = "";
        public List<string> AllowedHosts = new List<string>();
        public List<WebsiteLinkCandidate> Candidates = new List<WebsiteLinkCandidate>();
        public bool SelectorActive;
        /// <summary>
        /// Defaults to "FileName", both here and when the picker omits the key.
        /// </summary>
        public string VersionSource = "FileName";
        public List<int> MatchingIndexes = new List<int>();
        public int SelectedIndex = -1;
        public string FileVersion = "";
        public string SelectorError = "";
        public string PageVersion = "";
        public string PageVersionError = "";
        public List<string> VersionMatches = new List<string>();
        public string SuggestedVersionRegex = "";
        public string SuggestedVersion = "";
        public string PageText = "";
        public bool PageTextTruncated;
        public List<string> SuggestedVersionMatches = new List<string>();
        public string PlanVersion = "";
        public string PlanError = "";
        public string PlanFileName = "";
        public int PlanAssetCount;
        // The engine's ranking summary for this page.
        public int ResolverJudged;
        /// <summary>
        /// Stays -1 when the Resolver section or its TopIndex key is missing.
        /// </summary>
        public int ResolverTopIndex = -1;
        public string ResolverVersion = "";
        public string ResolverVersionFrom = "";

        public bool HasResolver
        {
            // True only when the engine judged at least one link. A missing Resolver section
            // leaves ResolverJudged at 0.
            get { return ResolverJudged > 0; }
        }

        public WebsiteLinkCandidate CandidateByIndex(int index)
        {
            // Searches by each candidate's engine Index, not by its list position, and returns the
            // first match or null. The list is walked again on every call.
            foreach (WebsiteLinkCandidate candidate in Candidates)
            {
                if (candidate.Index == index) return candidate;
            }
            return null;
        }

        public static WebsitePickerData From(IDictionary<string, object> responseData)
        {
            WebsitePickerData data = new WebsitePickerData();
            // When the Picker section is absent, every picker field keeps its default and only the
            // plan fields below are filled.
            IDictionary<string, object> picker = EngineData.Dictionary(responseData, "Picker");
            if (picker != null)
            {
                data.PageUrl = EngineData.String(picker, "PageUrl", "");
                // Falls back to PageUrl, which is why PageUrl is read first.
                data.EffectivePageUrl = EngineData.String(picker, "EffectivePageUrl", data.PageUrl);
                data.PageHost = EngineData.String(picker, "PageHost", "");
                data.SelectorActive = EngineData.Boolean(picker, "SelectorActive", false);
                data.VersionSource = EngineData.String(picker, "VersionSource", "FileName");
                data.SelectedIndex = EngineData.Int32(picker, "SelectedIndex", -1);
                data.FileVersion = EngineData.String(picker, "FileVersion", "");
                data.SelectorError = EngineData.String(picker, "SelectorError", "");
                data.PageVersion = EngineData.String(picker, "PageVersion", "");
                data.PageVersionError = EngineData.String(picker, "PageVersionError", "");
                data.SuggestedVersionRegex = EngineData.String(picker, "SuggestedVersionRegex", "");
                data.SuggestedVersion = EngineData.String(picker, "SuggestedVersion", "");
                data.PageText = EngineData.String(picker, "PageText", "");
                data.PageTextTruncated = EngineData.Boolean(picker, "PageTextTruncated", false);
                AddStrings(data.SuggestedVersionMatches, EngineData.List(picker, "SuggestedVersionMatches"));
                AddStrings(data.AllowedHosts, EngineData.List(picker, "AllowedHosts"));
                AddStrings(data.VersionMatches, EngineData.List(picker, "VersionMatches"));
                // Each entry is converted to text and parsed. Integers are kept however they are
                // boxed, while fractions and non-numeric entries are dropped.
                IList indexes = EngineData.List(picker, "MatchingIndexes");
                if (indexes != null)
                {
                    int value;
                    foreach (object raw in indexes)
                    {
                        if (int.TryParse(Convert.ToString(raw), out value)) data.MatchingIndexes.Add(value);
                    }
                }
                IList candidates = EngineData.List(picker, "Candidates");
                if (candidates != null)
                {
                    foreach (object raw in candidates)
                    {
                        // Entries that are not dictionaries are skipped without error, so
                        // Candidates can be shorter than the engine's list.
                        IDictionary<string, object> item = raw as IDictionary<string, object>;
                        if (item != null) data.Candidates.Add(WebsiteLinkCandidate.From(item));
                    }
                }
                IDictionary<string, object> resolver = EngineData.Dictionary(picker, "Resolver");
                if (resolver != null)
                {
                    data.ResolverJudged = EngineData.Int32(resolver, "Judged", 0);
                    data.ResolverTopIndex = EngineData.Int32(resolver, "TopIndex", -1);
                    data.ResolverVersion = EngineData.String(resolver, "Version", "");
                    data.ResolverVersionFrom = EngineData.String(resolver, "VersionFrom", "");
                }
            }
            // The plan fields come from the top level of the response, not from Picker, so they
            // are set even without a picker section.
            data.PlanVersion = EngineData.String(responseData, "Version", "");
            data.PlanError = EngineData.String(responseData, "PlanError", "");
            // AssetCount is read on its own and is not derived from the Assets list below.
            data.PlanAssetCount = EngineData.Int32(responseData, "AssetCount", 0);
            IList assets = EngineData.List(responseData, "Assets");
            if (assets != null && assets.Count > 0)
            {
                // Only the first asset's Name is kept as the plan file name.
                data.PlanFileName = EngineData.String(assets[0] as IDictionary<string, object>, "Name", "");
            }
            return data;
        }

        /// <summary>
        /// Does the same trimming and blank-dropping as AddResolverStrings.
        /// </summary>
        private static void AddStrings(List<string> target, IList values)
        {
            if (values == null)
            {
                return;
            }
            foreach (object value in values)
            {
                string text = Convert.ToString(value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    target.Add(text.Trim());
                }
            }
        }
    }

    // What the engine found at the other end of a chosen link: where the request ended,
    // what it answered with, and which hosts it passed through.
    internal sealed class WebsiteLinkProbeResult
    {
        public string FinalUrl = "";
        public string FinalHost = "";
        public int StatusCode;
        public string ContentType = "";
        /// <summary>
        /// -1 stands for an unknown length, both by default and when the engine's value does not
        /// parse.
        /// </summary>
        public long ContentLength = -1;
        public string ContentDispositionFileName = "";
        public string FinalPathFileName = "";
        public List<string> SuggestedHosts = new List<string>();
        public List<string> HopHosts = new List<string>();
        public string StopReason = "";

        /// <summary>
        /// Empty whenever the probe stopped early. Otherwise the Content-Disposition name wins over
        /// the final path's file name.
        /// </summary>
        public string SuggestedFileName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StopReason))
                {
                    return "";
                }
                return string.IsNullOrWhiteSpace(ContentDispositionFileName)
                    ? (FinalPathFileName ?? "")
                    : ContentDispositionFileName;
            }
        }

        public bool AnswerOk
        {
            // Only 200 and 206 count (206 is partial content, as a ranged request returns), and
            // only when no stop reason is set. Redirects and error codes give false.
            get { return string.IsNullOrWhiteSpace(StopReason) && (StatusCode == 200 || StatusCode == 206); }
        }

        public bool IsPage
        {
            get
            {
                // Prefix matching on the lower-cased type means "Text/HTML; charset=utf-8" still
                // counts as a page. A Content-Disposition file name, though, marks the answer as a
                // file even when it is labelled HTML.
                string type = (ContentType ?? "").Trim().ToLowerInvariant();
                return AnswerOk && string.IsNullOrWhiteSpace(ContentDispositionFileName)
                    && (type.StartsWith("text/html") || type.StartsWith("application/xhtml+xml"));
            }
        }

        public bool ReachedFile
        {
            // For example, a 200 with "application/octet-stream" reached a file and a 200 with
            // "text/html" and no file name did not. A 404 is neither a page nor a file.
            get { return AnswerOk && !IsPage; }
        }

        public static WebsiteLinkProbeResult From(IDictionary<string, object> responseData)
        {
            WebsiteLinkProbeResult result = new WebsiteLinkProbeResult();
            IDictionary<string, object> probe = EngineData.Dictionary(responseData, "Probe");
            // Without a Probe section the default result comes back. Its status is 0, so AnswerOk,
            // IsPage and ReachedFile are all false.
            if (probe == null)
            {
                return result;
            }
            result.FinalUrl = EngineData.String(probe, "FinalUrl", "");
            result.FinalHost = EngineData.String(probe, "FinalHost", "");
            result.StatusCode = EngineData.Int32(probe, "StatusCode", 0);
            result.ContentType = EngineData.String(probe, "ContentType", "");
            long length;
            // Parsed from its text form. Anything that does not parse as a long gives -1.
            result.ContentLength = long.TryParse(EngineData.String(probe, "ContentLength", "-1"), out length) ? length : -1;
            result.ContentDispositionFileName = EngineData.String(probe, "ContentDispositionFileName", "");
            result.FinalPathFileName = EngineData.String(probe, "FinalPathFileName", "");
            result.StopReason = EngineData.String(probe, "StopReason", "");
            IList suggested = EngineData.List(probe, "SuggestedHosts");
            if (suggested != null)
            {
                foreach (object raw in suggested)
                {
                    string value = Convert.ToString(raw);
                    if (!string.IsNullOrWhiteSpace(value)) result.SuggestedHosts.Add(value.Trim());
                }
            }
            IList hops = EngineData.List(probe, "Hops");
            if (hops != null)
            {
                foreach (object raw in hops)
                {
                    // Each hop contributes only its Host, in hop order. Hops with an empty host
                    // are left out.
                    string host = EngineData.String(raw as IDictionary<string, object>, "Host", "");
                    if (host.Length > 0) result.HopHosts.Add(host);
                }
            }
            return result;
        }
    }
}

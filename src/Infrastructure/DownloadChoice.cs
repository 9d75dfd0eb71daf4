/*
 * Holds one candidate download decoded from a helper dictionary: From fills it and rejects entries
 * without a Url, and AggregatorAutoSummary.ApplyChoice copies its rule fields (HrefRule,
 * AllowedHosts, OfficialPageUrl and the SourceForge rules) into the summary's setting fields. The
 * derived properties turn the stored values into display text: joined reasons, a blocker line, an
 * architecture label and a portable-build test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    // One downloadable file the helper produced: its download URL, file name, kind,
    // and why it was recommended or not.
    internal sealed class DownloadChoice {
        public string FileName = "";
        public string Url = "";
        public string Host = "";
        public string FileNameSource = "";
        public string LinkText = "";
        public string Kind = "";
        public string KindLabel = "";
        public string Architecture = "";
        public string Version = "";
        public string ProductMatch = "";
        public string VersionMatch = "";
        /// <summary>
        /// Read with a default of 0 when the helper sends no score.
        /// </summary>
        public int Score;
        public bool Recommended;
        public readonly List<string> Reasons = new List<string>();
        public readonly List<string> Blockers = new List<string>();
        public string OfficialPageUrl = "";          // helper OfficialPageUrl when discovered
        public string HrefRule = "";                 // link rule that reaches this candidate
        public string AllowedHosts = "";             // hosts the final URL may land on
        public string LinkVersion = "";              // helper LinkVersion (the version in this file/link)
        public bool VersionChecked;
        public string RuleWarning = "";              // helper RuleWarning
        public bool RulePinned;                      // rule reaches this one candidate only
        public string SourceForgeFileRegex = "";
        public string SourceForgePath = "";
        public string SourceForgeFolderVersionRegex = "";

        // True when there is a rule that reaches this candidate.
        public bool RuleReady {
            // A SourceForge file regex is enough by itself; otherwise both a link rule and a file
            // name are needed, so HrefRule "x" with an empty FileName is not ready.
            get { return SourceForgeFileRegex.Length > 0 || (HrefRule.Length > 0 && FileName.Length > 0); }
        }
        public string ArchitectureLabel {
            get { return ArchitectureLabelOf(Architecture); }
        }

        internal static string ArchitectureLabelOf(string architecture) {
            // Null becomes "", then the value is trimmed and lowercased, so " X64 " maps to "x64"
            // and "ARM64" to "ARM64"; any other spelling falls to the default label.
            var value = (architecture ?? "").Trim().ToLowerInvariant();
            switch (value) {
                case "x64": return "x64";
                case "x86": return "x86";
                case "arm64": return "ARM64";
                case "arm": return "ARM";
                default: return "표시 없음";
            }
        }

        /// <summary>
        /// Returns null for null input; every missing key takes an empty or false or zero default.
        /// </summary>
        public static DownloadChoice From(IDictionary<string, object> data) {
            if (data == null) { return null; }

            var choice = new DownloadChoice();
            choice.FileName = global::PortableManager.App.Engine.EngineData.String(data, "FileName", "");
            choice.Url = global::PortableManager.App.Engine.EngineData.String(data, "Url", "");
            choice.Host = global::PortableManager.App.Engine.EngineData.String(data, "Host", "");
            choice.FileNameSource = global::PortableManager.App.Engine.EngineData.String(data, "FileNameSource", "");
            choice.LinkText = global::PortableManager.App.Engine.EngineData.String(data, "LinkText", "");
            choice.Kind = global::PortableManager.App.Engine.EngineData.String(data, "Kind", "");
            choice.KindLabel = global::PortableManager.App.Engine.EngineData.String(data, "KindLabel", "");
            choice.Architecture = global::PortableManager.App.Engine.EngineData.String(data, "Architecture", "");
            choice.Version = global::PortableManager.App.Engine.EngineData.String(data, "Version", "");
            choice.ProductMatch = global::PortableManager.App.Engine.EngineData.String(data, "ProductMatch", "");
            choice.VersionMatch = global::PortableManager.App.Engine.EngineData.String(data, "VersionMatch", "");
            choice.Score = global::PortableManager.App.Engine.EngineData.Int32(data, "Score", 0);
            choice.Recommended = global::PortableManager.App.Engine.EngineData.Boolean(data, "Recommended", false);
            choice.OfficialPageUrl = global::PortableManager.App.Engine.EngineData.String(data, "OfficialPageUrl", "");
            choice.HrefRule = global::PortableManager.App.Engine.EngineData.String(data, "HrefRule", "");
            choice.AllowedHosts = global::PortableManager.App.Engine.EngineData.String(data, "AllowedHosts", "");
            choice.LinkVersion = global::PortableManager.App.Engine.EngineData.String(data, "LinkVersion", "");
            choice.VersionChecked = global::PortableManager.App.Engine.EngineData.Boolean(data, "VersionChecked", false);
            choice.RuleWarning = global::PortableManager.App.Engine.EngineData.String(data, "RuleWarning", "");
            choice.RulePinned = global::PortableManager.App.Engine.EngineData.Boolean(data, "RulePinned", false);
            choice.SourceForgeFileRegex = global::PortableManager.App.Engine.EngineData.String(data, "SourceForgeFileRegex", "");
            choice.SourceForgePath = global::PortableManager.App.Engine.EngineData.String(data, "SourceForgePath", "");
            choice.SourceForgeFolderVersionRegex = global::PortableManager.App.Engine.EngineData.String(data, "SourceForgeFolderVersionRegex", "");
            AddAll(choice.Reasons, global::PortableManager.App.Engine.EngineData.List(data, "Reasons"));
            AddAll(choice.Blockers, global::PortableManager.App.Engine.EngineData.List(data, "Blockers"));
            // A candidate without a Url is rejected, which the summary relies on to skip unusable
            // entries.
            return choice.Url.Length == 0 ? null : choice;
        }

        /// <summary>
        /// Converts each item with Convert.ToString, drops blank values and appends the rest
        /// trimmed, keeping order; a null list adds nothing.
        /// </summary>
        private static void AddAll(
            List<string> target, IList values) {
            if (values == null) { return; }
            foreach (var item in values) {
                var value = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(value)) { target.Add(value.Trim()); }
            }
        }

        public string ReasonText {
            // Empty when there are no reasons; two reasons "a" and "b" give "a · b".
            get { return String.Join(" · ", Reasons.ToArray()); }
        }
        public string BlockerText {
            // Empty when nothing blocks; otherwise a fixed prefix followed by the blockers joined
            // with ", ".
            get { return Blockers.Count == 0 ? "" : "권장하지 않음: " + String.Join(", ", Blockers.ToArray()); }
        }
        public bool IsPortableBuild {
            get {
                // Both "Portable" and "Archive" kinds count, compared ignoring case.
                return String.Equals(Kind, "Portable", StringComparison.OrdinalIgnoreCase)
                    || String.Equals(Kind, "Archive", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}

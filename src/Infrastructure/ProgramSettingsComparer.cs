using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Decides whether two reads of one database row are the same row.
    ///
    /// A row counts as changed when the reload would find a field that was absent before, an extra
    /// field, or a different value, except where the engine is known to fill in or replace a value.
    /// </summary>
    internal static class ProgramSettingsComparer
    {
        /// <summary>
        /// The one shared serializer is only used under the lock in Text. With no length limit,
        /// large values still serialise.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // Every item the engine may add to a program record, and the value each carries until an
        // install or update fills it in. This copy of the schema defaults is what lets the comparer
        // accept the engine turning an absent field into its standard value while still catching
        // every other difference.
        private static readonly Dictionary<string, object> Defaults = BuildDefaults();

        /// <summary>
        /// The six fields the store's record key is built from.
        /// </summary>
        private static readonly string[] RecordFields =
        {
            "LastTransactionId", "LastUpdateUtc", "ReleaseId", "AssetFingerprint", "SelectorFingerprint", "SelectorChange"
        };

        /// <summary>
        /// Only fields listed here can be accepted as newly added through their default value; any
        /// other field needs its own case in FilledInByEngine.
        /// </summary>
        private static Dictionary<string, object> BuildDefaults()
        {
            Dictionary<string, object> d = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (string text in new[] { "Name", "Repo", "InstallPath", "ProcessName", "WinGetPackageId", "WinGetArchitecture",
                "WinGetInstallerType", "WinGetScope", "WinGetLocale", "ScoopBucketRepo", "ScoopManifest", "PortableAppsFolder",
                "PortableAppsFilePrefix", "SourceForgeProject", "SourceForgePath", "SourceForgeFileRegex",
                "SourceForgeFolderVersionRegex", "WebsitePageUrl", "WebsiteFileRegex", "WebsiteAllowedHosts",
                "FileHorsePageUrl", "FileHorseVersionRegex", "FileHorseOfficialPageUrl", "FileHorseOfficialHrefRegex",
                "FileHorseOfficialAllowedHosts", "FileHorseDownloadFileName", "ChocolateyPackageId", "ChocolateyPayloadPath",
                "AssetRegex", "ExcludeRegex", "VersionRegex", "CurrentVersion", "ETag", "RenameOriginal", "RenameTarget",
                "ReleaseId", "AssetFingerprint", "VersionExePath", "SourceVersion", "RollbackPath", "LastUpdateUtc", "LastTransactionId" })
            {
                d[text] = "";
            }
            foreach (string flag in new[] { "IncludePreRelease", "PortableAppsAllowOnlineInstaller", "LegacyVersionCapture",
                "SelectHighestAssetVersion", "ForceExtract", "UseInnounp", "CleanInstall", "MoveDirUp", "UseExeVersion", "AllowDowngrade" })
            {
                d[flag] = false;
            }
            foreach (string list in new[] { "PreserveItems", "DeleteItems", "InstalledManifest", "ExpectedFiles" })
            {
                d[list] = new object[0];
            }
            d["SourceType"] = "GitHub";
            d["ScoopBucket"] = "main";
            d["ScoopArchitecture"] = "x64";
            d["ChocolateyPayloadMode"] = "Archive";
            d["ChocolateyPreferCliQuery"] = true;
            d["AssetPatternMode"] = "Wildcard";
            d["InstallMode"] = "Auto";
            return d;
        }

        /// <summary>
        /// Values compare as JSON text, so two lists with the same items in the same order compare
        /// equal whatever collection type holds them.
        /// </summary>
        private static string Text(object value)
        {
            lock (Json)
            {
                return Json.Serialize(value);
            }
        }

        /// <summary>
        /// Both null is equal, one null is not. Every old field must remain. A changed value passes
        /// only if the engine replaced it, and a new field passes only if the engine filled it in.
        /// Key order does not matter.
        /// </summary>
        public static bool SameSettings(IDictionary<string, object> before, IDictionary<string, object> after)
        {
            if (before == null || after == null)
            {
                return ReferenceEquals(before, after);
            }
            foreach (KeyValuePair<string, object> pair in before)
            {
                object now;
                if (!after.TryGetValue(pair.Key, out now))
                {
                    return false;
                }
                if (!string.Equals(Text(pair.Value), Text(now), StringComparison.Ordinal)
                    && !ReplacedByEngine(pair.Key, pair.Value, now))
                {
                    return false;
                }
            }
            foreach (KeyValuePair<string, object> pair in after)
            {
                if (!before.ContainsKey(pair.Key) && !FilledInByEngine(pair.Key, pair.Value, after))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lifecycle record fields only: a field absent before must still be empty, except a selector
        /// fingerprint, and a field present before must keep its value unless the engine replaced it.
        /// </summary>
        public static bool SameRecord(IDictionary<string, object> before, IDictionary<string, object> after)
        {
            // Unlike SameSettings, null on either side is never the same record.
            if (before == null || after == null)
            {
                return false;
            }
            foreach (string field in RecordFields)
            {
                object was;
                bool had = before.TryGetValue(field, out was);
                object now;
                after.TryGetValue(field, out now);
                // A field absent before may appear only empty, except SelectorFingerprint, which
                // may appear with any value.
                if (had)
                {
                    // Compared as strings, so a number matches its text form and null equals "".
                    if (!string.Equals(Convert.ToString(was), Convert.ToString(now), StringComparison.Ordinal)
                        && !ReplacedByEngine(field, was, now))
                    {
                        return false;
                    }
                }
                else if (field != "SelectorFingerprint" && !string.IsNullOrEmpty(Convert.ToString(now)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only SelectorFingerprint and Id have accepted replacements; every other change is real.
        /// </summary>
        private static bool ReplacedByEngine(string field, object was, object now)
        {
            // A missing fingerprint on a managed row may be filled in by the engine.
            if (field == "SelectorFingerprint")
            {
                return (was == null || (was is string && string.IsNullOrWhiteSpace((string)was))) && now is string;
            }
            // A program record without an Id gets one minted the first time it is seen. A value of a
            // different GUID than the one the record already carried is still a real change.
            if (field == "Id")
            {
                Guid nowId;
                // Example: an absent or blank Id changed to any non-empty GUID passes, GUID A
                // changed to GUID B fails, and a new empty GUID always fails.
                if (!(now is string) || !Guid.TryParse((string)now, out nowId) || nowId == Guid.Empty)
                {
                    return false;
                }
                Guid wasId = Guid.Empty;
                bool hadId = was is string && Guid.TryParse((string)was, out wasId) && wasId != Guid.Empty;
                return !hadId || wasId == nowId;
            }
            return false;
        }

        /// <summary>
        /// Decides whether a field missing before and present now counts as added by the engine.
        /// </summary>
        private static bool FilledInByEngine(string field, object value, IDictionary<string, object> after)
        {
            if (field == "SelectorFingerprint")
            {
                return value is string;
            }
            // A record without an Id takes one the first time it is seen.
            if (field == "Id")
            {
                return value is string && ((string)value).Trim().Length > 0;
            }
            // A non-GitHub or purpose-tagged record may have its asset expression filled in as "*",
            // either as text or as a one-item list.
            if (field == "AssetRegex"
                && (!string.Equals(ConfigValue.String(after, "SourceType"), "GitHub", StringComparison.OrdinalIgnoreCase)
                    || AppPurposes.Of(after) != "")
                && (string.Equals(Text(value), Text("*"), StringComparison.Ordinal)
                    || string.Equals(Text(value), Text(new object[] { "*" }), StringComparison.Ordinal)))
            {
                return true;
            }
            // A PortableApps record may have MoveDirUp switched on when it is filled in.
            if (field == "MoveDirUp" && string.Equals(ConfigValue.String(after, "SourceType"), "PortableApps", StringComparison.OrdinalIgnoreCase)
                && value is bool && (bool)value)
            {
                return true;
            }
            object dflt;
            // Default match: an added ScoopBucket of "main" passes, "extras" does not.
            return Defaults.TryGetValue(field, out dflt) && string.Equals(Text(dflt), Text(value), StringComparison.Ordinal);
        }
    }
}

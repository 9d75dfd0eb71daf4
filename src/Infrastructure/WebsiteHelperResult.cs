/*
 * Flattens a WebsiteHelperPreview into a record of website settings. Most values are looked up by
 * key in the preview's Fields map through Field, which yields "" for missing keys. Flag settings
 * become true only when the stored text equals "True" ignoring case. A few values are copied from
 * the preview's typed properties instead. Members that FromPreview does not assign keep their
 * initializer defaults: empty strings, false, and an empty DeleteItemsAdded list.
 */
using System;
using System.Collections.Generic;

namespace PortableManager.App.Infrastructure {
    internal sealed class WebsiteHelperResult {
        public int TestsPassed;
        public string PageUrl = "";
        public string VersionSource = "";
        public string VersionRegex = "";
        public string FileRegex = "";
        public string HrefRegex = "";
        public string DownloadFileName = "";
        public string AllowedHosts = "";
        public string File = "";
        public string Version = "";
        public string VersionFromLabel = "";
        public string GitHubRepo = "";
        public string LinkContext = "";
        public string LinkChannel = "";
        public string VersionScope = "";
        public string StepHrefRegex = "";
        public string StepFileRegex = "";
        public string SourceForgeProject = "";
        public string RenameTo = "";
        public bool InstallerExtract;
        public string LinkKind = "";
        public string StepKind = "";
        public string Step2HrefRegex = "";
        public string Step2FileRegex = "";
        public string Step2Kind = "";
        public string ClickNextRegex = "";
        public string ClickNext2Regex = "";
        public string AllowedHostFamilies = "";
        public string VersionPageUrl = "";
        public bool RenderPage;
        public string ArchivePasswordMode = "";
        public string ArchivePasswordInput = "";
        public string InstallMode = "";
        public string PortablePrepare = "";
        public bool VersionPageRender;
        public string LinkOwnWords = "";
        public bool UseInnounp;
        public bool UseLessmsi;
        public bool MoveDirUp;
        public string ExpectedFiles = "";
        public string ArchiveDuplicateChoice = "";
        public readonly List<string> DeleteItemsAdded = new List<string>();
        public string Purpose = "";
        public string VersionRange = "";
        public string GitHubAsset = "";
        public string GitHubVersionSource = "";
        public string ProductAlias = "";
        public bool OpenDownloadNameField;
        /// <summary>
        /// A null preview returns a result with every member at its default.
        /// </summary>
        public static WebsiteHelperResult FromPreview(WebsiteHelperPreview p) {
            WebsiteHelperResult r = new WebsiteHelperResult();
            if (p == null) return r;
            r.PageUrl = p.Field("WebsitePageUrl");
            r.VersionSource = p.Field("WebsiteVersionSource");
            r.VersionRegex = p.Field("WebsiteVersionRegex");
            r.FileRegex = p.Field("WebsiteFileRegex");
            r.HrefRegex = p.Field("WebsiteHrefRegex");
            r.DownloadFileName = p.Field("WebsiteDownloadFileName");
            r.AllowedHosts = p.Field("WebsiteAllowedHosts");
            r.LinkContext = p.Field("WebsiteLinkContext");
            r.LinkChannel = p.Field("WebsiteLinkChannel");
            r.LinkOwnWords = p.Field("WebsiteLinkOwnWords");
            r.PortablePrepare = p.Field("PortablePrepare");
            r.VersionScope = p.Field("WebsiteVersionScope");
            r.StepHrefRegex = p.Field("WebsiteStepHrefRegex");
            r.StepFileRegex = p.Field("WebsiteStepFileRegex");
            r.LinkKind = p.Field("WebsiteLinkKind");
            r.StepKind = p.Field("WebsiteStepKind");
            r.Step2HrefRegex = p.Field("WebsiteStep2HrefRegex");
            r.Step2FileRegex = p.Field("WebsiteStep2FileRegex");
            r.Step2Kind = p.Field("WebsiteStep2Kind");
            r.ClickNextRegex = p.Field("WebsiteClickNextRegex");
            r.ClickNext2Regex = p.Field("WebsiteClickNext2Regex");
            r.AllowedHostFamilies = p.Field("WebsiteAllowedHostFamilies");
            r.VersionPageUrl = p.Field("WebsiteVersionPageUrl");
            r.ArchivePasswordMode = p.Field("ArchivePasswordMode");
            r.InstallMode = p.Field("InstallMode");
            // Matches the "True" text that invariant conversion gives for a boolean. "true" also
            // matches, but "1", "yes" or a missing key give false.
            r.InstallerExtract = string.Equals(p.Field("InstallerExtract"), "True", StringComparison.OrdinalIgnoreCase);
            r.RenderPage = string.Equals(p.Field("WebsiteRenderPage"), "True", StringComparison.OrdinalIgnoreCase);
            r.VersionPageRender = string.Equals(p.Field("WebsiteVersionPageRender"), "True", StringComparison.OrdinalIgnoreCase);
            r.UseInnounp = string.Equals(p.Field("UseInnounp"), "True", StringComparison.OrdinalIgnoreCase);
            r.UseLessmsi = string.Equals(p.Field("UseLessmsi"), "True", StringComparison.OrdinalIgnoreCase);
            r.MoveDirUp = string.Equals(p.Field("MoveDirUp"), "True", StringComparison.OrdinalIgnoreCase);
            r.ExpectedFiles = p.Field("ExpectedFiles");
            r.ArchiveDuplicateChoice = p.Field("ArchiveDuplicateChoice");
            // Taken from the preview's typed VersionRange property, not from Fields, so a
            // "VersionRange" entry in Fields is not consulted.
            r.VersionRange = p.VersionRange ?? "";
            r.ProductAlias = p.Field("WebsiteProductAlias");
            r.Purpose = p.Purpose;
            r.File = p.File;
            r.Version = p.Version;
            // Copies the display label computed by SourceLabel at this moment, not the raw source
            // code.
            r.VersionFromLabel = p.VersionFromLabel;
            // A snapshot of the passed-test count. Later changes to the preview's Tests do not
            // update it.
            r.TestsPassed = p.TestsPassed;
            return r;
        }
    }
}

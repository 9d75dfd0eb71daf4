using System;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    // What the page picker produced: how to find the download link and its version on the
    // entry's downloads page, plus the file name and version read from it and explanatory notes.
    internal sealed class WebsiteSelection
    {
        /// <summary>
        /// Defaults to "PageText", unlike WebsitePickerData, which defaults to "FileName". A new
        /// selection reads the version from the page text unless told otherwise.
        /// </summary>
        public string VersionSource = "PageText";
        public string VersionRegex = "";
        public string FileRegex = "";
        public string LinkText = "";
        public string QueryName = "";
        public string QueryValue = "";
        public string HrefRegex = "";
        public string DownloadFileName = "";
        /// <summary>
        /// Read-only reference, so hosts are added to this list in place and the list itself is
        /// never replaced.
        /// </summary>
        public readonly List<string> AddHosts = new List<string>();
        public string MethodSummary = "";
        public string FileName = "";
        public string Version = "";
        public readonly List<string> Notes = new List<string>();
    }
}

using System;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// The editor asks its host to analyse a Chocolatey package (chocolateyAnalyze).
    /// </summary>
    internal sealed class ChocolateyAnalyzeEventArgs : EventArgs
    {
        /// <summary>
        /// Starts as an empty string, so readers need no null check.
        /// </summary>
        public string PackageId = "";
    }
}

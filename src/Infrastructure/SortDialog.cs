using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Infrastructure
{
    #region Helper file conflict resolution

    /// <summary>
    /// One helper file shared by two or more groups on the Helper files page.
    /// </summary>
    internal sealed class DuplicateFileGroup
    {
        /// <summary>
        /// Strings start empty, not null.
        /// </summary>
        public string Path = "";
        public string Layer = "";
        /// <summary>
        /// The list itself cannot be swapped, only its contents.
        /// </summary>
        public readonly List<WebsiteHelperConflictMember> Members = new List<WebsiteHelperConflictMember>();

        /// <summary>The recorded install path, or the empty string when the members disagree</summary>
        public string InstallPath = "";
        /// <summary>Which record that path comes from, so the dialog can say so before any pairing</summary>
        public string InstallPathWhy = "";

        /// <summary>
        /// Computed from Layer on each read.
        /// </summary>
        public string LayerText { get { return DuplicateFileChoice.LayerText(Layer); } }
    }

    /// <summary>
    /// The outcome for one group the user decided on.
    /// </summary>
    internal sealed class DuplicateFileDecision
    {
        public DuplicateFileGroup Group;
        public string Sha256 = "";
        public bool Exclude;
    }
    #endregion
}

/*
 * Event argument types: one carries a SourceForge project and name, the other an extraction
 * trial's download choice, source type and product name.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    internal sealed class SourceForgeFilesEventArgs : EventArgs {
        public string Project = "", Name = "";
    }

    internal sealed class ExtractionTrialEventArgs : EventArgs {
        public DownloadChoice Choice;
        public string SourceType = "", ProductName = "";
    }
}

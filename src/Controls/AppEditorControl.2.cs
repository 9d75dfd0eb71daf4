using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    public sealed partial class AppEditorControl : UserControl
    {
        /// <summary>
        /// Because this event declares its own add and remove accessors, C# does not let the class
        /// raise it by the event's name. The same applies to every event below.
        /// </summary>
        internal event EventHandler<SourceForgeFilesEventArgs> SourceForgeFilesRequested
        {
            add { qa += value; }
            remove { qa -= value; }
        }

        internal event EventHandler<ExtractionTrialEventArgs> ExtractionTrialRequested
        {
            add { qb += value; }
            remove { qb -= value; }
        }

        /// <summary>
        /// Null unless the host assigns it, so any reader must handle null. It lets the host
        /// replace the installer choice for a given DownloadChoice with a string of its own.
        /// </summary>
        internal Func<DownloadChoice, string> InstallerChoiceOverride { get; set; }

        internal event EventHandler<ChocolateyAnalyzeEventArgs> ChocolateyAnalyzeRequested
        {
            add { qc += value; }
            remove { qc -= value; }
        }

        internal event EventHandler WebsiteHelperRequested
        {
            add { qd += value; }
            remove { qd -= value; }
        }

        public event EventHandler VerifyRequested
        {
            add { qe += value; }
            remove { qe -= value; }
        }

        public event EventHandler SaveRequested
        {
            add { qf += value; }
            remove { qf -= value; }
        }

        public event EventHandler CancelRequested
        {
            add { qg += value; }
            remove { qg -= value; }
        }

        public event EventHandler DefaultInstallPathRequested
        {
            add { qh += value; }
            remove { qh -= value; }
        }

        public event EventHandler RecognizeInstallRequested
        {
            add { qi += value; }
            remove { qi -= value; }
        }

        public event EventHandler GitHubAssetsRequested
        {
            add { qj += value; }
            remove { qj -= value; }
        }

        internal event EventHandler MemoRequested
        {
            add { qk += value; }
            remove { qk -= value; }
        }

        internal event EventHandler ProgramNameChanged
        {
            add { ql += value; }
            remove { ql -= value; }
        }

        /// <summary>
        /// Null until the host assigns it. The host supplies the asynchronous lookup of release
        /// files.
        /// </summary>
        public Func<IDictionary<string, object>, System.Threading.Tasks.Task<IList<string>>> ReleaseFileFetcher { get; set; }
    }
}

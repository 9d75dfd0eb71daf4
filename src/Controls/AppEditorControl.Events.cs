/*
 * Declares the control's outward hooks: events a host handles for the editor's requests, plus two
 * delegate properties the host assigns to supply results.
 */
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
        /// Field-like, so the class raises it by the event's name. The same applies to every event
        /// below.
        /// </summary>
        internal event EventHandler<SourceForgeFilesEventArgs> SourceForgeFilesRequested;

        /// <summary>
        /// Internal events like this one can be subscribed to only from the same assembly, unlike
        /// the public ones.
        /// </summary>
        internal event EventHandler<ExtractionTrialEventArgs> ExtractionTrialRequested;

        /// <summary>
        /// A delegate-typed auto-property, so it stays null until a host assigns a function mapping
        /// a DownloadChoice to a string.
        /// </summary>
        internal Func<DownloadChoice, string> InstallerChoiceOverride { get; set; }

        internal event EventHandler<ChocolateyAnalyzeEventArgs> ChocolateyAnalyzeRequested;

        internal event EventHandler WebsiteHelperRequested;

        public event EventHandler VerifyRequested;

        public event EventHandler SaveRequested;

        public event EventHandler CancelRequested;

        public event EventHandler DefaultInstallPathRequested;

        public event EventHandler RecognizeInstallRequested;

        public event EventHandler GitHubAssetsRequested;

        internal event EventHandler MemoRequested;

        internal event EventHandler ProgramNameChanged;

        /// <summary>
        /// Also null until assigned; the function takes a string-keyed dictionary and returns a
        /// task yielding a list of strings.
        /// </summary>
        public Func<IDictionary<string, object>, System.Threading.Tasks.Task<IList<string>>> ReleaseFileFetcher { get; set; }
    }
}

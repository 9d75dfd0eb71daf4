using System;
using System.Windows.Forms;
using PortableManager.App.Pages;

namespace PortableManager.App.Controls
{
    /// <summary>
    /// Base form of the app's dialogs. It applies what every dialog shares: theme colours and
    /// body font (inherited by plain child labels), pixel sizes that are not scaled again, a fixed
    /// border centred over the owner without taskbar entry, the dark window frame, tooltips that
    /// follow activation, and at load one Theme pass over the whole control tree. Subclasses set
    /// their own size and may change any of these in their constructor.
    /// </summary>
    internal class ThemedDialog : Form
    {
        public ThemedDialog()
        {
            // All sizes already go through Theme.S, so automatic form scaling would scale them
            // twice.
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.BodyFont;
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Theme.ApplyWindowChrome(this);
            UiKit.FollowActivationForToolTips(this);
        }

        /// <summary>
        /// The theme pass runs before a subclass's own OnLoad work (they call base first), so the
        /// layout they measure there already sees the final fonts. Colours a subclass wants to
        /// differ from the pass are set again in its OnShown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            Theme.ApplyControlTree(this);
            base.OnLoad(e);
        }

        /// <summary>Shrinks and moves the dialog so it fits the working area of its screen.</summary>
        protected void FitToWorkingArea()
        {
            InstallerDownloadResultDialog.FitToWorkingArea(this);
        }
    }
}

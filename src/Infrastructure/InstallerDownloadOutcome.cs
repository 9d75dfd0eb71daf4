/*
 * Four installer download results; Saved is first and so the default.
 */
namespace PortableManager.App.Infrastructure {

    public enum InstallerDownloadOutcome {

        Saved,

        Failed,

        Cancelled,

        NotStarted
    }
}

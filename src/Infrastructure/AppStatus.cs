/*
 * Eleven app states; Unchecked is first, so it is the default value.
 */
namespace PortableManager.App.Infrastructure {
    public enum AppStatus {
        Unchecked,
        Checking,
        Latest,
        UpdateAvailable,
        InstallNeeded,
        NoVersion,
        Failed,
        Cancelled,
        Reapply,
        Repair,
        NeedsCheck
    }
}

/*
 * Three kinds of completed work: version check, update, forced update.
 */
namespace PortableManager.App.Infrastructure {

    public enum CompletionKind {
        VersionCheck,
        Update,
        ForcedUpdate
    }
}

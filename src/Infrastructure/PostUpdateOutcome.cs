/*
 * Three post-update outcomes; Applied is first and so the default.
 */
namespace PortableManager.App.Infrastructure {

    public enum PostUpdateOutcome {

        Applied,

        Stale,

        Undecided
    }
}

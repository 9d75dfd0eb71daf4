/*
 * Six categories for an update item; NewInstall is the default value.
 */
namespace PortableManager.App.Infrastructure {

    public enum UpdateItemCategory {
        NewInstall,
        Updated,
        UpToDate,
        Failed,
        NotRun,
        Held
    }
}

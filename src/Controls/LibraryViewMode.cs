/*
 * Two library layouts; List is first, so it is the default.
 */
namespace PortableManager.App.Controls {
    internal enum LibraryViewMode { List, Grid }
}

/*
 * Event argument types for the library list: one carries a reorder request (the item moving, the
 * target, which side of it, and a target category id); the other names an item, a part of it and a
 * point.
 */
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    // Event arguments the library list hands to the main window.
    internal sealed class LibraryReorderEventArgs : System.EventArgs
    {
        public AppItem Moving { get; set; }
        public AppItem Target { get; set; }
        public bool After { get; set; }
        public string TargetCategoryId { get; set; }
    }

    internal sealed class LibraryItemEventArgs : System.EventArgs
    {
        public AppItem Item { get; set; }
        public string Part { get; set; }
        public System.Drawing.Point Location { get; set; }
    }
}

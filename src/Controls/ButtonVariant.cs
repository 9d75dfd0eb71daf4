/*
 * Lists five button styles: secondary, primary, ghost, danger and toolbar.
 */
namespace PortableManager.App.Controls {
    internal enum ButtonVariant { Secondary, Primary, Ghost, Danger, Toolbar }
}

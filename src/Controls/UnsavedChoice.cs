/*
 * Three answers about unsaved changes; KeepEditing is the default value.
 */
namespace PortableManager.App.Controls {
    internal enum UnsavedChoice { KeepEditing, Save, Discard }
}

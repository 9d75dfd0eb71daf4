/*
 * Four kinds of library change: reload, results, order or categories.
 */
namespace PortableManager.App.Infrastructure {

    public enum LibraryChange {

        Reloaded,

        Results,

        Order,

        Categories
    }
}

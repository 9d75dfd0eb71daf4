/*
 * A navigation page exposes a title and can be asked to refresh.
 */
namespace PortableManager.App.Pages {
    public interface INavigationPage {
        string PageTitle { get; }
        void RefreshPage();
    }
}

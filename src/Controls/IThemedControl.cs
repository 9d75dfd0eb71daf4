/*
 * Three theme interfaces: one reapplies the current theme, and two receive both the old and the
 * new palette.
 */
namespace PortableManager.App.Controls {
    internal interface IThemedControl { void ApplyTheme(); }
    internal interface IThemeRecolor { void RecolorTheme(Theme.Palette from, Theme.Palette to); }
    internal interface IThemeColorRefresh { void RefreshThemeColors(Theme.Palette from, Theme.Palette to); }
}

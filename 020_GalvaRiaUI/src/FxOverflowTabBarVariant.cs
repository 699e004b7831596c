/*
 * Tab bar styles for navigation, segmented and module levels.
 */
namespace GalvaRia.UI;

public enum FxOverflowTabBarVariant
{
    Navigation,
    Segmented,
    PageNavigation,
    ModulePrimaryNavigation,
    ModuleSecondaryNavigation,
    ModuleTertiaryNavigation,
}

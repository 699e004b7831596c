/*
 * Header styles for panel tabs: a default plus two module navigation levels.
 */
namespace GalvaRia.Product.DiyPage
{
    public enum DiyPanelTabHeaderPresentation
    {
        Default,
        /// <summary>模块页等一级功能导航。</summary>
        ModulePrimaryNavigation,
        /// <summary>二级视角导航，与一级导航区分。</summary>
        ModuleSecondaryNavigation
    }
}

namespace GalvaRia.Workspace.DiyPage;
/// <summary>
/// These are style class name strings; changing one changes what styles and regression tests can
/// find by that name.
/// </summary>
public static class DiyPanelTabHeaderClasses
{
    /// <summary>
    /// Panel TitleBar 外层容器 class（GalvaRia.CompositeControl.UI.PanelTitleBar / PanelRenderer 共用）。
    /// </summary>
    public const string TitleBarContainer = "diy-panel-titlebar-container";

    /// <summary>
    /// Panel TitleBar 分割布局网格 class（GalvaRia.CompositeControl.UI.PanelTitleBar 使用）。
    /// </summary>
    public const string TitleBarLayoutGrid = "diy-panel-titlebar-layout-grid";

    /// <summary>
    /// Origin 中集页签栏 class（用于外观控制与回归测试锚点）。
    /// </summary>
    public const string FixedNavigationTabBar = "diy-fixed-navigation";
}

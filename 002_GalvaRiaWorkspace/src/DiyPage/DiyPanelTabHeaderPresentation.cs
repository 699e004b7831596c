namespace GalvaRia.Workspace.DiyPage;
public enum DiyPanelTabHeaderPresentation
{
    /// <summary>
    /// Default is zero, so an unset presentation value means Default.
    /// </summary>
    Default,

    /// <summary>
    /// 模块固定页主导航（如行情固定页「行情 / 账户 / 资讯 / 交易」）。
    /// </summary>
    ModulePrimaryNavigation,

    /// <summary>
    /// 模块固定页次级导航（如「交易」下「交易记录 / 资讯」）。
    /// </summary>
    ModuleSecondaryNavigation
}

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 布局重建（恢复预设/组合布局）后支持强制重建自身视图。
    /// 使 DIY 面板层无需直接依赖具体顶层模块（如行情面板）即可触发其内部重建。
    /// </summary>
    public interface IDiyPanelRefreshable
    {
        /// <summary>重新绑定数据源并重建视图。</summary>
        void RefreshPanel();
    }
}

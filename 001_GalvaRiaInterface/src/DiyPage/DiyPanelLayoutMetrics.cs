namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// DIY 面板 chrome 布局尺寸常量，
    /// 供各类"只需取 panel 内部可用区域高度"时扣除 chrome 的调用点使用。
    /// </summary>
    public static class DiyPanelLayoutMetrics
    {
        /// <summary>DiyPanelView header 区域高度（含 1px 底部分隔线）。</summary>
        public const double PanelHeaderHeight = 32.0;
    }
}

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 向 DIY 布局容器声明面板内部内容所需的最小高度。
    /// 用于避免组合行过高时按比例压缩导致下方内容被裁切。
    /// </summary>
    public interface IDiyPanelMinimumSizeProvider
    {
        /// <summary>面板内部可变高度内容的最小高度（像素）。</summary>
        double MinPanelContentHeight { get; }
    }
}

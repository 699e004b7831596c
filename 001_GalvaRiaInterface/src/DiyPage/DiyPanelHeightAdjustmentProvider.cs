using System;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 面板高度调整结果。
    /// </summary>
    public enum DiyPanelHeightAdjustmentResult
    {
        /// <summary>已应用请求的高度。</summary>
        Applied = 0,

        /// <summary>请求高度已按当前屏幕限制进行整行约束。</summary>
        Constrained = 1,

        /// <summary>容器不支持请求的调整方向。</summary>
        Unsupported = 2,
    }

    /// <summary>
    /// 面板扩展超出可用高度时请求布局容器处理的调整能力。
    /// </summary>
    public interface IDiyPanelHeightAdjustmentProvider
    {
        /// <summary>请求布局容器调整当前面板所在布局行。</summary>
        event EventHandler<DiyPanelHeightAdjustmentEventArgs>? HeightAdjustmentRequested;

        /// <summary>将布局容器对行高的处理结果返回给请求方。</summary>
        void ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult result);
    }
}

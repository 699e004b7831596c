/*
 * Defines how an inner panel asks its layout container to expand its height or restore it. The
 * panel raises ExpandHeightRequested or RestoreHeightRequested, and the container answers with one
 * of the result values through ApplyHeightRequestResult.
 */
using System;

namespace GalvaRia.Interface.DiyPage
{
    /// <summary>
    /// 面板高度请求处理结果。
    /// </summary>
    public enum DiyPanelHeightRequestResult
    {
        /// <summary>布局容器已扩展承载面板的布局行。</summary>
        Expanded = 0,

        /// <summary>当前所属行已占满可用高度，无法继续扩展。</summary>
        Constrained = 1,

        /// <summary>当前布局容器不支持该高度请求。</summary>
        Unsupported = 2,
        /// <summary>
        /// A fourth result after Unsupported. Code that switches on the result must handle it as
        /// well as the three documented outcomes.
        /// </summary>
        ExpandedWithVerticalScroll = 3,
    }

    /// <summary>
    /// 让内部面板向承载容器请求扩大或恢复自身合法高度的扩展能力。
    /// </summary>
    /// <remarks>
    /// 布局容器可以是五等分布局，也可以是活动组合中的 <c>DiyPanelView</c>；
    /// 该接口只定义通信契约，不向业务方声明其布局类型。
    /// </remarks>
    public interface IDiyPanelHeightRequestProvider
    {
        /// <summary>业务方请求扩大其所属布局行或所在面板。</summary>
        event EventHandler<DiyPanelHeightRequestEventArgs>? ExpandHeightRequested;

        /// <summary>业务方请求恢复最近一次扩大的高度。</summary>
        event EventHandler? RestoreHeightRequested;

        /// <summary>布局容器在处理结束后返回补偿结果。</summary>
        void ApplyHeightRequestResult(DiyPanelHeightRequestResult result);
    }
}

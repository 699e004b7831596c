using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.AI;

/// <summary>
/// AI 画线配置对图表的可编辑能力约定，由图表插件实现，供 AI 子系统读取/调整画线状态。
/// </summary>
internal interface IAIDrawingEditor
{
    /// <summary>获取当前全部画线（含锁定的）。</summary>
    IReadOnlyList<DrawingItem> GetDrawingItems();

    /// <summary>
    /// 按锚点添加一条画线。
    /// 传入的锚点数量必须与工具类型匹配（两锚点工具为 2 个，文本为 1 个）。
    /// </summary>
    /// <param name="toolType">画线工具类型。</param>
    /// <param name="anchors">锚点列表。</param>
    /// <param name="options">
    /// 可选样式；为 <c>null</c> 表示使用全部默认样式。
    /// 未指定的字段同样沿用默认样式，因此 AI 一般只需描述用户提到的那几项。
    /// </param>
    /// <param name="message">输出操作结果说明。</param>
    DrawingItem? AddDrawing(DrawingToolType toolType, IReadOnlyList<DrawingAnchor> anchors, DrawingAddOptions? options,
        out string message);

    /// <summary>按 id 删除画线；未找到时返回 false。</summary>
    bool RemoveDrawing(string drawingId);

    /// <summary>清空全部画线（锁定的除外）；返回删除的数量。</summary>
    int ClearDrawings();

    /// <summary>设置全部画线的显示/隐藏。</summary>
    void SetDrawingsVisible(bool visible);
}

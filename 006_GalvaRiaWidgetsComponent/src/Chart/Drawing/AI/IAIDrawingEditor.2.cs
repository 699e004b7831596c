using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.AI;

/// <summary>
/// AI 配置通道访问图表画线集合的接口
/// 画线配置项通过约定的键值语法读写，例如：
/// drawing.list
/// drawing.add = {"toolType":"straight-line","anchors":[{"time":"2026-05-01T09:30:00","price":3200}],"color":"#EF4444"}
/// drawing.remove = drawing-01
/// drawing.clear
/// drawing.toggle-visibility = false
/// </summary>
internal interface IAIDrawingEditor
{
    /// <summary>
    /// 获取全部画线工具集合（只读快照）
    /// </summary>
    IReadOnlyList<DrawingItem> GetDrawingItems();

    /// <summary>
    /// 新增一条画线
    /// </summary>
    /// <param name="toolType">画线类型</param>
    /// <param name="anchors">由外部提供的锚点集合</param>
    /// <param name="colorBrushKey">画线颜色（十六进制或预设笔刷名）</param>
    /// <param name="message">操作结果说明</param>
    /// <returns>创建成功返回画线，失败返回 null</returns>
    DrawingItem? AddDrawing(DrawingToolType toolType, IReadOnlyList<DrawingAnchor> anchors, string? colorBrushKey, out string message);

    /// <summary>
    /// 按 Id 删除画线
    /// </summary>
    /// <param name="drawingId">画线 Id</param>
    /// <returns>删除成功返回 true</returns>
    bool RemoveDrawing(string drawingId);

    /// <summary>
    /// 清空全部可删除画线，锁定的画线保留
    /// </summary>
    /// <returns>清除的画线数量</returns>
    int ClearDrawings();

    /// <summary>
    /// 设置画线可见性
    /// </summary>
    /// <param name="visible">可见性</param>
    void SetDrawingsVisible(bool visible);
}

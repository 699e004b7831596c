namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 定义绘图控制点的约束移动策略
/// </summary>
/// <remarks>
/// 用于实现水平线/垂直线等特殊工具的拖拽约束效果
/// </remarks>
internal enum DrawingControlPointMovement
{
    /// <summary>
    /// 自由移动，无约束
    /// </summary>
    Free,

    /// <summary>
    /// 仅允许水平移动（保持Y轴不变，用于水平线工具）
    /// </summary>
    HorizontalOnly,

    /// <summary>
    /// 仅允许垂直移动（保持X轴不变，用于垂直线工具）
    /// </summary>
    VerticalOnly
}

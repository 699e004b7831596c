namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 控制点移动模式枚举
/// </summary>
internal enum DrawingControlPointMovement
{
    /// <summary>
    /// 自由移动
    /// </summary>
    Free,

    /// <summary>
    /// 仅水平移动
    /// </summary>
    HorizontalOnly,

    /// <summary>
    /// 仅垂直移动
    /// </summary>
    VerticalOnly
}

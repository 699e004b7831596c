namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 图表预警线视觉状态枚举
/// </summary>
internal enum CloudWarnLineVisualState
{
    /// <summary>
    /// 默认状态
    /// </summary>
    Default,

    /// <summary>
    /// 草稿鼠标悬停
    /// </summary>
    HoveredUnlocked,

    /// <summary>
    /// 锁定鼠标悬停
    /// </summary>
    HoveredLocked,

    /// <summary>
    /// 预览状态
    /// </summary>
    Preview,
}

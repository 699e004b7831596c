namespace GalvaRia.Widgets.Component.Chart;

/// <summary>
/// 云图预警线的视觉状态。
/// </summary>
internal enum CloudWarnLineVisualState
{
    /// <summary>
    /// 默认状态。
    /// </summary>
    Default = 0,

    /// <summary>
    /// 鼠标悬浮且未锁定。
    /// </summary>
    HoveredUnlocked = 1,

    /// <summary>
    /// 鼠标悬浮且已锁定。
    /// </summary>
    HoveredLocked = 2,

    /// <summary>
    /// 预览状态。
    /// </summary>
    Preview = 3
}

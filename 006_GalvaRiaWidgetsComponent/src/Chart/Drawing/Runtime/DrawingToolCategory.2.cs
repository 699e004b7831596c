namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 画线工具类别枚举
/// </summary>
internal enum DrawingToolCategory
{
    /// <summary>
    /// 直线
    /// </summary>
    Lines,

    /// <summary>
    /// 几何图像
    /// </summary>
    Shapes,

    /// <summary>
    /// 时间和价格
    /// </summary>
    TimeAndPrice,

    /// <summary>
    /// 三叉线
    /// </summary>
    AndrewsPitchfork,

    /// <summary>
    /// 添加标记
    /// </summary>
    Annotations,

    /// <summary>
    /// 其它
    /// </summary>
    Other
}

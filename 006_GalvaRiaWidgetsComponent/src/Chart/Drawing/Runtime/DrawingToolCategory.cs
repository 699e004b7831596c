namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 绘图工具类别枚举
/// </summary>
/// <remarks>
/// 用于对绘图工具按用途分组，便于工具栏展示与管理
/// </remarks>
internal enum DrawingToolCategory
{
    /// <summary>
    /// 线类工具
    /// </summary>
    Lines,

    /// <summary>
    /// 形状工具
    /// </summary>
    Shapes,

    /// <summary>
    /// 时间与价格工具
    /// </summary>
    TimeAndPrice,

    /// <summary>
    /// 安德鲁斯音叉
    /// </summary>
    AndrewsPitchfork,

    /// <summary>
    /// 注释工具
    /// </summary>
    Annotations,

    /// <summary>
    /// 其他工具
    /// </summary>
    Other
}

namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 画线工具状态枚举
/// </summary>
internal enum DrawingToolState
{
    /// <summary>
    /// 无
    /// </summary>
    None,

    /// <summary>
    /// 按钮点击未开始
    /// </summary>
    ButtonClickNotStart,

    /// <summary>
    /// 绘制中
    /// </summary>
    Drawing,

    /// <summary>
    /// 绘制中（第三点已生成，供三点画法的实现锁定点级状态）
    /// </summary>
    DrawingThirdPoint,

    /// <summary>
    /// 绘制中（第四点已生成，供四点画法的实现锁定点级状态）
    /// </summary>
    DrawingFourthPoint,

    /// <summary>
    /// 悬停中
    /// </summary>
    OverAndSelected,

    /// <summary>
    /// 等待输入文案
    /// </summary>
    WaitingForTextInput,

    /// <summary>
    /// 编辑文案
    /// </summary>
    EditingText
}

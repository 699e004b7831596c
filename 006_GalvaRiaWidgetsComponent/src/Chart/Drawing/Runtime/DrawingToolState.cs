namespace GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

/// <summary>
/// 绘图工具内部状态机枚举
/// </summary>
/// <remarks>
/// 用于在绘制与编辑交互过程中驱动鼠标、键盘等事件处理流程
/// </remarks>
internal enum DrawingToolState
{
    /// <summary>
    /// 空状态，无任何操作
    /// </summary>
    None,

    /// <summary>
    /// 已点击按钮，尚未针对图表开始实际绘制
    /// </summary>
    ButtonClickNotStart,

    /// <summary>
    /// 正在绘制中（两点及以上场景）
    /// </summary>
    Drawing,

    /// <summary>
    /// 三点绘制中
    /// </summary>
    DrawingThirdPoint,

    /// <summary>
    /// 四点绘制中
    /// </summary>
    DrawingFourthPoint,

    /// <summary>
    /// 鼠标悬浮于工具上或工具已被选中
    /// </summary>
    OverAndSelected,

    /// <summary>
    /// 等待文本输入（待输入文本的工具使用）
    /// </summary>
    WaitingForTextInput,

    /// <summary>
    /// 编辑文本中
    /// </summary>
    EditingText
}

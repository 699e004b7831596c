namespace GalvaRia.Interface.Selection;

/// <summary>
/// 全局合约搜索弹框的定位契约。
/// 历史窗口、期权模块和组合下单共用同一个弹框实例，因此宿主只能通过显式契约表达
/// 与锚点相关的宽度、高度或窗口视觉关系，不能隐式改写全局弹框。
/// </summary>
public sealed record SecuritySearchPopupPresentation
{
    /// <summary>
    /// 是否将弹框最小宽度设为锚点实际可测量宽度。
    /// </summary>
    public bool MatchPlacementTargetWidth { get; init; }

    /// <summary>
    /// 是否与锚点无缝衔接显示。
    /// </summary>
    public bool SeamlessWithPlacementTarget { get; init; }

    /// <summary>
    /// 宿主显式批准的弹框高度覆盖。
    /// </summary>
    public double? FixedHeight { get; init; }

    /// <summary>
    /// 宿主显式批准的结果行左右偏移。
    /// </summary>
    public double? ResultRowHorizontalInset { get; init; }
}

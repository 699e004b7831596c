using GalvaRia.Business;
using GalvaRia.Business.Layout;

namespace GalvaRia.Widgets;

/// <summary>
/// 自定义买卖盘模块，WidgetKey 为 <see cref="WidgetKeys.DiyBidAskBoard"/>。
/// 与 <see cref="FuturesBidAskBoardModule"/> 共享同一个 <see cref="FuturesBidAskBoardWidget"/> 视图，
/// 区别在于创建时标记 <c>IsDiyWidget=true</c>。
/// </summary>
public sealed class DiyBidAskBoardModule : ViewableModule
{
    /// <summary>
    /// This key alone tells the two modules apart, since both build the same widget type and this
    /// one sets the user-defined flag.
    /// </summary>
    public override string WidgetKey => WidgetKeys.DiyBidAskBoard;

    /// <summary>
    /// 创建该 Module 对应的 Widget 实例，标记为个性化控件（IsDiyWidget=true）。
    /// </summary>
    public override Widget CreateWidget() => new FuturesBidAskBoardWidget() { IsDiyWidget = true };
}

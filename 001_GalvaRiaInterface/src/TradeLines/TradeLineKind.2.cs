using GalvaRia.Model;

namespace GalvaRia.Interface.TradeLines;

/// <summary>
/// Kinds of lines drawn on the chart; styles are keyed by these values, so renaming or removing a
/// member changes which style each kind looks up.
/// </summary>
public enum TradeLineKind
{
    /// <summary>
    /// 暂挂订单预览
    /// </summary>
    OrderPreview,

    /// <summary>
    /// 持仓线
    /// </summary>
    PositionCost,

    /// <summary>
    /// 买入暂挂订单
    /// </summary>
    BuyPending,

    /// <summary>
    /// 卖出暂挂订单
    /// </summary>
    SellPending,

    /// <summary>
    /// 平仓暂挂订单
    /// </summary>
    ClosePending,

    /// <summary>
    /// 持仓止盈
    /// </summary>
    TakeProfit,

    /// <summary>
    /// 持仓止损
    /// </summary>
    StopLoss,

    /// <summary>
    /// 条件买入单
    /// </summary>
    BuyCondition,

    /// <summary>
    /// 条件卖出单
    /// </summary>
    SellCondition,

    /// <summary>
    /// 条件平仓单
    /// </summary>
    CloseCondition,

    /// <summary>
    /// 条件反手单
    /// </summary>
    ReverseCondition,
}

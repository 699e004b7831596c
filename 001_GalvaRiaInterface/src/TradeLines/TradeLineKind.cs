/*
 * Eleven kinds of trade line, from order preview and position cost through pending, stop and
 * condition lines.
 */
namespace GalvaRia.Interface.TradeLines;

public enum TradeLineKind
{
    OrderPreview,
    PositionCost,
    BuyPending,
    SellPending,
    ClosePending,
    TakeProfit,
    StopLoss,
    BuyCondition,
    SellCondition,
    CloseCondition,
    ReverseCondition
}

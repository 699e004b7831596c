/*
 * Orders a group in two steps: PrepareOrder turns a request into a plan, then SendOrder sends it.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeGroupOrderService
{
    Task<ResultInfo<TradeGroupOrderPlan>> PrepareOrder(TradeGroupOrderRequest request);

    Task<TradeGroupOrderResult> SendOrder(TradeGroupOrderPlan plan);
}

/*
 * Group orders are placed in two steps: PrepareOrder builds a TradeGroupOrderPlan from the
 * request, and SendOrder executes that plan.
 */
using GalvaRia.Model;
using System.Threading.Tasks;

namespace GalvaRia.Interface.Trade;

public interface ITradeGroupOrderService
{
    /// <summary>
    /// 将四个业务表单合并为真实下单参数；基础请求无效时通过返回值提示
    /// </summary>
    Task<ResultInfo<TradeGroupOrderPlan>> PrepareOrder(TradeGroupOrderRequest request);

    /// <summary>
    /// 按交易模式发单，轮询回调持续调用直到取消或时间耗尽
    /// </summary>
    Task<TradeGroupOrderResult> SendOrder(TradeGroupOrderPlan plan);
}

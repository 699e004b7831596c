using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ICancelOrderService
{
    /// <summary>
    /// Waits up to timeout milliseconds, 2000 by default, for the cancel callback of one order.
    /// </summary>
    Task<bool> WaitCancelOrderCallBack(BrokerAccount account, string orderID, int timeout = 2000);

    /// <summary>
    /// 一键撤销全部，不一定全部撤销（回报时是合并消息，会少回一些单子信息）
    /// </summary>
    Task<ResultInfo> CancelAllAsync(List<OrderInfo> orders);

    /// <summary>
    /// 一键撤销全部，并合并返回撤销结果
    /// </summary>
    Task<ResultInfo> CancelAllAndAwaitAsync(BrokerAccount account, List<OrderInfo> orders);

    /// <summary>
    /// 撤单
    /// </summary>
    Task<ResultInfo> CancelAsync(OrderInfo orderInfo);

    /// <summary>
    /// 撤单
    /// </summary>
    Task<ResultInfo> CancelAsync(BrokerAccount account, CancelOrderArg arg);

    /// <summary>
    /// 撤单，并合并返回撤销结果（内部会去监听CA撤单回报）
    /// </summary>
    Task<ResultInfo> CancelAndAwaitAsync(BrokerAccount account, OrderInfo orderInfo);

    /// <summary>
    /// 根据orderId list 批量等待撤销回报，超时了则直接返回
    /// </summary>
    Task<bool> WaitCancelOrdersCallBack(BrokerAccount account, List<string> orderIdList);
}

/*
 * Handles order cancellation: it cancels one order or many, with variants that await the broker's
 * cancel callback, and it waits on callbacks by order id.
 */
using GalvaRia.Model;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace GalvaRia.Interface.Trade;

public interface ICancelOrderService
{
    /// <summary>
    /// The timeout defaults to 2000; the bool reports the outcome of the wait.
    /// </summary>
    Task<bool> WaitCancelOrderCallBack(BrokerAccount account, string orderID, int timeout = 2000);


    Task<ResultInfo> CancelAllAsync(List<OrderInfo> orders);

    Task<ResultInfo> CancelAllAndAwaitAsync(BrokerAccount account, List<OrderInfo> orders);

    Task<ResultInfo> CancelAsync(OrderInfo orderInfo);

    /// <summary>
    /// 撤单
    /// </summary>
    /// <param name="account"></param>
    /// <param name="arg"></param>
    /// <returns></returns>
    Task<ResultInfo> CancelAsync(BrokerAccount account, CancelOrderArg arg);
    Task<ResultInfo> CancelAndAwaitAsync(BrokerAccount account, OrderInfo orderInfo);
    /// <summary>
    /// List variant of the wait, which takes no timeout parameter.
    /// </summary>
    Task<bool> WaitCancelOrdersCallBack(BrokerAccount account, List<string> orderIdList);
}

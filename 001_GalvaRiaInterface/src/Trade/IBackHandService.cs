using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Reverse-position and auto-stop order sending.
/// </summary>
public interface IBackHandService
{
    /// <summary>
    /// 发送反手指令
    /// </summary>
    /// <param name="account">由具体的账户来决定哪种方式进行反手操作</param>
    /// <param name="position">持仓信息</param>
    /// <param name="backHandCount">反手数量</param>
    /// <param name="orderType">订单指令类型</param>
    /// <param name="price">订单价格，默认 NaN</param>
    Task<ResultInfo> SendBackHandOrder(BrokerAccount account, PositionInfo position, int backHandCount,
        OrderType orderType, double price = double.NaN);

    /// <summary>
    /// 自动止损下单
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="sendOrderArg">下单参数</param>
    /// <returns></returns>
    Task<ResultInfo<string>> SendOrderAutoStop(BrokerAccount account, SendOrderArg sendOrderArg);
}

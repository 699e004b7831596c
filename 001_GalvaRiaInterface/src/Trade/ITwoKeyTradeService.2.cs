using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Builds the order arguments for two-key trading; several arguments may come back, for example
/// cancels of same-side orders before the new order.
/// </summary>
public interface ITwoKeyTradeService
{
    /// <summary>
    /// 获取两键下单委托
    /// </summary>
    /// <param name="account">交易账户</param>
    /// <param name="code">交易代码</param>
    /// <param name="volume">交易量</param>
    /// <param name="price">交易价格，为0则取对方1档</param>
    /// <param name="side">交易方向</param>
    /// <param name="hedgeFlag">投机对冲方向</param>
    /// <returns></returns>
    Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, OrderSide side, HedgeFlag hedgeFlag = HedgeFlag.Speculation, bool isNeedCancelOrder = true);

    /// <summary>
    /// 获取两键下单委托
    /// </summary>
    /// <param name="code"></param>
    /// <param name="volume"></param>
    /// <param name="price"></param>
    /// <param name="tradeButtonType"></param>
    /// <param name="isAutoCancelOrder"></param>
    /// <param name="hedgeFlag"></param>
    /// <returns></returns>
    Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price, TradeButtonType tradeButtonType, bool isAutoCancelOrder, HedgeFlag hedgeFlag = HedgeFlag.Speculation);
}

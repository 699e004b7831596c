/*
 * Builds SendOrderArg lists. One overload takes an OrderSide, with isNeedCancelOrder defaulting to
 * true; the other takes a TradeButtonType and a required isAutoCancelOrder.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITwoKeyTradeService
{
    Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price,
        OrderSide side, HedgeFlag hedgeFlag = HedgeFlag.Speculation, bool isNeedCancelOrder = true);

    Task<List<SendOrderArg>> GetTwoKeySendOrderAgrs(BrokerAccount account, ICodeF code, int volume, double price,
        TradeButtonType tradeButtonType, bool isAutoCancelOrder, HedgeFlag hedgeFlag = HedgeFlag.Speculation);
}

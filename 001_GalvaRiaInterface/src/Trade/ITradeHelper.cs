/*
 * Gathers trading helpers, including order type lookup, price rounding and over-price lookup,
 * option and arbitrage support checks, closing-order argument building, and trade-day dates.
 * Methods that can fail report through ResultInfo, and the TryGetOverPrice overloads also set an
 * out value.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ITradeHelper
{
    OrderType GetOrderType(string type);

    double GetPriceValue(string symbol, Exchange_F exchange, double price);

    /// <summary>
    /// counterTypes is optional and defaults to null, as in SupportArbitrage.
    /// </summary>
    bool SupportStockOption(ITradeCaller tradeCaller, List<CounterType>? counterTypes = null);

    bool SupportArbitrage(List<CounterType>? counterTypes = null);

    bool IsGuoMiCounter(Counter counter);

    bool IsXJYXone(string companyID, int counterID);

    /// <summary>
    /// Returns a list of SendOrderArg, so one close may become several orders; orderType defaults
    /// to Limit.
    /// </summary>
    List<SendOrderArg> CloseOrderArgs(PositionInfo position, int volume, double price,
        OrderType orderType = OrderType.Limit);

    ResultInfo<PosSide> GetTwoLegArbitrageClosePosSide(BrokerAccount account, string symbol, Exchange_F exchange,
        HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    int GetTwoLegArbitrageEnableVolume(BrokerAccount account, string symbol, Exchange_F exchange,
        HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// Takes the PosSide that GetTwoLegArbitrageClosePosSide reports and the volume limit
    /// GetTwoLegArbitrageEnableVolume gives; hedgeFlag defaults to Speculation.
    /// </summary>
    List<SendOrderArg> CloseTwoLegArbitrageOrderArgs(BrokerAccount account, string symbol, Exchange_F exchange,
        PosSide posSide, int volume, double price, OrderType orderType = OrderType.Limit,
        HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// Both trade-day methods take a six-digit string with a default and resolve asynchronously to
    /// a DateTime.
    /// </summary>
    Task<DateTime> GetLastTradeDay(string closeTime = "150000");

    Task<DateTime> GetCurrentTradeDay(string openTime = "210000");

    /// <summary>
    /// Takes doubles but returns a decimal.
    /// </summary>
    decimal GetNearestPrice(double price, double priceStep, OrderSide orderSide);

    /// <summary>
    /// Takes only a PosSide and returns the double directly; the TryGetOverPrice forms add a
    /// ResultInfo and accept either a PosSide or an OrderSide.
    /// </summary>
    double GetOverPrice(ICodeF code, PosSide posSid);

    ResultInfo TryGetOverPrice(ICodeF code, PosSide posSid, out double overPrice);

    ResultInfo TryGetOverPrice(ICodeF code, OrderSide orderSide, out double overPrice);

    OptionMoneyType GetOptionMoneyType(ICodeF code, double price);

    bool IsMatchPriceStep(ICodeF code, double price);

    bool IsNativeTestSpeed(CounterType cType);

    string GetUintName(string symbol, Exchange_F exchange);

    bool GetLoginStatus(BrokerAccount brokerAccount);

    string GetBrokerAccountName(BrokerAccount brokerAccount);
}

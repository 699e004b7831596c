using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

/// <summary>
/// Shared trading rules: price rounding, order splitting, trade-day boundaries and counter
/// capability checks, kept in one place so every order path applies them the same way.
/// </summary>
public interface ITradeHelper
{
    /// <summary>
    /// 获取交易类型
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    OrderType GetOrderType(string type);

    /// <summary>
    /// 获取补价后端的合约价格
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    double GetPriceValue(string symbol, Exchange_F exchange, double price);

    /// <summary>
    /// 判断商品组合交易和证券交易是否支持股票期权
    /// </summary>
    /// <param name="tradeCaller"></param>
    /// <returns></returns>
    bool SupportStockOption(ITradeCaller tradeCaller, List<CounterType>? counterTypes = null);

    /// <summary>
    /// 判断当前账户是否支持套利功能
    /// </summary>
    /// <returns></returns>
    bool SupportArbitrage(List<CounterType>? counterTypes = null);

    /// <summary>
    /// 判断交易账户是否属于国米交易类型
    /// </summary>
    /// <param name="counter"></param>
    /// <returns></returns>
    bool IsGuoMiCounter(Counter counter);

    /// <summary>
    /// 特定交易商主账号
    /// key=>交易商ID
    /// value=>交易通道ID
    /// </summary>
    /// <param name="companyID"></param>
    /// <param name="counterID"></param>
    /// <returns></returns>
    bool IsXJYXone(string companyID, int counterID);

    /// <summary>
    /// 仓位平仓拆单
    /// </summary>
    /// <param name="position"></param>
    /// <param name="volume"></param>
    /// <param name="price"></param>
    /// <param name="orderType"></param>
    /// <returns></returns>
    List<SendOrderArg> CloseOrderArgs(PositionInfo position, int volume, double price, OrderType orderType = OrderType.Limit);

    /// <summary>
    /// 获取二腿套利仓位可平方向
    /// </summary>
    /// <param name="account"></param>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="hedgeFlag"></param>
    /// <returns></returns>
    ResultInfo<PosSide> GetTwoLegArbitrageClosePosSide(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// 获取二腿套利仓位可平手数
    /// </summary>
    /// <param name="account"></param>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="hedgeFlag"></param>
    /// <returns></returns>
    int GetTwoLegArbitrageEnableVolume(BrokerAccount account, string symbol, Exchange_F exchange, HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// 二腿套利平仓拆单，只平单腿仓位
    /// </summary>
    /// <param name="account"></param>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <param name="volume"></param>
    /// <param name="price"></param>
    /// <param name="posSide"></param>
    /// <param name="orderType"></param>
    /// <param name="hedgeFlag"></param>
    /// <returns></returns>
    List<SendOrderArg> CloseTwoLegArbitrageOrderArgs(BrokerAccount account, string symbol, Exchange_F exchange, PosSide posSide, int volume, double price, OrderType orderType = OrderType.Limit, HedgeFlag hedgeFlag = HedgeFlag.Speculation);

    /// <summary>
    /// 获取最近一个交易日，现在小于15点，返回昨天，大于15点返回今天
    /// </summary>
    /// <param name="closeTime"></param>
    /// <returns></returns>
    Task<DateTime> GetLastTradeDay(string closeTime = "150000");

    /// <summary>
    /// 获取当下时间点对应的交易日
    /// </summary>
    /// <param name="openTime">交易日起始时间(晚上)</param>
    /// <returns></returns>
    Task<DateTime> GetCurrentTradeDay(string openTime = "210000");

    /// <summary>
    /// 获取价格最接近的Tick
    /// </summary>
    /// <param name="price"></param>
    /// <param name="priceStep"></param>
    /// <param name="orderSide"></param>
    /// <returns></returns>
    decimal GetNearestPrice(double price, double priceStep, OrderSide orderSide);

    /// <summary>
    /// 获取拆单超价
    /// </summary>
    /// <param name="code"></param>
    /// <param name="posSid"></param>
    /// <returns></returns>
    double GetOverPrice(ICodeF code, PosSide posSid);

    /// <summary>
    /// 尝试获取拆单超价
    /// </summary>
    /// <param name="code"></param>
    /// <param name="posSid"></param>
    /// <param name="overPrice"></param>
    /// <returns></returns>
    ResultInfo TryGetOverPrice(ICodeF code, PosSide posSid, out double overPrice);

    /// <summary>
    /// 尝试获取拆单超价
    /// </summary>
    /// <param name="code"></param>
    /// <param name="orderSide"></param>
    /// <param name="overPrice"></param>
    /// <returns></returns>
    ResultInfo TryGetOverPrice(ICodeF code, OrderSide orderSide, out double overPrice);

    /// <summary>
    /// 根据期权合约代码、期权价格获取期权合约平值、虚值、实值
    /// </summary>
    /// <param name="code"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    OptionMoneyType GetOptionMoneyType(ICodeF code, double price);

    /// <summary>
    /// 判断合约价格是否匹配最小变动价位
    /// </summary>
    /// <param name="code"></param>
    /// <param name="price"></param>
    /// <returns></returns>
    bool IsMatchPriceStep(ICodeF code, double price);

    /// <summary>
    /// 是否参与trade测速
    /// </summary>
    /// <param name="cType"></param>
    /// <returns></returns>
    bool IsNativeTestSpeed(CounterType cType);

    /// <summary>
    /// 获取UI上的合约代码
    /// </summary>
    /// <param name="symbol"></param>
    /// <param name="exchange"></param>
    /// <returns></returns>
    string GetUintName(string symbol, Exchange_F exchange);

    /// <summary>
    /// 账户登录状态（比对当前账户）
    /// </summary>
    /// <param name="brokerAccount"></param>
    /// <returns></returns>
    bool GetLoginStatus(BrokerAccount brokerAccount);

    /// <summary>
    /// 获取交易账户名
    /// </summary>
    /// <param name="brokerAccount"></param>
    /// <returns></returns>
    string GetBrokerAccountName(BrokerAccount brokerAccount);
}

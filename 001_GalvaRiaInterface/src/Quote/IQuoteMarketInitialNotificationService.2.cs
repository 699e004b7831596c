namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情数据核心向壳层暴露的市场 Ini 已下发桥接能力。
/// </summary>
public interface IQuoteMarketInitialNotificationService
{
    /// <summary>
    /// The argument is the market whose Ini data has been delivered.
    /// </summary>
    event Action<string>? MarketInitial;
}

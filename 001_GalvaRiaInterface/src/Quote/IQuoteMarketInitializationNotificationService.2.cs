namespace GalvaRia.Interface.Quote;

/// <summary>
/// 行情数据核心市场初始化事件服务接口。
/// 负责推送市场初始化相关的业务事件，包括：
/// - MarketInitialized: 市场初始化数据加载完成事件
/// </summary>
public interface IQuoteMarketInitializationNotificationService
{
    /// <summary>
    /// 市场数据相关委托定义。
    /// </summary>
    event Action<QuoteMarketInitializationInfo>? MarketInitialized;
}

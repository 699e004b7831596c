namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// 涨跌参考价的来源，由 RiseFallReferenceResolver.GetReferenceKind 给出
/// </summary>
public enum RiseFallReferenceKind
{
    /// <summary>
    /// 没有可用的参考价
    /// </summary>
    Unknown = 0,
    PreviousClose = 1,
    PreviousSettlement = 2,
    Open = 3
}

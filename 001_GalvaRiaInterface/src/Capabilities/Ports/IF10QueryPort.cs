using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

public interface IF10QueryPort
{
    /// <summary>
    /// section chooses the F10 part to return; maxItems caps its rows.
    /// </summary>
    Task<QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> GetStructuredAsync(
        Security security,
        string section,
        int maxItems,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// 当前 price as of date 之前最近一个已发布周期的税前现金分红合计。
    /// 证券层 Provider 总是回退到官方 F10 Summary.Fh；若调用方已选择性获取
    /// Fh 时间线缓存，则先保守选择 Price.Date 之前的最新缓存，再应用相同
    /// 周期规则，避免 API 已返回最新 Price 却在分红边界造成不一致。
    /// </summary>
    Task<decimal?> GetTrailingCashDividendPerShareAsync(
        Security security,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default);
}

/*
 * Holds the filter and identity values that the option-analysis page reads with. The three filters
 * start at "all" and every other property starts as an empty string.
 */
using GalvaRia.Business.Options;

namespace GalvaRia.Business.Options;

/// <summary>
/// option-analysis 页面读取数据时需要的查询上下文。
/// </summary>
public sealed class OptionAnalysisDataQuery
{
    public string MarketCode { get; init; } = string.Empty;

    public string FuturesCode { get; init; } = string.Empty;

    public string LinkCode { get; init; } = string.Empty;

    public string DisplayName { get; init; } = string.Empty;

    public string Month { get; init; } = "all";

    public string OptionType { get; init; } = "all";

    public string Moneyness { get; init; } = "all";
}

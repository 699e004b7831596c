/*
 * Declares a tool-callable port that loads price-volume distribution statistics for the current
 * security and then reads them back by date. Loading returns nothing, so its outcome is read
 * through the summary and detail methods, each keyed by a yyyy-mm-dd date string. The two records
 * below are what those reads return.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 行情价量统计端口：按当前证券和日期加载价量分布与量能分类统计。
/// </summary>
public interface IQuotePriceVolumeStatisticsPort
{
    /// <summary>
    /// 加载价量分布统计。指定日期优先，其次间隔，再次范围；可由主人工具直接调用。
    /// </summary>
    /// <param name="date">具体日期，格式 yyyy-mm-dd。</param>
    /// <param name="interval">间隔预设：近一周、近一月、近半年、近一年、近两年、近三年。</param>
    /// <param name="range">日期范围：最近或自定义。</param>
    /// <param name="customStartDate">自定义开始日期，格式 yyyy-mm-dd。</param>
    /// <param name="customEndDate">自定义结束日期，格式 yyyy-mm-dd。</param>
    [LlmTool(Description = "加载当前证券的价量分布统计。指定日期优先，其次间隔，再次范围。",
        Parameters = [nameof(date), nameof(interval), nameof(range), nameof(customStartDate), nameof(customEndDate)])]
    void LoadPriceVolumeStatistics(string? date, string? interval, string? range,
        string? customStartDate, string? customEndDate);

    /// <summary>
    /// 读取价量分布统计概要（参考价、买价、卖价、买卖量、比例、价位分布）。
    /// </summary>
    /// <param name="date">统计日期，格式 yyyy-mm-dd。</param>
    [LlmTool(Description = "读取价量分布统计概要：参考价、平均买价、平均卖价、买卖量、比例和价位分布。",
        Parameters = [nameof(date)])]
    QuotePriceVolumeStatisticsSummary GetPriceVolumeStatisticsSummary(string date);

    /// <summary>
    /// 读取价量分布统计明细列表。
    /// </summary>
    /// <param name="date">统计日期，格式 yyyy-mm-dd。</param>
    [LlmTool(Description = "读取价量分布统计明细：时间、量、仓差、方向和分类。",
        Parameters = [nameof(date)])]
    IReadOnlyList<QuotePriceVolumeStatisticsDetail> GetPriceVolumeStatisticsDetails(string date);
}

/// <summary>
/// Reference and average prices are nullable and may be absent, while volumes and percentages
/// always carry a value. Turnover holds the per-price-level distribution.
/// </summary>
public sealed record QuotePriceVolumeStatisticsSummary(
    double? ReferencePrice,
    double? BuyAveragePrice,
    double? SellAveragePrice,
    double BuyVolume,
    double SellVolume,
    double BuyPercent,
    double SellPercent,
    IReadOnlyList<QuoteTurnoverBucket> Turnover);

/// <summary>
/// One detail row: the time, traded volume, position change, and the direction and classification
/// labels as free strings.
/// </summary>
public sealed record QuotePriceVolumeStatisticsDetail(
    DateTime Time,
    double Volume,
    double PositionIncrease,
    string Direction,
    string Classification);

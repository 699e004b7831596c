/*
 * Holds the input for comparing keyword rank history by a metric over a contract pool. Every
 * property except KeywordsCsv has a default, so a caller can set only the keywords.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketCompareRankHistoryCapabilityRequest
{
    /// <summary>
    /// Required rejects empty strings by default, and this property starts empty, so an unset value
    /// fails DataAnnotations validation.
    /// </summary>
    [Required] public string KeywordsCsv { get; set; } = string.Empty;
    [Description("排行指标，可选：changePercent、amplitudePercent、volume、volumeMultiplier、openInterestChange、volatilityPercent；不支持 PE/PB 等基本面估值指标。")] public string Metric { get; set; } = "changePercent";
    [Description("合约池，默认 main。可选值：main/主力=主力合约；watchlist/自选=用户自选列表；futures/期货；options/期权；stockoption/股票期权；arbitrage/套利；stock/证券；fund/基金；bonds/bond/债券；forex/fx/外汇；all=全部已支持合约。要扫描或分析用户自选时传 \"自选\"。")] public string Universe { get; set; } = "main";
    public string Period { get; set; } = "1d";
    public int Days { get; set; } = 10;
    [Description("参与排名计算的候选池上限，不是待比较关键词数量；主力池建议保留默认 120，过小会使目标合约落在截断池外并失败关闭。")] public int MaxContracts { get; set; } = 120;
}

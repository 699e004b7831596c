/*
 * Holds the inputs for ranking a universe on one metric. Unlike the history request it has no date
 * range or Days. It adds an optional MinVolume threshold and a wider MaxContracts default of 500.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Capabilities.Runtime;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketRankSecuritiesCapabilityRequest
{
    [Description("实时或最新 K 线成交量严格大于此值才参与排行，例如 1000；不填表示不过滤")]
    public double? MinVolume { get; set; }

    public string Metric { get; set; } = "changePercent";

    public string Universe { get; set; } = "main";

    [Description("desc/asc，默认 desc；跌幅用 asc")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，默认 value；涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    public int Count { get; set; } = 2;

    public int TopN { get; set; } = 10;

    [Description("排行候选数，默认 500，最大 500；成交量过滤时用于过滤前的候选范围")]
    public int MaxContracts { get; set; } = 500;
}

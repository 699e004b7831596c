/*
 * Carries the inputs read by MarketRankHistoryCapability, which clamps Days to 1–60, TopN to 1–50
 * and MaxContracts to 1–200, and asks for Days + 1 bars per contract.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Capabilities.Runtime;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketRankHistoryCapabilityRequest
{
    /// <summary>
    /// StartDate and EndDate are handed to the candle query unchanged, including when they are
    /// null.
    /// </summary>
    public string? StartDate { get; set; }

    public string? EndDate { get; set; }

    public string Metric { get; set; } = "changePercent";

    public string Universe { get; set; } = "main";

    [Description("desc/asc，默认 desc；跌幅用 asc")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，默认 value；涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    public int Days { get; set; } = 10;

    public int TopN { get; set; } = 10;

    public int MaxContracts { get; set; } = 80;
}

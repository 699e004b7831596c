/*
 * Holds the inputs for a history ranking that also carries an account, an order side and a hedge
 * flag. Its ranking fields match MarketRankHistoryCapabilityRequest, except that MaxContracts
 * defaults to 200 instead of 80.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Capabilities.Runtime;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketRankHistoryBuyingPowerCapabilityRequest
{
    public string? AccountId { get; set; }

    public string? StartDate { get; set; }

    public string? EndDate { get; set; }

    public string Metric { get; set; } = "changePercent";

    public string Universe { get; set; } = "main";

    [Description("desc/asc，跌幅用 asc")]
    public string Direction { get; set; } = "desc";

    [Description("value/absolute，涨跌幅绝对值用 absolute")]
    public string RankMode { get; set; } = "value";

    public string Period { get; set; } = "1d";

    public int Days { get; set; } = 10;

    public int TopN { get; set; } = 10;

    public int MaxContracts { get; set; } = 200;

    public string Side { get; set; } = "buy";

    public string HedgeFlag { get; set; } = "speculation";
}

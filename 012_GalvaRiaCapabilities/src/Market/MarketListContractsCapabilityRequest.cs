/*
 * Carries listing filters: optional Keyword and Exchange, a Universe defaulting to main, and
 * MaxCount defaulting to 100.
 */
using System.ComponentModel;

namespace GalvaRia.Capabilities.Market;

public sealed class MarketListContractsCapabilityRequest
{
    public string? Keyword { get; set; }
    public string? Exchange { get; set; }
    [Description("main/futures/options/arbitrage/stockOption/stock/watchlist/all，默认 main")]
    public string Universe { get; set; } = "main";
    [Description("最多返回条数，默认 100，最大 500")]
    public int MaxCount { get; set; } = 100;
}

using System.ComponentModel;

namespace GalvaRia.Interface.WatchList;

/// <summary>
/// Values are set by hand (None 0, then 2 and 4), and Description holds each display name.
/// </summary>
public enum WatchListType
{
    None,
    [Description("自选")]
    StockWatchList = 2,
    [Description("自定义套利")]
    DiyArbitrageList = 4,
    [Description("期货通自选")]
    FuturesWatchList = 1,
    /// <summary>Combined view of the futures and stock lists.</summary>
    [Description("全部自选")]
    BothWatchList = 3,
}

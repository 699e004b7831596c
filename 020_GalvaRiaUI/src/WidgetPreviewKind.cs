namespace GalvaRia.UI;

/// <summary>
/// Which fixed widget asset family to preview.
/// </summary>
public enum WidgetPreviewKind
{
    /// <summary>
    /// Members from Chart to Deals number 0 through 26 in order; inserting one shifts all later
    /// values.
    /// </summary>
    Chart,
    /// <summary>Historic theme; future toggle will show F10New.</summary>
    F10,
    BidAsk,
    TradeHistory,
    /// <summary>Same family as TradeHistory.</summary>
    BigOrder,
    PvDist,
    /// <summary>Same family as PvDist.</summary>
    TradeStats,
    /// <summary>Pure mono icon; no colorful counterpart.</summary> 
    WatchQuote,
    /// <summary>Pure mono icon; no colorful counterpart.</summary> 
    Grid,
    News,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>  
    RelatedContract,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>  
    ProductChains,
    Community,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>  
    Basis,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>  
    QuoteList,
    ProfitChart,
    TQuote,
    Candles,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>
    OptionAnalysis,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>
    OrderEntry,
    Account,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>
    Funds,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>
    Contract,
    /// <summary>Pure mono icon; no colorful counterpart.</summary>
    Position,
    OrderList,
    Deals,
    /// <summary>
    /// Heatmap is pinned to 27, which equals its implicit position after Deals.
    /// </summary>
    Heatmap = 27,
}

namespace GalvaRia.Model;

/// <summary>
/// Trading status of an instrument.
/// </summary>
public enum TradeStatus
{
    Unknown,
    BeforeTrading,
    NoTrading,
    Continuous,
    AuctionOrdering,
    AuctionBalance,
    AuctionMatch,
    Closed,
}

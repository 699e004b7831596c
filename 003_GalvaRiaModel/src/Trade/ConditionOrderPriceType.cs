namespace GalvaRia.Model;

/// <summary>
/// Order price type of a condition order on the condition-order gateway.
/// </summary>
public enum ConditionOrderPriceType
{
    AnyPrice,
    LimitPrice,
    BestPrice,
    LastPrice,
    LastPricePlusOneTicks,
    LastPricePlusTwoTicks,
    LastPricePlusThreeTicks,
    AskPrice1,
    AskPrice1PlusOneTicks,
    AskPrice1PlusTwoTicks,
    AskPrice1PlusThreeTicks,
    BidPrice1,
    BidPrice1PlusOneTicks,
    BidPrice1PlusTwoTicks,
    BidPrice1PlusThreeTicks,
    FiveLevelPrice,
    MarketPrice,
    OverPrice,
}

/*
 * Lists four rise/fall reference strategies, with explicit values 0 through 3.
 */
namespace GalvaRia.ServiceBase.MarketData;

public enum RiseFallReferenceStrategy
{
    PreviousCloseOnly = 0,
    SettlementPreferred = 1,
    OpenOnly = 2,
    OpenPreferred = 3
}

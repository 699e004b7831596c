/*
 * Keeps one TradeLineStyle per TradeLineKind, with get, set, reset and a full-map snapshot;
 * Changed carries no payload.
 */
namespace GalvaRia.Interface.TradeLines;

public interface ITradeLineStyleService
{
    event Action? Changed;

    IReadOnlyDictionary<TradeLineKind, TradeLineStyle> GetSnapshot();

    TradeLineStyle Get(TradeLineKind kind);

    void Set(TradeLineKind kind, TradeLineStyle style);

    void ResetDefaults();
}

/*
 * One read-only CanEdit flag, with a Changed event that carries no payload.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.TradeLines;

public interface ITradeLoginStateService
{
    event Action? Changed;

    bool CanEdit { get; }
}

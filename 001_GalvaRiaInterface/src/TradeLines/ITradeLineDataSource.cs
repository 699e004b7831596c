/*
 * Disposable source of TradeLineSnapshot lists per security string; Changed carries a string
 * collection.
 */
namespace GalvaRia.Interface.TradeLines;

public interface ITradeLineDataSource : IDisposable
{
    event Action<IReadOnlyCollection<string>>? Changed;

    IReadOnlyList<TradeLineSnapshot> Get(string security);
}

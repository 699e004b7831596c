/*
 * Asynchronously lists the securities that make up a given index.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Quote;

public interface IStockIndexConstituentService
{
    Task<IReadOnlyList<Security>> GetConstituentsAsync(Security index, CancellationToken cancellationToken = default);
}

/*
 * Returns a read-only list of recently used Security items.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.WatchList;

public interface IRecentSecuritiesService
{
    IReadOnlyList<Security> GetRecentSecurities();
}

/*
 * Supplies the recent securities as a read-only list.
 */
using System.Collections.Generic;

namespace GalvaRia.Interface.WatchList;

public interface IRecentSecuritiesService
{
    IReadOnlyList<Model.Security> GetRecentSecurities();
}

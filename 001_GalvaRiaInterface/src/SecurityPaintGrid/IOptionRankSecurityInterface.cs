/*
 * Filter state for an option-rank grid: the market and option-kind filters, a cache of filtered
 * securities, a per-security predicate and an event raised when filtering is requested.
 * OnFilterChanged and SetSortBegin let callers react to filter or sort changes.
 */
using System.Collections.Generic;
using System;
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

public interface IOptionRankSecurityInterface
{
    public HashSet<Market> FilterMarketList { get; set; }
    public List<string> OptionKindType { get; set; }
    public List<Security> FilterSecuritiesCache { get; }
    public event EventHandler FilterRequested;
    public Func<Security, bool> IsFeedFilterFunc { get; set; }

    public bool IsInNightTradeTime { get; set; }
    public bool ForceClientSideFilter { get; set; }
    public void SetSortBegin(int index);
    void OnFilterChanged();
}

/*
 * Option ranking grid adapter contract. It holds filter state (markets, kind types, a feed
 * predicate, and night-session and client-side flags), a cached filtered list and a sort start
 * index, and it exposes a filter trigger and a request event.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.SecurityPaintGrid;

/// <summary>
/// 期权排序网格适配器接口 - 提供期权特有的排序和过滤方法
/// </summary>
public interface IOptionRankSecurityInterface
{
    HashSet<Market> FilterMarketList { get; set; }
    List<string> OptionKindType { get; set; }
    List<Security> FilterSecuritiesCache { get; }
    /// <summary>
    /// Nullable, so leaving the feed predicate unset is allowed.
    /// </summary>
    Func<Security, bool>? IsFeedFilterFunc { get; set; }
    bool IsInNightTradeTime { get; set; }
    bool ForceClientSideFilter { get; set; }
    void SetSortBegin(int index);
    /// <summary>
    /// 触发过滤方法
    /// </summary>
    void OnFilterChanged();
    /// <summary>
    /// 请求筛选 - 当需要开始筛选时触发
    /// </summary>
    event EventHandler FilterRequested;
}

/*
 * Reads the watch list and returns its entries in list order. The request's list type becomes a
 * nullable futures-only flag for the query. A stale result is still reported as data, and each
 * security is projected into an item with its position, code, market and display text.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;

namespace GalvaRia.Capabilities.WatchList;

public sealed class ListWatchListCapabilityRequest
{
    public string? WatchListType { get; set; }
}

/// <summary>
/// Index is the zero-based position in the service's list, so the first entry has Index 0.
/// </summary>
public sealed record ListWatchListSecurityItem(int Index, string Code, string Market, string Security);

public sealed record ListWatchListCapabilityResult(
    IReadOnlyList<ListWatchListSecurityItem> Securities,
    int TotalCount);

public sealed class ListWatchListCapability : ClientCapabilityBase<ListWatchListCapabilityRequest>
{
    private readonly IWatchListService _watchListService;

    public ListWatchListCapability(IWatchListService watchListService)
    {
        _watchListService = watchListService;
    }

    /// <summary>
    /// Marked read-only and needing no confirmation, unlike the add capability.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        CapabilityId: "watchlist.list",
        Name: "读取自选列表",
        Category: "watchlist",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取用户当前自选列表内容，按列表顺序返回合约代码、市场和序号；可分别读取期货或股票自选。只读，不负责行情、筛选、切换页面或新增组件。",
        Examples: new List<string>
        {
            "我自选里都有什么",
            "股票自选列表第一个是什么合约",
            "列出期货自选"
        },
        InputSchemaJson: """{"type":"object","properties":{"watchListType":{"type":"string","description":"futures 或 stock；留空读取全部"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        ListWatchListCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        WatchListQueryResult result = await _watchListService
            .QueryAsync(ParseFuturesOnly(request.WatchListType))
            .ConfigureAwait(false);

        // Only a result that is neither successful nor stale fails, so cached or outdated contents
        // are still returned to the caller.
        if (!result.IsSuccess && !result.IsStale)
        {
            return CapabilityResult.Fail(
                "watchlist_query_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        // The Select overload supplies the zero-based index. For a list of three, the items carry
        // 0, 1 and 2.
        ListWatchListSecurityItem[] securities = result.Securities
            .Select((security, index) => new ListWatchListSecurityItem(
                index,
                security.Code.ToString(),
                security.Market.ToString(),
                security.ToString()))
            .ToArray();

        // TotalCount is the projected array's length, so it always matches the number of items
        // returned.
        return CapabilityResult.Ok(
            $"自选列表共 {securities.Length} 个合约",
            new ListWatchListCapabilityResult(securities, securities.Length));
    }

    /// <summary>
    /// Returns true for futures only, false for stocks only, and null for everything else. Empty,
    /// unknown or "all" input therefore queries the full list, whereas the add capability defaults
    /// unknown input to futures.
    /// </summary>
    private static bool? ParseFuturesOnly(string? value)
    {
        string text = value?.Trim().ToLowerInvariant() ?? string.Empty;
        return text switch
        {
            "futures" or "期货" or "期货通" => true,
            "stock" or "stocks" or "股票" or "同花顺" => false,
            _ => null
        };
    }
}

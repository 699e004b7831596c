/*
 * Exposes the user's recently viewed securities as a low-risk capability that takes no input.
 * ExecuteAsync reads the list from the recent-securities service and turns each entry into a flat
 * record holding its position, code, market and display text. It wraps the array in an Ok result.
 * The work is synchronous, so the returned task is already complete.
 */
using GalvaRia.Capabilities.Common.Contracts;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Capabilities.Security;

/// <summary>
/// Has no properties, because the capability needs no arguments.
/// </summary>
public sealed class ListRecentSecuritiesCapabilityRequest
{
}

/// <summary>
/// Index is the zero-based position of the entry in the sequence the service returned.
/// </summary>
public sealed record RecentSecurityItem(
    int Index,
    string Code,
    string Market,
    string Security);

public sealed record ListRecentSecuritiesCapabilityResult(
    IReadOnlyList<RecentSecurityItem> Securities,
    int TotalCount);

public sealed class ListRecentSecuritiesCapability : ClientCapabilityBase<ListRecentSecuritiesCapabilityRequest>
{
    private readonly IRecentSecuritiesService _recentSecuritiesService;

    /// <summary>
    /// The last argument describes the result payload as an object with a securities array and an
    /// integer totalCount.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "security.list-recent",
        "读取最近浏览合约",
        "security",
        CapabilityRisk.Low,
        false,
        "读取用户最近浏览过的合约列表，按最近浏览时间降序返回，索引 0 最新；适用于恢复‘上一个/最近看过’的目标。不等同于当前聚焦合约、自选列表或全市场搜索。",
        ["我最近看过哪些合约", "上一个我看的是什么品种", "打开我刚才看过的合约"],
        """{"type":"object","properties":{"securities":{"type":"array"},"totalCount":{"type":"integer"}}}""");

    public ListRecentSecuritiesCapability(IRecentSecuritiesService recentSecuritiesService)
    {
        _recentSecuritiesService = recentSecuritiesService;
    }

    public override Task<CapabilityResult> ExecuteAsync(
        ListRecentSecuritiesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var securities = _recentSecuritiesService.GetRecentSecurities();
        var items = securities
            .Select(static (security, index) => new RecentSecurityItem(
                index,
                security.Code.ToString(),
                security.Market.ToString(),
                security.ToString()))
            .ToArray();
        // TotalCount always equals the array length, and an empty history still yields Ok with a
        // count of zero.
        return Task.FromResult(CapabilityResult.Ok(
            $"最近浏览 {items.Length} 个合约",
            new ListRecentSecuritiesCapabilityResult(items, items.Length)));
    }
}

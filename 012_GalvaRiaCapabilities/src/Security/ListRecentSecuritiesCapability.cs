/*
 * Exposes the user's recently viewed securities as a read-only capability that needs no
 * confirmation: ExecuteAsync reads the service's list, tags each security with its position, code,
 * market and display text, and returns them with their count.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.WatchList;

namespace GalvaRia.Capabilities.Security;

public sealed class ListRecentSecuritiesCapability(IRecentSecuritiesService recentSecuritiesService)
    : ClientCapabilityBase<ListRecentSecuritiesCapabilityRequest>
{
    private readonly IRecentSecuritiesService _recentSecuritiesService = recentSecuritiesService;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "security_list_recent",
        DisplayName: "读取最近浏览合约",
        Category: "security",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取用户最近浏览过的合约列表，按最近浏览时间降序返回，索引 0 最新；适用于恢复‘上一个/最近看过’的目标。不等同于当前聚焦合约、自选列表或全市场搜索。",
        Examples:
        [
            "我最近看过哪些合约",
            "上一个我看的是什么品种",
            "打开我刚才看过的合约"
        ],
        OutputSchema: """{"type":"object","properties":{"securities":{"type":"array"},"totalCount":{"type":"integer"}}}""");

    public override Task<CapabilityResult> ExecuteAsync(
        ListRecentSecuritiesCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Each index is the item's position in the order the service returns, so "index 0 is
        // newest" holds only if the service lists newest first.
        var items = _recentSecuritiesService.GetRecentSecurities()
            .Select((security, index) => new RecentSecurityItem(index, security.Code.ToString(), security.Market.ToString(), security.ToString()))
            .ToArray();
        // Three securities give indices 0 to 2 and a totalCount of 3.
        return Task.FromResult(CapabilityResult.Ok($"最近浏览 {items.Length} 个合约", new ListRecentSecuritiesCapabilityResult(items, items.Length)));
    }
}

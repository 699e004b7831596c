/*
 * Removes one resolved contract from the user's watch list. ExecuteAsync first resolves Keyword,
 * Code and Market through the resolver port, returning the resolver's own error code and message
 * when no usable security comes back. It then asks the watch-list service to remove that security.
 * A failed mutation becomes a watchlist_remove_failed result, and a successful one reports the
 * mutation status, the security's code and market, and the size of the list the service returns.
 */
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Capabilities.WatchList
{
    /// <summary>
    /// 移除自选列表中合约的能力。
    /// 此能力只将<strong>用户自选列表</strong>中的合约移除，等同于用户在桌面应用「自选」页面选中条目后使用右键菜单「移除自选」。
    /// 不要把此能力理解为关闭行情页面、删除组件或撤销交易。
    /// </summary>
    public sealed class RemoveWatchListCapability : ClientCapabilityBase<RemoveWatchListCapabilityRequest>
    {
        private readonly ISecurityResolverPort _securityResolverPort;
        private readonly IWatchListService _watchListService;

        /// <summary>
        /// Built per instance, unlike the shared static trade descriptors, and marked StateChanging
        /// with requiresClientRuntime true.
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } = new CapabilityDescriptor(
            capabilityName: "watchlist.remove",
            displayName: "移除自选",
            namespaceName: "watchlist",
            risk: CapabilityRisk.StateChanging,
            requiresClientRuntime: true,
            description: "将一个明确合约从用户自选列表移除，需要确认；只修改自选数据，不关闭页面、"
                       + "不删除组件，也不撤销交易。",
            examples: new[]
            {
                "从自选删除螺纹",
                "把生猪移出自选"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"totalCount\":{\"type\":\"integer\"}}}");

        public RemoveWatchListCapability(ISecurityResolverPort securityResolverPort,
            IWatchListService watchListService)
        {
            _securityResolverPort = securityResolverPort;
            _watchListService = watchListService;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            RemoveWatchListCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            // Same resolve request shape as the reorder and backtest capabilities, including
            // allowGenericCommodity: true.
            SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, allowGenericCommodity: true),
                cancellationToken).ConfigureAwait(false);

            // Resolver error details are passed through when present; the fallback code and
            // message apply only when ErrorCode or Message is null.
            if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
            {
                return CapabilityResult.Fail(
                    resolved.ErrorCode ?? "security_not_found",
                    resolved.Message ?? "没有找到要从自选移除的合约");
            }

            // No watch-list type is given here, unlike the reorder capability, and the
            // cancellation token is not forwarded to the service.
            WatchListMutationResult result = await _watchListService.RemoveAsync(resolved.Security)
                .ConfigureAwait(false);

            // Without an ErrorMessage, the status name becomes the failure message.
            if (!result.IsSuccess)
            {
                return CapabilityResult.Fail(
                    "watchlist_remove_failed",
                    result.ErrorMessage ?? result.Status.ToString());
            }

            // TotalCount is the count of the Securities collection in the mutation result, as the
            // service reports it after the call.
            RemoveWatchListCapabilityResult outcome = new RemoveWatchListCapabilityResult(
                Status: result.Status.ToString(),
                Security: resolved.Security.ToString(),
                Code: resolved.Security.Code.ToString(),
                Market: resolved.Security.Market.ToString(),
                TotalCount: result.Securities.Count);

            return CapabilityResult.Ok($"{resolved.Security.Code} 已从自选移除", outcome);
        }
    }
}

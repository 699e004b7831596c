/*
 * Moves one resolved contract within a watch list. ExecuteAsync resolves the contract through the
 * resolver port and maps the optional list type with ParseWatchListType. It then matches the
 * trimmed, lowercased Operation against aliases for top, bottom and index moves, and each alias
 * group calls a different watch-list service method. Unknown operations and a missing or negative
 * target index fail before any service call, and a failed mutation becomes
 * watchlist_reorder_failed.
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
    /// 调整自选列表中合约的排序位置（置顶/置底/移动到指定位置）的能力。
    /// 此能力只调整<strong>用户选股列表</strong>的顺序，等同于用户在桌面应用「自选」页面按鼠标拖拽行或右键菜单「置顶」/「置底」。
    /// 不要把此能力理解为页面布局拖拽、组件排序或行情刷新排序。
    /// </summary>
    public sealed class ReorderWatchListCapability : ClientCapabilityBase<ReorderWatchListCapabilityRequest>
    {
        private readonly ISecurityResolverPort _securityResolverPort;
        private readonly IWatchListService _watchListService;

        /// <summary>
        /// Per-instance descriptor whose text promises a zero-based targetIndex, matching the
        /// non-negative check in ExecuteAsync.
        /// </summary>
        public override CapabilityDescriptor Descriptor { get; } = new CapabilityDescriptor(
            capabilityName: "watchlist.reorder",
            displayName: "调整自选顺序",
            namespaceName: "watchlist",
            risk: CapabilityRisk.StateChanging,
            requiresClientRuntime: true,
            description: "调整自选列表中一个明确合约的顺序，支持 move-to-top、move-to-bottom 和 "
                       + "move-to-index（targetIndex 从 0 开始）；需要确认。只改变自选列表顺序，不改变页面布局或行情排序。",
            examples: new[]
            {
                "把螺纹主力置顶到自选第一位",
                "把 PVC 移到自选第 3 位"
            },
            outputSchemaJson: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"totalCount\":{\"type\":\"integer\"}}}");

        public ReorderWatchListCapability(ISecurityResolverPort securityResolverPort,
            IWatchListService watchListService)
        {
            _securityResolverPort = securityResolverPort;
            _watchListService = watchListService;
        }

        public override async Task<CapabilityResult> ExecuteAsync(
            ReorderWatchListCapabilityRequest request,
            CapabilityExecutionContext context,
            CancellationToken cancellationToken = default)
        {
            SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, allowGenericCommodity: true),
                cancellationToken).ConfigureAwait(false);

            // As in the remove capability, the resolver's own error code and message win over the
            // fallbacks when present.
            if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
            {
                return CapabilityResult.Fail(
                    resolved.ErrorCode ?? "security_not_found",
                    resolved.Message ?? "没有找到要调整顺序的合约");
            }

            // Parsed before the operation is examined, and an unrecognized type never fails
            // because it falls back to SecuIds.
            WatchListType type = ParseWatchListType(request.WatchListType);

            WatchListMutationResult result;
            // Trimming and lowercasing let " Move-To-Top" match "move-to-top"; the Chinese aliases
            // are unaffected by casing.
            string op = request.Operation.Trim().ToLowerInvariant();

            switch (op)
            {
                // Top and bottom each accept a long English name, a short English name and a
                // Chinese alias, while index accepts only its two English forms.
                case "move-to-top":
                case "top":
                case "置顶":
                    result = await _watchListService.MoveToTopAsync(resolved.Security, type)
                        .ConfigureAwait(false);
                    break;
                case "置底":
                case "move-to-bottom":
                case "bottom":
                    result = await _watchListService.MoveToBottomAsync(resolved.Security, type)
                        .ConfigureAwait(false);
                    break;
                case "move-to-index":
                case "index":
                    // Only the lower bound is checked here, and an index past the end of the list
                    // is left to MoveToIndexAsync. For example, TargetIndex 3 goes through, while
                    // null or -1 fails with invalid_target_index.
                    if (!request.TargetIndex.HasValue || request.TargetIndex.Value < 0)
                    {
                        return CapabilityResult.Fail(
                            "invalid_target_index",
                            "move-to-index 操作必须提供有效的 targetIndex（从 0 开始）");
                    }
                    result = await _watchListService.MoveToIndexAsync(
                        resolved.Security, type, request.TargetIndex.Value).ConfigureAwait(false);
                    break;
                // The failure message echoes the raw Operation, not the normalized form.
                default:
                    return CapabilityResult.Fail("invalid_operation", $"不支持的排序操作: {request.Operation}");
            }

            // Without an ErrorMessage, the status name becomes the failure message.
            if (!result.IsSuccess)
            {
                return CapabilityResult.Fail(
                    "watchlist_reorder_failed",
                    result.ErrorMessage ?? result.Status.ToString());
            }

            // TotalCount is the count of the Securities collection in the mutation result, as the
            // service reports it after the move.
            ReorderWatchListCapabilityResult outcome = new ReorderWatchListCapabilityResult(
                Status: result.Status.ToString(),
                Security: resolved.Security.ToString(),
                Code: resolved.Security.Code.ToString(),
                Market: resolved.Security.Market.ToString(),
                TotalCount: result.Securities.Count);

            return CapabilityResult.Ok($"{resolved.Security.Code} 自选顺序已调整", outcome);
        }

        /// <summary>
        /// Maps free text to a WatchListType. A null value becomes an empty string and, like any
        /// unmatched value, yields SecuIds. For example, " ALL " normalizes to "all" and gives
        /// Both, and "stocks" gives Stock.
        /// </summary>
        private static WatchListType ParseWatchListType(string? value)
        {
            string normalized = value?.Trim().ToLowerInvariant() ?? string.Empty;
            return normalized switch
            {
                "stock" or "stocks" or "股票" or "同花顺" => WatchListType.Stock,
                "全部" or "all" or "both" => WatchListType.Both,
                _ => WatchListType.SecuIds
            };
        }
    }
}

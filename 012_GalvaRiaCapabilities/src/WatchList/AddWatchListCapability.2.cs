/*
 * Adds one resolved security to the user's watch list. ExecuteAsync first resolves the keyword,
 * code and market to a single security through the resolver port, and stops with a failure if that
 * step fails. It then maps the requested list type and passes the security and the add-to-front
 * flag to the watch list service. The mutation status and the list size after the add go into an
 * AddWatchListCapabilityResult. The descriptor marks the capability as changing user data and
 * needing confirmation.
 */
using System.Runtime.CompilerServices;
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Interface.WatchList;

namespace GalvaRia.Capabilities.WatchList;

/// <summary>
/// TotalCount is the number of securities the service reports after the add, not how many were
/// added.
/// </summary>
public sealed record AddWatchListCapabilityResult(
    string Status,
    string Security,
    string Code,
    string Market,
    int TotalCount);

public sealed class AddWatchListCapability : ClientCapabilityBase<AddWatchListCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IWatchListService _watchListService;

    public AddWatchListCapability(
        ISecurityResolverPort securityResolverPort,
        IWatchListService watchListService)
    {
        _securityResolverPort = securityResolverPort;
        _watchListService = watchListService;
    }

    /// <summary>
    /// The input schema declares no required properties, so every field can arrive null.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        CapabilityId: "watchlist.add",
        Name: "添加自选",
        Category: "watchlist",
        Risk: CapabilityRisk.UserData,
        RequiresConfirmation: true,
        Description: "将一个明确合约添加到用户自选列表，支持期货、股票或全部列表以及是否置顶；需要确认。它只修改自选数据，不切换页面、不新增组件，也不代表已完成交易。",
        Examples: new List<string>
        {
            "把螺纹加到自选",
            "把生猪加入股票自选"
        },
        InputSchemaJson: """{"type":"object","properties":{"keyword":{"type":"string"},"code":{"type":"string"},"market":{"type":"string"},"watchListType":{"type":"string"},"addToBegin":{"type":"boolean"}}}""");

    public override async Task<CapabilityResult> ExecuteAsync(
        AddWatchListCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // RequireUnique asks the resolver for one match, so an ambiguous keyword should not add an
        // arbitrary security.
        SecurityResolveResult resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, RequireUnique: true),
                cancellationToken)
            .ConfigureAwait(false);

        // A resolve marked successful but holding a null or bad security still fails here, using
        // the fallback code and message when the resolver gives none.
        if (!resolved.Success || GalvaRia.Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到要添加到自选的合约");
        }

        WatchListType watchListType = ParseWatchListType(request.WatchListType);
        WatchListMutationResult result = await _watchListService
            .AddAsync(resolved.Security, watchListType, request.AddToBegin)
            .ConfigureAwait(false);

        if (!result.IsSuccess)
        {
            // When the service gives no error message, the status enum's name is used as the
            // failure text.
            return CapabilityResult.Fail("watchlist_add_failed", result.ErrorMessage ?? result.Status.ToString());
        }

        return CapabilityResult.Ok(
            $"{resolved.Security.Code} 已加入自选",
            new AddWatchListCapabilityResult(
                result.Status.ToString(),
                resolved.Security.ToString(),
                resolved.Security.Code.ToString(),
                resolved.Security.Market.ToString(),
                result.Securities.Count));
    }

    /// <summary>
    /// Input is trimmed and lower-cased before matching, so " Stocks " becomes "stocks" and maps to
    /// Stock. Null, empty or unrecognised values all fall to Futures, so an add never targets an
    /// unspecified list.
    /// </summary>
    private static WatchListType ParseWatchListType(string? value)
    {
        return value?.Trim().ToLowerInvariant() switch
        {
            "stock" or "stocks" or "股票" or "同花顺" => WatchListType.Stock,
            "all" or "both" or "全部" => WatchListType.All,
            _ => WatchListType.Futures
        };
    }
}

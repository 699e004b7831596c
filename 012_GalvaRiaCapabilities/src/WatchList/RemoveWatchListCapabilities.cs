/*
 * Exposes watch-list actions as capabilities: add, list, reorder, batch replace and remove. Each
 * mutating capability first turns request keywords or codes into a Model.Security through the
 * resolver port, then calls the watch-list service. It returns Fail before touching the service
 * when resolution fails or yields a bad security. A failed service result becomes a
 * capability-specific error code, with the service message or status as the text. Successful
 * mutations report the service's resulting list size as totalCount. Listing joins the stored list
 * with per-security quote summaries and still answers when the list data is only stale.
 */
namespace GalvaRia.Capabilities.WatchList;

/// <summary>
/// Output of watchlist_remove: the service status, the resolved security's text, code and market,
/// and the list size the service reports after removal.
/// </summary>
public sealed record RemoveWatchListCapabilityResult(string Status, string Security, string Code, string Market, int TotalCount);

/// <summary>
/// Resolves one security from keyword, code and market, then adds it to the single stock watch
/// list, optionally at the front.
/// </summary>
public sealed class AddWatchListCapability : ClientCapabilityBase<AddWatchListCapabilityRequest>
{
    private readonly Interface.Capabilities.Ports.ISecurityResolverPort _securityResolverPort;
    private readonly Interface.WatchList.IWatchListService _watchListService;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = new(
        Id: "watchlist_add",
        DisplayName: "添加自选",
        Category: "watchlist",
        Risk: Interface.Capabilities.CapabilityRisk.PreferenceMutation,
        RequiresConfirmation: true,
        Description: "将一个明确合约添加到用户自选列表，各市场统一保存到自选，支持是否置顶；需要确认。它只修改自选数据，不切换页面、不新增组件，也不代表已完成交易。",
        Examples: ["把螺纹加到自选", "把生猪加入股票自选", "把贵州茅台加入股票自选", "把沪深300ETF加入股票自选", "把苹果 AAPL 加入股票自选"],
        OutputSchema: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"totalCount\":{\"type\":\"integer\"}}}",
        true);

    public AddWatchListCapability(
        Interface.Capabilities.Ports.ISecurityResolverPort securityResolverPort,
        Interface.WatchList.IWatchListService watchListService)
    {
        _securityResolverPort = securityResolverPort;
        _watchListService = watchListService;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        AddWatchListCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new Interface.Capabilities.Ports.SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        // The resolver's own error code and message are preferred, and the fixed fallbacks apply
        // only when it supplies none.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return Interface.Capabilities.CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到要添加到自选的合约");
        }

        // Every add targets StockWatchList whatever market the resolved security belongs to, so
        // futures and stocks end up in the same list.
        const Interface.WatchList.WatchListType watchListType = Interface.WatchList.WatchListType.StockWatchList;
        // AddToBegin is passed straight through, so pinning is decided by the service.
        var result = await _watchListService.AddAsync(resolved.Security, watchListType, request.AddToBegin)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "watchlist_add_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        // totalCount is the size of result.Securities, the list as the service reports it after
        // the add.
        var output = new AddWatchListCapabilityResult(
            result.Status.ToString(),
            resolved.Security.ToString(),
            resolved.Security.Code.ToString(),
            resolved.Security.Market.ToString(),
            result.Securities.Count);
        return Interface.Capabilities.CapabilityResult.Ok($"{resolved.Security.Code} 已加入自选", output);
    }
}

/// <summary>
/// Reads the whole watch list and attaches a quote summary to each entry, keeping list order.
/// </summary>
public sealed class ListWatchListCapability : ClientCapabilityBase<ListWatchListCapabilityRequest>
{
    private readonly Interface.WatchList.IWatchListService _watchListService;
    private readonly Interface.Capabilities.Ports.IQuoteSummaryPort _quoteSummaryPort;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = new(
        Id: "watchlist_list",
        DisplayName: "读取自选列表",
        Category: "watchlist",
        Risk: Interface.Capabilities.CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "读取用户当前自选列表内容，按列表顺序返回序号、合约代码、市场、名称、最新价、涨跌幅、涨跌停状态与行情业务时点；统一读取自选的全部市场。涨跌基准由 changeReferenceKind 声明，不一定是昨收。effectiveAtMs 是该合约行情的业务时点而非查询时刻，各交易所时段不同所以按条返回。lastPrice 为 null 表示该合约当前没有报价（盘前、停牌或无行情），不是 0；quoteStatus=unavailable 表示整批行情源不可用。只读，不负责筛选、切换页面或新增组件；需要单个合约的完整行情用 quote_get_security_summary。",
        Examples: ["我自选里都有什么", "我的自选今天涨跌怎么样", "股票自选列表第一个是什么合约", "列出自选", "列出我的股票自选里有哪些股票和 ETF", "沪深300ETF 在我的自选里吗", "查看股票自选里的苹果 AAPL"],
        OutputSchema: "{\"type\":\"object\",\"properties\":{\"securities\":{\"type\":\"array\"},\"totalCount\":{\"type\":\"integer\"},\"quoteStatus\":{\"type\":\"string\"}}}",
        false);

    public ListWatchListCapability(
        Interface.WatchList.IWatchListService watchListService,
        Interface.Capabilities.Ports.IQuoteSummaryPort quoteSummaryPort)
    {
        _watchListService = watchListService;
        _quoteSummaryPort = quoteSummaryPort;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        ListWatchListCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // 统一读取「自选」这一个 watch list 下的全部市场。
        var result = await _watchListService.QueryAsync().ConfigureAwait(false);
        // 读失败只在拿不到数据时算失败，缓存过期不是失败。
        if (!result.IsSuccess && !result.IsStale)
        {
            // This point is reached only when the query failed and returned no stale data to fall
            // back on.
            return Interface.Capabilities.CapabilityResult.Fail(
                "watchlist_query_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        // 单条行情缺失时对应字段为空，整体状态由 quoteStatus 概括。
        var summaries = await _quoteSummaryPort.GetSummariesAsync(result.Securities, cancellationToken)
            .ConfigureAwait(false);
        // The index from Select is the zero-based list position. A security with no entry in
        // summaries gets null for every quote field, so a missing LastPrice is null rather than 0.
        var securities = result.Securities
            .Select((security, index) =>
            {
                summaries.TryGetValue(security, out var summary);
                return new ListWatchListSecurityItem(
                    index,
                    security.Code.ToString(),
                    security.Market.ToString(),
                    security.ToString(),
                    summary?.Name,
                    summary?.LastPrice,
                    summary?.ChangeAmount,
                    summary?.ChangePercent,
                    summary?.ChangeReferencePrice,
                    summary?.ChangeReferenceKind,
                    summary?.PriceLimitStatus,
                    summary?.EffectiveAt?.ToUnixTimeMilliseconds());
            })
            .ToArray();

        // 自选非空却没有任何一条行情时，视为整批行情源不可用。
        var quoteStatus = summaries.Count > 0 || securities.Length == 0
            ? "available"
            : "unavailable";

        // Both the message and totalCount use securities.Length. For example, three securities
        // with one summary give "available", because any single summary is enough. Three
        // securities with none give "unavailable", and an empty list gives "available".
        return Interface.Capabilities.CapabilityResult.Ok(
            $"自选列表共 {securities.Length} 个合约",
            new ListWatchListCapabilityResult(securities, securities.Length, quoteStatus));
    }
}

/// <summary>
/// Moves one resolved security to the top, to the bottom or to a zero-based index within the stock
/// watch list.
/// </summary>
public sealed class ReorderWatchListCapability : ClientCapabilityBase<ReorderWatchListCapabilityRequest>
{
    private readonly Interface.Capabilities.Ports.ISecurityResolverPort _securityResolverPort;
    private readonly Interface.WatchList.IWatchListService _watchListService;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = new(
        Id: "watchlist_reorder",
        DisplayName: "调整自选顺序",
        Category: "watchlist",
        Risk: Interface.Capabilities.CapabilityRisk.PreferenceMutation,
        RequiresConfirmation: true,
        Description: "调整自选列表中一个明确合约的顺序，支持 move-to-top、move-to-bottom 和 move-to-index（targetIndex 从 0 开始）；需要确认。只改变自选列表顺序，不改变页面布局或行情排序。",
        Examples: ["把螺纹主力置顶到自选第一位", "把 PVC 移到自选第 3 位", "把贵州茅台移到股票自选第一位", "把沪深300ETF置顶到股票自选", "把苹果 AAPL 在股票自选中移到第 3 位"],
        OutputSchema: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"totalCount\":{\"type\":\"integer\"}}}",
        true,
        ExposureKind: Interface.Capabilities.CapabilityExposureKind.AtomicTool);

    public ReorderWatchListCapability(
        Interface.Capabilities.Ports.ISecurityResolverPort securityResolverPort,
        Interface.WatchList.IWatchListService watchListService)
    {
        _securityResolverPort = securityResolverPort;
        _watchListService = watchListService;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        ReorderWatchListCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Resolution runs before the operation is checked, so an unsupported operation is reported
        // only after a successful resolve.
        var resolved = await _securityResolverPort.ResolveAsync(
            new Interface.Capabilities.Ports.SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return Interface.Capabilities.CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到要调整顺序的合约");
        }

        const Interface.WatchList.WatchListType watchListType = Interface.WatchList.WatchListType.StockWatchList;
        // Trimming and lowercasing let "Move-To-Top " match "move-to-top". The Chinese aliases are
        // unaffected by case.
        var operation = request.Operation.Trim().ToLowerInvariant();

        Interface.WatchList.WatchListMutationResult result;
        switch (operation)
        {
            case "move-to-top":
            case "top":
            case "置顶":
                result = await _watchListService.MoveToTopAsync(resolved.Security, watchListType).ConfigureAwait(false);
                break;

            case "置底":
            case "move-to-bottom":
            case "bottom":
                result = await _watchListService.MoveToBottomAsync(resolved.Security, watchListType).ConfigureAwait(false);
                break;

            case "move-to-index":
            case "index":
                // A missing or negative index fails here. No upper bound is checked in this
                // method, so an index past the end is left to MoveToIndexAsync.
                if (request.TargetIndex is not { } targetIndex || targetIndex < 0)
                {
                    return Interface.Capabilities.CapabilityResult.Fail(
                        "invalid_target_index",
                        "move-to-index 操作必须提供有效的 targetIndex（从 0 开始）");
                }
                result = await _watchListService.MoveToIndexAsync(resolved.Security, watchListType, targetIndex).ConfigureAwait(false);
                break;

            default:
                // The error echoes the raw, unnormalized operation text.
                return Interface.Capabilities.CapabilityResult.Fail(
                    "invalid_operation",
                    "不支持的排序操作: " + request.Operation);
        }

        if (!result.IsSuccess)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "watchlist_reorder_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        var output = new ReorderWatchListCapabilityResult(
            result.Status.ToString(),
            resolved.Security.ToString(),
            resolved.Security.Code.ToString(),
            resolved.Security.Market.ToString(),
            result.Securities.Count);
        return Interface.Capabilities.CapabilityResult.Ok($"{resolved.Security.Code} 自选顺序已调整", output);
    }
}

/// <summary>
/// Replaces pairs of source and target contracts in the stock watch list. All pairs are resolved
/// and validated before one service call is made, so a bad pair stops the batch with nothing sent.
/// </summary>
public sealed class ReplaceWatchListContractsCapability : ClientCapabilityBase<ReplaceWatchListContractsCapabilityRequest>
{
    /// <summary>
    /// The upper bound on pairs per request. Counts of 0 or 65 are rejected before any resolution.
    /// </summary>
    private const int MaximumReplacementCount = 64;
    private readonly Interface.Capabilities.Ports.ISecurityResolverPort _securityResolverPort;
    private readonly Interface.WatchList.IWatchListService _watchListService;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = new(
        Id: "watchlist_replace_contracts",
        DisplayName: "批量替换自选合约",
        Category: "watchlist",
        Risk: Interface.Capabilities.CapabilityRisk.PreferenceMutation,
        RequiresConfirmation: true,
        Description: "把一组已明确解析的自选合约按原位置批量替换为目标合约；任一标的无法解析或源自选已变化时整批不修改。",
        Examples: ["把自选中的 2609 合约批量替换为对应 2701 合约"],
        OutputSchema: "{\"type\":\"object\",\"properties\":{\"replacements\":{\"type\":\"array\"},\"totalCount\":{\"type\":\"integer\"}}}",
        true,
        ExposureKind: Interface.Capabilities.CapabilityExposureKind.AtomicTool);

    public ReplaceWatchListContractsCapability(
        Interface.Capabilities.Ports.ISecurityResolverPort securityResolverPort,
        Interface.WatchList.IWatchListService watchListService)
    {
        _securityResolverPort = securityResolverPort;
        _watchListService = watchListService;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        ReplaceWatchListContractsCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (request.Replacements is null
            || request.Replacements.Count == 0
            || request.Replacements.Count > MaximumReplacementCount)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "invalid_replacement_count",
                $"批量替换必须包含 1 到 {MaximumReplacementCount} 个合约");
        }

        var resolvedPairs = new List<(Model.Security Source, Model.Security Target)>(request.Replacements.Count);
        // Keys are compared case-insensitively, so "X:a1" and "x:A1" count as the same contract.
        var sourceKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var targetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var item in request.Replacements)
        {
            // Cancellation is checked before each pair. Source and target are resolved one after
            // the other, never in parallel.
            cancellationToken.ThrowIfCancellationRequested();
            var source = await ResolveExactAsync(item.SourceCode, item.SourceMarket, cancellationToken).ConfigureAwait(false);
            var target = await ResolveExactAsync(item.TargetCode, item.TargetMarket, cancellationToken).ConfigureAwait(false);
            // A pair is rejected if either side fails to resolve, is bad, or resolves to a code or
            // market other than the one requested. The last check stops a near match from
            // replacing the wrong contract.
            if (!source.Success || Model.Security.IsNullOrBad(source.Security)
                || !target.Success || Model.Security.IsNullOrBad(target.Security)
                || !MatchesRequestedSecurity(source.Security, item.SourceCode, item.SourceMarket)
                || !MatchesRequestedSecurity(target.Security, item.TargetCode, item.TargetMarket))
            {
                return Interface.Capabilities.CapabilityResult.Fail(
                    "security_not_found",
                    $"无法唯一解析替换项 {item.SourceCode} → {item.TargetCode}");
            }

            // Example with keys A, B, C: A→A fails as same source and target, and A→B then A→C
            // fails on the repeated source. A→B then B→C passes, because source and target keys
            // are tracked in separate sets.
            var sourceKey = $"{source.Security.Market}:{source.Security.Code}";
            var targetKey = $"{target.Security.Market}:{target.Security.Code}";
            if (string.Equals(sourceKey, targetKey, StringComparison.OrdinalIgnoreCase)
                || !sourceKeys.Add(sourceKey)
                || !targetKeys.Add(targetKey))
            {
                return Interface.Capabilities.CapabilityResult.Fail(
                    "duplicate_replacement",
                    "批量替换包含重复或相同的源目标合约");
            }

            resolvedPairs.Add((source.Security, target.Security));
        }

        // All pairs go to the service in one call, in request order.
        var result = await _watchListService.ReplaceManyAsync(
                resolvedPairs.Select(pair => new Interface.WatchList.WatchListSecurityReplacement(pair.Source, pair.Target)).ToArray(),
                Interface.WatchList.WatchListType.StockWatchList)
            .ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "watchlist_replace_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        // Items echo the resolved pairs in request order. totalCount comes from the service's
        // resulting list.
        var items = resolvedPairs
            .Select(pair => new ReplaceWatchListContractItemResult(
                pair.Source.ToString(),
                pair.Source.Code.ToString(),
                pair.Source.Market.ToString(),
                pair.Target.ToString(),
                pair.Target.Code.ToString(),
                pair.Target.Market.ToString()))
            .ToArray();
        return Interface.Capabilities.CapabilityResult.Ok(
            $"已替换 {items.Length} 个自选合约",
            new ReplaceWatchListContractsCapabilityResult(items, result.Securities.Count));
    }

    /// <summary>
    /// Passes the code as both keyword and code, with false as the final flag, whereas the
    /// single-item capabilities pass true.
    /// </summary>
    private Task<Interface.Capabilities.Ports.SecurityResolveResult> ResolveExactAsync(
        string code,
        string market,
        CancellationToken cancellationToken)
    {
        return _securityResolverPort.ResolveAsync(
            new Interface.Capabilities.Ports.SecurityResolveRequest(code, code, market, false),
            cancellationToken);
    }

    /// <summary>
    /// Only the requested values are trimmed. A request of code " X1 " and market "x" matches a
    /// security whose Code is "X1" and Market is "X".
    /// </summary>
    private static bool MatchesRequestedSecurity(Model.Security security, string code, string market)
    {
        return string.Equals(security.Code.ToString(), code.Trim(), StringComparison.OrdinalIgnoreCase)
            && string.Equals(security.Market.ToString(), market.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Resolves one security and removes it from the watch list.
/// </summary>
public sealed class RemoveWatchListCapability : ClientCapabilityBase<RemoveWatchListCapabilityRequest>
{
    private readonly Interface.Capabilities.Ports.ISecurityResolverPort _securityResolverPort;
    private readonly Interface.WatchList.IWatchListService _watchListService;

    public override Interface.Capabilities.CapabilityDescriptor Descriptor { get; } = new(
        Id: "watchlist_remove",
        DisplayName: "移除自选",
        Category: "watchlist",
        Risk: Interface.Capabilities.CapabilityRisk.PreferenceMutation,
        RequiresConfirmation: true,
        Description: "将一个明确合约从用户自选列表移除，需要确认；只修改自选数据，不关闭页面、不删除组件，也不撤销交易。",
        Examples: ["从自选删除螺纹", "把生猪移出自选"],
        OutputSchema: "{\"type\":\"object\",\"properties\":{\"status\":{\"type\":\"string\"},\"totalCount\":{\"type\":\"integer\"}}}",
        true);

    public RemoveWatchListCapability(
        Interface.Capabilities.Ports.ISecurityResolverPort securityResolverPort,
        Interface.WatchList.IWatchListService watchListService)
    {
        _securityResolverPort = securityResolverPort;
        _watchListService = watchListService;
    }

    public override async Task<Interface.Capabilities.CapabilityResult> ExecuteAsync(
        RemoveWatchListCapabilityRequest request,
        Interface.Capabilities.CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new Interface.Capabilities.Ports.SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
            cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return Interface.Capabilities.CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到要从自选移除的合约");
        }

        // Unlike add, reorder and replace, RemoveAsync is given no watch-list type, only the
        // security.
        var result = await _watchListService.RemoveAsync(resolved.Security).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return Interface.Capabilities.CapabilityResult.Fail(
                "watchlist_remove_failed",
                result.ErrorMessage ?? result.Status.ToString());
        }

        // Output mirrors the add result, but its count is the list size after removal.
        var output = new RemoveWatchListCapabilityResult(
            result.Status.ToString(),
            resolved.Security.ToString(),
            resolved.Security.Code.ToString(),
            resolved.Security.Market.ToString(),
            result.Securities.Count);
        return Interface.Capabilities.CapabilityResult.Ok($"{resolved.Security.Code} 已从自选移除", output);
    }
}

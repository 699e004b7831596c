/*
 * Defines three request shapes whose Description attributes describe parameters to the model. It
 * also defines three capabilities on ClientCapabilityBase that share one flow. Each resolves the
 * target security through the resolver port from keyword, code and market, and fails if resolution
 * fails or yields a bad security. Otherwise it asks an option-analysis or news port for data and
 * wraps the port's response. A response whose Status is "unavailable" becomes a failed result that
 * still carries the response as data, using its first warning as the message when one exists. Any
 * other status is reported as success.
 */
using System.ComponentModel;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities;

/// <summary>
/// 获取期权链能力请求。
/// </summary>
/// <remarks>参数说明是模型可见契约，请求字段需要覆盖 MCP 工具背后的能力，避免外部客户端另写一份参数口径。</remarks>
public sealed class GetOptionChainCapabilityRequest
{
    /// <summary>
    /// 标的合约关键词。
    /// </summary>
    [Description("期权或标的合约关键词；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }

    /// <summary>
    /// 合约代码。
    /// </summary>
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    /// <summary>
    /// 市场代码。
    /// </summary>
    [Description("市场代码，可选")]
    public string? Market { get; set; }

    /// <summary>
    /// 最大返回期权数量。
    /// </summary>
    [Description("最多返回的期权合约数，默认 200，最大 500")]
    public int Limit { get; set; } = 200;
}

/// <summary>
/// 计算期权收益能力请求。
/// </summary>
/// <remarks>收益计算沿用字段适配器中的期权磅差与合约乘数规则，期权能力不在客户端临时换算。</remarks>
public sealed class CalculateOptionPayoffCapabilityRequest
{
    /// <summary>
    /// 标的合约关键词。
    /// </summary>
    [Description("期权合约关键词；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }

    /// <summary>
    /// 合约代码。
    /// </summary>
    [Description("期权合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    /// <summary>
    /// 市场代码。
    /// </summary>
    [Description("市场代码，可选")]
    public string? Market { get; set; }

    /// <summary>
    /// 标的结算价格。
    /// </summary>
    [Description("标的结算价格，可选；不填时使用实时标的价")]
    public double? UnderlyingPrice { get; set; }

    /// <summary>
    /// 是否买方。
    /// </summary>
    [Description("是否按买入方向计算，默认 true")]
    public bool IsBuy { get; set; } = true;

    /// <summary>
    /// 图形采样点数。
    /// </summary>
    [Description("收益图采样点数，默认 41")]
    public int PointCount { get; set; } = 41;
}

/// <summary>
/// 相关资讯能力请求。
/// </summary>
/// <remarks>资讯查询限制页大小，避免 AI 一次性拉取过多详情导致上下文占用和聊天链路阻塞。</remarks>
public sealed class GetRelatedNewsCapabilityRequest
{
    /// <summary>
    /// 标的合约关键词。
    /// </summary>
    [Description("品种或合约关键词；为空时使用当前工作区合约")]
    public string? Keyword { get; set; }

    /// <summary>
    /// 合约代码。
    /// </summary>
    [Description("合约代码，需配合 market 使用")]
    public string? Code { get; set; }

    /// <summary>
    /// 市场代码。
    /// </summary>
    [Description("市场代码，可选")]
    public string? Market { get; set; }

    /// <summary>
    /// 页码。
    /// </summary>
    [Description("页码，从 1 开始")]
    public int Page { get; set; } = 1;

    /// <summary>
    /// 单页条数。
    /// </summary>
    [Description("单页条数，默认 20，最大 100")]
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// 获取期权链能力。
/// </summary>
/// <remarks>只读查询能力，合约解析和字段读取经端口接入；实现本身不依赖 Windows 通讯或客户端项目。</remarks>
public sealed class GetOptionChainCapability : ClientCapabilityBase<GetOptionChainCapabilityRequest>
{
    /// <summary>
    /// 合约解析端口。
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;

    /// <summary>
    /// 期权分析端口。
    /// </summary>
    private readonly IOptionAnalysisPort _optionAnalysisPort;

    /// <summary>
    /// 能力描述。
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.OptionChain;

    /// <summary>
    /// 初始化获取期权链能力。
    /// </summary>
    /// <param name="securityResolverPort">合约解析端口。</param>
    /// <param name="optionAnalysisPort">期权分析端口。</param>
    public GetOptionChainCapability(ISecurityResolverPort securityResolverPort, IOptionAnalysisPort optionAnalysisPort)
    {
        // Both ports are stored as given without null checks; ExecuteAsync reads them on every
        // call and keeps no per-call state in fields.
        _securityResolverPort = securityResolverPort;
        _optionAnalysisPort = optionAnalysisPort;
    }

    /// <summary>
    /// 执行获取期权链。
    /// </summary>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public override async Task<CapabilityResult> ExecuteAsync(GetOptionChainCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // The request fields pass straight through, with a literal true as the fourth
        // SecurityResolveRequest argument; how empty keyword or code is resolved is left to the
        // resolver port.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        // Success alone is not enough; the security is also checked with
        // Model.Security.IsNullOrBad, and either failure stops before the analysis port is called.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            // The resolver's own error code and message are used first; the fixed fallbacks apply
            // only when it leaves them null.
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到期权或标的合约");
        }

        // Limit is forwarded as given with no range check here, so a zero, negative or very large
        // value reaches the port unchanged.
        var chain = await _optionAnalysisPort.GetChainAsync(resolved.Security, request.Limit, cancellationToken).ConfigureAwait(false);
        // Only the exact string "unavailable" counts as failure, and any other status value is
        // reported as success. The chain is attached in both branches, so callers can read its
        // warnings and data even on failure.
        return chain.Status == "unavailable"
            ? CapabilityResult.Fail("option_chain_unavailable", chain.Warnings.Count > 0 ? chain.Warnings[0] : "期权链不可用", chain)
            : CapabilityResult.Ok("已获取期权链", chain);
    }
}

/// <summary>
/// 计算期权收益能力。
/// </summary>
/// <remarks>收益计算依赖期权端口提供行权价、权利金、磅差和合约乘数；能力层只负责合约解析与结果包裹。</remarks>
public sealed class CalculateOptionPayoffCapability : ClientCapabilityBase<CalculateOptionPayoffCapabilityRequest>
{
    /// <summary>
    /// 合约解析端口。
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;

    /// <summary>
    /// 期权分析端口。
    /// </summary>
    private readonly IOptionAnalysisPort _optionAnalysisPort;

    /// <summary>
    /// 能力描述。
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.OptionPayoff;

    /// <summary>
    /// 初始化计算期权收益能力。
    /// </summary>
    /// <param name="securityResolverPort">合约解析端口。</param>
    /// <param name="optionAnalysisPort">期权分析端口。</param>
    public CalculateOptionPayoffCapability(ISecurityResolverPort securityResolverPort, IOptionAnalysisPort optionAnalysisPort)
    {
        // The ports are stored unchecked as in the option-chain capability; the only state is
        // these two references and the descriptor.
        _securityResolverPort = securityResolverPort;
        _optionAnalysisPort = optionAnalysisPort;
    }

    /// <summary>
    /// 执行收益图计算。
    /// </summary>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public override async Task<CapabilityResult> ExecuteAsync(CalculateOptionPayoffCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // Resolution follows the same rules as the option-chain capability, again passing true as
        // the fourth argument, so both option capabilities resolve input the same way.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            // As with the chain, the resolver's error code and message are preferred over the
            // fixed fallbacks.
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到期权合约");
        }

        // UnderlyingPrice is forwarded as nullable, so leaving it null hands the choice of price
        // to the port. IsBuy and PointCount pass through without validation; for example, a
        // PointCount of 0 reaches the port as 0.
        var payoff = await _optionAnalysisPort.CalculatePayoffAsync(resolved.Security, request.IsBuy, request.UnderlyingPrice, request.PointCount, cancellationToken).ConfigureAwait(false);
        // This uses the same rule as the chain: an "unavailable" payoff is kept as result data
        // with option_payoff_unavailable, and its first warning becomes the message when present.
        return payoff.Status == "unavailable"
            ? CapabilityResult.Fail("option_payoff_unavailable", payoff.Warnings.Count > 0 ? payoff.Warnings[0] : "期权收益图不可用", payoff)
            : CapabilityResult.Ok("已计算期权收益图", payoff);
    }
}

/// <summary>
/// 获取相关资讯能力。
/// </summary>
/// <remarks>资讯通过合约关联解析，默认按当前工作区合约工作；能力实现不保存资讯状态，只读取端口结果。</remarks>
public sealed class GetRelatedNewsCapability : ClientCapabilityBase<GetRelatedNewsCapabilityRequest>
{
    /// <summary>
    /// 合约解析端口。
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;

    /// <summary>
    /// 资讯查询端口。
    /// </summary>
    private readonly INewsQueryPort _newsQueryPort;

    /// <summary>
    /// 能力描述。
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.RelatedNews;

    /// <summary>
    /// 初始化获取相关资讯能力。
    /// </summary>
    /// <param name="securityResolverPort">合约解析端口。</param>
    /// <param name="newsQueryPort">资讯查询端口。</param>
    public GetRelatedNewsCapability(ISecurityResolverPort securityResolverPort, INewsQueryPort newsQueryPort)
    {
        // The news port replaces the option-analysis port here, while the resolver port is shared
        // in role with the two option capabilities.
        _securityResolverPort = securityResolverPort;
        _newsQueryPort = newsQueryPort;
    }

    /// <summary>
    /// 执行相关资讯查询。
    /// </summary>
    /// <param name="request">能力请求。</param>
    /// <param name="context">执行上下文。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>能力执行结果。</returns>
    public override async Task<CapabilityResult> ExecuteAsync(GetRelatedNewsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        // News lookup is also keyed on a resolved security, so an unresolvable keyword fails here
        // before the news port is queried.
        var resolved = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到资讯对应合约");
        }

        // Page and PageSize are forwarded as given; the defaults of 1 and 20 come from the request
        // class, and no page minimum or size ceiling is applied in this method.
        var news = await _newsQueryPort.GetRelatedAsync(resolved.Security, request.Page, request.PageSize, cancellationToken).ConfigureAwait(false);
        // An "unavailable" news response becomes related_news_unavailable with the response
        // attached; any other status returns it as success with a fixed message.
        return news.Status == "unavailable"
            ? CapabilityResult.Fail("related_news_unavailable", news.Warnings.Count > 0 ? news.Warnings[0] : "相关资讯不可用", news)
            : CapabilityResult.Ok("已获取相关资讯", news);
    }
}

/*
 * Answers a request for a single security's quote summary. The resolver port turns the keyword,
 * code and market into a security, and a failure there is returned with fallback code and message.
 * The quote summary port then supplies the quote, and a null quote ends in quote_unavailable. Each
 * numeric field goes through NormalizeFinite before use, so the pipe-separated text line and the
 * structured result agree, and non-finite numbers reach neither.
 */
using System.ComponentModel;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Quote;

public sealed class GetSecuritySummaryCapability : ClientCapabilityBase<GetSecuritySummaryCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IQuoteSummaryPort _quoteSummaryPort;

    public GetSecuritySummaryCapability(
        ISecurityResolverPort securityResolverPort,
        IQuoteSummaryPort quoteSummaryPort)
    {
        _securityResolverPort = securityResolverPort;
        _quoteSummaryPort = quoteSummaryPort;
    }

    /// <summary>
    /// The descriptor's long text steers callers to prefer keyword and never to substitute a
    /// historical startPrice for previousClose. The trailing JSON schema lists only a subset of the
    /// result's fields.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "quote_get_security_summary",
        "获取合约行情摘要",
        "quote",
        CapabilityRisk.ReadOnly,
        false,
        "读取单个合约的最新行情摘要（最新价、昨收、涨跌、开高低、成交量、持仓量等）。previousClose 是行情源上一交易日收盘价，不要用历史区间的 startPrice 代替。优先传 keyword；仅在确知合约代码和市场时才传 code + market。它不替代历史 K 线、盘口明细、资金面复合分析或市场排行。",
        ["查一下当前合约最新行情", "看下纯碱主力现在的行情"],
        """
        {"type":"object","properties":{"resolvedCode":{"type":"string"},"resolvedMarket":{"type":"string"},"lastPrice":{"type":"number"},"previousClose":{"type":"number"},"changePercent":{"type":"number"}}}
        """);

    public override async Task<CapabilityResult> ExecuteAsync(
        GetSecuritySummaryCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolvedSecurity = await _securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            true), cancellationToken).ConfigureAwait(false);

        // The resolver's own error code and message take precedence; the fixed fallbacks apply
        // only when it supplies none.
        if (!resolvedSecurity.Success || Model.Security.IsNullOrBad(resolvedSecurity.Security))
        {
            return CapabilityResult.Fail(
                resolvedSecurity.ErrorCode ?? "security_not_found",
                resolvedSecurity.Message ?? "没有找到可查询的目标合约");
        }

        var security = resolvedSecurity.Security!;
        var quote = await _quoteSummaryPort.GetSummaryAsync(security, cancellationToken).ConfigureAwait(false);
        if (quote == null)
        {
            return CapabilityResult.Fail("quote_unavailable", "未能获取实时行情数据");
        }

        // Without a quote name, the security code stands in, both in the text and as the result's
        // display name.
        var displayName = quote.Name ?? security.Code.ToString();
        var text = new StringBuilder();
        text.Append($"{displayName}({security.Code})");

        var price = NormalizeFinite(quote.LastPrice);
        var change = NormalizeFinite(quote.ChangeAmount);
        var changePercent = NormalizeFinite(quote.ChangePercent);
        var open = NormalizeFinite(quote.Open);
        var high = NormalizeFinite(quote.High);
        var low = NormalizeFinite(quote.Low);

        double? volume = NormalizeFinite(quote.Volume);
        double? position = NormalizeFinite(quote.Position);
        var preClose = NormalizeFinite(quote.PreviousClose);

        // Prices print with four decimals, and volume and position with none. For example, a last
        // price of 1523.5 prints as 1523.5000 and a missing one as --. Formatting follows the
        // current culture.
        text.Append(" | 最新价: ").Append(FormatNumber(price, 4));
        text.Append(" | 涨跌: ").Append(FormatSigned(change, 4));
        text.Append(" | 涨跌幅: ").Append(FormatPercent(changePercent));
        text.Append(" | 开: ").Append(FormatNumber(open, 4));
        text.Append(" | 高: ").Append(FormatNumber(high, 4));
        text.Append(" | 低: ").Append(FormatNumber(low, 4));
        text.Append(" | 昨收: ").Append(FormatNumber(preClose, 4));
        text.Append(" | 成交量: ").Append(FormatNumber(volume, 0));
        text.Append(" | 持仓量: ").Append(FormatNumber(position, 0));

        // The code string is passed as both the first and the third positional argument of the
        // result.
        var code = security.Code.ToString();
        var market = security.Market.ToString();

        // Settlement, change reference, price limits, canonical id, scope id and amount go only
        // into the structured result, not into the text.
        return CapabilityResult.Ok(text.ToString(), new GetSecuritySummaryCapabilityResult(
            code,
            market,
            code,
            displayName,
            price,
            change,
            changePercent,
            open,
            high,
            low,
            volume,
            position,
            preClose,
            NormalizeFinite(quote.PreviousSettlement),
            NormalizeFinite(quote.ChangeReferencePrice),
            quote.ChangeReferenceKind,
            NormalizeFinite(quote.UpperLimit),
            NormalizeFinite(quote.LowerLimit),
            quote.PriceLimitStatus,
            resolvedSecurity.CanonicalSecurityId,
            resolvedSecurity.ScopeId,
            NormalizeFinite(quote.Amount)));
    }

    /// <summary>
    /// NaN and the infinities become null, while a value like 3.2 stays 3.2, so non-finite values
    /// format as -- just like missing ones.
    /// </summary>
    private static double? NormalizeFinite(double? value)
    {
        return value.HasValue && double.IsFinite(value.Value)
            ? value.Value
            : null;
    }

    private static string FormatNumber(double? value, int decimals)
    {
        return value.HasValue
            ? value.Value.ToString($"F{decimals}")
            : "--";
    }

    private static string FormatSigned(double? value, int decimals)
    {
        if (!value.HasValue)
        {
            return "--";
        }

        // Only positive values get a plus sign; negatives carry ToString's minus, and zero gets no
        // sign. For example, 2.5 gives +2.5000 and 0 gives 0.0000.
        return (value.Value > 0d ? "+" : string.Empty) + value.Value.ToString($"F{decimals}");
    }

    private static string FormatPercent(double? value)
    {
        // The value is printed as if it is already a percentage, not scaled by 100: 1.234 becomes
        // +1.23%.
        return value.HasValue ? $"{FormatSigned(value, 2)}%" : "--";
    }
}

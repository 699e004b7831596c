using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Structured F10 for one security. The F10 JSON endpoints are known only by address here, with
/// no reply format, so every section is reported unavailable with the asset's F10 page as its
/// source; no field is guessed. The trailing dividend comes from the same source and is null.
/// </summary>
public sealed class F10QueryPort : IF10QueryPort
{
    private const string Source = "f10";

    public Task<QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> GetStructuredAsync(
        Security security,
        string section,
        int maxItems,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A null section (no section asked for) is reported as the summary section.
        var requested = string.IsNullOrWhiteSpace(section) ? "summary" : section.Trim();
        var name = CodeDBManager.GetCodeModel(security.Code.ToString()!, security.Market)?.Name;
        var summary = new F10Summary(
            ResolveAssetClass(security),
            requested,
            name!,
            Array.Empty<string>(),
            0,
            0,
            ResolvePageUrl(security));
        return Task.FromResult(new QuoteDataEnvelope<F10Summary, F10SectionSnapshot>(
            new QuoteSecurityContext(security.Code.ToString()!, security.Market.ToString(), name!),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            summary,
            Array.Empty<F10SectionSnapshot>(),
            [requested],
            ["结构化 F10 数据源暂不可用"]));
    }

    public Task<decimal?> GetTrailingCashDividendPerShareAsync(
        Security security,
        DateOnly asOfDate,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<decimal?>(null);
    }

    private static string ResolveAssetClass(Security security)
    {
        if (security.Market.IsFuturesSelf())
            return "futures";
        return security.Market.IsOneOfFund() ? "fund" : "stock";
    }

    /// <summary>
    /// The page a reader can open for the same F10, built as the F10 widget builds it for funds
    /// and A shares; empty for other assets or when the address cannot be resolved.
    /// </summary>
    private static string ResolvePageUrl(Security security)
    {
        try
        {
            var code = security.Code.ToString() ?? string.Empty;
            if (security.Market.IsOneOfFund())
                return Http.HttpEndpoints.Resolve(Http.UrlType.FundF10HomeUrl, Uri.EscapeDataString(code)) + "interduce.html";
            if (security.Market.IsOneOfShanghaiShenzhenStockA())
                return Http.HttpEndpoints.Resolve(Http.UrlType.StockAiF10PageUrl,
                    Uri.EscapeDataString(code),
                    Uri.EscapeDataString(MarketEx.GetOldIdOrNewMarket(security.Market)));
            return string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}

using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// Exchange member position ranking of one futures contract. The ranking is shown only by the
/// position analysis web page; no structured endpoint for it exists here, so the ranking is
/// reported unavailable with that page as its source.
/// </summary>
public sealed class FuturesMemberPositionPort : IFuturesMemberPositionPort
{
    private const string Source = "futures_member_position";

    public Task<QuoteDataEnvelope<FuturesMemberPositionSummary, FuturesMemberPositionRow>> GetRankingAsync(
        Security security,
        DateOnly? tradeDate,
        int maxRanks,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var contract = security.Code.ToString() ?? string.Empty;
        string pageUrl;
        try
        {
            pageUrl = Http.HttpEndpoints.Resolve(Http.UrlType.PositionAnalysisPageUrl, Uri.EscapeDataString(contract));
        }
        catch (Exception)
        {
            pageUrl = string.Empty;
        }

        var summary = new FuturesMemberPositionSummary(
            tradeDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
            string.Empty,
            contract,
            string.Empty,
            0,
            pageUrl);
        return Task.FromResult(new QuoteDataEnvelope<FuturesMemberPositionSummary, FuturesMemberPositionRow>(
            new QuoteSecurityContext(contract, security.Market.ToString(), null!),
            DateTimeOffset.Now,
            QuoteDataStatuses.Unavailable,
            Source,
            summary,
            Array.Empty<FuturesMemberPositionRow>(),
            ["ranks"],
            ["会员持仓排名数据源暂不可用"]));
    }
}

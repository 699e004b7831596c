using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

/// <summary>How a read of one board page ended.</summary>
public enum BoardProbeOutcome
{
    HasData,
    EmptyBoard,
    Unavailable,
    TimedOut,
    Failed
}

/// <summary>
/// Reads one page of a board's members, sorted by a quote field, from the quote core.
/// </summary>
internal static class MarketBoardProbe
{
    public static async Task<(BoardProbeOutcome, IReadOnlyList<Security>)> RunAsync(
        Block block, int count, QuoteField field, SortOrder order, int begin = 0)
    {
        var quote = ServiceLocator.TryGetService<IQuoteDataCore>();
        if (quote is null || Block.IsNullOrBad(block))
        {
            return (BoardProbeOutcome.Unavailable, Array.Empty<Security>());
        }

        var response = await quote.RequestSortedBlockContentV2(block.id, begin, count, field, order);
        if (response is null)
        {
            return (BoardProbeOutcome.Failed, Array.Empty<Security>());
        }
        if (response.IsTimeOutResponse)
        {
            return (BoardProbeOutcome.TimedOut, Array.Empty<Security>());
        }
        if (response.IsBad)
        {
            return (BoardProbeOutcome.Failed, Array.Empty<Security>());
        }

        var securities = new List<Security>();
        foreach (var row in response.GetRows() ?? [])
        {
            if (row is not null
                && row.TryGetValue(QuoteFields.full_code, out var value)
                && value.TryValueAsString(out var code)
                && !string.IsNullOrWhiteSpace(code))
            {
                var security = new Security(code);
                if (!Security.IsNullOrBad(security))
                {
                    securities.Add(security);
                }
            }
        }

        return securities.Count == 0
            ? (BoardProbeOutcome.EmptyBoard, securities)
            : (BoardProbeOutcome.HasData, securities);
    }
}

/// <summary>The text a board list shows for a read that brought no rows.</summary>
internal static class MarketBoardStateView
{
    public static string ResolveText(string subject, BoardProbeOutcome outcome) => outcome switch
    {
        BoardProbeOutcome.EmptyBoard => $"暂无{subject}数据",
        BoardProbeOutcome.Unavailable => "行情服务不可用",
        BoardProbeOutcome.TimedOut => $"{subject}数据请求超时，请稍后重试",
        BoardProbeOutcome.Failed => $"{subject}数据读取失败，请稍后重试",
        _ => string.Empty
    };
}

/// <summary>How a Hushenjing list page lays out its tables.</summary>
public enum HushenjingListLayout
{
    Single,
    Panorama,
    Rotation,
    SectorSplit,
    IpoSubscription,
    IpoSplit,
    Unavailable
}

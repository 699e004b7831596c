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

/// <summary>
/// A board list that explains an empty board: when the grid shows no rows, one page of the board
/// is probed and the outcome is shown as text over the grid. ResolveText gives the text a board
/// list shows for a read that brought no rows.
/// </summary>
internal sealed class MarketBoardStateView : Avalonia.Controls.UserControl, IDisposable
{
    private readonly MarketBoardView _view;
    private readonly Block _block;
    private readonly string _title;

    public MarketBoardStateView(Avalonia.Controls.Control gridWidget, Block block, string title)
    {
        _block = block;
        _title = title;
        _view = new MarketBoardView(gridWidget) { RetryMetadataAsync = ProbeAsync };
        Content = _view;
        // Each attach probes the board again; a running probe is joined, not repeated.
        AttachedToVisualTree += (_, _) => _ = _view.RefreshMetadataAsync();
    }

    private async Task ProbeAsync()
    {
        var (outcome, _) = await MarketBoardProbe.RunAsync(_block, 1, QuoteFields.full_code, SortOrder.Ascending);
        // A board with rows needs no explanation. The message shows only while the grid is empty.
        if (outcome != BoardProbeOutcome.HasData)
        {
            _view.SetUnavailableMessage(ResolveText(_title, outcome));
        }
    }

    public void Dispose() => _view.Dispose();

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

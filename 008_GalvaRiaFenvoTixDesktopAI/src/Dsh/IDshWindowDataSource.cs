using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Trade history and short-term market events for the quote windows.</summary>
internal interface IDshWindowDataSource
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> TradeHistoryAsync(Security security, int count,
        CancellationToken token);
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> ShortTermEventsAsync(int count,
        IReadOnlyList<int> dataTypes, CancellationToken token);
}

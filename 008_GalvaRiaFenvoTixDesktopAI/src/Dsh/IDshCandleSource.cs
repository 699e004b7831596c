using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Candle rows for one security, period and adjustment.</summary>
internal interface IDshCandleSource
{
    bool IsAvailable { get; }
    Task<IReadOnlyList<IReadOnlyDictionary<uint, object>>> RequestAsync(Security security, Period period,
        RightStatus adjustment, DshCandleRange range, IReadOnlyList<QuoteField> fields, CancellationToken token);
}

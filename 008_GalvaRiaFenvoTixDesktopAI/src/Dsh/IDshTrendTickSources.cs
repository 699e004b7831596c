using GalvaRia.Model;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>Intraday trend rows, one per time point.</summary>
internal interface IDshTrendSource
{
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RequestAsync(Security security, string date,
        IReadOnlyList<uint> fields, CancellationToken token);
}

/// <summary>Up to count tick-by-tick trades of one day.</summary>
internal interface IDshTickSource
{
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RequestAsync(Security security, string date,
        int count, IReadOnlyList<uint> fields, CancellationToken token);
}

/// <summary>Call-auction rows of today, and the opening or closing auction of a given day.</summary>
internal interface IDshAuctionSource
{
    Task<IReadOnlyList<IReadOnlyDictionary<string, object?>>> RequestAuctionAsync(Security security,
        IReadOnlyList<uint> fields, CancellationToken token);
    Task<DshAuctionSnapshot> QueryAuctionAsync(Security security, DateOnly date, bool closing,
        IReadOnlyList<uint> fields, CancellationToken token);
}

/*
 * Immutable record pairing a trade-day flag with rows of field-name-to-value dictionaries.
 */
namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal sealed record DshAuctionSnapshot(bool IsTradeDay, IReadOnlyList<IReadOnlyDictionary<string, object?>> Rows);

/*
 * Defines the empty request for listing watched contracts and the result holding items, total
 * count and quote status.
 */
namespace GalvaRia.Capabilities.WatchList;

/// <summary>列出当前自选合约及实时行情。</summary>
public sealed class ListWatchListCapabilityRequest
{
}

public sealed record ListWatchListCapabilityResult(
    IReadOnlyList<ListWatchListSecurityItem> Securities,
    int TotalCount,
    string QuoteStatus);

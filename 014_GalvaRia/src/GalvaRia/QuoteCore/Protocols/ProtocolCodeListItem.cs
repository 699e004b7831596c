namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// Code list entry.
/// </summary>
public sealed record ProtocolCodeListItem(
    string Market,
    string Code,
    string Name,
    string DisplayCode);

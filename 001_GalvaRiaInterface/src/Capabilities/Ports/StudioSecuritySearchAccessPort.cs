namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// Feature-owned security-search request. Provider symbol format stays inside adapters.
/// </summary>
public sealed record StudioSecuritySearchRequest(string Query, string AssetHint);

/// <summary>
/// Feature-owned security lookup candidate. Trade security shapes stop at adapters.
/// </summary>
public sealed record StudioSecurityCandidate(
    string Id,
    string Code,
    string Market,
    string DisplayName,
    string AssetClass,
    bool Exact);

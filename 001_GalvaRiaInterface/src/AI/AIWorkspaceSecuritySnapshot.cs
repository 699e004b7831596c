namespace GalvaRia.Interface.AI;

/// <summary>
/// The workspace's current security as the assistant sees it. Name, AssetClass and ExchangeCode
/// are null when unknown.
/// </summary>
public sealed class AIWorkspaceSecuritySnapshot
{
    public AIWorkspaceSecuritySnapshot(
        string displayName,
        string code,
        string market,
        string? name = null,
        string? assetClass = null,
        string? exchangeCode = null)
    {
        DisplayName = displayName;
        Code = code;
        Market = market;
        Name = name;
        AssetClass = assetClass;
        ExchangeCode = exchangeCode;
    }

    public string DisplayName { get; }

    public string Code { get; }

    public string Market { get; }

    public string? Name { get; }

    public string? AssetClass { get; }

    public string? ExchangeCode { get; }

    /// <summary>
    /// Market followed by code, the same text Security.ToString() gives.
    /// </summary>
    public string StableId => Market + Code;
}

/*
 * Value types naming a market, whose code comes from either its name or its numeric legacy ids,
 * and a security within a market.
 */
namespace GalvaRia.QuoteCore.Protocols;

public readonly record struct ProtocolMarketRef(
    string Name,
    int LegacyId,
    int ParentLegacyId,
    bool UsesUnifiedCodes)
{
    /// <summary>
    /// With unified codes the first three characters of Name are returned and parent is ignored, so
    /// Name must have at least three characters.
    /// </summary>
    internal string CodeText(bool parent = false)
        => UsesUnifiedCodes ? Name[..3] : (parent ? ParentLegacyId : LegacyId).ToString();

    internal string CodeValue => UsesUnifiedCodes ? Name : LegacyId.ToString();
}

public readonly record struct ProtocolSecurityRef(string Market, string Code);

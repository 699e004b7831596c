/*
 * Exposes shared lookup tables: security names, the V2 and V3 request-type catalogs forwarded from
 * the protocol catalog on each access, and field lookup by ID.
 */
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Metadata;

public static class Constants
{
    private static readonly Dictionary<Security, string> _securityNames;

    public static Dictionary<Security, string> SecurityNames => _securityNames;

    public static Dictionary<RequestTypeV2, RequestTypeV2Info> RequestTypeV2Dictionary =>
        QuoteCore.Metadata.ProtocolRequestTypeCatalog.RequestTypeV2Dictionary;

    public static Dictionary<RequestTypeV3, RequestTypeV3Info> RequestTypeV3Dictionary =>
        QuoteCore.Metadata.ProtocolRequestTypeCatalog.RequestTypeV3Dictionary;

    /// <summary>根据字段ID获取其完整字段信息</summary>
    /// <param name="id">字段ID</param>
    /// <param name="quote_field">字段对象</param>
    /// <returns>true 成功找到字段 false 未找到</returns>
    public static bool TryGetQuoteField(uint id, ref QuoteField quote_field) => DataModelConstants.KnownQuoteFields.TryGetValue(id, out quote_field);
}

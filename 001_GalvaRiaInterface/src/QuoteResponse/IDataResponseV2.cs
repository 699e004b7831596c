/*
 * The base response carries a bad flag and a settable timeout flag. The V2 form returns its
 * payload as rows, extra fields, changed fields per security, bytes, a string, a per-security map
 * or XML.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

public interface IDataResponse
{
    Boolean IsBad { get; }
    Boolean IsTimeOutResponse { get; set; }
}

public interface IDataResponseV2 : IDataResponse
{
    List<Dictionary<QuoteField, FieldValue>> GetRows();
    Dictionary<QuoteField, FieldValue> GetExtraFields();
    Dictionary<Security, List<QuoteField>> GetPushChanged();
    byte[] AsBytes();
    String AsString();
    Dictionary<Security, Dictionary<QuoteField, Object?>> AsSecurityDic();
    String ToXml();
}

/*
 * V2 reply contract built on IDataResponse. It offers rows and extra fields as dictionaries, the
 * fields a push changed per security, and byte, string, dictionary and XML forms.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义行情返回对象对外暴露的字段读取与序列化能力。
/// </summary>
public interface IDataResponseV2 : IDataResponse
{
    List<Dictionary<QuoteField, FieldValue>> GetRows();

    Dictionary<QuoteField, FieldValue> GetExtraFields();

    /// <summary>
    /// Maps each security to the list of fields reported as changed.
    /// </summary>
    Dictionary<Security, List<QuoteField>> GetPushChanged();

    // 将数据转换为字节数组
    byte[] AsBytes();

    //转换为字符串
    string AsString();

    // 将数据转换为可读的字典格式
    System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>> AsSecurityDic();

    // 将数据转换为XML格式的字符串
    string ToXml();
}

using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义 V3 协议返回对象对外暴露的表格读取与序列化能力。
/// </summary>
public interface IDataResponseV3 : IDataResponse
{
    /// <summary>
    /// Same row shape as in V2.
    /// </summary>
    List<Dictionary<QuoteField, FieldValue>> GetRows();

    /// <summary>
    /// 获取原始的 Table 数据
    /// </summary>
    /// <returns></returns>
    QuoteDataTable GetQuoteTable();

    // 将 Body 数据转换为字符串
    string AsBodyString();

    // 将所有 V3 数据转换为字符串
    string AsString();

    // 将数据转换为可读的字典格式
    System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>> AsSecurityDic();

    // 将嵌套结构转换为可读的字典格式
    System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<GalvaRia.Model.Security, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, object>>> AsNestSecurityDic(GalvaRia.Model.QuoteField outerKey);

    // 将数据转换为XML格式的字符串
    string ToXml();
}

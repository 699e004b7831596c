/*
 * K-line reply exposing rows as field dictionaries, a map from a FieldValue key to a row, and the
 * requesting period and security.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义 K 线返回数据的行集合、按时间索引集合与请求上下文。
/// </summary>
public interface ICandleReplyData
{
    /// <summary>
    /// Keyed by FieldValue, so lookups depend on how FieldValue implements equality and hashing.
    /// </summary>
    System.Collections.Generic.Dictionary<GalvaRia.Model.FieldValue, System.Collections.Generic.Dictionary<GalvaRia.Model.QuoteField, GalvaRia.Model.FieldValue>> TimeToDictionary { get; }

    List<Dictionary<QuoteField, FieldValue>> data { get; }

    /// <summary>
    /// 请求行情数据周期
    /// </summary>
    Period period { get; set; }

    Security RequestSecurity { get; set; }
}

/*
 * Realtime reply mapping each Security to its field values, which are stored as object.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义实时行情返回数据按证券索引的字段访问方式。
/// </summary>
public interface IRealTimeReplyData
{
    Dictionary<Security, Dictionary<QuoteField, object>> data { get; }
}

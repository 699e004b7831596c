/*
 * Futures watch reply nesting a string group key over securities and their object field values.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义期货监控辅助数据的证券分组访问方式。
/// </summary>
public interface IFutureWatchAssistDataV3
{
    Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>> data { get; }
}

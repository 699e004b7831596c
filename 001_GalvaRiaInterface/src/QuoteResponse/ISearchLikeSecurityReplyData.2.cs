/*
 * Search reply holding a plain list of Security values.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义相似证券搜索返回数据中的证券集合。
/// </summary>
public interface ISearchLikeSecurityReplyData
{
    List<Security> securities { get; }
}

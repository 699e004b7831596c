/*
 * Sorted result reply: a settable security list and a settable total count.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义排序结果返回数据中的证券集合与总数访问方式。
/// </summary>
public interface ISortedCollectionData
{
    List<Security> securities { get; set; }
    int total { get; set; }
}

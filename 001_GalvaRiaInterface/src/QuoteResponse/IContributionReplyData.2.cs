/*
 * Contribution reply exposing its rows as field-to-value dictionaries.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义贡献度返回数据的行列表访问方式。
/// </summary>
public interface IContributionReplyData
{
    List<Dictionary<QuoteField, FieldValue>> data { get; }
}

using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义 Level 2 逐笔委托返回数据中的行数据集合。
/// </summary>
public interface ILevel2OrderData
{
    /// <summary>
    /// Each row maps quote fields to values.
    /// </summary>
    List<Dictionary<QuoteField, FieldValue>> data { get; }
}

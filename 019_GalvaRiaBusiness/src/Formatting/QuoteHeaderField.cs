using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Business.Formatting;

/// <summary>
/// 表头单个指标的声明。
/// </summary>
/// <param name="Key">语言无关的稳定标识。</param>
/// <param name="Label">展示名称。</param>
/// <param name="Field">正式指标字段。</param>
/// <param name="Format">取值格式。</param>
/// <param name="Color">取值颜色。</param>
/// <param name="Source">实时报价缺失时的补充来源。</param>
/// <param name="FullRow">是否独占整行。</param>
/// <param name="RequiredPrice">指标生效所要求的实时价格;为 null 时无价格前提。</param>
/// <param name="AlternativeField">当前价缺失时允许套用的显式备用当前价。</param>
/// <param name="ReferenceField">显式参考价;实时当前价回退到该值时,本指标必须显示为空缺。</param>
public sealed record QuoteHeaderField(
    string Key,
    string Label,
    QuoteField Field,
    FieldValueFormat Format,
    FieldValueColor Color = FieldValueColor.plain,
    QuoteHeaderFieldSource Source = QuoteHeaderFieldSource.Realtime,
    bool FullRow = false,
    QuoteField? RequiredPrice = null,
    QuoteField? AlternativeField = null,
    QuoteField? ReferenceField = null);

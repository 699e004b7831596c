/*
 * Base for calculators: it stores the result field, the security's own fields that the result
 * needs, and related-security info added through RegestorReleatedCodeInfo. The getters hand back
 * these lists themselves, not copies.
 */
using GalvaRia.Model;

namespace GalvaRia.QuoteCenter.Calculators;

using System.Collections.Generic;


public class CalculatorBase
{
    public readonly QuoteField calc_field; // 结果字段
    readonly List<QuoteField> base_field = new List<QuoteField>(); //计算依赖字段
    List<CalculatorReleatedCodeInfo> Infos = new List<CalculatorReleatedCodeInfo>(); // 这个指标依赖其他证券的值。如果没有，应该是返回空

    public CalculatorBase(QuoteField field, ICollection<QuoteField> base_ids)
    {
        calc_field = field;
        base_field.AddRange(base_ids);
    }

    /// <summary>
    /// True only for a boxed double, NaN included; null and DBNull give false.
    /// </summary>
    public bool IsDouble(object value)
    {
        if (value != DBNull.Value && value != null && value is double)
            return true;
        return false;
    }

    public bool IsInt(object value)
    {
        if (value != null)
            if (value is int || value is Int64)
                return true;
        return false;
    }

    /// <summary>
    /// Appends without checking for duplicates.
    /// </summary>
    public void RegestorReleatedCodeInfo(CalculatorReleatedCodeInfo info)
    {
        Infos.Add(info);
    }

    public ICollection<CalculatorReleatedCodeInfo> GetReleatedCodeInfos()
    {
        return Infos;
    }

    public ICollection<QuoteField> GetCalculaterRequestIds()
    {
        return base_field;
    }
}

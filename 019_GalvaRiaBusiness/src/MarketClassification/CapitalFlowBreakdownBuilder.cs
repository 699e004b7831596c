/*
 * Builds a capital-flow breakdown from a dictionary of quote field values. Each category's inflow
 * and outflow is the sum of a numbered field and its P_-prefixed counterpart. The overall inflow
 * and outflow are the sums of the first two categories. The last category also takes whatever part
 * of the transaction amount the other categories leave unaccounted for. Fields is a fixed
 * read-only list that includes every field Build reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using static GalvaRia.ServiceBase.MarketData.QuoteFields;

namespace GalvaRia.Business.MarketClassification;

public static class CapitalFlowBreakdownBuilder
{
    public static IReadOnlyList<QuoteField> Fields { get; } = Array.AsReadOnly(new[]
    {
        full_code, transaction_amount,
        BIGBUYMONEY1, BIGSELLMONEY1, BIGBUYMONEY2, BIGSELLMONEY2,
        P_BIGBUYMONEY1, P_BIGSELLMONEY1, P_BIGBUYMONEY2, P_BIGSELLMONEY2,
        BIGBUYMONEY3, BIGSELLMONEY3, P_BIGBUYMONEY3, P_BIGSELLMONEY3,
        BIGBUYMONEY4, BIGSELLMONEY4
    });

    public static CapitalFlowBreakdown Build(IReadOnlyDictionary<QuoteField, object?> fields)
    {
        // Missing, null, non-finite and negative values all become null, so one bad field nulls
        // every sum built on it.
        double? Read(QuoteField field)
        {
            if (!fields.TryGetValue(field, out object? raw) || raw == null)
                return null;
            double value = new FieldValue(raw).ValueAsDouble();
            return !double.IsFinite(value) || value < 0 ? null : value;
        }

        double? Plus(double? left, double? right) => left.HasValue && right.HasValue ? left + right : null;
        double? total = Read(transaction_amount);
        double? largeIn = Plus(Read(BIGBUYMONEY1), Read(P_BIGBUYMONEY1));
        double? largeOut = Plus(Read(BIGSELLMONEY1), Read(P_BIGSELLMONEY1));
        double? totalIn = Plus(Read(BIGBUYMONEY2), Read(P_BIGBUYMONEY2));
        double? totalOut = Plus(Read(BIGSELLMONEY2), Read(P_BIGSELLMONEY2));
        double? mediumIn = Plus(Read(BIGBUYMONEY3), Read(P_BIGBUYMONEY3));
        double? mediumOut = Plus(Read(BIGSELLMONEY3), Read(P_BIGSELLMONEY3));
        double? superIn = Plus(totalIn, largeIn);
        double? superOut = Plus(totalOut, largeOut);
        // Adds to the active value the non-negative remainder of total after other and active. For
        // example, total 100, other 70 and active 10 give 10 + 20 = 30, while active 40 gives 40 +
        // 0 = 40.
        double? Small(double? active, double? other) => active.HasValue && other.HasValue && total.HasValue
            ? active.Value + Math.Max(0, total.Value - other.Value - active.Value)
            : null;
        // The net is null whenever either side is null, because nullable subtraction is lifted.
        return new CapitalFlowBreakdown(superIn, superOut, superIn - superOut, new[]
        {
            new CapitalFlowCategory("特大单", largeIn, largeOut),
            new CapitalFlowCategory("大单", totalIn, totalOut),
            new CapitalFlowCategory("中单", mediumIn, mediumOut),
            new CapitalFlowCategory("小单", Small(Read(BIGBUYMONEY4), Plus(superIn, mediumIn)), Small(Read(BIGSELLMONEY4), Plus(superOut, mediumOut)))
        });
    }
}

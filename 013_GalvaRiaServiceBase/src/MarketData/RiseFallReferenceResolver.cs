/*
 * Decides which rise/fall quote fields to show and which price a security's change is measured
 * against. A Security or Market is first mapped to a RiseFallReferenceStrategy by
 * GetDisplayStrategy, which reads the global RiseType.ShowRiseType mode. That strategy then picks
 * quote fields, either directly through GetRise*Field or through the candidate arrays. It can also
 * pick a reference price from previous close, previous settlement and open, where NaN marks a
 * missing price and fallbacks follow a fixed order. TryResolveDisplayField and ResolveDisplayField
 * rewrite the generic rise_percentage and rise_amount columns into strategy-specific fields, so
 * their results follow the global mode when it changes.
 */
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// 涨跌优先参考价解释器
/// <para>
/// 这是一个无状态的领域解释组件。
/// 输入：Security、市场、行情快照
/// 输出：参考价类型、字段解释结果、参考价结果
/// 不负责：配色、样式、布局、订阅生命周期
/// </para>
/// </summary>
public static class RiseFallReferenceResolver
{
    /// <summary>
    /// Each candidate array currently holds a single field. TryResolveField walks an array in order
    /// and takes the first usable value, so any entry appended later acts as a fallback behind the
    /// earlier ones.
    /// </summary>
    private static readonly QuoteField[] PreviousClosePercentFieldCandidates = new[]
    {
        QuoteFields.rise_percentage_byPreClose
    };

    private static readonly QuoteField[] SettlementPercentFieldCandidates = new[]
    {
        QuoteFields.futures_rise_percentage
    };

    private static readonly QuoteField[] OpenPercentFieldCandidates = new[]
    {
        QuoteFields.rise_percentage_byOpen
    };

    private static readonly QuoteField[] PreviousCloseAmountFieldCandidates = new[]
    {
        QuoteFields.rise_amount_byPreClose
    };

    private static readonly QuoteField[] SettlementAmountFieldCandidates = new[]
    {
        QuoteFields.futures_rise_amount
    };

    private static readonly QuoteField[] OpenAmountFieldCandidates = new[]
    {
        QuoteFields.rise_amount_byOpen
    };

    /// <summary>
    /// Eight fields: for amount and for percentage, the generic field plus its settlement,
    /// previous-close and open variants. GetRiseFallModeDisplayFields and
    /// AppendRiseFallModeDisplayFields hand them out in this order.
    /// </summary>
    private static readonly QuoteField[] RiseFallModeDisplayFields =
    {
        QuoteFields.rise_amount,
        QuoteFields.futures_rise_amount,
        QuoteFields.rise_amount_byPreClose,
        QuoteFields.rise_amount_byOpen,
        QuoteFields.rise_percentage,
        QuoteFields.futures_rise_percentage,
        QuoteFields.rise_percentage_byPreClose,
        QuoteFields.rise_percentage_byOpen
    };

    /// <summary>
    /// 根据 Security 解释当前应采用的参考价策略
    /// </summary>
    public static RiseFallReferenceStrategy GetDisplayStrategy(Security security)
    {
        // A null or bad security goes straight to previous close, without consulting the market or
        // the global mode.
        if (Security.IsNullOrBad(security))
            return RiseFallReferenceStrategy.PreviousCloseOnly;

        return GetDisplayStrategy(security.Market);
    }

    /// <summary>
    /// 根据市场解释当前应采用的参考价策略
    /// </summary>
    public static RiseFallReferenceStrategy GetDisplayStrategy(Market market)
    {
        // The mode comes from the global RiseType.ShowRiseType, so the same market can get a
        // different strategy after that property is set.
        return GetDisplayStrategy(market, RiseType.ShowRiseType);
    }

    public static RiseFallReferenceStrategy GetDisplayStrategy(Market market, RiseFallModeType mode)
    {
        // Non-home futures get SettlementPreferred whatever the mode is. This check runs before
        // the mode-driven branch below.
        if (market.IsNotHomeFutures())
            return RiseFallReferenceStrategy.SettlementPreferred;

        // Home futures, options and DIY arbitrage markets follow the mode. SettlementPrice maps to
        // SettlementPreferred, OpenPrice maps to OpenPreferred, and any other mode maps to
        // PreviousCloseOnly. This method never returns OpenOnly.
        if (market.IsHomeFutures() || market.IsOption() || market.IsDiyArbitrageMarket())
        {
            return mode switch
            {
                RiseFallModeType.SettlementPrice => RiseFallReferenceStrategy.SettlementPreferred,
                RiseFallModeType.OpenPrice => RiseFallReferenceStrategy.OpenPreferred,
                _ => RiseFallReferenceStrategy.PreviousCloseOnly
            };
        }

        // Every market not matched above measures against previous close only.
        return RiseFallReferenceStrategy.PreviousCloseOnly;
    }

    /// <summary>
    /// OpenOnly and OpenPreferred share the by-open field. PreviousCloseOnly and any unlisted
    /// strategy fall to the by-previous-close field. The generic rise_percentage is never returned
    /// here; GetDefaultRisePercentageField supplies it.
    /// </summary>
    public static QuoteField GetRisePercentageField(RiseFallReferenceStrategy strategy)
    {
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => QuoteFields.futures_rise_percentage,
            RiseFallReferenceStrategy.OpenOnly => QuoteFields.rise_percentage_byOpen,
            RiseFallReferenceStrategy.OpenPreferred => QuoteFields.rise_percentage_byOpen,
            _ => QuoteFields.rise_percentage_byPreClose
        };
    }

    /// <summary>
    /// Same mapping as GetRisePercentageField, applied to the amount fields.
    /// </summary>
    public static QuoteField GetRiseAmountField(RiseFallReferenceStrategy strategy)
    {
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => QuoteFields.futures_rise_amount,
            RiseFallReferenceStrategy.OpenOnly => QuoteFields.rise_amount_byOpen,
            RiseFallReferenceStrategy.OpenPreferred => QuoteFields.rise_amount_byOpen,
            _ => QuoteFields.rise_amount_byPreClose
        };
    }

    /// <summary>
    /// Goes from Security to strategy to field. A null or bad security therefore yields
    /// rise_percentage_byPreClose.
    /// </summary>
    public static QuoteField GetDisplayRisePercentageField(Security security)
    {
        return GetRisePercentageField(GetDisplayStrategy(security));
    }

    public static QuoteField GetDisplayRiseAmountField(Security security)
    {
        return GetRiseAmountField(GetDisplayStrategy(security));
    }

    /// <summary>
    /// The generic fields, returned regardless of strategy or mode.
    /// </summary>
    public static QuoteField GetDefaultRisePercentageField()
    {
        return QuoteFields.rise_percentage;
    }

    public static QuoteField GetDefaultRiseAmountField()
    {
        return QuoteFields.rise_amount;
    }

    /// <summary>
    /// 按策略选择最终参考价
    /// </summary>
    public static double GetReferencePrice(
        double previousClose,
        double previousSettlement,
        double openPrice,
        RiseFallReferenceStrategy strategy)
    {
        // Fallback chains are tried left to right. SettlementPreferred tries settlement, then
        // close. OpenOnly uses open alone. OpenPreferred tries open, settlement, then close. Every
        // other strategy uses close. Only NaN counts as missing, so a zero price is returned as a
        // valid reference. Example: OpenPreferred with open NaN, settlement 3520 and close 3500
        // returns 3520. If every price in the chain is NaN, the result is NaN.
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => GetFirstAvailablePrice(
                previousSettlement,
                previousClose),
            RiseFallReferenceStrategy.OpenOnly => GetFirstAvailablePrice(openPrice),
            RiseFallReferenceStrategy.OpenPreferred => GetFirstAvailablePrice(
                openPrice,
                previousSettlement,
                previousClose),
            _ => GetFirstAvailablePrice(previousClose)
        };
    }

    public static RiseFallReferenceKind GetReferenceKind(
        double previousClose,
        double previousSettlement,
        double openPrice,
        RiseFallReferenceStrategy strategy)
    {
        // Mirrors the chains in GetReferencePrice, reporting which price was picked rather than
        // its value. The two switches must stay in step. Unknown is returned when every price in
        // the chain is NaN.
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => GetFirstAvailableKind(
                previousSettlement,
                RiseFallReferenceKind.PreviousSettlement,
                previousClose,
                RiseFallReferenceKind.PreviousClose),
            RiseFallReferenceStrategy.OpenOnly => GetFirstAvailableKind(
                openPrice,
                RiseFallReferenceKind.Open),
            RiseFallReferenceStrategy.OpenPreferred => GetFirstAvailableKind(
                openPrice,
                RiseFallReferenceKind.Open,
                previousSettlement,
                RiseFallReferenceKind.PreviousSettlement,
                previousClose,
                RiseFallReferenceKind.PreviousClose),
            _ => GetFirstAvailableKind(
                previousClose,
                RiseFallReferenceKind.PreviousClose)
        };
    }

    /// <summary>
    /// Both dictionary overloads read prev_close, pre_settlement and open from the row and apply
    /// the security's current strategy.
    /// </summary>
    public static double GetDisplayReferencePrice(Security security, Dictionary<QuoteField, FieldValue> currentData)
    {
        return GetReferencePrice(currentData, GetDisplayStrategy(security));
    }

    public static double GetDisplayReferencePrice(Security security, Dictionary<QuoteField, object> currentData)
    {
        return GetReferencePrice(currentData, GetDisplayStrategy(security));
    }

    /// <summary>
    /// Takes the strategy from the market rather than from a security, so the IsNullOrBad fallback
    /// does not apply here.
    /// </summary>
    public static double GetDisplayReferencePrice(Market market, Model.Quote.QuoteInfo quoteInfo)
    {
        return GetReferencePrice(quoteInfo.PreClosePx, quoteInfo.PreSettlementPx, quoteInfo.OpenPrice, GetDisplayStrategy(market));
    }

    /// <summary>
    /// 从行情字段集合中解释当前应采用的参考价
    /// </summary>
    public static double GetReferencePrice(
        Dictionary<QuoteField, FieldValue> currentData,
        RiseFallReferenceStrategy strategy)
    {
        // A key absent from the row becomes NaN through GetFieldPrice, so it falls through to the
        // next price in the strategy's chain.
        return GetReferencePrice(
            GetFieldPrice(currentData, QuoteFields.prev_close),
            GetFieldPrice(currentData, QuoteFields.pre_settlement),
            GetFieldPrice(currentData, QuoteFields.open),
            strategy);
    }

    public static double GetReferencePrice(
        Dictionary<QuoteField, object> currentData,
        RiseFallReferenceStrategy strategy)
    {
        return GetReferencePrice(
            GetFieldPrice(currentData, QuoteFields.prev_close),
            GetFieldPrice(currentData, QuoteFields.pre_settlement),
            GetFieldPrice(currentData, QuoteFields.open),
            strategy);
    }

    /// <summary>
    /// 解析用户请求字段的可显示字段
    /// </summary>
    /// <param name="security">表格对应的 Security</param>
    /// <param name="field">用户列中保存的原始字段</param>
    /// <param name="fieldsData">当前行已经拿到的字段值</param>
    /// <param name="resolvedField">实际要显示的字段</param>
    /// <param name="resolvedValue">实际显示字段的值</param>
    /// <returns>true 表示按当前全局模式解析成功；false 表示当前值为空、非法或非涨跌字段，由调用方按原字段逻辑继续处理</returns>
    public static bool TryResolveDisplayField(
        Security security,
        QuoteField field,
        Dictionary<QuoteField, object> fieldsData,
        out QuoteField resolvedField,
        out object? resolvedValue)
    {
        // Only the generic rise_percentage and rise_amount are rewritten. This path does not
        // consult ShouldUseRiseFallMode, so a security in any other market still resolves to the
        // previous-close variant. Example: home futures with mode SettlementPrice rewrite
        // rise_percentage to futures_rise_percentage, provided that field holds a usable value.
        if (field.Equals(QuoteFields.rise_percentage))
        {
            return TryResolveField(
                GetDisplayRisePercentageFieldCandidates(GetDisplayStrategy(security)),
                fieldsData,
                out resolvedField,
                out resolvedValue);
        }

        if (field.Equals(QuoteFields.rise_amount))
        {
            return TryResolveField(
                GetDisplayRiseAmountFieldCandidates(GetDisplayStrategy(security)),
                fieldsData,
                out resolvedField,
                out resolvedValue);
        }

        // Any other field comes back unchanged, with a null value and false, leaving the caller to
        // use its own field logic.
        resolvedField = field;
        resolvedValue = null;
        return false;
    }

    /// <summary>
    /// 解析请求字段的真实显示字段，用于无法修改列绑定的场景
    /// </summary>
    /// <param name="security">表格对应的 Security</param>
    /// <param name="field">用户列中保存的原始字段</param>
    /// <returns>当前全局状态下应展示的真实字段</returns>
    public static QuoteField ResolveDisplayField(Security security, QuoteField field)
    {
        // Gated by ShouldUseRiseFallMode; outside those markets the generic field is kept.
        // Example: a home futures security under mode OpenPrice gets rise_percentage_byOpen, while
        // a DIY arbitrage security keeps rise_percentage even though its strategy would follow the
        // mode.
        if (field.Equals(QuoteFields.rise_percentage))
        {
            return ShouldUseRiseFallMode(security)
                ? GetDisplayRisePercentageField(security)
                : QuoteFields.rise_percentage;
        }

        if (field.Equals(QuoteFields.rise_amount))
        {
            return ShouldUseRiseFallMode(security)
                ? GetDisplayRiseAmountField(security)
                : QuoteFields.rise_amount;
        }

        return field;
    }

    /// <summary>
    /// Returns the shared static array, typed as a read-only list.
    /// </summary>
    public static IReadOnlyList<QuoteField> GetRiseFallModeDisplayFields()
    {
        return RiseFallModeDisplayFields;
    }

    /// <summary>
    /// 将全局涨跌模式表头追加到外部集合
    /// </summary>
    /// <param name="addField">外部集合的添加方法</param>
    public static void AppendRiseFallModeDisplayFields(Action<QuoteField> addField)
    {
        // Throws for a null callback before any field is added.
        System.ArgumentNullException.ThrowIfNull(addField);

        foreach (QuoteField field in RiseFallModeDisplayFields)
            addField(field);
    }

    /// <summary>
    /// True for non-home futures, home futures and options. DIY arbitrage markets are not included
    /// here, although GetDisplayStrategy gives them mode-driven strategies.
    /// </summary>
    public static bool ShouldUseRiseFallMode(Security security)
    {
        return !Security.IsNullOrBad(security)
            && (security.Market.IsNotHomeFutures()
                || security.Market.IsHomeFutures()
                || security.Market.IsOption());
    }

    /// <summary>
    /// Recognises the generic field and its three reference-specific variants.
    /// </summary>
    public static bool IsRisePercentageField(QuoteField field)
    {
        return field.Equals(QuoteFields.rise_percentage)
            || field.Equals(QuoteFields.rise_percentage_byPreClose)
            || field.Equals(QuoteFields.rise_percentage_byOpen)
            || field.Equals(QuoteFields.futures_rise_percentage);
    }

    public static bool IsRiseAmountField(QuoteField field)
    {
        return field.Equals(QuoteFields.rise_amount)
            || field.Equals(QuoteFields.rise_amount_byPreClose)
            || field.Equals(QuoteFields.rise_amount_byOpen)
            || field.Equals(QuoteFields.futures_rise_amount);
    }

    /// <summary>
    /// SettlementPreferred and OpenPreferred have their own candidates; every other strategy uses
    /// the previous-close candidates.
    /// </summary>
    private static QuoteField[] GetDisplayRisePercentageFieldCandidates(RiseFallReferenceStrategy strategy)
    {
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => SettlementPercentFieldCandidates,
            RiseFallReferenceStrategy.OpenPreferred => OpenPercentFieldCandidates,
            _ => PreviousClosePercentFieldCandidates
        };
    }

    private static QuoteField[] GetDisplayRiseAmountFieldCandidates(RiseFallReferenceStrategy strategy)
    {
        return strategy switch
        {
            RiseFallReferenceStrategy.SettlementPreferred => SettlementAmountFieldCandidates,
            RiseFallReferenceStrategy.OpenPreferred => OpenAmountFieldCandidates,
            _ => PreviousCloseAmountFieldCandidates
        };
    }

    /// <summary>
    /// Candidates are tried in order, skipping keys missing from the row and values HasUsableValue
    /// rejects. The first hit wins. On failure resolvedField is set to null despite its
    /// non-nullable type, so callers must check the return value before using it.
    /// </summary>
    private static bool TryResolveField(
        QuoteField[] candidates,
        Dictionary<QuoteField, object> fieldsData,
        out QuoteField resolvedField,
        out object? resolvedValue)
    {
        for (int i = 0; i < candidates.Length; i++)
        {
            QuoteField candidate = candidates[i];
            if (!fieldsData.TryGetValue(candidate, out object? value))
                continue;

            if (!HasUsableValue(value))
                continue;

            resolvedField = candidate;
            resolvedValue = value;
            return true;
        }

        resolvedField = null!;
        resolvedValue = null;
        return false;
    }

    /// <summary>
    /// A value is usable only if it is non-null, not IsBad, and its string form is neither "--" nor
    /// empty.
    /// </summary>
    private static bool HasUsableValue(object? value)
    {
        if (value == null || value.IsBad())
            return false;

        string text = value.ValueAsString();
        return text != "--" && text != string.Empty;
    }

    /// <summary>
    /// A missing key yields NaN, which the GetFirstAvailable* helpers treat as absent. A present
    /// value is converted through ValueAsDouble.
    /// </summary>
    private static double GetFieldPrice(Dictionary<QuoteField, FieldValue> currentData, QuoteField field)
    {
        if (!currentData.TryGetValue(field, out FieldValue value))
            return double.NaN;

        return value.ValueAsDouble();
    }

    private static double GetFieldPrice(Dictionary<QuoteField, object> currentData, QuoteField field)
    {
        if (!currentData.TryGetValue(field, out object? value))
            return double.NaN;

        return value.ValueAsDouble();
    }

    /// <summary>
    /// Each GetFirstAvailableKind overload checks its first price and otherwise hands the remaining
    /// pairs to the overload with one fewer pair. The one-pair version ends the chain with Unknown.
    /// </summary>
    private static RiseFallReferenceKind GetFirstAvailableKind(double first, RiseFallReferenceKind firstKind)
    {
        return !double.IsNaN(first) ? firstKind : RiseFallReferenceKind.Unknown;
    }

    private static RiseFallReferenceKind GetFirstAvailableKind(
        double first,
        RiseFallReferenceKind firstKind,
        double second,
        RiseFallReferenceKind secondKind)
    {
        return !double.IsNaN(first) ? firstKind : GetFirstAvailableKind(second, secondKind);
    }

    private static RiseFallReferenceKind GetFirstAvailableKind(
        double first,
        RiseFallReferenceKind firstKind,
        double second,
        RiseFallReferenceKind secondKind,
        double third,
        RiseFallReferenceKind thirdKind)
    {
        return !double.IsNaN(first) ? firstKind : GetFirstAvailableKind(second, secondKind, third, thirdKind);
    }

    /// <summary>
    /// End of the price chain: returns the price if it is not NaN, and NaN otherwise.
    /// </summary>
    private static double GetFirstAvailablePrice(double first)
    {
        return !double.IsNaN(first) ? first : double.NaN;
    }

    private static double GetFirstAvailablePrice(double first, double second)
    {
        return !double.IsNaN(first) ? first : GetFirstAvailablePrice(second);
    }

    private static double GetFirstAvailablePrice(double first, double second, double third)
    {
        return !double.IsNaN(first) ? first : GetFirstAvailablePrice(second, third);
    }
}

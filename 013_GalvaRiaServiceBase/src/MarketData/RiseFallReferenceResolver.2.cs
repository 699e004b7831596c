/*
 * Decides which reference price a security's rise and fall figures are measured from: previous
 * close, previous settlement or open. It then maps that choice onto quote fields and prices.
 * GetDisplayStrategy picks a RiseFallReferenceStrategy from the market, and for markets passing
 * IsHomeFutures, IsOption or IsDiyArbitrageMarket it also reads the shared RiseType.ShowRiseType
 * setting; the field, candidate and price helpers all switch on that strategy. Prices missing from
 * a data dictionary become NaN, and GetFirstAvailablePrice falls through them in preference order,
 * so a NaN result means no candidate price was available. Generic rise_percentage and rise_amount
 * requests are swapped for the strategy's specific field.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.Model.Models;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class RiseFallReferenceResolver
    {
        /// <summary>
        /// TryResolveField scans each candidate array in order and takes the first field holding a
        /// usable value. Every array here has one entry, so adding a fallback field means appending
        /// it after the preferred one.
        /// </summary>
        private static readonly QuoteField[] PreviousClosePercentFieldCandidates =
        [
            QuoteFields.rise_percentage_byPreClose
        ];

        private static readonly QuoteField[] SettlementPercentFieldCandidates =
        [
            QuoteFields.futures_rise_percentage
        ];

        private static readonly QuoteField[] OpenPercentFieldCandidates =
        [
            QuoteFields.rise_percentage_byOpen
        ];

        private static readonly QuoteField[] PreviousCloseAmountFieldCandidates =
        [
            QuoteFields.rise_amount_byPreClose
        ];

        private static readonly QuoteField[] SettlementAmountFieldCandidates =
        [
            QuoteFields.futures_rise_amount
        ];

        private static readonly QuoteField[] OpenAmountFieldCandidates =
        [
            QuoteFields.rise_amount_byOpen
        ];

        /// <summary>
        /// Lists the two generic fields and all six reference-specific variants, amounts first,
        /// then percentages. GetRiseFallModeDisplayFields and AppendRiseFallModeDisplayFields both
        /// expose exactly this order.
        /// </summary>
        private static readonly QuoteField[] RiseFallModeDisplayFields =
        [
            QuoteFields.rise_amount,
            QuoteFields.futures_rise_amount,
            QuoteFields.rise_amount_byPreClose,
            QuoteFields.rise_amount_byOpen,
            QuoteFields.rise_percentage,
            QuoteFields.futures_rise_percentage,
            QuoteFields.rise_percentage_byPreClose,
            QuoteFields.rise_percentage_byOpen
        ];

        public static RiseFallReferenceStrategy GetDisplayStrategy(Security security)
        {
            // A null or bad security cannot supply a market, so it falls back to the plain
            // previous-close reference.
            if (Security.IsNullOrBad(security))
                return RiseFallReferenceStrategy.PreviousCloseOnly;

            return GetDisplayStrategy(security.Market);
        }

        public static RiseFallReferenceStrategy GetDisplayStrategy(Market market)
        {
            // Reads the process-wide RiseType.ShowRiseType on every call, so changing that setting
            // changes the result of later calls.
            return GetDisplayStrategy(market, RiseType.ShowRiseType);
        }

        public static RiseFallReferenceStrategy GetDisplayStrategy(Market market, RiseFallModeType mode)
        {
            // Markets passing IsNotHomeFutures use settlement first whatever the mode; the mode
            // only matters in the branch below.
            if (market.IsNotHomeFutures())
                return RiseFallReferenceStrategy.SettlementPreferred;

            if (market.IsHomeFutures() || market.IsOption() || market.IsDiyArbitrageMarket())
            {
                // Any mode other than settlement or open keeps the previous-close reference.
                return mode switch
                {
                    RiseFallModeType.RiseModeSettlement => RiseFallReferenceStrategy.SettlementPreferred,
                    RiseFallModeType.RiseModeOpen => RiseFallReferenceStrategy.OpenPreferred,
                    _ => RiseFallReferenceStrategy.PreviousCloseOnly
                };
            }

            // Any other market ignores the mode and uses previous close.
            return RiseFallReferenceStrategy.PreviousCloseOnly;
        }

        public static QuoteField GetRisePercentageField(RiseFallReferenceStrategy strategy)
        {
            // OpenOnly and OpenPreferred share the by-open field; PreviousCloseOnly and any
            // unlisted strategy fall to the by-previous-close field.
            return strategy switch
            {
                RiseFallReferenceStrategy.SettlementPreferred => QuoteFields.futures_rise_percentage,
                RiseFallReferenceStrategy.OpenOnly => QuoteFields.rise_percentage_byOpen,
                RiseFallReferenceStrategy.OpenPreferred => QuoteFields.rise_percentage_byOpen,
                _ => QuoteFields.rise_percentage_byPreClose
            };
        }

        public static QuoteField GetRiseAmountField(RiseFallReferenceStrategy strategy)
        {
            // Mirrors GetRisePercentageField case for case, so the amount and percentage chosen
            // for one strategy always share a reference.
            return strategy switch
            {
                RiseFallReferenceStrategy.SettlementPreferred => QuoteFields.futures_rise_amount,
                RiseFallReferenceStrategy.OpenOnly => QuoteFields.rise_amount_byOpen,
                RiseFallReferenceStrategy.OpenPreferred => QuoteFields.rise_amount_byOpen,
                _ => QuoteFields.rise_amount_byPreClose
            };
        }

        public static QuoteField GetDisplayRisePercentageField(Security security)
        {
            return GetRisePercentageField(GetDisplayStrategy(security));
        }

        public static QuoteField GetDisplayRiseAmountField(Security security)
        {
            return GetRiseAmountField(GetDisplayStrategy(security));
        }

        public static QuoteField GetDefaultRisePercentageField()
        {
            // Returns the generic field with no reference chosen, the same one ResolveDisplayField
            // keeps when ShouldUseRiseFallMode is false.
            return QuoteFields.rise_percentage;
        }

        public static QuoteField GetDefaultRiseAmountField()
        {
            return QuoteFields.rise_amount;
        }

        public static double GetReferencePrice(double previousClose, double previousSettlement, double openPrice, RiseFallReferenceStrategy strategy)
        {
            // Preference order per strategy: settlement then close; open only; open then
            // settlement then close; otherwise close only. Example: OpenPreferred with open NaN,
            // settlement 3500 and close 3480 returns 3500, and if all three are NaN the result is
            // NaN.
            return strategy switch
            {
                RiseFallReferenceStrategy.SettlementPreferred => GetFirstAvailablePrice(previousSettlement, previousClose),
                RiseFallReferenceStrategy.OpenOnly => GetFirstAvailablePrice(openPrice),
                RiseFallReferenceStrategy.OpenPreferred => GetFirstAvailablePrice(openPrice, previousSettlement, previousClose),
                _ => GetFirstAvailablePrice(previousClose)
            };
        }

        public static double GetDisplayReferencePrice(Security security, Dictionary<QuoteField, FieldValue> currentData)
        {
            return GetReferencePrice(currentData, GetDisplayStrategy(security));
        }

        public static double GetDisplayReferencePrice(Security security, Dictionary<QuoteField, object> currentData)
        {
            return GetReferencePrice(currentData, GetDisplayStrategy(security));
        }

        public static double GetDisplayReferencePrice(Market market, GalvaRia.Model.Quote.QuoteInfo quoteInfo)
        {
            // Reads the three prices straight from the quote info instead of a field dictionary.
            // The strategy comes from the market overload, so it follows RiseType.ShowRiseType.
            return GetReferencePrice(
                quoteInfo.PreClosePx,
                quoteInfo.PreSettlementPx,
                quoteInfo.OpenPrice,
                GetDisplayStrategy(market));
        }

        public static double GetReferencePrice(Dictionary<QuoteField, FieldValue> currentData, RiseFallReferenceStrategy strategy)
        {
            // Absent fields become NaN through GetFieldPrice, which lets GetReferencePrice skip
            // them. All three prices are looked up even when the strategy uses only one.
            var previousClose = GetFieldPrice(currentData, QuoteFields.prev_close);
            var previousSettlement = GetFieldPrice(currentData, QuoteFields.pre_settlement);
            var openPrice = GetFieldPrice(currentData, QuoteFields.open);
            return GetReferencePrice(previousClose, previousSettlement, openPrice, strategy);
        }

        public static double GetReferencePrice(Dictionary<QuoteField, object> currentData, RiseFallReferenceStrategy strategy)
        {
            var previousClose = GetFieldPrice(currentData, QuoteFields.prev_close);
            var previousSettlement = GetFieldPrice(currentData, QuoteFields.pre_settlement);
            var openPrice = GetFieldPrice(currentData, QuoteFields.open);
            return GetReferencePrice(previousClose, previousSettlement, openPrice, strategy);
        }

        public static bool TryResolveDisplayField(
            Security security,
            QuoteField field,
            Dictionary<QuoteField, object> fieldsData,
            out QuoteField resolvedField,
            out object resolvedValue)
        {
            // Only the two generic fields are rewritten. When no candidate has a usable value,
            // resolvedField comes back null from TryResolveField, not as the requested field.
            if (field.Equals(QuoteFields.rise_percentage))
            {
                return TryResolveField(GetDisplayRisePercentageFieldCandidates(GetDisplayStrategy(security)), fieldsData, out resolvedField, out resolvedValue);
            }

            if (field.Equals(QuoteFields.rise_amount))
            {
                return TryResolveField(GetDisplayRiseAmountFieldCandidates(GetDisplayStrategy(security)), fieldsData, out resolvedField, out resolvedValue);
            }

            // Any other field comes back unchanged with a false result and no value, so false here
            // does not mean the field is absent from fieldsData.
            resolvedField = field;
            resolvedValue = null;
            return false;
        }

        public static QuoteField ResolveDisplayField(Security security, QuoteField field)
        {
            // Unlike TryResolveDisplayField, this looks at no data. It swaps the generic field
            // only when ShouldUseRiseFallMode holds and otherwise keeps the generic field.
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

        public static IReadOnlyList<QuoteField> GetRiseFallModeDisplayFields()
        {
            return RiseFallModeDisplayFields;
        }

        public static void AppendRiseFallModeDisplayFields(Action<QuoteField> addField)
        {
            // A null callback throws ArgumentNullException before any field is passed. Otherwise
            // the callback runs once per field, in array order, with no duplicate filtering.
            ArgumentNullException.ThrowIfNull(addField);
            foreach (var displayField in RiseFallModeDisplayFields)
            {
                addField(displayField);
            }
        }

        public static bool ShouldUseRiseFallMode(Security security)
        {
            // True only for a good security whose market passes IsNotHomeFutures, IsHomeFutures or
            // IsOption. A null or bad security short-circuits to false before Market is read.
            return !Security.IsNullOrBad(security) &&
                   (security.Market.IsNotHomeFutures() || security.Market.IsHomeFutures() || security.Market.IsOption());
        }

        public static bool IsRisePercentageField(QuoteField field)
        {
            return field.Equals(QuoteFields.rise_percentage) ||
                   field.Equals(QuoteFields.rise_percentage_byPreClose) ||
                   field.Equals(QuoteFields.rise_percentage_byOpen) ||
                   field.Equals(QuoteFields.futures_rise_percentage);
        }

        public static bool IsRiseAmountField(QuoteField field)
        {
            return field.Equals(QuoteFields.rise_amount) ||
                   field.Equals(QuoteFields.rise_amount_byPreClose) ||
                   field.Equals(QuoteFields.rise_amount_byOpen) ||
                   field.Equals(QuoteFields.futures_rise_amount);
        }

        private static QuoteField[] GetDisplayRisePercentageFieldCandidates(RiseFallReferenceStrategy strategy)
        {
            // SettlementPreferred and OpenPreferred have their own arrays; every other strategy
            // uses the previous-close array.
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

        private static bool TryResolveField(
            QuoteField[] candidates,
            Dictionary<QuoteField, object> fieldsData,
            out QuoteField resolvedField,
            out object resolvedValue)
        {
            foreach (var candidate in candidates)
            {
                // A key that is present but holds an unusable value does not stop the scan; the
                // next candidate is tried.
                if (fieldsData.TryGetValue(candidate, out var value) && HasUsableValue(value))
                {
                    resolvedField = candidate;
                    resolvedValue = value;
                    return true;
                }
            }

            // No candidate had a usable value, so both outputs are null.
            resolvedField = null;
            resolvedValue = null;
            return false;
        }

        private static bool HasUsableValue(object value)
        {
            // Null values, values flagged by IsBad, and values whose text is empty or the
            // placeholder "--" are all treated as missing.
            if (value == null || value.IsBad())
                return false;

            var text = value.ValueAsString();
            return text != "--" && text != string.Empty;
        }

        private static double GetFieldPrice(Dictionary<QuoteField, FieldValue> currentData, QuoteField field)
        {
            // A missing key yields NaN, so GetFirstAvailablePrice treats the price as unavailable;
            // a present value is converted by ValueAsDouble as it stands.
            return currentData.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
        }

        private static double GetFieldPrice(Dictionary<QuoteField, object> currentData, QuoteField field)
        {
            return currentData.TryGetValue(field, out var value) ? value.ValueAsDouble() : double.NaN;
        }

        /// <summary>
        /// Returns its input either way and ends the chain used by the longer overloads.
        /// </summary>
        private static double GetFirstAvailablePrice(double first)
        {
            return !double.IsNaN(first) ? first : double.NaN;
        }

        private static double GetFirstAvailablePrice(double first, double second)
        {
            return !double.IsNaN(first) ? first : GetFirstAvailablePrice(second);
        }

        /// <summary>
        /// Checks arguments left to right and returns the first one that is not NaN. For example,
        /// (NaN, NaN, 10) gives 10, and all NaN gives NaN.
        /// </summary>
        private static double GetFirstAvailablePrice(double first, double second, double third)
        {
            return !double.IsNaN(first) ? first : GetFirstAvailablePrice(second, third);
        }
    }
}

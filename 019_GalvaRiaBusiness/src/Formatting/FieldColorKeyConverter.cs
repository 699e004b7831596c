/*
 * Maps a quote cell to the resource key of the brush its text should be drawn with, so callers can
 * look the brush up dynamically. Convert is the entry point: it falls back to the secondary-text
 * key for placeholder display text, missing fields or empty values, then picks a key from the
 * cell's color type. That key is either fixed, found by comparing against a reference price or
 * zero, or set by a field-specific rule. Security name and code colors come first from a
 * quote-mark color mark and then from watch-list membership. Both services are fetched lazily from
 * the service locator and cached in static fields; if one cannot be resolved its checks are
 * skipped and the caller's flag decides.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Interface.QuoteMark;
using GalvaRia.Interface.WatchList;
using GalvaRia.Model;
using GalvaRia.Model.Note;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Business.CodeDecimal;

namespace GalvaRia.Business.Formatting {
    /// <summary>
    /// 字段颜色键转换器
    /// </summary>
    public static class FieldColorKeyConverter
    {
        /// <summary>
        /// Fallback key returned whenever a value is missing, empty or not comparable; it is also
        /// the key for the plain color type.
        /// </summary>
        private const string DefaultBrushKey = "Brush.TextSecondary";

        /// <summary>
        /// Cached service instances stay null until a lookup succeeds, so a failed lookup is tried
        /// again on the next call.
        /// </summary>
        private static Interface.QuoteMark.IQuoteMarkService? _quoteMarkService;
        private static Interface.WatchList.IWatchListService? _watchListService;

        private static Interface.QuoteMark.IQuoteMarkService? ResolveQuoteMarkService()
        {
            if (_quoteMarkService is not null)
                return _quoteMarkService;

            // An InvalidOperationException from the locator is treated as the service not being
            // available: null is returned and nothing is cached.
            try
            {
                _quoteMarkService = ServiceLocator.GetService<Interface.QuoteMark.IQuoteMarkService>();
                return _quoteMarkService;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Same lazy lookup and caching as the quote-mark resolver, applied to the watch-list
        /// service.
        /// </summary>
        private static Interface.WatchList.IWatchListService? ResolveWatchListService()
        {
            if (_watchListService is not null)
                return _watchListService;

            try
            {
                _watchListService = ServiceLocator.GetService<Interface.WatchList.IWatchListService>();
                return _watchListService;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }
        /// <summary>
        /// 根据字段值的单元格颜色信息返回画笔键值
        /// </summary>
        /// <param name="security">证券信息</param>
        /// <param name="id">字段ID</param>
        /// <param name="fieldsData">字段数据字典</param>
        /// <param name="cellColor">单元格颜色类型</param>
        /// <returns>画笔键值字符串，用于动态资源查找</returns>
        public static string Convert(Security security, QuoteField id,
            Dictionary<QuoteField, object>? fieldsData, FieldValueColor cellColor,
            string? displayText = null, bool isWatchListSource = false)
        {
            // Placeholder text (null, empty or "--") is checked before any lookup, so a cell
            // already shown as empty always gets the default key.
            if (FieldTextConverter.IsPlaceholderText(displayText))
            {
                return DefaultBrushKey;
            }

            // 1. 获取字段值
            object? fieldValue;
            // When the resolver maps the requested field to another display field, both the id and
            // the value are replaced, so the color follows the value actually displayed; otherwise
            // the value is read from the dictionary under the original id.
            if (fieldsData is not null
                && GalvaRia.ServiceBase.MarketData.RiseFallReferenceResolver.TryResolveDisplayField(security, id, fieldsData, out var resolvedField, out var resolvedFieldValue))
            {
                id = resolvedField;
                fieldValue = resolvedFieldValue;
            }
            else if (fieldsData is null || !fieldsData.TryGetValue(id, out fieldValue))
            {
                return DefaultBrushKey;
            }

            // 2. 检查数据是否为空
            if (IsEmptyFieldValue(fieldValue))
            {
                return DefaultBrushKey;
            }

            // 3. 标准单色
            if (cellColor == FieldValueColor.code_name)
            {
                // The name color ignores the field value itself and depends only on the security
                // and the watch-list flag.
                return ResolveSecurityNameBrushKey(security, isWatchListSource);
            }

            if (IsSingleColor(cellColor))
            {
                return GetSingleBrushKey(cellColor);
            }

            // 4. 根据单元格颜色类型返回画笔键值
            return cellColor switch
            {
                FieldValueColor.rise_fall_by_preclose => GetReferenceBrushKey(security, id, fieldValue, fieldsData),
                FieldValueColor.rise_fall_by_zero => GetZeroBasedBrushKey(fieldValue.ValueAsDouble()),
                FieldValueColor.custom => GetCustomBrushKey(id, fieldsData),
                _ => DefaultBrushKey
            };
        }

        /// <summary>
        /// Lists the color types whose key does not depend on the value; it must stay in step with
        /// the cases in GetSingleBrushKey.
        /// </summary>
        private static bool IsSingleColor(FieldValueColor cellColor)
        {
            return cellColor == FieldValueColor.plain
                || cellColor == FieldValueColor.macro
                || cellColor == FieldValueColor.rise
                || cellColor == FieldValueColor.fall
                || cellColor == FieldValueColor.white
                || cellColor == FieldValueColor.notify;
        }

        private static string GetSingleBrushKey(FieldValueColor cellColor)
        {
            return cellColor switch
            {
                FieldValueColor.plain => DefaultBrushKey,
                FieldValueColor.macro => "Brush.DataFieldValue",
                FieldValueColor.rise => "Brush.DataRise",
                FieldValueColor.fall => "Brush.DataFall",
                FieldValueColor.white => "Brush.TextPrimary",
                FieldValueColor.notify => "Brush.TextPrimary",
                _ => DefaultBrushKey
            };
        }

        /// <summary>
        /// Watch-list sources get the self-security key and everything else gets the ordinary
        /// security-name key.
        /// </summary>
        public static string ResolveSecurityCodeBrushKey(bool isWatchListSource)
        {
            return isWatchListSource ? "Brush.SelfSecurityName" : "Brush.SecurityName";
        }

        /// <summary>
        /// A valid security found in the loaded watch-list snapshot gets the self-security key even
        /// when the caller did not flag a watch-list source.
        /// </summary>
        public static string ResolveSecurityCodeBrushKey(Security? security, bool isWatchListSource)
        {
            if (!Security.IsNullOrBad(security) && ResolveWatchListService()?.ContainsInLoadedSnapshot(security) == true)
            {
                return "Brush.SelfSecurityName";
            }

            return ResolveSecurityCodeBrushKey(isWatchListSource);
        }

        /// <summary>
        /// Precedence is a non-negative color mark from the quote-mark service, then watch-list
        /// membership, then the code rule; a missing service yields -1 and so skips the mark.
        /// </summary>
        public static string ResolveSecurityNameBrushKey(Security? security, bool isWatchListSource)
        {
            if (!Security.IsNullOrBad(security))
            {
                int colorMark = ResolveQuoteMarkService()?.GetColorMark(security) ?? -1;
                if (colorMark >= 0)
                {
                    return GalvaRia.Business.QuoteMark.ColorMarkHelper.GetBrushKey(colorMark);
                }

                if (ResolveWatchListService()?.ContainsInLoadedSnapshot(security) == true)
                {
                    return "Brush.SelfSecurityName";
                }
            }

            return ResolveSecurityCodeBrushKey(security, isWatchListSource);
        }

        /// <summary>
        /// Example: with reference 10.00, a value of 10.50 gives the rise key, 9.80 the fall key
        /// and 10.00 the unchanged key.
        /// </summary>
        private static string GetReferenceBrushKey(Security security, QuoteField field, object fieldValue, Dictionary<QuoteField, object>? fieldsData)
        {
            var referencePrice = GalvaRia.ServiceBase.MarketData.RiseFallReferenceResolver.GetDisplayReferencePrice(security, fieldsData);
            var currentValue = fieldValue.ValueAsDouble();

            if (!double.IsFinite(referencePrice) || !double.IsFinite(currentValue))
            {
                return DefaultBrushKey;
            }

            // A zero order-book price returns the default key, so an empty bid or ask level is not
            // colored as a fall.
            if (FieldTextConverter.IsPriceField(field) && currentValue == 0d)
            {
                return DefaultBrushKey;
            }

            if (currentValue == referencePrice) return "Brush.DataUnchanged";
            return currentValue > referencePrice ? "Brush.DataRise" : "Brush.DataFall";
        }

        /// <summary>
        /// NaN and exact zero both get the default key, while infinities still count as rise or
        /// fall.
        /// </summary>
        private static string GetZeroBasedBrushKey(double currentValue)
        {
            if (currentValue == 0 || double.IsNaN(currentValue))
            {
                return DefaultBrushKey;
            }

            return currentValue > 0 ? "Brush.DataRise" : "Brush.DataFall";
        }

        /// <summary>
        /// Only the open/close position and latest transaction volume fields use volclass: 1 gives
        /// the fall key, 5 the rise key, and other values the primary text key; other fields, or a
        /// missing volclass entry, get the default key.
        /// </summary>
        private static string GetCustomBrushKey(QuoteField field, Dictionary<QuoteField, object>? fieldsData)
        {
            if ((field.Equals(QuoteFields.open_close_position) || field.Equals(QuoteFields.latest_transaction_volume))
                && fieldsData.TryGetValue(QuoteFields.volclass, out var volclassValue))
            {
                return volclassValue.ValueAsInt32() switch
                {
                    1 => "Brush.DataFall",// 开仓 绿色
                    5 => "Brush.DataRise",// 平仓 红色
                    _ => "Brush.TextPrimary"
                };
            }

            return DefaultBrushKey;
        }

        /// <summary>
        /// A value counts as empty when IsBad reports it or when its string form is a placeholder.
        /// </summary>
        private static bool IsEmptyFieldValue(object? fieldValue)
        {
            return fieldValue.IsBad() || FieldTextConverter.IsPlaceholderText(fieldValue.ValueAsString());
        }



    }
}

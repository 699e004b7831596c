/*
 * Turns raw quote field values into display text according to a cell format. The object-based
 * Convert overload is the hub: it lets the rise/fall reference resolver swap in a different
 * display field and returns the raw string for bad or placeholder values. That shortcut is skipped
 * for the few formats that render their own placeholder; otherwise it dispatches to one formatter
 * per format. The string overload boxes its value, and the dictionary overload reads the value
 * first, returning "--" when it is absent or DBNull. Number formatters scale large magnitudes into
 * ten-thousand or hundred-million units, and a fixed set of order-book price fields is treated
 * specially when zero.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using System;
using System.Collections.Generic;

namespace GalvaRia.Business.Formatting {
    /// <summary>
    /// 字段文本转换器
    /// </summary>
    public static class FieldTextConverter
    {
        private const string Wan = "万";
        private const string Yi = "亿";
        /// <summary>
        /// Ids of buy_in, buy_out and the bid and ask price levels 1 to 10; lookup is by FieldID,
        /// so any QuoteField carrying the same id matches.
        /// </summary>
        private static readonly HashSet<uint> PriceFieldIds = new()
        {
            QuoteFields.buy_in.FieldID,
            QuoteFields.buy_out.FieldID,
            QuoteFields.bid_price_1.FieldID,
            QuoteFields.bid_price_2.FieldID,
            QuoteFields.bid_price_3.FieldID,
            QuoteFields.bid_price_4.FieldID,
            QuoteFields.bid_price_5.FieldID,
            QuoteFields.bid_price_6.FieldID,
            QuoteFields.bid_price_7.FieldID,
            QuoteFields.bid_price_8.FieldID,
            QuoteFields.bid_price_9.FieldID,
            QuoteFields.bid_price_10.FieldID,
            QuoteFields.ask_price_1.FieldID,
            QuoteFields.ask_price_2.FieldID,
            QuoteFields.ask_price_3.FieldID,
            QuoteFields.ask_price_4.FieldID,
            QuoteFields.ask_price_5.FieldID,
            QuoteFields.ask_price_6.FieldID,
            QuoteFields.ask_price_7.FieldID,
            QuoteFields.ask_price_8.FieldID,
            QuoteFields.ask_price_9.FieldID,
            QuoteFields.ask_price_10.FieldID
        };

        /// <summary>
        /// Divides a share count by the unit to get lots, then scales to hundred-million or
        /// ten-thousand units. Example: 350,000,000 with unit 100 gives 3,500,000 lots, which
        /// prints 350.00 followed by the ten-thousand suffix. Infinity and values within 1e-6 of
        /// zero print 0.
        /// </summary>
        public static string GetVolumeText(double value, uint unit)
        {
            if (double.IsInfinity(value))
                return "0";
            if (value > -0.000001 && value < 0.000001)
                return "0";

            var tmpValue = value / unit;
            double t = tmpValue / 100000000;
            // The test is strictly greater than 1, so exactly 100,000,000 lots falls to the
            // ten-thousand branch and prints 10000.00 there.
            if (t > 1)
            {
                if (t <= 10000)
                    return t.ToString("F2") + "亿";

                // Above 10,000 hundred-millions, the hundred-million count is formatted again with
                // unit 1 and the hundred-million suffix is appended a second time.
                return GetVolumeText(t, 1) + "亿";
            }
            else
            {
                double d = tmpValue / 10000;
                if (d > 1)
                    return d.ToString("F2") + "万";
                else
                    return tmpValue.ToString("F0");
            }
        }

        /// <summary>
        /// 判断是否为价格字段（价格为0时特殊处理）
        /// </summary>
        internal static bool IsPriceField(QuoteField field) => PriceFieldIds.Contains(field.FieldID);

        /// <summary>
        /// Null, empty and "--" are the only placeholder forms; whitespace-only text does not
        /// count.
        /// </summary>
        public static bool IsPlaceholderText(string? text)
        {
            return string.IsNullOrEmpty(text) || text == "--";
        }

        /// <summary>
        /// 根据字段值的单元格格式信息进行转换
        /// </summary>
        /// <param name="security">证券信息</param>
        /// <param name="id">字段ID</param>
        /// <param name="strValue">字段值</param>
        /// <param name="cellFormat">单元格格式</param>
        /// <param name="fieldsData">集合信息（涨跌函数需要用到前收）</param>
        /// <returns>文本</returns>
        public static string Convert(Security security, QuoteField id, string strValue, FieldValueFormat cellFormat, Dictionary<QuoteField, object>? fieldsData)
        {
            // Boxing the string lets the object overload handle all parsing through the value
            // helpers.
            return Convert(security, id, (object)strValue, cellFormat, fieldsData);
        }

        /// <summary>
        /// 根据字段值的单元格格式信息进行转换
        /// </summary>
        public static string Convert(Security security, QuoteField id, object fieldValue, FieldValueFormat cellFormat, Dictionary<QuoteField, object>? fieldsData)
        {
            // Same display-field substitution as the color converter, so text and color are
            // computed for the same field and value.
            if (fieldsData is not null
                && GalvaRia.ServiceBase.MarketData.RiseFallReferenceResolver.TryResolveDisplayField(security, id, fieldsData, out var resolvedField, out var resolvedFieldValue))
            {
                id = resolvedField;
                fieldValue = resolvedFieldValue;
            }

            if (ShouldReturnRawValue(fieldValue, cellFormat))
            {
                return fieldValue.ValueAsString();
            }

            return cellFormat switch
            {
                FieldValueFormat.text => GetText(security, id, fieldValue),
                FieldValueFormat.r_text => fieldValue.ValueAsString() == "融资融券" ? "R" : string.Empty,
                FieldValueFormat.number => FormatNumber(security, id, fieldValue),
                FieldValueFormat.percentage => FormatPercentage(fieldValue.ValueAsDouble(), true),
                FieldValueFormat.precise => FormatPrecise(security, id, fieldValue.ValueAsDouble(), 2, true),
                FieldValueFormat.precise_3 => fieldValue.ValueAsDouble().ToString("F3"),
                FieldValueFormat.precise_4 => fieldValue.ValueAsDouble().ToString("F4"),
                FieldValueFormat.market_precise => FormatMarketPrecise(security, id, fieldValue.ValueAsDouble()),
                FieldValueFormat.volume => FormatVolume(fieldValue.ValueAsDouble()),
                FieldValueFormat.market_volume => GetVolumeText(fieldValue.ValueAsDouble(), security.Market.Info().ShareCountPerUnit),
                FieldValueFormat.plus_unit_int => FormatPlusUnitInteger(fieldValue.ValueAsDouble()),
                FieldValueFormat.money => FormatMoney(security, Convert(security, id, fieldValue, FieldValueFormat.number, fieldsData)),
                FieldValueFormat.earning_ratio => FormatEarningRatio(security, id, fieldValue),
                FieldValueFormat.market_volume_no_unit => GetVolumeText(fieldValue.ValueAsDouble(), security.Market.Info().ShareCountPerUnit),
                FieldValueFormat.percentage_no_plus => FormatPercentage(fieldValue.ValueAsDouble(), false),
                FieldValueFormat.ratio_to_percentage => FormatRatioToPercentage(fieldValue.ValueAsDouble()),
                FieldValueFormat.brand_precise => FormatBrandPrecise(security, id, fieldValue),
                FieldValueFormat.brand_percentage => FormatBrandPercentage(security, id, fieldValue),
                FieldValueFormat.new_share => FormatNewShare(fieldValue.ValueAsDouble()),
                FieldValueFormat.ChangeWithPrefix => FormatChangeWithPrefix(security, id, fieldValue.ValueAsDouble()),
                _ => "--",
            };
        }

        /// <summary>
        /// Dictionary entry point: a missing dictionary, missing key or DBNull value yields "--"
        /// without calling any formatter.
        /// </summary>
        public static string Convert(Security security, QuoteField id, Dictionary<QuoteField, object>? fieldsData, FieldValueFormat cellFormat)
        {
            return fieldsData is not null && fieldsData.TryGetValue(id, out var fieldValue) && fieldValue != DBNull.Value
                ? Convert(security, id, fieldValue, cellFormat, fieldsData)
                : "--";
        }

        /// <summary>
        /// Bad or placeholder values are passed through as their string form, except for the four
        /// listed formats, whose formatters produce their own placeholder or empty output.
        /// </summary>
        private static bool ShouldReturnRawValue(object fieldValue, FieldValueFormat cellFormat)
        {
            return (fieldValue.IsBad() || IsPlaceholderText(fieldValue.ValueAsString()))
                && cellFormat != FieldValueFormat.r_text
                && cellFormat != FieldValueFormat.brand_precise
                && cellFormat != FieldValueFormat.brand_percentage
                && cellFormat != FieldValueFormat.earning_ratio;
        }

        // ========== 子格式化方法 ==========

        private static string FormatNumber(Security security, QuoteField field, object fieldValue)
        {
            double value = fieldValue.ValueAsDouble();
            // Zero counts as positive, so it never gets a minus sign.
            bool isPositive = value >= 0;
            value = Math.Abs(value);

            double yi = value / 100000000;

            if (yi > 1)
            {
                // The cutoff for dropping decimals is 1000 for US and Hong Kong markets and 10000
                // elsewhere, so 1500 hundred-millions prints 1500 there but 1500.00 in other
                // markets.
                int divisor = security.Market.IsOneOfUsa() || security.Market.IsOneOfHongkong() ? 1000 : 10000;
                string unit = yi >= divisor ? yi.ToString("F0") : yi.ToString("F2");
                string result = unit + Yi;
                return isPositive ? result : "-" + result;
            }

            double wan = value / 10000;

            // FXSGB is rounded to whole ten-thousands: 123,456 prints 12 with the ten-thousand
            // suffix.
            if (field.Equals(QuoteFields.FXSGB))
            {
                string fxsgbResult = wan > 1 ? Math.Round(wan, 0).ToString() + Wan : value.ToString();
                return isPositive ? fxsgbResult : "-" + fxsgbResult;
            }

            // US and Hong Kong lose precision as size grows: above 1000 ten-thousands no decimals,
            // above 100 one decimal, otherwise two through the rounding below.
            if (security.Market.IsOneOfUsa() || security.Market.IsOneOfHongkong())
            {
                if (wan > 1000)
                    wan = Math.Round(wan, 0);
                else if (wan > 100)
                    wan = Math.Round(wan, 1);
            }

            // Values up to 10,000 are printed unscaled with default double formatting.
            string wanResult = wan > 1 ? Math.Round(wan, 2).ToString() + Wan : value.ToString();
            return isPositive ? wanResult : "-" + wanResult;
        }

        private static string FormatPrecise(Security security, QuoteField field, double value, int digits, bool allowShanghaiBThreeDigits)
        {
            // Shanghai B shares get three decimals when allowed; a '+' is added only to a positive
            // rise_percentage.
            int displayDigits = allowShanghaiBThreeDigits && security.Market == Markets.ShanghaiStockB ? 3 : digits;
            string result = value.ToString("F" + displayDigits);

            if (field.Equals(QuoteFields.rise_percentage) && value > 0d)
            {
                return "+" + result;
            }

            return result;
        }

        private static string FormatMarketPrecise(Security security, QuoteField field, double value)
        {
            // A zero order-book price prints "--", except on arbitrage or DIY arbitrage markets,
            // where zero is printed with the usual decimals.
            if (IsPriceField(field) && value == 0 && !security.Market.IsArbitrageMarket() && !security.Market.IsDiyArbitrageMarket())
            {
                return "--";
            }

            // This field on treasury futures is shown without decimals.
            if (GalvaRia.ServiceBase.SecurityData.SecurityHelper.IsTreasuryFuture(security) && field.FieldID == QuoteFields.QZXCCBHL.FieldID)
            {
                return value.ToString("F0");
            }

            // Decimals come from the security's code-decimal setting, or 2 for a null or bad
            // security.
            uint decimals = Security.IsNullOrBad(security)
                ? 2u
                : Business.CodeDecimal.CodeDecimalHelper.ResolveDisplayDigits(security);
            return value.ToString("F" + decimals);
        }

        private static string FormatVolume(double value)
        {
            // Divides by 100 and rounds before scaling. Example: 3,456,789 becomes 34,568, which
            // prints 3.46 with the ten-thousand suffix.
            double volumeValue = Math.Round(value / 100, 0);
            double yi = volumeValue / 100000000;
            if (yi > 1)
            {
                return yi.ToString("F2") + Yi;
            }

            double wan = volumeValue / 10000;
            return wan > 1 ? wan.ToString("F2") + Wan : volumeValue.ToString();
        }

        private static string FormatPlusUnitInteger(double value)
        {
            double absValue = Math.Abs(value);
            // The sign is explicit: '+' for positive, nothing for zero. Rounding to two places
            // happens before the strict test, so 10,049 rounds to exactly 1 ten-thousand and
            // prints 10049.00.
            string sign = value > 0 ? "+" : value == 0 ? string.Empty : "-";

            double yi = Math.Round(absValue / 100000000, 2);
            if (yi > 1)
            {
                return sign + yi.ToString() + Yi;
            }
            else
            {
                double wan = Math.Round(absValue / 10000, 2);
                string displayValue = wan > 1 ? wan.ToString() + Wan : absValue.ToString("F2");
                return sign + displayValue;
            }
        }

        private static string FormatMoney(Security security, string numberValue)
        {
            // US markets are checked before Hong Kong; other markets get no prefix.
            if (security.Market.IsOneOfUsa())
            {
                return "$ " + numberValue;
            }
            else if (security.Market.IsOneOfHongkong())
            {
                return "HK$ " + numberValue;
            }

            return numberValue;
        }

        private static string FormatEarningRatio(Security security, QuoteField field, object fieldValue)
        {
            // Placeholders and zero print "--". Negative or NaN values print a loss label, or a
            // negative-assets label for price_to_book_ratio.
            if (fieldValue.IsNull() || fieldValue is string s && IsPlaceholderText(s))
                return "--";

            double value = fieldValue.ValueAsDouble();
            if (value == 0)
                return "--";

            if (value < 0 || double.IsNaN(value))
            {
                return field.Equals(QuoteFields.price_to_book_ratio) ? "负资产" : "亏损";
            }

            // Shanghai B shares get three decimals, all other markets two.
            return security.Market == Markets.ShanghaiStockB ? value.ToString("F3") : value.ToString("F2");
        }

        private static string FormatBrandPrecise(Security security, QuoteField field, object fieldValue)
        {
            // This method handles bad or "--" values itself, which is why this format is exempt
            // from the raw-value shortcut.
            if (fieldValue.IsBad() || fieldValue.ValueAsString() == "--")
            {
                return "--";
            }

            double value = fieldValue.ValueAsDouble();

            // Rise-percentage fields, including the US pre- and after-market ones, use fixed
            // decimals (3 for Shanghai B, else 2) with '+' when positive; other fields use the
            // security's display digits.
            if (RiseFallReferenceResolver.IsRisePercentageField(field)
                || field.Equals(QuoteFields.USaBeforeRisePercentage)
                || field.Equals(QuoteFields.UsaAfterRisePercentage))
            {
                string s = security.Market == Markets.ShanghaiStockB ? value.ToString("F3") : value.ToString("F2");
                return value > 0 ? "+" + s : s;
            }

            uint decimals = Security.IsNullOrBad(security) ? 2u : Business.CodeDecimal.CodeDecimalHelper.ResolveDisplayDigits(security);
            return value.ToString("F" + decimals);
        }

        /// <summary>
        /// A change in the market's price precision, with "+" before a positive value.
        /// </summary>
        private static string FormatChangeWithPrefix(Security security, QuoteField field, double value)
        {
            // The '+' is added after precision formatting; a zero price field that became "--"
            // stays unprefixed because its value is not positive.
            var result = FormatMarketPrecise(security, field, value);
            return value > 0 ? "+" + result : result;
        }

        private static string FormatBrandPercentage(Security security, QuoteField actualField, object fieldValue)
        {
            string result = FormatBrandPrecise(security, actualField, fieldValue);
            // The percent sign is appended only when the text parses as a number, so "--" stays as
            // it is.
            return double.TryParse(result, out _) ? result + "%" : result;
        }

        private static string FormatNewShare(double value)
        {
            // The value is multiplied by 10,000 before K/M/B scaling. Example: 0.5 becomes 5,000
            // and prints 5 K.
            double scale = value * 10000;
            bool isPositive = scale >= 0;
            string absValue = ConvertToQfwNumber(Math.Abs(scale), 0);
            return isPositive ? absValue : "-" + absValue;
        }

        private static string FormatPercentage(double value, bool showPlusSign)
        {
            // Zero prints 0.00% with no sign; the value is already a percentage and is not
            // multiplied.
            if (value == 0)
                return "0.00%";

            if (showPlusSign && value > 0)
                return "+" + value.ToString("F2") + "%";

            return value.ToString("F2") + "%";
        }

        /// <summary>
        /// Multiplies a ratio by 100, so 0.1234 gives 12.34%, while zero gives 0% without decimals.
        /// </summary>
        private static string FormatRatioToPercentage(double value)
        {
            if (value == 0)
                return "0%";

            return (value * 100).ToString("F2") + "%";
        }

        /// <summary>
        /// Scaling uses powers of 1000 with B, M and K suffixes. At 1000 or more in the B or M
        /// unit, the number is digit-grouped without decimals, and K rounds to the given decimal
        /// count.
        /// </summary>
        private static string ConvertToQfwNumber(double value, int decimals)
        {
            double e = value / 1e9;
            if (e > 1) return (e >= 1000 ? e.ToString("###,###") : e.ToString("F2")) + " B";

            double m = value / 1e6;
            if (m > 1) return (m >= 1000 ? m.ToString("###,###") : m.ToString("F2")) + " M";

            double k = value / 1000;
            if (k > 1) return Math.Round(k, decimals).ToString() + " K";

            return value.ToString();
        }

        private static string GetText(Security security, QuoteField field, object fieldValue)
        {
            string value = fieldValue.ValueAsString();
            // Code-to-label mapping applies only on NewThree markets; elsewhere the string is
            // returned unchanged.
            if (!security.Market.IsOneOfNewThree())
            {
                return value;
            }

            if (field.Equals(QuoteFields.ZQJB))
            {
                return value switch
                {
                    "T" => "挂牌公司",
                    "B" => "两网及退市",
                    "0" => "期权",
                    _ => "--"
                };
            }
            else if (field.Equals(QuoteFields.stop_brand))
            {
                return value switch
                {
                    "T" => "协议交易",
                    "M" => "做市交易",
                    "B" => "集合及连续竞价交易",
                    "C" => "集合竞价交易",
                    "0" => "其他",
                    _ => "--"
                };
            }
            else if (field.Equals(QuoteFields.HBZL))// 货币种类
            {
                // Unknown currency codes pass through unchanged, whereas the two fields above fall
                // back to "--".
                return value switch
                {
                    "00" => "人民币",
                    "02" => "美元",
                    _ => value
                };
            }
            else if (field.Equals(QuoteFields.HYZL))// 合约种类
            {
                // On these markets this field always prints "--", whatever its value.
                return "--";
            }

            return value;
        }
    }
}

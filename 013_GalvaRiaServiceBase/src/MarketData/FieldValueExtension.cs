/*
 * Converts loosely typed field values to string, int, long or double. Missing or unusable values
 * map to fallbacks: "--" for strings, 0 for integers, NaN for doubles. Also converts dictionaries
 * between `FieldValue` wrappers and raw objects. The Try variants detect failure by comparing the
 * result with the fallback, so a real value equal to that fallback also reports failure.
 */
using GalvaRia.Model;
using System;
using System.Collections.Generic;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class FieldValueExtension
    {
        public static bool TryValueAsString(this object value, out string result)
        {
            result = value.ValueAsString();
            // Uses string value equality, so an input that is itself "--" also returns false.
            return result != bad_String;
        }
        /// <summary>
        /// Null or NaN give `bad_String`; `DBNull` falls through to `ToString`, which returns an
        /// empty string.
        /// </summary>
        public static string ValueAsString(this object value)
        {
            if (value == null)
                return bad_String;
            if (value is double && double.IsNaN(((double)value)))
                return bad_String;
            if (value is string)
                return (string)value;
            return value.ToString();
        }

        public static Int32 ValueAsInt32(this object value)
        {
            if (value.IsNull())
                return 0;
            if (value is double)
            {
                double d = (double)value;
                // The cast truncates toward zero: 3.9 gives 3 and -3.9 gives -3.
                return (int)d;
            }
            if (value is string)
            {
                // Only integer text parses; "3.5" gives 0 here, unlike `ValueAsInt32New`.
                if (int.TryParse((string)value, out int n))
                {
                    return n;
                }
                return 0;
            }
            // This is an unboxing cast, so it works only for a boxed `Int32`; a boxed long or
            // short throws `InvalidCastException`.
            return (Int32)value;
        }
        /// <summary>
        /// Same as `ValueAsInt32`, except that text that fails integer parsing is retried as a
        /// double and truncated, so "3.5" gives 3.
        /// </summary>
        public static Int32 ValueAsInt32New(this object value)
        {
            if (value.IsNull())
                return 0;
            if (value is double)
            {
                double d = (double)value;
                return (int)d;
            }
            else if (value is string)
            {
                if (int.TryParse((string)value, out int n))
                {
                    return n;
                }
                if (double.TryParse((string)value, out var d))
                {
                    return (int)d;
                }
                return 0;
            }
            return (Int32)value;
        }
        /// <summary>
        /// Extends `IsNull` by also treating a NaN double as bad.
        /// </summary>
        public static bool IsBad(this object value)
        {
            return (value == DBNull.Value) || value == null || (value is double && double.IsNaN((double)value));
        }

        public static bool IsNull(this object value)
        {
            return value == DBNull.Value || value == null;
        }
        public static double ValueAsDouble(this object value)
        {
            if (value == DBNull.Value || value == null)
                return double.NaN;
            if (value is double)
            {
                double d = (double)value;
                return double.IsNaN((double)d) ? double.NaN : d;
            }
            if (value is string)
            {
                if (double.TryParse((string)value, out var d))
                    return d;
                return double.NaN;
            }
            if (value is Int32)
            {
                Int32 n = (Int32)value;
                return n;
            }
            if (value is Int64)
            {
                Int64 n = (Int64)value;
                return n;
            }
            return Convert.ToDouble(value);
        }

        /// <summary>
        /// Fails for null, `DBNull`, NaN and unparsable text, all of which map to NaN above.
        /// </summary>
        public static bool TryValueAsDouble(this object value, out double result)
        {
            result = value.ValueAsDouble();
            return !double.IsNaN(result);
        }
        public static Int64 ValueAsInt64(this object value)
        {
            if (value.IsNull())
                return 0;
            // Unboxing cast: only a boxed `Int64` succeeds, and a boxed int throws
            // `InvalidCastException`.
            return (Int64)value;
        }
        /// <summary>
        /// Never throws: any conversion exception is swallowed and 0 returned.
        /// </summary>
        public static Int64 ValueAsInt64New(this object value)
        {
            try
            {
                if (value.IsNull())
                    return 0;
                if (value is double)
                {
                    double d = (double)value;
                    // `Math.Round` defaults to round-half-to-even, so 2.5 gives 2 and 3.5 gives 4.
                    return (long)Math.Round(d);
                }
                else if (value is string)
                {
                    if (long.TryParse((string)value, out var n))
                    {
                        return n;
                    }
                    if (double.TryParse((string)value, out var d))
                        return (long)Math.Round(d);
                    return 0;
                }
                else if (value is IConvertible)
                {
                    // Covers the remaining primitive types, such as int, decimal and bool (true
                    // gives 1); out-of-range values throw and end as 0.
                    return ((IConvertible)value).ToInt64(null);
                }
                else
                {
                    return (Int64)value;
                }
            }
            catch
            { }
            return 0;
        }
        /// <summary>
        /// Unwraps each `FieldValue` to its raw `value`, keeping the same keys.
        /// </summary>
        public static Dictionary<QuoteField, object> ConvertToObjectDic(this Dictionary<QuoteField, FieldValue> values)
        {
            Dictionary<QuoteField, object> dic = new Dictionary<QuoteField, object>();
            foreach (var kv in values)
            {
                dic[kv.Key] = kv.Value.value;
            }
            return dic;
        }

        /// <summary>
        /// 转为 Dictionary<QuoteField, FieldValue>
        /// 如果键是 "证券代码", 则将 object 转为 string
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public static Dictionary<QuoteField, FieldValue> ConvertToFieldValueDic(this Dictionary<QuoteField, object> values)
        {
            Dictionary<QuoteField, FieldValue> dic = new Dictionary<QuoteField, FieldValue>();
            foreach (var kv in values)
            {
                // The value stored under `full_code` is always turned into a string; it must be
                // non-null because `ToString` is called on it.
                if (kv.Key.Equals(QuoteFields.full_code))
                {
                    dic[kv.Key] = new FieldValue(kv.Value.ToString());
                }
                else
                {
                    dic[kv.Key] = new FieldValue(kv.Value);
                }
            }
            return dic;
        }

        /// <summary>
        /// Applies the per-field unwrap to each security's field dictionary, producing new
        /// dictionaries.
        /// </summary>
        public static Dictionary<Security, Dictionary<QuoteField, object>> ConvertToObjectDic(this Dictionary<Security, Dictionary<QuoteField, FieldValue>> values)
        {
            Dictionary<Security, Dictionary<QuoteField, object>> dic = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (var kv in values)
            {
                dic[kv.Key] = kv.Value.ConvertToObjectDic();
            }
            return dic;
        }
        /// <summary>
        /// Public and not readonly; every comparison above reads its current value.
        /// </summary>
        public static string bad_String = "--";
    }
}

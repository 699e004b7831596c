/*
 * Extension helpers that parse strings to numbers with a fallback instead of an exception, divide
 * with a default for a zero divisor, and format numbers with a leading plus sign or as
 * percentages. They also read enum attributes by reflection and flatten objects into string
 * dictionaries. All parsing and formatting here uses the current culture.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace GalvaRia.Util;

  public static class BaseTypeExtensions
  {
    public static double ToDouble(this string value, double defaultValue = 0.0)
    {
      double result;
      // Any parse failure returns defaultValue, including null, empty or out-of-range text: "12.5"
      // gives 12.5 and "abc" gives 0.0.
      return double.TryParse(value, out result) ? result : defaultValue;
    }

    public static int ToInt(this string value, int defaultValue = 0)
    {
      int result;
      return int.TryParse(value, out result) ? result : defaultValue;
    }

    public static long ToLong(this string value, long defaultValue = 0)
    {
      long result;
      return long.TryParse(value, out result) ? result : defaultValue;
    }

    public static float Divide(this float dividend, float divisor, float defaultValue = 0.0f)
    {
      // Only an exact zero divisor returns defaultValue; any other divisor, however small, divides
      // normally.
      return (double) divisor == 0.0 ? defaultValue : dividend / divisor;
    }

    public static double Divide(this double dividend, double divisor, double defaultValue = 0.0)
    {
      return (double) divisor == 0.0 ? defaultValue : dividend / divisor;
    }

    public static Decimal Divide(this Decimal dividend, Decimal divisor, Decimal defaultValue = 0.0M)
    {
      return divisor == Decimal.Zero ? defaultValue : dividend / divisor;
    }

    public static int Divide(this int dividend, int divisor, int defaultValue = 0)
    {
      // Integer division truncates toward zero, so 7 by 2 gives 3 and -7 by 2 gives -3.
      return divisor == 0 ? defaultValue : dividend / divisor;
    }

    public static string Format(this float value, float compare, string format)
    {
      string format1 = string.Empty;
      // A plus sign is added only when value is strictly above compare. Negatives carry their own
      // minus, and equal values get no sign: 1.5f against 0 with "0.0" gives "+1.5".
      if ((double) value > (double) compare)
        format1 = "+";
      return format1 + value.ToString(format);
    }

    public static string Format(this Decimal value, Decimal compare, string format)
    {
      string format1 = string.Empty;
      if (value > compare)
        format1 = "+";
      return format1 + value.ToString(format);
    }

    public static string Format(this double value, double compare, string format)
    {
      string format1 = string.Empty;
      if (value > compare)
        format1 = "+";
      return format1 + value.ToString(format);
    }

    public static string Format(this int value, double compare)
    {
      string format = string.Empty;
      if ((double) value > compare)
        format = "+";
      return format + value.ToString();
    }

    public static string Format(this long value, double compare)
    {
      string format = string.Empty;
      if ((double) value > compare)
        format = "+";
      return format + value.ToString();
    }

    public static string FormatPercent(this double value, string formart = "0.00")
    {
      // The fraction is scaled by 100 first, so 0.1234 with "0.00" gives "12.34%". DoubleToString
      // keeps -0.0 from printing as "-0.00%".
      return DoubleToString(value * 100.0, formart) + "%";
    }

    public static string FormatPercent(this float value, string formart = "0.00")
    {
      return (value * 100f).ToString(formart) + "%";
    }

    public static string FormatPercent(this Decimal value, string formart = "0.00")
    {
      return (value * 100M).ToString(formart) + "%";
    }

    public static string GetEnumDescription(this Enum enumValue)
    {
      string name = enumValue.ToString();
      FieldInfo field = enumValue.GetType().GetField(name);
      // ToString returns a comma-joined list for combined flags and the bare number for undefined
      // values. Neither names a field, so that text is returned as is.
      if (field == (FieldInfo) null)
        return name;
      object[] customAttributes = field.GetCustomAttributes(typeof (DescriptionAttribute), false);
      // Only the first DescriptionAttribute is used; a field without one falls back to its name.
      return customAttributes.Length != 0 ? ((DescriptionAttribute) customAttributes[0]).Description : name;
    }

    public static T GetEnumAttributes<T>(this Enum enumValue)
    {
      string name = enumValue.ToString();
      object[] customAttributes1 = enumValue.GetType().GetField(name)?.GetCustomAttributes(typeof (T), false);
      // Returns default(T), which is null for reference types, when the value names no field or
      // the field has no T attribute.
      return customAttributes1 == null || customAttributes1.Length == 0 ? default (T) : (T) customAttributes1[0];
    }

    public static object GetValueOrDefault(this Dictionary<string, object> dict, string key, object defaultValue)
    {
      if (dict == null)
        return defaultValue;
      object obj;
      // A null dict yields defaultValue, but a null key throws from TryGetValue.
      return dict.TryGetValue(key, out obj) ? obj : defaultValue;
    }

    public static string SafeToString(this object obj)
    {
      return obj == null ? string.Empty : obj.ToString() ?? string.Empty;
    }

    public static int GetDecimalNumber(this double value)
    {
      if (double.IsNaN(value))
        return 0;

      // 处理科学计数法
      ReadOnlySpan < char > span = value.ToString();
      // Exponent text is reparsed as decimal to get plain digits, so 1E-05 becomes 0.00001 and
      // counts 5. Values beyond decimal's range make decimal.Parse throw.
      string text = span.IndexOfAny('e', 'E') != -1 ? Convert.ToDecimal(decimal.Parse(value.ToString(), NumberStyles.Float)).ToString() : value.ToString();

      // 找到小数点
      int dotIndex = text.IndexOf('.');
      if (dotIndex < 0 || dotIndex >= text.Length)
        return 0;

      // 获取小数部分并去掉小数点本身
      int decimalLength = text.Substring(dotIndex).Length;
      // Substring keeps the dot, so 1.25 gives ".25" of length 3 and the result is 2. A whole
      // number such as 3 has no dot and returns 0 above.
      return Math.Max(0, decimalLength - 1);
    }

    public static bool ValidAsDouble(this string txt, out double value)
    {
      // double.TryParse accepts "NaN", so it is rejected explicitly; infinities still pass.
      return double.TryParse(txt, out value) && !double.IsNaN(value);
    }

    public static Decimal ToDecimal(this double dValue)
    {
      Decimal result;
      // Converting through the double's text makes the decimal match the printed digits. NaN,
      // infinities and magnitudes outside decimal's range fail to parse and return 0.
      return Decimal.TryParse(dValue.ToString(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingSign | NumberStyles.AllowThousands | NumberStyles.AllowExponent, (IFormatProvider) NumberFormatInfo.CurrentInfo, out result) ? result : 0M;
    }

    public static string DoubleToString(this double dValue, string formart = "")
    {
      var str = dValue.ToString(formart);
      if (dValue == 0.0)
      {
        // Only an exact zero, including -0.0, is trimmed. -0.0001 formatted with "0.00" is nonzero
        // and keeps its "-0.00".
        str = str.TrimStart('-');
      }
      return str;
    }

    public static double ToDouble(this double dValue)
    {
      // -0.0 equals 0.0, so negative zero becomes positive zero and every other value is returned
      // unchanged.
      return dValue == 0.0 ? 0.0 : dValue;
    }

    public static Dictionary<string, string> ToDictionary(this object obj)
    {
      Dictionary<string, string> dictionary = new Dictionary<string, string>();
      if (obj == null)
        return dictionary;
      // Only public instance properties are read, each name becomes one key, and null values are
      // stored as null.
      foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
      {
        object propertyValue = property.GetValue(obj);

        // 👉 如果是复杂对象 / 实体模型（Model）
        if (IsComplexObject(propertyValue))
        {
          // 直接序列化成 JSON
          dictionary[property.Name] = JsonHelper.SerializeObjectByModel(propertyValue, null);
        }
        else
        {
          dictionary[property.Name] = propertyValue?.ToString();
        }
      }

      return dictionary;
    }

    static bool IsComplexObject(object value)
    {
      if (value == null)
        return false;

      var t = value.GetType();

      // Anything not excluded here counts as complex and goes to the serializer, including Guid,
      // TimeSpan, other structs, collections and nested models.
      return !t.IsPrimitive
             && t != typeof(string)
             && !(value is Enum)
             && !(value is decimal)
             && !(value is DateTime);
    }
  }

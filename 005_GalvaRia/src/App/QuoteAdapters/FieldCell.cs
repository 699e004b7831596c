/*
 * Holds one quote field's current value as a kind tag plus either a raw 64-bit payload or an
 * object reference, so numeric writes avoid boxing. Every setter rewrites Kind, Bits and
 * ObjectValue together, which keeps Kind the only source of truth and clears whatever the previous
 * kind left behind. Reads either box on demand through GetObject, caching the box, or read a
 * double straight from the bits through TryGetDouble.
 */
using System.Runtime.CompilerServices;
using GalvaRia.QuoteCenter.Protocols;

namespace App.QuoteAdapters;

/// <summary>单字段存储。<para>布局约定见 <see cref="QuoteRow"/>：</para>
/// <list type="bullet">
///   <item>double 用位拷贝存于 <c>Bits</c>（<c>DoubleToInt64Bits/Int64BitsToDouble</c>）</item>
///   <item>int 直接存于 <c>Bits</c></item>
///   <item>string/自定义 存于 <c>ObjectValue</c></item>
///   <item>空值表示已 SetEmpty（不删除，保留为“显式置空”语义）</item>
/// </list>
/// </summary>
internal sealed class FieldCell
{
    /// <summary>
    /// Decides which of Bits or ObjectValue holds the value; GetObject returns null for any kind it
    /// does not list.
    /// </summary>
    public QuoteValueKind Kind;
    public long Bits;
    public object? ObjectValue;

    public void SetDouble(double value)
    {
        Kind        = QuoteValueKind.Double;
        Bits        = BitConverter.DoubleToInt64Bits(value);
        // Clearing the object drops any box that GetObject cached for an earlier value, so the
        // next read rebuilds it from the new bits.
        ObjectValue = null;
    }

    public void SetInt(int value)
    {
        Kind        = QuoteValueKind.Int32;
        Bits        = value;
        ObjectValue = null;
    }

    public void SetString(string? value)
    {
        // A null string still records Kind String, so GetObject later returns null, unlike
        // SetEmpty, which yields DBNull.Value.
        Kind        = QuoteValueKind.String;
        Bits        = 0;
        ObjectValue = value;
    }

    public void SetEmpty()
    {
        Kind        = QuoteValueKind.DbNull;
        Bits        = 0;
        ObjectValue = DBNull.Value;
    }

    public void SetObject(object? value)
    {
        Kind        = QuoteValueKind.Other;
        Bits        = 0;
        ObjectValue = value;
    }

    public void AssignObject(object? value)
    {
        // Null and DBNull both become the explicit empty state; only exact double, int and string
        // get typed storage, so a boxed long or float is kept as Other.
        if (value is null || value is DBNull) { SetEmpty(); return; }
        switch (value)
        {
            case double d: SetDouble(d); break;
            case int i: SetInt(i); break;
            case string s: SetString(s); break;
            default:
                SetObject(value);
                break;
        }
    }

    /// <summary>获取当前字段的值</summary>
    /// <returns>值 或是 null</returns>
    public object? GetObject()
    {
        switch (Kind)
        {
            case QuoteValueKind.Double:
            {
                // 若已经是装箱对象直接返回，否则从 Bits 恢复、缓存到 ObjectValue 避免重复装箱。
                if (ObjectValue is double dObj) return dObj;
                object value = BitConverter.Int64BitsToDouble(Bits);
                ObjectValue = value;
                return value;
            }
            case QuoteValueKind.Int32:
            {
                if (ObjectValue is int iObj) return iObj;
                object value = (int)Bits;
                ObjectValue = value;
                return value;
            }
            case QuoteValueKind.String: return ObjectValue;
            case QuoteValueKind.DbNull: return DBNull.Value;
            case QuoteValueKind.Other: return ObjectValue;
            default: return null;
        }
    }

    /// <summary>不装箱直接读 double（供热路径使用）。</summary>
    public bool TryGetDouble(out double value)
    {
        // An Int32 cell is not converted: it reports false with NaN, the same as a non-numeric
        // cell.
        if (Kind == QuoteValueKind.Double)
        {
            value = BitConverter.Int64BitsToDouble(Bits);
            return true;
        }
        value = double.NaN;
        return false;
    }
}

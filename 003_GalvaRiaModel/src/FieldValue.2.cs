/*
 * FieldValue is an immutable tagged value. FieldValueKind selects which single slot is meaningful:
 * _i64 for integers, bools (0 or 1) and DateTime ticks, _d for doubles, or _s for strings. The
 * constructors choose the kind from the input type, and datatype is separate metadata that callers
 * can override. The As* methods convert from whichever slot is active and return NaN, 0 or "--"
 * when they fail, and the Try* methods report those failures as false. Equality, ordering and
 * hashing agree on three rules: numeric kinds are compared as doubles, bad values (Null or NaN)
 * equal each other and sort last, and min_value sorts first.
 */
using System.Globalization;

namespace GalvaRia.Model;

// ---------------------------------------------------------------------------
// FieldValueKind
//   字段当前实际持有的物理类型。
//   Int64    装载: int / uint / long / ulong / short / ushort / byte / sbyte
//   Double   装载: double / float
//   String   装载: string / 其他类型的 ToString()
//   Null     装载: 空指针 / DBNull
//   Bool     装载: bool (底层用 Int64 0/1)
//   DateTime 装载: DateTime (底层用 Int64 Ticks)
// ---------------------------------------------------------------------------
public enum FieldValueKind : byte
{
    /// <summary>
    /// Null is zero, so default(FieldValue), and therefore bad_value, has Kind Null and is bad.
    /// </summary>
    Null   = 0,
    Int64  = 1,
    Double = 2,
    String = 3,
    Bool   = 4,
    DateTime = 5,
}

// ---------------------------------------------------------------------------
// FieldValue  (readonly struct)
//
//   - 构造: 按具体类型重载 + 1 个通用 object 重载, if-is 分发
//   - 提取: ValueAsDouble / ValueAsInt32 / ValueAsInt64 / ValueAsString
//           全部基于物理类型 switch + 失败返回哨兵值
//   - 相等/比较: 基于 Kind, Int64/Double/Bool/DateTime 混合时按 double 比较
//   - IsBad: Kind==Null 或 Kind==Double && NaN
// ---------------------------------------------------------------------------
public readonly struct FieldValue : IEquatable<FieldValue>, IComparable<FieldValue>, IComparable
{
    public static readonly FieldValue bad_value = default;
    public static readonly string     bad_String = "--";
    /// <summary>
    /// CompareTo recognises double.MinValue in a Double and places it before every other value.
    /// </summary>
    public static readonly FieldValue min_value  = new FieldValue(double.MinValue);

    // -----------------------------------------------------------------------
    // 存储字段
    // -----------------------------------------------------------------------

    private readonly long      _i64;     // Int64: 数值 / Bool: 0|1 / DateTime: Ticks
    /// <summary>
    /// Only the slot that matches _kind carries data. The constructors set the other slots to 0 or
    /// null.
    /// </summary>
    private readonly double    _d;       // Double
    private readonly string?   _s;       // String
    private readonly FieldValueKind _kind;

    // 构造时推导的数据类型元信息, 消费者可据此决定渲染方式.
    public FieldDataType datatype {get;}

    public FieldValueKind Kind => _kind;

    /// <summary>装箱后的原始值</summary>
    public object value
    {
        get 
        {
            switch (_kind)
            {
                case FieldValueKind.Null:
                    return System.DBNull.Value;

              case FieldValueKind.Int64:
                    // An Int64 tagged Integer and within int range is boxed as int. For example,
                    // new FieldValue(5L) gives a boxed int 5, while 5000000000L stays long. If the
                    // two-argument constructor sets a datatype other than Integer, the value stays
                    // long.
                    if (this.datatype == FieldDataType.Integer && _i64 >= int.MinValue && _i64 <= int.MaxValue)
                    {
                        return (int)_i64;
                    }
                    else
                    {
                        return _i64;
                    }
                    
                case FieldValueKind.Double:
                    return _d;

                case FieldValueKind.String:
                    return _s!;

                case FieldValueKind.Bool:
                    return _i64 != 0L;

                case FieldValueKind.DateTime:
                    // Rebuilding from ticks alone gives a DateTime with DateTimeKind.Unspecified,
                    // whatever kind the input had.
                    return new DateTime(_i64);

                default:
                    return _s!;
            }
        }
    }
    
    /// <summary>
    /// 当前字段是否为"损坏值". Double 损坏当且仅当 NaN, Null 恒损坏.
    /// </summary>
    public bool IsBad
    {
        get
        {
            // The cast compares against the numeric value of Null (0), which is also the state of
            // a default struct.
            if ((byte)_kind == 0) return true;   // Null
            if (_kind == FieldValueKind.Double && double.IsNaN(_d)) return true;
            return false;
        }
    }

    public bool IsNull => _kind == FieldValueKind.Null;

    /// <summary>字符串化, 损坏值输出 bad_String</summary>
    public override string ToString()
    {
        // bad 先判, 避免 exception 路径
        if (IsBad) return bad_String;
        // Bad values return before conversion, and the catch turns any conversion failure into the
        // same "--" placeholder.
        try { return ValueAsString(); }
        catch (Exception) { return bad_String; }
    }

    // -----------------------------------------------------------------------
    // 构造 — 按具体类型派发, 无异常
    // -----------------------------------------------------------------------

    // --- 整数族 → Int64 ---
    public FieldValue(int v)      { _i64 = v; _d = 0; _s = null; _kind = FieldValueKind.Int64; datatype = FieldDataType.Integer; }
    public FieldValue(uint v)     { _i64 = v; _d = 0; _s = null; _kind = FieldValueKind.Int64; datatype = FieldDataType.Integer; }
    public FieldValue(long v)     { _i64 = v; _d = 0; _s = null; _kind = FieldValueKind.Int64; datatype = FieldDataType.Integer; }
    /// <summary>
    /// In the default unchecked context, the ulong is reinterpreted as long, so ulong.MaxValue is
    /// stored as -1.
    /// </summary>
    public FieldValue(ulong v)    { _i64 = (long)v; _d = 0; _s = null; _kind = FieldValueKind.Int64; datatype = FieldDataType.Integer; }

    // --- 浮点 → Double ---
    public FieldValue(double v)   { _i64 = 0; _d = v;  _s = null; _kind = FieldValueKind.Double; datatype = FieldDataType.Floating;}

    // --- 字符串 → String; null 归一为 Null ---
    public FieldValue(string? v)
    {
        _i64 = 0; _d = 0;
        // A null string becomes Kind Null and is therefore bad, but it keeps datatype Text.
        if (v is null) { _s = null; _kind = FieldValueKind.Null; datatype = FieldDataType.Text; }
        else           { _s = v;    _kind = FieldValueKind.String; datatype = FieldDataType.Text; }
    }

    // --- 布尔 → Bool ---
    public FieldValue(bool v)     { _i64 = v ? 1 : 0; _d = 0; _s = null; _kind = FieldValueKind.Bool; datatype = FieldDataType.Boolean; }

    // --- DateTime → DateTime ---
    public FieldValue(DateTime v) { _i64 = v.Ticks; _d = 0; _s = null; _kind = FieldValueKind.DateTime; datatype = FieldDataType.UserDefined; }

    // -----------------------------------------------------------------------
    // 通用构造 — 对外裸 object 入口
    // 命中具体分支直接当具体类型用, 未命中才走 ToString() 兜底.
    // -----------------------------------------------------------------------
    public FieldValue(object? value)
    {
        // A struct constructor must assign every field, so all slots are cleared before the type
        // tests. Each branch then sets only its own slot.
        _i64 = 0; _d = 0; _s = null;

        if (value is null) 
        { 
            _kind = FieldValueKind.Null;
            datatype = FieldDataType.UserDefined;
            return; 
        }

        if (value is System.DBNull) 
        { 
            _kind = FieldValueKind.Null; 
            datatype = FieldDataType.UserDefined;
            return; 
        }
        // Tests run in order, and the first match wins. float widens to double, and short, ushort,
        // byte and sbyte widen to long. Any other type, such as decimal, falls through to the
        // ToString fallback and is stored as a String.
        if (value is double   vd ) 
        { 
            _d = vd;        
            _kind = FieldValueKind.Double; 
            datatype = FieldDataType.Floating;
            return; 
        }
        if (value is float    vf ) 
        { 
            _d = vf;        
            _kind = FieldValueKind.Double; 
            datatype = FieldDataType.Floating;
            return; 
        }
        if (value is int      vi ) 
        { 
            _i64 = vi;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is uint     vu ) 
        { 
            _i64 = vu;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is long     vl ) 
        { 
            _i64 = vl;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is ulong    vU ) 
        { 
            _i64 = (long)vU; 
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is short    vs ) 
        { 
            _i64 = vs;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is ushort   vS ) 
        { 
            _i64 = vS;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is byte     vb ) 
        { 
            _i64 = vb;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is sbyte    vB ) 
        { 
            _i64 = vB;      
            _kind = FieldValueKind.Int64;  
            datatype = FieldDataType.Integer;
            return; 
        }
        if (value is bool     vc ) 
        { 
            _i64 = vc ? 1 : 0; 
            _kind = FieldValueKind.Bool;   
            datatype = FieldDataType.Boolean;
            return; 
        }
        if (value is string   vs2) 
        { 
            _s = vs2;        
            _kind = FieldValueKind.String; 
            datatype = FieldDataType.Text;
            return; 
        }
        if (value is DateTime vdt) 
        { 
            _i64 = vdt.Ticks; 
            _kind = FieldValueKind.DateTime;
            datatype = FieldDataType.UserDefined;
            return; 
        }

        // 未知类型兜底: 按 ToString() 结果当字符串保存
        _s    = value.ToString();
        // ToString on an arbitrary object can return null. That case becomes Null instead of a
        // String with no text.
        _kind = (_s is null) ? FieldValueKind.Null : FieldValueKind.String;
        datatype = FieldDataType.UserDefined;
    }

    /// <summary>
    /// The object constructor still picks Kind from the runtime type. Only the datatype tag is
    /// replaced afterwards.
    /// </summary>
    public FieldValue(FieldDataType type, object? value) : this(value)
    {
        this.datatype = type;
    }

    // -----------------------------------------------------------------------
    // 提取 — 基于物理类型 switch
    //   所有 As* 转换都用 InvariantCulture, 消除区域语言依赖。
    // -----------------------------------------------------------------------

    /// <summary>基于物理类型安全转换为 double。失败时返回 NaN。</summary>
    public double ValueAsDouble()
    {
        // DateTime converts as its tick count and Bool as 1 or 0. No kind throws here.
        switch (_kind)
        {
            case FieldValueKind.Double: return _d;

            case FieldValueKind.Int64:
            case FieldValueKind.Bool:
            case FieldValueKind.DateTime:
                return (double)_i64;

            case FieldValueKind.String:
                // With NumberStyles.Float, the parse accepts a sign, a decimal point and an
                // exponent but no thousands separators. So "1e3" gives 1000, while "1,5" gives
                // NaN.
                return double.TryParse(_s, NumberStyles.Float, CultureInfo.InvariantCulture, out var r) ? r : double.NaN;

            default: return double.NaN;   // Null
        }
    }

    /// <summary>安全转换为 int32。失败时返回 0。</summary>
    public int ValueAsInt32()
    {
        // The catch is reached by the checked double cast below. Other kinds return from the
        // switch or from TryParse.
        try
        {
            switch (_kind)
            {
                case FieldValueKind.Int64:
                case FieldValueKind.Bool:
                case FieldValueKind.DateTime:
                    return (int)_i64;

                case FieldValueKind.Double:
                    // Truncates toward zero; NaN and out-of-range doubles throw in the checked
                    // cast, so the catch returns 0 for these.
                    return checked((int)_d);

                case FieldValueKind.String:
                    // The Integer style rejects a decimal point, so "12" gives 12 and "12.0" gives
                    // 0.
                    return int.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : 0;

                default: return 0;   // Null
            }
        }
        catch (Exception) { return 0; }
    }

    /// <summary>基于物理类型安全转换为 int64。失败时返回 0。</summary>
    public long ValueAsInt64()
    {
        switch (_kind)
        {
            case FieldValueKind.Int64:
            case FieldValueKind.Bool:
            case FieldValueKind.DateTime:
                return _i64;

            case FieldValueKind.Double:
                // The cast truncates toward zero, so -2.7 gives -2 and 2.7 gives 2.
                return (long)_d;

            case FieldValueKind.String:
                // Text that does not parse gives 0, the same result as a genuine "0".
                return long.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var r) ? r : 0L;

            default: return 0L;   // Null
        }
    }

    /// <summary>基于物理类型安全转换为 string。Null 返回损坏值占位符。</summary>
    public string ValueAsString()
    {
        switch (_kind)
        {
            // This placeholder doubles as the failure marker that TryValueAsString checks.
            case FieldValueKind.Null: return bad_String;
            case FieldValueKind.String: return _s ?? bad_String;
            case FieldValueKind.Int64: return _i64.ToString(CultureInfo.InvariantCulture);
            case FieldValueKind.Double: return _d.ToString(CultureInfo.InvariantCulture);
            // These literals match bool.ToString(), so the output does not depend on culture.
            case FieldValueKind.Bool: return _i64 == 0 ? "False" : "True";
            // The invariant culture keeps the text the same on every machine.
            case FieldValueKind.DateTime: return new DateTime(_i64).ToString(CultureInfo.InvariantCulture);
            default: return bad_String;
        }
    }

    /// <summary>
    /// Returns false for a bad value or text that does not parse as an integer.
    /// </summary>
    public bool TryValueAsInt32(out int result)
    {
        // result is assigned before any check, so the out parameter is always set. It holds 0
        // whenever the method returns false.
        result = this.ValueAsInt32();

        if (IsBad) return false;
        // ValueAsInt32 returns 0 both for "0" and for "abc", so the text is parsed again to tell
        // them apart. "0" gives true and "abc" gives false.
        if (_kind == FieldValueKind.String)
            return int.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
        return true;
    }

    public bool TryValueAsDouble(out double result)
    {
        result = this.ValueAsDouble();
        
        // NaN is the only failure signal. Null, unparsable text and a stored NaN all give false.
        return !double.IsNaN(result);
    }

    public bool TryValueAsString(out string result)
    {
        result = this.ValueAsString();

        // Failure is detected by comparing with "--". A String that literally holds "--" therefore
        // also returns false.
        return result != bad_String;
    }

    // -----------------------------------------------------------------------
    // 相等 / 比较 / 哈希 — 基于 Kind, 数值型混合比较走 double
    // -----------------------------------------------------------------------
    public override bool Equals(object? obj) => obj is FieldValue f && Equals(f);

    public bool Equals(FieldValue rhs)
    {
        // Bad == Bad 视为相等
        bool lhsBad = IsBad, rhsBad = rhs.IsBad;
        // Any two bad values are equal, so a NaN Double equals a Null.
        if (lhsBad && rhsBad) return true;
        if (lhsBad || rhsBad) return false;

        // 物理类型不同时, 数值型尝试按 double 比较
        if (_kind != rhs._kind)
        {
            // Values of different numeric kinds are equal when they match as doubles, e.g. Int64
            // 1, Double 1.0 and Bool true. Large longs can compare equal after rounding to double.
            // The hash of numeric kinds is taken from the double value, so equal values hash alike.
            if (_kind is FieldValueKind.Int64 or FieldValueKind.Double or FieldValueKind.Bool or FieldValueKind.DateTime
                && rhs._kind is FieldValueKind.Int64 or FieldValueKind.Double or FieldValueKind.Bool or FieldValueKind.DateTime)
                return ValueAsDouble() == rhs.ValueAsDouble();
            // Different kinds that are not both numeric never match. For example, String "1" is
            // not equal to Int64 1.
            return false;
        }

        // Same-kind strings compare ordinally and case-sensitively. NaN has already been excluded
        // above, so a Double compares as an ordinary number.
        return _kind switch
        {
            FieldValueKind.String => string.Equals(_s, rhs._s, StringComparison.Ordinal),
            FieldValueKind.Int64  => _i64 == rhs._i64,
            FieldValueKind.Double => _d.Equals(rhs._d),
            FieldValueKind.Bool   => _i64 == rhs._i64,
            FieldValueKind.DateTime => _i64 == rhs._i64,
            _ => true,    // Null == Null
        };
    }

    public int CompareTo(FieldValue other)
    {
        // min_value 哨兵最小
        bool lhsMin = _kind == FieldValueKind.Double && _d.Equals(double.MinValue);
        // The min_value check runs before the bad check. This makes min_value smallest even when
        // the other side is bad.
        bool rhsMin = other._kind == FieldValueKind.Double && other._d.Equals(double.MinValue);
        if (lhsMin && rhsMin) return 0;
        if (lhsMin) return -1;
        if (rhsMin) return 1;

        // bad 值排末尾, 方便消费者排序时把损坏值沉底
        bool lhsBad = IsBad, rhsBad = other.IsBad;
        // Bad values sort after all good values. For example, the list [bad, "b", 3, min_value,
        // 1.5] sorts to min_value, 1.5, 3, "b", bad.
        if (lhsBad && rhsBad) return 0;
        if (lhsBad) return 1;
        if (rhsBad) return -1;

        // Mixed numeric kinds compare as doubles, so Bool true (1) sorts with Int64 1. A DateTime
        // sorts by its tick count.
        if (_kind != other._kind)
        {
            // 数值型统一走 double 比较
            if (_kind is FieldValueKind.Int64 or FieldValueKind.Double or FieldValueKind.Bool or FieldValueKind.DateTime
                && other._kind is FieldValueKind.Int64 or FieldValueKind.Double or FieldValueKind.Bool or FieldValueKind.DateTime)
                return ValueAsDouble().CompareTo(other.ValueAsDouble());
            // A string sorts after any number, whichever side it is on.
            return _kind == FieldValueKind.String ? 1 : -1;
        }

        // Strings are ordered with zh-CN culture rules and ignore case, so "A" and "a" compare as
        // 0 even though Equals finds them different. A new CultureInfo is created on every string
        // comparison.
        return _kind switch
        {
            FieldValueKind.String => string.Compare(_s, other._s,
                            new System.Globalization.CultureInfo("zh-CN"), System.Globalization.CompareOptions.IgnoreCase),// 支持中文拼音排序
            FieldValueKind.Int64  => _i64.CompareTo(other._i64),
            FieldValueKind.Double => _d.CompareTo(other._d),
            FieldValueKind.Bool   => _i64.CompareTo(other._i64),
            FieldValueKind.DateTime => _i64.CompareTo(other._i64),
            _ => 0,       // Null == Null
        };
    }

    // 非泛型 IComparable 转发 (消费者可能把 FieldValue 装箱进 IComparable 场景)
    public int CompareTo(object? obj) => obj is FieldValue f ? CompareTo(f) : 1;

    public override int GetHashCode()
    {
        // Every bad value hashes to 0, which matches Equals treating all bad values as equal.
        if (IsBad) return 0;
        return _kind switch
        {
            FieldValueKind.String => _s?.GetHashCode() ?? 0,
            FieldValueKind.Int64  => ValueAsDouble().GetHashCode(),
            FieldValueKind.Double => ValueAsDouble().GetHashCode(),
            FieldValueKind.Bool   => ValueAsDouble().GetHashCode(),
            FieldValueKind.DateTime => ValueAsDouble().GetHashCode(),
            _ => 0,   // Null
        };
    }
}

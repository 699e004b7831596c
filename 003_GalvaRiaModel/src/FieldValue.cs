/*
 * Holds one field value as a tagged union: the kind tag decides which of three slots is
 * meaningful. Integers, booleans and date ticks share the long slot, doubles use the double slot,
 * and text uses the string slot. Each constructor fills one slot and sets both the kind and a
 * separate datatype label. The ValueAs and TryValueAs readers convert from whatever kind is
 * stored, and ToString goes through ValueAsString with "--" as the fallback. Equals, GetHashCode
 * and CompareTo treat the four numeric kinds as one numeric space through ValueAsDouble, so an
 * integer 2 and a double 2.0 are equal and hash alike.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Globalization;

namespace GalvaRia.Model
{
	public readonly struct FieldValue : System.IEquatable<FieldValue>, IComparable<FieldValue>, IComparable
	{
		private readonly long _i64;
		private readonly double _d;
		private readonly string _s;
		/// <summary>
		/// The kind decides which slot is read; a default-initialized struct keeps the default
		/// kind, which IsBad reports as bad.
		/// </summary>
		private readonly FieldValueKind _kind;

		/// <summary>
		/// A label set by each constructor independently of the kind; the two-argument constructor
		/// can overwrite it.
		/// </summary>
		public FieldDataType datatype { get; }

		public FieldValueKind Kind => _kind;

		public object value
		{
			get
			{
				switch (_kind)
				{
					case FieldValueKind.Null:
						return DBNull.Value;
					case FieldValueKind.Int64:
						// An integer is boxed as int only when datatype still holds the default
						// FieldDataType value and the number fits in int; otherwise it stays long.
						if (datatype != default(FieldDataType) || _i64 < int.MinValue || _i64 > int.MaxValue)
						{
							return _i64;
						}
						return (int)_i64;
					case FieldValueKind.Double:
						return _d;
					case FieldValueKind.String:
						return _s;
					case FieldValueKind.Bool:
						return _i64 != 0L;
					case FieldValueKind.DateTime:
						// Rebuilt from the stored tick count, so the DateTimeKind of the original
						// value is not kept.
						return new DateTime(_i64);
					default:
						return _s;
				}
			}
		}

		public bool IsBad
		{
			get
			{
				// Covers default(FieldValue), which is what bad_value holds.
				if (_kind == default(FieldValueKind))
				{
					return true;
				}
				// A NaN double is also bad, so a value built from double.NaN compares and hashes
				// like bad_value.
				return _kind == FieldValueKind.Double && double.IsNaN(_d);
			}
		}

		public bool IsNull => _kind == FieldValueKind.Null;

		public override string ToString()
		{
			if (IsBad)
			{
				return bad_String;
			}
			// Any exception from formatting falls back to the same "--" text as a bad value.
			try
			{
				return ValueAsString();
			}
			catch (Exception)
			{
				return bad_String;
			}
		}

		public FieldValue(int v)
		{
			_i64 = v;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.Int64;
			datatype = FieldDataType.Integer;
		}

		public FieldValue(uint v)
		{
			_i64 = v;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.Int64;
			datatype = FieldDataType.Integer;
		}

		public FieldValue(long v)
		{
			_i64 = v;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.Int64;
			datatype = FieldDataType.Integer;
		}

		public FieldValue(ulong v)
		{
			_i64 = (long)v;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.Int64;
			datatype = FieldDataType.Integer;
		}

		public FieldValue(double v)
		{
			_i64 = 0L;
			_d = v;
			_s = null;
			_kind = FieldValueKind.Double;
			datatype = FieldDataType.Floating;
		}

		public FieldValue(string v)
		{
			_i64 = 0L;
			_d = 0d;
			_s = v;
			// A null string yields the Null kind while datatype still reads Text.
			_kind = v == null ? FieldValueKind.Null : FieldValueKind.String;
			datatype = FieldDataType.Text;
		}

		public FieldValue(bool v)
		{
			_i64 = v ? 1 : 0;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.Bool;
			datatype = FieldDataType.Boolean;
		}

		public FieldValue(DateTime v)
		{
			_i64 = v.Ticks;
			_d = 0d;
			_s = null;
			_kind = FieldValueKind.DateTime;
			datatype = FieldDataType.UserDefined;
		}

		/// <summary>
		/// Picks the slot and kind from the runtime type. Every signed and unsigned integer width
		/// down to byte widens into the long slot, float widens to double, and DBNull is treated
		/// like null.
		/// </summary>
		public FieldValue(object value)
		{
			_i64 = 0L;
			_d = 0d;
			_s = null;
			switch (value)
			{
				case null:
				case DBNull:
					_kind = FieldValueKind.Null;
					datatype = FieldDataType.UserDefined;
					break;
				case double doubleValue:
					_d = doubleValue;
					_kind = FieldValueKind.Double;
					datatype = FieldDataType.Floating;
					break;
				case float floatValue:
					_d = floatValue;
					_kind = FieldValueKind.Double;
					datatype = FieldDataType.Floating;
					break;
				case int intValue:
					_i64 = intValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case uint uintValue:
					_i64 = uintValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case long longValue:
					_i64 = longValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case ulong ulongValue:
					_i64 = (long)ulongValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case short shortValue:
					_i64 = shortValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case ushort ushortValue:
					_i64 = ushortValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case byte byteValue:
					_i64 = byteValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case sbyte sbyteValue:
					_i64 = sbyteValue;
					_kind = FieldValueKind.Int64;
					datatype = FieldDataType.Integer;
					break;
				case bool boolValue:
					_i64 = boolValue ? 1 : 0;
					_kind = FieldValueKind.Bool;
					datatype = FieldDataType.Boolean;
					break;
				case string text:
					_s = text;
					_kind = FieldValueKind.String;
					datatype = FieldDataType.Text;
					break;
				case DateTime time:
					_i64 = time.Ticks;
					_kind = FieldValueKind.DateTime;
					datatype = FieldDataType.UserDefined;
					break;
				default:
					// Any other type is kept as its ToString text with datatype UserDefined; a
					// null ToString result makes the value Null.
					_s = value.ToString();
					_kind = _s == null ? FieldValueKind.Null : FieldValueKind.String;
					datatype = FieldDataType.UserDefined;
					break;
			}
		}

		/// <summary>
		/// Runs the object constructor first, so the kind still comes from the value's runtime type
		/// and only the datatype label is replaced.
		/// </summary>
		public FieldValue(FieldDataType type, object value) : this(value)
		{
			datatype = type;
		}

		public double ValueAsDouble()
		{
			switch (_kind)
			{
				case FieldValueKind.Double:
					return _d;
				case FieldValueKind.Int64:
				case FieldValueKind.Bool:
				case FieldValueKind.DateTime:
					// Bool gives 0 or 1, and DateTime gives its tick count.
					return _i64;
				case FieldValueKind.String:
					// Text is parsed with the invariant culture, so "1.5" gives 1.5, while "1,5"
					// does not parse and gives NaN.
					return double.TryParse(_s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
				default:
					return double.NaN;
			}
		}

		public int ValueAsInt32()
		{
			try
			{
				switch (_kind)
				{
					case FieldValueKind.Int64:
					case FieldValueKind.Bool:
					case FieldValueKind.DateTime:
						return (int)_i64;
					case FieldValueKind.Double:
						// This is a checked cast. A double such as 3e10 overflows int, the
						// exception is caught below, and the result is 0, while 2.9 truncates to
						// 2.
						return checked((int)_d);
					case FieldValueKind.String:
						// Unparsable text gives 0, which looks the same as a stored zero;
						// TryValueAsInt32 parses again to tell them apart.
						return int.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
					default:
						return 0;
				}
			}
			catch (Exception)
			{
				return 0;
			}
		}

		public long ValueAsInt64()
		{
			switch (_kind)
			{
				case FieldValueKind.Int64:
				case FieldValueKind.Bool:
				case FieldValueKind.DateTime:
					return _i64;
				case FieldValueKind.Double:
					return (long)_d;
				case FieldValueKind.String:
					return long.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed) ? parsed : 0L;
				default:
					return 0L;
			}
		}

		public string ValueAsString()
		{
			switch (_kind)
			{
				case FieldValueKind.Null:
					// Null and unknown kinds render as bad_String, which TryValueAsString uses as
					// its failure marker.
					return bad_String;
				case FieldValueKind.String:
					return _s ?? bad_String;
				case FieldValueKind.Int64:
					return _i64.ToString(CultureInfo.InvariantCulture);
				case FieldValueKind.Double:
					return _d.ToString(CultureInfo.InvariantCulture);
				case FieldValueKind.Bool:
					return _i64 == 0L ? "False" : "True";
				case FieldValueKind.DateTime:
					return new DateTime(_i64).ToString(CultureInfo.InvariantCulture);
				default:
					return bad_String;
			}
		}

		public bool TryValueAsInt32(out int result)
		{
			// A bad value or text that does not parse as an integer reports false.
			result = ValueAsInt32();
			// Every false return leaves result at 0, since bad kinds, NaN doubles and unparsable
			// text all make ValueAsInt32 return 0.
			if (IsBad)
			{
				return false;
			}
			return _kind != FieldValueKind.String || int.TryParse(_s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
		}

		public bool TryValueAsDouble(out double result)
		{
			// False for bad values, Null, NaN doubles and text that does not parse as a number.
			result = ValueAsDouble();
			return !double.IsNaN(result);
		}

		public bool TryValueAsString(out string result)
		{
			result = ValueAsString();
			// A stored string that is exactly "--" also reports false, because it cannot be told
			// apart from the marker.
			return result != bad_String;
		}

		public override bool Equals(object obj)
		{
			return obj is FieldValue other && Equals(other);
		}

		public bool Equals(FieldValue rhs)
		{
			bool leftBad = IsBad;
			bool rightBad = rhs.IsBad;
			// Any two bad values are equal, whether default or NaN, and a bad value equals nothing
			// else.
			if (leftBad && rightBad)
			{
				return true;
			}
			if (leftBad || rightBad)
			{
				return false;
			}
			if (_kind != rhs._kind)
			{
				bool leftNumeric = _kind == FieldValueKind.Int64 || _kind == FieldValueKind.Double || _kind == FieldValueKind.Bool || _kind == FieldValueKind.DateTime;
				bool rightNumeric = rhs._kind == FieldValueKind.Int64 || rhs._kind == FieldValueKind.Double || rhs._kind == FieldValueKind.Bool || rhs._kind == FieldValueKind.DateTime;
				if (leftNumeric && rightNumeric)
				{
					// Mixed numeric kinds meet as doubles: Int64 1 equals Bool true and Double
					// 1.0, and a DateTime compares by its tick count.
					return ValueAsDouble() == rhs.ValueAsDouble();
				}
				return false;
			}
			switch (_kind)
			{
				case FieldValueKind.Int64:
				case FieldValueKind.Bool:
				case FieldValueKind.DateTime:
					return _i64 == rhs._i64;
				case FieldValueKind.Double:
					return _d.Equals(rhs._d);
				case FieldValueKind.String:
					// Ordinal and case-sensitive.
					return string.Equals(_s, rhs._s, StringComparison.Ordinal);
				default:
					return true;
			}
		}

		public int CompareTo(FieldValue other)
		{
			// min_value sorts ahead of everything, bad values included, so it works as the lowest
			// sentinel.
			bool leftMin = _kind == FieldValueKind.Double && _d.Equals(double.MinValue);
			bool rightMin = other._kind == FieldValueKind.Double && other._d.Equals(double.MinValue);
			if (leftMin && rightMin)
			{
				return 0;
			}
			if (leftMin)
			{
				return -1;
			}
			if (rightMin)
			{
				return 1;
			}
			bool leftBad = IsBad;
			bool rightBad = other.IsBad;
			if (leftBad && rightBad)
			{
				return 0;
			}
			// Bad values sort after all good ones.
			if (leftBad)
			{
				return 1;
			}
			if (rightBad)
			{
				return -1;
			}
			if (_kind != other._kind)
			{
				bool leftNumeric = _kind == FieldValueKind.Int64 || _kind == FieldValueKind.Double || _kind == FieldValueKind.Bool || _kind == FieldValueKind.DateTime;
				bool rightNumeric = other._kind == FieldValueKind.Int64 || other._kind == FieldValueKind.Double || other._kind == FieldValueKind.Bool || other._kind == FieldValueKind.DateTime;
				if (leftNumeric && rightNumeric)
				{
					return ValueAsDouble().CompareTo(other.ValueAsDouble());
				}
				// Numeric kinds sort before non-numeric ones; other mismatches order by kind.
				if (leftNumeric != rightNumeric)
				{
					return leftNumeric ? -1 : 1;
				}
				// Falls back to enum order, for example for Null against String.
				return _kind.CompareTo(other._kind);
			}
			switch (_kind)
			{
				case FieldValueKind.Int64:
				case FieldValueKind.Bool:
				case FieldValueKind.DateTime:
					return _i64.CompareTo(other._i64);
				case FieldValueKind.Double:
					return _d.CompareTo(other._d);
				case FieldValueKind.String:
					// Strings are ordered case-insensitively under the zh-CN culture's rules, with
					// a new CultureInfo built on each call.
					return string.Compare(_s, other._s, new CultureInfo("zh-CN"), CompareOptions.IgnoreCase);
				default:
					return 0;
			}
		}

		public int CompareTo(object obj)
		{
			if (obj is FieldValue other)
			{
				return CompareTo(other);
			}
			// Anything that is not a FieldValue, null included, sorts before this value.
			return 1;
		}

		public override int GetHashCode()
		{
			if (IsBad)
			{
				return 0;
			}
			switch (_kind)
			{
				case FieldValueKind.Null:
					return 0;
				case FieldValueKind.Int64:
				case FieldValueKind.Bool:
				case FieldValueKind.DateTime:
				case FieldValueKind.Double:
					// Hashing the double form keeps hashes consistent with Equals across numeric
					// kinds: Int64 2 and Double 2.0 both hash as 2.0.
					return ValueAsDouble().GetHashCode();
				case FieldValueKind.String:
					return _s != null ? _s.GetHashCode() : 0;
				default:
					return 0;
			}
		}

		public static readonly FieldValue bad_value = default(FieldValue);
		/// <summary>
		/// Sorts below every other value in CompareTo.
		/// </summary>
		public static readonly FieldValue min_value = new FieldValue(double.MinValue);
		/// <summary>
		/// Text returned for bad or null values; TryValueAsString treats it as failure.
		/// </summary>
		public static readonly string bad_String = "--";
	}
}

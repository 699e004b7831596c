/*
 * Describes one quote field, identified by a numeric field id together with a trade class. Display
 * name, data type and the attached field info are descriptive only. Equality, hashing and ordering
 * use the id first and the trade class second, so two fields with the same pair are
 * interchangeable as dictionary keys or in sorted lists.
 */
using System;

namespace GalvaRia.Model
{
    public sealed class QuoteField : IEquatable<QuoteField>, IComparable<QuoteField>, System.IComparable
    {
        static readonly Type _defaultValueType = typeof(string);

        public string FieldUniqueID => $"quote_{FieldID}";
        public uint FieldID { get; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Falls back to string when no field info is attached.
        /// </summary>
        public Type ValueType => Info?.ValueType ?? _defaultValueType;
        public PrivotecFieldInfo Info { get; set; }
        public FieldDataType DataType { get; }

        public bool IsBad
        {
            get
            {
                // Id 0 marks an unusable field.
                return FieldID == 0;
            }
        }

        public string UniqueName => DisplayName;

        /// <summary>
        /// This value is part of equality and the hash code, so changing it on an instance already
        /// used as a key changes that instance's hash.
        /// </summary>
        public int FieldTradeClass = 1;

        public QuoteField(uint field_id, string display_name = "", FieldDataType data_type = FieldDataType.UserDefined, int tradeclass = 1)
        {
            FieldID = field_id;
            DisplayName = display_name;
            DataType = data_type;
            FieldTradeClass = tradeclass;
        }

        public override string ToString()
        {
            return $"Field_{FieldID}";
        }

        public override bool Equals(object obj) => obj is QuoteField other && Equals(other);

        public bool Equals(QuoteField other) => EqualHelper(this, other);

        public static bool operator ==(QuoteField left, QuoteField right)
        {
            if (left is null) return right is null;
            if (right is null) return false;
            return EqualHelper(left, right);
        }

        public static bool operator !=(QuoteField left, QuoteField right) => !(left == right);

        static bool EqualHelper(QuoteField left, QuoteField right)
        {
            return left is not null && right is not null && left.FieldID == right.FieldID && left.FieldTradeClass == right.FieldTradeClass;
        }

        /// <summary>
        /// Hashes the same two values that EqualHelper compares.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(FieldID, FieldTradeClass);

        public int CompareTo(QuoteField other)
        {
            // A null argument sorts before this instance.
            if (other == null)
                return 1;

            int result = this.FieldID.CompareTo(other.FieldID);
            if (result != 0)
                return result;
            return this.FieldTradeClass.CompareTo(other.FieldTradeClass);
        }

        public int CompareTo(object obj)
        {
            // Anything that is not a QuoteField, including null, makes this instance sort first.
            if (!(obj is QuoteField other))
                return -1;
            return CompareTo(other);
        }

        public static int GetRealId(int id)
        {
            // One specific incoming id is replaced by 55; every other id passes through unchanged.
            if (id == 3902222)
            {
                id = 55;
            }

            return id;
        }
    }
}

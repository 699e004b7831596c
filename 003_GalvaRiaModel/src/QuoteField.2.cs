/*
 * Identifies a quote snapshot field by a numeric id and a trade class, carrying a display name,
 * data type and optional field info. Equality, hashing and ordering all use the id and trade class
 * together, so two fields with the same id but different classes are distinct keys; the display
 * name plays no part in them.
 */
using System;
using System.ComponentModel;

namespace GalvaRia.Model
{
    /// <summary>
    /// 快照字段类
    /// </summary>
    public sealed class QuoteField: IEquatable<QuoteField>, IComparable<QuoteField>, IComparable
    {
        private static readonly Type _defaultValueType= typeof(string);
        /// <summary>
        /// Part of equality and the hash, so it must not change while the field is stored in a
        /// hash-based collection; defaults to 1.
        /// </summary>
        public int FieldTradeClass = 1;
        /// <summary>
        /// Built from the id alone, so fields that differ only in trade class share this string.
        /// </summary>
        public string FieldUniqueID { get { return "quote_" + FieldID; } }
        public uint FieldID { get; }
        public string DisplayName { get; set; }
        public Type ValueType
        {
            // Falls back to string when no Info is set or Info reports no type.
            get { return Info?.ValueType ?? _defaultValueType; }
        }

        public PrivotecFieldInfo Info { get; set; }
        public FieldDataType DataType { get; }
        /// <summary>
        /// Id 0 marks an invalid field.
        /// </summary>
        public bool IsBad { get { return (FieldID == 0); } }

        public string UniqueName
        {
            get { return DisplayName; }
        }
        public QuoteField(uint field_id, string display_name = "", FieldDataType data_type = FieldDataType.UserDefined, int tradeclass = 1)
        {
            this.FieldID = field_id;
            this.DisplayName = display_name;
            this.DataType = data_type;
            this.FieldTradeClass = tradeclass;
        }

        public override string ToString()
        {
            return string.Format("Field_{0}", FieldID);
        }

        public override bool Equals(object obj)
        {
            var bValue = obj as QuoteField;
            return (bValue!= null) && Equals(bValue);
        }
        //字段相等条件：字段ID一致(FieldID)
        public bool Equals(QuoteField other)
        {
            return EqualHelper(this, other);
        }
        
        //字段相等条件：字段ID一致(FieldID)
        public static bool operator ==(QuoteField left, QuoteField right)
        {
            if (left is null)
            {
                return right is null;
            }

            if (right is null)
            {
                return false;
            }
            return EqualHelper(left, right);
        }
        public static bool operator !=(QuoteField left, QuoteField right)
        {
            return !(left == right);
        }

        //字段相等条件：字段ID一致(FieldID)
        private static bool EqualHelper(QuoteField left, QuoteField right)
        {
            // These null checks go through the overloaded operators, which settle a null operand
            // before ever calling back here, so they do not recurse.
            if (left != null && right != null)
            {
                return left.FieldID == right.FieldID && left.FieldTradeClass == right.FieldTradeClass;
            }
            return (left == null) && (right == null);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(FieldID, FieldTradeClass);
        }

        public int CompareTo(QuoteField other)
        {
            // Any field sorts after null; otherwise ids decide and trade class breaks ties, e.g.
            // (10,1) < (10,2) < (11,1).
            if (other == null)
            {
                return 1;
            }
            var compare = FieldID.CompareTo(other.FieldID);
            if (compare != 0)
            {
                return compare;
            }
            return FieldTradeClass.CompareTo(other.FieldTradeClass);
        }

        public int CompareTo(object obj)
        {
            var bValue = obj as QuoteField;
            //object转换不成功，返回-1
            if (bValue == null)
            {
                return -1;
            }

            return CompareTo(bValue);
        }
        // 检查自选股字段是否有变化, 如果有变化, 则返回转换后的新字段
        public static int GetRealId(int id)
        {
            // 快照衍生出来的昨收价, 需转换为55号字段
            if (id == 3902222)
            {
                // Any other id is returned unchanged.
                id = 55;
            }
            return id;
        }
    }
}

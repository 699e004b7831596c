/*
 * Holds per-security quote values keyed by field id, each value stored in a small typed cell with
 * a write version. It also accumulates changed-field lists per security. QuoteFieldMapping
 * resolves fields by id and caches the ids of a few special fields. QuoteRow creates cells lazily
 * and stamps every write with the caller's version. QuoteValueCell keeps numbers unboxed and boxes
 * them only when read. ChangedFieldsAggregator merges field lists across passes while ignoring
 * repeats of a security within a single pass.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Protocols
{
    internal static class QuoteFieldMapping
    {
        /// <summary>
        /// Read once when the class initializes, so the Is* checks below are plain integer
        /// comparisons.
        /// </summary>
        internal static readonly uint FullCodeFieldId = QuoteFields.full_code.FieldID;
        internal static readonly uint DateTimeFieldId = QuoteFields.date_time.FieldID;
        internal static readonly uint TradeTimeFieldId = QuoteFields.trade_time.FieldID;
        internal static readonly uint TimeStampFieldId = QuoteFields.TimeStamp.FieldID;
        internal static readonly uint TransactionAmountFieldId = QuoteFields.transaction_amount.FieldID;

        internal static QuoteField GetQuoteField(uint fieldId) => DataModelConstants.GetQuoteField(fieldId, 1);
        internal static bool IsFullCode(uint fieldId) => fieldId == FullCodeFieldId;
        internal static bool IsDateTime(uint fieldId) => fieldId == DateTimeFieldId;
        internal static bool IsTradeTime(uint fieldId) => fieldId == TradeTimeFieldId;
        internal static bool IsTimeStamp(uint fieldId) => fieldId == TimeStampFieldId;
        internal static bool IsTransactionAmount(uint fieldId) => fieldId == TransactionAmountFieldId;
    }

    internal sealed class QuoteRow
    {
        /// <summary>
        /// Holds one cell per field id. A field that has never been written has no cell.
        /// </summary>
        private readonly Dictionary<uint, QuoteValueCell> _cells = new();

        public int Count => _cells.Count;

        private QuoteValueCell GetOrCreate(uint fieldId)
        {
            if (!_cells.TryGetValue(fieldId, out var cell))
            {
                cell = new QuoteValueCell();
                _cells[fieldId] = cell;
            }
            return cell;
        }

        /// <summary>
        /// Reads the cell's write version. 0 if the cell is absent (no value ever written).
        /// </summary>
        public long GetWriteVersion(QuoteField field)
            => _cells.TryGetValue(field.FieldID, out var cell) ? cell.WriteVersion : 0L;

        /// <summary>
        /// Gets (or creates) the cell for writing and stamps it with the given version.
        /// </summary>
        private QuoteValueCell GetCellForWrite(QuoteField field, long version)
        {
            // The version is stamped before the value is set, so every Set* method marks the cell
            // even when the value itself has not changed.
            var cell = GetOrCreate(field.FieldID);
            cell.WriteVersion = version;
            return cell;
        }

        public void SetDouble(QuoteField field, double value, long version) => GetCellForWrite(field, version).SetDouble(value);
        public void SetInt32(QuoteField field, int value, long version) => GetCellForWrite(field, version).SetInt32(value);
        public void SetString(QuoteField field, string value, long version) => GetCellForWrite(field, version).SetString(value);
        public void SetDbNull(QuoteField field, long version) => GetCellForWrite(field, version).SetDbNull();

        /// <summary>
        /// Values that are neither double, int nor string are kept as Other. For example, a boxed
        /// long 5L is stored as Other, and TryGetDouble then returns false for it.
        /// </summary>
        public void SetObject(QuoteField field, object? value, long version) => GetCellForWrite(field, version).SetFromObject(value);

        public bool TryGetValue(QuoteField field, out object value)
        {
            if (_cells.TryGetValue(field.FieldID, out var cell))
            {
                // Returns true for a cell holding DbNull as well, in which case value is
                // DBNull.Value and not null.
                value = cell.GetBoxedValue()!;
                return true;
            }

            value = null!;
            return false;
        }

        public bool TryGetDouble(QuoteField field, out double value)
        {
            // Only a Double cell succeeds. Int32 cells are not converted and report NaN with
            // false.
            if (_cells.TryGetValue(field.FieldID, out var cell))
                return cell.TryGetDouble(out value);

            value = double.NaN;
            return false;
        }
    }

    internal sealed class QuoteValueCell
    {
        /// <summary>
        /// Kind decides how Numeric and Reference are read. Numeric holds either the raw bits of a
        /// double or an int value. Reference holds a string, DBNull, another object, or a cached
        /// box.
        /// </summary>
        public QuoteValueKind Kind;
        public long WriteVersion;
        public long Numeric;
        public object? Reference;

        public void SetDouble(double value)
        {
            Kind = QuoteValueKind.Double;
            Numeric = BitConverter.DoubleToInt64Bits(value);
            // Reference must be cleared here. Otherwise a box cached by GetBoxedValue for an
            // earlier double would be returned in place of this new value.
            Reference = null;
        }

        public void SetInt32(int value)
        {
            Kind = QuoteValueKind.Int32;
            Numeric = value;
            Reference = null;
        }

        public void SetString(string value)
        {
            Kind = QuoteValueKind.String;
            Numeric = 0;
            Reference = value;
        }

        public void SetDbNull()
        {
            Kind = QuoteValueKind.DbNull;
            Numeric = 0;
            // DBNull.Value is stored as well, so readers that look at Reference see the same value
            // GetBoxedValue returns.
            Reference = DBNull.Value;
        }

        public void SetOther(object value)
        {
            Kind = QuoteValueKind.Other;
            Numeric = 0;
            Reference = value;
        }

        public void SetFromObject(object? value)
        {
            switch (value)
            {
                case null or DBNull:
                    SetDbNull();
                    break;
                case double doubleValue:
                    SetDouble(doubleValue);
                    break;
                case int intValue:
                    SetInt32(intValue);
                    break;
                case string stringValue:
                    SetString(stringValue);
                    break;
                default:
                    SetOther(value);
                    break;
            }
        }

        /// <summary>
        /// Returns a cached boxed instance of the stored value.
        /// Double and int cells cache their first GetBoxedValue() result in Reference,
        /// so repeated reads of the same cell return the same object instance.
        /// </summary>
        public object? GetBoxedValue()
        {
            switch (Kind)
            {
                case QuoteValueKind.Double:
                    // A box is cached only after a read. A later SetDouble or SetInt32 clears it,
                    // and a value of the other numeric kind fails this type test and is boxed
                    // again.
                    if (Reference is double)
                        return Reference;
                    object boxedDouble = BitConverter.Int64BitsToDouble(Numeric);
                    Reference = boxedDouble;
                    return boxedDouble;
                case QuoteValueKind.Int32:
                    if (Reference is int)
                        return Reference;
                    object boxedInt = (int)Numeric;
                    Reference = boxedInt;
                    return boxedInt;
                case QuoteValueKind.String:
                    return Reference;
                case QuoteValueKind.DbNull:
                    return DBNull.Value;
                case QuoteValueKind.Other:
                    return Reference;
                // Reached only for a cell that was never set through a Set* method.
                default:
                    return null;
            }
        }

        public bool TryGetDouble(out double value)
        {
            if (Kind == QuoteValueKind.Double)
            {
                value = BitConverter.Int64BitsToDouble(Numeric);
                return true;
            }

            value = double.NaN;
            return false;
        }
    }

    internal static class ChangedFieldsAggregator
    {
        /// <summary>
        /// Records each security at most once per pass, tracked by seenThisCall. Returns false for
        /// a repeat so the caller can skip it.
        /// </summary>
        internal static bool Append(
            Dictionary<Security, List<QuoteField>> records,
            HashSet<Security> seenThisCall,
            Security se,
            List<QuoteField> template)
        {
            if (!seenThisCall.Add(se))
                return false;  // Already processed in this pass — skip to prevent double-counting

            if (!records.TryGetValue(se, out var existing))
            {
                // The template is copied, so later changes to the caller's list do not reach
                // stored entries.
                records[se] = new List<QuoteField>(template);
            }
            else
            {
                // Across passes the fields are appended without removing duplicates. For example,
                // [A,B] followed by a later pass with [A,B] gives [A,B,A,B].
                existing.AddRange(template);
            }
            return true;
        }
    }
}

/*
 * Wraps a V3 quote response whose body may be decoded HqFile tables, a plain string or JSON, and
 * presents it in several shapes: merged field rows, a UI table, XML, DataSets and dictionaries
 * keyed by security. Every view starts from DecodeAllHqFiles, which decodes once and caches the
 * files until Reset clears them. GetRows merges the valid files into one row list. GetQuoteTable
 * and the PushKey fallback both read from that list, so their results are cached as well. The
 * dictionary and DataSet views are rebuilt from the cached files on every call.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using System.Collections;
using System.Data;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;
using HqFileField = App.QuoteAdapters.QuoteFieldIds;
using QuoteColumnUi = GalvaRia.Interface.QuoteResponse.QuoteDataColumn;
using QuoteTableUi = GalvaRia.Interface.QuoteResponse.QuoteDataTable;
using QuoteRowUi = GalvaRia.Interface.QuoteResponse.QuoteDataRow;
using HqFileValue = App.QuoteAdapters.ValueConverter;

namespace GalvaRia.QuoteCenter.Protocols
{
    /// <summary>Response model for V3 HqFile/String/Json frames.</summary>
    public class DataResponseV3 : ProtocolDataResponseV3, GalvaRia.Interface.QuoteResponse.IDataResponseV3, GalvaRia.Interface.QuoteResponse.IDataResponse
    {
        /// <summary>
        /// Cache for AsOriginalDataSet; it stays null while the response is bad.
        /// </summary>
        private DataSet _originalDataset;
        /// <summary>
        /// Merged rows from GetRows, built on the first call and cleared by Reset.
        /// </summary>
        private List<Dictionary<QuoteField, FieldValue>> _rows;
        private QuoteTableUi _quoteTable;
        /// <summary>
        /// Decoded files that every view shares. Non-HqFile bodies get an empty list, so decoding
        /// is attempted only once.
        /// </summary>
        private IReadOnlyList<QuoteDecodedFile> _cachedHqFiles;
        private bool _isUseInt64Time;

        /// <summary>
        /// Builds the shared key that routes pushes to subscribers, in the form method_market.
        /// Example: method "m" whose first row's full_code parses to market X gives "m_X".
        /// </summary>
        public override DataPushKey PushKey
        {
            get
            {
                string method = V3Method;
                IReadOnlyDictionary<string, string> info = V3ResponseInfo;
                // subfundcalc keys on the "class" parameter, with a fixed fallback when it is
                // absent or empty, and appends any "money" value. This matches the form
                // DataSubscriptionV3.PushKey builds from a request's "market" and "money".
                if (method == "subfundcalc")
                {
                    info.TryGetValue("class", out string classValue);
                    if (string.IsNullOrEmpty(classValue))
                        classValue = "UUUU";
                    string sharedKey = $"{method}_{Market.Parse(classValue)}";
                    if (info.TryGetValue("money", out string money))
                        sharedKey += money;
                    return new DataPushKey { SharedKey = sharedKey };
                }
                // Realtime order pushes need a "market" parameter; without it the returned key has
                // no SharedKey set.
                if (method == "subrealorder" || method == "pushrealorder")
                {
                    if (info.TryGetValue("market", out string market))
                        return new DataPushKey { SharedKey = "subrealorder_" + Market.Parse(market) };
                    return new DataPushKey();
                }
                // For other methods the market comes from the first merged row that has a
                // full_code, which forces GetRows to build and cache the rows.
                Security security = TryGetFirstSecurity();
                if (Security.IsNullOrBad(security))
                    return new DataPushKey();
                string key = $"{method}_{security.Market}";
                return new DataPushKey { SharedKey = key };
            }
        }

        public bool IsUseInt64Time
        {
            get { return _isUseInt64Time; }
            set { _isUseInt64Time = value; }
        }

        /// <summary>
        /// Concatenates the field ids of all decoded files in file order, invalid files included,
        /// and keeps duplicates across files. The list is built fresh on each access.
        /// </summary>
        public List<uint> ListFieldId
        {
            get
            {
                List<uint> result = new List<uint>();
                foreach (QuoteDecodedFile file in DecodeAllHqFiles())
                {
                    foreach (uint fieldId in file.FieldIds)
                        result.Add(fieldId);
                }
                return result;
            }
        }

        private IReadOnlyList<QuoteDecodedFile> DecodeAllHqFiles()
        {
            // Reset is the only method here that clears this cache.
            if (_cachedHqFiles != null)
                return _cachedHqFiles;
            if (!IsV3HqFile)
            {
                _cachedHqFiles = new List<QuoteDecodedFile>();
                return _cachedHqFiles;
            }
            // The push flag comes from the response itself, so push and reply frames are decoded
            // with different options.
            _cachedHqFiles = DecodeHqFiles(new QuoteDecodeOptions(IsPushResponse, false, true));
            return _cachedHqFiles;
        }

        public DataResponseV3()
            : base()
        {
        }

        /// <summary>
        /// Public entry to the merge. The merge-key description and file count from the private
        /// overload are dropped.
        /// </summary>
        public List<Dictionary<QuoteField, FieldValue>> GetRows()
        {
            if (_rows == null)
            {
                string mergeKey;
                int fileCount;
                _rows = GetRows(out mergeKey, out fileCount);
            }
            return _rows;
        }

        /// <summary>
        /// Builds the UI table once from the merged rows. Each UI row wraps the same dictionary
        /// instance that GetRows returns, so a change through one is seen through the other.
        /// ExtraFields is always empty.
        /// </summary>
        public QuoteTableUi GetQuoteTable()
        {
            if (_quoteTable != null)
                return _quoteTable;
            List<Dictionary<QuoteField, FieldValue>> rows = GetRows();
            List<QuoteColumnUi> columns = BuildColumns(rows);
            List<QuoteRowUi> uiRows = new List<QuoteRowUi>(rows.Count);
            foreach (Dictionary<QuoteField, FieldValue> row in rows)
                uiRows.Add(new QuoteRowUi { Fields = row });
            _quoteTable = new QuoteTableUi
            {
                Columns = columns,
                Rows = uiRows,
                ExtraFields = new Dictionary<QuoteField, FieldValue>(),
            };
            return _quoteTable;
        }

        /// <summary>
        /// HqFile bodies become XML built from their DataSets, string and JSON bodies are returned
        /// as their raw text, and anything else yields an empty string.
        /// </summary>
        public string ToXml()
        {
            if (IsV3HqFile)
                return ToXmlString();
            if (IsV3String)
                return AsString();
            if (IsV3Json)
                return AsString();
            return string.Empty;
        }

        /// <summary>
        /// Each valid file's DataSet is written without schema, and the fragments are joined inside
        /// one ResponseV3 element that follows a leading newline.
        /// </summary>
        internal string ToXmlString()
        {
            if (!IsV3HqFile)
                return string.Empty;
            string result = string.Empty;
            foreach (DataSet dataSet in AsDataSets())
            {
                System.IO.StringWriter writer = new System.IO.StringWriter();
                dataSet.WriteXml(writer, XmlWriteMode.IgnoreSchema);
                result += writer.ToString();
            }
            return "\n<ResponseV3>" + result + "</ResponseV3>";
        }

        /// <summary>
        /// Returns one DataSet named HqFile per valid file, each holding a single table. Invalid
        /// files are skipped, and new sets are built on every call.
        /// </summary>
        public IEnumerable<DataSet> AsDataSets()
        {
            List<DataSet> dataSets = new List<DataSet>();
            foreach (QuoteDecodedFile file in DecodeAllHqFiles())
            {
                if (!file.IsValid)
                    continue;
                DataSet ds = new DataSet("HqFile");
                ds.Tables.Add(ConvertToDataTable(file));
                dataSets.Add(ds);
            }
            return dataSets;
        }

        /// <summary>
        /// Keys rows by the security parsed from their full_code value. Rows without a usable
        /// security are dropped, and a later row for the same security replaces an earlier one,
        /// even across files.
        /// </summary>
        public Dictionary<Security, Dictionary<QuoteField, object>> AsSecurityDic()
        {
            Dictionary<Security, Dictionary<QuoteField, object>> result = new Dictionary<Security, Dictionary<QuoteField, object>>();
            foreach (QuoteDecodedFile file in DecodeAllHqFiles())
                FillSecurityDic(file, result);
            return result;
        }

        /// <summary>
        /// Groups securities by the string form of outerKey's value. Rows that lack that field or
        /// hold null under it fall under the empty-string key.
        /// </summary>
        public Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>> AsNestSecurityDic(QuoteField outerKey)
        {
            Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>> result =
                new Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>>();
            foreach (QuoteDecodedFile file in DecodeAllHqFiles())
                FillNestedSecurityDic(file, result, outerKey);
            return result;
        }

        internal DataResponseV3(PackReceivedEventArgs data)
            : base(data)
        {
        }

        /// <summary>
        /// Copies every table from AsDataSets into one DataSet, renaming them DataTable_0,
        /// DataTable_1 and so on in file order. When the response is bad it returns null, and that
        /// null is not cached.
        /// </summary>
        public DataSet AsOriginalDataSet()
        {
            if (_originalDataset != null)
                return _originalDataset;
            if (IsBad)
                return _originalDataset;
            DataSet dualDataset = new DataSet("HqFile");
            int fileIndex = 0;
            foreach (DataSet current in AsDataSets())
            {
                foreach (DataTable table in current.Tables)
                {
                    table.TableName = $"DataTable_{fileIndex++}";
                    dualDataset.Tables.Add(table.Copy());
                }
            }
            _originalDataset = dualDataset;
            return _originalDataset;
        }

        /// <summary>
        /// Drops every cached view, so the next call decodes the frame again and rebuilds from it.
        /// </summary>
        public override void Reset()
        {
            _rows = null;
            _quoteTable = null;
            _originalDataset = null;
            _cachedHqFiles = null;
        }

        /// <summary>
        /// Scales limit by 10000, then groups rows by their group key, leaving out any row whose
        /// transaction_amount is a double below the scaled limit. Example: limit 5 becomes 50000,
        /// so a row with amount 40000.0 is dropped and one with 50000.0 is kept. A limit of 0 keeps
        /// every row.
        /// </summary>
        public Dictionary<string, List<Dictionary<uint, string>>> AsSecurityDicForBigTrade(int limit)
        {
            limit *= 10000;
            var result = new Dictionary<string, List<Dictionary<uint, string>>>();
            foreach (QuoteDecodedFile file in DecodeAllHqFiles())
                FillBigTradeDic(file, result, limit);
            return result;
        }

        private static DataTable ConvertToDataTable(QuoteDecodedFile file)
        {
            DataTable dataTable = new DataTable();
            var columnIndex = new List<int>(file.Columns.Count);
            var columnNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (QuoteDecodedColumn col in file.Columns)
            {
                string columnName = HqFileField.GetQuoteField(col.FieldId).ToString();
                // If two field ids map to the same quote field, the first column wins.
                if (!columnNames.Add(columnName))
                {
                    // -1 marks a skipped column, so the row loop below can still index values by
                    // their position in the file.
                    columnIndex.Add(-1);
                    continue;
                }
                // Attribute mapping makes WriteXml emit each value as an attribute of the row
                // element rather than as a child element.
                var dataColumn = new DataColumn(columnName, col.DataType)
                {
                    ReadOnly = true,
                    ColumnMapping = MappingType.Attribute
                };
                columnIndex.Add(dataTable.Columns.Count);
                dataTable.Columns.Add(dataColumn);
            }
            // BeginLoadData suspends notifications, index upkeep and constraints while rows are
            // added; EndLoadData restores them.
            dataTable.BeginLoadData();
            dataTable.MinimumCapacity = file.Rows.Count;
            foreach (QuoteDecodedRow row in file.Rows)
            {
                DataRow item = dataTable.NewRow();
                // The loop stops at the shorter of the column count and the value count, so a
                // short row leaves its remaining cells as DBNull.
                for (int i = 0; i < file.Columns.Count && i < row.Values.Length; i++)
                    if (columnIndex[i] >= 0)
                        item[columnIndex[i]] = HqFileValue.ToRawValue(in row.Values[i]);
                dataTable.Rows.Add(item);
            }
            dataTable.EndLoadData();
            return dataTable;
        }

        private static void FillSecurityDic(QuoteDecodedFile file, Dictionary<Security, Dictionary<QuoteField, object>> result)
        {
            foreach (QuoteDecodedRow row in file.Rows)
            {
                var security = Security.BadSecurity;
                var quoteRow = new Dictionary<QuoteField, object>(file.FieldIds.Count);
                // The row dictionary is filled before the security is known, and it is discarded
                // when no valid full_code was found.
                FillRowFields(file, row, quoteRow, ref security);
                if (!Security.IsNullOrBad(security))
                    result[security] = quoteRow;
            }
        }
        private static void FillNestedSecurityDic(QuoteDecodedFile file, Dictionary<string, Dictionary<Security, Dictionary<QuoteField, object>>> result, QuoteField outerKey)
        {
            foreach (QuoteDecodedRow row in file.Rows)
            {
                string outer = string.Empty;
                var security = Security.BadSecurity;
                var quoteRow = new Dictionary<QuoteField, object>(file.FieldIds.Count);
                FillRowFields(file, row, quoteRow, ref security);
                // The outer key is read before the security check, but a row with a bad security
                // is still skipped entirely.
                if (quoteRow.TryGetValue(outerKey, out var outerValue) && outerValue != null)
                    outer = outerValue.ToString();
                if (Security.IsNullOrBad(security))
                    continue;
                if (!result.TryGetValue(outer, out var inner))
                {
                    inner = new Dictionary<Security, Dictionary<QuoteField, object>>();
                    result[outer] = inner;
                }
                // If two rows share both the outer key and the security, the later row replaces
                // the earlier one.
                inner[security] = quoteRow;
            }
        }

        private static void FillBigTradeDic(QuoteDecodedFile file, Dictionary<string, List<Dictionary<uint, string>>> result, int limit)
        {
            foreach (QuoteDecodedRow row in file.Rows)
            {
                // Values are stored as display strings keyed by the raw field id, not by
                // QuoteField.
                var fieldValues = new Dictionary<uint, string>(file.FieldIds.Count);
                bool stopped = false;
                for (int i = 0; i < file.FieldIds.Count && i < row.Values.Length; i++)
                {
                    uint fieldId = file.FieldIds[i];
                    object currentValue = HqFileValue.ToRawValue(in row.Values[i]);
                    // The amount check runs partway through the row, so earlier fields are already
                    // collected; the stopped flag then discards the whole row. Only double values
                    // are compared, so other types always pass.
                    if (limit != 0 && fieldId == QuoteFields.transaction_amount.FieldID && currentValue is double d && limit > d)
                    {
                        stopped = true;
                        break;
                    }
                    fieldValues[fieldId] = ValueToString(currentValue);
                }
                // Rows without a group key are filed under "0".
                string firstName = string.IsNullOrEmpty(row.GroupKey) ? "0" : row.GroupKey;
                if (!stopped && !string.IsNullOrEmpty(firstName))
                {
                    if (!result.TryGetValue(firstName, out var rows))
                    {
                        rows = new List<Dictionary<uint, string>>();
                        result[firstName] = rows;
                    }
                    rows.Add(fieldValues);
                }
            }
        }

        /// <summary>
        /// Unlike ConvertRows, when two field ids map to the same quote field, the later value
        /// overwrites the earlier one here. The security is taken from the full_code column and
        /// stays BadSecurity when that column is absent.
        /// </summary>
        private static void FillRowFields(QuoteDecodedFile file, QuoteDecodedRow row, Dictionary<QuoteField, object> fields, ref Security security)
        {
            for (int i = 0; i < file.FieldIds.Count && i < row.Values.Length; i++)
            {
                var field = HqFileField.GetQuoteField(file.FieldIds[i]);
                object value = HqFileValue.ToRawValue(in row.Values[i]);
                if (field.Equals(QuoteFields.full_code))
                    security = HqFileValue.ToSecurity(in row.Values[i]);
                fields[field] = value;
            }
        }

        /// <summary>
        /// Null, DBNull and NaN all display as "--"; every other value uses its own ToString.
        /// </summary>
        private static string ValueToString(object value)
        {
            if (value == null || value == DBNull.Value)
                return "--";
            if (value is double d && double.IsNaN(d))
                return "--";
            return value.ToString();
        }

        /// <summary>
        /// Returns the security of the first merged row that carries full_code, or BadSecurity when
        /// no row does.
        /// </summary>
        private Security TryGetFirstSecurity()
        {
            foreach (Dictionary<QuoteField, FieldValue> row in GetRows())
            {
                if (row.TryGetValue(QuoteFields.full_code, out FieldValue value))
                    return new Security(value.ValueAsString());
            }
            return Security.BadSecurity;
        }

        /// <summary>
        /// Merges the valid files into one row list, and mergeKey reports the strategy used:
        /// "empty", "append", "full_code" or "date_time". Every row of the first file is kept in
        /// order. A row from a later file whose key was already seen is merged into that row,
        /// overwriting shared fields, and any other row is appended. Example: file A has S1 and S2,
        /// file B has S2 and S3; the result is S1, then S2 with B's fields added, then S3.
        /// </summary>
        private List<Dictionary<QuoteField, FieldValue>> GetRows(out string mergeKey, out int fileCount)
        {
            List<QuoteDecodedFile> files = ValidFiles();
            fileCount = files.Count;
            if (files.Count == 0)
            {
                mergeKey = "empty";
                return new List<Dictionary<QuoteField, FieldValue>>();
            }
            QuoteField keyField = ChooseMergeKey(files);
            if (keyField == null)
            {
                mergeKey = "append";
                return FlattenAll(files);
            }
            mergeKey = keyField == QuoteFields.full_code ? "full_code" : "date_time";
            var merged = new List<Dictionary<QuoteField, FieldValue>>();
            var indexByKey = new Dictionary<object, Dictionary<QuoteField, FieldValue>>();
            bool first = true;
            foreach (QuoteDecodedFile file in files)
            {
                var rows = ConvertRows(file);
                if (first)
                {
                    foreach (var row in rows)
                    {
                        var copy = CopyRow(row);
                        merged.Add(copy);
                        // If the first file repeats a key, the index points to the last copy, so
                        // later merges land there. Rows without a key are kept but can never
                        // receive merges.
                        if (TryKey(row, keyField, out object key))
                            indexByKey[key] = copy;
                    }
                    first = false;
                    continue;
                }
                foreach (var row in rows)
                {
                    if (TryKey(row, keyField, out object key) && indexByKey.TryGetValue(key, out var existing))
                    {
                        MergeRow(existing, row);
                        continue;
                    }
                    var copy = CopyRow(row);
                    merged.Add(copy);
                    // Appended rows are indexed too, so a later row with the same key, even one
                    // from the same file, merges into them.
                    if (TryKey(row, keyField, out key))
                        indexByKey[key] = copy;
                }
            }
            return merged;
        }

        /// <summary>
        /// Filters the cached files down to the valid ones. This runs again on each call from
        /// GetRows and BuildColumns.
        /// </summary>
        private List<QuoteDecodedFile> ValidFiles()
        {
            var result = new List<QuoteDecodedFile>();
            foreach (QuoteDecodedFile file in DecodeAllHqFiles())
            {
                if (file.IsValid)
                    result.Add(file);
            }
            return result;
        }

        /// <summary>
        /// When two field ids map to the same quote field, the first value is kept and the rest are
        /// ignored. Values past the shorter of the field list and the row length are not read.
        /// </summary>
        private static List<Dictionary<QuoteField, FieldValue>> ConvertRows(QuoteDecodedFile file)
        {
            var result = new List<Dictionary<QuoteField, FieldValue>>(file.Rows.Count);
            foreach (QuoteDecodedRow row in file.Rows)
            {
                var values = new Dictionary<QuoteField, FieldValue>(file.FieldIds.Count);
                for (int i = 0; i < file.FieldIds.Count && i < row.Values.Length; i++)
                {
                    QuoteField field = HqFileField.GetQuoteField(file.FieldIds[i]);
                    if (!values.ContainsKey(field))
                        values[field] = HqFileValue.ToFieldValue(in row.Values[i]);
                }
                result.Add(values);
            }
            return result;
        }

        /// <summary>
        /// full_code is chosen when every file has it. date_time is chosen only when some file
        /// lacks full_code but every file has date_time. Otherwise null selects plain appending.
        /// </summary>
        private static QuoteField ChooseMergeKey(List<QuoteDecodedFile> files)
        {
            bool fullCode = true, time = true;
            uint fullCodeId = QuoteFields.full_code.FieldID;
            uint timeId = QuoteFields.date_time.FieldID;
            foreach (QuoteDecodedFile file in files)
            {
                bool hasFull = file.FieldIds.Contains(fullCodeId);
                bool hasTime = file.FieldIds.Contains(timeId);
                if (!hasFull) fullCode = false;
                if (!hasTime) time = false;
            }
            if (fullCode) return QuoteFields.full_code;
            if (time) return QuoteFields.date_time;
            return null;
        }

        private static List<Dictionary<QuoteField, FieldValue>> FlattenAll(List<QuoteDecodedFile> files)
        {
            var result = new List<Dictionary<QuoteField, FieldValue>>();
            foreach (QuoteDecodedFile file in files)
                foreach (Dictionary<QuoteField, FieldValue> row in ConvertRows(file))
                    result.Add(CopyRow(row));
            return result;
        }

        /// <summary>
        /// A key exists only when the field is present and its raw value is neither null nor
        /// DBNull. Keys compare with the boxed value's own equality, so a boxed int and a boxed
        /// long never match even when they are numerically equal.
        /// </summary>
        private static bool TryKey(Dictionary<QuoteField, FieldValue> row, QuoteField field, out object key)
        {
            key = null;
            if (!row.TryGetValue(field, out FieldValue value))
                return false;
            var raw = value.value;
            if (raw == null || raw == DBNull.Value)
                return false;
            key = raw;
            return true;
        }

        private static Dictionary<QuoteField, FieldValue> CopyRow(Dictionary<QuoteField, FieldValue> row)
        {
            // Copies the dictionary so that MergeRow can change the result without touching the
            // converted source row.
            return new Dictionary<QuoteField, FieldValue>(row);
        }

        /// <summary>
        /// Incoming values overwrite the target's values for shared fields, and fields found only
        /// in the target stay.
        /// </summary>
        private static void MergeRow(Dictionary<QuoteField, FieldValue> target, Dictionary<QuoteField, FieldValue> incoming)
        {
            foreach (KeyValuePair<QuoteField, FieldValue> pair in incoming)
                target[pair.Key] = pair.Value;
        }

        /// <summary>
        /// Columns come first from the valid files' metadata in file order, deduplicated by field
        /// id, with their declared type and timestamp flag. Any field seen only in the rows is
        /// added after them, typed as object and flagged as a timestamp when it is date_time or
        /// TimeStamp.
        /// </summary>
        private List<QuoteColumnUi> BuildColumns(List<Dictionary<QuoteField, FieldValue>> rows)
        {
            var columns = new List<QuoteColumnUi>();
            var seen = new HashSet<uint>();
            foreach (QuoteDecodedFile file in ValidFiles())
            {
                foreach (QuoteDecodedColumn column in file.Columns)
                {
                    QuoteField field = HqFileField.GetQuoteField(column.FieldId);
                    if (!seen.Add(field.FieldID))
                        continue;
                    columns.Add(new QuoteColumnUi(field, field.ToString(), field.ToString(), column.DataType, column.IsTimestamp));
                }
            }
            foreach (Dictionary<QuoteField, FieldValue> row in rows)
            {
                foreach (QuoteField field in row.Keys)
                {
                    if (!seen.Add(field.FieldID))
                        continue;
                    columns.Add(new QuoteColumnUi(field, field.ToString(), field.ToString(), typeof(object), field.FieldID == QuoteFields.date_time.FieldID || field.FieldID == QuoteFields.TimeStamp.FieldID));
                }
            }
            return columns;
        }

        /// <summary>
        /// These explicit interface members forward to the base class, so both interfaces expose
        /// the base behaviour.
        /// </summary>
        string GalvaRia.Interface.QuoteResponse.IDataResponseV3.AsBodyString() => base.AsBodyString();
        string GalvaRia.Interface.QuoteResponse.IDataResponseV3.AsString() => base.AsString();
        bool GalvaRia.Interface.QuoteResponse.IDataResponse.IsTimeOutResponse { get => base.IsTimeOutResponse; set => base.IsTimeOutResponse = value; }
    }
}

/*
 * Turns a decoded V2 quote response into the views callers need: merged field rows, extra fields,
 * XML for monitoring, per-security change sets, and the push key that routes pushes. Decoded files
 * come from the base class through two lazily built caches. One cache is decoded with time
 * handling that follows the Int64 flag, and the other is decoded without time. Rows, extra fields,
 * push-change results and the push key are cached on top of these, and Reset drops them all.
 * AsPushChanged also writes every decoded value into DataPool, and PushKey can reach it for
 * response type 10001, so computing a key may fill the pool.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using GalvaRia.Model;
using System.Linq;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.QuoteCore.Protocols;
using App.QuoteAdapters;

namespace GalvaRia.QuoteCenter.Protocols
{
    public class DataResponseV2 : ProtocolDataResponseV2, IDataResponseV2, IDataResponse
    {
        /// <summary>
        /// Chooses Int64 time decoding for the with-time file cache; it is changed only through
        /// IsUseInt64Time.
        /// </summary>
        private bool _useInt64Time;


        /// <summary>
        /// Cache for BuildExtraFields; when files share a field, later files overwrite earlier
        /// values.
        /// </summary>
        private Dictionary<QuoteField, FieldValue> _extraFields;
        /// <summary>
        /// Cache of merged rows built by GetExtractedRows; null means the rows have not been built
        /// yet.
        /// </summary>
        private List<Dictionary<QuoteField, FieldValue>> _rows;
        /// <summary>
        /// Cache for AsPushChanged; once it is built, later calls return it without writing to
        /// DataPool again.
        /// </summary>
        private Dictionary<Security, List<QuoteField>> _pushChangedResult;
        /// <summary>
        /// Cache for PushKey; only Reset clears it.
        /// </summary>
        private DataPushKey _dataPushKey;

        /// <summary>
        /// v2请求时业务参数中对应的证券
        /// </summary>
        public Security requestSecurity { get; set; }
        /// <summary>
        /// In this class it is read only by ShouldReadStringAsUtf8, which compares its ToString()
        /// with "hk_connect".
        /// </summary>
        public object requestInfo;
        /// <summary>
        /// Files decoded with time handling; they are valid only while _hxFilesUseInt64 equals
        /// _useInt64Time.
        /// </summary>
        private IReadOnlyList<QuoteDecodedFile> _hxFiles;
        /// <summary>
        /// Records the _useInt64Time value that _hxFiles was decoded with, so GetDecodedHxFiles can
        /// detect a stale cache.
        /// </summary>
        private bool _hxFilesUseInt64;
        /// <summary>
        /// Files decoded without time; the Int64 flag does not affect them, so only Reset clears
        /// this cache.
        /// </summary>
        private IReadOnlyList<QuoteDecodedFile> _hxFilesWithoutTime;

        public bool IsUseInt64Time
        {
            set
            {
                // Setting the same value keeps all caches. A change drops the rows and the
                // with-time files so the next read decodes again, while extra fields, push-change
                // results and the files without time stay cached.
                if (_useInt64Time == value)
                {
                    return;
                }

                _useInt64Time = value;
                _rows = null;
                _hxFiles = null;
            }
        }

        /// <summary>
        /// Built once and then cached. String responses get a fixed shared key for three business
        /// types; any other type leaves SharedKey as DataPushKey sets it. Other responses get
        /// "v2_push_{type}_{param}_{market}", using a security found through a chain of fallbacks.
        /// </summary>
        public override DataPushKey PushKey
        {
            get
            {
                DataPushKey result;
                if (_dataPushKey != null)
                {
                    result = _dataPushKey;
                }
                else
                {
                    _dataPushKey = new DataPushKey();
                    var requestType = V2BizRspType;
                    if (IsString)
                    {
                        #region 非拉取类请求不需要设置securityKey

                        if (requestType == 10124) //mbl 市场股票自动推送数据
                        {
                            _dataPushKey.SharedKey = "MarketAutoPush";
                        }

                        if (requestType == 10100) //mbpx 市场动态(老版)
                        {
                            _dataPushKey.SharedKey = "OldMarketAutoPush";
                        }

                        if (requestType == 10123) //kuser 踢人消息
                        {
                            _dataPushKey.SharedKey = "KickUsers";
                        }

                        // For string responses, Remarks mirrors the shared key, whether or not one
                        // was set.
                        _dataPushKey.Remarks = _dataPushKey.SharedKey;

                        #endregion
                    }
                    else
                    {
                        // Fallback order: a type-specific read first, then the first full code in
                        // any file's extra fields, then orders, push changes or rows. Each step
                        // returns BadSecurity on failure instead of throwing.
                        var s = Security.BadSecurity;
                        if (requestType == 10204 || requestType == 10205)
                        {
                            s = GetOrderSecurity();
                        }
                        else if (requestType == 10101 ||
                                 requestType == 10122) //代码表返回1个证券10122与10101业务相似，但代码增加名称更新
                        {
                            s = ReadSecurityFromHxFiles();
                        }
                        else if (requestType == 10001)
                        {
                            s = ReadPushSecurityFromHxFiles(true);
                        }
                        else
                        {
                            s = ReadPushSecurityFromHxFiles(false);
                        }
                        if (Security.IsNullOrBad(s))
                        {
                            s = ReadSecurityFromHxFiles();
                        }

                        if (Security.IsNullOrBad(s))
                        {
                            s= GetOrderSecurityFromSecurities();
                        }
                        // If every fallback failed, s is BadSecurity and its Market goes into the
                        // key.
                        var respType = new RequestTypeV2(requestType);
                        var newShareKey = $"v2_push_{requestType}_{respType.Info.SharedParamName}_{s.Market}";
                        _dataPushKey.SharedKey = newShareKey;
                        _dataPushKey.Remarks = respType.Info.Remarks;
                    }

                    result = _dataPushKey;
                }

                return result;
            }
        }

        /// <summary>
        /// Reads the first full code through the base class's TryReadFirstHxFullCode; includeIPO is
        /// true only for type 10001. An empty code or any exception gives BadSecurity.
        /// </summary>
        private Security ReadPushSecurityFromHxFiles(bool includeIPO)
        {
            try
            {
                if (TryReadFirstHxFullCode(includeIPO, out var fullCode))
                {
                    if (!string.IsNullOrEmpty(fullCode))
                    {
                        return new Security(fullCode);
                    }
                }
            }
            catch (Exception)
            {
            }

            return Security.BadSecurity;
        }

        /// <summary>
        /// Scans the extra fields of every with-time decoded file in order and returns the first
        /// full code that converts to a usable security.
        /// </summary>
        private Security ReadSecurityFromHxFiles()
        {
            try
            {
                foreach (var decodedFile in GetDecodedHxFiles())
                {
                    foreach (var extraField in decodedFile.ExtraFields)
                    {
                        if (extraField.FieldId == QuoteFieldIds.FullCodeId)
                        {
                            var security = ValueConverter.ToSecurity(extraField.Value);
                            if (!Security.IsNullOrBad(security))
                            {
                                return security;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return Security.BadSecurity;
        }

        /// <summary>
        /// Builds the security from the first stock order's old market id and code. Convert.ToInt16
        /// throws OverflowException for values outside -32768..32767; that exception is caught and
        /// yields BadSecurity.
        /// </summary>
        private Security GetOrderSecurity()
        {
            try
            {
                if (TryReadFirstStockOrderSecurity(out var market, out var code))
                {
                    return new Security(MarketEx.ParseFromOldID(Convert.ToInt16(market)), code);
                }
            }
            catch (Exception)
            {
            }

            return Security.BadSecurity;
        }


        /// <summary>
        /// Last fallback for PushKey, using fully decoded data. It tries the first stock order, the
        /// first security in the push-change result, or the first row's full_code, depending on the
        /// type, and then the extra fields' full_code.
        /// </summary>
        private Security GetOrderSecurityFromSecurities()
        {
            var givenRequestType = V2BizRspType;

            try
            {
                switch (givenRequestType)
                {
                    case 10204:
                    case 10205:
                    {
                        var orders = AsStockOrders();
                        if (orders.Count != 0)
                        {
                            var order = orders[0];
                            return new Security(MarketEx.ParseFromOldID(Convert.ToInt16(order.OldMarketId)), order.Code);
                        }

                        break;
                    }
                    case 10001:
                    {
                        // AsPushChanged writes values into DataPool and caches its result, so
                        // reaching this branch from PushKey has that side effect. The loop only
                        // returns the first key.
                        var changeResult = AsPushChanged();
                        foreach (var pair in changeResult)
                        {
                            return pair.Key;
                        }

                        break;
                    }
                    default:
                    {
                        var rows = GetRows();
                        if (rows.Count > 0 && rows[0].TryGetValue(QuoteFields.full_code, out var fullCodeValue))
                        {
                            var fullCode = fullCodeValue.ValueAsString();
                            if (!string.IsNullOrEmpty(fullCode))
                            {
                                return new Security(fullCode);
                            }
                        }

                        break;
                    }
                }

                // Reached when the type-specific branch found nothing; TryValueAsString decides
                // whether the extra full code is usable.
                var extra = GetExtraFields();
                if (extra != null && extra.TryGetValue(QuoteFields.full_code, out var extraFullCode))
                {
                    string full = string.Empty;
                    if (extraFullCode.TryValueAsString(out full))
                    {
                        return new Security(full);
                    }
                }
            }
            catch (Exception)
            {
            }

            return Security.BadSecurity;
        }

        #region ToXml

        /// <summary>
        /// （主要用于数据监控）
        /// 以Xml字符串形式返回解密得到的最底层数据，
        /// 如果解密失败，返回空串。
        /// </summary>
        /// <returns></returns>
        public string ToXml()
        {
            // IsBad is checked first so that a bad response yields an empty string. HxFile, String
            // and Binary are then tried in that order. An unrecognised format with no records also
            // gives an empty string rather than the format message.
            if (IsBad)
            {
                return string.Empty;
            }

            if (IsHxFile)
            {
                return HxFileToXml();
            }

            if (IsString)
            {
                return StringToXml();
            }

            if (IsBinary)
            {
                return BinaryToXml();
            }

            if (V2TotalRecordsLength == 0)
            {
                return string.Empty;
            }

            return "Unexpected Format : " + V2DataFormatName + ".";
        }

        internal string HxFileToXml()
        {
            if (!IsHxFile)
            {
                return string.Empty;
            }

            // Output shape is <HxFile><ExtraData .../><Rows><Row .../>...</Rows></HxFile>, with
            // each field as an attribute named by its QuoteField. Fields with null or DBNull
            // values are left out, and ExtraData is omitted when there are no extra fields.
            XElement element = new XElement("HxFile");
            Dictionary<QuoteField, FieldValue> extraFields = BuildExtraFields();
            if (extraFields != null && extraFields.Count > 0)
            {
                XElement extraElement = new XElement("ExtraData");
                AddFieldsAttribute(extraElement, extraFields);
                element.Add(extraElement);
            }

            XElement rowsElement = new XElement("Rows");
            foreach (var row in GetRows())
            {
                XElement rowElement = new XElement("Row");
                AddFieldsAttribute(rowElement, row);
                rowsElement.Add(rowElement);
            }

            element.Add(rowsElement);
            return new XDocument(element).ToString();
        }

        /// <summary>
        /// Returns null for a bad response or when decoding throws; otherwise returns the cached
        /// dictionary. If two files carry the same extra field, the later file's value wins.
        /// </summary>
        internal Dictionary<QuoteField, FieldValue> BuildExtraFields()
        {
            if (IsBad)
            {
                return null;
            }

            if (_extraFields != null)
            {
                return _extraFields;
            }

            try
            {
                _extraFields = new Dictionary<QuoteField, FieldValue>();
                foreach (var decodedFile in GetDecodedHxFiles())
                {
                    foreach (var extraField in decodedFile.ExtraFields)
                    {
                        _extraFields[QuoteFieldIds.GetQuoteField(extraField.FieldId)] =
                            ValueConverter.ToFieldValue(extraField.Value);
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            return _extraFields;
        }

        public List<Dictionary<QuoteField, FieldValue>> GetRows()
        {
            return GetExtractedRows();
        }

        public Dictionary<QuoteField, FieldValue> GetExtraFields()
        {
            return BuildExtraFields();
        }

        /// <summary>
        /// Binary payloads have no XML rendering here, so ToXml returns an empty string for them.
        /// </summary>
        internal string BinaryToXml()
        {
            return string.Empty;
        }

        internal string StringToXml()
        {
            return "\n<DataString>" + AsString() + "</DataString>";
        }

        #endregion ToXml

        /// <summary>
        /// Returns the decompressed payload from the base class.
        /// </summary>
        public byte[] AsBytes()
        {
            return GetDecompressedBytes();
        }
        /// <summary>
        /// UTF-8 string reading is chosen only when requestInfo reads "hk_connect" and the request
        /// is a DataRequestV2 with RequestID 1007; every other case returns false.
        /// </summary>
        protected override bool ShouldReadStringAsUtf8()
        {
            if (requestInfo != null && requestInfo.ToString() == "hk_connect")
            {
                return (Request is DataRequestV2 dataRequest) && dataRequest.RequestType.RequestID == 1007u;
            }
            return false;
        }

        /// <summary>
        /// Builds the rows lazily, once. Both an IsUseInt64Time change and Reset set _rows back to
        /// null.
        /// </summary>
        private List<Dictionary<QuoteField, FieldValue>> GetExtractedRows()
        {
            if (_rows == null)
            {
                _rows = BuildProtocolRows();
            }

            return _rows;
        }

        /// <summary>
        /// Invalid files are dropped first. No valid file gives an empty list, and one file is
        /// converted directly. Several files are merged by full_code or date_time when
        /// GetProtocolMergeKey finds one, and by row index otherwise.
        /// </summary>
        private List<Dictionary<QuoteField, FieldValue>> BuildProtocolRows()
        {
            var decodedFiles = GetDecodedHxFiles();
            var validFiles = new List<QuoteDecodedFile>(decodedFiles.Count);
            foreach (var decodedFile in decodedFiles)
            {
                if (decodedFile.IsValid)
                {
                    validFiles.Add(decodedFile);
                }
            }

            if (validFiles.Count == 0)
            {
                return new List<Dictionary<QuoteField, FieldValue>>();
            }

            if (validFiles.Count == 1)
            {
                return ConvertProtocolFile(validFiles[0]);
            }

            QuoteField mergeKey = GetProtocolMergeKey(validFiles);
            var rows = new List<Dictionary<QuoteField, FieldValue>>();
            if (mergeKey == null)
            {
                return MergeProtocolFilesByIndex(validFiles, rows);
            }

            // Maps each key value to the output row it was merged into, so rows from later files
            // land on the matching earlier row.
            var keyedRows = new Dictionary<object, Dictionary<QuoteField, FieldValue>>();
            bool first = true;
            foreach (var decodedFile in validFiles)
            {
                var fileRows = ConvertProtocolFile(decodedFile);
                if (first)
                {
                    // The first file seeds the output in its own order; if it repeats a key, the
                    // index points at the last such row.
                    foreach (var row in fileRows)
                    {
                        var mergedRow = CopyProtocolRow(row);
                        rows.Add(mergedRow);
                        if (row.TryGetValue(mergeKey, out var key) && key.value != null && key.value != DBNull.Value)
                        {
                            keyedRows[key.value] = mergedRow;
                        }
                    }

                    first = false;
                    continue;
                }

                // Later files update the row with the same key, overwriting shared fields. Rows
                // with no key or an unmatched key are appended and, if they have a key, indexed.
                // Example: file A row {full_code=X, a=1} and file B row {full_code=X, b=5} give
                // one row {full_code=X, a=1, b=5}.
                foreach (var row in fileRows)
                {
                    object key = null;
                    if (row.TryGetValue(mergeKey, out var keyValue) && keyValue.value != null &&
                        keyValue.value != DBNull.Value)
                    {
                        key = keyValue.value;
                    }

                    if (key != null && keyedRows.TryGetValue(key, out var mergedRow))
                    {
                        foreach (var pair in row)
                        {
                            mergedRow[pair.Key] = pair.Value;
                        }

                        continue;
                    }

                    var newRow = CopyProtocolRow(row);
                    rows.Add(newRow);
                    if (key != null)
                    {
                        keyedRows[key] = newRow;
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// A field qualifies only if every file lists it. full_code is preferred over date_time,
        /// and null means merging by position.
        /// </summary>
        private static QuoteField GetProtocolMergeKey(List<QuoteDecodedFile> files)
        {
            bool allHaveFullCode = true;
            bool allHaveDateTime = true;
            uint fullCodeId = QuoteFields.full_code.FieldID;
            uint dateTimeId = QuoteFields.date_time.FieldID;
            foreach (var decodedFile in files)
            {
                bool hasFullCode = decodedFile.FieldIds.Contains(fullCodeId);
                bool hasDateTime = decodedFile.FieldIds.Contains(dateTimeId);
                if (!hasFullCode)
                {
                    allHaveFullCode = false;
                }

                if (!hasDateTime)
                {
                    allHaveDateTime = false;
                }
            }

            if (allHaveFullCode)
            {
                return QuoteFields.full_code;
            }

            if (allHaveDateTime)
            {
                return QuoteFields.date_time;
            }

            return null;
        }

        /// <summary>
        /// 获取数据变化结果。
        /// 键:有数据变化的证券;
        /// 值:变化的数据字段
        /// </summary>
        /// <returns></returns>
        public Dictionary<Security, List<QuoteField>> AsPushChanged()
        {
            // The lock makes concurrent callers build the result once. The row-limited, no-time
            // files are fed into DataPool and into the result.
            lock (_rowsSync)
            {
                if (_pushChangedResult != null)
                {
                    return _pushChangedResult;
                }

                _pushChangedResult = new Dictionary<Security, List<QuoteField>>();
                // Named arguments select the overload with optional parameters. Plain
                // GetDecodedHxFiles() calls bind to the parameterless overload, which C# prefers.
                var decodedFiles = GetDecodedHxFiles(rowLimited: true, withTime: false);
                foreach (var decodedFile in decodedFiles)
                {
                    AddPushChangedResult(decodedFile, _pushChangedResult);
                }

                return _pushChangedResult;
            }
        }

        public Dictionary<Security, List<QuoteField>> GetPushChanged()
        {
            return AsPushChanged();
        }

        /// <summary>
        /// 获取数据变化结果。以证券 为key的原始解码dic
        /// </summary>
        /// <returns></returns>
        public Dictionary<Security, Dictionary<QuoteField, object>> AsSecurityDic()
        {
            // Not cached: each call builds a new dictionary from the no-time files, under the same
            // lock as AsPushChanged.
            lock (_rowsSync)
            {
                var result = new Dictionary<Security, Dictionary<QuoteField, object>>();
                var decodedFiles = GetDecodedHxFilesWithoutTime();
                foreach (var decodedFile in decodedFiles)
                {
                    AddSecurityDic(decodedFile, result);
                }

                return result;
            }
        }

        /// <summary>
        /// 解码后的盘口数组
        /// </summary>
        public List<QuoteDecodedStockOrder> AsStockOrders()
        {
            return DecodeStockOrders();
        }

        #region Dispose

        /// <summary>
        /// Drops every cached view and decoded file list; the Int64 flag itself is kept.
        /// </summary>
        public override void Reset()
        {
            _rows = null;
            _extraFields = null;
            _pushChangedResult = null;
            _dataPushKey = null;
            _hxFiles = null;
            _hxFilesWithoutTime = null;
        }

        /// <summary>
        /// Guards AsPushChanged and AsSecurityDic; the other lazy caches are built without it.
        /// </summary>
        private readonly object _rowsSync = new();

        #endregion Dispose

        private IReadOnlyList<QuoteDecodedFile> GetDecodedHxFiles()
        {
            // Reuses the cache only if it was decoded with the current Int64 flag. The third
            // decode option is true here and false in the no-time decode.
            if (_hxFiles != null && _hxFilesUseInt64 == _useInt64Time)
            {
                return _hxFiles;
            }

            _hxFiles = DecodeHxFiles(new QuoteDecodeOptions(IsPushResponse, _useInt64Time, true));
            _hxFilesUseInt64 = _useInt64Time;
            return _hxFiles;
        }

        private IReadOnlyList<QuoteDecodedFile> GetDecodedHxFiles(bool rowLimited = false, bool withTime = true)
        {
            var files = withTime ? GetDecodedHxFiles() : GetDecodedHxFilesWithoutTime();
            if (!rowLimited)
            {
                return files;
            }

            // Example: with 5 files and V2RecordCount 3, the first 3 files are returned. With
            // V2RecordCount 0 or less, only the first file is returned. With no files the limit is
            // 0, and the empty list comes back as is.
            int count = V2RecordCount;
            int limit = count > 0 ? Math.Min(count, files.Count) : Math.Min(1, files.Count);
            if (limit == files.Count)
            {
                return files;
            }

            var rowLimitedFiles = new List<QuoteDecodedFile>(limit);
            for (int i = 0; i < limit; i++)
            {
                rowLimitedFiles.Add(files[i]);
            }

            return rowLimitedFiles;
        }

        private IReadOnlyList<QuoteDecodedFile> GetDecodedHxFilesWithoutTime()
        {
            if (_hxFilesWithoutTime != null)
            {
                return _hxFilesWithoutTime;
            }

            _hxFilesWithoutTime = DecodeHxFiles(new QuoteDecodeOptions(IsPushResponse, false, false));
            return _hxFilesWithoutTime;
        }

        /// <summary>
        /// Row i of each later file overwrites the fields of output row i, and rows past the
        /// current count are appended. Example: 2 rows followed by 3 rows give rows 0 and 1 merged
        /// and row 2 appended.
        /// </summary>
        private static List<Dictionary<QuoteField, FieldValue>> MergeProtocolFilesByIndex(
            List<QuoteDecodedFile> files,
            List<Dictionary<QuoteField, FieldValue>> rows)
        {
            bool first = true;
            foreach (var decodedFile in files)
            {
                var fileRows = ConvertProtocolFile(decodedFile);
                if (first)
                {
                    foreach (var row in fileRows)
                    {
                        rows.Add(CopyProtocolRow(row));
                    }

                    first = false;
                    continue;
                }

                for (int i = 0; i < fileRows.Count; i++)
                {
                    var row = fileRows[i];
                    if (i < rows.Count)
                    {
                        foreach (var pair in row)
                        {
                            rows[i][pair.Key] = pair.Value;
                        }
                    }
                    else
                    {
                        rows.Add(CopyProtocolRow(row));
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// Field ids and row values are paired by position, up to the shorter of the two. If a
        /// field id repeats within a file, its first value is kept.
        /// </summary>
        private static List<Dictionary<QuoteField, FieldValue>> ConvertProtocolFile(QuoteDecodedFile decodedFile)
        {
            var rows = new List<Dictionary<QuoteField, FieldValue>>(decodedFile.Rows.Count);
            foreach (var row in decodedFile.Rows)
            {
                var fields = new Dictionary<QuoteField, FieldValue>(decodedFile.FieldIds.Count);
                for (int i = 0; i < decodedFile.FieldIds.Count && i < row.Values.Length; i++)
                {
                    var field = QuoteFieldIds.GetQuoteField(decodedFile.FieldIds[i]);
                    if (!fields.ContainsKey(field))
                    {
                        fields[field] = ValueConverter.ToFieldValue(in row.Values[i]);
                    }
                }

                rows.Add(fields);
            }

            return rows;
        }

        /// <summary>
        /// Returns the security from the first full-code column, or BadSecurity if that column is
        /// absent within the row's values.
        /// </summary>
        private static Security ReadRowSecurity(QuoteDecodedFile decodedFile, QuoteDecodedRow row)
        {
            for (int i = 0; i < decodedFile.FieldIds.Count && i < row.Values.Length; i++)
            {
                if (decodedFile.FieldIds[i] == QuoteFieldIds.FullCodeId)
                {
                    return ValueConverter.ToSecurity(in row.Values[i]);
                }
            }

            return Security.BadSecurity;
        }

        /// <summary>
        /// Skips invalid or empty files. DataPool.BeginWrite is called at the first row with a
        /// usable security, and EndWrite runs in finally only if the write began, so a throw
        /// mid-file still closes it. Each such row's values are pushed into its pool row, and every
        /// row, including those with BadSecurity, is passed to SecurityFieldMerger with the file's
        /// full field list.
        /// </summary>
        private static void AddPushChangedResult(QuoteDecodedFile decodedFile, Dictionary<Security, List<QuoteField>> result)
        {
            if (!decodedFile.IsValid || decodedFile.Rows.Count == 0)
            {
                return;
            }

            var fields = GetFileFields(decodedFile);
            var addedSecurities = new HashSet<Security>();
            bool writing = false;
            try
            {
                foreach (var row in decodedFile.Rows)
                {
                    var security = ReadRowSecurity(decodedFile, row);
                    var changedSecurity = Security.BadSecurity;
                    if (!Security.IsNullOrBad(security))
                    {
                        string code = security.Code.ToString();
                        if (!writing)
                        {
                            DataPool.BeginWrite();
                            writing = true;
                        }

                        App.QuoteAdapters.QuoteRow quoteRow = DataPool.GetOrCreateRow(security, code);
                        for (int i = 0; i < decodedFile.FieldIds.Count && i < row.Values.Length; i++)
                        {
                            DataPool.PushDecodedValue(quoteRow, security, QuoteFieldIds.GetQuoteField(decodedFile.FieldIds[i]),
                                in row.Values[i], true, code);
                        }

                        changedSecurity = security;
                    }

                    SecurityFieldMerger.TryAddSecurityFields(result, addedSecurities, changedSecurity, fields);
                }
            }
            finally
            {
                if (writing)
                {
                    DataPool.EndWrite();
                }
            }
        }

        /// <summary>
        /// Rows without a usable security are skipped. The same security in several rows or files
        /// is merged, with later raw values overwriting earlier ones. Within a row, a repeated
        /// field id keeps the last value, unlike ConvertProtocolFile.
        /// </summary>
        private static void AddSecurityDic(QuoteDecodedFile decodedFile, Dictionary<Security, Dictionary<QuoteField, object>> result)
        {
            foreach (var row in decodedFile.Rows)
            {
                var security = ReadRowSecurity(decodedFile, row);
                if (!Security.IsNullOrBad(security))
                {
                    var values = new Dictionary<QuoteField, object>(decodedFile.FieldIds.Count);
                    for (int i = 0; i < decodedFile.FieldIds.Count && i < row.Values.Length; i++)
                    {
                        var field = QuoteFieldIds.GetQuoteField(decodedFile.FieldIds[i]);
                        values[field] = ValueConverter.ToRawValue(in row.Values[i]);
                    }

                    if (result.TryGetValue(security, out var existing))
                    {
                        foreach (var pair in values)
                        {
                            existing[pair.Key] = pair.Value;
                        }

                        continue;
                    }

                    result[security] = values;
                }
            }
        }

        private static List<QuoteField> GetFileFields(QuoteDecodedFile decodedFile)
        {
            var fields = new List<QuoteField>(decodedFile.FieldIds.Count);
            foreach (var fieldId in decodedFile.FieldIds)
            {
                fields.Add(QuoteFieldIds.GetQuoteField(fieldId));
            }

            return fields;
        }

        /// <summary>
        /// Shallow copy: the new dictionary holds the same FieldValue entries as the source row.
        /// </summary>
        private static Dictionary<QuoteField, FieldValue> CopyProtocolRow(Dictionary<QuoteField, FieldValue> row)
        {
            return new Dictionary<QuoteField, FieldValue>(row);
        }

        private static void AddFieldsAttribute(XElement element, Dictionary<QuoteField, FieldValue> row)
        {
            foreach (var entry in row)
            {
                string val = FieldValueToString(entry.Value);
                if (val != null)
                {
                    element.SetAttributeValue(entry.Key.ToString(), val);
                }
            }
        }

        /// <summary>
        /// Null and DBNull map to null so that AddFieldsAttribute skips the attribute.
        /// </summary>
        private static string FieldValueToString(FieldValue field)
        {
            object value = field.value;
            if (value == null || value == DBNull.Value)
            {
                return null;
            }

            return value.ToString();
        }

        /// <summary>
        /// The explicit interface members forward to the base class's string and time-out
        /// implementations.
        /// </summary>
        string IDataResponseV2.AsString()
        {
            return base.AsString();
        }

        bool IDataResponse.IsTimeOutResponse
        {
            get => base.IsTimeOutResponse;
            set => base.IsTimeOutResponse = value;
        }
    }
}

/*
 * Merges one or more candle responses into a single series keyed by time. The good response with
 * the lowest request id is the base: its rows form the series and the time index, and other good
 * responses only add fields to candles whose time the base already created. Daily and longer
 * periods key by a yyyyMMdd string, and second periods key by the raw int64 time. Minute periods
 * use the raw time, or with a conversion argument, the time converted through
 * ServiceHelpers.TimeToOtherDateTime and back to legacy Unix seconds. Bad responses are ignored,
 * and with none left the data stays empty.
 */
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace GalvaRia.QuoteCenter.ReplyData
{
    public class CandleReplyDataV2 : ICandleReplyData
    {
        private Dictionary<FieldValue, Dictionary<QuoteField, FieldValue>> _time_to_dictionary;
        private List<Dictionary<QuoteField, FieldValue>> _data;
        private Period _period;
        private Security _requestSecurity;

        public Dictionary<FieldValue, Dictionary<QuoteField, FieldValue>> TimeToDictionary
        {
            get => _time_to_dictionary;
            set => _time_to_dictionary = value;
        }

        public List<Dictionary<QuoteField, FieldValue>> data { get => _data; private set => _data = value; }
        public Period period { get => _period; set => _period = value; }

        public Security RequestSecurity { get => _requestSecurity; set => _requestSecurity = value; }

        public CandleReplyDataV2(IEnumerable<DataResponseV2> data_response_v2, Period pe, ConvertTimeArg? convertTimeArg = null)
        {
            data = new();
            TimeToDictionary = new();
            period = pe;

            // For example, good responses with request ids 7 and 4 make the id 4 response the
            // base. A response whose id equals uint.MaxValue is never picked.
            uint requestID = uint.MaxValue;
            DataResponseV2 dataResponseV2WithMinRequestID = null;
            foreach (var item in data_response_v2)
            {
                if (item.IsBad) continue;
                var tmp = (item.Request as DataRequestV2).RequestType.RequestID;
                if (tmp < requestID)
                {
                    dataResponseV2WithMinRequestID = item;
                    requestID = tmp;
                }
            }
            if (dataResponseV2WithMinRequestID is null) return;
            // The int64 time flag is set on each response before its rows are read.
            dataResponseV2WithMinRequestID.IsUseInt64Time = true;
            AddDataTime(dataResponseV2WithMinRequestID, isNeedAdd: true, convertTimeArg);
            foreach (var item in data_response_v2)
            {
                if (item.IsBad) continue;
                item.IsUseInt64Time = true;
                // The base has already been merged, so any response sharing its request id is
                // skipped.
                if ((item.Request as DataRequestV2).RequestType.RequestID != requestID)
                    AddDataTime(item, false, convertTimeArg);
            }
            // RequestSecurity stays unset unless the base carries a security that is neither null
            // nor bad.
            if (!Security.IsNullOrBad(dataResponseV2WithMinRequestID.requestSecurity))
                RequestSecurity = dataResponseV2WithMinRequestID.requestSecurity!;
        }
        public CandleReplyDataV2()
        {
            data = new();
            TimeToDictionary = new();
        }

        private void AddDataTime(DataResponseV2 dataResponseV2, bool isNeedAdd, ConvertTimeArg? convertTimeArg)
        {
            var originalData = dataResponseV2.GetRows();
            // Only the base appends rows, so only the base grows the capacity.
            if (isNeedAdd && originalData.Count > data.Capacity)
                data.Capacity = originalData.Count;
            // While the series is empty, every row starts a new candle even if its time repeats.
            // In that case the index keeps the last row for the time, while data keeps both rows.
            bool isFistData = data.Count == 0;
            foreach (var row in originalData)
            {
                if (!row.TryGetValue(QuoteFields.date_time, out var timeValue))
                    continue;

                var timeToken = timeValue.ValueAsInt64();
                FieldValue time;
                if (!period.IsMinute)
                {
                    time = period.IsSecond
                        ? new FieldValue(timeToken)
                        : new FieldValue(TimeHelper.FromLegacyUnixSeconds(timeToken).ToString("yyyyMMdd"));
                }
                else
                {
                    time = new FieldValue(timeToken);
                    // The shared argument is changed in place for each row. The converted token
                    // replaces both the key and the value that is written into date_time below.
                    if (convertTimeArg != null)
                    {
                        convertTimeArg.TimeStamp = timeToken;
                        timeToken = TimeHelper.ToLegacyUnixSeconds(ServiceHelpers.TimeToOtherDateTime(convertTimeArg));
                        time = new FieldValue(timeToken);
                    }
                }

                Dictionary<QuoteField, FieldValue> dat;
                if (isFistData)
                {
                    dat = new Dictionary<QuoteField, FieldValue>(row.Count) { [QuoteFields.date_time] = time };
                    TimeToDictionary[time] = dat;
                }
                else
                {
                    if (!TimeToDictionary.TryGetValue(time, out dat!))
                    {
                        // A non-base response drops any row whose time the base does not have.
                        if (!isNeedAdd)
                            continue;
                        dat = new Dictionary<QuoteField, FieldValue>(row.Count);
                        TimeToDictionary[time] = dat;
                    }
                }

                foreach (var field in row)
                {
                    var quoteField = field.Key;
                    if (quoteField == QuoteFields.date_time)
                    {
                        // date_time is rewritten in the same format as the key. Other fields
                        // overwrite same-named values from earlier responses.
                        var dateTimeField = period.IsMinute
                            ? new FieldValue(timeToken)
                            : period.IsSecond ? new FieldValue(timeToken) : new FieldValue(TimeHelper.FromLegacyUnixSeconds(timeToken).ToString("yyyyMMdd"));
                        dat[quoteField] = dateTimeField;
                        //CandleReplyData中Datetime適用於所有周期，但分鐘線 DateTime不一樣                    
                    }
                    else
                    {
                        dat[quoteField] = field.Value;
                    }
                }

                if (isNeedAdd)
                    data.Add(dat);
            }
        }
    }

}

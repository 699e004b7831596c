/*
 * Works out which push route a response belongs to. For string responses, a few business response
 * types map to fixed decoded keys, and any other type passes a null key to FromKey. All other
 * responses hand their type and a lazily built sequence of security values to FromRequestType.
 * Decoding failures are swallowed, so they yield fewer values instead of throwing.
 */
using System;
using System.Collections.Generic;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    public partial class ProtocolDataResponseV2
    {
        /// <summary>
        ///     从报文提取推送路由。
        /// </summary>
        public ProtocolPushRoute ReadPushRoute()
        {
            var bizRspType = V2BizRspType;

            return IsString
                ? ProtocolPushRoute.FromKey(bizRspType switch
                {
                    10100 => StringDecoder.GetString387(),
                    10123 => StringDecoder.GetString375(),
                    10124 => StringDecoder.GetString374(),
                    _ => null
                })
                : ProtocolPushRoute.FromRequestType(bizRspType, EnumerateSecurityValues(bizRspType));
        }

        /// <summary>
        /// Yields, in order: the first security value when one was found, then extra-field values
        /// with field id 5 from each table, then every row value in columns whose field id is 5;
        /// repeats are not removed. Because this is an iterator, nothing is decoded until the
        /// caller enumerates it.
        /// </summary>
        private IEnumerable<QuoteDecodedValue> EnumerateSecurityValues(UInt32 bizRspType)
        {
            var value = ReadFirstSecurityValue(bizRspType);

            if (value.Kind != QuoteDecodedValueKind.DbNull)
            {
                yield return value;
            }

            var files = DecodeFirstHxFiles(withTitle: true);

            foreach (var file in files)
            {
                foreach (var field in file.ExtraFields)
                {
                    if (field.FieldId != 5)
                    {
                        continue;
                    }

                    yield return field.Value;
                }
            }

            if (bizRspType == 10001)
            {
                files = DecodeFirstHxFiles(withTitle: false);
            }

            // For type 10001 only the first V2RecordCount tables are scanned, and always at least
            // one: a count of 0 still scans one table, while a count of 3 scans three.
            var recordLimit = bizRspType == 10001 ? Math.Max(1, V2RecordCount) : Int32.MaxValue;

            foreach (var file in files)
            {
                if (recordLimit-- <= 0)
                {
                    break;
                }

                for (var fieldIndex = 0; fieldIndex < file.FieldIds.Count; fieldIndex++)
                {
                    if (file.FieldIds[fieldIndex] != 5)
                    {
                        continue;
                    }

                    foreach (var row in file.Rows)
                    {
                        // Rows shorter than the column index are skipped, not read.
                        if (fieldIndex >= row.Values.Length)
                        {
                            continue;
                        }

                        yield return row.Values[fieldIndex];
                    }
                }
            }
        }

        private QuoteDecodedValue ReadFirstSecurityValue(UInt32 bizRspType)
        {
            try
            {
                // Types 10204 and 10205 read the security from stock-order blocks, 10101 and 10122
                // read nothing, and any other type reads the first full code from the tables,
                // capped by V2RecordCount for 10001.
                if (bizRspType is 10204 or 10205)
                {
                    if (TryReadFirstStockOrderSecurity(out var market, out var code))
                    {
                        return QuoteDecodedValue.FromSecurityRef(market, code);
                    }
                }
                else if (bizRspType is not (10101 or 10122) &&
                         TryReadFirstHxFullCode(bizRspType == 10001, out var hxfile_full_code))
                {
                    return QuoteDecodedValue.FromString(hxfile_full_code);
                }
            }
            catch (Exception)
            {
                // 单个载荷的异常不得中断批量提取。
            }

            return QuoteDecodedValue.DbNull();
        }

        private IReadOnlyList<QuoteDecodedFile> DecodeFirstHxFiles(Boolean withTitle)
        {
            try
            {
                return DecodeHxFiles(new QuoteDecodeOptions(IsPushResponse, false, withTitle));
            }
            catch (Exception)
            {
                return Array.Empty<QuoteDecodedFile>();
            }
        }
    }
}

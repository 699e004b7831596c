/*
 * Makes a logged query-style request easier to read by expanding one compressed field in place.
 * FormatRequest returns the input unchanged unless its GetString40 field is an integer from 1500
 * to 1510 other than GetString304, and its GetString79 field base64-decodes and
 * Snappy-decompresses to text. In that case the part starting with GetString305 is replaced by
 * that prefix plus the decoded text.
 */
using System;
using System.Text;
using App.Strings;

namespace GalvaRia.QuoteCore.Protocols
{
    /// <summary>
    /// 協定診斷工具，用於人工檢查 Wire Log
    /// </summary>
    public static class ProtocolDiagnostics
    {
        /// <summary>
        /// 格式化協定訊息為人類可讀格式
        /// </summary>
        /// <param name="requestString">原始協定字串</param>
        /// <returns>格式化後的字串</returns>
        public static string FormatRequest(string requestString)
        {
            if (string.IsNullOrWhiteSpace(requestString))
                return string.Empty;

            // 解析請求
            string rtype;
            if (!TryGetFieldValue(requestString, StringDecoder.GetString40(), out rtype) || !IsOriginalProtocolId(rtype))
            {
                return requestString;
            }

            if (string.Equals(rtype, StringDecoder.GetString304(), StringComparison.Ordinal))
            {
                return requestString;
            }

            string cfg;
            if (!TryGetFieldValue(requestString, StringDecoder.GetString79(), out cfg) || string.IsNullOrWhiteSpace(cfg))
            {
                return requestString;
            }

            // 嘗試解壓並格式化
            string cfgDecoded = TryDecompressAndDecodeString(cfg);
            if (string.IsNullOrEmpty(cfgDecoded))
            {
                return requestString;
            }

            // The parts are split on '&' but joined back with GetString75, and only the first
            // matching part is replaced.
            string[] parts = requestString.Split('&', StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(StringDecoder.GetString305(), StringComparison.Ordinal))
                {
                    parts[i] = StringDecoder.GetString305() + cfgDecoded;
                    return string.Join(StringDecoder.GetString75(), parts);
                }
            }

            return requestString;
        }

        private static bool IsOriginalProtocolId(string rtype)
        {
            int rtypeValue;
            if (!int.TryParse(rtype, out rtypeValue))
            {
                return false;
            }

            // Both ends of the range are included; non-numeric text gives false.
            return rtypeValue >= 1500 && rtypeValue <= 1510;
        }

        private static bool TryGetFieldValue(string requestString, string fieldName, out string value)
        {
            // Returns the text after the first part that begins with fieldName plus the
            // GetString74 separator. Later parts with the same name are ignored, and when nothing
            // matches, value is null.
            string prefix = fieldName + StringDecoder.GetString74();
            string[] parts = requestString.Split('&', StringSplitOptions.None);

            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith(prefix, StringComparison.Ordinal))
                {
                    value = parts[i].Substring(prefix.Length);
                    return true;
                }
            }

            value = null;
            return false;
        }

        /// <summary>
        /// 嘗試解壓並解碼字串
        /// </summary>
        private static string TryDecompressAndDecodeString(string encodedString)
        {
            // Any failure, from bad base64 to a decompression error, is logged through ProtocolLog
            // and becomes an empty string, which FormatRequest treats as nothing to expand.
            try
            {
                byte[] compressedData = Convert.FromBase64String(encodedString);
                byte[] decompressedData = Snappy.Snappy.PublicSnappyDecompressor.Decompress(compressedData, 0, compressedData.Length);
                return global::App.Interop.TextEncodings.Encoding.GetString(decompressedData);
            }
            catch (Exception ex)
            {
                global::App.Interop.ProtocolLog.WriteError(StringDecoder.GetString306() + ex.ToString());
                return string.Empty;
            }
        }
    }
}

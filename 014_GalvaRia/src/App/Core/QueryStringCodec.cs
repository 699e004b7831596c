/*
 * Parses '&'-separated query text into an ordinal dictionary and builds query text from one, with
 * the same splitting rules as LineProtocolCodec. Parsing also ensures that the
 * StringDecoder.GetString300 key holds a non-empty value, defaulting it to GetString301. Building
 * adds a GetString302 entry from InstanceIDProvider when it is absent. It then writes the
 * GetString140 prefix and the GetString40 value, followed by &key=value for every other entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using App.Strings;
using GalvaRia.QuoteCore;
using GalvaRia.QuoteCore.Protocols;


namespace App.Core
{
    static class QueryStringCodec
    {
        /// <summary>
        /// ParseRequestMessage
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static IDictionary<string, string> ParseQuery(string line)
        {
            var parameters = CreateDictionary(line);
            ParseQueryInto(line, parameters);
            return parameters;
        }

        public static void ParseQueryInto(string line, IDictionary<string, string> parameters)
        {
            parameters.Clear();
            SplitInto(line, parameters, '&');

            string method_name;
            // A value that is present but empty is replaced too, not only a missing key.
            if (parameters.TryGetValue(StringDecoder.GetString300(), out method_name)
                && !string.IsNullOrEmpty(method_name))
            {
                // do nothing...
            }
            else
            {
                parameters[StringDecoder.GetString300()] = StringDecoder.GetString301();
            }
        }

        /// <summary>
        /// GenerateProtocolMessage
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string BuildQuery(IDictionary<string, string> parameters)
        {
            // This entry is added to the caller's dictionary and then appears among the & pairs.
            if (!parameters.ContainsKey(StringDecoder.GetString302()))
            {
                parameters[StringDecoder.GetString302()] = InstanceIDProvider.GetNext().ToString();
            }

            // The indexer throws KeyNotFoundException when the GetString40 entry is missing. Its
            // value follows the prefix directly and is skipped in the loop.
            string payload = parameters[StringDecoder.GetString40()];
            var builder = new StringBuilder(payload.Length + parameters.Count * 16);
            builder.Append(StringDecoder.GetString140()).Append(payload);

            foreach (var kv in parameters)
            {
                if (kv.Key != StringDecoder.GetString40())
                {
                    builder.Append('&');
                    builder.Append(kv.Key).Append('=').Append(kv.Value);
                }
            }

            return builder.ToString();
        }

        public static BinaryPack EncodeBinary(IDictionary<string, string> parameters)
        {
            string message = BuildQuery(parameters);
            byte[] message_bytes = global::App.Interop.TextEncodings.Encoding.GetBytes(message);
            BinaryPack binary_pack = new BinaryPack();
            binary_pack.FillBody(message_bytes);

            return binary_pack;
        }

        private static Dictionary<string, string> CreateDictionary(string line) {
            return new Dictionary<string, string>(CountSegments(line, '&') + 1, StringComparer.Ordinal);
        }

        private static int CountSegments(string text, char separator) {
            if (string.IsNullOrEmpty(text)) {
                return 0;
            }
            int counter = 1;
            for (int i = 0; i < text.Length; i++) {
                if (text[i] == separator) {
                    counter++;
                }
            }
            return counter;
        }

        /// <summary>
        /// Empty segments are skipped, and a segment without a leading key becomes a key with an
        /// empty value. The first '=' splits, and a repeated key keeps its last value.
        /// </summary>
        private static void SplitInto(string text, IDictionary<string, string> target, char separator) {
            if (string.IsNullOrEmpty(text)) {
                return;
            }
            int pos = 0;
            while (pos <= text.Length) {
                int splitter = text.IndexOf(separator, pos);
                int end = splitter >= 0 ? splitter : text.Length;
                if (end > pos) {
                    int sep = text.IndexOf('=', pos, end - pos);
                    if (sep > pos) {
                        string key = text.Substring(pos, sep - pos);
                        string value = text.Substring(sep + 1, end - sep - 1);
                        target[key] = value;
                    }
                    else {
                        string key = text.Substring(pos, end - pos);
                        target[key] = string.Empty;
                    }
                }
                if (splitter < 0) {
                    break;
                }
                pos = splitter + 1;
            }
        }
    }
}

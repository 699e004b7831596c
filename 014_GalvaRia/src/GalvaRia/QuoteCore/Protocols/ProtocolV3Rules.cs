/*
 * Converts version 3 request parameters between newline-separated key=value text, a dictionary and
 * GBK-encoded BinaryPack bodies, optionally followed by a JSON block. Parsing follows the version
 * 2 segment rules without adding any default entry. Serializing makes sure "instid" exists in the
 * caller's dictionary and writes it first.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalvaRia.QuoteCore.Protocols
{
    public static class ProtocolV3Rules
    {
        public static IDictionary<string, string> StringToParameterDictionary(string source_string)
        {
            var result = CreateParameterDictionary(source_string);
            FillParameterDictionary(source_string, result);
            return result;
        }

        public static void FillParameterDictionary(string source_string, IDictionary<string, string> parameter_dictionary)
        {
            // Clears first, so keys absent from the new text do not survive.
            parameter_dictionary.Clear();
            ParseParameterDictionary(source_string, parameter_dictionary, '\n');
        }

        public static string ParameterDictionaryToString(IDictionary<string, string> parameter_directory)
        {
            // When the key is absent, TryGetValue leaves id_value null and the generated ID
            // replaces it. Either way "instid" is written back, so this call adds it to the
            // caller's dictionary.
            string id_value = string.Empty;
            if (!parameter_directory.TryGetValue("instid", out id_value))
                id_value = InstanceIDProvider.GetNext().ToString();
            parameter_directory["instid"] = id_value.ToString();
            var sb = new StringBuilder(id_value.Length + (parameter_directory.Count * 16));
            // Other entries follow in enumeration order separated by '\n'; for example, instid 7
            // and method q give "instid=7\nmethod=q".
            sb.Append("instid=").Append(id_value);
            foreach (var element in parameter_directory)
            {
                if (element.Key == "instid")
                    continue;
                sb.Append('\n');
                sb.Append(element.Key).Append('=').Append(element.Value);
            }
            return sb.ToString();
        }

        public static BinaryPack ParameterDictionaryToBinaryPack(IDictionary<string, string> parameter_directory)
        {
            var params_string = ParameterDictionaryToString(parameter_directory);
            var bytes = ProtocolEncodingHelper.GbkEncoding.GetBytes(params_string);
            BinaryPack result = new BinaryPack();
            result.FillBody(bytes);
            return result;
        }

        /// <summary>
        /// Layout: parameter bytes, byte 10 ('\n'), byte 0, the JSON byte count as a 4-byte
        /// BitConverter int in machine byte order, then the JSON bytes. Example: 20 parameter bytes
        /// and 3 JSON bytes give 29 bytes, with the count at offsets 22 to 25 and the JSON from 26.
        /// </summary>
        public static BinaryPack ParameterDictionaryToBinaryPackWidthJsonString(IDictionary<string, string> parameter_directory, string JsonString)
        {
            var params_string = ParameterDictionaryToString(parameter_directory);
            var paramsB =  ProtocolEncodingHelper.GbkEncoding.GetBytes(params_string);
            var jsonB = ProtocolEncodingHelper.GbkEncoding.GetBytes(JsonString);
            int jsonLength = jsonB.Length;
            var b = new byte[paramsB.Length+2+4 + jsonLength];
            b[paramsB.Length] = 10;
            b[paramsB.Length + 1]= 0;
            BitConverter.GetBytes(jsonLength).CopyTo(b, paramsB.Length + 2);
            // The parameter bytes fill only the offsets below the header, so copying them after
            // the header is written overwrites nothing.
            paramsB.CopyTo(b,0);
            jsonB.CopyTo(b, paramsB.Length+6);

            BinaryPack result = new BinaryPack();
            result.FillBody(b);
            return result;
        }

        private static Dictionary<string, string> CreateParameterDictionary(string source_string)
        {
            // Ordinal keys; capacity is the newline count plus two, or 1 for empty text.
            return new Dictionary<string, string>(CountParameterSegments(source_string, '\n') + 1, StringComparer.Ordinal);
        }

        private static int CountParameterSegments(string source_string, char separator)
        {
            if (string.IsNullOrEmpty(source_string))
                return 0;
            var count = 1;
            for (var index = 0; index < source_string.Length; index++)
            {
                if (source_string[index] == separator)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Splits on '\n' with the same segment rules as version 2. For example,
        /// "instid=3\n\nflag\na=b=c" gives instid→"3", flag→"" and a→"b=c". A '\r' before a newline
        /// stays in the value.
        /// </summary>
        private static void ParseParameterDictionary(string source_string, IDictionary<string, string> parameter_dictionary, char separator)
        {
            if (string.IsNullOrEmpty(source_string))
                return;
            for (var start = 0; start <= source_string.Length;)
            {
                var separator_index = source_string.IndexOf(separator, start);
                var end = separator_index >= 0 ? separator_index : source_string.Length;
                if (end > start)
                {
                    var key_value_separator = source_string.IndexOf('=', start, end - start);
                    if (key_value_separator > start)
                    {
                        var key = source_string.Substring(start, key_value_separator - start);
                        var value = source_string.Substring(key_value_separator + 1, end - key_value_separator - 1);
                        parameter_dictionary[key] = value;
                    }
                    else
                    {
                        var key = source_string.Substring(start, end - start);
                        parameter_dictionary[key] = string.Empty;
                    }
                }

                if (separator_index < 0)
                    break;
                start = separator_index + 1;
            }
        }
    }
}

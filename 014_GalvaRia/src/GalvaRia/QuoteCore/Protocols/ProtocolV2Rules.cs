/*
 * Converts version 2 request parameters between '&'-separated key=value text, a dictionary and a
 * GBK-encoded BinaryPack. Parsing clears the target and defaults "zipversion" to "2". Serializing
 * puts "id" first and adds a missing "instance" entry to the caller's dictionary, so reading the
 * text changes the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GalvaRia.QuoteCore.Protocols
{
    public static class ProtocolV2Rules
    {
        public static IDictionary<string, string> StringToParameterDictionary(string source_string)
        {
            // New dictionaries compare keys ordinally, so keys are case-sensitive; a
            // caller-supplied dictionary keeps its own comparer.
            var result = CreateParameterDictionary(source_string);
            FillParameterDictionary(source_string, result);
            return result;
        }

        public static void FillParameterDictionary(string source_string, IDictionary<string, string> parameter_dictioanry)
        {
            parameter_dictioanry.Clear();
            ParseParameterDictionary(source_string, parameter_dictioanry, '&');
            // A key present with an empty value is also set to "2".
            if (!parameter_dictioanry.TryGetValue("zipversion", out var zipVersion) || string.IsNullOrEmpty(zipVersion))
            {
                parameter_dictioanry["zipversion"] = "2";
            }
        }

        public static string ParameterDictionaryToString(IDictionary<string, string> parameter_directory)
        {
            if (!parameter_directory.ContainsKey("instance"))
                parameter_directory["instance"] = InstanceIDProvider.GetNext().ToString();
            // Throws KeyNotFoundException when "id" is absent.
            var id_value = parameter_directory["id"];
            // The capacity is an estimate of 16 characters per entry; StringBuilder grows past it.
            var sb = new StringBuilder(id_value.Length + (parameter_directory.Count * 16));
            sb.Append("id=").Append(id_value);
            // Other entries follow in the dictionary's enumeration order; for example, {id:"5",
            // instance:"7"} gives "id=5&instance=7".
            foreach (var element in parameter_directory)
            {
                if (element.Key == "id")
                    continue;
                sb.Append('&');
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

        private static Dictionary<string, string> CreateParameterDictionary(string source_string)
        {
            // Capacity is the segment count plus one, so empty text gives 1.
            return new Dictionary<string, string>(CountParameterSegments(source_string, '&') + 1, StringComparer.Ordinal);
        }

        private static int CountParameterSegments(string source_string, char separator)
        {
            // Counts separators plus one, so "a&b&" gives 3 even though the last segment is empty.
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

        private static void ParseParameterDictionary(string source_string, IDictionary<string, string> parameter_dictionary, char separator)
        {
            if (string.IsNullOrEmpty(source_string))
                return;
            // Empty segments are skipped, and the first '=' splits key from value. A segment with
            // no '=', or with a leading '=', becomes a key with an empty value, and a repeated key
            // keeps its last value. Example: "id=5&&flag&=x&a=b=c&a=d" gives id→"5", flag→"",
            // "=x"→"" and a→"d".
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

                // A trailing separator leaves start at Length; IndexOf then returns -1 and the
                // loop ends.
                if (separator_index < 0)
                    break;
                start = separator_index + 1;
            }
        }
    }
}

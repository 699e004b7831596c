/*
 * Converts between newline-separated key=value text and a parameter dictionary, and turns a
 * dictionary into wire bytes wrapped in a BinaryPack. Parsing clears the target first and keeps
 * the last value of a repeated key. Building puts the value stored under the
 * StringDecoder.GetString207 key on the first line, after the GetString303 prefix. It then writes
 * one key=value line for each other entry, in the dictionary's enumeration order.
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
    static class LineProtocolCodec
    {

        /// <summary>
        /// ParseRequestMessage
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public static IDictionary<string, string> ParseLines(string line)
        {
            // The dictionary uses ordinal keys and is sized from the newline count.
            var parameters = CreateDictionary(line);
            ParseLinesInto(line, parameters);

            return parameters;
        }

        public static void ParseLinesInto(string line, IDictionary<string, string> parameters)
        {
            parameters.Clear();
            SplitInto(line, parameters, '\n');
        }


        /// <summary> 
        /// GenerateProtocolMessage 
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static string BuildLines(IDictionary<string, string> parameters)
        {
            string payload;
            // When the first-line key is absent, a value from InstanceIDProvider.GetNext is used
            // and written back into parameters, so the caller's dictionary changes.
            if (!parameters.TryGetValue(StringDecoder.GetString207(), out payload))
            {
                payload = InstanceIDProvider.GetNext().ToString();
            }

            parameters[StringDecoder.GetString207()] = payload.ToString();

            // Capacity is an estimate of 16 characters per entry; the builder grows when that is
            // too small.
            var builder = new StringBuilder(payload.Length + parameters.Count * 16);

            builder.Append(StringDecoder.GetString303()).Append(payload);

            foreach (var kv in parameters)
            {
                if (kv.Key != StringDecoder.GetString207())
                {
                    builder.Append('\n');
                    builder.Append(kv.Key).Append('=').Append(kv.Value);
                }
            }

            return builder.ToString();
        }

        public static BinaryPack EncodeBinary(IDictionary<string, string> parameters)
        {
            string message = BuildLines(parameters);
            // Uses App.Interop.TextEncodings.Encoding, the same encoding that EncodeBinaryWithBody
            // uses for its body.
            byte[] message_bytes = global::App.Interop.TextEncodings.Encoding.GetBytes(message);
            BinaryPack binary_pack = new BinaryPack();
            binary_pack.FillBody(message_bytes);
            return binary_pack;
        }


        /// <summary>
        /// Builds a pack from the parameters, followed by a line break, a zero byte,
        /// the 4-byte length of the body and the body itself.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        public static BinaryPack EncodeBinaryWithBody(IDictionary<string, string> parameters, string body)
        {
            string message = BuildLines(parameters);
            byte[] messageBytes = global::App.Interop.TextEncodings.Encoding.GetBytes(message);
            byte[] bodyBytes = global::App.Interop.TextEncodings.Encoding.GetBytes(body);
            var funcNameLength = bodyBytes.Length;
            // Layout: message bytes, '\n', a zero byte, 4 length bytes, then the body. A 10-byte
            // message with a 3-byte body gives 19 bytes, with '\n' at 10, zero at 11, the length
            // at 12-15 and the body at 16-18.
            var buf = new byte[messageBytes.Length + 2 + 4 + funcNameLength];
            buf[messageBytes.Length] = (byte)'\n';
            buf[messageBytes.Length + 1] = 0;
            // BitConverter writes the length in the machine's byte order.
            BitConverter.GetBytes(funcNameLength).CopyTo(buf, messageBytes.Length + 2);
            messageBytes.CopyTo(buf, 0);
            bodyBytes.CopyTo(buf, messageBytes.Length + 6);
            BinaryPack pack = new BinaryPack();
            pack.FillBody(buf);
            return pack;
        }

        private static Dictionary<string, string> CreateDictionary(string line)
        {
            // The +1 over the segment count is spare room; empty or null text gives a capacity of
            // 1.
            return new Dictionary<string, string>(CountSegments(line, '\n') + 1, StringComparer.Ordinal);
        }

        private static int CountSegments(string text, char separator)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            int counter = 1;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == separator)
                {
                    counter++;
                }
            }

            return counter;
        }

        private static void SplitInto(string text, IDictionary<string, string> target, char separator) {
            if (string.IsNullOrEmpty(text)) {
                return;
            }
            int pos = 0;
            // Empty segments are skipped. A segment with no '=', or one that starts with '=',
            // becomes a key with an empty value. Only the first '=' splits, so a=b=c gives key a
            // and value b=c.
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
                // After a trailing separator, pos equals text.Length; IndexOf then returns -1, the
                // empty last segment is skipped and the loop ends here.
                if (splitter < 0) {
                    break;
                }
                pos = splitter + 1;
            }
        }
    }
}

/*
 * Collects key-value pairs and writes them as one indented JSON object in the order they were
 * added. No sorting or de-duplication takes place, so adding a key twice writes the property
 * twice.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.IO;
using DevicePlatform;

namespace DeviceInfo {
    internal sealed class JsonPayloadBuilder
    {
        private readonly List<KeyValuePair<string, object?>> entries = [];

        /// <summary>
        /// Returns the same builder, so calls can be chained.
        /// </summary>
        public JsonPayloadBuilder AddEntry(string key, object? value)
        {
            entries.Add(new KeyValuePair<string, object?>(key, value));
            return this;
        }

        public string ToJson()
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            foreach (var entry in entries) {
                switch (entry.Value) {
                    case null:
                        writer.WriteNull(entry.Key);
                        break;
                    case string text:
                        writer.WriteString(entry.Key, text);
                        break;
                    case int intValue:
                        writer.WriteNumber(entry.Key, intValue);
                        break;
                    case uint uintValue:
                        writer.WriteNumber(entry.Key, uintValue);
                        break;
                    // Types other than string, int and uint are written as their ToString text.
                    // For example, true becomes "True" and a long becomes a quoted string.
                    default:
                        writer.WriteString(entry.Key, entry.Value.ToString());
                        break;
                }
            }

            writer.WriteEndObject();
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }
    }
}

/*
 * Supplies shared System.Text.Json option sets together with the converters they all carry.
 * JsonStringConverter lets string members accept numbers and booleans, JsonPointConverter maps an
 * Avalonia Point to and from a text form, and JsonDateTimeConverter reads dates parsed by culture
 * and writes them in the sortable format. The single Shared instance builds four option sets that
 * differ only in escaping and in how numbers are read, and its constructor attaches the converters
 * to each.
 */
using Avalonia;
using System;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalvaRia.Util
{
    internal sealed class JsonStringConverter : JsonConverter<string?>
    {
        public override string? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            // Tries the narrowest type first: 42 becomes "42", 3000000000 overflows int and is
            // read as a long, and 1.5 falls through to double, whose ToString uses the current
            // culture.
            if (reader.TokenType == JsonTokenType.Number)
            {
                if (reader.TryGetInt32(out int int32))
                {
                    return int32.ToString();
                }

                if (reader.TryGetInt64(out long int64))
                {
                    return int64.ToString();
                }

                if (reader.TryGetDouble(out double doubleValue))
                {
                    return doubleValue.ToString();
                }

                throw new JsonException();
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                return reader.GetString();
            }

            if (reader.TokenType == JsonTokenType.True || reader.TokenType == JsonTokenType.False)
            {
                // bool.ToString yields "True" or "False" with a capital letter, while objects and
                // arrays reach the throw below.
                return reader.GetBoolean().ToString();
            }

            throw new JsonException();
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            // A null string is written as a JSON null.
            writer.WriteStringValue(value);
        }
    }

    internal sealed class JsonPointConverter : JsonConverter<Point>
    {
        public override Point Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.Null)
            {
                // Expects exactly two comma-separated numbers parsed with the invariant culture,
                // with surrounding white space allowed; any other shape, or a null token, yields
                // the default Point (0, 0).
                string[] parts = reader.GetString()!.Split(',');
                if (parts.Length == 2
                    && double.TryParse(parts[0], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(parts[1], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double y))
                {
                    return new Point(x, y);
                }
            }

            return default;
        }

        public override void Write(Utf8JsonWriter writer, Point value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }

    internal sealed class JsonDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Parses with the current culture. A null token becomes an empty string, which
            // DateTime.Parse rejects with a FormatException.
            return DateTime.Parse(reader.GetString() ?? string.Empty);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // The "s" format has no offset and no fractional seconds, so the Kind and any
            // sub-second precision are not written.
            writer.WriteStringValue(value.ToString("s"));
        }
    }

    internal sealed class IntelligentDataJsonProfile
    {
        /// <summary>
        /// Built once by the static initializer, so the constructor has added every converter
        /// before any caller can reach the options. Option sets become read-only after their first
        /// use, so converters cannot be added later.
        /// </summary>
        internal static IntelligentDataJsonProfile Shared { get; } = new();

        public JsonSerializerOptions DeserializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            IncludeFields = true
        };

        /// <summary>
        /// Relaxed escaping writes characters such as Chinese text and HTML-sensitive symbols
        /// without escaping them.
        /// </summary>
        public JsonSerializerOptions SerializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        /// <summary>
        /// Accepts NaN and Infinity as named string literals but, unlike the options above, not
        /// numbers written as strings.
        /// </summary>
        public JsonSerializerOptions AllowNaNDeserializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            IncludeFields = true
        };

        public JsonSerializerOptions AllowNaNSerializerOptions { get; } = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };

        private IntelligentDataJsonProfile()
        {
            DeserializerOptions.Converters.Add(new JsonStringConverter());
            DeserializerOptions.Converters.Add(new JsonPointConverter());
            DeserializerOptions.Converters.Add(new JsonDateTimeConverter());
            SerializerOptions.Converters.Add(new JsonPointConverter());
            SerializerOptions.Converters.Add(new JsonStringConverter());
            SerializerOptions.Converters.Add(new JsonDateTimeConverter());
            AllowNaNDeserializerOptions.Converters.Add(new JsonStringConverter());
            AllowNaNDeserializerOptions.Converters.Add(new JsonPointConverter());
            AllowNaNDeserializerOptions.Converters.Add(new JsonDateTimeConverter());
            AllowNaNSerializerOptions.Converters.Add(new JsonStringConverter());
            AllowNaNSerializerOptions.Converters.Add(new JsonPointConverter());
            AllowNaNSerializerOptions.Converters.Add(new JsonDateTimeConverter());
        }
    }
}

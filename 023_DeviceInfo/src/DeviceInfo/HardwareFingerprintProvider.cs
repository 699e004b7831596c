/*
 * Builds a macOS hardware fingerprint by running system command-line tools and writing a few of
 * their values as an indented JSON object. GetFingerprint builds the result once under a lock and
 * caches it for the life of the process. CollectHardwareInfo runs system_profiler, sw_vers and
 * defaults through RunProcess, parses the hardware JSON and puts the non-empty values into a
 * dictionary. SerializeSorted then writes that dictionary with its keys in ordinal order, so equal
 * inputs give identical text. A failing tool or a parse error is logged and only drops the keys
 * that depended on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text;
using System.Runtime.InteropServices;
using DevicePlatform;

namespace DeviceInfo {
    internal static class HardwareFingerprintProvider
    {
        /// <summary>
        /// Guards cachedFingerprint so that concurrent first calls start the tools only once.
        /// </summary>
        private static readonly object SyncRoot = new();
        /// <summary>
        /// Stays null until the first build and is never cleared afterwards, so later hardware or
        /// locale changes are not seen until the process restarts.
        /// </summary>
        private static string? cachedFingerprint;

        /// <summary>
        /// The first caller pays for up to three child processes, which can take about 11 seconds
        /// at worst (5000 + 3000 + 3000 ms of timeouts). Other callers block on the lock until it
        /// finishes.
        /// </summary>
        public static string GetFingerprint()
        {
            lock (SyncRoot)
            {
                // The ??= operator assigns only while the field is null, so a result is cached
                // even when every tool failed and only the cpar key is present.
                return cachedFingerprint ??= BuildFingerprint();
            }
        }

        private static string BuildFingerprint()
        {
            return CollectHardwareInfo();
        }

        private static bool TryConvertNumber(object value, out object? converted)
        {
            switch (value)
            {
                case sbyte sbyteValue:
                    converted = sbyteValue;
                    break;
                case byte byteValue:
                    converted = byteValue;
                    break;
                case short shortValue:
                    converted = shortValue;
                    break;
                case ushort ushortValue:
                    converted = (int)ushortValue;
                    break;
                case int intValue:
                    converted = intValue;
                    break;
                case uint uintValue:
                    if (uintValue <= 2147483647u) {
                        converted = (int)uintValue;
                    } else {
                        converted = uintValue.ToString();
                    }
                    break;
                case long longValue:
                    if (longValue >= -2147483648L && longValue <= 2147483647L) {
                        converted = (int)longValue;
                    } else {
                        converted = longValue.ToString();
                    }
                    break;
                case ulong ulongValue:
                    if (ulongValue <= 2147483647) {
                        converted = (int)ulongValue;
                    } else {
                        converted = ulongValue.ToString();
                    }
                    break;
                default:
                    converted = null;
                    break;
            }
            return converted != null;
        }

        /// <summary>
        /// Missing values leave their key out rather than writing an empty string, because every
        /// value goes through AddIfNotEmpty.
        /// </summary>
        private static string CollectHardwareInfo()
        {
            var data = new Dictionary<string, object> {};
            // RunProcess returns null on a timeout or a start failure, and that skips the whole
            // parse block.
            var text = RunProcess("/usr/sbin/system_profiler", "SPHardwareDataType -json", 5000);
            if (!string.IsNullOrWhiteSpace(text)) {
                try {
                    using var document = JsonDocument.Parse(text);
                    // Only the first element of the SPHardwareDataType array is read. A missing
                    // property, a non-array value or an empty array adds no hardware keys.
                    if (document.RootElement.TryGetProperty("SPHardwareDataType", out var text2) && text2.ValueKind == JsonValueKind.Array && text2.GetArrayLength() > 0) {
                        var first = text2[0];
                        var machineModel = GetString(first, "machine_model");
                        var platformUuid = GetString(first, "platform_UUID");
                        var chipType = GetString(first, "chip_type");
                        var physicalMemory = GetString(first, "physical_memory");
                        // The two vendor keys hold fixed strings, but they are added only when the
                        // hardware block parsed, so their presence shows that hardware data was
                        // found.
                        AddIfNotEmpty(data, "bbma", "Apple Inc.");
                        AddIfNotEmpty(data, "bbpdt", machineModel);
                        AddIfNotEmpty(data, "cpma", "Apple Inc.");
                        AddIfNotEmpty(data, "cpna", chipType);
                        AddIfNotEmpty(data, "meca", physicalMemory);
                        AddIfNotEmpty(data, "uuid", platformUuid);
                    }
                }
                catch (Exception ex) {
                    // Only the length of the malformed text is logged, not its content. Collection
                    // then continues with the version, locale and architecture keys.
                    DeviceFingerprintLog.LogError("mac_hardware_parse_failed", ex, "jsonLength=" + text.Length);
                }
            }
            // FirstLine keeps the first non-empty line, trimmed. Null output from a failed tool
            // becomes empty, and the key is skipped.
            AddIfNotEmpty(data, "wver", FirstLine(RunProcess("/usr/bin/sw_vers", "-productVersion", 3000)));
            // For example, the output "en_US\n" is stored as "en_US".
            AddIfNotEmpty(data, "sysl", FirstLine(RunProcess("/usr/bin/defaults", "read -g AppleLocale", 3000)));
            // This value is never empty, so the output always holds at least this key.
            AddIfNotEmpty(data, "cpar", RuntimeInformation.OSArchitecture.ToString());
            return SerializeSorted(data);
        }

        private static IEnumerable<JsonElement> EnumerateObjects(JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object) {
                yield return element;
                yield break;
            }

            if (element.ValueKind != JsonValueKind.Array) {
                yield break;
            }

            foreach (var current in element.EnumerateArray()) {
                if (current.ValueKind != JsonValueKind.Object) {
                    continue;
                }

                yield return current;
            }
        }

        private static bool TryConvertElement(JsonElement element, out object? converted)
        {
            converted = null;
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    {
                        var text = element.GetString();
                        if (string.IsNullOrEmpty(text)) {
                            return false;
                        }

                        converted = text;
                        return true;
                    }
                case JsonValueKind.Number:
                    if (element.TryGetInt32(out var intValue)) {
                        converted = intValue;
                    } else if (element.TryGetInt64(out var int64Value)) {
                        converted = int64Value.ToString();
                    } else {
                        converted = element.GetRawText();
                    }

                    return true;
                case JsonValueKind.Array:
                    {
                        var parts = new List<string>();
                        foreach (var item in element.EnumerateArray()) {
                            if (TryConvertElement(item, out var convertedElement) && convertedElement != null) {
                                parts.Add(convertedElement.ToString() ?? string.Empty);
                            }
                        }

                        if (parts.Count == 0) {
                            return false;
                        }

                        converted = string.Join(",", parts);
                        return true;
                    }

                case JsonValueKind.True:
                    converted = true;
                    return true;
                case JsonValueKind.False:
                    converted = false;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Keys are written in ordinal order, so the text does not depend on the order of
        /// insertion. For example, uuid, cpar and bbma come out as bbma, cpar, uuid. Int and bool
        /// values keep their JSON types, and any other non-string value is written as its ToString
        /// text.
        /// </summary>
        private static string SerializeSorted(Dictionary<string, object> values)
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            writer.WriteStartObject();
            // The ordinal comparer keeps the order free of culture rules, so the same data gives
            // byte-identical output under any locale.
            foreach (var item in values.OrderBy((KeyValuePair<string, object> p) => p.Key, StringComparer.Ordinal)) {
                switch (item.Value) {
                    case null:
                        writer.WriteNull(item.Key);
                        break;
                    case string text:
                        writer.WriteString(item.Key, text);
                        break;
                    case int value:
                        writer.WriteNumber(item.Key, value);
                        break;
                    case bool value:
                        writer.WriteBoolean(item.Key, value);
                        break;
                    default:
                        writer.WriteString(item.Key, item.Value.ToString());
                        break;
                }
            }
            writer.WriteEndObject();
            // The writer has to be flushed before the stream is read, or buffered bytes can be
            // missing from ToArray.
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Starts the tool directly without a shell and returns its standard output. It returns
        /// null on a timeout or when starting or reading throws. A non-zero exit or text on
        /// standard error is only logged, and standard output is still returned.
        /// </summary>
        private static string? RunProcess(string fileName, string arguments, int timeoutMs)
        {
            try {
                using var process = new Process();
                process.StartInfo = new ProcessStartInfo {
                    FileName = fileName,
                    Arguments = arguments,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                process.Start();
                // On a timeout the whole process tree is killed. A failed kill is ignored, because
                // the process may have exited between the wait and the kill.
                if (!process.WaitForExit(timeoutMs)) {
                    try {
                        process.Kill(true);
                    } catch {
                    }

                    // Only the file name and at most 128 characters of the arguments go into the
                    // log.
                    DeviceFingerprintLog.WriteEntry("process_timeout", $"fileName={Path.GetFileName(fileName)};arguments={TruncateArgument(arguments)};timeoutMs={timeoutMs}");
                    return null;
                }

                // Standard output is read to the end first and standard error second. Both are
                // read only after the process has exited.
                var standardOutput = process.StandardOutput.ReadToEnd();
                var standardError = process.StandardError.ReadToEnd();
                if (process.ExitCode != 0 || !string.IsNullOrWhiteSpace(standardError)) {
                    // The stderr preview is cut at the default 256 characters.
                    DeviceFingerprintLog.WriteEntry("process_finished_with_diagnostics", $"fileName={Path.GetFileName(fileName)};arguments={TruncateArgument(arguments)};exitCode={process.ExitCode};stdoutLength={standardOutput.Length};stderrLength={standardError.Length};stderrPreview={DeviceFingerprintLog.Truncate(standardError)}");
                }
                return standardOutput;
            } catch (Exception ex) {
                DeviceFingerprintLog.LogError("process_exception", ex, $"fileName={Path.GetFileName(fileName)};arguments={TruncateArgument(arguments)}");
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string for a missing or non-string property, so a numeric or null value
        /// makes the caller drop that key.
        /// </summary>
        private static string GetString(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var property) || property.ValueKind != JsonValueKind.String) {
                return string.Empty;
            }
            return property.GetString() ?? string.Empty;
        }

        /// <summary>
        /// A null or empty value is skipped. An existing key is overwritten through the indexer
        /// instead of throwing.
        /// </summary>
        private static void AddIfNotEmpty(Dictionary<string, object> result, string key, string value)
        {
            if (!string.IsNullOrEmpty(value)) {
                result[key] = value;
            }
        }

        /// <summary>
        /// Splits on both CR and LF and drops empty parts, so "\r\nabc \r\n" gives "abc".
        /// </summary>
        private static string FirstLine(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) {
                return string.Empty;
            }
            return value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Arguments longer than 128 characters are cut to 128 and end with "...".
        /// </summary>
        private static string TruncateArgument(string value)
        {
            return DeviceFingerprintLog.Truncate(value, 128);
        }
    }
}

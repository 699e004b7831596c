/*
 * Shared helpers for host request handlers: success and failure envelopes, strict JSON readers
 * that return false instead of throwing, value sanitizing for output, and warning logging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshHostApi
{
    internal const int MaxSecurities = 100, MaxFields = 32;
    internal static object Ok(object? data) => new { success = true, data };
    internal static object Fail(string error) => new { success = false, error };
    internal static bool TryReadProperty(JsonElement obj, string name, out JsonElement value)
    { value = default; return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out value); }
    /// <summary>
    /// Fails when the property is missing, is not a string, is empty, or is longer than maximum
    /// characters.
    /// </summary>
    internal static bool TryReadString(JsonElement obj, string name, int maximum, out string text)
    { text = string.Empty; if (!TryReadProperty(obj, name, out var v) || v.ValueKind != JsonValueKind.String ||
        string.IsNullOrEmpty(v.GetString()) || v.GetString()!.Length > maximum) return false; text = v.GetString()!; return true; }
    internal static bool TryReadSecurity(JsonElement obj, out DshRealtimeSecurity? security)
    { security = null; if (!TryReadString(obj, "market", MaxFields, out var m) || !TryReadString(obj, "code", 64, out var c)) return false; security = new(m, c); return true; }
    /// <summary>
    /// A count above max reports "_limit_exceeded" and is checked before emptiness. Empty arrays
    /// and any bad element report "_invalid_request". On failure, securities may hold the elements
    /// read so far.
    /// </summary>
    internal static bool TryReadSecurities(JsonElement array, int max, string errorPrefix, out List<DshRealtimeSecurity> securities, out string error)
    {
        securities = new(); error = $"{errorPrefix}_invalid_request";
        if (array.ValueKind != JsonValueKind.Array) return false;
        if (array.GetArrayLength() > max) { error = $"{errorPrefix}_limit_exceeded"; return false; }
        if (array.GetArrayLength() == 0) return false;
        foreach (var item in array.EnumerateArray()) { if (!TryReadSecurity(item, out var security)) return false; securities.Add(security!); }
        return true;
    }
    internal static bool TryReadEnumInt(JsonElement obj, string name, IReadOnlySet<int> allowed, out int value)
    { value = 0; return TryReadProperty(obj, name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value) && allowed.Contains(value); }
    /// <summary>
    /// Absent properties succeed with defaultValue; present ones must fit in Int32. A non-object
    /// input returns false.
    /// </summary>
    internal static bool TryReadOptionalInt(JsonElement obj, string name, int defaultValue, out int value)
    { value = defaultValue; if (obj.ValueKind != JsonValueKind.Object) return false;
        return !obj.TryGetProperty(name, out var v) || (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value)); }
    /// <summary>
    /// Non-finite doubles and floats, DBNull, and any type not listed (bool or DateTime, for
    /// example) all become null.
    /// </summary>
    internal static object? Scalar(object? value) => value switch { null or DBNull => null, double x => double.IsFinite(x) ? x : null,
        float x => float.IsFinite(x) ? x : null, decimal or int or long or uint or ulong or short or ushort or byte or sbyte or string => value, _ => null };
    internal static void LogFailure(string api, string error) => GalvaRia.Logging.LogHelper.Quote.LogWarn($"[Dsh] {api}: {error}");
}

/*
 * Turns arbitrary request and response objects into indented JSON for trade packet capture. It
 * tries JsonHelper first. For types that fail there, it falls back to a reflection dump into plain
 * dictionaries, lists and scalars, which the standard serializer then writes. Failed types are
 * remembered in a shared concurrent map, so later calls go straight to the dump, and readable
 * properties are cached per type. The dump is bounded by depth and item count, and it marks
 * cycles. The helper also reads ResultInfo error fields and enum descriptions for display.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.Diagnostics;

internal static class TradeCaptureHelper
{
    /// <summary>
    /// Shared by both paths: null members are omitted, and cyclic references are written as null
    /// instead of throwing.
    /// </summary>
    private static readonly JsonSerializerOptions CaptureJsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Used as a set of types that made JsonHelper throw or return empty output; values are only
    /// ever true.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> UnsupportedTypes =
        new ConcurrentDictionary<Type, bool>();

    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> ReadableProperties =
        new ConcurrentDictionary<Type, PropertyInfo[]>();

    /// <summary>
    /// These caps keep the dump of deep or very large object graphs bounded.
    /// </summary>
    private const int MaxDumpDepth = 6;
    private const int MaxDumpItems = 200;

    public static string SafeSerialize(object obj)
    {
        if (obj == null) return "null";

        Type objType = obj.GetType();

        // Skip JsonHelper for types it has already failed to serialize.
        if (!UnsupportedTypes.ContainsKey(objType))
        {
            try
            {
                string jsonStr = JsonHelper.SerializeObjectByModelOrThrow(obj, CaptureJsonOptions);
                // An empty string also counts as failure, so the type is marked unsupported.
                if (!string.IsNullOrEmpty(jsonStr)) return jsonStr;
            }
            catch
            {
                // Fall through to manual dump below.
            }

            UnsupportedTypes[objType] = true;
        }

        try
        {
            // Reference equality keeps objects that override Equals from being mistaken for
            // cycles.
            object plain = ToPlainValue(obj, 0, new HashSet<object>(ReferenceEqualityComparer.Instance));
            return JsonSerializer.Serialize(plain, CaptureJsonOptions);
        }
        catch
        {
            // Last resort when even the plain dump cannot be serialized.
            return "{\"_serializeError\":true}";
        }
    }

    public static (bool IsOk, string ErrorMessage) ParseResult(object result)
    {
        if (result is ResultInfo resultInfo)
        {
            // ErrorNo 0 means success with no message; any other value returns ErrorMsg. Results
            // that are not ResultInfo, including null, count as success.
            return (resultInfo.ErrorNo == 0,
                resultInfo.ErrorNo != 0 ? resultInfo.ErrorMsg : null);
        }
        return (true, null);
    }

    /// <summary>
    /// 取业务类型的友好名。直接读 BusinessType 枚举的 [Description]，
    /// 抓包界面 / 日志一眼可读。
    /// </summary>
    public static string GetBusinessDescription(BusinessType type)
    {
        return type.GetEnumDescription();
    }

    private static object ToPlainValue(object value, int depth, HashSet<object> visited)
    {
        if (value == null) return null;

        Type type = value.GetType();
        // Scalars pass through unchanged. A string is handled here, so it is never enumerated as
        // characters below.
        if (value is string || value is bool || value is decimal || value is float ||
            value is double || value is sbyte || value is byte || value is short ||
            value is ushort || value is int || value is uint || value is long ||
            value is ulong)
        {
            return value;
        }
        if (value is Enum enumValue) return enumValue.ToString();
        if (value is DateTime dateTime) return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
        if (value is DateTimeOffset dateTimeOffset) return dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
        if (value is TimeSpan || value is Guid || value is char) return value.ToString();

        // This check comes after the scalar cases, so leaf values at the cap are still written as
        // values. A complex object reached at depth 6 becomes its ToString.
        if (depth >= MaxDumpDepth)
        {
            return value.ToString();
        }

        // Add fails only when the value is already on the current path. The finally block removes
        // it again, so an object reached through two separate branches is dumped both times, and
        // only a real cycle gives "<circular>".
        if (!visited.Add(value))
        {
            return "<circular>";
        }

        try
        {
            // Checked before IEnumerable because dictionaries are enumerable too.
            if (value is IDictionary dictionary)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (dict.Count >= MaxDumpItems)
                    {
                        // Stops at 200 keys and records how many were skipped: 250 entries give
                        // _truncated = 50. Keys whose text matches an earlier key overwrite it.
                        dict["_truncated"] = dictionary.Count - MaxDumpItems;
                        break;
                    }
                    dict[entry.Key?.ToString() ?? string.Empty] = ToPlainValue(entry.Value, depth + 1, visited);
                }
                return dict;
            }

            if (value is IEnumerable enumerable)
            {
                List<object> list = new List<object>();
                foreach (object item in enumerable)
                {
                    if (list.Count >= MaxDumpItems)
                    {
                        // Appends a marker after 200 items and stops enumerating, so endless
                        // sequences do not hang the dump.
                        list.Add($"<truncated at {MaxDumpItems}>");
                        break;
                    }
                    list.Add(ToPlainValue(item, depth + 1, visited));
                }
                return list;
            }

            Dictionary<string, object> result = new Dictionary<string, object>();
            foreach (PropertyInfo prop in GetReadableProperties(type))
            {
                object propValue;
                // A getter that throws skips that property, and null values are left out, matching
                // the JSON options.
                try
                {
                    propValue = prop.GetValue(value);
                }
                catch
                {
                    continue;
                }
                if (propValue == null) continue;
                result[prop.Name] = ToPlainValue(propValue, depth + 1, visited);
            }

            return result;
        }
        finally
        {
            visited.Remove(value);
        }
    }

    private static PropertyInfo[] GetReadableProperties(Type type)
    {
        // Computed once per type. When a derived class hides a property with new, both share a
        // name, and the one declared deepest in the hierarchy wins.
        return ReadableProperties.GetOrAdd(type, static t =>
        {
            return t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name)
                .Select(group => group.OrderByDescending(p => InheritanceDepth(p.DeclaringType)).First())
                .ToArray();
        });
    }

    /// <summary>
    /// Counts the type and its ancestors: object gives 1, and a class deriving directly from object
    /// gives 2.
    /// </summary>
    private static int InheritanceDepth(Type type)
    {
        int depth = 0;
        while (type != null)
        {
            depth++;
            type = type.BaseType;
        }
        return depth;
    }
}

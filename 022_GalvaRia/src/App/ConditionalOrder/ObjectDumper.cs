/*
 * Turns any object into indented JSON text for log output. SerializeForLog first tries the
 * model-based serializer in JsonHelper. When that throws or returns empty text for a type, the
 * type is recorded in a shared thread-safe map, and later calls for that type go straight to the
 * reflection walk. The walk reduces the object to scalars, dictionaries and lists before
 * serializing with the same options. It stops expanding at six levels, cuts collections at 200
 * entries, marks re-entered ancestors as circular and caches each type's readable properties.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;

namespace App.ConditionalOrder;

internal static class ObjectDumper
{
    /// <summary>
    /// Nesting level at which expansion stops: a non-scalar value at depth 6 or deeper is logged as
    /// its ToString text.
    /// </summary>
    private const int MaxDepth = 6;
    /// <summary>
    /// Per-collection cap: the 201st entry is replaced by a truncation marker and the rest are
    /// dropped.
    /// </summary>
    private const int MaxElements = 200;

    /// <summary>
    /// Null members are omitted, and cycles are skipped rather than making serialization throw.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Types for which the model path threw or returned empty text; only key presence is read.
    /// Concurrent because SerializeForLog may run on several threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, bool> ContractMissReported = new();

    public static string SerializeForLog(object obj)
    {
        if (obj == null)
        {
            return "null";
        }

        var type = obj.GetType();
        // Once a type is recorded, later calls skip the model attempt and its exception cost.
        if (!ContractMissReported.ContainsKey(type))
        {
            try
            {
                var modelJson = JsonHelper.SerializeObjectByModelOrThrow(obj, Options);
                if (!string.IsNullOrEmpty(modelJson))
                {
                    return modelJson;
                }
            }
            catch
            {
            }

            // Reached both when the model serializer threw and when it returned null or empty
            // text.
            ContractMissReported[type] = true;
        }

        try
        {
            // A fresh set per call, keyed by reference, so objects that override Equals are not
            // mistaken for each other.
            return JsonSerializer.Serialize(NormalizeForLogging(obj, 0, new HashSet<object>(ReferenceEqualityComparer.Instance)), Options);
        }
        catch
        {
            // Any failure yields this fixed marker, so logging never throws from here.
            return "{\"_serializeError\":true}";
        }
    }

    public static (bool Success, string ErrorMsg) GetResultStatus(object result)
    {
        if (result is ResultInfo resultInfo)
        {
            // ErrorNo 0 means success and no message; ErrorNo -1 with "x" gives (false, "x").
            return (resultInfo.ErrorNo == 0, resultInfo.ErrorNo == 0 ? null : resultInfo.ErrorMsg);
        }

        // Anything that is not a ResultInfo counts as success with no message.
        return (true, null);
    }

    public static string GetBusinessTypeName(BusinessType businessType)
    {
        return businessType.GetEnumDescription();
    }

    private static object NormalizeForLogging(object value, int depth, HashSet<object> visited)
    {
        if (value == null)
        {
            return null;
        }

        if (value is string or bool or decimal or float or double or sbyte or byte or short or ushort or int or uint or long or ulong)
        {
            return value;
        }

        if (value is Enum enumValue)
        {
            return enumValue.ToString();
        }

        if (value is DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        if (value is DateTimeOffset dateTimeOffset)
        {
            return dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
        }

        if (value is TimeSpan or Guid or char)
        {
            return value.ToString();
        }

        // This check comes after the scalar cases, so scalars keep their value at any depth.
        if (depth >= MaxDepth)
        {
            return value.ToString();
        }

        // The set holds only the current path, because each object is removed in the finally
        // block. A shared object reached twice through siblings is expanded both times; only a
        // true cycle gives "<circular>".
        if (!visited.Add(value))
        {
            return "<circular>";
        }

        try
        {
            // Checked before IEnumerable because a dictionary is also enumerable. A null key
            // becomes the empty string, and keys with the same text overwrite each other.
            if (value is IDictionary dictionary)
            {
                var contents = new Dictionary<string, object>();
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (contents.Count >= MaxElements)
                    {
                        // Records how many entries were dropped: 250 entries gives _truncated =
                        // 50.
                        contents["_truncated"] = dictionary.Count - MaxElements;
                        break;
                    }

                    contents[entry.Key?.ToString() ?? string.Empty] = NormalizeForLogging(entry.Value, depth + 1, visited);
                }

                return contents;
            }

            if (value is IEnumerable enumerable)
            {
                var contents = new List<object>();
                foreach (var item in enumerable)
                {
                    if (contents.Count >= MaxElements)
                    {
                        // A plain sequence has no known count, so a fixed text marker is appended
                        // instead.
                        contents.Add($"<truncated at {MaxElements}>");
                        break;
                    }

                    contents.Add(NormalizeForLogging(item, depth + 1, visited));
                }

                return contents;
            }

            var properties = new Dictionary<string, object>();
            foreach (var property in GetReadableProperties(value.GetType()))
            {
                object propertyValue;
                try
                {
                    propertyValue = property.GetValue(value);
                }
                catch
                {
                    // A property whose getter throws is left out, and the rest of the object is
                    // still logged.
                    continue;
                }

                // Null-valued properties are omitted, matching the serializer's null-ignore
                // setting.
                if (propertyValue != null)
                {
                    properties[property.Name] = NormalizeForLogging(propertyValue, depth + 1, visited);
                }
            }

            return properties;
        }
        finally
        {
            visited.Remove(value);
        }
    }

    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> PropertyCache = new();

    private static PropertyInfo[] GetReadableProperties(Type type)
    {
        // Only public instance properties that can be read and are not indexers are kept. When a
        // derived class hides a base property with the same name, the one from the deepest
        // declaring type wins.
        return PropertyCache.GetOrAdd(type, static t =>
            t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0)
                .GroupBy(property => property.Name)
                .Select(group => group.OrderByDescending(property => DeclaringTypeDepth(property.DeclaringType)).First())
                .ToArray());
    }

    /// <summary>
    /// Counts the length of the base-type chain: object gives 1, and a class deriving directly from
    /// object gives 2.
    /// </summary>
    private static int DeclaringTypeDepth(Type type)
    {
        var depth = 0;
        for (var current = type; current != null; current = current.BaseType)
        {
            depth++;
        }

        return depth;
    }
}

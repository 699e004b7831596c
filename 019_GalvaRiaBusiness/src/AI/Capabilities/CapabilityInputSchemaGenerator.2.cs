/*
 * Turns the public read-write instance properties of a request type into a JSON Schema object
 * string that describes a tool's arguments. Generate walks the properties and takes the key from
 * ToCamelCase and the entry from BuildPropertySchema, which gets its type from MapJsonType and its
 * text from DescriptionAttribute. It collects the names marked with RequiredAttribute and, for
 * mutating tools, adds a boolean confirmation property that is not listed as required.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Nodes;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>
/// 由请求类型生成 JSON Schema 风格的参数定义，随工具描述一并导出给外部 AI。
/// </summary>
internal static class CapabilityInputSchemaGenerator
{
    /// <summary>
    /// 外部 MCP 调用修改类工具时必传的确认字段，防止外部 AI 在未获取用户意图的情况下发起交易变更。
    /// 仅在工具为修改类（<c>isMutating</c> 为 true）时注入。
    /// </summary>
    private const string ConfirmMutatingToolProperty = "confirmMutatingTool";

    public static string Generate(Type requestType, bool isMutating)
    {
        ArgumentNullException.ThrowIfNull(requestType);

        JsonObject properties = new();
        JsonArray required = new();
        foreach (PropertyInfo property in requestType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // A property missing either accessor gets no schema entry and can never appear in the
            // required array.
            if (!property.CanRead || !property.CanWrite)
            {
                continue;
            }

            string propertyName = ToCamelCase(property.Name);
            properties[propertyName] = BuildPropertySchema(property);
            if (property.GetCustomAttribute<RequiredAttribute>() != null)
            {
                required.Add(propertyName);
            }
        }

        if (isMutating)
        {
            // This entry is added after the loop, so it replaces any request property that
            // camel-cases to the same name, and it is not added to the required array.
            properties[ConfirmMutatingToolProperty] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "外部 MCP 调用修改类工具时必须显式传 true"
            };
        }

        JsonObject schema = new()
        {
            ["type"] = "object",
            ["properties"] = properties
        };
        // An empty required array is left out rather than emitted as [].
        if (required.Count > 0)
        {
            schema["required"] = required;
        }

        return schema.ToJsonString();
    }

    private static JsonObject BuildPropertySchema(PropertyInfo property)
    {
        JsonObject schema = new()
        {
            ["type"] = MapJsonType(property.PropertyType)
        };
        DescriptionAttribute? description = property.GetCustomAttribute<DescriptionAttribute>();
        if (description != null && !string.IsNullOrWhiteSpace(description.Description))
        {
            schema["description"] = description.Description;
        }
        return schema;
    }

    private static string MapJsonType(Type type)
    {
        // The nullable wrapper is stripped first, so int? maps exactly like int.
        Type raw = Nullable.GetUnderlyingType(type) ?? type;
        if (raw == typeof(bool))
        {
            return "boolean";
        }
        if (raw == typeof(int) || raw == typeof(long) || raw == typeof(short))
        {
            return "integer";
        }
        if (raw == typeof(double) || raw == typeof(float) || raw == typeof(decimal))
        {
            return "number";
        }
        // Strings are excluded first because string implements IEnumerable. A List<int> becomes
        // "array", while unmatched types such as DateTime, byte or an enum fall through to
        // "object".
        if (raw != typeof(string) && typeof(IEnumerable).IsAssignableFrom(raw))
        {
            return "array";
        }
        return raw == typeof(string) ? "string" : "object";
    }

    private static string ToCamelCase(string name)
    {
        // Only the first character is lowered: "AccountId" becomes "accountId" and "URL" becomes
        // "uRL". A name that already starts lowercase, or starts with a character that has no
        // lowercase form, comes back unchanged.
        if (string.IsNullOrEmpty(name) || char.IsLower(name[0]))
        {
            return name;
        }
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}

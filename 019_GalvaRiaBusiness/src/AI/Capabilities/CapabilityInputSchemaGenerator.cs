/*
 * Builds a JSON Schema string for an AI tool's input by reflecting over a request type's public
 * instance properties. Generate starts BuildObjectSchema at depth 0. For each property,
 * BuildPropertySchema asks BuildTypeSchema for the JSON type, which recurses into collection items
 * and nested objects until the depth limit. It then copies description, default and
 * data-annotation limits onto that schema. When an explicit security target is required, only the
 * top-level object gets the keyword/code/market descriptions and the anyOf rule, because nested
 * calls pass false. Mutating tools also get a boolean confirmation property.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Business.AI.Capabilities;

/// <summary>从 DTO 契约生成 Tool 输入 Schema，避免能力描述手写字段。</summary>
internal static class CapabilityInputSchemaGenerator
{
    /// <summary>
    /// Name of the extra boolean property that Generate adds only when isMutating is true; other
    /// code can refer to the same name through this constant.
    /// </summary>
    internal const string ConfirmMutatingToolProperty = "confirmMutatingTool";
    /// <summary>
    /// Nesting cap: the root is depth 0, and each nested object or collection item adds one, so a
    /// fourth level is emitted as a bare {"type":"object"} and collections at that level get no
    /// "items".
    /// </summary>
    private const int MaxNestedSchemaDepth = 3;

    public static string Generate(
        Type requestType,
        bool isMutating,
        bool requiresExplicitSecurityTarget = false)
    {
        ArgumentNullException.ThrowIfNull(requestType);
        var schema = BuildObjectSchema(requestType, 0, requiresExplicitSecurityTarget);
        // BuildObjectSchema always sets "properties", so the empty fallback is only defensive.
        var properties = schema["properties"]?.AsObject() ?? [];
        if (isMutating)
        {
            properties[ConfirmMutatingToolProperty] = new JsonObject
            {
                ["type"] = "boolean",
                ["description"] = "外部 MCP 调用修改类工具时必须显式传 true"
            };
            schema["properties"] = properties;
        }
        return schema.ToJsonString();
    }

    private static JsonObject BuildObjectSchema(
        Type objectType,
        int depth,
        bool requiresExplicitSecurityTarget)
    {
        var properties = new JsonObject();
        var required = new JsonArray();
        foreach (var property in objectType.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Properties without both a getter and a setter are left out of the schema entirely.
            if (!property.CanRead || !property.CanWrite) continue;
            var jsonName = ToJsonPropertyName(property);
            var propertySchema = BuildPropertySchema(property, depth);
            // The match uses the JSON name, not the CLR name, and ignores case.
            if (requiresExplicitSecurityTarget && IsSecurityTargetProperty(jsonName))
                AppendSecurityTargetDescription(propertySchema);
            properties[jsonName] = propertySchema;
            // Required names are listed in reflection order.
            if (property.GetCustomAttribute<RequiredAttribute>() is not null)
                required.Add(jsonName);
        }
        var schema = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false
        };
        // An empty "required" array is never emitted.
        if (required.Count > 0) schema["required"] = required;
        if (requiresExplicitSecurityTarget)
            AddExplicitSecurityTargetContract(schema, properties);
        return schema;
    }

    private static JsonObject BuildPropertySchema(PropertyInfo property, int depth)
    {
        var schema = BuildTypeSchema(property.PropertyType, depth);
        if (property.GetCustomAttribute<DescriptionAttribute>() is { Description: { } description } &&
            !string.IsNullOrWhiteSpace(description))
            schema["description"] = description;
        if (property.GetCustomAttribute<DefaultValueAttribute>()?.Value is { } defaultValue)
            schema["default"] = JsonSerializer.SerializeToNode(defaultValue);
        // Must run before the nullable widening below, because ApplyValidationAttributes reads
        // "type" as a single string to detect arrays.
        ApplyValidationAttributes(property, schema);
        // Only Nullable<T> value types are widened, and only when they are not [Required].
        // Reference types such as string? are left alone because GetUnderlyingType returns null
        // for them. For example, an int? property becomes {"type":["integer","null"]}, and an
        // enum's list gains a null entry.
        if (Nullable.GetUnderlyingType(property.PropertyType) is not null &&
            property.GetCustomAttribute<RequiredAttribute>() is null)
        {
            var type = schema["type"]!.GetValue<string>();
            schema["type"] = new JsonArray(type, "null");
            if (schema["enum"] is JsonArray enumValues)
                enumValues.Add(null);
        }
        return schema;
    }

    private static JsonObject BuildTypeSchema(Type type, int depth)
    {
        var actualType = Nullable.GetUnderlyingType(type) ?? type;
        if (actualType.IsEnum)
        {
            // Enums are listed by their numeric values only. For example, members A=0 and B=5 give
            // "enum":[0,5]; names and flag combinations are not included.
            var values = new JsonArray();
            foreach (var value in Enum.GetValues(actualType))
                values.Add(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return new JsonObject
            {
                ["type"] = "integer",
                ["enum"] = values
            };
        }
        if (actualType == typeof(bool)) return new JsonObject { ["type"] = "boolean" };
        if (actualType == typeof(int) || actualType == typeof(long) || actualType == typeof(short))
            return new JsonObject { ["type"] = "integer" };
        if (actualType == typeof(double) || actualType == typeof(float) || actualType == typeof(decimal))
            return new JsonObject { ["type"] = "number" };
        if (actualType == typeof(string) || actualType == typeof(DateTime) ||
            actualType == typeof(DateTimeOffset) || actualType == typeof(Guid) || actualType == typeof(Uri))
            return new JsonObject { ["type"] = "string" };

        // The item type is the element type for arrays, otherwise the first generic argument.
        // Non-generic collections get an "array" schema with no "items".
        if (actualType != typeof(string) && typeof(System.Collections.IEnumerable).IsAssignableFrom(actualType))
        {
            var schema = new JsonObject { ["type"] = "array" };
            var itemType = actualType.IsArray
                ? actualType.GetElementType()
                : actualType.IsGenericType
                    ? actualType.GetGenericArguments()[0]
                    : null;
            if (itemType is not null && depth < MaxNestedSchemaDepth)
                schema["items"] = BuildTypeSchema(itemType, depth + 1);
            return schema;
        }

        // The depth check comes after the collection branch, so collections stay "array" at any
        // depth and only their item schemas are dropped.
        if (actualType == typeof(JsonElement) || actualType == typeof(JsonNode) ||
            actualType == typeof(object) || depth >= MaxNestedSchemaDepth)
            return new JsonObject { ["type"] = "object" };

        var hasProperties = actualType.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Any(property => property.CanRead && property.CanWrite);
        // Types with no read/write properties are treated as opaque objects.
        if (!hasProperties)
            return new JsonObject { ["type"] = "object" };

        // Nested objects never receive the security-target contract.
        return BuildObjectSchema(actualType, depth + 1, false);
    }

    private static void ApplyValidationAttributes(PropertyInfo property, JsonObject node)
    {
        var isArray = string.Equals(node["type"]?.GetValue<string>(), "array", StringComparison.Ordinal);
        if (property.GetCustomAttribute<RangeAttribute>() is { } range)
            ApplyRange(node, range.Minimum, range.Maximum);
        // Throws at schema generation time when there is no item schema, for example on a
        // non-generic collection or when the depth cap removed "items".
        if (property.GetCustomAttribute<CollectionItemRangeAttribute>() is { } itemRange)
        {
            if (!isArray || node["items"] is not JsonObject itemSchema)
                throw new InvalidOperationException($"{nameof(CollectionItemRangeAttribute)} 只能用于具有明确元素类型的集合属性：{property.DeclaringType?.FullName}.{property.Name}");
            ApplyRange(itemSchema, itemRange.Minimum, itemRange.Maximum);
        }

        int? minimumLength = property.GetCustomAttribute<MinLengthAttribute>()?.Length;
        int? maximumLength = property.GetCustomAttribute<MaxLengthAttribute>()?.Length;
        // Merged limits keep the tighter value. MinLength 2 with StringLength(50, MinimumLength =
        // 5) gives minLength 5 and maxLength 50. MaxLength 40 with StringLength 50 gives maxLength
        // 40. StringLength alone still emits minLength 0.
        if (property.GetCustomAttribute<StringLengthAttribute>() is { } stringLength)
        {
            minimumLength = Math.Max(minimumLength ?? 0, stringLength.MinimumLength);
            maximumLength = maximumLength is null
                ? stringLength.MaximumLength
                : Math.Min(maximumLength.Value, stringLength.MaximumLength);
        }
        // The same length attributes become minItems/maxItems on arrays.
        if (minimumLength is not null) node[isArray ? "minItems" : "minLength"] = minimumLength.Value;
        if (maximumLength is not null) node[isArray ? "maxItems" : "maxLength"] = maximumLength.Value;
    }

    private static void ApplyRange(JsonObject node, object? minimumValue, object? maximumValue)
    {
        if (TryCreateNumber(minimumValue, out var minimum)) node["minimum"] = minimum;
        if (TryCreateNumber(maximumValue, out var maximum)) node["maximum"] = maximum;
    }

    /// <summary>
    /// Bounds are converted through decimal with invariant culture, so a string bound such as "1.5"
    /// also works. Bounds that cannot convert, such as double.MaxValue (overflow) or a DateTime
    /// (invalid cast), are silently left off instead of failing generation.
    /// </summary>
    private static bool TryCreateNumber(object? value, out JsonNode? node)
    {
        node = null;
        if (value is null) return false;
        try
        {
            node = JsonValue.Create(Convert.ToDecimal(value, CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception exception) when (
            exception is FormatException or InvalidCastException or OverflowException)
        {
            return false;
        }
    }

    private static string ToJsonPropertyName(PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        // An explicit JsonPropertyName wins; otherwise the CLR name is camel-cased.
        return string.IsNullOrWhiteSpace(attribute?.Name) ? ToCamelCase(property.Name) : attribute.Name;
    }

    private static bool IsSecurityTargetProperty(string propertyName)
        => string.Equals(propertyName, "keyword", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(propertyName, "code", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(propertyName, "market", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Appends the requirement once; if it is already present it is not added again. Existing text
    /// is joined with a full-width semicolon.
    /// </summary>
    private static void AppendSecurityTargetDescription(JsonObject propertySchema)
    {
        var description = propertySchema["description"]?.GetValue<string>() ?? string.Empty;
        const string requirement = "外部 AI Tool 调用必须提供明确标的；不会回退到当前工作区合约。";
        if (!description.Contains(requirement, StringComparison.Ordinal))
            propertySchema["description"] = string.IsNullOrWhiteSpace(description)
                ? requirement
                : $"{description}；{requirement}";
    }

    /// <summary>
    /// Builds at most two alternatives: keyword alone, or code and market together. Each is added
    /// only if its properties exist. For example, a type with Code and Market but no Keyword gets a
    /// single anyOf entry requiring both.
    /// </summary>
    private static void AddExplicitSecurityTargetContract(JsonObject schema, JsonObject properties)
    {
        var alternatives = new JsonArray();
        if (properties.ContainsKey("keyword"))
            alternatives.Add(new JsonObject { ["required"] = new JsonArray("keyword") });
        if (properties.ContainsKey("code") && properties.ContainsKey("market"))
            alternatives.Add(new JsonObject { ["required"] = new JsonArray("code", "market") });
        if (alternatives.Count > 0) schema["anyOf"] = alternatives;
    }
    /// <summary>
    /// Lowers only the first character: "SecurityCode" becomes "securityCode", and "URL" becomes
    /// "uRL".
    /// </summary>
    private static string ToCamelCase(string name)
    {
        if (string.IsNullOrEmpty(name) || char.IsLower(name[0])) return name;
        return char.ToLowerInvariant(name[0]) + name[1..];
    }
}

/*
 * Reduces each tool's JSON Schema to a published form and later checks call arguments against the
 * full original. Project must run first for a given schema text. It rejects non-object roots and
 * any $schema key, compiles the schema once into a cache keyed by the text, then projects it.
 * Plain roots keep structural keywords as hard schema and fold the rest into description text;
 * roots with a oneOf array become a flat operation/arguments object. Validate finds the compiled
 * schema by the same text and reports the first leaf failure.
 */
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

/// <summary>
/// 两级控制：根对象与每个属性仅允许纯结构/展示关键字保留为硬契约；缩窄关键字整体折入 description 由 SuperCode 执行前校验。
/// </summary>
internal static class SuperCodeMcpSchema
{
    /// <summary>
    /// Keys compare ordinally on the exact text, so schemas that differ only in whitespace get
    /// separate entries; Validate finds nothing for text that Project never saw.
    /// </summary>
    private static readonly ConcurrentDictionary<string, JsonSchema> Compiled = new(StringComparer.Ordinal);
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    /// <summary>
    /// A nested node that uses any keyword outside this set is folded whole into description text.
    /// </summary>
    private static readonly HashSet<string> ViewKeywords = new(StringComparer.Ordinal) { "type", "properties", "required", "items", "enum", "description", "title", "additionalProperties" };

    public static string Project(string source)
    {
        if (JsonNode.Parse(source) is not JsonObject root || root["type"]?.ToString() != "object")
        {
            throw new ArgumentException("工具 schema 必须以 object 为根节点。", nameof(source));
        }
        if (ContainsSchemaDeclaration(root))
        {
            throw new ArgumentException("工具 schema 不得声明 $schema。", nameof(source));
        }
        try
        {
            Compiled.GetOrAdd(source, static value => JsonSchema.FromText(value, new BuildOptions { Dialect = Dialect.Draft202012.With([], null, null, false) }));
        }
        catch (Exception error)
        {
            throw new ArgumentException("工具 schema 含未知或无效的 JSON Schema 关键字。", nameof(source), error);
        }
        return (root["oneOf"] is JsonArray ? ProjectIntentRoot(root) : ProjectRoot(root)).ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Every nested object is searched, so a property literally named $schema is rejected too.
    /// </summary>
    private static bool ContainsSchemaDeclaration(JsonNode node) => node switch
    {
        JsonObject obj => obj.ContainsKey("$schema") || obj.Any(pair => ContainsSchemaDeclaration(pair.Value)),
        JsonArray array => array.Any(ContainsSchemaDeclaration),
        _ => false
    };

    private static JsonObject ProjectRoot(JsonObject root)
    {
        var hard = new JsonObject();
        var downgraded = new JsonObject();
        // At the root, items and enum are not hard keywords, and additionalProperties stays hard
        // only as a boolean; keys such as minProperties, allOf or a schema-valued
        // additionalProperties go to downgraded.
        foreach (var (key, value) in root)
        {
            (key is "type" or "properties" or "required" or "title" or "description"
             || key == "additionalProperties" && value is JsonValue v && v.TryGetValue<bool>(out _)
                ? hard : downgraded)[key] = value?.DeepClone();
        }
        var projected = ProjectNode(hard);
        if (downgraded.Count > 0)
        {
            var description = projected["description"]?.ToString();
            // Example: a root without a description whose only extra key is minProperties 1 gets a
            // description of just the constraint label followed by {"minProperties":1}.
            projected["description"] = (string.IsNullOrWhiteSpace(description) ? "" : description + "；") + "约束（执行前校验）：" + downgraded.ToJsonString(JsonOptions);
        }
        return projected;
    }

    public static string? Validate(string source, JsonElement arguments)
    {
        if (!Compiled.TryGetValue(source, out var schema))
        {
            throw new InvalidOperationException("工具 schema 尚未完成装配。");
        }
        // Format validation is required, so format keywords reject bad values instead of only
        // annotating them.
        var evaluation = schema.Evaluate(arguments, new EvaluationOptions { OutputFormat = OutputFormat.Hierarchical, RequireFormatValidation = true });
        if (evaluation.IsValid)
        {
            return null;
        }
        var failure = FirstFailure(evaluation);
        var message = failure.Errors?.Values.FirstOrDefault() ?? "不符合原始 inputSchema";
        var location = failure.InstanceLocation.ToString();
        // The location is a JSON Pointer, so a failure on limit reads as arguments/limit followed
        // by the message, and a failure at the root as arguments followed by the message.
        return $"arguments{(location.Length == 0 ? "" : location)}：{message}";
    }

    /// <summary>
    /// Descends depth first into the first invalid child that yields a node with errors. If none
    /// does, the current node is returned, and if it has no errors Validate uses the fallback
    /// message.
    /// </summary>
    private static EvaluationResults FirstFailure(EvaluationResults result)
    {
        if (result.Details == null)
        {
            return result;
        }
        foreach (var detail in result.Details)
        {
            if (!detail.IsValid)
            {
                var nested = FirstFailure(detail);
                if (nested.Errors?.Count > 0)
                {
                    return nested;
                }
            }
        }
        return result;
    }

    private static JsonObject ProjectNode(JsonObject source)
    {
        // A node is downgraded whole if it has a keyword outside ViewKeywords, a type that is not
        // a single string such as ["string","null"], or a non-boolean additionalProperties.
        if (!source.All(pair => ViewKeywords.Contains(pair.Key))
            || source.TryGetPropertyValue("type", out var type)
                && (type is not JsonValue typeValue || !typeValue.TryGetValue<string>(out _))
            || source.TryGetPropertyValue("additionalProperties", out var additional)
                && (additional is not JsonValue additionalValue || !additionalValue.TryGetValue<bool>(out _)))
        {
            return Downgrade(source);
        }
        var projected = (JsonObject)source.DeepClone();
        if (source["properties"] is JsonObject properties)
        {
            var projectedProperties = new JsonObject();
            foreach (var (name, propertySchema) in properties)
            {
                // Property schemas that are not objects, such as true, go through Downgrade and
                // publish only a description.
                projectedProperties[name] = propertySchema is JsonObject obj ? ProjectNode(obj) : Downgrade(propertySchema);
            }
            projected["properties"] = projectedProperties;
        }
        if (source["items"] is JsonObject items)
        {
            projected["items"] = ProjectNode(items);
        }
        else if (source.ContainsKey("items"))
        {
            projected["items"] = Downgrade(source["items"]);
        }
        return projected;
    }

    private static JsonObject Downgrade(JsonNode? source)
    {
        // Example: {"type":"integer","minimum":1,"description":"Count"} becomes one description
        // made of Count, the separator, the constraint label and {"type":"integer","minimum":1}. A
        // non-object input is first wrapped under a schema key.
        var projected = source is JsonObject sourceObject ? (JsonObject)sourceObject.DeepClone() : new JsonObject { ["schema"] = source?.DeepClone() };
        var description = projected["description"]?.ToString();
        projected.Remove("description");
        return new JsonObject
        {
            ["description"] = (string.IsNullOrWhiteSpace(description) ? "" : description + "；") + "约束（执行前校验）：" + projected.ToJsonString(JsonOptions)
        };
    }

    private static JsonObject ProjectIntentRoot(JsonObject root)
    {
        var operation = root["oneOf"]!.AsArray();
        var operations = new JsonArray();
        var guidance = new List<string>();
        foreach (var branch in operation)
        {
            // Each branch must pin operation with a string const and give an arguments object. Its
            // other keys are not published, but Validate still enforces them from the compiled
            // original.
            if (branch is not JsonObject branchSchema
                || branchSchema["properties"] is not JsonObject properties
                || properties["operation"]?["const"] is not JsonValue constantValue
                || !constantValue.TryGetValue<string>(out var constant)
                || constant is null
                || properties["arguments"] is not JsonObject argumentsSchema)
            {
                throw new ArgumentException("无效的意图工具分支");
            }
            operations.Add(constant);
            var required = (argumentsSchema["required"] as JsonArray)?.Select(node => node?.ToString() ?? "").ToHashSet(StringComparer.Ordinal) ?? [];
            var lines = new List<string>();
            if (argumentsSchema["properties"] is JsonObject catalog)
            {
                foreach (var (name, child) in catalog)
                {
                    if (child is not JsonObject propertySchema)
                        throw new ArgumentException("无效的原子工具参数");
                    // A type array is joined with slashes, for example string/null; a missing type
                    // shows the generic parameter word.
                    var type = propertySchema["type"] switch { JsonValue value => value.ToString(), JsonArray array => string.Join("/", array.Select(item => item?.ToString())), _ => "参数" };
                    var description = propertySchema["description"]?.ToString();
                    var constraints = (JsonObject)propertySchema.DeepClone();
                    constraints.Remove("type");
                    constraints.Remove("description");
                    var suffix = constraints.Count == 0 ? "" : "；约束：" + constraints.ToJsonString(JsonOptions);
                    // Example: a required limit with type integer, description Rows and minimum 1
                    // yields a line with limit, integer and the required marker, then Rows and the
                    // constraint {"minimum":1}.
                    lines.Add($"{name}（{type}，{(required.Contains(name) ? "必填" : "可选")}）：{description}{suffix}");
                }
            }
            var hard = (JsonObject)argumentsSchema.DeepClone();
            hard.Remove("type");
            hard.Remove("properties");
            hard.Remove("required");
            hard.Remove("description");
            var hardSuffix = hard.Count == 0 ? "" : "；约束：" + hard.ToJsonString(JsonOptions);
            guidance.Add($"{constant}{hardSuffix}：{(lines.Count == 0 ? "无参数" : "\n" + string.Join("\n", lines))}");
        }
        // The published root only lists the operations and leaves arguments as a bare object, so
        // argument rules live only in the description and in Validate.
        return new JsonObject
        {
            ["type"] = "object",
            ["required"] = new JsonArray("operation", "arguments"),
            ["additionalProperties"] = false,
            ["properties"] = new JsonObject
            {
                ["operation"] = new JsonObject { ["type"] = "string", ["enum"] = operations },
                ["arguments"] = new JsonObject { ["type"] = "object", ["description"] = string.Join("\n", guidance) }
            }
        };
    }
}

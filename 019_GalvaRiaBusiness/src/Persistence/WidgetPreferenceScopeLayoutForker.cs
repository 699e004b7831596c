/*
 * Rewrites a widget's JSON config so that a copied or restored widget gets its own preference
 * scope while recording which scope it came from. Configs that are blank, that aren't a JSON
 * object, or that lack a non-blank string scope id come back unchanged.
 */
using GalvaRia.Util;

namespace GalvaRia.Business.Persistence;

/// <summary>為複製或還原的小工具配置保留來源作用域並分配新的作用域識別碼。</summary>
public static class WidgetPreferenceScopeLayoutForker
{
    /// <summary>小工具偏好作用域屬性名稱。</summary>
    public const string PreferenceScopeIdPropertyName = "preferenceScopeId";

    /// <summary>小工具複製來源作用域屬性名稱。</summary>
    public const string PreferenceCopySourceScopeIdPropertyName = "preferenceCopySourceScopeId";

    /// <summary>為含有既有作用域的配置分配新作用域並保留來源；舊配置或無作用域配置會原樣回傳。</summary>
    public static string ForkScope(string? widgetConfigJson)
    {
        if (string.IsNullOrWhiteSpace(widgetConfigJson)
            || JsonHelper.ParseObject(widgetConfigJson) is not { } config
            || !TryReadNonEmptyString(config, PreferenceScopeIdPropertyName, out string sourceScopeId))
        {
            return widgetConfigJson!;
        }

        // An existing copy source is kept, so forking a fork still points at the first scope: A
        // forks to G1 with source A, and G1 forks to G2 with source A again.
        string copySourceScopeId = TryReadNonEmptyString(config, PreferenceCopySourceScopeIdPropertyName, out string existingSourceScopeId)
            ? existingSourceScopeId
            : sourceScopeId;
        config[PreferenceScopeIdPropertyName] = Guid.NewGuid().ToString("D");
        config[PreferenceCopySourceScopeIdPropertyName] = copySourceScopeId;
        return JsonHelper.SerializeObjectByModelOrThrow(config);
    }

    /// <summary>讀取配置中的非空字串值。</summary>
    private static bool TryReadNonEmptyString(
        System.Text.Json.Nodes.JsonObject config,
        string propertyName,
        out string value)
    {
        // Only JSON string values count; numbers, objects and whitespace-only strings read as
        // missing, and a found value is returned trimmed.
        if (config.TryGetPropertyValue(propertyName, out System.Text.Json.Nodes.JsonNode? node)
            && node is System.Text.Json.Nodes.JsonValue jsonValue
            && jsonValue.TryGetValue<string>(out string? stringValue)
            && !string.IsNullOrWhiteSpace(stringValue))
        {
            value = stringValue.Trim();
            return true;
        }
        value = string.Empty;
        return false;
    }
}

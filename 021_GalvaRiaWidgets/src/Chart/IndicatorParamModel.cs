/*
 * Holds one indicator parameter as read from server JSON, with static helpers for the
 * indicator_params text. That text is either a single array or an object mapping period keys to
 * arrays, with "ALL" as the fallback group. ReplacePeriodJson writes one period's array into
 * stored text, and ResolvePeriodJson picks the array for a period. ParseFromJson turns an array,
 * or an object's ALL group, into models, and FormatParamSummary renders their current values.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标参数规格（对应服务器订阅响应的 indicator_params 字段）.
/// JSON 格式示例: [{"param_name":"短期","default":17,"low":1,"high":60}]
/// </summary>
public class IndicatorParamModel
{
    [JsonPropertyName("param_name")]
    public string ParamName { get; set; } = string.Empty;

    [JsonPropertyName("default")]
    public double DefaultValue { get; set; }

    [JsonPropertyName("low")]
    public double LowValue { get; set; }

    [JsonPropertyName("high")]
    public double HighValue { get; set; }

    /// <summary>允许用户在面板中动态修改的当前值（不序列化）</summary>
    [JsonIgnore]
    public double CurrentValue { get; set; }

    /// <summary>将 CurrentValue 重置为服务器默认值</summary>
    public void ResetToDefault()
    {
        CurrentValue = DefaultValue;
    }

    /// <summary>
    /// 从服务器下发的 indicator_params JSON 解析参数列表。
    /// 支持旧单组 [ {...} ] 与新周期分组 { "ALL":[...], "1M":[...] }，解析后默认取 ALL 并将 CurrentValue 初始化为 DefaultValue。
    /// </summary>
    public static List<IndicatorParamModel> ParseFromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            var opts = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // The text is read as an array first; only when that yields null is it read again as a
            // period map.
            var list = JsonHelper.DeserializeObjectByString<List<IndicatorParamModel>>(json, opts);
            if (list == null)
            {
                var map = JsonHelper.DeserializeObjectByString<Dictionary<string, List<IndicatorParamModel>>>(json, opts);
                // Only the ALL group is taken from a map; other period keys are ignored, and a map
                // without ALL gives an empty list.
                list = map != null && map.TryGetValue("ALL", out var all) ? all : [];
            }

            var normalized = new List<IndicatorParamModel>(list.Count);
            foreach (var item in list)
            {
                // Entries with a blank name are dropped and kept names are trimmed. CurrentValue,
                // which JSON never fills, starts at the default.
                if (item is null || string.IsNullOrWhiteSpace(item.ParamName))
                    continue;

                item.ParamName = item.ParamName.Trim();
                item.CurrentValue = item.DefaultValue;
                normalized.Add(item);
            }

            return normalized;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as an empty list, not thrown.
            LogHelper.Quote.LogError($"[IndicatorParamModel] ParseFromJson failed: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// 将新的单周期参数数组合并进已有的可序列化 JSON。
    /// 单组结构会升级为多周期结构，保留旧组作为回退。
    /// </summary>
    public static string ReplacePeriodJson(string? previousJson, string? periodKey, string paramsJson, bool applyToAllPeriods)
    {
        if (string.IsNullOrWhiteSpace(paramsJson) || string.IsNullOrWhiteSpace(periodKey))
            return paramsJson ?? string.Empty;

        try
        {
            var updatedArray = JsonNode.Parse(paramsJson) as JsonArray;
            if (updatedArray == null)
                return paramsJson;

            // Writing to ALL, either directly or through applyToAllPeriods, replaces the whole map
            // with {"ALL": [...]} and drops every period-specific group.
            var targetPeriod = applyToAllPeriods ? "ALL" : periodKey.Trim();
            if (string.Equals(targetPeriod, "ALL", StringComparison.Ordinal))
            {
                var root = new JsonObject { ["ALL"] = updatedArray.DeepClone() };
                return root.ToJsonString();
            }

            var mergedRoot = new JsonObject();
            var previousNode = string.IsNullOrWhiteSpace(previousJson) ? null : JsonNode.Parse(previousJson);
            // Existing period groups are copied over. An old single array becomes the ALL
            // fallback, and with no previous text the new array also serves as ALL, so the result
            // always has an ALL key.
            if (previousNode is JsonObject previousPeriods)
            {
                foreach (var pair in previousPeriods)
                {
                    var key = pair.Key;
                    var value = pair.Value;
                    mergedRoot[key] = value?.DeepClone();
                }
            }
            else if (previousNode is JsonArray oldArray)
            {
                mergedRoot["ALL"] = oldArray.DeepClone();
            }
            else
            {
                mergedRoot["ALL"] = updatedArray.DeepClone();
            }

            // Nodes are cloned because a JsonNode can have only one parent, and updatedArray may
            // be attached twice.
            mergedRoot[targetPeriod] = updatedArray.DeepClone();
            return mergedRoot.ToJsonString();
        }
        catch (JsonException)
        {
            // Malformed previous or new text makes the new text be returned unchanged.
            return paramsJson;
        }
    }

    /// <summary>
    /// 从已有的 indicator_params 中取出匹配当前周期的数组。
    /// 旧单组结构原样保留；新多组结构优先返回当前周期，缺失时回落到 ALL。
    /// </summary>
    public static string ResolvePeriodJson(string? paramsJson, string? periodKey)
    {
        if (string.IsNullOrWhiteSpace(paramsJson))
            return string.Empty;

        try
        {
            var node = JsonNode.Parse(paramsJson);
            // A plain array, or any non-object, is already a single group and is returned as
            // given.
            if (node is not JsonObject periodMap)
                return paramsJson;

            JsonArray? resolved = null;
            if (!string.IsNullOrWhiteSpace(periodKey)
                && periodMap[periodKey.Trim()] is JsonArray matched
                && matched.Count > 0)
            {
                resolved = matched;
            }

            // An empty or missing period array falls back to ALL. Example: {"ALL":[a],"1M":[]}
            // with period "1M" returns the ALL array.
            if ((resolved == null || resolved.Count == 0)
                && periodMap["ALL"] is JsonArray allArray
                && allArray.Count > 0)
            {
                resolved = allArray;
            }

            // When neither the period array nor ALL has items, the original text is returned.
            return resolved?.ToJsonString() ?? paramsJson;
        }
        catch (JsonException)
        {
            return paramsJson;
        }
    }

    /// <summary>生成指标短名后缀，例如 (10,25)</summary>
    public static string FormatParamSummary(List<IndicatorParamModel> parameters)
    {
        if (parameters.Count == 0) return string.Empty;
        var sb = new System.Text.StringBuilder("(");
        for (int i = 0; i < parameters.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var v = parameters[i].CurrentValue;
            // Whole numbers print without decimals, so values 12, 26 and 9 give "(12,26,9)"; an
            // empty list gives an empty string.
            sb.Append(v == Math.Floor(v) ? v.ToString("F0") : v.ToString("G"));
        }

        sb.Append(')');
        return sb.ToString();
    }
}

/*
 * Scores a layout template JSON string without applying it. It parses the text, unwraps an
 * optional template, layout or root wrapper, and walks the tree recursively. Errors, warnings and
 * a count of catalog widgets are collected into one summary. Split and dock children are visited
 * one level deeper, while tabs entries are checked only as widget keys and not walked as nodes.
 * After the walk, a layout with no valid widget gets an error, and Quality is derived from the
 * error and warning counts.
 */
using GalvaRia.Util;
using System.Text.Json;

namespace GalvaRia.Business.AI;

/// <summary>
/// AI 布局模板校验器。
/// 防止 AI 生成不合法的布局树（未知节点类型、空区域、过深嵌套等），
/// 在实际应用前进行结构质量打分。
/// </summary>
public static class AILayoutTemplateValidator
{
    /// <summary>
    /// The root is depth 0 and a node fails only when its depth exceeds 8, so nine levels (0
    /// through 8) are accepted.
    /// </summary>
    private const int MaxDepth = 8;

    public static AILayoutTemplateValidationSummary Validate(string? templateJson)
    {
        var result = new AILayoutTemplateValidationSummary();

        if (string.IsNullOrWhiteSpace(templateJson))
        {
            result.Errors.Add("templateJson 不能为空");
            // Empty input returns early with Quality 0, rather than the 70 that one error would
            // give through the formula below.
            result.Quality = 0;
            return result;
        }

        try
        {
            // Any exception in this block, including malformed JSON, is recorded as a single
            // error. The no-widget check is then skipped because it sits inside the same try.
            using var document = JsonHelper.ParseDocument(templateJson);
            var root = ResolveRootNode(document.RootElement);
            VisitNode(root, result, 0);

            if (result.WidgetCount == 0)
            {
                result.Errors.Add("布局至少需要一个组件");
            }
        }
        catch (Exception ex)
        {
            result.Errors.Add($"布局 JSON 解析失败: {ex.Message}");
        }

        // Each error costs 30 and each warning 8, clamped to 0..100. One error and two warnings
        // give 100 - 30 - 16 = 54, and four errors already reach 0.
        result.Quality = Math.Clamp(100 - result.Errors.Count * 30 - result.Warnings.Count * 8, 0, 100);
        return result;
    }

    /// <summary>
    /// 解析根节点。AI 生成的布局 JSON 可能有两种形式：
    /// 1. 直接就是布局树根节点（如 { "type": "split", ... }）
    /// 2. 外层包了 template/layout/root 键（如 { "template": { "type": "split", ... } }）
    /// </summary>
    private static JsonElement ResolveRootNode(JsonElement root)
    {
        // Only one wrapper level is removed, trying the keys in the order template, layout, root.
        // A non-object root is returned as is and then reported by VisitNode.
        if (root.ValueKind != JsonValueKind.Object) return root;

        if (root.TryGetProperty("template", out var template)) return template;
        if (root.TryGetProperty("layout", out var layout)) return layout;
        if (root.TryGetProperty("root", out var rootNode)) return rootNode;
        return root;
    }

    private static void VisitNode(JsonElement element, AILayoutTemplateValidationSummary result, int depth)
    {
        // A node beyond the limit is reported and its subtree is not inspected.
        if (depth > MaxDepth)
        {
            result.Errors.Add($"布局嵌套过深，最大支持 {MaxDepth} 层");
            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            result.Errors.Add("布局节点必须是 JSON object");
            return;
        }

        // 规范化节点类型名称为小写，容忍大小写差异。
        // 支持的类型：
        // - widget: 实际组件 / container: 容器分组
        // - tabs / stack: 标签或堆栈布局
        // - split: 水平/垂直分割
        // - dock: 停靠布局（上下左右四个区域 + 中心区域）
        var type = (ReadString(element, "type") ?? "widget").Trim().ToLowerInvariant();
        // A missing type defaults to widget before normalization, so a bare object with only a
        // widgetKey is accepted as a widget.
        switch (type)
        {
            case "widget":
            case "container":
                // widgetKey is preferred and key is the fallback. A container is validated exactly
                // like a widget, and none of its children are visited.
                ValidateWidget(result, ReadString(element, "widgetKey") ?? ReadString(element, "key"));
                break;
            case "tabs":
            case "stack":
                VisitTabs(element, result);
                break;
            case "split":
                VisitSplit(element, result, depth);
                break;
            case "dock":
                VisitDock(element, result, depth);
                break;
            default:
                result.Errors.Add($"未知布局节点类型: {type}");
                break;
        }
    }

    private static void VisitTabs(JsonElement element, AILayoutTemplateValidationSummary result)
    {
        // Properties are tried in the order tabs, widgets, children. One that exists but is not an
        // array is skipped in favor of the next.
        if (!TryReadArray(element, out var tabs, "tabs", "widgets", "children"))
        {
            result.Errors.Add("tabs/stack 节点必须包含 tabs、widgets 或 children 数组");
            return;
        }

        var widgetCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var tab in tabs.EnumerateArray())
        {
            // A tab may be a plain string key or an object carrying widgetKey or key.
            var widgetKey = tab.ValueKind == JsonValueKind.String
                ? tab.GetString()
                : ReadString(tab, "widgetKey") ?? ReadString(tab, "key");
            // Invalid keys are already recorded as errors by ValidateWidget and are left out of
            // the duplicate count.
            if (!ValidateWidget(result, widgetKey) || string.IsNullOrWhiteSpace(widgetKey)) continue;

            widgetCounts[widgetKey] = widgetCounts.TryGetValue(widgetKey, out var count) ? count + 1 : 1;
        }

        // Keys are compared ignoring case, and a warning starts only at the third occurrence. Two
        // copies of a widget pass, while three produce one warning.
        foreach (var duplicate in widgetCounts.Where(item => item.Value > 2).Select(item => item.Key))
        {
            result.Warnings.Add($"组件 {duplicate} 重复较多，建议确认是否必要");
        }
    }

    private static void VisitSplit(JsonElement element, AILayoutTemplateValidationSummary result, int depth)
    {
        // Both children are required. If either is missing, neither is visited and the ratio is
        // not checked.
        if (!element.TryGetProperty("first", out var first) ||
            !element.TryGetProperty("second", out var second))
        {
            result.Errors.Add("split 节点必须包含 first 和 second");
            return;
        }

        ValidateRatio(element, result);
        VisitNode(first, result, depth + 1);
        VisitNode(second, result, depth + 1);
    }

    private static void VisitDock(JsonElement element, AILayoutTemplateValidationSummary result, int depth)
    {
        // Without center, the side regions are not visited either. With it, each present side is
        // visited after center at the same depth.
        if (!element.TryGetProperty("center", out var center))
        {
            result.Errors.Add("dock 节点必须包含 center");
            return;
        }

        VisitNode(center, result, depth + 1);
        foreach (var propertyName in new[] { "left", "right", "top", "bottom" })
        {
            if (!element.TryGetProperty(propertyName, out var child)) continue;
            VisitNode(child, result, depth + 1);
        }
    }

    private static bool ValidateWidget(AILayoutTemplateValidationSummary result, string? widgetKey)
    {
        if (string.IsNullOrWhiteSpace(widgetKey))
        {
            result.Errors.Add("widgetKey 不能为空");
            return false;
        }

        // Only keys present in AIWidgetCatalog.All count toward WidgetCount, which drives the
        // no-widget error in Validate.
        if (!AIWidgetCatalog.All.ContainsKey(widgetKey))
        {
            result.Errors.Add($"未知组件 widgetKey: {widgetKey}");
            return false;
        }

        result.WidgetCount++;
        return true;
    }

    /// <summary>
    /// 分割比例检查：
    /// - 超出 [0.05, 0.95]：比例会被限制到该范围，这里只给出警告；
    /// - 超出 [0.12, 0.88]：区域过窄，组件内容可能无法展示完整。
    /// </summary>
    private static void ValidateRatio(JsonElement element, AILayoutTemplateValidationSummary result)
    {
        // ratio takes precedence over splitRatio, and a missing or non-numeric value falls back to
        // 0.5.
        var ratio = ReadDouble(element, "ratio", ReadDouble(element, "splitRatio", 0.5));
        // At most one ratio warning is added. 0.03 hits this branch and returns, 0.1 hits the next
        // one, and 0.5 adds none.
        if (ratio is < 0.05 or > 0.95)
        {
            result.Warnings.Add("split ratio 已被限制到 0.05 到 0.95 之间");
            return;
        }

        if (ratio is < 0.12 or > 0.88)
        {
            result.Warnings.Add("存在过窄区域，建议比例保持在 0.12 到 0.88 之间");
        }
    }

    private static bool TryReadArray(JsonElement element, out JsonElement array, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (!element.TryGetProperty(propertyName, out array)) continue;
            if (array.ValueKind == JsonValueKind.Array) return true;
        }

        array = default;
        return false;
    }

    private static string? ReadString(JsonElement element, string name) =>
        JsonElementHelper.ReadString(element, name);

    private static double ReadDouble(JsonElement element, string name, double defaultValue)
    {
        // A non-object element, or a missing or non-numeric property, returns the supplied
        // default.
        if (element.ValueKind != JsonValueKind.Object) return defaultValue;
        if (!JsonElementHelper.TryGetProperty(element, name, out var value)) return defaultValue;
        return value.TryGetDouble(out var result) ? result : defaultValue;
    }
}

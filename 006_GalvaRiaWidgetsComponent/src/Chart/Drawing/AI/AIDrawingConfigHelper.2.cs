/*
 * Connects an AI configuration channel to a chart's drawings through "drawing.*" keys handled by
 * an IAIDrawingEditor. IsDrawingConfigKey lets callers route keys here. BuildStateFragment reports
 * the current drawings together with the accepted keys and tool aliases. TryApply sends each key
 * to an add, remove, clear, visibility or list action and returns a readable message. For
 * drawing.add, the JSON value is read into AddDrawingRequest, the tool alias is resolved through
 * ToolTypeAliases, and each anchor is parsed before the editor is called. The only shared state is
 * the static alias table, which is read-only.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.AI;

/// <summary>
/// 画线配置项的 AI 读写辅助类
/// 画线无法像指标参数那样用字段描述，因此约定统一的键值语法：
/// drawing.list / drawing.add / drawing.remove / drawing.clear / drawing.toggle-visibility
/// </summary>
internal static class AIDrawingConfigHelper
{
    /// <summary>
    /// 支持的画线类型说明
    /// </summary>
    private const string SupportedToolsDescription = "horizontal(水平线) / vertical(垂直线) / straight-line(直线) / ray(射线) / segment(线段) / rectangle(矩形)";

    /// <summary>
    /// 是否为画线配置键
    /// </summary>
    /// <param name="key">配置键</param>
    /// <returns>true 为可通过画线通道读写的配置项</returns>
    public static bool IsDrawingConfigKey(string key)
    {
        // The prefix check ignores case, so "Drawing.Add" is routed here, and TryApply lowercases
        // the key before matching. A null key throws.
        return key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 构建图表状态中的画线片段
    /// editable 为 null 时仍返回约定键，提示 AI 通过这些键操作画线
    /// </summary>
    /// <param name="editable">画线编辑接口，可为 null</param>
    /// <returns>状态片段</returns>
    public static object BuildStateFragment(IAIDrawingEditor? editable)
    {
        // 画线配置项的取值语法固定，不随图表实例变化，可以直接列出
        string[] toolAliases =
        [
            .. ToolTypeAliases.Keys.Where(k => !ContainsCjk(k)).Distinct()
        ];

        // Both branches return the same property names (count, items, keys, toolTypes), so a
        // consumer sees one shape whether or not an editor exists.
        if (editable == null)
        {
            return new
            {
                count = 0,
                items = Array.Empty<object>(),
                keys = new[] { "drawing.list", "drawing.add", "drawing.remove", "drawing.clear", "drawing.toggle-visibility" },
                toolTypes = toolAliases
            };
        }
        // The snapshot is read once so that count and items describe the same set of drawings.
        IReadOnlyList<DrawingItem> items = editable.GetDrawingItems();
        return new
        {
            count = items.Count,
            items = items.Select(item =>
            {
                // Anchor times go through FormatTime, so an anchor whose time was never set is
                // reported as null instead of DateTime.MinValue.
                return new
                {
                    id = item.Id,
                    toolType = item.ToolType.ToString(),
                    visible = item.IsVisible,
                    locked = item.IsLocked,
                    anchors = item.KeyPoints.Select(p => new
                    {
                        time = FormatTime(p.RealTime),
                        price = p.Price
                    }).ToArray()
                };
            }).ToArray(),
            keys = new[] { "drawing.list", "drawing.add", "drawing.remove", "drawing.clear", "drawing.toggle-visibility" },
            toolTypes = toolAliases
        };
    }

    /// <summary>
    /// 读写单个画线配置项
    /// </summary>
    /// <param name="key">配置键</param>
    /// <param name="value">写入值</param>
    /// <param name="editable">画线编辑接口，可为 null</param>
    /// <param name="message">结果说明</param>
    /// <returns>true 表示成功</returns>
    public static bool TryApply(string key, string? value, IAIDrawingEditor? editable, out string message)
    {
        // Unlike BuildStateFragment, a missing editor makes every key fail, including
        // drawing.list.
        if (editable == null)
        {
            message = "画线插件尚未就绪，请稍后重试";
            return false;
        }
        // All case labels are lowercase, so lowercasing makes key matching case-insensitive.
        switch (key.ToLowerInvariant())
        {
            case "drawing.add":
                return TryAdd(value, editable, out message);
            case "drawing.remove":
                if (string.IsNullOrWhiteSpace(value))
                {
                    message = "drawing.remove 需要提供画线 id";
                    return false;
                }
                // The id is trimmed for the lookup, but the failure message echoes the untrimmed
                // value.
                if (!editable.RemoveDrawing(value.Trim()))
                {
                    message = $"未找到 id 为 {value} 的画线";
                    return false;
                }
                message = "已删除画线";
                return true;
            case "drawing.clear":
                // Removing nothing, whether because there are no drawings or because all of them
                // are locked, is reported as failure.
                int removed = editable.ClearDrawings();
                message = removed > 0 ? $"已清空 {removed} 条画线" : "当前没有可清空的画线（可能已全部锁定）";
                return removed > 0;
            case "drawing.toggle-visibility":
                // Only "false" hides drawings, compared after trimming and ignoring case. Null,
                // empty, "0" or "no" all show them; for example " FALSE " hides and "no" shows.
                bool visible = !string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                editable.SetDrawingsVisible(visible);
                message = visible ? "已显示全部画线" : "已隐藏全部画线";
                return true;
            case "drawing.list":
                // Only the count is reported here; per-drawing details come from
                // BuildStateFragment.
                message = $"当前共有 {editable.GetDrawingItems().Count} 条画线";
                return true;
            default:
                message = $"不支持的画线配置项 \"{key}\"";
                return false;
        }
    }

    private static bool TryAdd(string? value, IAIDrawingEditor editable, out string message)
    {
        AddDrawingRequest? request = JsonHelper.DeserializeObjectByString<AddDrawingRequest>(value);
        // A request that fails to deserialize and one that lacks toolType produce the same
        // message.
        if (request == null || string.IsNullOrWhiteSpace(request.ToolType))
        {
            message = $"drawing.add 需要 toolType 字段，支持：{SupportedToolsDescription}";
            return false;
        }
        // The lookup uses the trimmed alias and the table's case-insensitive comparer, so " Ray "
        // resolves to DoubleRayLine.
        if (!ToolTypeAliases.TryGetValue(request.ToolType.Trim(), out DrawingToolType toolType))
        {
            message = $"不支持的画线类型 \"{request.ToolType}\"，支持：{SupportedToolsDescription}";
            return false;
        }
        List<DrawingAnchor> anchors = [];
        // Missing anchors become an empty list. The first anchor that fails to parse aborts the
        // whole add, so no drawing is created.
        foreach (AnchorDto dto in request.Anchors ?? [])
        {
            if (!TryParseAnchor(dto, out DrawingAnchor anchor, out message))
            {
                return false;
            }
            anchors.Add(anchor);
        }
        // The editor decides whether the anchor count and color are acceptable; on success its
        // message is reused and suffixed with the id, for example "…（id=drawing-01）".
        DrawingItem? item = editable.AddDrawing(toolType, anchors, request.Color, out message);
        if (item == null)
        {
            return false;
        }
        message = $"{message}（id={item.Id}）";
        return true;
    }

    private static bool TryParseAnchor(AnchorDto dto, out DrawingAnchor anchor, out string message)
    {
        // The out parameter must be assigned before the early return on a parse failure.
        anchor = new DrawingAnchor();
        // An absent or blank time stays DateTime.MinValue, which FormatTime later reports as
        // unset.
        DateTime time = DateTime.MinValue;
        if (!string.IsNullOrWhiteSpace(dto.Time))
        {
            if (string.Equals(dto.Time.Trim(), "now", StringComparison.OrdinalIgnoreCase))
            {
                // "now" uses local time, not UTC.
                time = DateTime.Now;
            }
            else if (!DateTime.TryParse(dto.Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                // Parsing uses the invariant culture, so "2026-05-01T09:30:00" is accepted
                // regardless of the machine's locale.
                message = $"锚点时间 \"{dto.Time}\" 无法解析，需要 ISO 8601 格式或 \"now\"";
                return false;
            }
        }
        // A missing price is carried as NaN rather than rejected.
        double price = dto.Price ?? double.NaN;
        anchor = new DrawingAnchor(0, time, price, double.NaN);
        message = string.Empty;
        return true;
    }

    private static string? FormatTime(DateTime time)
    {
        // The "O" round-trip format turns a parsed "2026-05-01T09:30:00" into
        // "2026-05-01T09:30:00.0000000".
        return time == DateTime.MinValue ? null : time.ToString("O", CultureInfo.InvariantCulture);
    }

    private static bool ContainsCjk(string text)
    {
        // Any character above U+2E80 counts as CJK; BuildStateFragment uses this to keep "水平线" out
        // of toolTypes while listing "horizontal".
        return text.Any(ch => ch > 0x2E80);
    }

    /// <summary>
    /// AI 使用的画线类型名与内部枚举的别名表
    /// 只暴露用户绘制入口与枚举项一一对应的类型，箭头等深度工具保持不可用
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DrawingToolType> ToolTypeAliases = new Dictionary<string, DrawingToolType>(StringComparer.OrdinalIgnoreCase)
    {
        ["horizontal"] = DrawingToolType.StraightLineHorizontal,
        ["horizon"] = DrawingToolType.StraightLineHorizontal,
        ["horizontal-line"] = DrawingToolType.StraightLineHorizontal,
        ["水平线"] = DrawingToolType.StraightLineHorizontal,
        ["vertical"] = DrawingToolType.StraightLineVertical,
        ["vertical-line"] = DrawingToolType.StraightLineVertical,
        ["垂直线"] = DrawingToolType.StraightLineVertical,
        ["straight-line"] = DrawingToolType.StraightLine,
        ["直线"] = DrawingToolType.StraightLine,
        ["ray"] = DrawingToolType.DoubleRayLine,
        ["ray-line"] = DrawingToolType.DoubleRayLine,
        ["射线"] = DrawingToolType.DoubleRayLine,
        ["segment"] = DrawingToolType.DoubleSegmentLine,
        ["segment-line"] = DrawingToolType.DoubleSegmentLine,
        ["线段"] = DrawingToolType.DoubleSegmentLine,
        ["rectangle"] = DrawingToolType.Rectangle,
        ["矩形"] = DrawingToolType.Rectangle
    };

    /// <summary>
    /// drawing.add 的请求体
    /// </summary>
    private sealed class AddDrawingRequest
    {
        /// <summary>工具类型别名</summary>
        [JsonPropertyName("toolType")]
        public string? ToolType { get; set; }

        /// <summary>锚点集合</summary>
        [JsonPropertyName("anchors")]
        public List<AnchorDto>? Anchors { get; set; }

        /// <summary>画线颜色</summary>
        [JsonPropertyName("color")]
        public string? Color { get; set; }
    }

    /// <summary>
    /// Both fields are optional: TryParseAnchor maps a null Time to DateTime.MinValue and a null
    /// Price to NaN.
    /// </summary>
    private sealed class AnchorDto
    {
        /// <summary>ISO 8601 时间或 now</summary>
        [JsonPropertyName("time")]
        public string? Time { get; set; }

        /// <summary>价格</summary>
        [JsonPropertyName("price")]
        public double? Price { get; set; }
    }
}

/*
 * Turns AI configuration keys that start with "drawing." into calls on an IAIDrawingEditor, and
 * reports the current drawings back as an anonymous state object. TryApply picks an action from
 * the lower-cased key; for drawing.add, TryAdd deserializes the JSON value, resolves the tool type
 * through the alias table, and converts anchors with TryParseAnchor. It then checks anchor count,
 * coordinates and style before calling AddDrawing. DateTime.MinValue and NaN mark a missing time
 * or price, and FormatTime and BuildStateFragment turn them into null on output.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Chart;
using GalvaRia.Util;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.AI;

/// <summary>
/// 画线配置的 AI 辅助：提供 <c>drawing.*</c> 配置项的增删查能力。
/// </summary>
/// <remarks>
/// 文件仅 AI 子系统使用，后续 AI 功能调整时可整体删除或替换。
/// 与其他 AI 配置项不同，画线没有枚举值——<c>drawing.add</c> 由 AI 直接生成 DTO 对象
/// （工具类型与锚点 <c>time/price</c>），其余 <c>drawing.*</c> 仍按字符串键值处理。
/// </remarks>
internal static class AIDrawingConfigHelper
{
    /// <summary>
    /// 判断配置键是否属于画线配置。
    /// </summary>
    public static bool IsDrawingConfigKey(string key) =>
        key.StartsWith("drawing.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <c>toolType</c> 支持的取值（英文规范名 + 常见别名），构建期与配置值统一使用。
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DrawingToolType> ToolTypeAliases =
        new Dictionary<string, DrawingToolType>(StringComparer.OrdinalIgnoreCase)
        {
            ["horizontal"] = DrawingToolType.HorizonLine,
            ["horizon"] = DrawingToolType.HorizonLine,
            ["horizontal-line"] = DrawingToolType.HorizonLine,
            ["水平线"] = DrawingToolType.HorizonLine,
            ["vertical"] = DrawingToolType.VerticalLine,
            ["vertical-line"] = DrawingToolType.VerticalLine,
            ["垂直线"] = DrawingToolType.VerticalLine,
            ["straight-line"] = DrawingToolType.Line,
            ["直线"] = DrawingToolType.Line,
            ["ray"] = DrawingToolType.HalfLine,
            ["ray-line"] = DrawingToolType.HalfLine,
            ["射线"] = DrawingToolType.HalfLine,
            ["segment"] = DrawingToolType.StraightLine,
            ["segment-line"] = DrawingToolType.StraightLine,
            ["线段"] = DrawingToolType.StraightLine,
            ["rectangle"] = DrawingToolType.Rectangle,
            ["矩形"] = DrawingToolType.Rectangle,
            ["arrow-line"] = DrawingToolType.ArrowLine,
            ["箭头线"] = DrawingToolType.ArrowLine,
            ["circle"] = DrawingToolType.TrueCircle,
            ["圆形"] = DrawingToolType.TrueCircle,
            ["arrow-mark-up"] = DrawingToolType.ArrowMarkUp,
            ["arrow-mark-down"] = DrawingToolType.ArrowMarkDown,
            ["text"] = DrawingToolType.Text,
            ["callout"] = DrawingToolType.Callout,
            ["box-line"] = DrawingToolType.NewBoxLine,
            ["equidistant-cycle"] = DrawingToolType.PeriodLine,
            ["fibonacci-cycle"] = DrawingToolType.FibPeriodLine,
            ["golden-section"] = DrawingToolType.GoldenSectionLine,
            ["gann-angle"] = DrawingToolType.JiangEnAngleLine,
            ["speed-resistance"] = DrawingToolType.SpeedResistance,
            ["percentage-retracement"] = DrawingToolType.PercentageLine,
            ["amplitude-ruler"] = DrawingToolType.AmplitudeRuler,
            ["time-ruler"] = DrawingToolType.TimeRuler,
        };

    /// <summary>
    /// Error text for a missing or unknown toolType; it names eight tools, fewer than the alias
    /// table accepts.
    /// </summary>
    private const string SupportedToolsDescription =
        "horizontal(水平线) / vertical(垂直线) / straight-line(直线) / ray(射线) / segment(线段) / " +
        "rectangle(矩形) / arrow-line(箭头线) / circle(圆形)";

    /// <summary>
    /// 从可编辑图表读取当前画线状态，构造 <c>ElementState</c> 的状态片段。
    /// 无可用实例时返回提示性片段（说明支持的工具类型以及当前无画线）。
    /// </summary>
    public static object BuildStateFragment(IAIDrawingEditor? editable)
    {
        // With no editor there is nothing to read, so the fragment reports zero items and still
        // lists the actions and English tool names for the AI.
        if (editable == null)
        {
            return new
            {
                count = 0,
                items = Array.Empty<object>(),
                supportedActions = new[]
                {
                    "drawing.list", "drawing.add", "drawing.remove", "drawing.clear",
                    "drawing.toggle-visibility"
                },
                supportedToolTypes = ToolTypeAliases.Keys.Distinct().Where(k => !ContainsCjk(k)).ToArray()
            };
        }

        // Snapshot of every drawing, locked ones included; count and items come from this one
        // list.
        var items = editable.GetDrawingItems();
        // An anchor's time is null when it is MinValue, and its price is null when not finite: a
        // horizontal line shows time null, a vertical line price null. The id prefers
        // ExternalReferenceId over Id.
        return new
        {
            count = items.Count,
            items = items.Select(item => new
            {
                id = item.ExternalReferenceId ?? item.Id,
                toolType = item.ToolType.ToString(),
                visible = item.IsVisible,
                locked = item.IsLocked,
                anchors = item.KeyPoints.Select(p => new
                {
                    time = FormatTime(p.RealTime),
                    price = double.IsFinite(p.Price) ? (double?)p.Price : null
                }).ToArray()
            }).ToArray(),
            supportedActions = new[]
            {
                "drawing.list", "drawing.add", "drawing.remove", "drawing.clear",
                "drawing.toggle-visibility"
            },
            supportedToolTypes = ToolTypeAliases.Keys.Distinct().Where(k => !ContainsCjk(k)).ToArray()
        };
    }

    /// <summary>
    /// 应用画线配置变更。<c>drawing.add</c> 的值为 JSON DTO 对象，
    /// 其余配置项的值为字符串。
    /// </summary>
    public static bool TryApply(string key, string value, IAIDrawingEditor? editable, out string message)
    {
        // Every key fails with a retry message until an editor is available.
        if (editable == null)
        {
            message = "画线插件尚未就绪，请稍后重试";
            return false;
        }

        // Keys are lower-cased, so "Drawing.Clear" matches the same case as "drawing.clear".
        switch (key.ToLowerInvariant())
        {
            case "drawing.add":
                return TryAdd(value, editable, out message);
            case "drawing.remove":
                // The id is trimmed before lookup, but the failure message echoes the value as
                // given.
                if (string.IsNullOrWhiteSpace(value))
                {
                    message = "drawing.remove 需要提供画线 id";
                    return false;
                }
                if (!editable.RemoveDrawing(value.Trim()))
                {
                    message = "未找到 id 为 " + value + " 的画线";
                    return false;
                }
                message = "已删除画线";
                return true;
            case "drawing.clear":
                // Locked drawings are kept, so when every drawing is locked the count is 0 and the
                // call reports failure.
                var removed = editable.ClearDrawings();
                message = removed <= 0 ? "当前没有可清空的画线（可能已全部锁定）" : $"已清空 {removed} 条画线";
                return removed > 0;
            case "drawing.toggle-visibility":
                // Only a trimmed, case-insensitive "false" hides the drawings; null, empty or any
                // other text shows them.
                var visible = !string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase);
                editable.SetDrawingsVisible(visible);
                message = visible ? "已显示全部画线" : "已隐藏全部画线";
                return true;
            // Only counts the drawings; the item details come from BuildStateFragment.
            case "drawing.list":
                message = $"当前共有 {editable.GetDrawingItems().Count} 条画线";
                return true;
            default:
                message = $"不支持的画线配置项 \"{key}\"";
                return false;
        }
    }

    /// <summary>
    /// <c>drawing.add</c> 的 JSON 请求载荷。<c>toolType</c> 和 <c>anchors</c> 为必填。
    /// </summary>
    /// <remarks>
    /// 样式字段语义与 <see cref="DrawingAddOptions"/> 一致：未提及的字段保持引擎默认样式，
    /// 因此 AI 只需描述用户明确指定的部分。
    /// </remarks>
    private sealed class AddDrawingRequest : DrawingAddOptions
    {
        /// <summary>toolType 原始字符串，支持别名（见工具类型列表）。</summary>
        public string? ToolType { get; set; }

        /// <summary>
        /// 锚点列表。水平线只需价格（time 可省略）；垂直线只需 time（price 可省略）；
        /// 其余工具需要 time（ISO 8601 或 "now"）与 price。
        /// KeyPoints 列表长度会在解析后校验（水平线/垂直线/箭头标记/文本 1 个，其余 2 个）。
        /// </summary>
        public List<AnchorDto>? Anchors { get; set; }
    }

    /// <summary>
    /// 锚点载荷。<c>time</c> 缺失表示水平线所需的空时间锚点；<c>price</c> 缺失表示垂直线所需的空价格锚点。
    /// </summary>
    private sealed class AnchorDto
    {
        /// <summary>时间字符串：ISO 8601（如 "2025-10-20T09:30:00"）或 "now" 表示当前时间；可省略。</summary>
        public string? Time { get; set; }

        /// <summary>价格；可省略（仅垂直线的空价格锚点）。</summary>
        public double? Price { get; set; }
    }

    /// <summary>
    /// Validates the drawing.add payload step by step and returns at the first failure with a
    /// message for the AI; the editor is called only after every check passes.
    /// </summary>
    private static bool TryAdd(string value, IAIDrawingEditor editable, out string message)
    {
        var request = JsonHelper.DeserializeObjectByString<AddDrawingRequest>(value);
        // A null result or a blank toolType both fail here, before any alias lookup.
        if (request == null || string.IsNullOrWhiteSpace(request.ToolType))
        {
            message = "drawing.add 需要 toolType 字段，支持：" + SupportedToolsDescription;
            return false;
        }

        // The lookup is case-insensitive, so "Horizontal" and "HORIZON" both resolve to
        // HorizonLine.
        if (!ToolTypeAliases.TryGetValue(request.ToolType.Trim(), out var toolType))
        {
            message = "不支持的画线类型 \"" + request.ToolType + "\"，支持：" + SupportedToolsDescription;
            return false;
        }

        var anchors = new List<DrawingAnchor>();
        // A missing anchors array counts as empty and then fails the count check below.
        foreach (var dto in request.Anchors ?? new List<AnchorDto>())
        {
            // The first anchor that fails to parse stops the whole request; message already holds
            // the parse error.
            if (!TryParseAnchor(dto, out var anchor, out message))
            {
                return false;
            }
            anchors.Add(anchor);
        }

        // Arrow marks, horizontal, vertical and text take one anchor; all other tools take two.
        // Example: "segment" with one anchor fails.
        var requiredAnchorCount = toolType is DrawingToolType.ArrowMarkUp or DrawingToolType.ArrowMarkDown
            or DrawingToolType.HorizonLine or DrawingToolType.VerticalLine or DrawingToolType.Text
            ? 1
            : 2;
        // Each anchor needs a real time unless the tool is a horizontal line, and a finite price
        // unless it is a vertical line. Example: horizontal with {price: 3200} passes; segment
        // with one anchor lacking time fails.
        if (anchors.Count != requiredAnchorCount
            || anchors.Any(anchor => (toolType != DrawingToolType.HorizonLine && anchor.RealTime == DateTime.MinValue)
                                     || (toolType != DrawingToolType.VerticalLine && !double.IsFinite(anchor.Price))))
        {
            message = "画线锚点数量或坐标无效";
            return false;
        }

        // && binds tighter than ||, so the blank-text rule applies only to Text and Callout. Text
        // over 4096 characters, or any style field outside the ranges in
        // DrawingAddOptions.IsValid, rejects the request.
        if (request.Text is { Length: > 4096 } ||
            toolType is DrawingToolType.Text or DrawingToolType.Callout && string.IsNullOrWhiteSpace(request.Text) ||
            !DrawingAddOptions.IsValid(request))
        {
            message = "画线文字或样式参数无效";
            return false;
        }

        // The request itself is passed as the style options, because it derives from
        // DrawingAddOptions.
        var item = editable.AddDrawing(toolType, anchors, request, out message);
        // A null item means the editor refused; its message is returned unchanged.
        if (item == null)
        {
            return false;
        }

        // The new item's Id is appended so the AI can later pass it to drawing.remove.
        message = message + "（id=" + item.Id + "）";
        return true;
    }

    /// <summary>
    /// Converts one DTO into a DrawingAnchor, using MinValue for an absent time and NaN for an
    /// absent price so TryAdd can check them against the tool type.
    /// </summary>
    private static bool TryParseAnchor(AnchorDto dto, out DrawingAnchor anchor, out string message)
    {
        // Gives the out parameter a value, since the parse failure path returns before the real
        // anchor is built.
        anchor = new DrawingAnchor();
        var time = DateTime.MinValue;

        // A blank or missing time leaves MinValue, the marker that only a horizontal line accepts.
        if (!string.IsNullOrWhiteSpace(dto.Time))
        {
            // "now" is matched after trimming and ignoring case, and uses local DateTime.Now.
            if (string.Equals(dto.Time.Trim(), "now", StringComparison.OrdinalIgnoreCase))
            {
                time = DateTime.Now;
            }
            else if (!DateTime.TryParse(dto.Time, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
            {
                // Parsing uses InvariantCulture with DateTimeStyles.None, so a string such as
                // "2025-10-20T09:30:00" parses.
                message = "锚点时间 \"" + dto.Time + "\" 无法解析，需要 ISO 8601 格式或 \"now\"";
                return false;
            }
        }

        // A missing price becomes NaN, which only a vertical line accepts.
        var price = dto.Price ?? double.NaN;
        // The first and last constructor arguments are fixed at 0 and NaN; only time and price
        // come from the DTO.
        anchor = new DrawingAnchor(0, time, price, double.NaN);
        message = string.Empty;
        return true;
    }

    /// <summary>
    /// The "O" round-trip format keeps the full precision and any offset; MinValue becomes null so
    /// empty time anchors serialize as null.
    /// </summary>
    private static string? FormatTime(DateTime time) =>
        time == DateTime.MinValue ? null : time.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Drops the Chinese aliases such as 水平线 from supportedToolTypes, since they contain characters
    /// above 0x2E80.
    /// </summary>
    private static bool ContainsCjk(string text) => text.Any(ch => ch > 0x2E80);
}

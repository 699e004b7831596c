/*
 * Defines the drawing-tool palette: ordered named groups of tool types with their display labels,
 * plus a default set of favourites. A hash set of selectable types is built once from those
 * groups. Favourite filtering, the selectability check and label lookup all read that one source.
 * A tool type absent from the groups can't be a favourite and gets its enum name as a label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal static class DrawingToolGroupCatalog
{
    /// <summary>
    /// This group name is not one of the AllToolGroups entries, so it names no tools of its own
    /// here.
    /// </summary>
    public const string FavoriteGroupName = "收藏";

    /// <summary>
    /// All five types appear in AllToolGroups, so NormalizeFavoriteToolTypes returns this list
    /// unchanged and in the same order.
    /// </summary>
    public static readonly IReadOnlyList<DrawingToolType> DefaultFavoriteToolTypes =
    [
        DrawingToolType.Parallel,
        DrawingToolType.Ray,
        DrawingToolType.VerticalLine,
        DrawingToolType.Rectangle,
        DrawingToolType.Fibonacci,
    ];

    /// <summary>
    /// Order matters. ResolveDisplayName scans groups and tools front to back and returns the first
    /// matching label. SelectableToolTypes is also derived from this list, so adding a tool here
    /// makes it selectable and named at once.
    /// </summary>
    public static readonly IReadOnlyList<(string Group, IReadOnlyList<(DrawingToolType Type, string Label)> Tools)> AllToolGroups =
    [
        ("基础工具", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Cursor, "鼠标"), (DrawingToolType.Segment, "线段"),
            (DrawingToolType.Ray, "射线"), (DrawingToolType.ExtendedLine, "直线"),
            (DrawingToolType.HorizontalLine, "水平线"), (DrawingToolType.VerticalLine, "垂直线"),
            (DrawingToolType.TrendWithArrow, "趋势箭头"),
        }),
        ("投影工具", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Rectangle, "矩形"), (DrawingToolType.Ellipse, "椭圆"),
            (DrawingToolType.Circle, "圆形"), (DrawingToolType.Triangle, "三角形"),
        }),
        ("趋势工具", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Parallel, "平行线"), (DrawingToolType.ChannelLine, "通道线"),
            (DrawingToolType.FlagChannel, "旗形通道"),
        }),
        ("通用工具", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Percentage, "百分比"), (DrawingToolType.Fibonacci, "斐波那契"),
            (DrawingToolType.FibPeriod, "斐波那契时区"),
            (DrawingToolType.WaveRuler, "波浪尺"), (DrawingToolType.SpeedResistance, "速度阻力线"),
            (DrawingToolType.AndrewsPitchfork, "安德鲁斯钗子"),
            (DrawingToolType.FreeDraw, "画笔"), (DrawingToolType.Polyline, "折线"),
            (DrawingToolType.Text, "标签"), (DrawingToolType.Callout, "标注"),
            (DrawingToolType.IconUp, "上"), (DrawingToolType.IconDown, "下"),
            (DrawingToolType.SignSignal, "买卖信号"),
            (DrawingToolType.MeasurementTarget, "目标测量"),
            (DrawingToolType.EqualPeriod, "相等周期"),
            (DrawingToolType.Wave3, "三浪"), (DrawingToolType.Wave5, "五浪"),
            (DrawingToolType.Wave8_3, "八浪—n下行"), (DrawingToolType.LinearRegressionTrendChannel, "回归趋势"),
            (DrawingToolType.Arc, "弧线"), (DrawingToolType.TimeRuler, "时间尺子"),
            (DrawingToolType.Measurement, "测量工具"), (DrawingToolType.GannSquare, "江恩方形"),
            (DrawingToolType.AmpRuler, "AMP 尺子"), (DrawingToolType.Annulus, "圆环"),
            (DrawingToolType.NewBoxLine, "新箱体"), (DrawingToolType.BoxPNLLong, "多单盈亏区"),
            (DrawingToolType.BoxPNLShort, "空单盈亏区"),
        }),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below AllToolGroups or it would
    /// read a null list during type initialization. It includes Cursor, so Cursor counts as
    /// selectable.
    /// </summary>
    private static readonly HashSet<DrawingToolType> SelectableToolTypes =
        AllToolGroups.SelectMany(group => group.Tools.Select(tool => tool.Type)).ToHashSet();

    /// <summary>
    /// Filters and de-duplicates while keeping the first occurrence's position. For example, [Ray,
    /// Fibonacci, Ray] becomes [Ray, Fibonacci]. An empty input gives an empty list, and a null
    /// input throws when enumerated.
    /// </summary>
    public static IReadOnlyList<DrawingToolType> NormalizeFavoriteToolTypes(IEnumerable<DrawingToolType> toolTypes)
    {
        var seen = new HashSet<DrawingToolType>();
        var normalized = new List<DrawingToolType>();
        foreach (DrawingToolType toolType in toolTypes)
        {
            // The membership test runs first, so a type that isn't selectable is never added to
            // seen. Only the first copy of a selectable type passes seen.Add.
            if (!SelectableToolTypes.Contains(toolType) || !seen.Add(toolType))
            {
                continue;
            }

            normalized.Add(toolType);
        }

        // The list is a fresh copy built on each call, so changes to the input afterwards don't
        // affect it.
        return normalized;
    }

    public static bool IsSelectableTool(DrawingToolType toolType)
    {
        return SelectableToolTypes.Contains(toolType);
    }

    /// <summary>
    /// This is a linear scan over every group on each call, which is cheap at this catalog's size
    /// but grows with it.
    /// </summary>
    public static string ResolveDisplayName(DrawingToolType toolType)
    {
        // The group name is discarded, because only the tool tuples are searched.
        foreach ((_, IReadOnlyList<(DrawingToolType Type, string Label)> tools) in AllToolGroups)
        {
            foreach ((DrawingToolType type, string label) in tools)
            {
                if (type == toolType)
                {
                    return label;
                }
            }
        }

        // This is reached only for types not listed in any group, which get their enum name, such
        // as the result of ToString().
        return toolType == DrawingToolType.Measurement ? "测量工具" : toolType.ToString();
    }
}

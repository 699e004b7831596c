/*
 * Defines the drawing-tool palette as ordered, named groups of tool types with their display
 * labels, plus the default favourites for new users. The set of selectable tools is built once
 * from those groups. Favourites normalization and the selectability check both consult that set,
 * so a tool type absent from every group is dropped from favourites and reported as not
 * selectable. Display names are found by scanning the groups in their written order.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// 画图工具按组分类
/// </summary>
internal static class DrawingToolGroupCatalog
{
    public const string FavoriteGroupName = "收藏";

    /// <summary>新用户首页收藏：水平线、趋势线、射线、文本标注、矩形。</summary>
    public static readonly IReadOnlyList<DrawingToolType> DefaultFavoriteToolTypes =
    [
        DrawingToolType.HorizonLine,
        DrawingToolType.StraightLine,
        DrawingToolType.HalfLine,
        DrawingToolType.Text,
        DrawingToolType.Rectangle
    ];

    /// <summary>
    /// Groups appear in the order written here, and so do the tools within each group. If a tool
    /// type were listed in more than one group, ResolveDisplayName would return the label from its
    /// first listing.
    /// </summary>
    public static readonly IReadOnlyList<(string GroupName, IReadOnlyList<(DrawingToolType ToolType, string DisplayName)> Tools)> AllToolGroups =
    [
        ("趋势线", new (DrawingToolType, string)[]
        {
            (DrawingToolType.StraightLine, "趋势线"),
            (DrawingToolType.HorizonLine, "水平线"),
            (DrawingToolType.VerticalLine, "垂直线"),
            (DrawingToolType.HalfLine, "射线"),
            (DrawingToolType.Line, "扩展线"),
            (DrawingToolType.ArrowLine, "趋势箭头")
        }),
        ("波段", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Lang3Line, "三浪"),
            (DrawingToolType.Lang5Line, "五浪"),
            (DrawingToolType.Lang8Line, "八浪")
        }),
        ("回归/均线", new (DrawingToolType, string)[]
        {
            (DrawingToolType.RegressionTrend, "线性回归趋势")
        }),
        ("形状", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Rectangle, "矩形"),
            (DrawingToolType.Ellipse, "椭圆"),
            (DrawingToolType.TrueCircle, "圆形"),
            (DrawingToolType.Triangle, "三角形"),
            (DrawingToolType.ResistanceArchLine, "弧线")
        }),
        ("通道", new (DrawingToolType, string)[]
        {
            (DrawingToolType.ParallelLine, "平行通道"),
            (DrawingToolType.ChannelLine, "回归通道"),
            (DrawingToolType.FlagChannelLine, "旗形通道")
        }),
        ("艾略特", new (DrawingToolType, string)[]
        {
            (DrawingToolType.PercentageLine, "百分比波段"),
            (DrawingToolType.GoldenSectionLine, "斐波那契回调"),
            (DrawingToolType.FibPeriodLine, "斐波那契时间比"),
            (DrawingToolType.WaveRuler, "波段标尺"),
            (DrawingToolType.SpeedResistance, "速度阻力线"),
            (DrawingToolType.AndrewPichforkLine, "安德鲁音叉线")
        }),
        ("其他", new (DrawingToolType, string)[]
        {
            (DrawingToolType.Graffiti, "随意涂鸦"),
            (DrawingToolType.PathLine, "折线"),
            (DrawingToolType.Text, "文本标注"),
            (DrawingToolType.Callout, "标注框"),
            (DrawingToolType.ArrowMarkUp, "向上箭头"),
            (DrawingToolType.ArrowMarkDown, "向下箭头"),
            (DrawingToolType.TargetMeasureLine, "定量测量"),
            (DrawingToolType.PeriodLine, "等周期垂线"),
            (DrawingToolType.JiangEnAngleLine, "江恩矩阵")
        }),
        ("测量工具", new (DrawingToolType, string)[]
        {
            (DrawingToolType.MeasurementTool, "尺"),
            (DrawingToolType.TimeRuler, "时间尺"),
            (DrawingToolType.AmplitudeRuler, "幅度尺"),
            (DrawingToolType.NewBoxLine, "新界高低线"),
            (DrawingToolType.BullProfitLine, "多方盈亏"),
            (DrawingToolType.BearProfitLine, "空方盈亏")
        })
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below AllToolGroups.
    /// Placed above it, SelectMany would receive a null list and type initialization would fail.
    /// </summary>
    private static readonly HashSet<DrawingToolType> SelectableToolTypes =
        AllToolGroups.SelectMany(group => group.Tools.Select(tool => tool.ToolType)).ToHashSet();

    /// <summary>
    /// Keeps the input order, drops tool types that are in no group, and keeps only the first copy
    /// of a repeat. Example: [Text, Rectangle, Text, FenceLine] gives [Text, Rectangle], because
    /// FenceLine is in no group. Empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<DrawingToolType> NormalizeFavoriteToolTypes(IEnumerable<DrawingToolType> toolTypes)
    {
        var seen = new HashSet<DrawingToolType>();
        var normalized = new List<DrawingToolType>();
        foreach (DrawingToolType toolType in toolTypes)
        {
            // Membership is tested first, so a rejected type never enters seen. Add returns false
            // for a type already kept, which filters the duplicate.
            if (SelectableToolTypes.Contains(toolType) && seen.Add(toolType))
                normalized.Add(toolType);
        }

        return normalized;
    }

    public static bool IsSelectableTool(DrawingToolType toolType) => SelectableToolTypes.Contains(toolType);

    public static string ResolveDisplayName(DrawingToolType toolType)
    {
        // Linear scan over every group and tool; the first matching entry decides the label.
        foreach ((string _, IReadOnlyList<(DrawingToolType ToolType, string DisplayName)> tools) in AllToolGroups)
        {
            foreach ((DrawingToolType type, string displayName) in tools)
            {
                if (type == toolType)
                    return displayName;
            }
        }

        // Types in no group fall back to the enum member name, for example FenceLine returns
        // "FenceLine".
        return toolType == DrawingToolType.MeasurementTool ? "测量工具" : toolType.ToString();
    }
}

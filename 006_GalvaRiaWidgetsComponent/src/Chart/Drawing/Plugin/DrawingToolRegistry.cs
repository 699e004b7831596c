using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.Tools;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Plugin;

/// <summary>
/// 画线工具注册表。
/// </summary>
internal static class DrawingToolRegistry
{
    /// <summary>
    /// One shared instance per tool type serves every chart, so tools must hold no per-chart state.
    /// Each type maps to exactly one tool; a type left out of this table has no tool and Get
    /// returns null for it.
    /// </summary>
    private static readonly Dictionary<DrawingToolType, IDrawingTool> Tools = new()
    {
        [DrawingToolType.Horizon] = new HorizonLineTool(),
        [DrawingToolType.Vertical] = new VerticalLineTool(),
        [DrawingToolType.Line] = new StraightLineTool(),
        [DrawingToolType.Segment] = new SegmentLineTool(),
        [DrawingToolType.Ray] = new RayLineTool(),
        [DrawingToolType.Arrow] = new ArrowLineTool(),
        [DrawingToolType.Rectangle] = new RectangleTool(),
        [DrawingToolType.Ellipse] = new EllipseTool(),
        [DrawingToolType.Circle] = new CircleTool(),
        [DrawingToolType.Triangle] = new TriangleTool(),
        [DrawingToolType.Parallelogram] = new ParallelLineTool(),
        [DrawingToolType.XChannel] = new ChannelLineTool(),
        [DrawingToolType.Percentage] = new PercentageLineTool(),
        [DrawingToolType.FibFans] = new FibRetracementTool(),
        [DrawingToolType.FibTimeZone] = new FibTimeTool(),
        [DrawingToolType.YXYHHTL] = new SpeedResistanceTool(),
        [DrawingToolType.YMFiveWaveSline] = new AndrewsPitchforkTool(),
        [DrawingToolType.YMFiveWaveTool] = new WaveRulerTool(),
        [DrawingToolType.YQBrush] = new BrushTool(),
        [DrawingToolType.ZhangXiang] = new PolyLineTool(),
        [DrawingToolType.Text] = new TextTool(),
        [DrawingToolType.Callout] = new CalloutTool(),
        [DrawingToolType.RedArrow] = new ArrowMarkUpTool(),
        [DrawingToolType.ArrowDown] = new ArrowMarkDownTool(),
        [DrawingToolType.ArrowMarker] = new ArrowMarkerTool(),
        [DrawingToolType.YQMuLine] = new TargetMeasureLineTool(),
        [DrawingToolType.PeriodTool] = new PeriodLineTool(),
        [DrawingToolType.Lang3Line] = new Lang3LineTool(),
        [DrawingToolType.Lang5Line] = new Lang5LineTool(),
        [DrawingToolType.Lang8Line] = new Lang8LineTool(),
        [DrawingToolType.YQHGXian] = new RegressionTrendTool(),
        [DrawingToolType.YQZhiZhuXian] = new ResistanceArchLineTool(),
        [DrawingToolType.YQKongJian] = new TimeRulerTool(),
        [DrawingToolType.YQLiangCha] = new MeasurementTool(),
        [DrawingToolType.YDXUAN] = new JiangEnAngleLineTool(),
        [DrawingToolType.YQBSZF] = new AmplitudeRulerTool(),
        [DrawingToolType.YQWall] = new FenceLineTool(),
        [DrawingToolType.XPDJTN] = new NewBoxLineTool(),
        [DrawingToolType.YQLongPro] = new BullProfitLineTool(),
        [DrawingToolType.YQKongPro] = new BearProfitLineTool(),
        [DrawingToolType.YQMPD] = new FlagChannelLineTool(),
    };

    /// <summary>
    /// Returns null rather than throwing for an unregistered type, so callers must handle the
    /// missing case.
    /// </summary>
    public static IDrawingTool? Get(DrawingToolType type)
        => Tools.TryGetValue(type, out var tool) ? tool : null;

    /// <summary>
    /// Exposes the live dictionary through a read-only view; it is built once in the static
    /// initializer and never changed afterwards.
    /// </summary>
    public static IReadOnlyDictionary<DrawingToolType, IDrawingTool> All => Tools;
}

/*
 * Maps each supported DrawingToolType to one tool instance, built once when the class is first
 * used. Get returns the shared instance for a type, or null when the type has no entry. All
 * exposes the same map for callers that enumerate every tool. Tool instances are never recreated
 * or replaced, so every caller works with the same objects.
 */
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
    /// Keys and class names do not always match: Line maps to StraightLineTool, StraightLine to
    /// SegmentLineTool and HalfLine to RayLineTool, so look tools up by key rather than by class
    /// name.
    /// </summary>
    private static readonly Dictionary<DrawingToolType, IDrawingTool> Tools = new()
    {
        [DrawingToolType.HorizonLine] = new HorizonLineTool(),
        [DrawingToolType.VerticalLine] = new VerticalLineTool(),
        [DrawingToolType.Line] = new StraightLineTool(),
        [DrawingToolType.StraightLine] = new SegmentLineTool(),
        [DrawingToolType.HalfLine] = new RayLineTool(),
        [DrawingToolType.ArrowLine] = new ArrowLineTool(),
        [DrawingToolType.Rectangle] = new RectangleTool(),
        [DrawingToolType.Ellipse] = new EllipseTool(),
        [DrawingToolType.TrueCircle] = new CircleTool(),
        [DrawingToolType.Triangle] = new TriangleTool(),
        [DrawingToolType.ParallelLine] = new ParallelLineTool(),
        [DrawingToolType.ChannelLine] = new ChannelLineTool(),
        [DrawingToolType.PercentageLine] = new PercentageLineTool(),
        [DrawingToolType.GoldenSectionLine] = new FibRetracementTool(),
        [DrawingToolType.FibPeriodLine] = new FibTimeTool(),
        [DrawingToolType.SpeedResistance] = new SpeedResistanceTool(),
        [DrawingToolType.AndrewPichforkLine] = new AndrewsPitchforkTool(),
        [DrawingToolType.WaveRuler] = new WaveRulerTool(),
        [DrawingToolType.Graffiti] = new BrushTool(),
        [DrawingToolType.PathLine] = new PolyLineTool(),
        [DrawingToolType.Text] = new TextTool(),
        [DrawingToolType.Callout] = new CalloutTool(),
        [DrawingToolType.ArrowMarkUp] = new ArrowMarkUpTool(),
        [DrawingToolType.ArrowMarkDown] = new ArrowMarkDownTool(),
        [DrawingToolType.ArrowMarker] = new ArrowMarkerTool(),
        [DrawingToolType.TargetMeasureLine] = new TargetMeasureLineTool(),
        [DrawingToolType.PeriodLine] = new PeriodLineTool(),
        [DrawingToolType.Lang3Line] = new Lang3LineTool(),
        [DrawingToolType.Lang5Line] = new Lang5LineTool(),
        [DrawingToolType.Lang8Line] = new Lang8LineTool(),
        [DrawingToolType.RegressionTrend] = new RegressionTrendTool(),
        [DrawingToolType.ResistanceArchLine] = new ResistanceArchLineTool(),
        [DrawingToolType.TimeRuler] = new TimeRulerTool(),
        [DrawingToolType.MeasurementTool] = new MeasurementTool(),
        [DrawingToolType.JiangEnAngleLine] = new JiangEnAngleLineTool(),
        [DrawingToolType.AmplitudeRuler] = new AmplitudeRulerTool(),
        [DrawingToolType.FenceLine] = new FenceLineTool(),
        [DrawingToolType.NewBoxLine] = new NewBoxLineTool(),
        [DrawingToolType.BullProfitLine] = new BullProfitLineTool(),
        [DrawingToolType.BearProfitLine] = new BearProfitLineTool(),
        [DrawingToolType.FlagChannelLine] = new FlagChannelLineTool(),
    };

    /// <summary>
    /// A type without an entry yields null rather than throwing, so callers must handle the missing
    /// case.
    /// </summary>
    public static IDrawingTool? Get(DrawingToolType type)
        => Tools.TryGetValue(type, out var tool) ? tool : null;

    /// <summary>
    /// Returns the backing dictionary itself as a read-only view, not a copy.
    /// </summary>
    public static IReadOnlyDictionary<DrawingToolType, IDrawingTool> All => Tools;
}

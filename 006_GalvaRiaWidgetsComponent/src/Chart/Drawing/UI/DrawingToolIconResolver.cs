/*
 * Chooses the icon key to show for a drawing tool type. If DrawingToolRegistry holds a tool for
 * the type and that tool supplies a non-empty IconKey, that key is used. Otherwise a fixed switch
 * maps the type to an IconKeys constant, and a type not in the switch yields an empty string. The
 * palette catalog can list tool types this switch does not, and the switch covers some types the
 * palette does not offer.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal static class DrawingToolIconResolver
{
    /// <summary>
    /// The registry is consulted first, so a registered tool's own key overrides the built-in
    /// mapping.
    /// </summary>
    public static string Resolve(DrawingToolType toolType)
    {
        IDrawingTool? tool = DrawingToolRegistry.Get(toolType);
        // A registered tool whose IconKey is null or empty is handled exactly like an unregistered
        // type and drops to the fallback.
        if (tool is not null && !string.IsNullOrEmpty(tool.IconKey))
            return tool.IconKey;
        return Fallback(toolType);
    }

    /// <summary>
    /// FenceLine and ArrowMarker have icons here although no palette group lists them. Any type not
    /// matched returns string.Empty, the same value Resolve rejects from the registry, so an empty
    /// result from Resolve means neither source had a key.
    /// </summary>
    private static string Fallback(DrawingToolType toolType) => toolType switch
    {
        DrawingToolType.StraightLine => IconKeys.DrawLineSegment,
        DrawingToolType.Line => IconKeys.DrawLineStraight,
        DrawingToolType.HalfLine => IconKeys.DrawLineRay,
        DrawingToolType.HorizonLine => IconKeys.DrawLineHorizon,
        DrawingToolType.VerticalLine => IconKeys.DrawLineVertical,
        DrawingToolType.ArrowLine => IconKeys.DrawLineArrow,
        DrawingToolType.Rectangle => IconKeys.DrawLineRectangle,
        DrawingToolType.Ellipse => IconKeys.DrawLineEllipse,
        DrawingToolType.TrueCircle => IconKeys.DrawLineCircle,
        DrawingToolType.Triangle => IconKeys.DrawLineTriangle,
        DrawingToolType.ParallelLine => IconKeys.DrawLineParallel,
        DrawingToolType.ChannelLine => IconKeys.DrawLineChannelLine,
        DrawingToolType.FlagChannelLine => IconKeys.DrawLineFlagChannel,
        DrawingToolType.PercentageLine => IconKeys.DrawLinePercentage,
        DrawingToolType.GoldenSectionLine => IconKeys.DrawLineFibonacci,
        DrawingToolType.FibPeriodLine => IconKeys.DrawLineFibPeriod,
        DrawingToolType.WaveRuler => IconKeys.DrawLineWaveRuler,
        DrawingToolType.SpeedResistance => IconKeys.DrawLineSpeedResistance,
        DrawingToolType.AndrewPichforkLine => IconKeys.DrawLineAndrewsPitchfork,
        DrawingToolType.Graffiti => IconKeys.DrawLineFreeDraw,
        DrawingToolType.PathLine => IconKeys.DrawLinePolyline,
        DrawingToolType.Text => IconKeys.DrawLineText,
        DrawingToolType.Callout => IconKeys.DrawLineCallout,
        DrawingToolType.ArrowMarkUp => IconKeys.DrawLineUpArrow,
        DrawingToolType.ArrowMarkDown => IconKeys.DrawLineDownArrow,
        DrawingToolType.ArrowMarker => IconKeys.DrawLineTrendArrow,
        DrawingToolType.TargetMeasureLine => IconKeys.DrawLineMeasureTarget,
        DrawingToolType.PeriodLine => IconKeys.DrawLineEqPeriod,
        DrawingToolType.Lang3Line => IconKeys.DrawLineWave3,
        DrawingToolType.Lang5Line => IconKeys.DrawLineWave5,
        DrawingToolType.Lang8Line => IconKeys.DrawLineWave8,
        DrawingToolType.RegressionTrend => IconKeys.DrawLineRegressionTrend,
        DrawingToolType.ResistanceArchLine => IconKeys.DrawLineArc,
        DrawingToolType.TimeRuler => IconKeys.DrawLineTimeRuler,
        DrawingToolType.MeasurementTool => IconKeys.DrawLineRuler,
        DrawingToolType.JiangEnAngleLine => IconKeys.DrawLineGannSquare,
        DrawingToolType.AmplitudeRuler => IconKeys.DrawLineAmpRuler,
        DrawingToolType.FenceLine => IconKeys.DrawLineAnnulus,
        DrawingToolType.NewBoxLine => IconKeys.DrawLineNewBoxLine,
        DrawingToolType.BullProfitLine => IconKeys.DrawLineBullPnl,
        DrawingToolType.BearProfitLine => IconKeys.DrawLineBearPnl,
        _ => string.Empty,
    };
}

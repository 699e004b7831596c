using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

internal static class DrawingToolIconResolver
{
    /// <summary>
    /// The icon key from the registered tool takes precedence. The fixed table below is used only
    /// when no tool is registered for the type, or its key is null or empty.
    /// </summary>
    public static string Resolve(DrawingToolType toolType)
    {
        IDrawingTool? tool = DrawingToolRegistry.Get(toolType);
        // IsNullOrEmpty means a registered tool with an empty key still uses the fallback, rather
        // than returning an empty key.
        if (tool is not null && !string.IsNullOrEmpty(tool.IconKey))
            return tool.IconKey;
        return Fallback(toolType);
    }

    /// <summary>
    /// Arrow and Annulus have icons here although the group catalog does not list them, so they can
    /// resolve an icon without being selectable. Any other unlisted type gets an empty string, so
    /// callers must handle an empty key.
    /// </summary>
    private static string Fallback(DrawingToolType toolType) => toolType switch
    {
        DrawingToolType.TrendLine => IconKeys.DrawLineSegment,
        DrawingToolType.HorizontalLine => IconKeys.DrawLineStraight,
        DrawingToolType.Ray => IconKeys.DrawLineRay,
        DrawingToolType.VerticalLine => IconKeys.DrawLineHorizon,
        DrawingToolType.ExtendedLine => IconKeys.DrawLineVertical,
        DrawingToolType.TrendArrow => IconKeys.DrawLineArrow,
        DrawingToolType.Rectangle => IconKeys.DrawLineRectangle,
        DrawingToolType.Ellipse => IconKeys.DrawLineEllipse,
        DrawingToolType.Circle => IconKeys.DrawLineCircle,
        DrawingToolType.Triangle => IconKeys.DrawLineTriangle,
        DrawingToolType.ParallelChannel => IconKeys.DrawLineParallel,
        DrawingToolType.RegressionChannel => IconKeys.DrawLineChannelLine,
        DrawingToolType.FlagChannel => IconKeys.DrawLineFlagChannel,
        DrawingToolType.PercentageOscillator => IconKeys.DrawLinePercentage,
        DrawingToolType.FibonacciRetracement => IconKeys.DrawLineFibonacci,
        DrawingToolType.FibonacciTimeZone => IconKeys.DrawLineFibPeriod,
        DrawingToolType.WaveRuler => IconKeys.DrawLineWaveRuler,
        DrawingToolType.SpeedResistanceAngle => IconKeys.DrawLineSpeedResistance,
        DrawingToolType.AndrewsPitchfork => IconKeys.DrawLineAndrewsPitchfork,
        DrawingToolType.FreeDraw => IconKeys.DrawLineFreeDraw,
        DrawingToolType.Polyline => IconKeys.DrawLinePolyline,
        DrawingToolType.TextAnnotation => IconKeys.DrawLineText,
        DrawingToolType.Callout => IconKeys.DrawLineCallout,
        DrawingToolType.UpArrow => IconKeys.DrawLineUpArrow,
        DrawingToolType.DownArrow => IconKeys.DrawLineDownArrow,
        DrawingToolType.Arrow => IconKeys.DrawLineTrendArrow,
        DrawingToolType.MeasureTarget => IconKeys.DrawLineMeasureTarget,
        DrawingToolType.EqualPeriodVertical => IconKeys.DrawLineEqPeriod,
        DrawingToolType.ElliottWave3 => IconKeys.DrawLineWave3,
        DrawingToolType.ElliottWave5 => IconKeys.DrawLineWave5,
        DrawingToolType.ElliottWave8 => IconKeys.DrawLineWave8,
        DrawingToolType.RegressionTrend => IconKeys.DrawLineRegressionTrend,
        DrawingToolType.Arc => IconKeys.DrawLineArc,
        DrawingToolType.TimeRuler => IconKeys.DrawLineTimeRuler,
        DrawingToolType.Ruler => IconKeys.DrawLineRuler,
        DrawingToolType.GannSquare => IconKeys.DrawLineGannSquare,
        DrawingToolType.AmplitudeRuler => IconKeys.DrawLineAmpRuler,
        DrawingToolType.Annulus => IconKeys.DrawLineAnnulus,
        DrawingToolType.NewBoxLine => IconKeys.DrawLineNewBoxLine,
        DrawingToolType.BullPnL => IconKeys.DrawLineBullPnl,
        DrawingToolType.BearPnL => IconKeys.DrawLineBearPnl,
        _ => string.Empty,
    };
}

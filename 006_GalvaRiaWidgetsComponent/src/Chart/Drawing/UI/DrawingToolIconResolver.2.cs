using GalvaRia.Widgets.Component.Chart.Drawing.Plugin;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Component.Chart.Drawing.UI;

/// <summary>
/// Resolves the icon symbol key for a <see cref="DrawingToolType"/> by looking
/// up the registered <see cref="IDrawingTool"/> in
/// <see cref="DrawingToolRegistry"/> and reading its <see cref="IDrawingTool.IconKey"/>.
///
/// When the registry has no tool or the tool has no <c>IconKey</c>, a
/// hard-coded <see cref="DrawingToolType"/>→icon map is used instead.
/// </summary>
internal static class DrawingToolIconResolver
{
    /// <summary>
    /// Resolve icon key for a given <paramref name="toolType"/>. Returns an
    /// empty string when neither the registry nor the fallback map covers it.
    /// </summary>
    public static string Resolve(DrawingToolType toolType)
    {
        // The registry is asked first on every call, so a registered tool's own IconKey overrides
        // the map entry below for the same type.
        IDrawingTool tool = DrawingToolRegistry.Get(toolType);
        // A null tool and a tool whose IconKey is null or empty both fall through to the map. A
        // registered tool that leaves IconKey blank therefore still gets the map's icon.
        if (tool != null && !string.IsNullOrEmpty(tool.IconKey))
        {
            return tool.IconKey;
        }

        // Whatever the map returns is passed straight back, so callers see string.Empty rather
        // than null for an unmapped type.
        return Fallback(toolType);
    }

    /// <summary>
    /// The map has an arm for every type in DrawingToolGroupCatalog.AllToolGroups except Cursor.
    /// Cursor's icon can therefore come only from the registry. A type added to the catalog needs
    /// either a registry IconKey or an arm here, or it resolves to an empty key.
    /// </summary>
    private static string Fallback(DrawingToolType toolType)
    {
        // Several arms map to keys whose names don't match the tool type. SignSignal uses
        // DrawLineTrendArrow16, Measurement uses DrawLineRuler16, Wave8_3 uses DrawLineWave8_16,
        // and the BoxPNL types use the Bull and Bear keys. Searching by type name alone won't find
        // these.
        return toolType switch
        {
            DrawingToolType.Segment => FigmaIconKeys.DrawLineSegment16,
            DrawingToolType.ExtendedLine => FigmaIconKeys.DrawLineStraight16,
            DrawingToolType.Ray => FigmaIconKeys.DrawLineRay16,
            DrawingToolType.HorizontalLine => FigmaIconKeys.DrawLineHorizon16,
            DrawingToolType.VerticalLine => FigmaIconKeys.DrawLineVertical16,
            DrawingToolType.TrendWithArrow => FigmaIconKeys.DrawLineArrow16,
            DrawingToolType.Rectangle => FigmaIconKeys.DrawLineRectangle16,
            DrawingToolType.Ellipse => FigmaIconKeys.DrawLineEllipse16,
            DrawingToolType.Circle => FigmaIconKeys.DrawLineCircle16,
            DrawingToolType.Triangle => FigmaIconKeys.DrawLineTriangle16,
            DrawingToolType.Parallel => FigmaIconKeys.DrawLineParallel16,
            DrawingToolType.ChannelLine => FigmaIconKeys.DrawLineChannelLine16,
            DrawingToolType.FlagChannel => FigmaIconKeys.DrawLineFlagChannel16,
            DrawingToolType.Percentage => FigmaIconKeys.DrawLinePercentage16,
            DrawingToolType.Fibonacci => FigmaIconKeys.DrawLineFibonacci16,
            DrawingToolType.FibPeriod => FigmaIconKeys.DrawLineFibPeriod16,
            DrawingToolType.WaveRuler => FigmaIconKeys.DrawLineWaveRuler16,
            DrawingToolType.SpeedResistance => FigmaIconKeys.DrawLineSpeedResistance16,
            DrawingToolType.AndrewsPitchfork => FigmaIconKeys.DrawLineAndrewsPitchfork16,
            DrawingToolType.FreeDraw => FigmaIconKeys.DrawLineFreeDraw16,
            DrawingToolType.Polyline => FigmaIconKeys.DrawLinePolyline16,
            DrawingToolType.Text => FigmaIconKeys.DrawLineText16,
            DrawingToolType.Callout => FigmaIconKeys.DrawLineCallout16,
            DrawingToolType.IconUp => FigmaIconKeys.DrawLineUpArrow16,
            DrawingToolType.IconDown => FigmaIconKeys.DrawLineDownArrow16,
            DrawingToolType.SignSignal => FigmaIconKeys.DrawLineTrendArrow16,
            DrawingToolType.MeasurementTarget => FigmaIconKeys.DrawLineMeasureTarget16,
            DrawingToolType.EqualPeriod => FigmaIconKeys.DrawLineEqPeriod16,
            DrawingToolType.Wave3 => FigmaIconKeys.DrawLineWave3_16,
            DrawingToolType.Wave5 => FigmaIconKeys.DrawLineWave5_16,
            DrawingToolType.Wave8_3 => FigmaIconKeys.DrawLineWave8_16,
            DrawingToolType.LinearRegressionTrendChannel => FigmaIconKeys.DrawLineRegressionTrend16,
            DrawingToolType.Arc => FigmaIconKeys.DrawLineArc16,
            DrawingToolType.TimeRuler => FigmaIconKeys.DrawLineTimeRuler16,
            DrawingToolType.Measurement => FigmaIconKeys.DrawLineRuler16,
            DrawingToolType.GannSquare => FigmaIconKeys.DrawLineGannSquare16,
            DrawingToolType.AmpRuler => FigmaIconKeys.DrawLineAmpRuler16,
            DrawingToolType.Annulus => FigmaIconKeys.DrawLineAnnulus16,
            DrawingToolType.NewBoxLine => FigmaIconKeys.DrawLineNewBoxLine16,
            DrawingToolType.BoxPNLLong => FigmaIconKeys.DrawLineBullPnl16,
            DrawingToolType.BoxPNLShort => FigmaIconKeys.DrawLineBearPnl16,
            _ => string.Empty,
        };
    }
}

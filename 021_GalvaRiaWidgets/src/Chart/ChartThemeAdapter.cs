/*
 * Resolves chart brushes, pens, dash styles and fonts from the current theme resources. Brush
 * properties look up Themes.Brushes on every read, and pen properties build a new Pen on every
 * read, so both follow a theme switch with no reset. The crosshair pen is the exception: it is
 * built from ChartDisplaySettings and cached against the settings it came from. Because that cache
 * is keyed by the brush key rather than the resolved brush, InvalidateCache must run when theme
 * resources change. Fonts go through a typeface cache, which InvalidateCache also clears.
 */
using Avalonia.Media;
using GalvaRia.CompositeControl.Settings.Chart;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.Util;
using System;

using ChartDisplaySettings = GalvaRia.CompositeControl.Settings.Chart.ChartDisplaySettings;

namespace GalvaRia.Widgets.Chart
{
    /// <summary>
    /// 主题适配器。
    /// </summary>
    public class ChartThemeAdapter
    {
        /// <summary>
        /// ThemeResourceDependencyKeys shares these keys, so the price slider brushes and the
        /// dependency list name the same resources.
        /// </summary>
        internal const string PriceSliderBackgroundBrushKey = "Brush.Visualization09";
        internal const string PriceSliderForegroundBrushKey = "Brush.TextOnColor";

        /// <summary>
        /// The crosshair pen cache, together with the inputs it was built from. NaN and the
        /// out-of-range dash value -1 make sure no real setting matches before the first build,
        /// since any comparison with NaN is false.
        /// </summary>
        private Pen? _cachedCrosshairPen;
        private string? _cachedCrosshairBrushKey;
        private double _cachedCrosshairWidth = double.NaN;
        private DrawingDashStyle _cachedCrosshairDashStyle = (DrawingDashStyle)(-1);
        private double _cachedCrosshairOpacity = double.NaN;
        private readonly TypefaceCache _typefaceCache = new();

        public IBrush Background => Themes.Brushes["Brush.SurfaceSecondary"];
        public IBrush HollowFill => Themes.Brushes["Brush.SurfaceSecondary"];
        public IBrush GridLineBrush => Themes.Brushes["Brush.Border04"];
        public IBrush RiseFill => Themes.Brushes["Brush.DataRise"];
        public IBrush FallFill => Themes.Brushes["Brush.DataFall"];
        public IBrush TextBrush => Themes.Brushes["Brush.TextSecondary"];
        public IBrush AxisLabelBrush => Themes.Brushes["Brush.TextTertiary"];
        public IBrush SliderBackground => Themes.Brushes["Brush.SurfaceTertiary"];
        public IBrush PriceSliderBackground => Themes.Brushes[PriceSliderBackgroundBrushKey];
        public IBrush SliderForeground => Themes.Brushes["Brush.TextSecondary"];
        public IBrush PriceSliderForeground => Themes.Brushes[PriceSliderForegroundBrushKey];

        /// <summary>
        /// Each read creates a new Pen; its 3 on, 3 off dash pattern is the same as Dotted1.
        /// </summary>
        public Pen GridPen => new Pen(GridLineBrush, 1, new DashStyle(new[] { 3.0, 3 }, 0), PenLineCap.Flat,
            PenLineJoin.Miter, 10);

        public Pen FramePen => new Pen(GridLineBrush, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
        public Pen RisePen => new Pen(RiseFill, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
        public Pen FallPen => new Pen(FallFill, 1, null, PenLineCap.Flat, PenLineJoin.Miter, 10);
        public Pen TrendPen => new Pen(Themes.Brushes["Brush.DataTrendLine"], 1, null, PenLineCap.Flat,
            PenLineJoin.Miter, 10);

        public Pen TrendAveragePen => new Pen(Themes.Brushes["Brush.DataAveLine"], 1.2, null, PenLineCap.Flat,
            PenLineJoin.Miter, 10);

        public Pen PreClosePen => new Pen(Themes.Brushes["Brush.TextTertiary"], 1,
            new DashStyle(new[] { 4.0, 3 }, 0), PenLineCap.Flat, PenLineJoin.Miter, 10);

        public Pen BasePreClosePen => new Pen(Themes.Brushes["Brush.TextTertiary"],
            ChartHelpers.GridLineBaseTrendLineThickness, null, PenLineCap.Flat, PenLineJoin.Miter, 10);

        /// <summary>
        /// Solid and any unknown value both give an empty dash array, which draws a solid line. The
        /// two dotted styles return shared static instances instead of allocating.
        /// </summary>
        public static DashStyle ToDashStyle(DrawingDashStyle ds) => ds switch
        {
            DrawingDashStyle.Solid => new DashStyle(Array.Empty<double>(), 0),
            DrawingDashStyle.Dotted1 => s_dotted1,
            DrawingDashStyle.Dotted2 => s_dotted2,
            _ => new DashStyle(Array.Empty<double>(), 0)
        };

        private static readonly DashStyle
            s_dotted1 = new DashStyle(new double[] { 3.0, 3 }, 0);

        private static readonly DashStyle s_dotted2 = new DashStyle(new double[] { 6.0, 3 }, 0);

        /// <summary>
        /// Treats the key first as a theme resource key, then as a colour string for Color.Parse;
        /// for example "#FF0000" gives a solid red brush. A string that is neither falls back to
        /// the TextSecondary brush.
        /// </summary>
        private static IBrush ResolveCrosshairBrush(string brushKey)
        {
            if (Themes.Brushes.Contains(brushKey))
                return Themes.Brushes[brushKey];

            try { return new SolidColorBrush(Avalonia.Media.Color.Parse(brushKey)); }
            catch { return Themes.Brushes["Brush.TextSecondary"]; }
        }

        /// <summary>
        /// Lists the theme keys and font tokens the chart reads; the trailing notes name the member
        /// that reads each key.
        /// </summary>
        public static readonly string[] ThemeResourceDependencyKeys =
        {
            "Brush.SurfaceSecondary",     // Background, HollowFill
            "Brush.SurfaceTertiary",       // SliderBackground
            "Brush.SurfaceHover",
            PriceSliderBackgroundBrushKey, // PriceSliderBackground
            "Brush.Border04",             // GridLineBrush
            "Brush.DataRise",             // RiseFill
            "Brush.DataFall",             // FallFill
            "Brush.CandleRise",
            "Brush.CandleFall",
            "Brush.DataTrendLine",        // TrendPen
            "Brush.DataAveLine",          // TrendAveragePen
            "Brush.TextPrimary",
            "Brush.TextSecondary",        // TextBrush, SliderForeground
            "Brush.TextTertiary",         // AxisLabelBrush, PreClosePen, BasePreClosePen
            PriceSliderForegroundBrushKey, // PriceSliderForeground
            "Brush.ShadowLg",
            // Font tokens
            FontKeys.Smallest,           // FontSize
            FontKeys.JALSAVANJinRongTi,       // Typeface
        };

        public Pen CrosshairPen
        {
            get
            {
                var settings = ChartDisplaySettings.Instance;
                // A null brush key falls back to the TextSecondary theme key.
                string brushKey = settings.CrosshairBrushKey ?? "Brush.TextSecondary";
                double width = settings.CrosshairLineWidth;
                DrawingDashStyle dash = settings.CrosshairDashStyle;
                double opacity = settings.CrosshairOpacity;

                // The cached pen is reused when the key and dash style match and width and opacity
                // each differ by under 0.01. For example, a width change from 1.0 to 1.005 keeps
                // the pen, while 1.0 to 1.5 rebuilds it.
                if (_cachedCrosshairPen != null
                    && _cachedCrosshairBrushKey == brushKey
                    && Math.Abs(_cachedCrosshairWidth - width) < 0.01
                    && _cachedCrosshairDashStyle == dash
                    && Math.Abs(_cachedCrosshairOpacity - opacity) < 0.01)
                {
                    return _cachedCrosshairPen;
                }

                // A rebuild records all four inputs, so the next read with the same settings
                // returns this pen.
                var brush = ResolveCrosshairBrush(brushKey);
                _cachedCrosshairPen = new Pen(brush, width, ToDashStyle(dash),
                    PenLineCap.Flat, PenLineJoin.Miter, 10);
                _cachedCrosshairBrushKey = brushKey;
                _cachedCrosshairWidth = width;
                _cachedCrosshairDashStyle = dash;
                _cachedCrosshairOpacity = opacity;
                return _cachedCrosshairPen;
            }
        }

        public double CrosshairOpacity => ChartDisplaySettings.Instance.CrosshairOpacity;
        public double FontSize => Themes.Fonts[FontKeys.Smallest];
        /// <summary>
        /// Each read resolves the typeface through the typeface cache, which InvalidateCache
        /// empties.
        /// </summary>
        public Typeface Typeface => _typefaceCache.Resolve(Themes.Fonts.JALSAVANJinRongTi);

        public double GetStickWidth(int zoomIndex) => ChartHelpers.GetStickWidth(zoomIndex);
        public double GetStickInterval(int zoomIndex) => ChartHelpers.GetStickInterval(zoomIndex);

        /// <summary>
        /// Restores the same sentinels as the field initialisers, so the next CrosshairPen read
        /// rebuilds the pen and re-resolves its brush against the current theme.
        /// </summary>
        public void InvalidateCache()
        {
            _cachedCrosshairPen = null;
            _cachedCrosshairBrushKey = null;
            _cachedCrosshairWidth = double.NaN;
            _cachedCrosshairDashStyle = (DrawingDashStyle)(-1);
            _cachedCrosshairOpacity = double.NaN;
            _typefaceCache.Clear();
        }
    }
}

/*
 * Tests the candle basis chart plugin with hand-built fakes. CandleSource serves a fixed candle
 * list, View places candles on a 10 px grid, and Axis maps values to Y. The first test renders
 * into a DrawingGroup and checks the drawn bounds. The second seeds the private spot-info cache of
 * the BasisTrendDataManager singleton so that only the trend request runs, then checks that a
 * failed request is not reused.
 */
using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Media;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.Component.Chart.SpecialIndicators.Candle;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class CandleBasisPluginTests
{
    /// <summary>
    /// Internal so KeyPointPanelTests can reuse it. Indexes outside the list give null, and the
    /// remaining members return fixed values.
    /// </summary>
    internal sealed class CandleSource(IReadOnlyList<CandleItem> candles) : ICandleDataProvider
    {
        public IReadOnlyList<CandleItem> Candles => candles;
        public CandleItem? GetCandleAtIndex(int index) => index >= 0 && index < candles.Count ? candles[index] : null;
        public CandleItem? HoveredCandle => null;
        public CandleDisplayType DisplayType => default;
        public double PreClose => 0;
        public Security CurrentSecurity => Security.BadSecurity;
        public Period CurrentPeriod => null!;
        public int ItemCount => candles.Count;
        public int? HoveredIndex => null;
    }

    /// <summary>X is 10 px a candle from the plot's left edge, as the chart view gives it.</summary>
    private sealed class View(int count) : IChartViewContext
    {
        public int VisibleStartIndex => 0;
        public int VisibleEndIndex => count - 1;
        public int VisibleCount => count;
        public double CandleWidth => 4;
        public double CandleSpacing => 6;
        /// <summary>
        /// CandleWidth 4 plus CandleSpacing 6 gives this unit width of 10, the step IndexToX uses.
        /// </summary>
        public double CandleUnitWidth => 10;
        public int TotalCandleCount => count;
        public double PriceToY(double price) => 0;
        public double YToPrice(double y) => 0;
        /// <summary>
        /// Candle 0 sits at X 5 and candle 2 at X 25, the centres of their 10 px slots. XToIndex
        /// floors back, so X 25 gives index 2.
        /// </summary>
        public double IndexToX(int candleIndex) => candleIndex * 10 + 5;
        public int XToIndex(double x) => (int)(x / 10);
        public double TimeToX(DateTime time) => 0;
        public DateTime XToTime(double x) => DateTime.MinValue;
        public Rect MainPlotArea => default;
        public IReadOnlyList<Rect> SubPlotAreas => [];
        public Rect RightAxisArea => default;
        public IReadOnlyList<Rect> SubRightAxisAreas => [];
        public Rect BottomAxisArea => default;
        public double TotalChartHeight => 0;
        public bool IsCrosshairVisible => false;
        public Point? CrosshairPosition => null;
        public YAxisCoordinateType CoordinateType => default;
    }

    /// <summary>Basis 0 sits below the plot, 10 at its top.</summary>
    private sealed class Axis : IYAxisConverter
    {
        public double MinPrice => 1;
        public double MaxPrice => 10;
        public double PlotHeight => 100;
        /// <summary>
        /// Basis 2, 3 and 4, the values fed below, land at Y 90, 80 and 70. YToPrice inverts this,
        /// so Y 80 gives 3.
        /// </summary>
        public double PriceToY(double price) => 110 - price * 10;
        public double YToPrice(double y) => (110 - y) / 10;
    }

    [Fact]
    public void BarsAndLineStartAtThePlotAreasLeftEdge()
    {
        HeadlessSession.Run(() =>
        {
            var days = new[] { new DateTime(2026, 1, 5), new DateTime(2026, 1, 6), new DateTime(2026, 1, 7) };
            var plugin = new CandleBasisPlugin
            {
                AssignedSubChartIndex = 0,
                ViewContext = new View(days.Length),
                DataProvider = new CandleSource(days.Select(day => new CandleItem(day, 10, 10, 10, 10, 1)).ToArray())
            };
            // One point per candle, with values 2, 3 and 4 for candles 0, 1 and 2.
            plugin.FeedBasisData(days.Select((day, i) => new CandleBasisPoint(i, 2 + i, 0.01, day)).ToArray());
            // The plot starts at X 60 and is 200 px wide, so the left bound checked below is 60.
            var plot = new Rect(60, 20, 200, 100);

            var drawing = new DrawingGroup();
            // Disposing the context closes the group, so GetBounds then covers every command the
            // plugin drew.
            using (DrawingContext dc = drawing.Open())
            {
                // SubChartIndex 0 matches the plugin's AssignedSubChartIndex, so the plugin draws
                // into this plot.
                plugin.Render(dc, new ChartRenderContext { PlotArea = plot, SubChartIndex = 0, YAxisConverter = new Axis() });
            }

            // The first candle's bar is 4 px wide around X 5 inside the plot, so it starts at 63.
            Assert.True(drawing.GetBounds().Left >= plot.Left, $"drawn from X {drawing.GetBounds().Left}");
        });
    }

    [Fact]
    public async Task AFailedTrendRequestIsNotCachedForLaterCalls()
    {
        var security = new Security("UCFS", "zz2601");
        var manager = BasisTrendDataManager.Instance;
        // Spot info is held already, so only the trend request is sent; its host (*.example)
        // never resolves, so that request fails.
        var spotInfoType = typeof(BasisTrendDataManager).GetNestedType("BasisQuoteInfoItemData", BindingFlags.NonPublic)!;
        // The cache is private and keyed by the code's string form, the key the seeded entry uses
        // below.
        var spotInfoCache = (IDictionary)typeof(BasisTrendDataManager)
            .GetField("_spotInfoCache", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(manager)!;
        // A default instance made through its non-public constructor, enough for the manager to
        // treat spot info as already held.
        spotInfoCache[security.Code.ToString()] = Activator.CreateInstance(spotInfoType, nonPublic: true);
        try
        {
            var first = await manager.GetBasisTrendAsync(security);
            var second = await manager.GetBasisTrendAsync(security);

            // A failed request still gives a result object rather than null.
            Assert.NotNull(first);
            // A different object on the second call shows the failure was fetched again, not taken
            // from a cache.
            Assert.NotSame(first, second);
        }
        finally
        {
            // The manager is a process-wide singleton, so the seeded entry is removed for later
            // tests.
            manager.Invalidate(security);
        }
    }
}

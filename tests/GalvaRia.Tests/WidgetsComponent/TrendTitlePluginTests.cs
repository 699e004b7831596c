/*
 * Checks that the trend title plugin shows the latest price once data loads. TrendSource is a fake
 * provider whose Items list the test fills later. Overlay keeps the one control the plugin adds as
 * its title panel. The plugin is registered on a ChartPluginHost while the source is still empty;
 * one item is added and DataLoaded broadcast; then the title's third text block must read the
 * formatted 10.5.
 */
using Avalonia.Controls;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Component.Chart;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class TrendTitlePluginTests
{
    private sealed class TrendSource : ITrendDataProvider
    {
        /// <summary>
        /// Mutable so the test can add items after the plugin is registered.
        /// </summary>
        public List<TrendItem> Items { get; } = [];
        public IReadOnlyList<TrendItem> TrendItems => Items;
        public TrendItem? GetTrendItemAtIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
        public TrendItem? HoveredTrendItem => null;
        public DateTime? HoveredTime => null;
        public double PreClose => 10;
        public IReadOnlyDictionary<DateTime, IReadOnlyList<TrendItem>> MultipleTrendDays => new Dictionary<DateTime, IReadOnlyList<TrendItem>>();
        public IReadOnlyDictionary<DateTime, double> MultipleTrendPreCloses => new Dictionary<DateTime, double>();
        public IReadOnlyList<TrendItem> GetCombinedMultiDayItems() => [];
        public Security CurrentSecurity => Security.BadSecurity;
        public Period CurrentPeriod => null!;
        public int ItemCount => Items.Count;
        public int? HoveredIndex => null;
    }

    private sealed class Overlay : IOverlayUIContainer
    {
        public StackPanel? Title { get; private set; }
        /// <summary>
        /// Only the last added control is kept, and the cast throws if the plugin adds anything but
        /// a StackPanel.
        /// </summary>
        public void AddControl(Control control, OverlayDock dock) => Title = (StackPanel)control;
        public void RemoveControl(Control control) => Title = null;
        public Canvas GetCanvas() => new();
        public void UpdateLayout() { }
    }

    [Fact]
    public void TheTitleShowsTheLatestPriceOnceTrendDataHasLoaded()
    {
        HeadlessSession.Run(() =>
        {
            var source = new TrendSource();
            var overlay = new Overlay();
            var host = new ChartPluginHost();
            host.SetProviders(source, null!);
            host.SetOverlayContainer(overlay);
            // Registering before any item exists means the title must be refreshed by the
            // broadcast, not filled in at registration.
            host.Register(new TrendTitlePlugin());

            source.Items.Add(new TrendItem(new DateTime(2026, 1, 5, 9, 31, 0), 10.5, 10.2, 1, 1));
            host.BroadcastEvent(ChartEventType.DataLoaded);

            // Index 2 depends on the order of the title panel's children.
            var latest = (TextBlock)overlay.Title!.Children[2];
            // The expected text comes from the plugin's own formatter, so the test does not fix
            // the number format.
            Assert.Equal(TrendTitlePlugin.FormatPriceValue(Security.BadSecurity, 10.5), latest.Text);
        });
    }
}

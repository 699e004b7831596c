/*
 * Checks that picking a date in the key-point panel moves a drawing anchor. It reuses CandleSource
 * with three daily candles and starts the anchor on the first one. Setting the panel's date field
 * to the third, rightmost candle must move the anchor to that time with Distance 0.
 */
using Avalonia.LogicalTree;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Widgets.Component.Chart.Drawing.UI;
using Xunit;

namespace GalvaRia.Tests.WidgetsComponent;

public class KeyPointPanelTests
{
    [Fact]
    public void MovingAnAnchorOntoTheRightmostCandleGivesDistanceZero()
    {
        HeadlessSession.Run(() =>
        {
            var days = new[] { new DateTime(2026, 1, 5), new DateTime(2026, 1, 6), new DateTime(2026, 1, 7) };
            var provider = new CandleBasisPluginTests.CandleSource(days.Select(day => new CandleItem(day, 10, 10, 10, 10, 1)).ToArray());
            var item = new DrawingItem { ToolType = DrawingToolType.Line };
            item.KeyPoints.Add(new DrawingAnchor(0, days[0], 10));

            var panel = new KeyPointPanel(item, 0, provider);
            // Single throws unless the panel holds exactly one date field, so adding a second one
            // breaks this lookup.
            panel.GetLogicalDescendants().OfType<FxDateField>().Single().SelectedDate = days[2];

            Assert.Equal(days[2], item.KeyPoints[0].RealTime);
            Assert.Equal(0, item.KeyPoints[0].Distance);
        });
    }
}

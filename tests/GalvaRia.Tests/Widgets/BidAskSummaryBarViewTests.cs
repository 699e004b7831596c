using Avalonia;
using Avalonia.Media;
using GalvaRia.Tests.UI;
using GalvaRia.Widgets;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class BidAskSummaryBarViewTests
{
    /// <summary>
    /// With no buying and no selling the bar draws nothing, not a full sell bar.
    /// </summary>
    [Fact]
    public void AnEmptyBarDrawsNothing()
    {
        HeadlessSession.Run(() =>
        {
            GalvaRia.UI.ThemeManager.Current.Initialize(Application.Current!);
            var bar = new BidAskSummaryBarView();
            bar.Update(0, 0);
            bar.Measure(new Size(100, 6));
            bar.Arrange(new Rect(0, 0, 100, 6));

            var drawing = new DrawingGroup();
            using (var context = drawing.Open())
            {
                bar.Render(context);
            }

            Assert.Empty(drawing.Children);
        });
    }
}

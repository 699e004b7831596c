using GalvaRia.Model;
using GalvaRia.Widgets.SecurityPaintGrid;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class GridDataProvider_Tests
{
    /// <summary>
    /// The widgets pass the list already shown back in as the source when they scroll it.
    /// </summary>
    [Fact]
    public void SetDisplayedDataOrderFrom_copiesAWindowOfTheListAlreadyShown()
    {
        Security first = new("SH", "600000");
        Security second = new("SH", "600001");
        Security third = new("SH", "600002");
        List<Security> shown = [first, second, third];
        GridDataProvider provider = new();
        provider.SetDisplayedDataOrder(shown);

        bool set = provider.SetDisplayedDataOrderFrom(shown, 1, 2);

        Assert.True(set);
        Assert.Equal(new[] { second, third }, provider.DisplayedDataOrder);
    }
}

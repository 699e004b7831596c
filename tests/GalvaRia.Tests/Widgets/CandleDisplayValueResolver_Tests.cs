using GalvaRia.Interface.Chart;
using GalvaRia.Widgets.Chart;
using Xunit;

namespace GalvaRia.Tests.Widgets;

public class CandleDisplayValueResolver_Tests
{
    /// <summary>
    /// Bar 0 (O10 H14 L8 C12) averages 11 from open 10; bar 1 (O20 H21 L19 C20) gets the smoothed
    /// open (10 + 11) / 2 = 10.5 and close 20, so its low must reach down to that open.
    /// </summary>
    [Fact]
    public void AverageCandleWickTakesInTheSmoothedOpen()
    {
        var candles = new List<CandleItem>
        {
            new(new DateTime(2026, 1, 5), 10, 14, 8, 12, 100),
            new(new DateTime(2026, 1, 6), 20, 21, 19, 20, 100),
        };

        var resolved = CandleDisplayValueResolver.Resolve(candles, 1, 0, CandleDisplayType.Average)!;

        Assert.Equal(10.5, resolved.Open);
        Assert.Equal(20, resolved.Close);
        Assert.Equal(21, resolved.High);
        Assert.Equal(10.5, resolved.Low);
    }
}

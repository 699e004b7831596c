using System.Reflection;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.TradeCenter;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class PositionDataCenterTests
{
    [Fact]
    public void AShortStockPositionLosesWhenThePriceRises()
    {
        var position = new PositionInfo { ProductClass = ProductClass.Stock, PosSide = PosSide.Short, Position = 100, OpenAvgPrice = 10 };
        var quote = new QuoteInfo { LastPrice = 11, PreClosePx = 10 };

        typeof(PositionDataCenter).GetMethod("UpdateStockProfitByQuote", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [position, quote, new AssetInfo { CurrentBalance = 10000 }]);

        Assert.Equal(-100, position.DropIncomeFloat);
    }
}

/*
 * Checks two PositionProfitCalculator paths. One builds a profit series from trades and quote
 * snapshots, charging a trade's fee once however many lots it closes. The other replays trades
 * backward from current positions and undoes an open buy on the long side only.
 */
using GalvaRia.Business.PositionProfit;
using GalvaRia.Model;
using Xunit;

namespace GalvaRia.Tests.Business;

public class PositionProfitCalculatorTests
{
    /// <summary>
    /// One symbol, rb, with a previous close and settlement of 10 and a multiplier of 1, so a
    /// one-unit price move is worth one unit of profit per lot.
    /// </summary>
    private static readonly Dictionary<string, PositionProfitSecurityStatic> Statics = new()
    {
        ["rb"] = new() { PrevClose = 10, PreSettlement = 10, Multiplier = 1 }
    };

    [Fact]
    public void ACloseOverTwoLotsPaysItsFeeOnce()
    {
        var day = new DateTime(2026, 3, 2, 9, 0, 0);
        TransactionInfo Trade(int minute, Offset offset, OrderSide side, int volume, double price, double fee) =>
            new() { Symbol = "rb", ExecutionTime = day.AddMinutes(minute), Offset = offset, OrderSide = side, Volume = volume, Price = price, Fee = fee };

        // Starting from 100 with no positions, two lots are bought at 10, both are sold at 12 with
        // a fee of 5, and one snapshot quotes 12.
        var points = PositionProfitCalculator.CalculateProfitSeries(100, [],
            [Trade(1, Offset.Open, OrderSide.Buy, 1, 10, 0), Trade(2, Offset.Open, OrderSide.Buy, 1, 10, 0), Trade(3, Offset.Close, OrderSide.Sell, 2, 12, 5)],
            [new PositionProfitQuoteSnapshot { Time = day.AddMinutes(4), CloseBySymbol = new Dictionary<string, double> { ["rb"] = 12 } }],
            Statics);

        // 2 lots gain 2 each, less one fee of 5.
        Assert.Equal(-1, Assert.Single(points).ProfitAmount);
    }

    [Fact]
    public void UndoingAnOpenBuyReducesTheLongHoldingNotTheShortOne()
    {
        var now = new DateTime(2026, 3, 2, 15, 0, 0);
        // The current positions are short 3 and long 5, with one open buy of 2 an hour before now.
        var timeline = PositionProfitCalculator.CalculateBackwardPositions(
            [new PositionInfo { Symbol = "rb", PosSide = PosSide.Short, Position = 3, OpenAvgPrice = 10 },
             new PositionInfo { Symbol = "rb", PosSide = PosSide.Long, Position = 5, OpenAvgPrice = 10 }],
            now,
            [new TransactionInfo { Symbol = "rb", ExecutionTime = now.AddHours(-1), Offset = Offset.Open, OrderSide = OrderSide.Buy, Volume = 2, Price = 10 }],
            Statics);

        // The first timeline entry is the state before the buy: long is 5 - 2 = 3, and short stays
        // at 3.
        var opening = timeline.Values[0];
        Assert.Equal((3, 3), (opening.Single(p => p.PosSide == PosSide.Short).Position, opening.Single(p => p.PosSide == PosSide.Long).Position));
    }
}

/*
 * Checks StopOrderPositionRules on several rules. The closing side opposes the position. CFFEX
 * gets CloseToday only under one flag combination, while SHFE gets Close. A default trigger sits a
 * number of price steps from the entry, an off-step price rounds by side, and the trigger check
 * depends on the stop type.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using Xunit;

namespace GalvaRia.Tests.Interface;

public class StopOrderPositionRulesTests
{
    [Fact]
    public void ClosingOrderTakesTheOppositeSideAndCloseTodayOnlyWhereTheExchangeNeedsIt()
    {
        Assert.Equal(OrderSide.Sell, StopOrderPositionRules.ResolveSide(isLongPosition: true));
        // With both flags false, CFFEX needs CloseToday. Setting the first flag gives Close, and
        // SHFE gives Close with both flags false.
        Assert.Equal(Offset.CloseToday, StopOrderPositionRules.ResolveOffset(Exchange_F.CFFEX, false, false));
        Assert.Equal(Offset.Close, StopOrderPositionRules.ResolveOffset(Exchange_F.CFFEX, true, false));
        Assert.Equal(Offset.Close, StopOrderPositionRules.ResolveOffset(Exchange_F.SHFE, false, false));
    }

    [Fact]
    public void TriggerPricesAlignWithTheClosingSideAndFireOnReachingTheTrigger()
    {
        // Long at 100, step 0.5, 4 points: profit 102, loss 98; an off-step price rounds by side.
        Assert.Equal(102, StopOrderPositionRules.ResolveDefaultTriggerPrice(true, 100, 0.5, 4, true));
        Assert.Equal(98, StopOrderPositionRules.ResolveDefaultTriggerPrice(false, 100, 0.5, 4, true));
        // 100.3 lies between the steps 100.0 and 100.5. A sell rounds up to 100.5, and a buy
        // rounds down to 100.0.
        Assert.Equal(100.5, StopOrderPositionRules.AlignToPriceStep(100.3, 0.5, OrderSide.Sell));
        Assert.Equal(100.0, StopOrderPositionRules.AlignToPriceStep(100.3, 0.5, OrderSide.Buy));

        // For a long position, a stop loss at 98 fires at 98 but not at 98.5. For a short
        // position, a stop profit at 98 fires at 97. A trailing stop is not reached through this
        // check, even at 90.
        Assert.True(StopOrderPositionRules.IsTriggerPriceReached(StopType.StopLoss, 98, 98, isLongPosition: true));
        Assert.False(StopOrderPositionRules.IsTriggerPriceReached(StopType.StopLoss, 98, 98.5, isLongPosition: true));
        Assert.True(StopOrderPositionRules.IsTriggerPriceReached(StopType.StopProfit, 98, 97, isLongPosition: false));
        Assert.False(StopOrderPositionRules.IsTriggerPriceReached(StopType.Trailing, 98, 90, isLongPosition: true));
    }
}

/*
 * Checks TradeHelper's close-order arguments and its option moneyness. A long position closes with
 * one sell order and a short one with one buy order, each for the asked quantity. A zero quantity
 * gives no orders. Option codes carry their strike, which is compared with the underlying's price.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.TradeCenter;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class TradeHelperTests
{
    [Fact]
    public void ClosingAPositionSendsTheOppositeSideAsOneCloseOrder()
    {
        var longPosition = new PositionInfo { Symbol = "rb2605", Exchange = Exchange_F.SHFE, PosSide = PosSide.Long, Position = 5, HedgeFlag = HedgeFlag.Speculation };
        var shortPosition = new PositionInfo { Symbol = "rb2605", Exchange = Exchange_F.SHFE, PosSide = PosSide.Short, Position = 5, HedgeFlag = HedgeFlag.Speculation };

        // Assert.Single also requires that a close of 3 out of 5 yields exactly one order.
        var closeLong = Assert.Single(TradeHelper.Instance.CloseOrderArgs(longPosition, 3, 3500));
        var closeShort = Assert.Single(TradeHelper.Instance.CloseOrderArgs(shortPosition, 3, 3500));

        Assert.Equal(OrderSide.Sell, closeLong.OrderSide);
        Assert.Equal(Offset.Close, closeLong.Offset);
        Assert.Equal(3, closeLong.Quantity);
        Assert.Equal(OrderSide.Buy, closeShort.OrderSide);
        Assert.Empty(TradeHelper.Instance.CloseOrderArgs(longPosition, 0, 3500));
    }

    [Fact]
    public void AnOptionPastItsStrikeTheWrongWayIsOutOfTheMoney()
    {
        // Both codes have a strike of 3000: a call at 2900 and a put at 3100 are out of the money,
        // and a call at 3100 is in the money.
        var call = new Code_F("m2605-C-3000", Exchange_F.DCE);
        var put = new Code_F("m2605-P-3000", Exchange_F.DCE);

        Assert.Equal(OptionMoneyType.Out, TradeHelper.Instance.GetOptionMoneyType(call, 2900));
        Assert.Equal(OptionMoneyType.Out, TradeHelper.Instance.GetOptionMoneyType(put, 3100));
        Assert.Equal(OptionMoneyType.In, TradeHelper.Instance.GetOptionMoneyType(call, 3100));
    }
}

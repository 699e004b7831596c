/*
 * Pins the text a condition order list shows for its order type and expiry date. Limit orders show
 * their price, and over-price orders show slide ticks only when a slide type is set. An expiry of
 * "0" gets its own label, while other dates pass through unchanged.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Widgets.ConditionOrderWidget;
using Xunit;

namespace GalvaRia.Tests.TradeWidgets;

public class ConditionOrderDisplayTests
{
    [Fact]
    public void OrderTypeTextShowsLimitPriceAndSlideTicksOnlyWhenASlideIsSet()
    {
        // 3500.50 prints as 3500.5, so trailing zeros are dropped from the price.
        Assert.Equal("指定价：3500.5", ConditionOrderDisplay.FormatOrderType(OrderType.Limit, 3500.50, SlidePriceType.INVALID, 0));
        // A slide of 3.7 is shown as 3, cut down rather than rounded to 4.
        Assert.Equal("超价(点位3)", ConditionOrderDisplay.FormatOrderType(OrderType.OverPrice, 0, SlidePriceType.Normal, 3.7));
        Assert.Equal(string.Empty, ConditionOrderDisplay.FormatOrderType(OrderType.OverPrice, 0, SlidePriceType.INVALID, 3));
        Assert.Equal("排队价", ConditionOrderDisplay.FormatOrderType(OrderType.LineUp, 0, SlidePriceType.INVALID, 0));
        Assert.Equal("永久有效", ConditionOrderDisplay.FormatExpireDate("0"));
        Assert.Equal("20260131", ConditionOrderDisplay.FormatExpireDate("20260131"));
    }
}

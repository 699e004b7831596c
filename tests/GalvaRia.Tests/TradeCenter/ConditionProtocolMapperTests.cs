/*
 * Maps a buy price-condition draft with a counterparty order type and a limit unit of 2 into an
 * expression string. It also checks that a counterparty sell, converted to an order price type,
 * maps back to counterparty.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.TradeCenter.ConditionOrders;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class ConditionProtocolMapperTests
{
    [Fact]
    public void ACounterpartyPriceConditionWithALimitUnitIsSentAndReadBackAsCounterparty()
    {
        var mapper = new ConditionProtocolMapper(_ => 1);
        var draft = new ConditionDraft { Type = ConditionType.Price, Value = "3500", IsGreaterOrEqual = true, PriceLimitUnit = 2, OrderType = OrderType.CounterParty, Side = OrderSide.Buy, Symbol = "rb2605" };

        Assert.Equal("f1089(3500,18,2)", mapper.ToExpression(draft));
        Assert.Equal(OrderType.CounterParty, ConditionProtocolMapper.ToOrderType(ConditionProtocolMapper.ToOrderPriceType(OrderType.CounterParty, OrderSide.Sell), OrderSide.Sell));
    }
}

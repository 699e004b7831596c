/*
 * Writes latest prices for three index securities into the static DataPool. It then checks that
 * CalculatorFuturesSpotPrice returns 6100 for an IM contract and 5200 for an IZ contract. The
 * third index at 3800 means that either contract picking the wrong index shows up as a wrong
 * price.
 */
using App.QuoteAdapters;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.QuoteCenter;

public class CalculatorFuturesSpotPriceTests
{
    [Fact]
    public void ImAndIzFuturesGetTheirOwnSpotIndex()
    {
        DataPool.ApplyFields(new Security("USZI399300"), new Dictionary<QuoteField, object> { [QuoteFields.latest] = 3800.0 }, false);
        DataPool.ApplyFields(new Security("USHI1B0852"), new Dictionary<QuoteField, object> { [QuoteFields.latest] = 6100.0 }, false);
        DataPool.ApplyFields(new Security("USZI399330"), new Dictionary<QuoteField, object> { [QuoteFields.latest] = 5200.0 }, false);
        var calculator = new CalculatorFuturesSpotPrice();

        Assert.Equal(6100.0, calculator.Calculator(new Security("UIFFIM2506")));
        Assert.Equal(5200.0, calculator.Calculator(new Security("UIFFIZ2506")));
    }
}

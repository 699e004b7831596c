/*
 * Checks that QuerySupport.GetExchangeByMarketCode maps to an exchange both from an exchange name
 * and from the name of a futures market value, such as IndexOption to CFFEX.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using Xunit;

namespace GalvaRia.Tests.ServiceBase;

public class QuerySupportTests
{
    [Fact]
    public void ExchangeResolvesFromExchangeNamesAndFuturesMarkets()
    {
        Assert.Equal(Exchange_F.CZCE, QuerySupport.GetExchangeByMarketCode("CZCE"));
        Assert.Equal(Exchange_F.CFFEX, QuerySupport.GetExchangeByMarketCode(Markets.IndexOption.ToString()));
        Assert.Equal(Exchange_F.SHFE, QuerySupport.GetExchangeByMarketCode(Markets.ShangHaiFutures.ToString()));
    }
}

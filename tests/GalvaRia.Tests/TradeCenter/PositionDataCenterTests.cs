/*
 * Exercises private members of PositionDataCenter through reflection: the static profit update for
 * a short stock position, a position-detail refresh run twice, and a quote update followed by a
 * position reload. The last two tests swap the process-wide ServiceLocator provider for one
 * holding a default quote-service proxy, build the centre, and restore the earlier provider, or an
 * empty one, in their finally blocks. The collection attribute groups these tests with others that
 * set the same locator, so xUnit does not run them in parallel with each other.
 */
using System.Reflection;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.TradeCenter;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DefaultProxy = GalvaRia.Tests.TradeWidgets.AccountOverviewQuickEntryTests.DefaultProxy;

namespace GalvaRia.Tests.TradeCenter;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class PositionDataCenterTests
{
    [Fact]
    public void AShortStockPositionLosesWhenThePriceRises()
    {
        // A rise of 1 on a 100-share short position is a loss of 100, so the expected float below
        // is -100.
        var position = new PositionInfo { ProductClass = ProductClass.Stock, PosSide = PosSide.Short, Position = 100, OpenAvgPrice = 10 };
        var quote = new QuoteInfo { LastPrice = 11, PreClosePx = 10 };

        // The method is found by name among non-public statics, so a rename turns this into a
        // null-reference failure at the `!`; the null target suits a static call, and the asset
        // argument carries a balance of 10000.
        typeof(PositionDataCenter).GetMethod("UpdateStockProfitByQuote", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, [position, quote, new AssetInfo { CurrentBalance = 10000 }]);

        Assert.Equal(-100, position.DropIncomeFloat);
    }

    [Fact]
    public void ARepeatedDetailRefreshKeepsOneCopyOfACombinationRow()
    {
        var previous = ServiceLocator.TryGetServiceProvider();
        // The constructor reaches the data centres, which are made with the quote service.
        ServiceLocator.SetServiceProvider(new ServiceCollection()
            .AddSingleton(DefaultProxy.Create<ITradeQuoteService>()).BuildServiceProvider());
        try
        {
            var center = new PositionDataCenter(DefaultProxy.Create<ITradeQuoteService>());
            var account = new BrokerAccount("9999", 1, "tests-position-details");
            var refresh = typeof(PositionDataCenter).GetMethod("UpdatePositionDetails", BindingFlags.NonPublic | BindingFlags.Instance)!;

            // Two identical refreshes, each with a combination row and one leg row; a count of 2
            // afterwards shows the second refresh does not append the rows again.
            for (var i = 0; i < 2; i++)
            {
                // The arguments are the account, false, and a successful result (code 0) holding
                // the two detail rows.
                refresh.Invoke(center, [account, false, new ResultInfo<List<PositionDetail>>(0, "ok",
                [
                    new PositionDetail { Symbol = "SP a2601&a2605", ProductClass = ProductClass.Arbitrage, Volume = 1 },
                    new PositionDetail { Symbol = "a2601", ProductClass = ProductClass.Futures, Volume = 1 }
                ])]);
            }

            // If the provider was empty before the test, an empty provider is installed rather
            // than leaving the test's one in place.
            Assert.Equal(2, center.GetPositionDetail(account).Count);
        }
        finally
        {
            ServiceLocator.SetServiceProvider(previous ?? new ServiceCollection().BuildServiceProvider());
        }
    }

    [Fact]
    public void AQuoteHandsTheAssetUpdateAListThatALaterReloadLeavesAsItWas()
    {
        var previous = ServiceLocator.TryGetServiceProvider();
        // The constructor reaches the data centres, which are made with the quote service.
        ServiceLocator.SetServiceProvider(new ServiceCollection()
            .AddSingleton(DefaultProxy.Create<ITradeQuoteService>()).BuildServiceProvider());
        try
        {
            var center = new PositionDataCenter(DefaultProxy.Create<ITradeQuoteService>());
            var account = new BrokerAccount("9999", 1, "tests-position-quote");
            var reload = typeof(PositionDataCenter).GetMethod("UpdatePositionInfos", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // The parameter-type list selects the four-argument overload of UpdateProfitByQuote.
            var onQuote = typeof(PositionDataCenter).GetMethod("UpdateProfitByQuote", BindingFlags.NonPublic | BindingFlags.Instance,
                [typeof(string), typeof(QuoteInfo), typeof(VarietyInfo), typeof(List<PositionInfo>)])!;
            // The first reload holds one position in a2601, which the quote below can match.
            reload.Invoke(center, [account, "test", false, new ResultInfo<List<PositionInfo>>(0, "ok",
                [new PositionInfo { Symbol = "a2601", ProductClass = ProductClass.Futures, Position = 1 }])]);

            // The quote hands back the account-to-positions pairs meant for the asset update; the
            // test keeps that list while the centre changes afterwards.
            var forAssets = (List<KeyValuePair<BrokerAccount, List<PositionInfo>>>)onQuote.Invoke(center,
                ["a2601", new QuoteInfo { LastPrice = 10 }, null, new List<PositionInfo>()])!;
            // A reload that merges while the asset update still reads what the quote handed it.
            reload.Invoke(center, [account, "test", false, new ResultInfo<List<PositionInfo>>(0, "ok",
            [
                new PositionInfo { Symbol = "a2601", ProductClass = ProductClass.Futures, Position = 1 },
                new PositionInfo { Symbol = "a2605", ProductClass = ProductClass.Futures, Position = 1 }
            ])]);

            // The kept pair still has one position after a reload with two, so the list handed out
            // is not the one the reload merges into.
            Assert.Single(Assert.Single(forAssets).Value);
        }
        finally
        {
            ServiceLocator.SetServiceProvider(previous ?? new ServiceCollection().BuildServiceProvider());
        }
    }
}

/*
 * Tests how a trade widget's product filter follows a linked product class, and how it picks the
 * first contract to show for a filter. The linkage rules are read from three cases and the
 * contract choice from a mixed list of futures, a stock and an option.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.Trade.Widgets.Common;
using Xunit;

namespace GalvaRia.Tests.TradeWidgets;

public class TradeProductFilterLinkageTests
{
    [Fact]
    public void LinkedFilterFollowsTheTargetUnlessTheFilterShowsAll()
    {
        Assert.Equal(ProductClass.Option, TradeProductFilterLinkage.ResolveLinkedFilter(ProductClass.Futures, ProductClass.Option, null));
        Assert.Equal(ProductClass.All, TradeProductFilterLinkage.ResolveLinkedFilter(ProductClass.All, ProductClass.Option, null));
        // A Stock target leaves a Futures filter unchanged, so the filter does not follow every
        // target class.
        Assert.Equal(ProductClass.Futures, TradeProductFilterLinkage.ResolveLinkedFilter(ProductClass.Futures, ProductClass.Stock, null));
    }

    [Fact]
    public void FirstContractIsTheAlphabeticallyFirstVisibleOneInTheFilter()
    {
        var contracts = new[]
        {
            new ContractInfo { Symbol = "rb2505", Exchange = Exchange_F.SHFE, ProductClass = ProductClass.Futures },
            new ContractInfo { Symbol = "600000", Exchange = Exchange_F.SHFE, ProductClass = ProductClass.Stock },
            new ContractInfo { Symbol = "AG2506", Exchange = Exchange_F.SHFE, ProductClass = ProductClass.Futures },
            new ContractInfo { Symbol = "ag2506C8000", Exchange = Exchange_F.SHFE, ProductClass = ProductClass.Option },
        };

        // Under Futures both rb2505 and AG2506 qualify, and AG2506 wins: 'A' comes before 'r'
        // whether the ordering ignores case or not.
        Assert.Equal("AG2506", TradeProductFilterLinkage.ResolveFirstContract(ProductClass.Futures, contracts, null)?.InstrumentId);
        // Under All the answer is still AG2506, so neither the stock 600000, which would sort
        // ahead of it, nor the option is taken as the first contract here.
        Assert.Equal("AG2506", TradeProductFilterLinkage.ResolveFirstContract(ProductClass.All, contracts, null)?.InstrumentId);
        // A Stock filter yields null even though the list holds a stock.
        Assert.Null(TradeProductFilterLinkage.ResolveFirstContract(ProductClass.Stock, contracts, null));
    }
}

/*
 * Checks which reference price the rise-fall resolver picks under each strategy, and that the
 * reported kind follows the same fallback.
 */
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Model.Models;
using Xunit;

namespace GalvaRia.Tests.ServiceBase;

public class RiseFallReferenceResolverTests
{
    [Fact]
    public void ReferencePriceAndKindFollowTheSameFallbackOrder()
    {
        var nan = double.NaN;
        // OpenPreferred with a NaN third value falls back to the second, 3500, reported as
        // PreviousSettlement.
        Assert.Equal(3500, RiseFallReferenceResolver.GetReferencePrice(3480, 3500, nan, RiseFallReferenceStrategy.OpenPreferred));
        Assert.Equal(RiseFallReferenceKind.PreviousSettlement, RiseFallReferenceResolver.GetReferenceKind(3480, 3500, nan, RiseFallReferenceStrategy.OpenPreferred));
        // SettlementPreferred with a NaN second value falls back to the first, 3480, not to the
        // third.
        Assert.Equal(3480, RiseFallReferenceResolver.GetReferencePrice(3480, nan, 3490, RiseFallReferenceStrategy.SettlementPreferred));
        // PreviousCloseOnly with a NaN first value gives NaN and Unknown, ignoring the other
        // values.
        Assert.True(double.IsNaN(RiseFallReferenceResolver.GetReferencePrice(nan, 3500, 3490, RiseFallReferenceStrategy.PreviousCloseOnly)));
        Assert.Equal(RiseFallReferenceKind.Unknown, RiseFallReferenceResolver.GetReferenceKind(nan, 3500, 3490, RiseFallReferenceStrategy.PreviousCloseOnly));
    }

    [Fact]
    public void GlobalModeAppliesToHomeFuturesOnly()
    {
        // The same OpenPrice mode gives OpenPreferred for a futures market but PreviousCloseOnly
        // for a stock market.
        Assert.Equal(RiseFallReferenceStrategy.OpenPreferred,
            RiseFallReferenceResolver.GetDisplayStrategy(Markets.ShangHaiFutures, RiseFallModeType.OpenPrice));
        Assert.Equal(RiseFallReferenceStrategy.PreviousCloseOnly,
            RiseFallReferenceResolver.GetDisplayStrategy(Markets.ShanghaiStockA, RiseFallModeType.OpenPrice));
    }
}

/*
 * Calls MarketPage's private static ResolveOptionRankKind on two DLOption securities whose codes
 * differ only in the -C- or -P- part. It expects "C" and "P" respectively.
 */
using System.Reflection;
using GalvaRia.Model;
using GalvaRia.Product.Pages;
using GalvaRia.ServiceBase.MarketData;
using Xunit;

namespace GalvaRia.Tests.Product;

public class MarketPageOptionRankTests
{
    [Fact]
    public void OptionSideFromTheCodeGivesItsRankKind()
    {
        var resolve = typeof(MarketPage).GetMethod("ResolveOptionRankKind", BindingFlags.Static | BindingFlags.NonPublic)!;

        Assert.Equal("C", resolve.Invoke(null, [new Security(Markets.DLOption, "m2509-C-3000")]));
        Assert.Equal("P", resolve.Invoke(null, [new Security(Markets.DLOption, "m2509-P-3000")]));
    }
}

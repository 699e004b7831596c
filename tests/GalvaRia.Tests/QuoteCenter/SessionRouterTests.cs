/*
 * Checks how SessionRouter.Route picks a data session from a request's market field, with the
 * session under the empty-string key as the fallback.
 */
using App.QuoteAdapters;
using GalvaRia.QuoteCenter.Protocols;
using Xunit;

namespace GalvaRia.Tests.QuoteCenter;

public class SessionRouterTests
{
    [Fact]
    public void MarketRouteFoundOnFallbackUsesSessionAddedLater()
    {
        var fallback = new DataSessionV2 { TagString = "" };
        var sessions = new Dictionary<string, DataSessionV2> { [""] = fallback };
        // With no USHT session yet, the request goes to the fallback.
        Assert.Same(fallback, SessionRouter.Route("id=6&market=USHT", sessions).Session);

        var usht = new DataSessionV2 { TagString = "USHT", CurrentServerGroup = new QuoteServer { ServiceTags = ["USHT"] } };
        sessions["USHT"] = usht;
        // Adding a session later changes the route, so an earlier fallback result is not kept.
        Assert.Same(usht, SessionRouter.Route("id=6&market=USHT", sessions).Session);
    }

    [Fact]
    public void LowerCaseNewMarketRoutesToSessionServingIt()
    {
        var fallback = new DataSessionV2 { TagString = "" };
        var ushb = new DataSessionV2 { TagString = "USHB", CurrentServerGroup = new QuoteServer { ServiceTags = ["USHB"] } };
        var sessions = new Dictionary<string, DataSessionV2> { [""] = fallback, ["USHB"] = ushb };
        // The lower-case market "ushb" still matches the session tagged USHB.
        Assert.Same(ushb, SessionRouter.Route("id=6&market=ushb", sessions).Session);
    }
}

using GalvaRia.Business.AI.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using Xunit;

namespace GalvaRia.Tests.Business;

public class MarketDatasetPortTests
{
    // The port finds its tool invoker through the process-wide ServiceLocator, so only the route
    // check that runs before that lookup is tested here.
    [Fact]
    public async Task ARouteOutsideTheReadOnlyRouteListIsRefusedAsAnInvalidRequest()
    {
        var result = await new MarketDatasetPort().QueryAsync(new MarketDatasetQuery(
            "/api/a-share/prices/snapshot",
            new Dictionary<string, object?> { [MarketDatasetParameters.Symbol] = "600000.SH" }));

        Assert.False(result.Success);
        Assert.Equal("invalid_request", result.ErrorCode);
        Assert.Null(result.Data);
    }
}

using GalvaRia.Logging;
using Xunit;

namespace GalvaRia.Tests.Logging;

public class ApmAdapterOnThisSystemTests
{
    [Fact]
    public async Task OffWindowsTheLoginsApmCallTakesTheMacLayoutAndStaysOffWithoutTheLibrary()
    {
        // The login's first call; it made the adapter and threw on this system before.
        APMImport.APMInit("", "user", "");
        Assert.False(await APMImport.InitMonitor());
    }
}

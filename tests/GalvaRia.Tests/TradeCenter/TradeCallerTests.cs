using GalvaRia.Model;
using GalvaRia.TradeCenter;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class TradeCallerTests
{
    [Fact]
    public async Task FailedTasMarginQueriesGiveTheirQuerySlotBack()
    {
        var caller = new TradeCaller();
        // Not logged in, the simulated counter refuses every margin query of the base contract.
        caller.Load(CounterType.Simulation, new BrokerAccount("sim", 1, "sim-margin"));
        caller.AdapterCfg = new TradeAdapterCfg { Address = "tcp://127.0.0.1:1", BrokerAccount = "sim-margin", Password = "pw" };

        for (var i = 0; i < 11; i++)
        {
            var result = await caller.GetContractMargin(new GetContractMarginArg { Symbol = "rb2605TAS", Exchange = Exchange_F.SHFE });
            Assert.True(result.IsError);
            Assert.NotEqual("exist order querying...", result.ErrorMsg);
        }
        caller.Dispose();
    }
}

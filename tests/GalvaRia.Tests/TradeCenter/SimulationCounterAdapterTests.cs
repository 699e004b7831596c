/*
 * Checks that a trade caller loaded with a simulation counter and an unreachable local address
 * fails Init with error -1 and the licence-check message.
 */
using GalvaRia.Model;
using GalvaRia.TradeCenter;
using Xunit;

namespace GalvaRia.Tests.TradeCenter;

public class SimulationCounterAdapterTests
{
    [Fact]
    public async Task TheSimulatedCounterGetsTheSimulatedAdapterAndItsLicenceCheck()
    {
        var caller = new TradeCaller();
        caller.Load(CounterType.Simulation, new BrokerAccount("sim", 1, "sim-test"));
        caller.AdapterCfg = new TradeAdapterCfg { Address = "tcp://127.0.0.1:1", BrokerAccount = "sim-test", Password = "pw" };

        // AdapterCfg is set before Init, and the awaited result carries the error number and
        // message checked below.
        var result = await caller.Init();

        Assert.Equal(-1, result.ErrorNo);
        Assert.Equal("模拟交易授权缺失", result.ErrorMsg);
        caller.Dispose();
    }
}

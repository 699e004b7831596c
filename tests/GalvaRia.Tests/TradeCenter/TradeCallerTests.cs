/*
 * Tests TradeCaller against a simulated counter and against fake adapters: failing TAS margin
 * queries must not keep their query slot, an empty position-detail reply must become an empty
 * list, and reloading with another account must serve that account's commission. Each fake adapter
 * is a DefaultProxy that returns the given reply for every call whose return type can hold it, and
 * its type's default for any other call. Each test disposes the caller at its end.
 */
using GalvaRia.Model;
using GalvaRia.TradeAdapter;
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
        // The configured address is only needed so that the queries below get as far as the
        // counter.
        caller.AdapterCfg = new TradeAdapterCfg { Address = "tcp://127.0.0.1:1", BrokerAccount = "sim-margin", Password = "pw" };

        // Eleven queries in a row all fail; if a failure kept its query slot, a later query would
        // be refused with "exist order querying..." instead.
        for (var i = 0; i < 11; i++)
        {
            var result = await caller.GetContractMargin(new GetContractMarginArg { Symbol = "rb2605TAS", Exchange = Exchange_F.SHFE });
            Assert.True(result.IsError);
            Assert.NotEqual("exist order querying...", result.ErrorMsg);
        }
        caller.Dispose();
    }

    [Fact]
    public async Task PositionDetailReplyWithoutRowsGivesAnEmptyList()
    {
        var caller = new TradeCaller();
        // The reply is a default-constructed result with no rows; the caller is expected to turn
        // it into a successful result with an empty list.
        caller.LoadWith(FakeAdapter(new ResultInfo<List<PositionDetail>>()), CounterType.CTP, new BrokerAccount("ctp", 1, "detail"));

        var result = await caller.GetPositionDetail(false);

        Assert.False(result.IsError);
        Assert.Empty(result.Data);
        caller.Dispose();
    }

    [Fact]
    public async Task ReloadWithAnotherAccountServesThatAccountsCommission()
    {
        var caller = new TradeCaller();
        // A factory, so that each query gets an argument object of its own.
        var arg = () => new GetContractCommisionArg { Symbol = "rb2605", Exchange = Exchange_F.SHFE };
        caller.LoadWith(FakeAdapter(Commission(1)), CounterType.CTP, new BrokerAccount("ctp", 1, "first"));
        Assert.Equal(1, (await caller.GetContractCommision(arg())).Data[0].OpenRatioByVolume);

        // The second load uses a new account and an adapter answering rate 2; reading 2 shows the
        // first account's commission is not served again.
        caller.LoadWith(FakeAdapter(Commission(2)), CounterType.CTP, new BrokerAccount("ctp", 1, "second"));

        Assert.Equal(2, (await caller.GetContractCommision(arg())).Data[0].OpenRatioByVolume);
        caller.Dispose();
    }

    /// <summary>
    /// Builds a one-row commission reply for rb2605 on SHFE with the given open ratio by volume.
    /// </summary>
    private static ResultInfo<List<ContractCommision>> Commission(double rate) =>
        new() { Data = [new ContractCommision { Symbol = "rb2605", Exchange = Exchange_F.SHFE, OpenRatioByVolume = rate }] };

    // Answers every adapter call whose return type matches the given reply with that reply.
    private static ITradeAdapter FakeAdapter(object reply) =>
        GalvaRia.Tests.TradeWidgets.AccountOverviewQuickEntryTests.DefaultProxy.Create<ITradeAdapter>(
            method => method.ReturnType.IsInstanceOfType(reply) ? reply : null);
}

/*
 * Makes the adapter look as if its native handle were already set, by writing 1 into the private
 * _traderHandle field, and then calls Connect. The test clears the handle and checks that the
 * private _onlyConnect flag is false.
 */
using System.Reflection;
using GalvaRia.Model;
using GalvaRia.TradeAdapter.Ctp;
using Xunit;

namespace GalvaRia.Tests.TradeAdapter;

public class CtpTradeAdapterMacTests
{
    [Fact]
    public void ConnectOnAStartedHandleLeavesTheSessionOutOfConnectOnlyMode()
    {
        var adapter = new CTPTradeAdapterMac { AdapterCfg = new TradeAdapterCfg { Address = "tcp://127.0.0.1:1" } };
        var type = typeof(CTPTradeAdapterMac);
        // A handle that Init made and started already.
        var handle = type.GetField("_traderHandle", BindingFlags.Instance | BindingFlags.NonPublic)!;
        handle.SetValue(adapter, (nint)1);

        adapter.Connect();
        // Setting the handle back to 0 straight after Connect keeps the fake value from staying on
        // the adapter.
        handle.SetValue(adapter, (nint)0);

        Assert.False((bool)type.GetField("_onlyConnect", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(adapter)!);
    }
}

/*
 * Checks that a trade line built from a position keeps its creation time when the position later
 * grows. The data source is fed by DefaultProxy fakes for the order and position centres, the
 * caller manager and the reconnect service. The position fake captures the handler the source
 * subscribes to position updates, so the test can raise an update itself.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;
using GalvaRia.TradeCore.TradeLines;
using Xunit;
using DefaultProxy = GalvaRia.Tests.TradeWidgets.AccountOverviewQuickEntryTests.DefaultProxy;

namespace GalvaRia.Tests.TradeCenter;

public class TradeLineDataSourceTests
{
    [Fact]
    public void APositionThatGrowsKeepsItsCreationTimeBeforeItsModificationTime()
    {
        var account = new BrokerAccount("c", 1, "tests-lines");
        var position = new PositionInfo { BrokerAccount = account, Symbol = "rb2605", PosSide = PosSide.Long, Position = 1, OpenAvgPrice = 3500 };
        Action<BrokerAccount, List<PositionInfo>>? positionChanged = null;
        // Subscribing calls the event's add accessor, whose handler is kept; Get answers with the
        // single long position.
        var positions = DefaultProxy.Create<IPositionDataCenter>((m, args) =>
        {
            if (m.Name == "add_PositionUpdatedNotify") positionChanged = (Action<BrokerAccount, List<PositionInfo>>)args[0]!;
            return m.Name == "Get" ? new List<PositionInfo> { position } : null;
        });
        // A caller that reports the test account, listed by the caller manager; the reconnect
        // service reports no disconnected accounts.
        var caller = DefaultProxy.Create<ITradeCaller>(m => m.Name == "get_BrokerAccount" ? account : null);
        var callers = DefaultProxy.Create<ITradeCallerManager>(m => m.Name == "GetTradeCallers" ? new List<ITradeCaller> { caller } : null);
        var reconnect = DefaultProxy.Create<ITradeReconnectNotificationService>(m =>
            m.Name == "get_DisconnectedAccountLabels" ? new List<string>() : null);
        // The data source is disposed when the test ends.
        using var source = new TradeLineDataSource(DefaultProxy.Create<IOrderDataCenter>(), positions, callers,
            DefaultProxy.Create<ITradeOrderPreviewState>(), reconnect);

        // The pause puts a measurable gap between the line's creation and the update below.
        Thread.Sleep(20);
        position.Position = 2;
        // The captured handler is raised with the same position grown from 1 to 2.
        positionChanged!(account, [position]);

        var line = Assert.Single(source.Get("rb2605"));
        // The single line for rb2605 must still carry its first timestamp as creation time, before
        // its modification time.
        Assert.True(line.CreatedAt < line.ModifiedAt);
    }
}

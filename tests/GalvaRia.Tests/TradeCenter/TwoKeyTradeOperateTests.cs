/*
 * Tests TwoKeyTradeOperate's replacement of pending orders. The first test turns a partly filled
 * order into new arguments for its unfilled part. The second fills the private caches of the order
 * centre, the position centre and the cancel manager through reflection, so that a pending close
 * looks cancelled while its position is still fully frozen, and then asks for replacement orders.
 * Both tests set the process-wide ServiceLocator and restore the earlier provider in finally.
 */
using System.Collections.Concurrent;
using System.Reflection;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.TradeCenter;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DefaultProxy = GalvaRia.Tests.TradeWidgets.AccountOverviewQuickEntryTests.DefaultProxy;

namespace GalvaRia.Tests.TradeCenter;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class TwoKeyTradeOperateTests
{
    [Fact]
    public void APartlyFilledPendingOrderIsReplacedByItsUnfilledPart()
    {
        var previous = ServiceLocator.TryGetServiceProvider();
        // The type's static constructor reaches the data centres, which are made with the quote service.
        ServiceLocator.SetServiceProvider(new ServiceCollection()
            .AddSingleton(DefaultProxy.Create<ITradeQuoteService>()).BuildServiceProvider());
        try
        {
            var transfer = typeof(TwoKeyTradeOperate).GetMethod("TransferOrderParams", BindingFlags.NonPublic | BindingFlags.Static)!;
            // 5 ordered and 3 filled leave 2, which is the volume expected for the replacement.
            var pending = new OrderInfo { OrderID = "1", Quantity = 5, Filled = 3, Status = OrderStatus.PartialFilled, Offset = Offset.Close };

            var args = (List<TwoKeyTradeArgs>)transfer.Invoke(null, [new List<OrderInfo> { pending }])!;

            Assert.Equal(2, Assert.Single(args).Volume);
        }
        finally
        {
            ServiceLocator.SetServiceProvider(previous ?? new ServiceCollection().BuildServiceProvider());
        }
    }

    [Fact]
    public void AReplacedCloseThatNoHoldingCoversIsStillPlaced()
    {
        var previous = ServiceLocator.TryGetServiceProvider();
        // Old holdings are preferred for the close (ShouldCloseToday answers false).
        ServiceLocator.SetServiceProvider(new ServiceCollection()
            .AddSingleton(DefaultProxy.Create<ITradeQuoteService>())
            .AddSingleton(DefaultProxy.Create<ITradeSettingsAccessor>()).BuildServiceProvider());
        try
        {
            // Reads a private per-account cache by field name, so a renamed or retyped field makes
            // this throw.
            static ConcurrentDictionary<BrokerAccount, List<T>> Cache<T>(object owner, string name) =>
                (ConcurrentDictionary<BrokerAccount, List<T>>)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;
            var account = new BrokerAccount("9999", 1, "tests-twokey-close");
            // A pending sell close of 2 freezes the whole long position of 2, all of it today's.
            Cache<OrderInfo>(DataCenterManger.OrderCenter, "_orderInfos")[account] =
            [
                new OrderInfo { BrokerAccount = account, OrderID = "twokey-1", Symbol = "rb2601", Exchange = Exchange_F.SHFE, OrderSide = OrderSide.Sell,
                    Offset = Offset.Close, Quantity = 2, Price = 3500, Status = OrderStatus.Submitted, HedgeFlag = HedgeFlag.Speculation }
            ];
            // The long holding of 2 is all today's, and with all 2 frozen none of it can be
            // closed.
            Cache<PositionInfo>(DataCenterManger.PositionCenter, "_positionInfos")[account] =
            [
                new PositionInfo { BrokerAccount = account, Symbol = "rb2601", Exchange = Exchange_F.SHFE, PosSide = PosSide.Long, HedgeFlag = HedgeFlag.Speculation,
                    ProductClass = ProductClass.Futures, Position = 2, TodayPositon = 2, TodayEnablePosition = 0, Frozen = 2 }
            ];
            // Its cancel is confirmed, while the position is not reloaded yet.
            Cache<string>(CancelOrderManager.Instance, "_cancelOrdersDic")[account] = ["twokey-1"];

            // The call asks for a sell of 2 at 3490 and is waited on synchronously.
            var args = new TwoKeyTradeOperate().GetTwoKeySendOrderAgrs(account, new Code_F("rb2601", Exchange_F.SHFE), 2, 3490, TradeButtonType.Sell, true)
                .GetAwaiter().GetResult();

            var replaced = Assert.Single(args);
            // The one argument must close the full 2 at the new price, even though the cached
            // position still reports nothing free to close.
            Assert.Equal((Offset.Close, 2, 3490d), (replaced.Offset, replaced.Quantity, replaced.Price));
        }
        finally
        {
            ServiceLocator.SetServiceProvider(previous ?? new ServiceCollection().BuildServiceProvider());
        }
    }
}

using System.Reflection;
using GalvaRia.Model;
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
            var pending = new OrderInfo { OrderID = "1", Quantity = 5, Filled = 3, Status = OrderStatus.PartialFilled, Offset = Offset.Close };

            var args = (List<TwoKeyTradeArgs>)transfer.Invoke(null, [new List<OrderInfo> { pending }])!;

            Assert.Equal(2, Assert.Single(args).Volume);
        }
        finally
        {
            ServiceLocator.SetServiceProvider(previous ?? new ServiceCollection().BuildServiceProvider());
        }
    }
}

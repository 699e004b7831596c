/*
 * Checks that PriceVolumeDistributionController turns a price-volume distribution reply into
 * snapshot rows. A fake quote core answers the realtime request with no data and the subscription
 * with a default push job. The distribution request gets one level, trimmed to the fields the
 * controller asked for, so the row depends on the controller requesting those fields. The provider
 * is set in the ServiceLocator for the test and replaced by an empty one afterwards.
 */
using System.Reflection;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using DefaultProxy = GalvaRia.Tests.TradeWidgets.AccountOverviewQuickEntryTests.DefaultProxy;

namespace GalvaRia.Tests.Widgets;

[Collection("CurrentUser")] // sets the process-wide ServiceLocator
public class PriceVolumeDistributionController_Tests
{
    /// <summary>
    /// The server answers a distribution request with the requested fields only; a level traded at
    /// 10.5 (100 hands, 60 of them out) then shows as one row at that price.
    /// </summary>
    [Fact]
    public void Start_showsTheLevelsTheServerReturns()
    {
        // One level at 10.5: 100 traded, 5 trades, 60 of the volume out, with unusual type 2.
        var level = new Dictionary<QuoteField, FieldValue>
        {
            [QuoteFields.latest] = new FieldValue(10.5),
            [QuoteFields.transaction_volume] = new FieldValue(100.0),
            [QuoteFields.transaction_count] = new FieldValue(5.0),
            [QuoteFields.out_volume] = new FieldValue(60.0),
            [QuoteFields.unusual_type] = new FieldValue(2.0),
        };
        // Every reply is an already completed task, so the controller's requests finish without
        // waiting.
        var quoteCore = DefaultProxy.Create<IQuoteDataCore>((method, args) => method.Name switch
        {
            "RequestRealtimeV2" => Task.FromResult(DefaultProxy.Create<IRealTimeReplyData>((m, _) =>
                m.Name == "get_data" ? new Dictionary<Security, Dictionary<QuoteField, object?>>() : null)),
            "SubscribeRealtimeV2" => DefaultProxy.Create<IPushJob<IRealTimePushData>>(),
            "RequestPriceVolumeDistributionV2" => Task.FromResult(DefaultProxy.Create<IPriceVolumeStatusReplyData>((m, _) =>
                m.Name == "get_data"
                    ? new List<Dictionary<QuoteField, FieldValue>>
                    {
                        ((IEnumerable<QuoteField>)args[1]!).Where(level.ContainsKey).ToDictionary(field => field, field => level[field])
                    }
                    : null)),
            _ => null
        });
        // The provider is disposed at the end of the test.
        using var provider = new ServiceCollection().AddSingleton(quoteCore).BuildServiceProvider();
        ServiceLocator.SetServiceProvider(provider);
        try
        {
            using var controller = new PriceVolumeDistributionController();
            PriceVolumeDistributionSnapshot? last = null;
            // Keeps the most recent snapshot the controller raises.
            controller.SnapshotChanged += snapshot => last = snapshot;
            controller.Security = new Security("SH", "600000");

            // The test expects the snapshot to be raised by the time Start returns.
            controller.Start();

            // The single row must carry the level's price of 10.5 and its volume of 100.
            var row = Assert.Single(last!.Rows);
            Assert.Equal(10.5, row.Price);
            Assert.Equal(100, row.TransactionVolume);
        }
        finally
        {
            ServiceLocator.SetServiceProvider(new ServiceCollection().BuildServiceProvider());
        }
    }
}

/*
 * Serves market metadata. RequestMarketCheck returns cached calendar data for a market and time
 * index. RequestMarketIniFileV2 fetches real-time data for each distinct market in
 * Shanghai_Shenzhen_Market.AllMarketsV2, and concurrent callers for the same market share one
 * in-flight fetch. Both methods store the built message in a field and wrap it in a response
 * marked as the end of the index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DCIDataResponseV2 = GalvaRia.Interface.QuoteResponse.IDataResponseV2;
using GalvaRia.Interface;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.QuoteCenter.Data;

public partial class DataCenter
{
    public async Task<DCIDataResponseV2> RequestMarketCheck(string market, string timeIndex)
    {
        RecordRequestApi("check");
        var clenderData = await CalendarDataCache.LoadAsync(market,
            OtherNameManuger.ParseTimeIndex(timeIndex));
        // A null cache result is passed on as a null response rather than as an empty body.
        if (clenderData == null)
        {
            return null;
        }
        marketCalendarRequestMessage = new(QuoteHttpVersioning.eHttpVersion0_9) { Body = clenderData };
        return new Protocols.DataResponseV2(marketCalendarRequestMessage) { EndOfIndex = true };
    }

    public async Task<DCIDataResponseV2> RequestMarketIniFileV2(GalvaRia.Model.Market market, int versionFlag = 0)
    {
        RecordRequestApi("iniFile");

        var marketTaskKey = market;
        if (MarketManager.GetMarketInfo(market) == null)
        {
            await MarketManager.LoadMarketInfo(market, 20);
        }

        Task task;
        // Callers for the same market reuse the task already stored under that market, so
        // concurrent requests trigger only one fetch.
        lock (getMarketTasks)
        {
            task = getMarketTasks.ContainsKey(marketTaskKey) ? getMarketTasks[marketTaskKey] : null;
            if (task == null)
            {
                task = GetNmarkets();
                getMarketTasks[marketTaskKey] = task;
            }
        }

        GalvaRia.Interface.QuoteResponse.IRealTimeReplyData realtime;
        try
        {
            realtime = await (task as Task<GalvaRia.Interface.QuoteResponse.IRealTimeReplyData>);
        }
        finally
        {
            lock (getMarketTasks)
            {
                // The entry is removed only if it still holds this caller's task, so a later fetch
                // stored under the same key is left in place. Removing it after completion means
                // the next request starts a fresh fetch.
                if (getMarketTasks.ContainsKey(marketTaskKey) && getMarketTasks[marketTaskKey] == task)
                {
                    getMarketTasks.Remove(marketTaskKey);
                }
            }
        }
        if (null == realtime)
        {
            return null;
        }

        marketRequestMessage = new(QuoteHttpVersioning.eHttpVersion0_9) { Body = realtime.ToJson() };
        return new Protocols.DataResponseV2(marketRequestMessage) { EndOfIndex = true };

        async Task<GalvaRia.Interface.QuoteResponse.IRealTimeReplyData> GetNmarkets()
        {
            using var marketRequestCancellation = new CancellationTokenSource(_marketRequestTimeout);
            var connection = QuoteConnectionManager.ServiceConnection;
            // The counter is updated atomically because several fetches can run at once.
            Interlocked.Increment(ref marketRequestCallCount);

            GenericReplyMessage msg = new GenericReplyMessage();
            using (QuoteConnectionRequestBatch batch = new QuoteConnectionRequestBatch(connection, msg))
            {
                // Distinct keeps one request per market. Each callback copies its response body
                // into the shared msg and disposes the response, so the body kept is the one from
                // the callback that ran last.
                foreach (var targetMarket in DataCenter.Shanghai_Shenzhen_Market.AllMarketsV2.Distinct())
                {
                    batch.SendRequest((Request request) => request.GetSingleRealTimeData(targetMarket, (Code)"000001", new string[1] { "N_NOW" }), (Action<Response>)delegate (Response response)
                    {
                        using (response)
                        {
                            msg.Body = response.Body;
                            msg.SetIEndOfIndex(true);
                        }
                    });
                }
                await batch.WaitForComplete(marketRequestCancellation.Token);
            }
            // Checked after the batch is disposed and its wait has ended, with the wait bounded by
            // the _marketRequestTimeout token.
            connection.EnsureSucceeded();
            return new Protocols.DataResponseV2(msg)
            {
                EndOfIndex = true
            };
        }
    }
}

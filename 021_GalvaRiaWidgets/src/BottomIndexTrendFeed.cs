/*
 * Fetches one trend snapshot for a security, then keeps it current from trend pushes, and hands
 * each rebuilt BottomIndexTrendSnapshot to the caller's apply callback. StartAsync and Stop share
 * _version and _request. Every Stop bumps the version and cancels the request, so an earlier
 * start's pending reply, and any push it registered, sees a stale version and is dropped. The
 * reply rows, the extras and the accumulated push points live in locals captured by the push
 * handler. Every snapshot is cut from them and applied while _sync is held.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Chart;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets;

/// <summary>
/// Loads the bottom index trend snapshot and follows its trend pushes.
/// </summary>
/// <remarks>
/// Each start stops the previous request and push registration; results of a superseded
/// version are dropped. Snapshots are built and delivered under the feed lock.
/// </remarks>
internal sealed class BottomIndexTrendFeed : IDisposable
{
    private readonly IQuoteDataCore _core;
    private readonly WidgetFeedScope _scope;
    private CancellationTokenSource _request;
    /// <summary>
    /// Generation counter: a start captures it, then compares it again before touching any shared
    /// result.
    /// </summary>
    private int _version;
    private readonly Lock _sync = new Lock();

    public BottomIndexTrendFeed(IQuoteDataCore core)
    {
        _core = core;
        _scope = new WidgetFeedScope(this);
    }

    internal async Task StartAsync(Security security, Action<BottomIndexTrendSnapshot> apply, CancellationToken cancellationToken)
    {
        CancellationToken token;
        int version;
        lock (_sync)
        {
            // Stop runs first, so the previous push job and request are gone and the version is
            // bumped before the new one is captured.
            Stop();
            // Linked so that either the caller's token or a later Stop cancels the waits below.
            _request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            token = _request.Token;
            version = _version;
        }

        try
        {
            await ChartTimeAxisPreparationService.EnsureTimeAxisReadyAsync(_core, security, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // WaitAsync lets cancellation end the wait even though the request call itself is
            // given no token.
            ITrendReplyData reply = await _core.RequestTrendSnapshotV2(security, "0", TrendChartWidget.BuildTrendRequestFields(security, null)).WaitAsync(token).ConfigureAwait(false);
            lock (_sync)
            {
                // A Stop or a newer start during the awaits changed the version, so this reply is
                // discarded without being applied.
                if (version != _version || token.IsCancellationRequested)
                {
                    return;
                }

                // Push rows are keyed by time, so each snapshot lists them in ascending order and
                // a repeated time merges into one row.
                SortedDictionary<DateTime, Dictionary<QuoteField, FieldValue>> points = new();
                List<TrendReplyDataItem> history = reply.data
                    .Select(item => new TrendReplyDataItem(item.date_time, new Dictionary<QuoteField, FieldValue>(item.field_values), false))
                    .ToList();
                Dictionary<QuoteField, FieldValue> extras = new(reply.data_ex);

                // Copies the extras and each point's field dictionary, so a delivered snapshot
                // does not change when later pushes edit points.
                BottomIndexTrendSnapshot CreateSnapshot() => new BottomIndexTrendSnapshot
                {
                    data = history,
                    data_ex = new Dictionary<QuoteField, FieldValue>(extras),
                    PushData = new BottomIndexTrendPushSnapshot
                    {
                        FullCode = security,
                        data = points.Select(pair => new TrendPushDataItemV2(pair.Key, new Dictionary<QuoteField, FieldValue>(pair.Value))).ToList(),
                    },
                };

                void OnPush(IPushJob<ITrendPushData> job, ITrendPushData push)
                {
                    lock (_sync)
                    {
                        if (version != _version || token.IsCancellationRequested || push.FullCode != security)
                        {
                            return;
                        }

                        // Fields merge per timestamp: two pushes for the same minute, one with
                        // price and one with volume, leave one row holding both, and a repeated
                        // field keeps the newest value.
                        foreach (TrendPushDataItemV2 item in push.data)
                        {
                            if (!points.TryGetValue(item.date_time, out Dictionary<QuoteField, FieldValue> values))
                            {
                                points[item.date_time] = values = new Dictionary<QuoteField, FieldValue>();
                            }
                            foreach ((QuoteField field, FieldValue value) in item.field_values)
                            {
                                values[field] = value;
                            }
                        }
                        apply(CreateSnapshot());
                    }
                }

                // The snapshot is applied before subscribing, so pushes only ever add to data the
                // caller already has.
                apply(CreateSnapshot());
                HashSet<QuoteField> pushFields = TrendChartWidget.BuildTrendRequestFields(security, null);
                // The push subscription asks for time, high and low on top of the request fields.
                pushFields.Add(QuoteFields.date_time);
                pushFields.Add(QuoteFields.high);
                pushFields.Add(QuoteFields.low);
                IPushJob<ITrendPushData> pushJob = _core.SubscribeTrendV2(security, pushFields);
                _scope.TryRegisterPushJob<ITrendPushData>("bottom-index:trend", security, pushJob, OnPush);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
            // Cancellation of this start's own token ends quietly through the filter above. Any
            // other failure tears down only if no newer start has taken over, and is then
            // rethrown.
            lock (_sync)
            {
                if (version == _version)
                {
                    Stop();
                }
            }
            throw;
        }
    }

    internal void Stop()
    {
        lock (_sync)
        {
            // Bumping the version invalidates every captured one, so pushes still arriving on an
            // old job return early.
            _version++;
            _request?.Cancel();
            _request?.Dispose();
            _request = null;
            _scope.StopAll();
        }
    }

    public void Dispose()
    {
        // Stops before disposing the scope, so no push job is left registered when the scope goes.
        Stop();
        _scope.Dispose();
    }
}

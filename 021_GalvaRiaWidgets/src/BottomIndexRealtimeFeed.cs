/*
 * Keeps one realtime quote subscription running at a time for a list of securities. StartAsync
 * stops any earlier request, waits for the initial reply, then registers push jobs whose data is
 * raised through PushArrived. Every Stop bumps a version counter, and each request tags itself
 * with that counter, so replies and pushes from replaced requests are dropped. Dispose stops the
 * feed and releases the scope.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexRealtimeFeed : IDisposable
{
    private readonly IQuoteDataCore _quoteDataCore;
    private readonly ICollection<QuoteField> _fields;
    private readonly WidgetFeedScope _feedScope;
    /// <summary>
    /// Guards the token source, the version snapshot and push registration so that Start and Stop
    /// calls do not interleave.
    /// </summary>
    private readonly Lock _sync = new();
    private CancellationTokenSource? _request;
    /// <summary>
    /// Only Stop increments this counter. A request stays current while the counter still equals
    /// the value it captured when it started.
    /// </summary>
    private int _requestVersion;

    public BottomIndexRealtimeFeed(IQuoteDataCore quoteDataCore, ICollection<QuoteField> fields)
    {
        _quoteDataCore = quoteDataCore;
        _fields = fields;
        _feedScope = new(this);
    }

    public event Action<int, IRealTimePushData>? PushArrived;

    /// <summary>
    /// 判断一次异步回包或推送是否仍属于当前底部区配置。
    /// </summary>
    public bool IsCurrent(int version)
    {
        return version == Volatile.Read(ref _requestVersion);
    }

    public async Task<IRealTimeReplyData?> StartAsync(List<Security> securities)
    {
        int version;
        CancellationToken token;
        using (_sync.EnterScope())
        {
            // Stop bumps the version and cancels the old token before the new one is created, so
            // the version read next belongs to this call alone.
            Stop();
            _request = new();
            token = _request.Token;
            version = _requestVersion;
        }

        try
        {
            // WaitAsync lets a later Stop end this await early by cancelling the token.
            IRealTimeReplyData result = await _quoteDataCore.RequestRealtimeV2(securities, _fields).WaitAsync(token)
                                                                                                     .ConfigureAwait(false);
            using var _ = _sync.EnterScope();
            // A Stop or a newer Start during the await changed the version, so this reply is stale
            // and no push jobs are registered.
            if (!IsCurrent(version))
            {
                return null;
            }

            int index = 0;
            foreach (IPushJob<IRealTimePushData> job in _quoteDataCore.SubscribeRealtimeV2(securities, _fields))
            {
                // If more jobs come back than there are securities, BadSecurity fills in.
                // Including the index in the key keeps keys distinct even when a security repeats.
                Security security = index < securities.Count ? securities[index] : Security.BadSecurity;
                string scopeKey = $"bottom-index:realtime:{index++}:{security}";
                _feedScope.TryRegisterPushJob(scopeKey, security, job, (_, data) =>
                {
                    if (IsCurrent(version))
                    {
                        PushArrived?.Invoke(version, data);
                    }
                });
            }

            return result;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return null;
        }
        catch
        {
            using var _ = _sync.EnterScope();
            // The feed is torn down only if no newer request has started, so a stale failure
            // leaves the current feed running.
            if (IsCurrent(version))
            {
                Stop();
            }
            throw;
        }
    }

    public void Stop()
    {
        using var _ = _sync.EnterScope();
        Interlocked.Increment(ref _requestVersion);
        _request?.Cancel();
        _request?.Dispose();
        _request = null;
        _feedScope.StopAll();
    }

    public void Dispose()
    {
        Stop();
        _feedScope.Dispose();
    }
}

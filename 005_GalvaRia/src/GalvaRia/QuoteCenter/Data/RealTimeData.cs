/*
 * Combines and adapts push jobs. The two composite jobs subscribe to every child's Pushed event
 * and re-raise each push as their own while holding a lock, raising nothing once stopped. Their
 * Stop is idempotent, detaches from each child and stops it. MappedPushJob converts each push of
 * an inner data job with a mapper and drops null results. The QuotePushPayloadFactory methods
 * return null for anything but a good DataResponseV2, which suits them as such mappers.
 */
using System;
using System.Collections.Generic;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore.Protocols;

namespace GalvaRia.QuoteCenter.Data;
internal sealed class CompositeDataPushJob : DataPushJob
{
    private readonly List<DataPushJob> _jobs;
    private bool _stopped;
    private readonly Action? _onStopped;
    private readonly object _gate = new();

    internal CompositeDataPushJob(IEnumerable<DataPushJob> jobs, Action? onStopped = null)
    {
        _onStopped = onStopped;
        _jobs = new List<DataPushJob>(jobs);
        foreach (var job in _jobs)
        {
            job.Pushed += OnPushed;
        }
    }

    private void OnPushed(GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IDataResponse> job, GalvaRia.Interface.QuoteResponse.IDataResponse data)
    {
        // Pushes that are not a DataResponse are dropped.
        if (data is not DataResponse response)
        {
            return;
        }

        // Raising under _gate means Stop cannot set _stopped mid-push, and no push is forwarded
        // once Stop has left its lock.
        lock (_gate)
        {
            if (!_stopped)
            {
                RaisePushedEvent(response);
            }
        }
    }

    public override void Stop()
    {
        List<DataPushJob> jobs;
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            // Children are copied under the lock and stopped outside it, so _gate is not held
            // while child Stop code runs.
            jobs = [.. _jobs];
            _jobs.Clear();
        }

        try
        {
            foreach (var job in jobs)
            {
                job.Pushed -= OnPushed;
                job.Stop();
            }
        }
        finally
        {
            // This runs the callback and the base Stop even if detaching or stopping a child
            // throws.
            _onStopped?.Invoke();
            base.Stop();
        }
    }
}

internal sealed class CompositeRealtimePushJob : GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData>
{
    private readonly List<GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData>> _jobs;
    private bool _stopped;
    public event GalvaRia.Interface.QuoteResponse.PushedEventHandler<GalvaRia.Interface.QuoteResponse.IRealTimePushData>? Pushed;
    private readonly object _gate = new();

    internal CompositeRealtimePushJob(IEnumerable<GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData>> jobs)
    {
        _jobs = [.. jobs];
        try
        {
            foreach (var job in _jobs)
            {
                job.Pushed += OnPushed;
            }
        }
        catch
        {
            // If a subscription fails, Stop detaches and stops every wrapped job before the
            // exception is rethrown.
            Stop();
            throw;
        }
    }

    private void OnPushed(GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData> job, GalvaRia.Interface.QuoteResponse.IRealTimePushData data)
    {
        lock (_gate)
        {
            if (!_stopped)
            {
                Pushed?.Invoke(this, data);
            }
        }
    }

    public void Stop()
    {
        List<GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IRealTimePushData>> jobs;
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            jobs = [.. _jobs];
            _jobs.Clear();
            // Clearing Pushed drops all outside subscribers, so a late child push reaches no one.
            Pushed = null;
        }

        foreach (var job in jobs)
        {
            job.Pushed -= OnPushed;
            job.Stop();
        }
    }
}

internal sealed class MappedPushJob<TPushData> : GalvaRia.Interface.QuoteResponse.IPushJob<TPushData>
    where TPushData : class
{
    private readonly GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IDataResponse> _innerJob;
    private readonly Func<GalvaRia.Interface.QuoteResponse.IDataResponse, TPushData?> _mapper;

    public event GalvaRia.Interface.QuoteResponse.PushedEventHandler<TPushData>? Pushed;

    public MappedPushJob(
        GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IDataResponse> innerJob,
        Func<GalvaRia.Interface.QuoteResponse.IDataResponse, TPushData?> mapper)
    {
        _innerJob = innerJob;
        _mapper = mapper;
        _innerJob.Pushed += OnInnerPushed;
    }

    private void OnInnerPushed(GalvaRia.Interface.QuoteResponse.IPushJob<GalvaRia.Interface.QuoteResponse.IDataResponse> pushJob, GalvaRia.Interface.QuoteResponse.IDataResponse data)
    {
        // The mapper runs for every inner push, and a null result means nothing is raised.
        TPushData? mapped = _mapper(data);
        if (mapped is not null)
        {
            Pushed?.Invoke(this, mapped);
        }
    }

    public void Stop()
    {
        // Detaches before stopping the inner job, so pushes the inner job raises while stopping
        // are not mapped; subscribers are cleared last.
        _innerJob.Pushed -= OnInnerPushed;
        _innerJob.Stop();
        Pushed = null;
    }
}

internal static class QuotePushPayloadFactory
{
    /// <summary>
    /// Each factory returns null when the response is not a DataResponseV2 or is marked bad.
    /// </summary>
    public static GalvaRia.Interface.QuoteResponse.IRealTimePushData? CreateRealtimePushData(
        GalvaRia.Interface.QuoteResponse.IDataResponse response,
        ICollection<QuoteField>? fields = null)
        => response is DataResponseV2 { IsBad: false } v2
            ? new GenericSubscribePushData(v2, fields)
            : null;

    public static GalvaRia.Interface.QuoteResponse.IHistoryTradeReplyData? CreateTradeHistoryPushData(
        GalvaRia.Interface.QuoteResponse.IDataResponse response)
        => response is DataResponseV2 { IsBad: false } v2
            ? new TradeHistoryReplyData(v2)
            : null;

    public static GalvaRia.Interface.QuoteResponse.ITrendPushData? CreateTrendPushData(
        GalvaRia.Interface.QuoteResponse.IDataResponse response)
        => response is DataResponseV2 { IsBad: false } v2
            ? new TrendPushDataV2(v2, null)
            : null;
}

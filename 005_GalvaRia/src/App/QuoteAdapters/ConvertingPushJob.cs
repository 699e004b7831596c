/*
 * Wraps a push job that emits raw IDataResponse objects and re-raises each push as a typed value
 * made by a selector, dropping pushes the selector maps to null. The constructor subscribes to the
 * inner job, and Stop detaches, stops it and clears the outer handlers. ReplyDataFactory turns a
 * DataResponseV2 into real-time, trade-history or trend reply objects.
 */
namespace App.QuoteAdapters
{
    using System;
    using System.Collections.Generic;
    using GalvaRia.Interface.QuoteResponse;
    using GalvaRia.Model;
    using GalvaRia.QuoteCenter.Protocols;
    using GalvaRia.QuoteCenter.ReplyData;
    sealed class ConvertingPushJob<T> : IPushJob<T> where T: class
    {
        readonly IPushJob<IDataResponse> _job;
        readonly Func<IDataResponse, T> _selector;
        PushedEventHandler<T> _pushed;
        public event PushedEventHandler<T> Pushed
        {
            add
            {
                // Handlers are added without a lock. The current delegate is combined with the new
                // one and swapped in by CompareExchange only if _pushed still holds the snapshot.
                // If another thread changed it in between, the returned value differs and the loop
                // retries from it.
                PushedEventHandler<T> thread_safe, snapshot;
                thread_safe = _pushed;
                do
                {
                    snapshot = thread_safe;
                    PushedEventHandler<T> new_ = (PushedEventHandler<T>)Delegate.Combine(snapshot, value);
                    thread_safe = System.Threading.Interlocked.CompareExchange<PushedEventHandler<T>>(ref _pushed, new_ ,snapshot);
                } while ((object)(thread_safe) != (object)(snapshot));
            }
            remove
            {
                // Removal uses the same compare-and-retry loop, so concurrent add and remove calls
                // do not overwrite each other's change.
                PushedEventHandler<T> thread_safe, snapshot;
                thread_safe = _pushed;
                do
                {
                    snapshot = thread_safe;
                    PushedEventHandler<T> new_ = (PushedEventHandler<T>)Delegate.Remove(snapshot, value);
                    thread_safe = System.Threading.Interlocked.CompareExchange<PushedEventHandler<T>>(ref _pushed, new_ ,snapshot);
                } while ((object)(thread_safe) != (object)(snapshot));
            }
        }

        public ConvertingPushJob(IPushJob<IDataResponse> job, Func<IDataResponse,T> selector)
        {
            _job = job;
            _selector = selector;
            _job.Pushed += this.OnInnerPushed;
        }
        void OnInnerPushed(IPushJob<IDataResponse> job, IDataResponse response)
        {
            // The selector runs once per inner push. A null result is not forwarded, and the outer
            // event names this wrapper, not the inner job, as sender.
            T converted = _selector(response);
            if (converted is not null)
            {
                _pushed?.Invoke(this, converted);
            }
        }
        public void Stop()
        {
            // Detaching before stopping keeps later inner pushes from reaching the selector.
            // Clearing _pushed afterwards drops every outer subscriber.
            _job.Pushed -= this.OnInnerPushed;
            ((IPushJob)_job).Stop();
            _pushed = null;
        }
    }
    static class ReplyDataFactory
    {
        public static IRealTimePushData CreateRealTimePushData(IDataResponse response, ICollection<QuoteField> fields = null)
        {
            // Each factory method accepts only a DataResponseV2 whose IsBad is false and returns
            // null for anything else; used as a ConvertingPushJob selector, that null means a
            // dropped push.
            DataResponseV2 dataResponse = response as DataResponseV2;
            if (dataResponse is not null && !dataResponse.IsBad)
            {
                return new GenericSubscribePushData(dataResponse, fields);
            }
            return null;
        }
        public static IHistoryTradeReplyData CreateHistoryTradeReply(IDataResponse response)
        {
            DataResponseV2 dataResponse = response as DataResponseV2;
            if (dataResponse is not null && !dataResponse.IsBad)
            {
                return new TradeHistoryReplyData(dataResponse);
            }
            return null;
        }
        public static ITrendPushData CreateTrendPushData(IDataResponse response)
        {
            DataResponseV2 dataResponse = response as DataResponseV2;
            if (dataResponse is not null && !dataResponse.IsBad)
            {
                return new TrendPushDataV2(dataResponse, null);
            }
            return null;
        }
    }
}

/*
 * Groups push jobs by the shared key of their subscription's push key and keeps a per-key cache of
 * job lists handed out for incoming responses. It also keeps server subscriptions and a list of
 * reset keys. AddJob and RemoveJob drop the key's cache entry, so the next GetJobsFor builds a
 * fresh copy. MergeSubscriptions folds the parameters of every job under a key into one
 * subscription. Only GetJobsFor and HasJobs lock SyncRoot themselves; the other members take no
 * lock of their own, and SyncRoot is exposed to callers.
 */
using GalvaRia.QuoteCore.Protocols;

namespace App.Core;

internal sealed class PushJobRegistry<TJob> where TJob : ProtocolPushJob
{
    private readonly object _syncRoot = new ();
    private readonly Dictionary<string, DataSubscription> _serverSubscriptions = new Dictionary<string, DataSubscription>();
    private readonly List<string> _resetKeys = new List<string>();
    private readonly Dictionary<string, List<TJob>> _jobs = new Dictionary<string, List<TJob>>();
    /// <summary>
    /// Holds copies of the lists in _jobs, so a list already returned doesn't change when jobs are
    /// added or removed later.
    /// </summary>
    private readonly Dictionary<string, List<TJob>> _jobCache = new Dictionary<string, List<TJob>>();

    internal object SyncRoot => _syncRoot;

    internal string DescribeAll()
    {
        var description = string.Empty;
        foreach (var entry in _jobs)
        {
            var subscriptions = string.Join(ProtocolResources.StringDecoder.GetString312(), entry.Value.Select(c => c.Subscription.SubscriptionString));
            var line = $"{ProtocolResources.StringDecoder.GetString313()}{entry.Key}{ProtocolResources.StringDecoder.GetString314()}{subscriptions}{ProtocolResources.StringDecoder.GetString315()}";
            description += line;
        }
        return description;
    }

    internal void AddJob(ProtocolPushJob job)
    {
        var key = job.Subscription.PushKey.SharedKey;
        // A key's list is created on first use; the same job added twice appears twice.
        if (!_jobs.ContainsKey(key))
            _jobs.Add(key, new List<TJob>());
        _jobs[key].Add((TJob)job);
        _jobCache.Remove(key);
    }

    internal bool RemoveJob(ProtocolPushJob job)
    {
        var key = job.Subscription.PushKey.SharedKey;
        // Returns true when nothing is registered under the key. Otherwise it removes the job,
        // drops the cache entry and returns false, whether or not the job was in the list.
        if (!_jobs.TryGetValue(key, out var jobs) || jobs.Count == 0)
            return true;
        jobs.Remove((TJob)job);
        _jobCache.Remove(key);
        return false;
    }

    internal List<TJob> GetJobsFor(DataResponse response)
    {
        lock (_syncRoot)
        {
            var key = response.PushKey.SharedKey;
            if (string.IsNullOrEmpty(key))
                return new List<TJob>();
            if (_jobCache.TryGetValue(key, out var cached))
                return cached;
            var jobs = FindJobs(key);
            // An empty list is cached even for an unknown key, so repeated responses skip the
            // lookup until AddJob or RemoveJob clears that key. Every caller for a key receives
            // the same list instance.
            cached = jobs == null || jobs.Count == 0 ? new List<TJob>() : new List<TJob>(jobs);
            _jobCache[key] = cached;
            return cached;
        }
    }

    internal List<ProtocolPushJob> AllJobs()
    {
        var result = new List<ProtocolPushJob>();
        var jobLists = _jobs.Select(c => c.Value);
        foreach (var jobs in jobLists)
            result.AddRange(jobs);
        return result;
    }

    internal bool HasJobs(string key)
    {
        lock (_syncRoot)
        {
            // For a missing or empty key, FindJobs yields null, so the comparison becomes null >
            // 0, which is false.
            return FindJobs(key)?.Count > 0;
        }
    }

    internal DataSubscription MergeSubscriptions<TSubscription>(DataSubscription subscription, DataSubscription serverSubscription) where TSubscription : DataSubscription, new()
    {
        var jobs = FindJobs(subscription.PushKey.SharedKey);
        // With no jobs under the key, the server subscription, if there is one, is returned in
        // place of the given one after one parameter is set to a decoded value. If its other
        // parameter matches a decoded value, its key is taken off the reset list.
        if (jobs == null || jobs.Count == 0)
        {
            if (serverSubscription != null)
            {
                serverSubscription.ParameterDictionary[ProtocolResources.StringDecoder.GetString209()] = ProtocolResources.StringDecoder.GetString210();
                if (serverSubscription.ParameterDictionary[ProtocolResources.StringDecoder.GetString40()] == ProtocolResources.StringDecoder.GetString316())
                    _resetKeys.Remove(serverSubscription.PushKey.SharedKey);
                return serverSubscription;
            }
            subscription.ParameterDictionary[ProtocolResources.StringDecoder.GetString209()] = ProtocolResources.StringDecoder.GetString210();
            return subscription;
        }
        // Otherwise a new TSubscription is built that carries only the subscription string; merged
        // refers to that same object.
        var created = new TSubscription
        {
            SubscriptionString = subscription.SubscriptionString
        };
        var merged = created;
        foreach (var counter in subscription.PushKey.CounterDictionary)
        {
            // For each counter key, the comma-separated values of that parameter are unioned
            // across all jobs, so duplicates collapse. For example, "a,b" and "b,c" yield a, b and
            // c, joined with a decoded separator. A parameter that no job has stays unset.
            var values = new HashSet<string>();
            foreach (var job in jobs)
            {
                if (!job.Subscription.ParameterDictionary.TryGetValue(counter.Key, out var parameter))
                    continue;
                var parts = parameter.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                values.UnionWith(parts);
            }
            if (values.Count > 0)
                merged.ParameterDictionary[counter.Key] = string.Join(ProtocolResources.StringDecoder.GetString69(), values.ToArray());
        }
        if (merged.UsesActionMerge)
        {
            if (merged.IsSharedPushSubscription)
            {
                // The first merge of a shared push subscription whose request id matches the
                // decoded value gets one marker and records its key in _resetKeys. Later merges
                // for that key, or merges with other request ids, get a different marker.
                if (merged.RequestId == ProtocolResources.StringDecoder.GetString316() && !_resetKeys.Contains(merged.PushKey.SharedKey))
                {
                    merged.ParameterDictionary[ProtocolResources.StringDecoder.GetString209()] = ProtocolResources.StringDecoder.GetString211();
                    _resetKeys.Add(merged.PushKey.SharedKey);
                }
                else
                    merged.ParameterDictionary[ProtocolResources.StringDecoder.GetString209()] = ProtocolResources.StringDecoder.GetString317();
            }
            else
                merged.ParameterDictionary[ProtocolResources.StringDecoder.GetString209()] = jobs.Count == 0 ? ProtocolResources.StringDecoder.GetString210() : ProtocolResources.StringDecoder.GetString211();
        }
        return merged;
    }

    internal DataSubscription FindSubscription(string key)
    {
        return _serverSubscriptions.TryGetValue(key, out var subscription) ? subscription : null;
    }

    internal void StoreSubscription(DataSubscription subscription)
    {
        _serverSubscriptions[subscription.PushKey.SharedKey] = subscription;
    }

    internal (int ServerPushSubscriptionCount, int ResetSubscriptionCount) ClearAll()
    {
        var serverCount = _serverSubscriptions.Count;
        var resetCount = _resetKeys.Count;
        _serverSubscriptions.Clear();
        _resetKeys.Clear();
        // Jobs stay registered; only the cache is emptied, so GetJobsFor rebuilds its copies. The
        // returned counts are taken before the clearing.
        _jobCache.Clear();
        return (serverCount, resetCount);
    }

    private List<TJob> FindJobs(string key)
    {
        return string.IsNullOrEmpty(key) ? null : _jobs.GetValueOrDefault(key);
    }
}

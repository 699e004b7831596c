/*
 * Registry of push subscriptions, keyed by each subscription's PushKey.SharedKey. AddPushJob and
 * RemovePushJob change the live job lists and invalidate that key's cached snapshot. FindPushJobs
 * rebuilds the snapshot under the lock and reuses it. MergeSubscription combines the parameters of
 * every job sharing a key into one server request and marks it add, change or delete. Server
 * subscriptions and "1700" watch keys mirror the server side and are cleared together by
 * ClearMirroredServerState, which leaves the push jobs in place. SyncRoot exposes the lock that
 * FindPushJobs and HasPushJobs take.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.QuoteCore.Protocols
{
    internal sealed class ProtocolSubscriptionRegistry<DataPushJobT>
        where DataPushJobT : ProtocolPushJob
    {
        private readonly object _lock = new();
        private readonly Dictionary<string, DataSubscription> _serverSubscriptions = new();
        private readonly List<string> _watchSubscriptionSharedKeys = new();
        /// <summary>
        /// Live job lists per shared key. AddPushJob and RemovePushJob change them, so they are
        /// never handed out directly.
        /// </summary>
        private readonly Dictionary<string, List<DataPushJobT>> _activePushJobs = new();
        /// <summary>
        /// Copies of the job lists handed to FindPushJobs callers. A key's entry is dropped
        /// whenever its live list changes.
        /// </summary>
        private readonly Dictionary<string, List<DataPushJobT>> _activePushJobSnapshots = new();

        internal object SyncRoot => this._lock;

        /// <summary>
        /// Builds one text block per shared key, listing each job's subscription string.
        /// </summary>
        internal string GetStatusSnapshot()
        {
            string result = string.Empty;

            foreach (var kvItem in this._activePushJobs)
            {
                string pushJobStatusList = string.Join(",\n", kvItem.Value.Select((DataPushJobT pushJob) => pushJob.Subscription.SubscriptionString));
                string instanceStatusString = $"Instance : {kvItem.Key}\n{{\n{pushJobStatusList}\n}}\n";
                result += instanceStatusString;
            }

            return result;
        }

        /// <summary>
        /// Creates the key's list on first use. This method does not take the lock itself.
        /// </summary>
        internal void AddPushJob(ProtocolPushJob pushJob)
        {
            string key = pushJob.Subscription.PushKey.SharedKey;
            if (!this._activePushJobs.ContainsKey(key))
            {
                this._activePushJobs.Add(key, new List<DataPushJobT>());
            }

            this._activePushJobs[key].Add((DataPushJobT)pushJob);
            this._activePushJobSnapshots.Remove(key);
        }

        /// <summary>
        /// Returns true when the key has no jobs to remove. Otherwise it removes the job and
        /// returns false, even if the list is now empty.
        /// </summary>
        internal bool RemovePushJob(ProtocolPushJob pushJob)
        {
            string key = pushJob.Subscription.PushKey.SharedKey;
            if (!this._activePushJobs.TryGetValue(key, out var jobs) || jobs.Count == 0)
            {
                return true;
            }

            jobs.Remove((DataPushJobT)pushJob);
            this._activePushJobSnapshots.Remove(key);
            return false;
        }

        internal List<DataPushJobT> FindPushJobs(DataResponse response)
        {
            lock (this._lock)
            {
                string key = response.PushKey.SharedKey;
                if (string.IsNullOrEmpty(key))
                {
                    return new List<DataPushJobT>();
                }

                // The cached snapshot is shared between callers and must not be modified.
                if (this._activePushJobSnapshots.TryGetValue(key, out var snapshot))
                {
                    return snapshot;
                }

                var jobs = FindPushJobsCore(key);
                // Copies the live list, so later adds and removes do not change a snapshot already
                // returned.
                snapshot = jobs == null || jobs.Count == 0
                    ? new List<DataPushJobT>()
                    : new List<DataPushJobT>(jobs);
                this._activePushJobSnapshots[key] = snapshot;
                return snapshot;
            }
        }

        internal List<ProtocolPushJob> GetAllPushJobs()
        {
            var result = new List<ProtocolPushJob>();
            foreach (var jobs in this._activePushJobs.Select(kv => kv.Value))
            {
                result.AddRange(jobs);
            }

            return result;
        }

        internal bool HasPushJobs(string sharedKey)
        {
            lock (this._lock)
            {
                return FindPushJobsCore(sharedKey)?.Count > 0;
            }
        }

        /// <summary>
        /// When no jobs remain for the key, it returns the server subscription (or the user's, if
        /// there is none) with action set to delete, and drops a "1700" watch key. Otherwise it
        /// takes the union of each counter parameter's comma-separated values over all jobs.
        /// Example: "A,B" and "B,C" merge to A, B and C, in set enumeration order.
        /// </summary>
        internal DataSubscription MergeSubscription<DataSubscriptionT>(DataSubscription userSubscription, DataSubscription serverSubscription)
            where DataSubscriptionT : DataSubscription, new()
        {
            var pushJobs = FindPushJobsCore(userSubscription.PushKey.SharedKey);
            if (pushJobs == null || pushJobs.Count == 0)
            {
                if (serverSubscription != null)
                {
                    serverSubscription.ParameterDictionary["action"] = "delete";
                    if (serverSubscription.ParameterDictionary["id"] == "1700")
                    {
                        this._watchSubscriptionSharedKeys.Remove(serverSubscription.PushKey.SharedKey);
                    }

                    return serverSubscription;
                }

                userSubscription.ParameterDictionary["action"] = "delete";
                return userSubscription;
            }

            var result = new DataSubscriptionT
            {
                SubscriptionString = userSubscription.SubscriptionString
            };

            foreach (var kv in userSubscription.PushKey.CounterDictionary)
            {
                var mergedValues = new HashSet<string>();
                foreach (var pushJob in pushJobs)
                {
                    if (pushJob.Subscription.ParameterDictionary.TryGetValue(kv.Key, out var parameterValue))
                    {
                        string[] parts = parameterValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                        mergedValues.UnionWith(parts);
                    }
                }

                if (mergedValues.Count > 0)
                {
                    result.ParameterDictionary[kv.Key] = string.Join(",", mergedValues.ToArray());
                }
            }

            // A shared "1700" subscription sends add the first time its key is seen and change
            // afterwards. Other shared subscriptions send change.
            if (result.UsesActionMerge)
            {
                if (result.IsSharedPushSubscription)
                {
                    if (result.RequestId == "1700" && !this._watchSubscriptionSharedKeys.Contains(result.PushKey.SharedKey))
                    {
                        result.ParameterDictionary["action"] = "add";
                        this._watchSubscriptionSharedKeys.Add(result.PushKey.SharedKey);
                    }
                    else
                    {
                        result.ParameterDictionary["action"] = "change";
                    }
                }
                else
                {
                    // pushJobs is non-empty at this point, so this yields add.
                    result.ParameterDictionary["action"] = pushJobs.Count == 0 ? "delete" : "add";
                }
            }

            return result;
        }

        internal DataSubscription FindServerSubscription(string key)
        {
            return this._serverSubscriptions.TryGetValue(key, out var subscription) ? subscription : null;
        }

        internal void AddServerSubscription(DataSubscription subscription)
        {
            this._serverSubscriptions[subscription.PushKey.SharedKey] = subscription;
        }

        /// <summary>
        /// Returns the counts from before clearing. Active push jobs stay, so they can be merged
        /// and sent again.
        /// </summary>
        internal (int ServerSubscriptionCount, int WatchSubscriptionCount) ClearMirroredServerState()
        {
            int serverCount = this._serverSubscriptions.Count;
            int watchCount = this._watchSubscriptionSharedKeys.Count;
            this._serverSubscriptions.Clear();
            this._watchSubscriptionSharedKeys.Clear();
            this._activePushJobSnapshots.Clear();
            return new(serverCount, watchCount);
        }

        /// <summary>
        /// Null for a null or empty key, or for a key with no list.
        /// </summary>
        private List<DataPushJobT> FindPushJobsCore(string sharedInstanceKey)
        {
            if (string.IsNullOrEmpty(sharedInstanceKey))
            {
                return null;
            }

            this._activePushJobs.TryGetValue(sharedInstanceKey, out var result);
            return result;
        }
    }
}

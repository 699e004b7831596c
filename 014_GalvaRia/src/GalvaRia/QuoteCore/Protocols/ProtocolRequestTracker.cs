/*
 * Keeps the requests still in flight, keyed by InstanceID, so a response can be matched to the
 * request carrying the same ID.
 */
using System.Collections.Concurrent;

namespace GalvaRia.QuoteCore.Protocols
{
    internal sealed class ProtocolRequestTracker
    {
        private readonly ConcurrentDictionary<int, DataRequest> _activeRequests = new();

        internal void Add(DataRequest request)
        {
            // When an ID is already present the first request is kept and this call does nothing.
            this._activeRequests.TryAdd(request.InstanceID, request);
        }

        internal void Remove(DataRequest request)
        {
            this._activeRequests.TryRemove(request.InstanceID, out var _);
        }

        internal DataRequest Find(DataResponse response)
        {
            this._activeRequests.TryGetValue(response.InstanceID, out var request);
            // Null when no active request has the response's InstanceID.
            return request;
        }
    }
}

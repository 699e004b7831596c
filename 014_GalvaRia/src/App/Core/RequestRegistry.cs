/*
 * Tracks in-flight requests by instance id, so a response carrying the same id can be matched back
 * to its request from any thread.
 */
using System.Collections.Concurrent;
using GalvaRia.QuoteCore.Protocols;

namespace App.Core;

internal sealed class RequestRegistry
{
    private readonly ConcurrentDictionary<int, DataRequest> _requests = new ();

    internal void Register(DataRequest request)
    {
        // TryAdd keeps the first request under an id and ignores a duplicate id.
        _requests.TryAdd(request.InstanceID, request);
    }

    internal void Unregister(DataRequest request)
    {
        _requests.TryRemove(request.InstanceID, out _);
    }

    internal DataRequest FindRequest(DataResponse response)
    {
        _requests.TryGetValue(response.InstanceID, out var request);
        return request;
    }
}

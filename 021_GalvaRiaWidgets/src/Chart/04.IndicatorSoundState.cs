/*
 * Picks at most one sound per last-bar time from a stream of JSON object updates and gates its
 * playback. Prepare merges updates into the sound table and returns a Request when a sound is
 * ready. The player later reports back through Complete with that same request. A change of
 * lastTime, Reset or Dispose clears the table and playback state and cancels the outstanding
 * request. All state is guarded by one lock.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Tracks active sound resources across external-indicator snapshots.
/// </summary>
internal sealed class IndicatorSoundState : IDisposable
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keyed by objectId; the second item holds the index parsed from the objectId, not the
    /// update's anchor index, and orders candidates in FindFirstSound.
    /// </summary>
    private readonly Dictionary<string, (string Resource, int AnchorIndex)> _sounds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Ready or Failed allows a new request; Pending and Played hold further requests back until a
    /// reset.
    /// </summary>
    private PlaybackStatus _status = PlaybackStatus.Ready;
    private Request? _pending;
    private string _lastTime = string.Empty;
    private bool _disposed;

    /// <summary>
    /// Applies a validated update and returns a newly ready first sound to play.
    /// </summary>
    internal Request? Prepare(JsonElement updates, int lastIndex, string lastTime, bool isFull)
    {
        lock (_syncRoot)
        {
            if (_disposed)
                return null;
            // A new last-bar time starts over, so the next bar can play a sound again.
            if (_lastTime != lastTime)
            {
                ResetCore();
                _lastTime = lastTime;
            }

            ApplyUpdates(updates, lastIndex, isFull);
            var (objectId, resource) = FindFirstSound();
            // When the best sound changed while a request is still waiting, its token is
            // cancelled. The status stays Pending until Complete is called for it, so this call
            // issues no replacement.
            if (_pending is not null &&
                (_pending.ObjectId != objectId || _pending.Resource != resource))
            {
                _pending.CancelWaiting();
            }
            if (lastTime.Length == 0 || objectId.Length == 0 ||
                _status is PlaybackStatus.Pending or PlaybackStatus.Played)
            {
                return null;
            }

            // Reached only with status Ready or Failed, so a failed play is retried on a later
            // Prepare.
            _pending = new Request(objectId, resource);
            _status = PlaybackStatus.Pending;
            return _pending;
        }
    }

    internal void Complete(Request request, bool played)
    {
        lock (_syncRoot)
        {
            // A request that was replaced or reset since it was issued leaves the status unchanged
            // but is still disposed.
            if (ReferenceEquals(_pending, request))
            {
                _pending = null;
                _status = played ? PlaybackStatus.Played : PlaybackStatus.Failed;
            }
            request.Dispose();
        }
    }

    /// <summary>
    /// Clears snapshot and playback gates whenever the external data stream starts or ends.
    /// </summary>
    internal void Reset()
    {
        lock (_syncRoot)
            ResetCore();
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            _disposed = true;
            ResetCore();
        }
    }

    private void ResetCore()
    {
        _pending?.CancelWaiting();
        _pending?.Dispose();
        _pending = null;
        _status = PlaybackStatus.Ready;
        _lastTime = string.Empty;
        _sounds.Clear();
    }

    private void ApplyUpdates(JsonElement updates, int lastIndex, bool isFull)
    {
        // A full snapshot drops earlier sounds even when updates is not an array.
        if (isFull) _sounds.Clear();
        if (updates.ValueKind != JsonValueKind.Array) return;
        foreach (var update in updates.EnumerateArray())
        {
            if (update.ValueKind != JsonValueKind.Object ||
                !update.TryGetProperty("objectId", out var object_) ||
                object_.ValueKind != JsonValueKind.String ||
                !update.TryGetProperty("op", out var operation) ||
                operation.ValueKind != JsonValueKind.String)
            {
                continue;
            }

            var id = object_.GetString()!;
            if (id.Length == 0)
                continue;
            if (operation.GetString() == "delete")
            {
                _sounds.Remove(id);
                continue;
            }

            if (operation.GetString() != "upsert")
                continue;
            // The entry is dropped before validation, so an upsert that no longer qualifies
            // removes the sound. This happens with another type, an anchor other than lastIndex,
            // an invalid resource, or lastIndex below 0.
            _sounds.Remove(id);
            if (lastIndex < 0 ||
                !update.TryGetProperty("type", out var type) ||
                type.ValueKind != JsonValueKind.String ||
                type.GetString() != "sound" ||
                !update.TryGetProperty("anchorIndex", out var anchor) ||
                anchor.ValueKind != JsonValueKind.Number ||
                !anchor.TryGetInt32(out var anchorIndex) ||
                anchorIndex != lastIndex ||
                !update.TryGetProperty("resource", out var resource) ||
                resource.ValueKind != JsonValueKind.String ||
                !IndicatorMediaResource.IsFileName(resource.GetString() ?? string.Empty))
            {
                continue;
            }

            // Example: objectId "s:12:a" yields 12; an id without two colons, or with a
            // non-integer middle part, gets int.MaxValue and sorts last.
            var slotSeparator = id.IndexOf(':');
            var indexSeparator = slotSeparator < 0 ? -1 : id.IndexOf(':', slotSeparator + 1);
            var sourceIndex = slotSeparator >= 0 &&
                              indexSeparator > slotSeparator &&
                              int.TryParse(
                                  id.AsSpan(slotSeparator + 1, indexSeparator - slotSeparator - 1),
                                  out var parsedIndex)
                ? parsedIndex
                : int.MaxValue;
            _sounds[id] = (resource.GetString()!, sourceIndex);
        }
    }

    /// <summary>
    /// Picks the entry with the smallest parsed index, breaking ties by ordinal objectId order, and
    /// returns empty strings when the table is empty. Example: index 1 beats index 2, and at equal
    /// index "a:1:x" beats "b:1:x".
    /// </summary>
    private (string ObjectId, string Resource) FindFirstSound()
    {
        var selected = string.Empty;
        var resource = string.Empty;
        var selectedSourceIndex = int.MaxValue;
        foreach (var (objectId, sound) in _sounds)
        {
            if (selected.Length != 0 &&
                (sound.AnchorIndex > selectedSourceIndex ||
                 (sound.AnchorIndex == selectedSourceIndex &&
                  StringComparer.Ordinal.Compare(objectId, selected) >= 0)))
            {
                continue;
            }
            selected = objectId;
            resource = sound.Resource;
            selectedSourceIndex = sound.AnchorIndex;
        }
        return (selected, resource);
    }

    private enum PlaybackStatus
    {
        Ready,
        Pending,
        Played,
        Failed
    }

    internal sealed class Request : IDisposable
    {
        private readonly CancellationTokenSource _waiting = new();

        internal Request(string objectId, string resource)
        {
            ObjectId = objectId;
            Resource = resource;
            WaitingCancellation = _waiting.Token;
        }

        internal string ObjectId { get; }
        internal string Resource { get; }
        internal CancellationToken WaitingCancellation { get; }
        internal void CancelWaiting() => _waiting.Cancel();
        public void Dispose() => _waiting.Dispose();
    }
}

/*
 * Sends one queued draw-line mutation to the cloud and records the result. Under _gate it checks
 * the generation and takes a snapshot of the tracked line state and device id, then makes every
 * network call outside the lock. A delete calls DeleteAsync only when a cloud id is known. An add
 * or update first gets an id through TakeIdAsync when none is known, then uploads the line and
 * reads back its version. Each success ends in CompleteOutboxItem with the measured timings, and
 * failures surface as exceptions.
 */
using System.Diagnostics;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Business.Chart.DrawingSync;

public sealed partial class DrawLineCloudSyncService : IDrawLineCloudSyncService, IDisposable
{
    internal enum RetryProfile
    {
        Standard,
        MetadataConvergence,
        LockContention,
        Throttled
    }

    private async Task ExecuteOutboxItemAsync(
        DrawLineSyncOutboxItem item,
        long generation,
        CancellationToken cancellationToken)
    {
        long? lineId = item.CloudLineId;
        DrawLineSyncLineState? current;
        string? deviceId;
        // The generation check and the reads happen together under the lock, so a stale generation
        // is rejected before any request. The cloud id falls back from the item to the tracked
        // line state.
        lock (_gate)
        {
            EnsureGenerationLocked(generation);
            _state!.Lines.TryGetValue(item.LocalId, out current);
            lineId ??= current?.CloudLineId;
            deviceId = _deviceId;
        }

        // A line that is not tracked, or has no stored version, gives an empty expected version,
        // which an update later sends as "-1".
        string expectedVersion = current?.Version ?? string.Empty;
        string lineXml = item.LineXmlData;
        string version = expectedVersion;
        long takeIdElapsedMs = 0;
        long requestElapsedMs = 0;

        if (item.Kind == DrawLineCloudMutationKind.Delete)
        {
            // A delete with no cloud id on either the item or the state sends no request and still
            // completes the item, keeping the expected version.
            if (lineId.HasValue)
            {
                Stopwatch requestStopwatch = Stopwatch.StartNew();
                bool deleteSucceeded =
                    await _client.DeleteAsync(
                            item.Scope.Market,
                            item.Scope.Code,
                            deviceId,
                            item.Scope,
                            new[] { lineId.Value },
                            cancellationToken)
                        .ConfigureAwait(false);
                requestStopwatch.Stop();
                requestElapsedMs = requestStopwatch.ElapsedMilliseconds;
                if (!deleteSucceeded)
                    throw new InvalidOperationException("draw-line delete returned false");
            }
        }
        else
        {
            // A non-add mutation with no known cloud id is sent as an add, because the cloud has
            // no line to update.
            bool isAdd = item.Kind == DrawLineCloudMutationKind.Add || !lineId.HasValue;
            if (!lineId.HasValue)
            {
                Stopwatch takeIdStopwatch = Stopwatch.StartNew();
                long takenId = await TakeIdAsync(generation, cancellationToken).ConfigureAwait(false);
                lineId = takenId;
                takeIdStopwatch.Stop();
                takeIdElapsedMs = takeIdStopwatch.ElapsedMilliseconds;
                // The new id is recorded through ReserveCloudLineId and on the item before the
                // upload, so a retry after a failed upload reads it back at the top instead of
                // taking another id.
                ReserveCloudLineId(item, generation, lineId.Value);
                item.CloudLineId = lineId;
            }

            // The XML is rewritten with the final id, and this rewritten text is what
            // CompleteOutboxItem receives.
            lineXml = NormalizeLineXml(lineXml, lineId.Value);
            // Only adds set Source to 1. An add sends no version, while an update sends the
            // expected version, or "-1" when that is blank.
            DrawLineCloudClient.UploadLine uploadLine = new DrawLineCloudClient.UploadLine
            {
                LineId = lineId.Value,
                Period = item.Scope.Period,
                Page = item.Scope.Page,
                LineType = item.LineType,
                Source = isAdd ? 1 : null,
                Version = isAdd
                    ? null
                    : string.IsNullOrWhiteSpace(expectedVersion) ? "-1" : expectedVersion,
                LineXmlData = lineXml
            };

            Stopwatch requestStopwatch = Stopwatch.StartNew();
            IReadOnlyDictionary<long, string> versions;
            if (isAdd)
            {
                versions = await _client.AddAsync(
                        item.Scope.Market,
                        item.Scope.Code,
                        deviceId,
                        new[] { uploadLine },
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                versions = await _client.UpdateAsync(
                        item.Scope.Market,
                        item.Scope.Code,
                        deviceId,
                        new[] { uploadLine },
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            requestStopwatch.Stop();
            requestElapsedMs = requestStopwatch.ElapsedMilliseconds;
            // The response is keyed by cloud id, and a missing entry for this line throws before
            // the item is completed.
            if (!versions.TryGetValue(lineId.Value, out version!))
                throw new InvalidOperationException("draw-line upload response missed line version");
        }

        // When no id was taken, takeIdElapsedMs stays 0. When a delete sends no request,
        // requestElapsedMs also stays 0.
        CompleteOutboxItem(
            item,
            generation,
            lineId,
            version,
            lineXml,
            takeIdElapsedMs,
            requestElapsedMs,
            "http-ack");
    }
}

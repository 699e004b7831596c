/*
 * Fetches the remote indicator catalog after local square subscription changes and accepts it only
 * once it reflects all of them. Under `_gate` it snapshots the account, the change-version counter
 * and the pending changes. It then retries the remote query with growing delays. A result is
 * dropped as `Failed` if the change version moved during the query, so a newer change is never
 * overwritten by a stale catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;

namespace GalvaRia.Widgets.Chart
{
    public sealed partial class IndicatorCatalogService : IIndicatorCatalogService, IDisposable
    {
        private async Task<(CloudIndicatorCatalogQueryResult result, long snapshotVersion)> QueryRemoteItemsAfterSquareChangesAsync(long accountVersion, CancellationToken cancellationToken)
        {
            long snapshotVersion;
            KeyValuePair<string, SquareSubscriptionChange>[] pendingChanges;
            // Reading the version and the pending changes under one lock keeps the snapshot
            // consistent: these changes belong to exactly `snapshotVersion`.
            lock (_gate)
            {
                EnsureCurrentAccount(accountVersion);
                snapshotVersion = _squareChangeVersion;
                pendingChanges = _pendingSquareChanges.ToArray();
            }

            // Each retry waits `attempt` seconds first, so the second try waits 1s and the third
            // waits 2s; the account is rechecked after each wait.
            for (int attempt = 0; attempt < CloudSyncRequestAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                EnsureCurrentAccount(accountVersion);
                if (attempt > 0)
                {
                    await _delaySyncRetry(TimeSpan.FromSeconds(attempt), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                    cancellationToken.ThrowIfCancellationRequested();
                    EnsureCurrentAccount(accountVersion);
                }

                lock (_gate)
                {
                    // A new square change since the snapshot makes this pass stale, so it gives up
                    // instead of querying.
                    if (snapshotVersion != _squareChangeVersion)
                    {
                        return (result: CloudIndicatorCatalogQueryResult.Failed, snapshotVersion: snapshotVersion);
                    }
                }

                CloudIndicatorCatalogQueryResult result;
                try
                {
                    result = await QueryRemoteItemsAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested && IsTransientCloudSyncFailure(ex))
                {
                    // Transient failures are retried; on attempt index 2 the exception propagates
                    // instead. Cancellation and non-transient errors are never caught here.
                    if (attempt == 2)
                    {
                        throw;
                    }

                    continue;
                }

                EnsureCurrentAccount(accountVersion);
                lock (_gate)
                {
                    // The version is checked again because changes may have arrived while the
                    // query was awaited.
                    if (snapshotVersion != _squareChangeVersion)
                    {
                        return (result: CloudIndicatorCatalogQueryResult.Failed, snapshotVersion: snapshotVersion);
                    }
                }

                // A forbidden status returns at once with `Items` cleared, skipping the
                // pending-change check.
                if (result.StatusCode == CloudIndicatorForbiddenStatusCode)
                {
                    result = result with { Items = null };
                    return (result: result, snapshotVersion: snapshotVersion);
                }

                // Null items cannot be checked against the changes, so they are returned as-is.
                if (result.Items == null || pendingChanges.All(change => IsSquareChangeReflected(result, change)))
                {
                    return (result: result, snapshotVersion: snapshotVersion);
                }
            }

            // Every attempt returned a catalog missing some pending change; `Failed` leaves the
            // current catalog in place.
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 广场订阅状态尚未反映到可用目录，保留当前目录: attempts={CloudSyncRequestAttempts}, changes={pendingChanges.Length}");
            return (result: CloudIndicatorCatalogQueryResult.Failed, snapshotVersion: snapshotVersion);
        }
    }
}

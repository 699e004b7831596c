/*
 * Runs option metadata prewarming at most once at a time and shares the resulting task across
 * callers. Under a lock, PrewarmAsync returns the stored task unless it faulted or was canceled;
 * otherwise it starts a new run tagged with an incremented version. A run loads the option kind
 * list and the option catalog concurrently; on failure it logs and clears the stored task only if
 * no newer run has replaced it, so the next call retries. A successful task stays stored, so later
 * calls return it at once.
 */
using GalvaRia.Logging;
using GalvaRia.ServiceBase.SecurityData;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalvaRia.Business.Options
{
    public static class OptionTMetadataPrewarmCoordinator
    {
        private static readonly object PrewarmLock = new();
        private static Task? _prewarmTask;
        private static int _prewarmVersion;

        public static Task PrewarmAsync(OptionTMetadataPrewarmReason reason)
        {
            lock (PrewarmLock)
            {
                // The lock makes the check and the assignment one step, so concurrent callers get
                // the same task.
                if (_prewarmTask is { IsFaulted: false, IsCanceled: false })
                {
                    return _prewarmTask;
                }

                int version = ++_prewarmVersion;
                _prewarmTask = PrewarmCoreAsync(reason, version);
                return _prewarmTask;
            }
        }

        public static async Task PrewarmAndSaveStockLinkCacheAsync(CancellationToken cancellationToken)
        {
            // Awaits the shared task, so the token cannot cancel the prewarm itself; it is checked
            // only before saving.
            await PrewarmAsync(OptionTMetadataPrewarmReason.DelayedPostLogin).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            await OptionSecurityCatalog.SaveLatestServerStockLinkCacheAsync(cancellationToken).ConfigureAwait(false);
        }

        private static async Task PrewarmCoreAsync(OptionTMetadataPrewarmReason reason, int version)
        {
            try
            {
                // Yield first so the task is stored before any failure can clear it.
                await Task.Yield();
                Task<List<OptionKind>> optionKindTask = OptionKindClass.Getinstance().GetOptionKindList();
                Task prewarmTask = OptionSecurityCatalog.PrewarmAsync();
                // Both loads run concurrently; a failure in either reaches the catch below.
                await Task.WhenAll(optionKindTask, prewarmTask).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[OptionTMetadataPrewarm] failed. reason={reason}, ex={ex}");
                lock (PrewarmLock)
                {
                    // An older run must not clear a task started by a newer call.
                    if (version == _prewarmVersion)
                    {
                        _prewarmTask = null;
                    }
                }
            }
        }
    }
}

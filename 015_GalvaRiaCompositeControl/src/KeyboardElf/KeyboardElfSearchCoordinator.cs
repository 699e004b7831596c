/*
 * Runs the keyboard elf searches for one popup, keeps the latest merged keyword results, and turns
 * them into view states passed to a caller-supplied applyUpdate callback. Each QueueSearchAsync
 * call cancels the previous one and takes a new version number. Its results are applied only if
 * its token was not cancelled and no newer call has started. A blank keyword loads history from
 * the local provider. Otherwise the local and server searches run together, each failure becomes
 * an empty list, and the results are merged and deduplicated. The stored results let
 * HasReusableResults and BuildCurrentSearchState rebuild the view without searching again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS1591
namespace GalvaRia.CompositeControl.KeyboardElf
{
    /// <summary>
    /// ResetSelectedItemKey is true only for the history update that a blank keyword produces.
    /// </summary>
    internal readonly record struct KeyboardElfSearchUpdate(
        KeyboardElfViewState ViewState,
        bool ResetSelectedItemKey);

    internal sealed class KeyboardElfSearchCoordinator : IDisposable
    {
        private const int HistoryCount = 12;
        /// <summary>
        /// Request size for each provider; with both providers up to 80 items can come back, which
        /// DeduplicateCount then caps.
        /// </summary>
        private const int SearchCount = 40;
        private const int DeduplicateCount = 80;
        private readonly List<KeyboardElfItem> _searchItems = new List<KeyboardElfItem>();
        private IKeyboardElfDataProvider _dataProvider;
        private IServerKeyboardElfDataProvider _serverDataProvider;
        private CancellationTokenSource _searchCts;
        /// <summary>
        /// Raised on each QueueSearchAsync call that is not a repeat; a call whose number is no
        /// longer current discards its results.
        /// </summary>
        private int _searchVersion;
        /// <summary>
        /// Trimmed keyword of the search that is still running, used to ignore repeat requests for
        /// it; empty when no search is running.
        /// </summary>
        private string _inFlightKeyword = string.Empty;

        public string CurrentKeyword { get; private set; } = string.Empty;

        public KeyboardElfTabKind? PreferredSearchTab { get; set; }

        /// <summary>
        /// ServerOnly leaves the local provider out of keyword searches; history still comes from
        /// it.
        /// </summary>
        public GalvaRia.Interface.Selection.KeyboardElfSearchSourceMode SourceMode { get; set; }

        public bool HasReusableResults(string normalizedKeyword)
        {
            // Matches the trimmed keyword ignoring case and needs at least one stored item, so an
            // empty result set is searched again.
            return !string.IsNullOrWhiteSpace(normalizedKeyword) &&
                   string.Equals(CurrentKeyword, normalizedKeyword, StringComparison.OrdinalIgnoreCase) &&
                   _searchItems.Count > 0;
        }

        public void ClearSearchState()
        {
            CurrentKeyword = string.Empty;
            _searchItems.Clear();
        }

        public void SetDataProvider(IKeyboardElfDataProvider provider)
        {
            _dataProvider = provider;
        }

        public void SetServerDataProvider(IServerKeyboardElfDataProvider provider)
        {
            _serverDataProvider = provider;
        }

        public KeyboardElfViewState BuildCurrentSearchState()
        {
            return KeyboardElfPresentation.BuildSearchState(_searchItems, CurrentKeyword, PreferredSearchTab);
        }

        public async Task QueueSearchAsync(string keyword, Action<KeyboardElfSearchUpdate> applyUpdate)
        {
            string normalizedKeyword = keyword?.Trim() ?? string.Empty;
            // A repeat of the running keyword, for example "ab " while "AB" is in flight, returns
            // at once and lets that search finish.
            if (_searchCts != null && string.Equals(_inFlightKeyword, normalizedKeyword, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            CancellationTokenSource cts = new CancellationTokenSource();
            CancellationTokenSource previousCts = _searchCts;
            _searchCts = cts;
            _inFlightKeyword = normalizedKeyword;
            // The superseded call still awaits its sources; its cancelled token and older version
            // stop it from applying results.
            previousCts?.Cancel();
            previousCts?.Dispose();

            int requestVersion = ++_searchVersion;

            try
            {
                // Results held for another keyword are dropped, so they are never reused for this one.
                if (!string.Equals(CurrentKeyword, normalizedKeyword, StringComparison.OrdinalIgnoreCase))
                {
                    _searchItems.Clear();
                }

                CurrentKeyword = normalizedKeyword;
                // History path: the preferred tab is reset, stored results are cleared, and
                // history is deduplicated down to HistoryCount before display.
                if (string.IsNullOrWhiteSpace(normalizedKeyword))
                {
                    PreferredSearchTab = null;
                    _searchItems.Clear();
                    var historyItems = _dataProvider == null
                        ? new List<KeyboardElfItem>()
                        : await _dataProvider.GetHistoryAsync(HistoryCount);

                    if (!cts.IsCancellationRequested && requestVersion == _searchVersion)
                    {
                        applyUpdate(new KeyboardElfSearchUpdate(
                            KeyboardElfPresentation.BuildHistoryState(Deduplicate(historyItems, HistoryCount)),
                            ResetSelectedItemKey: true));
                    }

                    return;
                }

                // ServerOnly or a missing local provider passes null, which SearchSourceAsync
                // turns into an empty list without calling anything.
                Task<List<KeyboardElfItem>> localTask = SearchSourceAsync(
                    _dataProvider == null || SourceMode == GalvaRia.Interface.Selection.KeyboardElfSearchSourceMode.ServerOnly
                        ? null
                        : () => _dataProvider.SearchAsync(normalizedKeyword, SearchCount),
                    "local",
                    cts.Token);
                Task<List<KeyboardElfItem>> serverTask = SearchSourceAsync(
                    _serverDataProvider == null
                        ? null
                        : () => _serverDataProvider.SearchFromServerAsync(normalizedKeyword, SearchCount),
                    "remote",
                    cts.Token);

                // Awaited on the caller's context, so applyUpdate, which sets the popup's
                // controls, runs on the UI thread that started the search.
                await Task.WhenAll(localTask, serverTask);
                if (cts.IsCancellationRequested || requestVersion != _searchVersion)
                {
                    return;
                }

                // Local results come first, so when both sources return the same key the local
                // item is kept.
                ReplaceSearchItems(localTask.Result.Concat(serverTask.Result));
                applyUpdate(new KeyboardElfSearchUpdate(BuildCurrentSearchState(), false));
            }
            catch (OperationCanceledException)
            {
                // Reached when a source saw its token cancelled, which SearchSourceAsync rethrows;
                // nothing is applied.
                Trace.TraceInformation("Keyboard elf search canceled.");
            }
            catch (Exception ex)
            {
                // Source failures are already empty lists, so this catches errors from history
                // loading, merging, presentation or applyUpdate; the failure view is shown only
                // for the current request.
                if (!cts.IsCancellationRequested && requestVersion == _searchVersion)
                {
                    Trace.TraceWarning($"Keyboard elf search failed: {ex}");
                    applyUpdate(new KeyboardElfSearchUpdate(new KeyboardElfViewState
                    {
                        Mode = KeyboardElfViewMode.Empty,
                        EmptyTitle = "合约搜索失败",
                        EmptySubtitle = "请稍后重试"
                    }, false));
                }
            }
            finally
            {
                // Only the call that still owns _searchCts clears the in-flight state, so an older
                // call that finishes cannot wipe out a newer one's state.
                if (ReferenceEquals(_searchCts, cts))
                {
                    _searchCts = null;
                    _inFlightKeyword = string.Empty;
                }

                cts.Dispose();
            }
        }

        public void CancelPendingSearch()
        {
            // Cancels without raising the version; the running call sees its token cancelled and
            // applies nothing.
            CancellationTokenSource cts = _searchCts;
            _searchCts = null;
            _inFlightKeyword = string.Empty;
            cts?.Cancel();
            cts?.Dispose();
        }

        public void Dispose()
        {
            CancelPendingSearch();
        }

        private void ReplaceSearchItems(IEnumerable<KeyboardElfItem> items)
        {
            _searchItems.Clear();
            // Keeps at most 80 unique items from the merged local and server lists.
            _searchItems.AddRange(Deduplicate(items, DeduplicateCount));
        }

        private static async Task<List<KeyboardElfItem>> SearchSourceAsync(
            Func<Task<List<KeyboardElfItem>>> searchFactory,
            string sourceName,
            CancellationToken cancellationToken)
        {
            if (searchFactory == null)
            {
                return new List<KeyboardElfItem>();
            }

            try
            {
                // The token is checked only before and after the provider call and is not passed
                // to it, so a provider runs to completion even after cancellation.
                cancellationToken.ThrowIfCancellationRequested();
                List<KeyboardElfItem> items = await searchFactory().ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                return items;
            }
            catch (OperationCanceledException)
            {
                // Cancellation has to reach QueueSearchAsync so that Task.WhenAll faults and
                // nothing is applied; every other error becomes an empty list.
                throw;
            }
            catch (Exception ex)
            {
                // Keyboard elf provider failures should degrade to missing local or server results.
                Trace.TraceWarning($"Keyboard elf {sourceName} search failed: {ex}");
                return new List<KeyboardElfItem>();
            }
        }


        private static List<KeyboardElfItem> Deduplicate(IEnumerable<KeyboardElfItem> items, int maxCount)
        {
            var uniqueItems = new Dictionary<string, KeyboardElfItem>();
            foreach (KeyboardElfItem item in items)
            {
                KeyboardElfItem normalized = KeyboardElfPresentation.Normalize(item);
                string key = KeyboardElfPresentation.BuildItemKey(normalized);
                // TryAdd keeps the first normalized item for each BuildItemKey key; unlike the
                // pipeline's Deduplicate, every item is scanned before maxCount are taken.
                uniqueItems.TryAdd(key, normalized);
            }

            return uniqueItems.Values.Take(maxCount).ToList();
        }
    }
}

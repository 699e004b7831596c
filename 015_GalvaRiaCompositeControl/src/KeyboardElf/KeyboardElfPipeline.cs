/*
 * Serves keyboard search suggestions for one panel by combining a local provider, an optional
 * server provider and a per-panel recent-search store, and it exposes them through the same
 * provider interfaces it consumes. Keyword searches ask a provider for extra items and run them
 * through KeyboardElfSearchRanker before trimming. A blank keyword falls back to history, which is
 * built from recent searches and topped up with the local provider's defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.KeyboardElf;

internal sealed class KeyboardElfPipeline : IKeyboardElfDataProvider, IServerKeyboardElfDataProvider
    , IKeyboardElfHistoryDataProvider, IKeyboardElfCommandDataProvider
{
    private readonly Guid _panelId;
    private readonly RecentSearchStore _recentSearchStore;
    private readonly IKeyboardElfDataProvider _localProvider;
    private readonly IServerKeyboardElfDataProvider _serverProvider;

    public KeyboardElfPipeline(
        Guid panelId,
        RecentSearchStore recentSearchStore,
        IKeyboardElfDataProvider localProvider,
        IServerKeyboardElfDataProvider serverProvider)
    {
        _panelId = panelId;
        _recentSearchStore = recentSearchStore;
        _localProvider = localProvider;
        _serverProvider = serverProvider;
    }

    public async Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return await GetHistoryAsync(maxCount);
        }

        // Asks for twice the requested count so that ranking can choose from a wider pool; with
        // maxCount 20, 40 candidates are ranked and the best 20 are kept.
        var candidates = await _localProvider.SearchAsync(keyword, maxCount * 2);
        var ranked = KeyboardElfSearchRanker.Rank(candidates, keyword);
        return ranked.Take(maxCount).ToList();
    }

    public async Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
    {
        var recent = _recentSearchStore.GetRecent(_panelId, maxCount).ToList();
        // Recent searches come first, so when the store already supplies enough entries, the local
        // defaults are never requested.
        if (recent.Count >= maxCount)
        {
            return recent;
        }

        var defaultHistory = await _localProvider.GetHistoryAsync(maxCount);
        recent.AddRange(defaultHistory);
        // Recent items come before the defaults, so a default whose key matches a recent entry is
        // the one dropped.
        return Deduplicate(recent, maxCount);
    }

    public async Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20)
    {
        // A pipeline built without a server provider returns an empty list instead of failing.
        if (_serverProvider == null || string.IsNullOrWhiteSpace(keyword))
        {
            return [];
        }

        var remote = await _serverProvider.SearchFromServerAsync(keyword, maxCount * 2);
        return KeyboardElfSearchRanker.Rank(remote, keyword).Take(maxCount).ToList();
    }

    public IReadOnlyList<KeyboardElfItem> GetCommands()
    {
        // Commands come only from a local provider that also implements the command interface;
        // otherwise the list is empty.
        if (_localProvider is IKeyboardElfCommandDataProvider commandProvider)
        {
            return commandProvider.GetCommands();
        }

        return Array.Empty<KeyboardElfItem>();
    }

    public Task<bool> RemoveHistoryAsync(KeyboardElfItem item)
    {
        return Task.FromResult(_recentSearchStore.Remove(_panelId, item));
    }

    /// <summary>
    /// Keeps the first item for each key built by KeyboardElfPresentation, with keys compared
    /// case-insensitively, and stops as soon as maxCount items are collected.
    /// </summary>
    private static List<KeyboardElfItem> Deduplicate(IEnumerable<KeyboardElfItem> items, int maxCount)
    {
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<KeyboardElfItem>();

        foreach (var item in items)
        {
            var itemKey = KeyboardElfPresentation.BuildItemKey(item);
            if (!seenKeys.Add(itemKey))
            {
                continue;
            }

            result.Add(item);
            if (result.Count >= maxCount)
            {
                break;
            }
        }

        return result;
    }
}

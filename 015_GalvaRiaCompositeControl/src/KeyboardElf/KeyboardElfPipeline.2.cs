/*
 * Combines a per-panel recent-search store, a local provider and an optional server provider
 * behind the three provider interfaces, so it can stand in wherever any one of them is expected.
 * Keyword searches ask a provider for twice the requested count, and Deduplicate trims the result
 * to maxCount unique Market:Code entries. History lists the stored recent entries first and asks
 * the local provider for more only when the store returns fewer than maxCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#pragma warning disable CS1591
namespace GalvaRia.CompositeControl.KeyboardElf
{
    internal sealed class KeyboardElfPipeline
        : IKeyboardElfDataProvider, IServerKeyboardElfDataProvider, IKeyboardElfHistoryDataProvider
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

        public async System.Threading.Tasks.Task<List<KeyboardElfItem>> SearchAsync(string keyword, int maxCount = 20)
        {
            // A blank or whitespace keyword is answered with history, capped at the same maxCount.
            if (string.IsNullOrWhiteSpace(keyword))
            {
                // 输入为空时回退到历史记录。
                return await GetHistoryAsync(maxCount);
            }

            // Asks for twice maxCount (40 for the default 20), so entries dropped as duplicates
            // still leave enough to fill maxCount.
            var items = await _localProvider.SearchAsync(keyword, maxCount * 2);
            return Deduplicate(items, maxCount);
        }

        public async System.Threading.Tasks.Task<List<KeyboardElfItem>> GetHistoryAsync(int maxCount = 10)
        {
            List<KeyboardElfItem> recent = _recentSearchStore.GetRecent(_panelId, maxCount).ToList();
            // A full store result is returned as it is, without asking the local provider and
            // without deduplication.
            if (recent.Count >= maxCount)
            {
                return recent;
            }

            var items = recent;
            // Local history is appended after the store entries, so a store entry wins when both
            // share a Market:Code key.
            items.AddRange(await _localProvider.GetHistoryAsync(maxCount));
            return Deduplicate(recent, maxCount);
        }

        public async System.Threading.Tasks.Task<List<KeyboardElfItem>> SearchFromServerAsync(string keyword, int maxCount = 20)
        {
            // With no server provider or a blank keyword the result is an empty list, not null.
            if (_serverProvider == null || string.IsNullOrWhiteSpace(keyword))
            {
                return new List<KeyboardElfItem>();
            }

            var items = await _serverProvider.SearchFromServerAsync(keyword, maxCount * 2);
            return Deduplicate(items, maxCount);
        }

        public System.Threading.Tasks.Task<bool> RemoveHistoryAsync(KeyboardElfItem item)
        {
            // Only the recent store is changed; local provider history is left alone, and the
            // returned task is already complete.
            return System.Threading.Tasks.Task.FromResult(_recentSearchStore.Remove(_panelId, item));
        }

        // ----- Deduplication helpers -------------------------------------------------

        private static List<KeyboardElfItem> Deduplicate(IEnumerable<KeyboardElfItem> items, int maxCount)
        {
            // 1. 按 Market:Code 去重（保留首次出现）
            // 2. 最多返回 maxCount 条
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var unique = new List<KeyboardElfItem>();
            foreach (var item in items)
            {
                string key = $"{item.Market}:{item.Code}";
                // Keys compare ignoring case, so x:ab and X:AB count as one item; the loop stops
                // as soon as maxCount items are kept.
                if (seen.Add(key))
                {
                    unique.Add(item);
                    if (unique.Count >= maxCount)
                    {
                        break;
                    }
                }
            }
            return unique;
        }
    }
}

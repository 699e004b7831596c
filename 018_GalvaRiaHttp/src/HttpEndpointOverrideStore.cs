/*
 * Holds the URL override list in a process-wide cache backed by a JSON file. The first Load reads
 * the file, and later calls return the same cached list object. Set swaps the cache without
 * writing, while ReplaceAndSave writes a copy and then caches it. A missing, unreadable or null
 * file yields an empty list.
 */
using GalvaRia.Util;

namespace GalvaRia.Http;

/// <summary>
/// URL替换配置文件仓储。
/// 持久化路径与序列化细节统一收口到 Http，
/// 避免上层继续理解或拼装配置文件物理路径。
/// </summary>
internal static class HttpEndpointOverrideStore
{
    private static readonly object _syncRoot = new();
    private static List<ReplaceConfig>? _cachedOverrides;

    internal static List<ReplaceConfig> Load()
    {
        // Checked once without the lock so cached reads skip locking, and again inside it so only
        // one thread reads the file.
        if (_cachedOverrides != null)
        {
            return _cachedOverrides;
        }

        lock (_syncRoot)
        {
            if (_cachedOverrides != null)
            {
                return _cachedOverrides;
            }

            var path = HttpPaths.GetHttpReplaceConfigPath();
            if (File.Exists(path))
            {
                _cachedOverrides = GalvaRia.Util.JsonHelper.ReadJsonFileData<List<ReplaceConfig>>(
                    path,
                    out var success)
                    ?? [];
                if (!success)
                {
                    // 配置文件损坏时直接清空，避免残留脏数据影响后续替换行为。
                    _cachedOverrides = [];
                }
            }
            else
            {
                _cachedOverrides = [];
            }

            return _cachedOverrides;
        }
    }

    internal static void Set(List<ReplaceConfig>? overrides)
    {
        lock (_syncRoot)
        {
            _cachedOverrides = overrides ?? [];
        }
    }

    internal static List<ReplaceConfig> ReplaceAndSave(List<ReplaceConfig>? overrides)
    {
        lock (_syncRoot)
        {
            // Items are copied so later edits to the caller's objects do not reach the cache; a
            // null list is saved as empty.
            var copiedOverrides = overrides?.Select(item => new ReplaceConfig
            {
                MatchKeyString = item.MatchKeyString,
                NewUrlString = item.NewUrlString
            }).ToList() ?? [];
            GalvaRia.Util.JsonHelper.SaveJsonFile(copiedOverrides, HttpPaths.GetHttpReplaceConfigPath());
            // The cache is replaced only after the write returns, so a failed write leaves it
            // unchanged.
            _cachedOverrides = copiedOverrides;
            return _cachedOverrides;
        }
    }

    /// <summary>
    /// Writes back whatever is cached, reading the file first if nothing is cached yet.
    /// </summary>
    internal static List<ReplaceConfig> Save()
    {
        var overrides = Load();
        var path = HttpPaths.GetHttpReplaceConfigPath();
        GalvaRia.Util.JsonHelper.SaveJsonFile(overrides, path);
        return overrides;
    }

}

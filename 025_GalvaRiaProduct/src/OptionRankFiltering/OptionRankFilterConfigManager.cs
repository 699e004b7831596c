/*
 * Keeps each account's choice of exchanges and option kinds for option ranking in a JSON file
 * whose path comes from the current account key, and caches it in memory. Load serves the cache
 * when it was filled for the same account key. Otherwise it reads the file and falls back to
 * defaults when the file is missing, the read fails or an exception is thrown. Save normalizes and
 * writes the file, then refreshes the cache. Both run under one lock and only hand out or store
 * copies, so callers never share list instances with the cache.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Util;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GalvaRia.Product.OptionRankFiltering
{
    /// <summary>
    /// Filter selection: the exchange codes and option kinds ("C"/"P") that ranking keeps; a new
    /// instance selects all of them.
    /// </summary>
    public sealed class OptionRankFilterConfig
    {
        public List<string> SelectedExchanges { get; set; } = new(OptionRankFilterKeys.AllExchanges);

        public List<string> SelectedOptionKinds { get; set; } = new(OptionRankFilterKeys.AllOptionKinds);

        /// <summary>
        /// Builds a config with every exchange and both option kinds selected, each in a fresh
        /// list.
        /// </summary>
        public static OptionRankFilterConfig CreateDefault()
        {
            return new OptionRankFilterConfig
            {
                SelectedExchanges = new List<string>(OptionRankFilterKeys.AllExchanges),
                SelectedOptionKinds = new List<string>(OptionRankFilterKeys.AllOptionKinds)
            };
        }
    }

    public static class OptionRankFilterKeys
    {
        public const string CFFE = "CFFE";
        public const string SSE = "SSE";
        public const string SZSE = "SZSE";
        public const string SHFE = "SHFE";
        public const string UCFS = "UCFS";
        public const string ZCEX = "ZCEX";
        public const string DCEX = "DCEX";
        public const string GZFE = "GZFE";
        public const string CallOption = "C";
        public const string PutOption = "P";

        /// <summary>
        /// Full exchange list used for defaults; default selections follow this order, not the
        /// order of the constants above.
        /// </summary>
        public static readonly IReadOnlyList<string> AllExchanges = new[]
        {
            "SHFE",
            "ZCEX",
            "DCEX",
            "UCFS",
            "GZFE",
            "CFFE",
            "SSE",
            "SZSE"
        };

        public static readonly IReadOnlyList<string> AllOptionKinds = new[]
        {
            "C",
            "P"
        };
    }

    /// <summary>
    /// Owns the cache and the file; the cache is valid only while the account key it was loaded for
    /// matches the current one.
    /// </summary>
    public static class OptionRankFilterConfigManager
    {
        private static readonly object SyncLock = new();
        private static OptionRankFilterConfig? _cached;

        /// <summary>
        /// Account key the cache belongs to, compared ordinally so a different account forces a
        /// reload.
        /// </summary>
        private static string? _loadedAccountKey;

        /// <summary>
        /// Resolved again on each access, so it always follows the current account key.
        /// </summary>
        private static string FilePath => AppPaths.GetOptionRankFilterPath(GetCurrentAccountKey());

        public static OptionRankFilterConfig Load()
        {
            lock (SyncLock)
            {
                var accountKey = GetCurrentAccountKey();
                // Cache hit only if a config was loaded and the account is unchanged; a copy is
                // returned so caller edits cannot reach the cache.
                if (_cached != null &&
                    string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
                {
                    return CloneFrom(_cached);
                }

                // A missing file is not an error: defaults are cached for this account and no file
                // is written until Save.
                if (!File.Exists(FilePath))
                {
                    _cached = OptionRankFilterConfig.CreateDefault();
                    _loadedAccountKey = accountKey;
                    return CloneFrom(_cached);
                }

                try
                {
                    var cfg = JsonHelper.ReadJsonFileData<OptionRankFilterConfig>(FilePath, out var isSuccess);
                    // A failed or null read is logged and replaced by defaults; the account key is
                    // still recorded, so the file is not retried until the account changes or Save
                    // runs.
                    if (!isSuccess || cfg == null)
                    {
                        LogHelper.Quote.LogError($"[OptionRankFilterConfigManager] 读取筛选配置失败: {FilePath}");
                        _cached = OptionRankFilterConfig.CreateDefault();
                    }
                    else
                    {
                        // Fills lists that the JSON left null before the config becomes the cache.
                        Normalize(cfg);
                        _cached = cfg;
                    }
                    _loadedAccountKey = accountKey;
                }
                catch (Exception ex)
                {
                    // Any exception while reading also ends in cached defaults for this account.
                    LogHelper.Quote.LogError($"[OptionRankFilterConfigManager] 读取筛选配置异常: {ex}");
                    _cached = OptionRankFilterConfig.CreateDefault();
                    _loadedAccountKey = accountKey;
                }

                return CloneFrom(_cached);
            }
        }

        /// <summary>
        /// Normalize changes the caller's object in place; the cache then gets a copy, so later
        /// caller edits do not leak into it.
        /// </summary>
        public static void Save(OptionRankFilterConfig config)
        {
            lock (SyncLock)
            {
                try
                {
                    Normalize(config);
                    JsonHelper.SaveJsonFile(config, FilePath);
                    // Runs only after a successful write; if the write throws, the error is
                    // logged, the cache keeps its old value and the caller is not told.
                    _cached = CloneFrom(config);
                    _loadedAccountKey = GetCurrentAccountKey();
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[OptionRankFilterConfigManager] 保存筛选配置失败: {ex}");
                }
            }
        }

        /// <summary>
        /// A null exchange list becomes all exchanges, but an empty one stays empty; option kinds
        /// become both kinds when null or empty.
        /// </summary>
        private static void Normalize(OptionRankFilterConfig config)
        {
            config.SelectedExchanges ??= new List<string>(OptionRankFilterKeys.AllExchanges);
            if (config.SelectedOptionKinds == null || config.SelectedOptionKinds.Count == 0)
                config.SelectedOptionKinds = new List<string>(OptionRankFilterKeys.AllOptionKinds);
        }

        /// <summary>
        /// Copies both lists so the cache and callers never share a list.
        /// </summary>
        private static OptionRankFilterConfig CloneFrom(OptionRankFilterConfig src)
        {
            return new OptionRankFilterConfig
            {
                SelectedExchanges = new List<string>(src.SelectedExchanges),
                SelectedOptionKinds = new List<string>(src.SelectedOptionKinds)
            };
        }

        private static string GetCurrentAccountKey()
        {
            return CurrentUserStorageIdentity.Require("OptionRankFilterConfig");
        }
    }
}

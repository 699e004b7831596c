/*
 * Keeps one option-watch filter configuration per signed-in account, stored as a JSON file whose
 * path depends on the current account key. Load serves a cached copy while the account key is
 * unchanged; otherwise it reads the file, falling back to CreateDefault when the file is missing,
 * unreadable or throws. Save normalizes, writes and recaches. Both run under one lock and hand out
 * or store clones, so callers never share list instances with the cache.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GalvaRia.Product.OptionWatchFiltering
{
    public static class OptionWatchFilterConfigManager
    {
        private static readonly object SyncLock = new();
        /// <summary>
        /// Valid only while _loadedAccountKey equals the current account key; a different account
        /// makes Load reread its own file.
        /// </summary>
        private static OptionWatchFilterConfig? _cached;
        private static string? _loadedAccountKey;

        private static string FilePath =>
            AppPaths.GetOptionWatchFilterPath(GetCurrentAccountKey());

        public static OptionWatchFilterConfig Load()
        {
            lock (SyncLock)
            {
                string accountKey = GetCurrentAccountKey();
                if (_cached != null && string.Equals(_loadedAccountKey, accountKey, StringComparison.Ordinal))
                    return CloneFrom(_cached);

                if (!File.Exists(FilePath))
                {
                    _cached = OptionWatchFilterConfig.CreateDefault();
                    _loadedAccountKey = accountKey;
                    return CloneFrom(_cached);
                }

                try
                {
                    var data = JsonHelper.ReadJsonFileData<OptionWatchFilterConfig>(FilePath, out var ok);
                    // A read reported as failed or yielding null gives defaults, and only
                    // successfully read data goes through Normalize.
                    _cached = ok && data != null
                        ? Normalize(data)
                        : OptionWatchFilterConfig.CreateDefault();
                    _loadedAccountKey = accountKey;
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[OptionWatchFilterConfigManager] 读取筛选配置异常: {ex}");
                    _cached = OptionWatchFilterConfig.CreateDefault();
                    // The account is still marked loaded after an error, so later Loads return the
                    // defaults without retrying the file until the account changes or Save
                    // succeeds.
                    _loadedAccountKey = accountKey;
                }

                return CloneFrom(_cached);
            }
        }

        public static void Save(OptionWatchFilterConfig config)
        {
            lock (SyncLock)
            {
                try
                {
                    // Normalize edits the caller's object in place, so after Save the caller also
                    // sees unknown markets removed and null lists replaced.
                    Normalize(config);
                    JsonHelper.SaveJsonFile(config, FilePath);
                    // The cache keeps its own copy, so later edits to the caller's object don't
                    // reach it; a failed write skips this and keeps the previous cache.
                    _cached = CloneFrom(config);
                    _loadedAccountKey = GetCurrentAccountKey();
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[OptionWatchFilterConfigManager] 保存筛选配置失败: {ex}");
                }
            }
        }

        /// <summary>
        /// Only SelectedMarkets is filtered, by ordinal match against AllMarkets, so a stored
        /// market not in that set is dropped; the other lists are replaced only when null, and an
        /// empty list stays empty.
        /// </summary>
        private static OptionWatchFilterConfig Normalize(OptionWatchFilterConfig config)
        {
            config.SelectedMarkets ??= new List<string>(OptionWatchFilterKeys.AllMarkets);
            config.SelectedMarkets.RemoveAll(m =>
                !OptionWatchFilterKeys.AllMarkets.Contains(m, StringComparer.Ordinal));

            config.SelectedAbnormal ??= new List<string>(OptionWatchFilterKeys.AllAbnormal);
            config.SelectedDirections ??= new List<string>(OptionWatchFilterKeys.AllDirections);
            config.SelectedMoney ??= new List<string>(OptionWatchFilterKeys.AllMoney);

            if (string.IsNullOrEmpty(config.FilterKey))
                config.FilterKey = OptionWatchFilterKeys.ExchangeFilter;

            return config;
        }

        private static OptionWatchFilterConfig CloneFrom(OptionWatchFilterConfig src)
        {
            return new OptionWatchFilterConfig
            {
                FilterKey = src.FilterKey,
                SelectedMarkets = new List<string>(src.SelectedMarkets),
                SelectedAbnormal = new List<string>(src.SelectedAbnormal),
                SelectedDirections = new List<string>(src.SelectedDirections),
                SelectedMoney = new List<string>(src.SelectedMoney),
                MinLeftDays = src.MinLeftDays,
                MaxLeftDays = src.MaxLeftDays,
                MinTradeVolume = src.MinTradeVolume,
                MaxTradeVolume = src.MaxTradeVolume,
                MinPositionVolume = src.MinPositionVolume,
                MaxPositionVolume = src.MaxPositionVolume,
                MinTradeAmount = src.MinTradeAmount,
                MaxTradeAmount = src.MaxTradeAmount,
                SecurityCode = src.SecurityCode
            };
        }

        private static string GetCurrentAccountKey()
        {
            return CurrentUserStorageIdentity.Require(nameof(OptionWatchFilterConfig));
        }
    }
}

/*
 * Reads and writes the server-side stock watch list for the current account, and keeps a
 * per-account snapshot in memory and in a JSON file as a fallback. Both download paths and the
 * upload path get the credential, GBK-encode a query, post it through Kc9Router, and decode the
 * key/value reply. DownloadAsync parses leniently and may fall back to the snapshot.
 * DownloadFreshAsync parses strictly and never uses the cache. Successful reads and writes refresh
 * the snapshot, and the write lock key ties an upload to the account it was taken for.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using GalvaRia.Business.Paths;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.WatchList;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business
{
    /// <summary>
    /// 同花顺兼容自选股列表存储实现。
    /// 通过特殊行情查询直接查询和写入服务器自选股。
    /// </summary>
    internal sealed class StockSelfStockWatchListStore : IFreshWatchListStore
    {
        /// <summary>
        /// File name placed in the account's stock security list directory by GetCachePath, so each
        /// account gets its own snapshot file.
        /// </summary>
        private const string StockSelfStockWatchListCacheFileName = "stock-selfstock-watchlist-cache.json";

        /// <summary>
        /// Static, so every instance of the store shares one snapshot per account; keys ignore
        /// case, matching the case-insensitive lock key and file account checks.
        /// </summary>
        private static readonly Dictionary<string, StockSelfStockWatchListCacheEntry> _cacheByAccount =
            new Dictionary<string, StockSelfStockWatchListCacheEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Guards only dictionary access; file reads and writes happen outside this lock.
        /// </summary>
        private static readonly object CacheSync = new object();

        public WatchListType WatchListType => WatchListType.StockWatchList;
        public bool CanMutate => true;

        public Task<WatchListStoreSnapshot> DownloadAsync()
        {
            // Lenient path: tolerant parsing, the stored lock key is not checked, and a non-empty
            // snapshot may replace a failed query.
            return DownloadCoreAsync(true, null);
        }

        public Task<WatchListStoreSnapshot> DownloadFreshAsync(string expectedLockKey)
        {
            // Strict path: the caller's lock key must still match the current account, malformed
            // entries fail the whole read, and no cached data is returned.
            return DownloadCoreAsync(false, expectedLockKey);
        }

        private async Task<WatchListStoreSnapshot> DownloadCoreAsync(
            bool allowCacheFallback,
            string? expectedLockKey)
        {
            if (!TryGetCurrentCredential(out var credential))
            {
                return WatchListStoreSnapshot.Failure(
                    WatchListQueryStatus.MissingCredential,
                    "当前账号不可用");
            }

            // The key is rebuilt exactly as TryGetWriteLockKey builds it, e.g.
            // "StockWatchList:abc", so a login switch since the key was issued makes this read
            // fail instead of returning another account's list.
            if (expectedLockKey != null &&
                !string.Equals(WatchListType + ":" + credential.Account, expectedLockKey, StringComparison.OrdinalIgnoreCase))
            {
                return WatchListStoreSnapshot.Failure(
                    WatchListQueryStatus.MissingCredential,
                    "账号已变化");
            }

            try
            {
                var queryString = Kc9Router.BuildSelfStockGetQueryString(credential.Account, credential.Pword!);
                var response = await PostSelfStockRequestAsync(credential, queryString);
                // strict is the inverse of allowCacheFallback, so only the fresh path uses
                // ParseStrictSelfStock.
                var result = ParseResponse(response, strict: !allowCacheFallback);
                if (!result.IsSuccess)
                {
                    if (!allowCacheFallback)
                    {
                        // Logs a fixed token from GetSafeFailureReason rather than the raw
                        // message.
                        LogHelper.Quote.LogWarn(
                            "[StockSelfStockWatchListStore] 严格读取同花顺自选失败: " +
                            $"status={result.Status}, reason={GetSafeFailureReason(result.ErrorMessage)}");
                    }

                    // 查询失败时回退本地快照，避免打开页时被奇怪问题吞掉。
                    if (allowCacheFallback && TryGetCachedSnapshot(credential.Account, out var cache) && cache.Securities.Count > 0)
                    {
                        LogHelper.Quote.LogWarn(
                            "[StockSelfStockWatchListStore] 查询返回失败，回退本地快照: " +
                            $"account={credential.Account}, cacheCount={cache.Securities.Count}");
                        return WatchListStoreSnapshot.Success(cache.Securities, 0);
                    }

                    return WatchListStoreSnapshot.Failure(result.Status, result.ErrorMessage);
                }

                var securities = result.Securities.ToList();
                // Only a successful parse refreshes the snapshot, so failed or empty-response
                // reads never overwrite good cached data.
                SaveSnapshot(credential.Account, securities);

                return WatchListStoreSnapshot.Success(securities, 0);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[StockSelfStockWatchListStore] DownloadAsync failed: {ex}");
                // Same fallback as the failed-result branch, here for network, decode or other
                // thrown errors; without cache the exception message becomes a TransportError
                // failure.
                if (allowCacheFallback && TryGetCachedSnapshot(credential.Account, out var cache) && cache.Securities.Count > 0)
                {
                    LogHelper.Quote.LogWarn(
                        "[StockSelfStockWatchListStore] 异常，回退本地快照: " +
                        $"account={credential.Account}, cacheCount={cache.Securities.Count}");
                    return WatchListStoreSnapshot.Success(cache.Securities, 0);
                }

                return WatchListStoreSnapshot.Failure(WatchListQueryStatus.TransportError, ex.Message);
            }
        }

        /// <summary>
        /// Replaces the whole server list with securities; the snapshot argument is not read here.
        /// </summary>
        public async Task<WatchListStoreUploadResult> UploadAsync(WatchListStoreSnapshot snapshot, IReadOnlyList<Security> securities, string expectedLockKey)
        {
            if (!TryGetCurrentCredential(out var credential))
            {
                return WatchListStoreUploadResult.Failure("当前账号不可用");
            }

            // Unlike downloads, the lock key is required; a mismatch means the account changed
            // after the key was taken, so nothing is sent.
            if (!string.Equals(WatchListType + ":" + credential.Account, expectedLockKey, StringComparison.OrdinalIgnoreCase))
            {
                return WatchListStoreUploadResult.Failure("账号已变化");
            }

            // Entries that fail Security.IsGood are dropped before upload and before caching, so
            // the cache matches what was sent. An empty result still sends empty code and market
            // strings.
            var uploadList = securities.Where(Security.IsGood).ToList();

            try
            {
                var (codesStr, marketsStr) = BuildSelfStockSegments(uploadList);
                var queryString = Kc9Router.BuildSelfStockPutQueryString(credential.Account, credential.Pword!, codesStr, marketsStr);
                var response = await PostSelfStockRequestAsync(credential, queryString);

                // Success requires a parsed retcode of exactly 0; an empty reply, a missing
                // retcode or a non-numeric retcode all count as failure, and the cache is left
                // untouched.
                if (!IsSuccessfulWriteResponse(response))
                {
                    return WatchListStoreUploadResult.Failure("自选写回返回失败");
                }

                SaveSnapshot(credential.Account, uploadList);
                return WatchListStoreUploadResult.Success(0);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[StockSelfStockWatchListStore] UploadAsync failed: {ex}");
                return WatchListStoreUploadResult.Failure(ex.Message);
            }
        }

        public bool TryGetWriteLockKey(out string lockKey, out string? errorMessage)
        {
            if (!TryGetCurrentCredential(out var credential))
            {
                lockKey = string.Empty;
                errorMessage = "当前账号不可用";
                return false;
            }

            // Same format that DownloadCoreAsync and UploadAsync compare against.
            lockKey = WatchListType + ":" + credential.Account;
            errorMessage = null;
            return true;
        }

        private bool TryGetCurrentCredential(out AuthenticationCredential credential)
        {
            var authService = ServiceLocator.TryGetService<IAuthenticationService>();
            // Fails when no auth service is registered, no credential is available, or the account
            // is blank.
            if (authService == null || !authService.TryGetCurrentCredential(out credential) || string.IsNullOrWhiteSpace(credential.Account))
            {
                credential = default;
                return false;
            }

            // Trims the account so lock keys, cache keys and file paths do not differ by
            // surrounding whitespace.
            credential = credential with
            {
                Account = credential.Account.Trim()
            };

            return true;
        }

        private static async Task<string> PostSelfStockRequestAsync(AuthenticationCredential credential, string queryString)
        {
            // The query goes out as GBK bytes, and the decoded reply is read back as GBK below.
            var queryBytes = EncodingHelper.GbkEncoding.GetBytes(queryString);
            var body = Kc9Router.BuildSelfStockRequestBody(queryBytes);

            var respText = await HttpHelper.PostBytesAsync(
                HttpEndpoints.Resolve(UrlType.SelfStockWatchListUrl),
                body,
                "application/x-www-form-urlencoded");
            // Empty replies are turned into an empty string, which ParseResponse reports as an
            // empty-response failure and IsSuccessfulWriteResponse reports as false.
            if (string.IsNullOrEmpty(respText))
            {
                LogHelper.Quote.LogWarn($"[StockSelfStockWatchListStore] Empty self stock response, account={credential.Account}");
                return string.Empty;
            }

            var plain = Kc9Router.DecodeSelfStockResponse(respText);
            return EncodingHelper.GbkEncoding.GetString(plain);
        }

        /// <summary>
        /// Builds two parallel pipe-joined strings in the same order, e.g. codes "600000|000001"
        /// with their markets joined the same way, so position i in one matches position i in the
        /// other.
        /// </summary>
        internal static (string codesStr, string marketsStr) BuildSelfStockSegments(IEnumerable<Security> fullList)
        {
            var validList = fullList.Where(Security.IsGood).ToList();
            var codes = string.Join("|", validList.Select(s => s.Code.ToString()));
            var markets = string.Join("|", validList.Select(s => MarketEx.GetOldIdOrNewMarket(s.Market)));
            return (codes, markets);
        }

        /// <summary>
        /// 市场号写入/读取的统一入口。
        /// 同花顺兼容值是旧市场数字；老路径可能仍会带新版 FourCC 数字，这里顺手拦掉。
        /// </summary>
        private static Market ParseMarket(string marketStr)
        {
            // Blank or missing market text yields BadMarket. In lenient parsing a code with no
            // matching market gets this value and is kept only if Security.IsNullOrBad is false.
            if (string.IsNullOrWhiteSpace(marketStr))
            {
                return Market.BadMarket;
            }

            // Values that fit in a short are taken as the old numeric market ids written by
            // BuildSelfStockSegments.
            if (short.TryParse(marketStr, out var oldId))
            {
                return MarketEx.ParseFromOldID(oldId);
            }

            // Larger numbers with any bit set in the middle two bytes are read as packed
            // four-character codes. For example, 40000 (0x9C40) fails short parsing and has 0x9C
            // in the masked range. Its bytes, in machine order, become ASCII text with trailing
            // NULs removed, and that text goes to Market.Parse.
            if (uint.TryParse(marketStr, out var fourCcNum) && (fourCcNum & 0x00FFFF00u) != 0)
            {
                var fourCc = Encoding.ASCII.GetString(BitConverter.GetBytes(fourCcNum)).TrimEnd('\0');
                return Market.Parse(fourCc);
            }

            // Anything else, including non-numeric text, goes straight to Market.Parse.
            return Market.Parse(marketStr);
        }

        private static bool IsSuccessfulWriteResponse(string response)
        {
            if (string.IsNullOrWhiteSpace(response))
            {
                return false;
            }

            try
            {
                var pairs = TextHelper.ParseKeyValuePairs(response);
                if (!pairs.TryGetValue("retcode", out var retCodeStr))
                {
                    return false;
                }

                // Only an exact retcode of 0 counts as written.
                return int.TryParse(retCodeStr, out var retCode) && retCode == 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lenient by default. A missing, blank or lone-comma SelfStock value is an empty success,
        /// not a failure. A retcode other than 0 or a thrown exception gives an InvalidResponse
        /// failure.
        /// </summary>
        internal static WatchListQueryResult ParseResponse(string response, bool strict = false)
        {
            try
            {
                if (string.IsNullOrEmpty(response))
                {
                    return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, "自选查询返回为空");
                }

                var pairs = TextHelper.ParseKeyValuePairs(response);

                if (!pairs.TryGetValue("retcode", out var retCodeStr) ||
                    !int.TryParse(retCodeStr, out var retCode) ||
                    retCode != 0)
                {
                    return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, "自选查询 retcode 非 0");
                }

                if (!pairs.TryGetValue("SelfStock", out var selfStock) ||
                    string.IsNullOrWhiteSpace(selfStock) ||
                    selfStock.Trim() == ",")
                {
                    return WatchListQueryResult.Success(Array.Empty<Security>());
                }

                if (strict)
                {
                    return ParseStrictSelfStock(selfStock);
                }

                // Only the first two segments are used; any further ones are ignored here.
                var segments = SplitSelfStockSegments(selfStock);
                if (segments.Length == 0)
                {
                    return WatchListQueryResult.Success(Array.Empty<Security>());
                }

                var result = new List<Security>();
                // RemoveEmptyEntries shifts later items left when a gap is present, so in this
                // lenient mode codes and markets are paired purely by the remaining index.
                var codes = segments[0].Split('|', StringSplitOptions.RemoveEmptyEntries);
                // 如果第二段存在，表示它是市场类型
                var markets = segments.Length > 1 ? segments[1].Split('|', StringSplitOptions.RemoveEmptyEntries) : Array.Empty<string>();

                // Codes past the end of the market list get an empty market; entries that end up
                // null or bad are skipped silently.
                for (var i = 0; i < codes.Length; i++)
                {
                    var marketStr = i < markets.Length ? markets[i] : string.Empty;
                    var market = ParseMarket(marketStr);

                    var security = new Security(market, codes[i]);
                    if (!Security.IsNullOrBad(security))
                    {
                        result.Add(security);
                    }
                }

                return WatchListQueryResult.Success(result);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[StockSelfStockWatchListStore] ParseResponse failed: {ex}");
                return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, ex.Message);
            }
        }

        /// <summary>
        /// Any structural problem rejects the whole list instead of skipping items, so the fresh
        /// path never returns a partly parsed list.
        /// </summary>
        private static WatchListQueryResult ParseStrictSelfStock(string selfStock)
        {
            WatchListQueryResult Invalid(string message)
            {
                return WatchListQueryResult.Failure(WatchListQueryStatus.InvalidResponse, message);
            }

            var segments = SplitSelfStockSegments(selfStock);
            // Exactly two segments are required: codes, then markets.
            if (segments.Length != 2)
            {
                return Invalid("自选证券段结构不完整");
            }

            // StringSplitOptions.None keeps empty slots so positions stay aligned. For example,
            // "a|b|" and "1|2|" both give three items, and the empty third pair is skipped below.
            var codes = segments[0].Split('|', StringSplitOptions.None);
            var markets = segments[1].Split('|', StringSplitOptions.None);
            if (codes.Length != markets.Length)
            {
                return Invalid("自选代码与市场数量不一致");
            }

            var result = new List<Security>(codes.Length);
            for (var i = 0; i < codes.Length; i++)
            {
                // 尾部分隔符只会给空尾段；两个空值没有信息量，丢弃。
                if (string.IsNullOrWhiteSpace(codes[i]) && string.IsNullOrWhiteSpace(markets[i]))
                {
                    continue;
                }

                // A slot with only one side filled, e.g. codes "a|" with markets "1|2", means the
                // pairing is broken, so the whole read fails.
                if (string.IsNullOrWhiteSpace(codes[i]) || string.IsNullOrWhiteSpace(markets[i]))
                {
                    return Invalid("自选证券项缺少代码或市场");
                }

                var security = new Security(ParseMarket(markets[i]), codes[i]);
                if (Security.IsNullOrBad(security))
                {
                    return Invalid("自选证券标识无效");
                }

                result.Add(security);
            }

            return WatchListQueryResult.Success(result);
        }

        /// <summary>
        /// Maps each known parser message to a fixed ASCII token for logging; any other text, such
        /// as exception messages, becomes response_parse_failed.
        /// </summary>
        private static string GetSafeFailureReason(string? message)
        {
            return message switch
            {
                "自选查询返回为空" => "empty_response",
                "自选查询 retcode 非 0" => "retcode_missing_or_nonzero",
                "自选证券段结构不完整" => "segment_count_invalid",
                "自选代码与市场数量不一致" => "code_market_count_mismatch",
                "自选证券项缺少代码或市场" => "security_identity_missing",
                "自选证券标识无效" => "security_identity_invalid",
                _ => "response_parse_failed"
            };
        }

        /// <summary>
        /// 兼容服务器用逗号换行写入的历史格式。
        /// 只替换自选证券段分隔符，不逐字节调整 KC9 正文。
        /// </summary>
        private static string[] SplitSelfStockSegments(string selfStock)
        {
            // Commas become spaces, and the string is then split on any whitespace with empties
            // removed. For example, "600000|000001,1|2" gives ["600000|000001", "1|2"], and a
            // newline separator gives the same result.
            return selfStock.Replace(',', ' ').Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Checks memory first. On a miss the file is loaded outside the lock and stored for later
        /// calls. Two concurrent misses may both read the file, and the later store wins with equal
        /// content.
        /// </summary>
        private static bool TryGetCachedSnapshot(string account, [NotNullWhen(true)] out StockSelfStockWatchListCacheEntry? cache)
        {
            lock (CacheSync)
            {
                if (_cacheByAccount.TryGetValue(account, out var memoryCache))
                {
                    cache = memoryCache;
                    return true;
                }
            }

            cache = LoadSnapshot(account);
            if (cache == null)
            {
                return false;
            }

            lock (CacheSync)
            {
                _cacheByAccount[account] = cache;
            }

            return true;
        }

        private static StockSelfStockWatchListCacheEntry? LoadSnapshot(string account)
        {
            try
            {
                var cachePath = GetCachePath(account);
                if (!File.Exists(cachePath))
                {
                    return null;
                }

                var rawJson = File.ReadAllText(cachePath);
                var file = JsonHelper.DeserializeObjectByString<StockSelfStockWatchListCacheFile>(rawJson);
                // A file whose stored account differs from the requested one, ignoring case, is
                // ignored rather than returned.
                if (file == null || !string.Equals(file.Account, account, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                var securities = new List<Security>(file.Items.Count);
                foreach (var item in file.Items)
                {
                    // Items lacking code or market are dropped; markets are read with Market.Parse
                    // because PersistSnapshot writes them with Market.ToString, not as old numeric
                    // ids.
                    if (string.IsNullOrWhiteSpace(item.Code) || string.IsNullOrWhiteSpace(item.Market))
                    {
                        continue;
                    }

                    var security = new Security(Market.Parse(item.Market), item.Code!);
                    if (!Security.IsNullOrBad(security))
                    {
                        securities.Add(security);
                    }
                }

                return new StockSelfStockWatchListCacheEntry(file.Account, securities);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[StockSelfStockWatchListStore] 加载本地快照失败: {ex.Message}");
                return null;
            }
        }

        private static void SaveSnapshot(string account, IReadOnlyList<Security> securities)
        {
            // Copies the list so later changes to the caller's list do not change the cached
            // entry.
            var entry = new StockSelfStockWatchListCacheEntry(account, securities.ToList());
            lock (CacheSync)
            {
                _cacheByAccount[account] = entry;
            }

            // The memory cache is updated before the file write, so a failed write still leaves a
            // usable in-memory snapshot for this process.
            PersistSnapshot(entry);
        }

        private static void PersistSnapshot(StockSelfStockWatchListCacheEntry entry)
        {
            try
            {
                var cachePath = GetCachePath(entry.Account);
                var directory = Path.GetDirectoryName(cachePath);
                // Creates the per-account directory on first save.
                Directory.CreateDirectory(directory!);

                var file = new StockSelfStockWatchListCacheFile
                {
                    Account = entry.Account,
                    Items = entry.Securities.Select(item => new StockSelfStockWatchListSecurityItem(item.Market.ToString(), item.Code.ToString())).ToList()
                };

                var json = JsonHelper.SerializeObjectByModel(file);
                File.WriteAllText(cachePath, json);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogWarn($"[StockSelfStockWatchListStore] 写入本地快照失败: {ex.Message}");
            }
        }

        private static string GetCachePath(string account)
        {
            return Path.Combine(AppPaths.GetStockSecurityListDir(account), StockSelfStockWatchListCacheFileName);
        }

        /// <summary>
        /// 本地快照文件。
        /// </summary>
        private sealed class StockSelfStockWatchListCacheFile
        {
            public string Account { get; set; } = string.Empty;
            public List<StockSelfStockWatchListSecurityItem> Items { get; set; } = new();
        }

        /// <summary>
        /// In-memory snapshot; Account is used to name the file when persisting.
        /// </summary>
        private sealed record StockSelfStockWatchListCacheEntry(
            string Account,
            IReadOnlyList<Security> Securities);

        private sealed record StockSelfStockWatchListSecurityItem(
            string Market,
            string Code);
    }
}
